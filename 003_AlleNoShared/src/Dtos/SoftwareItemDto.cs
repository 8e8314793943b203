namespace AlleNo.Shared.Dtos
{
    /// <summary>
    /// Only DisplayName and RegistryHive are required; other members may be null. InstallDate stays
    /// raw registry text, and a null EstimatedSizeKb means no size was reported, which is not the
    /// same as zero.
    /// </summary>
    public sealed record SoftwareItemDto
    {
        /// <summary>
        /// The display name of the software (e.g. "Google Chrome").
        /// </summary>
        public required string DisplayName { get; init; }

        /// <summary>
        /// The version of the software as reported in the registry (e.g. "91.0.4472.124").
        /// </summary>
        public string DisplayVersion { get; init; }

        /// <summary>
        /// The publisher of the software (e.g. "Google LLC").
        /// </summary>
        public string Publisher { get; init; }

        // The product code is typically the MSI GUID for MSI-based installs, and may be empty for non-MSI installs. 
        // This won't always be available, so it can be null.
        public string ProductCode { get; init; }

        // The quiet uninstall string is a command line that can be used to uninstall the software without user interaction. 
        public string QuietUninstallString { get; init; }

        /// <summary>
        /// The install date of the software, if available, in the format reported by the registry (e.g. "20210615").
        /// </summary>
        public string InstallDate { get; init; }

        // Estimated size in KB. 
        public long? EstimatedSizeKb { get; init; }
        /// <summary>
        /// Required, so an object initializer that omits it does not compile.
        /// </summary>
        public required string RegistryHive { get; init; } 
    }
}
