namespace MarketPos.Data;

/// <summary>
/// Kullaniciya ozel veri klasoru (%LOCALAPPDATA%\MarketPos): ImageStore ve
/// CustomerScreenAdStore da ayni kok altinda calisir.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Resolved once per process. VeriAnahtari builds its key folder under this same root.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MarketPos");

    public static string DatabasePath => Path.Combine(Root, "marketpos.db");

    public static string BackupDirectory => Path.Combine(Root, "backups");

    public static string LogDirectory => Path.Combine(Root, "logs");

    public static void EnsureCreated()
    {
        // CreateDirectory does nothing for folders that already exist, so this can run on every
        // start.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
