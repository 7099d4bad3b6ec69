using System.Collections.Generic;
using System.Text.RegularExpressions;
using DistributionServer;
using XMLManager;

namespace DDEngine
{
    /// <summary>
    /// The classification engine: finds the profile's patterns in a text and takes them out of it.
    /// </summary>
    public class DataDiscovery
    {
        // The profile's patterns, distinct by name, each with the templates that hold it.
        private readonly List<Pattern> m_Patterns = new List<Pattern>();
        private readonly Dictionary<string, List<string>> m_PatternTemplates = new Dictionary<string, List<string>>();

        public DataDiscovery(Profile profile)
        {
            if (profile.Templates == null)
            {
                return;
            }
            foreach (Template template in profile.Templates.TemplateList)
            {
                if (template.Tags == null)
                {
                    continue;
                }
                foreach (Tag tag in template.Tags.TagList)
                {
                    if (tag.Patterns == null)
                    {
                        continue;
                    }
                    foreach (Pattern pattern in tag.Patterns.PatternList)
                    {
                        if (!m_PatternTemplates.TryGetValue(pattern.Name, out List<string> templates))
                        {
                            m_Patterns.Add(pattern);
                            m_PatternTemplates[pattern.Name] = templates = new List<string>();
                        }
                        if (!templates.Contains(template.Name))
                        {
                            templates.Add(template.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every pattern found in the text, with its number of matches.
        /// </summary>
        public PatternCollection Classify(string text)
        {
            PatternCollection result = new PatternCollection();
            foreach (Pattern pattern in m_Patterns)
            {
                int count = Regex.Matches(text, pattern.RegularExpression).Count;
                if (count > 0)
                {
                    result.Patterns.Add(new PatternDDC
                    {
                        Name = pattern.Name,
                        Count = count,
                        MonetaryValue = pattern.MonetaryValue,
                        RiskLevel = pattern.RiskLevel,
                        Templates = string.Join(",", m_PatternTemplates[pattern.Name])
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The text without the matches of the named pattern; unchanged for a name the profile lacks.
        /// </summary>
        public string RemovePattern(string patternName, string text)
        {
            Pattern pattern = m_Patterns.Find(p => p.Name == patternName);
            return pattern == null ? text : Regex.Replace(text, pattern.RegularExpression, "");
        }
    }
}
