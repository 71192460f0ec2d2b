using System.Text.Json;

namespace BarcodeLabelMaker.Services;

public class AppConfig
{
    public List<string> RecentFiles { get; set; } = new();
    public double DefaultLabelWidth { get; set; } = 60;
    public double DefaultLabelHeight { get; set; } = 40;
    public string LastPdfFolder { get; set; } = "";
    public string LastLabelFolder { get; set; } = "";
    public double GridMm { get; set; } = 1;
    public bool SnapToGrid { get; set; } = true;
    public double Zoom { get; set; } = 6;
    public string LastDsn { get; set; } = "";
    public long SerialCounter { get; set; } = 1;
    public string EulaAccepted { get; set; } = "";
    public string EulaAcceptedOn { get; set; } = "";
}

public static class Config
{
    static AppConfig? _current;
    /// <summary>
    /// Loaded lazily on first use and then cached; Save swaps the cache for the object it was
    /// given.
    /// </summary>
    public static AppConfig Current => _current ??= Load();

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(AppPaths.ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(AppPaths.ConfigPath)) ?? new AppConfig();
        }
        catch (Exception ex) { AppPaths.Log("Config load failed: " + ex.Message); }
        return new AppConfig();
    }

    public static void Save(AppConfig cfg)
    {
        // The cache is updated before writing, so the in-memory settings change even if the save
        // to disk fails.
        _current = cfg;
        try
        {
            File.WriteAllText(AppPaths.ConfigPath, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { AppPaths.Log("Config save failed: " + ex.Message); }
    }

    public static void AddRecent(string path)
    {
        var c = Current;
        // Removing the path first stops duplicates and moves an existing entry to the top.
        c.RecentFiles.Remove(path);
        c.RecentFiles.Insert(0, path);
        // Keeps only the 10 most recent files; older entries beyond index 9 are dropped.
        if (c.RecentFiles.Count > 10) c.RecentFiles.RemoveRange(10, c.RecentFiles.Count - 10);
        Save(c);
    }
}
