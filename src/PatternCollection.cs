using System.Collections.Generic;

namespace DistributionServer
{
    /// <summary>
    /// What is detected in one item, serialised with XmlSerializer.
    /// </summary>
    public class PatternCollection
    {
        public List<PatternDDC> Patterns { get; set; } = new List<PatternDDC>();
    }

    public class PatternDDC
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public string MonetaryValue { get; set; }
        public int RiskLevel { get; set; }
        /// <summary>The names of the templates that hold the pattern, comma-joined.</summary>
        public string Templates { get; set; }
    }
}
