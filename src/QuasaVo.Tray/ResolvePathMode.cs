/*
 * Resolves a path on request through files: reads the JSON request named by --request and trims
 * the path. When NetworkPathHelper can turn a mapped drive into its UNC form, that form is used
 * instead. The result is written as UTF-8 without a byte-order mark to the request's result file.
 * Exit code 0 means the file was written, and 2 covers a missing request file, bad JSON, a blank
 * path or result file, or a failed write.
 */
using System.Text;
using System.Text.Json;
using QuasaVo.Engine;

namespace QuasaVo.Tray;

internal static class ResolvePathMode
{
    public static int Run(string[] args)
    {
        var requestFile = GetArgValue(args, "--request");
        if (requestFile is null || !File.Exists(requestFile))
        {
            return 2;
        }

        ResolvePathRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<ResolvePathRequest>(File.ReadAllText(requestFile));
        }
        catch
        {
            return 2;
        }

        if (request is null || string.IsNullOrWhiteSpace(request.Path) || string.IsNullOrWhiteSpace(request.ResultFile))
        {
            return 2;
        }

        var trimmed = request.Path.Trim();
        // When normalization returns false, the trimmed input itself is written back unchanged.
        var resolved = NetworkPathHelper.TryNormalizeMappedDriveToUnc(trimmed, out var unc)
            ? unc!
            : trimmed;

        try
        {
            File.WriteAllText(request.ResultFile, resolved, new UTF8Encoding(false));
        }
        catch
        {
            return 2;
        }

        return 0;
    }

    private static string? GetArgValue(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Empty defaults mean missing JSON keys still deserialize, and the blank checks above then
    /// reject them.
    /// </summary>
    private sealed class ResolvePathRequest
    {
        public string Path { get; set; } = string.Empty;

        public string ResultFile { get; set; } = string.Empty;
    }
}
