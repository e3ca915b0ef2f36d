/*
 * Runs a one-shot folder picker driven by files: reads the JSON request named by --request, shows
 * the native dialog with the request's title (or a default) and start path, and writes the chosen
 * path as UTF-8 without a byte-order mark to the request's result file. The exit code reports the
 * outcome: 0 for a chosen folder, 1 for a cancel (the result file is then written empty), and 2
 * for a missing or bad request or a failed write.
 */
using System.Text;
using System.Text.Json;

namespace QuasaVo.Tray;

internal static class FolderPickerMode
{
    public static int Run(string[] args)
    {
        var requestFile = GetArgValue(args, "--request");
        if (requestFile is null || !File.Exists(requestFile))
        {
            return 2;
        }

        FolderPickRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<FolderPickRequest>(File.ReadAllText(requestFile));
        }
        catch
        {
            return 2;
        }

        if (request is null || string.IsNullOrWhiteSpace(request.ResultFile))
        {
            return 2;
        }

        ApplicationConfiguration.Initialize();

        var selected = NativeFolderPicker.Pick(
            string.IsNullOrWhiteSpace(request.Title) ? "Select a folder" : request.Title,
            request.InitialPath);

        try
        {
            File.WriteAllText(request.ResultFile, selected ?? string.Empty, new UTF8Encoding(false));
        }
        catch
        {
            return 2;
        }

        return selected is null ? 1 : 0;
    }

    private static string? GetArgValue(string[] args, string name)
    {
        // Stops one short of the end, so a flag in last place with no value after it yields null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }
}

internal sealed record FolderPickRequest(string Title, string InitialPath, string ResultFile);
