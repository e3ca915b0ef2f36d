/*
 * Shows the application's log files in a dark, color-coded panel with level and text filters. On
 * initialization it loads sorted workspace names through a scoped repository to feed the text
 * filter's suggestion list. It then calls LoadLinesAsync, which lists files matching
 * "quasavo-*.log" and picks one, and ReadSelectedFileAsync, which reads that file and filters and
 * reverses its lines into _displayLines for BuildRenderTree to draw. After the first render, a
 * five-second timer loop rereads the file while auto-refresh is on and the selection equals
 * QuasaVoPaths.TodaysLogPath. Dispose stops that loop, and the filter handlers reread the file in
 * the background before re-rendering through InvokeAsync.
 */
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// The nested attribute at the bottom of the class renders the page interactively on the server
/// with prerendering turned off, so initialization and the timer start only happen in the live
/// circuit.
/// </summary>
[Route("/logs")]
[Logs.InteractiveServerWithoutPrerenderAttribute]
public class Logs : ComponentBase, IDisposable
{
    /// <summary>
    /// Full paths of the matching log files, sorted descending as strings; they are the picker's
    /// option values and the list OnFileChanged checks input against.
    /// </summary>
    private List<string> _availableFiles = [];
    /// <summary>
    /// Null until LoadLinesAsync first chooses a file; after that the ??= assignment keeps the
    /// user's choice across refreshes.
    /// </summary>
    private string? _selectedFile;
    /// <summary>
    /// Filtered lines in newest-first order, never more than MaxLines.
    /// </summary>
    private List<string> _displayLines = [];
    /// <summary>
    /// Starts true so the render that happens while OnInitializedAsync awaits shows the loading
    /// text; LoadLinesAsync's finally block clears it.
    /// </summary>
    private bool _loading = true;
    private bool _autoRefresh = true;
    /// <summary>
    /// Count of non-empty lines in the whole file before any filter, shown beside the count
    /// actually displayed.
    /// </summary>
    private int _totalLines;
    /// <summary>
    /// When set, BuildRenderTree shows only the warning and returns early, hiding the picker,
    /// filters and output.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// Either "All" or a level code; any other value is searched for in lines as "[code]".
    /// </summary>
    private string _levelFilter = "All";
    private string _textFilter = string.Empty;
    private List<string> _workspaceNames = [];
    /// <summary>
    /// With 3,000 matching lines, only the last 1,000 in the file are kept, then reversed.
    /// </summary>
    private const int MaxLines = 1000;
    /// <summary>
    /// Temporary button text after a copy; null makes the button show its localized label.
    /// </summary>
    private string? _copyFeedback;

    /// <summary>
    /// Created on the first render only; cancelling it ends AutoRefreshLoopAsync.
    /// </summary>
    private CancellationTokenSource? _cts;

    [Inject]
    private IStringLocalizer<Logs> L { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // The repository comes from a fresh async scope that is disposed when this method returns,
        // so it does not live as long as the page.
        await using var scope = ScopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
        var all = await repo.GetAllAsync();
        _workspaceNames = [.. all.Select(w => w.Name).OrderBy(n => n)];

        await LoadLinesAsync();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _cts = new CancellationTokenSource();
            // The loop task is discarded rather than awaited; it runs until Dispose cancels the
            // token.
            _ = AutoRefreshLoopAsync(_cts.Token);
        }

