namespace TestMailServer;

/// <summary>
/// Waar de app zijn data bewaart: alles gaat naar %LocalAppData%.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Computed once; the other paths are rebuilt from it on each access.
    /// </summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TestMailServer");

    /// <summary>
    /// Not created here; only Save creates DataFolder.
    /// </summary>
    public static string MailFolder => Path.Combine(DataFolder, "Mails");

    public static string WebViewFolder => Path.Combine(DataFolder, "WebView2");

    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
}
