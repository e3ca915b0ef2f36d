/*
 * Holds the application settings in memory, reading them once from a JSON file in the data
 * directory when the service is constructed. SaveAsync writes the file, mirrors StartWithWindows
 * into the current user's Windows Run registry key, then swaps the in-memory copy and raises
 * SettingsChanged.
 */
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Text.Json;

namespace QuasaVo.Infrastructure.Services;

[SupportedOSPlatform("windows")]
public sealed class AppSettingsService : IAppSettingsService
{
    private static readonly string SettingsPath = Path.Combine(QuasaVoPaths.DataDirectory, "settings.json");
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private const string AutoStartValueName = "QuasaVo";
    private const string AutoStartKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    private AppSettings _current;

    public AppSettings Current => _current;

    public event Action? SettingsChanged;

    public AppSettingsService()
    {
        _current = Load();
    }

    /// <summary>
    /// If creating the directory or writing the file throws, the registry, Current and subscribers
    /// are all left untouched.
    /// </summary>
    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var json = JsonSerializer.Serialize(settings, _jsonOptions);
        await File.WriteAllTextAsync(SettingsPath, json);
        ApplyAutoStart(settings.StartWithWindows);
        // Stores the caller's own instance, so later changes the caller makes to it show through
        // Current.
        _current = settings;
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// A missing file, an unreadable file, malformed JSON or a literal JSON null all yield default
    /// settings instead of throwing from the constructor.
    /// </summary>
    private static AppSettings Load()
    {
        if (!File.Exists(SettingsPath))
            return new AppSettings();

        try
        {
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    private static void ApplyAutoStart(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AutoStartKeyPath, writable: true);
            if (key is null) return;

            if (enable)
            {
                // With no known process path, nothing is written and any earlier entry stays in
                // place.
                var processPath = Environment.ProcessPath ?? string.Empty;
                if (!string.IsNullOrEmpty(processPath))
                    key.SetValue(AutoStartValueName, $"\"{processPath}\"");
            }
            else
            {
                key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
            }
        }
        catch { /* Registry write failure is non-fatal */ }
    }
}
