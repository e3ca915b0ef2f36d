using System.Security;

namespace QuasaVo.Dashboard.Helpers;

/// <summary>
/// Converts raw .NET / Windows error messages embedded in <c>BackupRun.ErrorMessage</c>
/// and <c>FileCopyFailure.ErrorMessage</c> into plain English for non-technical users.
/// </summary>
public static class BackupErrorTranslator
{
    /// <summary>
    /// Returns a user-friendly message for a single raw error string.
    /// Returns the original string unchanged when no known pattern matches,
    /// stripping <em>"Copy failed: &lt;path&gt; - "</em> prefixes so only the
    /// meaningful reason is surfaced.
    /// </summary>
    public static string Translate(string rawMessage)
    {
        // Null, empty or whitespace input gives a generic message instead of being matched.
        if (string.IsNullOrWhiteSpace(rawMessage))
            return "An unexpected error occurred.";

        // Matching is case-insensitive ordinal substring, and the first matching branch wins.
        // Reordering the checks changes which advice a message gets. For example, the app's
        // "destination storage is full" must precede the generic disk-full check.
        var msg = rawMessage;

        // ---- App-generated messages -----------------------------------
        if (Contains(msg, "unavailable for") && Contains(msg, "minutes - backup aborted"))
            return "The backup destination was unreachable for too long and the backup was " +
                   "aborted. Reconnect your NAS or network drive and start the backup again.";

        if (Contains(msg, "destination storage is full"))
            return "Your backup drive is full - the backup was aborted. Free up space on the " +
                   "destination drive and try again.";

        // Source file vanished between enumeration and copy.
        if (Contains(msg, "source file was removed or moved during the backup"))
            return "A source file was removed while the backup was running. This is normal - it " +
                   "will be skipped on this run.";

        // ---- Network / UNC path failures ------------------------------
        // "The specified network name is no longer available" is left to the mid-copy branch below.
        if (Contains(msg, "network path was not found") ||
            (Contains(msg, "\\\\") && Contains(msg, "not found")))
        {
            // Quoted text is preferred. Otherwise only a drive root such as "E:\" is shown.
            var share = ExtractPath(msg);
            return share != null
                ? $"Your backup destination ({share}) couldn't be reached. Check that your NAS or " +
                  $"network drive is online and connected."
                : "Your backup destination couldn't be reached. Check that your NAS or network drive " +
                  "is online and connected.";
        }

        // ---- Device / drive not ready ---------------------------------
        if (Contains(msg, "device is not ready") || Contains(msg, "drive is not ready"))
        {
            // Turns the first letter-colon pair into its drive root: "e:" becomes "E:\".
            var drive = ExtractDriveLetter(msg);
            return drive != null
                ? $"Drive {drive} isn't ready. Check that your external drive or NAS is connected " +
                  $"and powered on."
                : "The backup drive isn't ready. Check that your external drive or NAS is connected " +
                  "and powered on.";
        }

        // ---- Network connection lost mid-copy -------------------------
        if (Contains(msg, "the specified network name is no longer available") ||
            Contains(msg, "broken pipe") ||
            Contains(msg, "connection was aborted"))
        {
            return "The connection to your backup drive was lost mid-backup. The backup may be " +
                   "incomplete. Check your network and try again.";
        }

        // ---- Access denied --------------------------------------------
        if ((Contains(msg, "access to the path") && Contains(msg, "denied")) ||
            Contains(msg, "access is denied") ||
            Contains(msg, "unauthorized access"))
        {
            var path = ExtractPath(msg);
            return path != null
                ? $"Access denied to \"{path}\". Check that QuasaVo has permission to read or " +
                  $"write to that location."
                : "Access was denied to a file or folder. Check that QuasaVo has the " +
                  "necessary permissions.";
        }

        // ---- Disk full ------------------------------------------------
        if (Contains(msg, "there is not enough space") ||
            Contains(msg, "disk full") ||
            Contains(msg, "not enough space on the disk"))
        {
            return "Your backup drive is full. Free up space on the destination drive and try again.";
        }

        // ---- File locked / in use -------------------------------------
        if (Contains(msg, "being used by another process") ||
            Contains(msg, "file is locked") ||
            Contains(msg, "sharing violation"))
        {
            // A file name is found only for messages starting with "Copy failed:". Others get the
            // generic wording.
            var fileName = ExtractFileName(msg);
            return fileName != null
                ? $"\"{fileName}\" is open in another application and couldn't be backed up. " +
                  $"Close the file and run the backup again."
                : "A file is open in another application and couldn't be backed up. Close it and " +
                  "run the backup again.";
        }

        // ---- Path too long (Windows 260-char limit) --------------------
        if (Contains(msg, "path is too long") ||
            Contains(msg, "path too long") ||
            (Contains(msg, "exceeded") && Contains(msg, "characters")))
        {
            return "A file path is too long for Windows. Shorten the folder or file names and " +
                   "try again.";
        }

        // ---- File not found (after enumeration) -----------------------
        // Only matches raw .NET copy/move exception messages, not enum wrapper strings
        if (Contains(msg, "could not find file") ||
            (Contains(msg, "file not found") && !Contains(msg, "copy failed")))
        {
            // The "copy failed" exclusion leaves wrapped messages containing "file not found" to
            // the later branches.
            return "A file was removed between the time the backup started and the time it was " +
                   "copied. This is normal - the backup will catch it on the next run.";
        }

        // ---- Directory not found --------------------------------------
        if (Contains(msg, "could not find a part of the path") ||
            Contains(msg, "directory not found"))
        {
            var path = ExtractPath(msg);
            return path != null
                ? $"Folder \"{path}\" no longer exists. Check that your source or destination " +
                  $"folders are still accessible."
                : "A folder in your backup path no longer exists. Check your source and " +
                  "destination folder settings.";
        }

        // ---- Aborted / cancelled mid-copy -----------------------------
        if (Contains(msg, "was interrupted") ||
            Contains(msg, "operation was cancelled") ||
            Contains(msg, "canceled"))
        {
            // Both spellings are caught: "cancelled" by the phrase check and "canceled" on its
            // own.
            return "Backup was interrupted before it finished. Run it again to complete.";
        }

        // ---- Strip verbose "Copy failed: path - raw" prefix -----------
        var plain = msg;
        // Fallback for unmatched text. Everything up to and including the first " - " is dropped:
        // "Copy failed: D:\a.txt - Some reason" becomes "Some reason". The result is then capped
        // at 200 characters; longer text becomes its first 197 characters plus "…".
        if (plain.StartsWith("Copy failed:", StringComparison.OrdinalIgnoreCase))
        {
            var dash = plain.IndexOf(" - ", StringComparison.Ordinal);
            if (dash >= 0)
                plain = plain[(dash + 3)..].Trim();
        }

        // ---- Truncate unknown messages to something readable ----------
        return plain.Length > 200 ? plain[..197] + "…" : plain;
    }

