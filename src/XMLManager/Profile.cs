using System.Collections.Generic;

namespace XMLManager
{
    /// <summary>
    /// A scan profile as the platform stores it in Profiles\&lt;name&gt;.xml: what to scan
    /// (Dataset, FileMask), what to look for (Templates) and where to report (DBConnectionString,
    /// "&lt;s&gt;server&lt;/s&gt;&lt;d&gt;database&lt;/d&gt;&lt;u&gt;user&lt;/u&gt;&lt;p&gt;encrypted password&lt;/p&gt;&lt;a&gt;0 for SQL login&lt;/a&gt;").
    /// </summary>
    public class Profile
    {
        public int ProfileID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AgentHost { get; set; }
        public string Checksum { get; set; }
        public long ProfileChecksum { get; set; }
        public bool ClassifyNow { get; set; }
        public string DBConnectionString { get; set; }
        public Dataset Dataset { get; set; }
        public FileMask FileMask { get; set; }
        public Templates Templates { get; set; }
    }

    /// <summary>
    /// The data source: Component names the connector, Username holds the Dropbox access token
    /// and TemplateId the Dropbox file-properties template.
    /// </summary>
    public class Dataset
    {
        public string Component { get; set; }
        public string Username { get; set; }
        public string TemplateId { get; set; }
        public List<Sharefolder> Sharefolders { get; set; }
    }

    /// <summary>
    /// One folder to scan; FolderPath "All" means the whole Dropbox.
    /// </summary>
    public class Sharefolder
    {
        public string Server { get; set; }
        public string FolderPath { get; set; }
    }

    /// <summary>
    /// Which files to scan: Mode is "All", "Include Selected" or "Exclude Selected" over the
    /// masks' file types ("*.docx"); OCREnabled is 1 to read the text of images.
    /// </summary>
    public class FileMask
    {
        public string Mode { get; set; }
        public int OCREnabled { get; set; }
        public Masks Masks { get; set; }
    }

    public class Masks
    {
        public List<string> FileTypes { get; set; }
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
    /// One kind of sensitive data: Value is matched as Type says ("String" in any case, "Case
    /// Sensitive String" or "Regular Expression"); each hit weighs RiskLevel and MonetaryValue.
    /// </summary>
    public class Pattern
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public int RiskLevel { get; set; }
        public string Confidence { get; set; }
        public int MonetaryValue { get; set; }
    }
}