        return Task.CompletedTask;
    }

    // -------------------------------------------------------------------------
    // Markup
    // -------------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["PageTitle"].Value)));
        builder.CloseComponent();

        // Header with title, auto-refresh switch and action buttons
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex justify-content-between align-items-center mb-4");

        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "h3 mb-0");
        builder.AddContent(8, L["Heading"].Value);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "text-muted small mb-0 mt-1");
        builder.AddContent(11, L["SubHeading"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex gap-2 align-items-center");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "form-check form-switch mb-0");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "class", "form-check-input");
        builder.AddAttribute(18, "type", "checkbox");
        builder.AddAttribute(19, "id", "chkAutoRefresh");
        builder.AddAttribute(20, "checked", _autoRefresh);
        // Unchecking only clears the flag; the timer keeps ticking and simply skips reads while it
        // is false.
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAutoRefresh));
        builder.CloseElement();
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "form-check-label small");
        builder.AddAttribute(24, "for", "chkAutoRefresh");
        builder.AddContent(25, L["LabelAutoRefresh"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn btn-outline-secondary btn-sm");
        // Manual refresh reruns LoadLinesAsync, which rescans the directory for new files, while
        // the filter handlers only reread the selected file.
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadLinesAsync));
        builder.AddContent(29, L["BtnRefresh"].Value);
        builder.CloseElement();

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyLogToClipboard));
        builder.AddAttribute(33, "title", L["TitleCopyLog"].Value);
        // While _copyFeedback is set, it replaces the localized copy label.
        builder.AddContent(34, _copyFeedback ?? L["BtnCopyLog"].Value);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (_loadError is not null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-warning");
            builder.OpenElement(37, "strong");
            builder.AddContent(38, L["AlertCannotRead"].Value);
            builder.CloseElement();
            builder.AddContent(39, " ");
            builder.AddContent(40, _loadError);
            builder.AddMarkupContent(41, "<br>");
            builder.OpenElement(42, "small");
            builder.AddAttribute(43, "class", "text-muted");
            builder.AddContent(44, L["AlertLogsAppearSoon"].Value);
            builder.CloseElement();
            builder.CloseElement();
            // Nothing else renders on error, so the filter controls are hidden until a later load
            // clears _loadError.
            return;
        }

        // File picker
        if (_availableFiles.Count > 0)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "d-flex align-items-center gap-3 mb-3");
            builder.OpenElement(47, "label");
            builder.AddAttribute(48, "class", "form-label mb-0 small fw-semibold");
            builder.AddContent(49, L["LabelLogFile"].Value);
            builder.CloseElement();

            builder.OpenElement(50, "select");
            builder.AddAttribute(51, "class", "form-select form-select-sm");
            builder.AddAttribute(52, "style", "max-width:260px");
            builder.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFileChanged));
            foreach (var file in _availableFiles)
            {
                builder.OpenElement(54, "option");
                builder.AddAttribute(55, "value", file);
                builder.AddAttribute(56, "selected", file == _selectedFile);
                builder.AddContent(57, Path.GetFileName(file));
                // A file gets the localized "today" marker only when its path string is exactly
                // equal to TodaysLogPath.
                builder.AddContent(58, file == QuasaVoPaths.TodaysLogPath ? $" {L["LabelToday"]}" : "");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "text-muted small");
            // The localized format gets the total line count as {0} and the displayed count as
            // {1}.
            builder.AddContent(61, string.Format(L["LabelTotalShowing"].Value, _totalLines, _displayLines.Count));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Level buttons and text filter
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "d-flex gap-2 mb-3 flex-wrap align-items-center");
        // Each button captures its own lvl, so clicking one passes that level to SetLevelFilter.
        foreach (var lvl in new[] { "All", "INF", "WRN", "ERR", "FTL" })
        {
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "class", "btn btn-sm " + LevelFilterClass(lvl));
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLevelFilter(lvl)));
            builder.AddContent(67, LevelLabel(lvl));
            builder.CloseElement();
        }

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "ms-3 d-flex align-items-center gap-2");
        builder.AddAttribute(70, "style", "flex: 1; max-width: 400px;");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "position-relative w-100");
        builder.OpenElement(73, "input");
        builder.AddAttribute(74, "class", "form-control form-control-sm font-monospace");
        builder.AddAttribute(75, "type", "search");
        builder.AddAttribute(76, "list", "workspace-suggestions");
        builder.AddAttribute(77, "placeholder", L["PlaceholderFilter"].Value);
        builder.AddAttribute(78, "value", _textFilter);
        // Every keystroke rereads and refilters the whole file.
        builder.AddAttribute(79, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTextFilterChanged));
        builder.CloseElement();
        builder.OpenElement(80, "datalist");
        builder.AddAttribute(81, "id", "workspace-suggestions");
        foreach (var name in _workspaceNames)
        {
            builder.OpenElement(82, "option");
            builder.AddAttribute(83, "value", name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The clear button appears only when the filter holds non-whitespace text.
        if (!string.IsNullOrWhiteSpace(_textFilter))
        {
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearTextFilter));
            builder.AddMarkupContent(87, "✕");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Log output
        if (_loading)
        {
            builder.OpenElement(88, "p");
            builder.AddAttribute(89, "class", "text-muted");
            builder.AddContent(90, L["Loading"].Value);
            builder.CloseElement();
        }
        else if (_displayLines.Count == 0)
        {
            builder.OpenElement(91, "p");
            builder.AddAttribute(92, "class", "text-muted small");
            builder.AddContent(93, L["NoEntriesMatch"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "border rounded");
            builder.AddAttribute(96, "style", "background:#1e1e1e; max-height:70vh; overflow-y:auto; font-size:0.78rem;");
            builder.OpenElement(97, "pre");
            builder.AddAttribute(98, "class", "p-3 mb-0");
            builder.AddAttribute(99, "style", "color:#d4d4d4; white-space:pre-wrap; word-break:break-all;");
            foreach (var line in _displayLines)
            {
                builder.OpenElement(100, "span");
                // Each line is wrapped in a span whose CSS class comes from LineClass, so colors
                // follow the level tag in the line text.
                builder.AddAttribute(101, "class", LineClass(line));
                builder.AddContent(102, line);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(103, "p");
            builder.AddAttribute(104, "class", "text-muted small mt-2");
            builder.AddContent(105, L["NewestAtTop"].Value);
            if (_autoRefresh)
            {
                builder.OpenElement(106, "span");
                builder.AddContent(107, L["AutoRefreshEvery5s"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    // -------------------------------------------------------------------------
    // File loading
    // -------------------------------------------------------------------------

    private async Task LoadLinesAsync()
    {
        _loading = true;
        _loadError = null;
        try
        {
            var logsDir = QuasaVoPaths.LogsDirectory;

            if (!Directory.Exists(logsDir))
            {
                // These messages appear after the localized AlertCannotRead heading.
                _loadError = "Log directory does not exist yet.";
                return;
            }

            // Descending string order makes the lexically greatest file name first, and index 0 is
            // the fallback choice below.
            _availableFiles = [.. Directory
                .GetFiles(logsDir, "quasavo-*.log")
                .OrderByDescending(f => f)];

            if (_availableFiles.Count == 0)
            {
                _loadError = "No log files found yet.";
                return;
            }

            // Default to today's file, fall back to the most recent.
            var today = QuasaVoPaths.TodaysLogPath;
            // The ??= assignment only runs on the first successful load, so later refreshes keep
            // the selection; if that file vanishes, ReadSelectedFileAsync just clears the output.
            _selectedFile ??= _availableFiles.Contains(today) ? today : _availableFiles[0];

            await ReadSelectedFileAsync();
        }
        catch (Exception ex)
        {
            _loadError = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task ReadSelectedFileAsync()
    {
        // A missing or unset file clears the output without setting an error.
        if (_selectedFile is null || !File.Exists(_selectedFile))
        {
            _displayLines = [];
            _totalLines = 0;
            return;
        }

        try
        {
            // Read the file without locking it away from the logger.
            await using var fs = new FileStream(
                _selectedFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            using var reader = new StreamReader(fs);
            var content = await reader.ReadToEndAsync();

            // For "a\r\n\r\nb\n", splitting gives "a\r", "\r", "b"; trimming gives "a", "", "b";
            // the Where drops "" and leaves 2 lines.
            var allLines = content
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.TrimEnd('\r'))
                .Where(l => l.Length > 0)
                .ToArray();

            _totalLines = allLines.Length;

            // Apply level filter then take the most recent MaxLines lines, newest first.
            IEnumerable<string> filtered = _levelFilter == "All"
                ? allLines
                : allLines.Where(l => l.Contains($"[{_levelFilter}]", StringComparison.OrdinalIgnoreCase));

            // Apply text filter
            if (!string.IsNullOrWhiteSpace(_textFilter))
            {
                filtered = filtered.Where(l => l.Contains(_textFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Lines are in file order, so TakeLast keeps the final MaxLines matches and Reverse
            // puts the file's last line first.
            _displayLines = filtered
                .TakeLast(MaxLines)
                .Reverse()
                .ToList();
        }
        catch (Exception ex)
        {
            // Setting _loadError here makes the next render show the warning instead of the
            // output.
            _loadError = ex.Message;
            _displayLines = [];
        }
    }

    // -------------------------------------------------------------------------
    // Event handlers
    // -------------------------------------------------------------------------

    private async Task OnFileChanged(ChangeEventArgs e)
    {
        var file = e.Value?.ToString();
        // Values that are not among the listed files are ignored.
        if (file is null || !_availableFiles.Contains(file))
        {
            return;
        }

        _selectedFile = file;
        await ReadSelectedFileAsync();
    }

    private void SetLevelFilter(string level)
    {
        _levelFilter = level;
        // Fire-and-forget; state update triggers re-render.
        _ = ReadSelectedFileAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private void OnTextFilterChanged(ChangeEventArgs e)
    {
        _textFilter = e.Value?.ToString() ?? string.Empty;
        _ = ReadSelectedFileAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    private void ClearTextFilter()
    {
        _textFilter = string.Empty;
        _ = ReadSelectedFileAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
    }

    /// <summary>
    /// Only a boxed true enables auto-refresh; any other value, including null, disables it.
    /// </summary>
    private void ToggleAutoRefresh(ChangeEventArgs e) => _autoRefresh = e.Value is true;

    // -------------------------------------------------------------------------
    // Auto-refresh loop
    // -------------------------------------------------------------------------

    private async Task AutoRefreshLoopAsync(CancellationToken ct)
    {
        // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException, which
        // the catch below swallows to end the loop quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));

        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // The flag and selection are checked on every tick, so picking an older file or
                // unchecking the switch pauses polling without stopping the timer.
                if (_autoRefresh && _selectedFile == QuasaVoPaths.TodaysLogPath)
                {
                    // The read and the re-render run inside InvokeAsync, so field updates happen
                    // on the renderer's context and not on the timer's thread.
                    await InvokeAsync(async () =>
                    {
                        await ReadSelectedFileAsync();
                        StateHasChanged();
                    });
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // -------------------------------------------------------------------------
    // Copy to clipboard
    // -------------------------------------------------------------------------

    private async Task CopyLogToClipboard()
    {
        // An empty display makes the copy click do nothing.
        if (_displayLines.Count == 0)
        {
            return;
        }

        // The copied text is in display order, newest first, without filtered-out lines.
        var text = string.Join('\n', _displayLines);
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _copyFeedback = "✓ Copied!";
            StateHasChanged();

            // The confirmation text reverts to the normal label after two seconds.
            await Task.Delay(2000);
            _copyFeedback = null;
            StateHasChanged();
        }
        catch
        {
            // Silently fail if clipboard API unavailable
        }
    }

    public void Dispose()
    {
        // _cts is null if the page is disposed before its first render, hence the null-conditional
        // calls.
        _cts?.Cancel();
        _cts?.Dispose();
    }

    // -------------------------------------------------------------------------
    // Display helpers
    // -------------------------------------------------------------------------

    private static string LineClass(string line)
    {
        // The checks are case-sensitive and run in this order, so a line containing both "[ERR]"
        // and "[WRN]" gets log-error; "[DBG]" has a style but no filter button.
        if (line.Contains("[ERR]") || line.Contains("[FTL]"))
        {
            return "log-error";
        }

        if (line.Contains("[WRN]"))
        {
            return "log-warn";
        }

        if (line.Contains("[DBG]"))
        {
            return "log-debug";
        }

        return "log-info";
    }

    /// <summary>
    /// Only the active button gets a solid color chosen by level; the rest are outlined.
    /// </summary>
    private string LevelFilterClass(string lvl) => lvl == _levelFilter
        ? lvl switch
        {
            "ERR" or "FTL" => "btn-danger",
            "WRN" => "btn-warning",
            _ => "btn-secondary"
        }
        : "btn-outline-secondary";

    /// <summary>
    /// Each LocalizedString is converted to its text; unknown codes fall back to the code itself.
    /// </summary>
    private string LevelLabel(string lvl) => lvl switch
    {
        "All" => L["LevelAll"],
        "INF" => L["LevelInfo"],
        "WRN" => L["LevelWarning"],
        "ERR" => L["LevelError"],
        "FTL" => L["LevelFatal"],
        _ => lvl
    };

    /// <summary>
    /// Derived from RenderModeAttribute so the page's render mode can be set with the prerender
    /// flag switched off.
    /// </summary>
    private sealed class InteractiveServerWithoutPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