    /// <summary>
    /// Format a semicolon-joined <c>BackupRun.ErrorMessage</c> for primary display.
    /// Translates the first entry and appends an "(N more files affected)" suffix
    /// when there are additional entries. Single-entry strings are translated as a whole.
    /// </summary>
    public static string TranslateSummary(string rawMessage)
    {
        // Returns empty here, unlike Translate, which returns a generic sentence for empty input.
        if (string.IsNullOrWhiteSpace(rawMessage))
            return string.Empty;

        // ".; " is listed first so a period before the separator is consumed with it. Trailing
        // periods are also trimmed. "a - x.; b - y" gives "a - x" and "b - y".
        var parts = rawMessage
            .Split(new[] { ".; ", "; " }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim().TrimEnd('.'))
            .Where(p => p.Length > 0)
            .ToArray();

        // A single entry is translated from the raw string, not the trimmed part.
        if (parts.Length <= 1)
            return Translate(rawMessage);

        var first = Translate(parts[0]);
        // Three entries give "(2 more files affected)". Two entries give "(1 more file affected)".
        var extra = parts.Length - 1;
        return $"{first} ({extra} more {(extra == 1 ? "file" : "files")} affected)";
    }

    // ------------------------------------------------------------------
    // Internal helpers
    // ------------------------------------------------------------------

    private static bool Contains(string source, string value) =>
        source.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first single letter (not the end of a word such as "failed:") followed by a
    /// colon anywhere in the text, uppercased with a backslash appended.
    /// </summary>
    private static string? ExtractDriveLetter(string msg)
    {
        // Matches things like "E:\" or "E:\Backup"
        for (int i = 0; i < msg.Length - 1; i++)
        {
            if (char.IsLetter(msg[i]) && msg[i + 1] == ':' && (i == 0 || !char.IsLetter(msg[i - 1])))
                return $"{char.ToUpperInvariant(msg[i])}:\\";
        }
        return null;
    }

    /// <summary>
    /// Single quotes are tried before double quotes. A pair with nothing between them is skipped.
    /// </summary>
    private static string? ExtractPath(string msg)
    {
        // Try to pull a quoted path first
        var sq = msg.IndexOf('\'');
        if (sq >= 0)
        {
            var ec = msg.IndexOf('\'', sq + 1);
            if (ec > sq + 1)
                return msg[(sq + 1)..ec];
        }

        var dq = msg.IndexOf('"');
        if (dq >= 0)
        {
            var ec = msg.IndexOf('"', dq + 1);
            if (ec > dq + 1)
                return msg[(dq + 1)..ec];
        }

        // Fallback: extract drive letter
        return ExtractDriveLetter(msg);
    }

    private static string? ExtractFileName(string msg)
    {
        // Pattern: "Copy failed: <path> - ..." - path follows "Copy failed: "
        if (msg.StartsWith("Copy failed:", StringComparison.OrdinalIgnoreCase))
        {
            var prefix = "Copy failed:".Length;
            var dash = msg.IndexOf(" - ", prefix, StringComparison.Ordinal);
            // Requires at least one character between the prefix and " - ".
            if (dash > prefix)
            {
                var fullPath = msg[prefix..dash].Trim();
                // Only the last path segment is shown: "D:\docs\a.txt" gives "a.txt".
                return Path.GetFileName(fullPath);
            }
        }
        return null;
    }
}
