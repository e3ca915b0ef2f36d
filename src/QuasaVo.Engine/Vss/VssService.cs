using QuasaVo.Core.Abstractions;
using Microsoft.Extensions.Logging;
using System.Management;

namespace QuasaVo.Engine.Vss;

/// <summary>
/// Creates and deletes Volume Shadow Copies via Win32_ShadowCopy.
/// Shadow copy creation is offloaded to a thread-pool thread via <see cref="Task.Run(Action)"/>
/// because ManagementObjectSearcher / ManagementClass are synchronous and must not
/// block the async backup pipeline from running alongside other operations.
/// </summary>
public sealed class VssService : IVssService
{
    private readonly ILogger<VssService> _logger;

    public VssService(ILogger<VssService> logger) => _logger = logger;

    public async Task<VssShadowSet?> TryCreateAsync(
        IReadOnlyList<string> sourceFolders,
        CancellationToken ct)
    {
        // Two-pass: collect all unique volume roots with case-insensitive comparison,
        // then remap each folder.
        var drives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in sourceFolders)
        {
            if (string.IsNullOrWhiteSpace(folder))
                continue;

            var root = Path.GetPathRoot(folder);
            if (!string.IsNullOrEmpty(root))
                drives.Add(root.TrimEnd('\\') + "\\");
        }

        if (drives.Count == 0)
            return null;

        var shadowIds    = new List<string>();
        var driveMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (var drive in drives)
            {
                ct.ThrowIfCancellationRequested();

                var result = await TryCreateShadowCopyAsync(drive, ct);
                if (result is null)
                {
                    _logger.LogWarning(
                        "VSS: could not create shadow copy for drive '{Drive}' - falling back to direct access",
                        drive);

                    // All or nothing: if any volume fails, the copies already made are removed and the
                    // caller reads the live folders.
                    await DeleteAsync(shadowIds, CancellationToken.None);
                    return null;
                }

                shadowIds.Add(result.Value.ShadowId);
                driveMapping[drive] = result.Value.DevicePath;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel after some volumes got copies removes those copies before it is rethrown.
            await DeleteAsync(shadowIds, CancellationToken.None);
            throw;
        }

        var remapped = sourceFolders
            .Select(folder =>
            {
                if (string.IsNullOrWhiteSpace(folder))
                    return folder;

                var root = Path.GetPathRoot(folder);
                // Folders whose volume has no mapping, such as relative paths, are passed through
                // unchanged.
                if (root is null || !driveMapping.TryGetValue(root.TrimEnd('\\') + "\\", out var shadow))
                    return folder;

                // Example: C:\Data\Docs with root C:\ becomes the shadow device path +
                // "\Data\Docs"; a bare root maps to the device path plus "\".
                var relative = folder[root.Length..].TrimStart('\\', '/');
                return string.IsNullOrEmpty(relative)
                    ? shadow + "\\"
                    : shadow + "\\" + relative;
            })
            .ToList();

        _logger.LogInformation(
            "VSS: created {Count} shadow copy/copies for drives: {Drives}",
            shadowIds.Count,
            string.Join(", ", drives));

        return new VssShadowSet
        {
            RemappedSourceFolders = remapped,
            ShadowIds             = shadowIds,
        };
    }

    /// <summary>
    /// Each ID is deleted on its own, and a failure is only logged so the remaining copies are
    /// still removed.
    /// </summary>
    public Task DeleteAsync(IReadOnlyList<string> shadowIds, CancellationToken ct)
    {
        foreach (var shadowId in shadowIds)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{EscapeWql(shadowId)}'");

                foreach (ManagementObject obj in searcher.Get())
                {
                    obj.Delete();
                }

                _logger.LogDebug("VSS: deleted shadow copy {Id}", shadowId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VSS: failed to delete shadow copy {Id}", shadowId);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the synchronous WMI call on a thread-pool thread.
    /// Returns (ShadowId, DeviceObject) on success, or null on any failure, after deleting a copy
    /// that was made but whose device path could not be read.
    /// </summary>
    private async Task<(string ShadowId, string DevicePath)?> TryCreateShadowCopyAsync(
        string volume,
        CancellationToken ct)
    {
        return await Task.Run<(string ShadowId, string DevicePath)?>(() =>
        {
            // Set once a copy exists, so a failure after that deletes it rather than leaving it.
            string? shadowId = null;
            try
            {
                using var shadowClass = new ManagementClass("Win32_ShadowCopy");
                using var inParams    = shadowClass.GetMethodParameters("Create");

                inParams["Volume"]  = volume;
                // ClientAccessible makes the copy readable through its DeviceObject path, which
                // the remapped folders use.
                inParams["Context"] = "ClientAccessible";

                using var outParams = shadowClass.InvokeMethod("Create", inParams, null);
                if (outParams is null)
                    return null;

                var returnCode = Convert.ToInt32(outParams["ReturnValue"]);
                // A nonzero WMI return code means no copy was made, so there is nothing to clean
                // up.
                if (returnCode != 0)
                {
                    _logger.LogWarning(
                        "VSS: Win32_ShadowCopy.Create returned {Code} for volume '{Volume}'",
                        returnCode,
                        volume);
                    return null;
                }

                shadowId = outParams["ShadowID"]?.ToString();
                if (string.IsNullOrEmpty(shadowId))
                    return null;

                // Query the shadow copy's DeviceObject to use as the new path root.
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_ShadowCopy WHERE ID = '{EscapeWql(shadowId)}'");

                foreach (ManagementObject obj in searcher.Get())
                {
                    var deviceObject = obj["DeviceObject"]?.ToString();
                    if (!string.IsNullOrEmpty(deviceObject))
                        return (shadowId, deviceObject);
                }

                DeleteAsync([shadowId], CancellationToken.None).GetAwaiter().GetResult();
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VSS: exception creating shadow copy for volume '{Volume}'", volume);
                if (!string.IsNullOrEmpty(shadowId))
                    DeleteAsync([shadowId], CancellationToken.None).GetAwaiter().GetResult();
                return null;
            }
        }, ct);
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the quote escapes added next are not doubled.
    /// </summary>
    private static string EscapeWql(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'");
}
