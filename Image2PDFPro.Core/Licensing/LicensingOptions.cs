namespace Image2PDFPro.Core.Licensing;

/// <summary>
/// Licensing, billing and analytics settings. The defaults name no project, key or real server, so
/// nothing can be verified until the program loads its own settings.
/// </summary>
public sealed class LicensingOptions
{
    /// <summary>
    /// "FirebaseSpark" selects the Firebase client; any other value the licensing server client.
    /// </summary>
    public string Backend { get; set; } = "Server";
    public string LicenseServerUrl { get; set; } = "https://licensing.example";
    public string FirebaseProjectId { get; set; } = string.Empty;
    public string FirebaseApiKey { get; set; } = string.Empty;
    public bool AutomatedBillingEnabled { get; set; }
    public bool BillingTestOnly { get; set; }
    public int OfflineAccessDays { get; set; } = 7;
    public int RequestTimeoutSeconds { get; set; } = 15;
}
