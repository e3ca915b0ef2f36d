/*
 * Builds notification emails as subject and HTML-body pairs from plain values, for a single
 * successful run, a single failed run, and a seven-day summary table across workspaces. Each
 * builder returns a tuple and keeps no state, so calls can happen in any order. Caller-supplied
 * text that lands in the HTML (workspace names, error text, links) goes through
 * WebUtility.HtmlEncode, while subjects stay plain text. Byte totals in the success and digest
 * emails share one size formatter.
 */
using System.Net;

namespace QuasaVo.Core.Email;

/// <summary>
/// Builds subject lines and HTML bodies for notification emails.
/// </summary>
public static class EmailTemplates
{
    /// <summary>
    /// Appears in every subject line and in the footer of every body, so changing it rebrands all
    /// three emails.
    /// </summary>
    private const string Brand = "QuasaVo";

    /// <summary>Builds the email sent after a successful backup run.</summary>
    public static (string Subject, string Body) BackupSuccess(
        string workspaceName,
        DateTimeOffset runTime,
        int filesWritten,
        int filesSkipped,
        long bytesWritten,
        string dashboardUrl)
    {
        var subject = $"{Brand}: \"{workspaceName}\" backed up successfully";
        // Counts use N0, so 12345 files render with the current culture's group separator, for
        // example "12,345". Date and time come from runTime's own offset with no conversion.
        var body =
            "<html><body style=\"font-family:sans-serif;color:#1C2E40;max-width:560px;margin:auto\">\n" +
            "<h2 style=\"color:#3A5876\">✓ Backup complete</h2>\n" +
            $"<p><strong>{WebUtility.HtmlEncode(workspaceName)}</strong> was backed up on {runTime:dddd, d MMMM yyyy} at {runTime:HH:mm}.</p>\n" +
            "<table style=\"border-collapse:collapse;width:100%\">\n" +
            $"  <tr><td style=\"padding:4px 8px;background:#f8f9fa\">Files written</td><td style=\"padding:4px 8px\">{filesWritten:N0}</td></tr>\n" +
            $"  <tr><td style=\"padding:4px 8px;background:#f8f9fa\">Files unchanged</td><td style=\"padding:4px 8px\">{filesSkipped:N0}</td></tr>\n" +
            $"  <tr><td style=\"padding:4px 8px;background:#f8f9fa\">Data written</td><td style=\"padding:4px 8px\">{FormatBytes(bytesWritten)}</td></tr>\n" +
            "</table>\n" +
            $"<p style=\"margin-top:16px\"><a href=\"{WebUtility.HtmlEncode(dashboardUrl)}\" style=\"color:#3A5876\">Open dashboard →</a></p>\n" +
            "<hr style=\"border:none;border-top:1px solid #dee2e6;margin-top:24px\"/>\n" +
            $"<p style=\"color:#6c757d;font-size:12px\">You are receiving this because email notifications are enabled in {Brand} Settings.</p>\n" +
            "</body></html>";
        return (subject, body);
    }

    /// <summary>Builds the email sent after a failed backup run.</summary>
    public static (string Subject, string Body) BackupFailure(
        string workspaceName,
        DateTimeOffset runTime,
        string errorSummary,
        string logsUrl)
    {
        var subject = $"{Brand}: \"{workspaceName}\" backup failed";
        // The error summary is encoded before going into a monospace block, so markup characters
        // in exception text show literally instead of being parsed.
        var body =
            "<html><body style=\"font-family:sans-serif;color:#1C2E40;max-width:560px;margin:auto\">\n" +
            "<h2 style=\"color:#dc3545\">✗ Backup failed</h2>\n" +
            $"<p><strong>{WebUtility.HtmlEncode(workspaceName)}</strong> failed on {runTime:dddd, d MMMM yyyy} at {runTime:HH:mm}.</p>\n" +
            $"<p style=\"background:#fff3f3;border-left:4px solid #dc3545;padding:8px 12px;font-family:monospace;font-size:13px\">{WebUtility.HtmlEncode(errorSummary)}</p>\n" +
            $"<p><a href=\"{WebUtility.HtmlEncode(logsUrl)}\" style=\"color:#3A5876\">View logs →</a></p>\n" +
            "<hr style=\"border:none;border-top:1px solid #dee2e6;margin-top:24px\"/>\n" +
            $"<p style=\"color:#6c757d;font-size:12px\">You are receiving this because email notifications are enabled in {Brand} Settings.</p>\n" +
            "</body></html>";
        return (subject, body);
    }

