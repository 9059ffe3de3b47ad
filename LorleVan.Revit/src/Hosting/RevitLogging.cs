using LorleVan.Shared.Services;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LorleVan.Revit.Hosting;

/// <summary>Sends the add-in's log to its own file, apart from the other LorleVan hosts'.</summary>
internal static class RevitLogging
{
    public static string LogPath { get; } = Path.Combine(Path.GetTempPath(), "LorleVanLogs", "Revit", "AppLog.Log");

    public static void Configure()
    {
        // The shared LoggingService then leaves this configuration alone.
        LoggingService.HostConfiguresLogging = true;
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        var config = new LoggingConfiguration();
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, new FileTarget("revit")
        {
            FileName = LogPath,
            ArchiveAboveSize = 10 * 1024 * 1024,
            MaxArchiveFiles = 5,
        });
        LogManager.Configuration = config;
    }
}
