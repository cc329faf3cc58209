using System;

namespace Intelledox.Model
{
    /// <summary>
    /// A tenant.
    /// </summary>
    public class BusinessUnit
    {
        public Guid BusinessUnitGuid { get; set; }

        /// <summary>
        /// The tenant's number, the buid of URLs and of the IxBUIdentifier cookie.
        /// </summary>
        public int IdentifyBusinessUnit { get; set; }

        public string Eula { get; set; }

        public bool EnforceEula { get; set; }

        public bool SamlEnabled { get; set; }
    }

    /// <summary>
    /// A tenant's own site title.
    /// </summary>
    public class Skin
    {
        public string SiteTitle { get; set; }

        public bool HasTitle => !string.IsNullOrEmpty(SiteTitle);
    }

    /// <summary>
    /// The state of the product's licence.
    /// </summary>
    public class License
    {
        public LicenseType Type { get; set; }
    }

    public enum LicenseType
    {
        Valid,
        Expired,
        Invalid
    }

    public enum IntelledoxModule
    {
        ExternalUsers,
        DynamicContent,
        Workflow
    }
}