    /// <summary>Builds the weekly summary email covering all workspaces.</summary>
    public static (string Subject, string Body) WeeklyDigest(
        DateTimeOffset weekStart,
        IReadOnlyList<WeeklyWorkspaceRow> rows,
        string dashboardUrl)
    {
        // Adding six days makes the range inclusive of seven days: a Monday weekStart ends on the
        // following Sunday.
        var weekEnd = weekStart.AddDays(6);
        // The %d specifier prints just the end day number, so a week starting 3 March reads "Mar
        // 3-9".
        var subject = $"{Brand}: your weekly backup summary ({weekStart:MMM d}-{weekEnd:%d})";

        // Each row becomes one table row; an empty list leaves the tbody empty but still builds a
        // valid email. A null LastRunAt shows "-", and HasError picks the warning or OK badge.
        var rowsHtml = string.Join("\n", rows.Select(r =>
            "<tr>\n" +
            $"  <td style=\"padding:6px 8px\">{WebUtility.HtmlEncode(r.WorkspaceName)}</td>\n" +
            $"  <td style=\"padding:6px 8px;text-align:center\">{r.RunCount}</td>\n" +
            $"  <td style=\"padding:6px 8px;text-align:right\">{FormatBytes(r.BytesWritten)}</td>\n" +
            $"  <td style=\"padding:6px 8px;text-align:center\">{(r.LastRunAt.HasValue ? r.LastRunAt.Value.ToString("d MMM HH:mm") : "-")}</td>\n" +
            $"  <td style=\"padding:6px 8px;text-align:center\">{(r.HasError ? "<span style='color:#dc3545'>⚠ Error</span>" : "<span style='color:#198754'>✓ OK</span>")}</td>\n" +
            "</tr>"));

        var body =
            "<html><body style=\"font-family:sans-serif;color:#1C2E40;max-width:620px;margin:auto\">\n" +
            "<h2 style=\"color:#3A5876\">Weekly backup summary</h2>\n" +
            $"<p style=\"color:#6c757d\">{weekStart:d MMMM} - {weekEnd:d MMMM yyyy}</p>\n" +
            "<table style=\"border-collapse:collapse;width:100%;font-size:14px\">\n" +
            "  <thead><tr style=\"background:#3A5876;color:#fff\">\n" +
            "    <th style=\"padding:6px 8px;text-align:left\">Workspace</th>\n" +
            "    <th style=\"padding:6px 8px\">Runs</th>\n" +
            "    <th style=\"padding:6px 8px;text-align:right\">Data written</th>\n" +
            "    <th style=\"padding:6px 8px\">Last run</th>\n" +
            "    <th style=\"padding:6px 8px\">Status</th>\n" +
            "  </tr></thead>\n" +
            $"  <tbody>{rowsHtml}</tbody>\n" +
            "</table>\n" +
            $"<p style=\"margin-top:16px\"><a href=\"{WebUtility.HtmlEncode(dashboardUrl)}\" style=\"color:#3A5876\">Open dashboard →</a></p>\n" +
            "<hr style=\"border:none;border-top:1px solid #dee2e6;margin-top:24px\"/>\n" +
            $"<p style=\"color:#6c757d;font-size:12px\">You are receiving this because weekly email summaries are enabled in {Brand} Settings.</p>\n" +
            "</body></html>";
        return (subject, body);
    }

    /// <summary>
    /// Picks the largest binary unit the value reaches, testing GB first so each later check only
    /// sees smaller values.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            // The double divisor forces floating division; 1610612736 bytes gives "1.5 GB".
            return $"{bytes / (1024d * 1024 * 1024):F1} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            // For example, 1572864 bytes divides to 1.5 and prints "1.5 MB".
            return $"{bytes / (1024d * 1024):F1} MB";
        }

        if (bytes >= 1024L)
        {
            // KB uses no decimals, so 1536 bytes rounds to "2 KB".
            return $"{bytes / 1024d:F0} KB";
        }

        // Values under 1024, including zero and any negative number, fall through every check and
        // print as a raw byte count.
        return $"{bytes} B";
    }
}
