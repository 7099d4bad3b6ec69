using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// The scan profile that the agent hands to both starts, read and written with XmlSerializer.
    /// </summary>
    public class Profile
    {
        public int ProfileID { get; set; }
        public string DBConnectionString { get; set; }
        public Dataset Dataset { get; set; }
        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string MailboxType { get; set; }
        public string Component { get; set; }
        public string TenantRegion { get; set; }
        public List<Sharefolder> Sharefolders { get; set; }
    }

    public class Sharefolder
    {
        public string Server { get; set; }
    }

    public class Templates
    {
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        public string Name { get; set; }
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        public Patterns Patterns { get; set; }
    }

    public class Patterns
    {
        public List<Pattern> PatternList { get; set; }
    }

    /// <summary>
    /// A content type: what the engine looks for (RegularExpression) and what each match is worth.
    /// </summary>
    public class Pattern
    {
        public string Name { get; set; }
        public string RegularExpression { get; set; }
        public string MonetaryValue { get; set; }
        public int RiskLevel { get; set; }
    }
}
