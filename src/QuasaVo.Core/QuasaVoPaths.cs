namespace QuasaVo.Core;

/// <summary>
/// Where the app keeps its data: the user's application-data folder plus QuasaVo.
/// </summary>
public static class QuasaVoPaths
{
    /// <summary>The app's data folder.</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "QuasaVo");

    /// <summary>The saved licence.</summary>
    public static string LicenceFilePath => Path.Combine(DataDirectory, "licence.json");

    /// <summary>The folder of the daily log files.</summary>
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");

    /// <summary>Today's log file, quasavo-yyyyMMdd.log.</summary>
    public static string TodaysLogPath => Path.Combine(LogsDirectory, $"quasavo-{DateTime.Now:yyyyMMdd}.log");
}
