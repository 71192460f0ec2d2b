namespace BarcodeLabelMaker.Services;

public static class AppPaths
{
    /// <summary>
    /// Process path is preferred over the base directory; every app file sits next to the program.
    /// </summary>
    public static string ExeDir { get; } = Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
    public static string ConfigPath => Path.Combine(ExeDir, "config.json");
    public static string LabelsDir => Path.Combine(ExeDir, "labels");
    public static string LogsDir => Path.Combine(ExeDir, "logs");

    static readonly object LogLock = new();
    /// <summary>
    /// The name holds the current date, so each day logs to a new file.
    /// </summary>
    public static string LogPath => Path.Combine(LogsDir, $"BarcodeLabelMaker-{DateTime.Now:yyyyMMdd}.log");

    public static void EnsureCreated()
    {
        try
        {
            Directory.CreateDirectory(LabelsDir);
            Directory.CreateDirectory(LogsDir);
            // Directory creation comes first, so any failure here can still be written to the logs
            // folder.
            if (!File.Exists(ConfigPath)) Config.Save(new AppConfig());
        }
        catch (Exception ex) { Log("EnsureCreated failed: " + ex.Message); }
    }

    public static void Log(string message)
    {
        try
        {
            // The lock serialises appends from different threads in this process so lines are not
            // interleaved.
            lock (LogLock)
            {
                // The folder is created again on every write, so logging still works if the folder
                // was deleted.
                Directory.CreateDirectory(LogsDir);
                File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* never let logging break the app */ }
    }
}
