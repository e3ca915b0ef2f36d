/*
 * Renders a static help manual at the help route, plus a Diagnostics section whose button copies a
 * plain-text support summary to the browser clipboard. Most of the page is fixed HTML held in
 * string constants and injected by BuildRenderTree in a set order. Only the Diagnostics block is
 * built element by element, because its label, disabled state and error text depend on three
 * fields. A click runs CopyDiagnosticsAsync, which reads workspaces, settings, runtime details and
 * the tail of the newest log file through GetRecentLogLines. It then writes the text through
 * JavaScript interop and updates those fields, which drive the next render.
 */
using System.Text;
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Dashboard.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// Serves the page at the help route. The nested attribute below sets interactive server rendering
/// with prerendering off, so the first render already has a live circuit for the click handler and
/// the JavaScript call.
/// </summary>
[Route("/help")]
[Help.InteractiveServerNoPrerender]
public class Help : ComponentBase
{
    /// <summary>
    /// Read only inside CopyDiagnosticsAsync, where its Current value supplies the theme and
    /// concurrency lines of the summary.
    /// </summary>
    [Inject] IAppSettingsService AppSettingsSvc { get; set; } = default!;
    /// <summary>
    /// Queried once per diagnostics copy to count all workspaces and how many have IsEnabled set;
    /// nothing else on the page uses it.
    /// </summary>
    [Inject] IWorkspaceRepository WorkspaceRepo { get; set; } = default!;
    /// <summary>
    /// Used only to call the browser clipboard API; with prerendering off it is always backed by a
    /// live circuit when the handler runs.
    /// </summary>
    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Added as a valueless attribute to every element built in BuildRenderTree, and written
    /// literally into every tag of the markup constants, so scoped stylesheet rules match static
    /// and built elements alike. If it changes, every literal occurrence in the constants must
    /// change with it, or those sections lose their scoped styles.
    /// </summary>
    private const string CssScope = "b-6l10twseh5";

    /// <summary>
    /// True only while a copy is in progress; it is bound to the button's disabled attribute, so a
    /// second click cannot start an overlapping copy.
    /// </summary>
    private bool _diagCopying;
    /// <summary>
    /// Set only after the clipboard write succeeds and switches the button label to a confirmation.
    /// It stays true until the next click clears it.
    /// </summary>
    private bool _diagCopied;
    /// <summary>
    /// Null means no error paragraph is rendered; it holds the failure text from the last copy
    /// attempt and is cleared at the start of each new one.
    /// </summary>
    private string? _diagError;

    /// <summary>
    /// Sidebar table of contents. Each fragment link must match an id given to a section: ten ids
    /// sit in the markup constants below, and "diagnostics" is set in code in BuildRenderTree.
    /// Renaming an id on either side leaves its link pointing nowhere.
    /// </summary>
    private const string TocMarkup = """
        <nav class="help-toc-sidebar" aria-label="Help navigation" b-6l10twseh5><div class="help-toc-label" b-6l10twseh5>Contents</div>
            <div class="help-toc-links" b-6l10twseh5><a href="/help#concepts" b-6l10twseh5>Concepts</a>
                <a href="/help#getting-started" b-6l10twseh5>Getting started</a>
                <a href="/help#workspaces" b-6l10twseh5>Workspaces</a>
                <a href="/help#backup-methods" b-6l10twseh5>Backup methods</a>
                <a href="/help#triggers" b-6l10twseh5>Triggers</a>
                <a href="/help#exclusions" b-6l10twseh5>Exclusion rules</a>
                <a href="/help#restoring" b-6l10twseh5>Restoring files</a>
                <a href="/help#logs" b-6l10twseh5>Logs</a>
                <a href="/help#settings" b-6l10twseh5>Settings</a>
                <a href="/help#faq" b-6l10twseh5>FAQ</a>
                <a href="/help#diagnostics" b-6l10twseh5>Diagnostics</a></div></nav>
        """;

    /// <summary>
    /// Page heading block, injected first inside the content column, above every section.
    /// </summary>
    private const string HeaderMarkup = """
        <div class="mb-4" b-6l10twseh5><h1 class="h3 mb-0" b-6l10twseh5>Help</h1>
            <p class="text-muted small mt-1" b-6l10twseh5>Operating manual and frequently asked questions.</p></div>
        """;

    /// <summary>
    /// Concepts section with a glossary. The abbr titles supply hover text for the acronyms, and
    /// the same tooltip text is repeated verbatim wherever an acronym appears in later sections.
    /// </summary>
    private const string ConceptsMarkup = """
        <div class="help-section" id="concepts" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Concepts</h2>
            <p b-6l10twseh5>
                QuasaVo organises backups around <strong b-6l10twseh5>workspaces</strong>. Each workspace
                defines what to back up, where to back it up, how, and when. Everything else -
                schedules, exclusions, logs, and restores - exists to make that one idea reliable
                and observable.
            </p>
            <p b-6l10twseh5>
                You can have as many workspaces as you need: one per project, one per client,
                or one per drive. Each runs independently on its own triggers and schedule.
            </p>
            <div class="help-glossary" b-6l10twseh5><div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5>Workspace</div>
                    <div class="help-glossary-def" b-6l10twseh5>One backup job - a source folder, a destination, a method, and a set of triggers.</div></div>
                <div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5>Backup method</div>
                    <div class="help-glossary-def" b-6l10twseh5>Mirror (live copy) or Incremental (versioned snapshots). Chosen per workspace.</div></div>
                <div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5>Trigger</div>
                    <div class="help-glossary-def" b-6l10twseh5>What starts a backup: a file-change detection, a daily schedule, or a manual Run Now.</div></div>
                <div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5><abbr title="Network-Attached Storage - a dedicated storage device on your local network, often a Synology, QNAP, or similar appliance." b-6l10twseh5>NAS</abbr></div>
                    <div class="help-glossary-def" b-6l10twseh5>Network-Attached Storage - a dedicated storage device connected to your local network (e.g. Synology, QNAP). A common backup destination.</div></div>
                <div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5><abbr title="Volume Shadow Copy Service - a Windows feature that creates a snapshot of a file even while it is open and locked by another application." b-6l10twseh5>VSS</abbr></div>
                    <div class="help-glossary-def" b-6l10twseh5>Volume Shadow Copy Service - a Windows feature that lets QuasaVo safely back up files that are currently open in another application.</div></div>
                <div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5>Debounce</div>
                    <div class="help-glossary-def" b-6l10twseh5>A quiet period after the last detected change before a backup starts. Prevents constant small backups during an active editing session.</div></div>
                <div class="help-glossary-row" b-6l10twseh5><div class="help-glossary-term" b-6l10twseh5>Retention policy</div>
                    <div class="help-glossary-def" b-6l10twseh5>Rules for automatically removing old Incremental snapshots - by number of versions or by age - to manage disk space.</div></div></div></div>
        """;

    /// <summary>
    /// Getting-started steps. The port, address and script names are plain text here and are not
    /// read from configuration, so they must be edited by hand if those change.
    /// </summary>
    private const string GettingStartedMarkup = """
        <div class="help-section" id="getting-started" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Getting started</h2>

            <div class="help-steps" b-6l10twseh5><div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>1</div>
                    <div class="help-step-body" b-6l10twseh5><strong b-6l10twseh5>Launch QuasaVo.</strong>
                        The dashboard opens in your browser at <code b-6l10twseh5>http://localhost:5000</code>
                        (or the configured port). You can also install it as a Windows Service so it
                        runs in the background without a browser window - see the
                        <code b-6l10twseh5>install-service.ps1</code> script in the application folder.
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>2</div>
                    <div class="help-step-body" b-6l10twseh5><strong b-6l10twseh5>Add your first backup workspace.</strong>
                        Click <em b-6l10twseh5>Backup Workspaces</em> in the sidebar, then <em b-6l10twseh5>New workspace</em>.
                        Give it a name that describes the project - e.g. "Wedding Photography 2025".
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>3</div>
                    <div class="help-step-body" b-6l10twseh5><strong b-6l10twseh5>Choose source and destination.</strong>
                        The <em b-6l10twseh5>source</em> is the folder on your device where your work lives.
                        The <em b-6l10twseh5>destination</em> is where backups go - a <abbr title="Network-Attached Storage - a dedicated storage device on your local network, often a Synology, QNAP, or similar appliance." b-6l10twseh5>NAS</abbr> share
                        (<code b-6l10twseh5>\\NAS\Backups\Photos</code>), an external drive, or any folder your
                        device can reach.
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>4</div>
                    <div class="help-step-body" b-6l10twseh5><strong b-6l10twseh5>Pick a backup method and triggers.</strong>
                        Choose Mirror or Incremental (see below), then enable the file-change watcher,
                        a daily schedule, or both. Save - the workspace is now active.
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>5</div>
                    <div class="help-step-body" b-6l10twseh5><strong b-6l10twseh5>Let it run.</strong>
                        QuasaVo monitors your folders in the background. The dashboard shows
                        live progress, last run time, and status. If anything goes wrong, QuasaVo
                        tells you clearly - nothing fails silently. You'll see the issue on the
                        dashboard and find the full detail in the Logs page.
                    </div></div></div></div>
        """;

    /// <summary>
    /// Workspaces section describing states and card actions; purely descriptive text with nothing
    /// bound to component state.
    /// </summary>
    private const string WorkspacesMarkup = """
        <div class="help-section" id="workspaces" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Workspaces</h2>
            <p b-6l10twseh5>
                A <strong b-6l10twseh5>workspace</strong> is one backup job: one source folder backed up to
                one destination folder. Each workspace runs independently - you can have as many
                as you need, for different projects, clients, or drives.
            </p>
            <p b-6l10twseh5>
                Workspaces can be <strong b-6l10twseh5>Enabled</strong> (triggers are live) or
                <strong b-6l10twseh5>Disabled</strong> (the workspace exists but nothing runs automatically).
                Toggle this from the dashboard card menu or the workspace's edit page.
            </p>
            <div class="help-info-box" b-6l10twseh5><strong b-6l10twseh5>Tip:</strong> Use one workspace per project or client, not per file type.
                Keeping them project-scoped makes the backup history easier to navigate when
                you need to restore something specific.
            </div>
            <h3 class="help-sub" b-6l10twseh5>Managing workspaces</h3>
            <ul class="help-list" b-6l10twseh5><li b-6l10twseh5><strong b-6l10twseh5>Edit</strong> - change any setting; changes apply to the next run.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Run now</strong> - trigger a manual backup immediately, regardless of schedule.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Pause / Resume</strong> - temporarily suspend automatic triggers without deactivating the workspace.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>History</strong> - see every backup run, its duration, bytes written, and any errors.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Restore</strong> - browse a past Incremental snapshot and recover files from it.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Clone</strong> - duplicate a workspace as a starting point for a similar one.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Delete</strong> - removes the workspace and its run history. Does not touch your source or destination files.</li></ul></div>
        """;

    /// <summary>
    /// Two side-by-side cards comparing the backup methods. The snapshot folder name shown is an
    /// illustrative literal, not a value computed by this page.
    /// </summary>
    private const string BackupMethodsMarkup = """
        <div class="help-section" id="backup-methods" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Backup methods</h2>

            <div class="help-method-grid" b-6l10twseh5><div class="help-method-card" b-6l10twseh5><div class="help-method-name" b-6l10twseh5>Mirror</div>
                    <p b-6l10twseh5>
                        Keeps the destination as an exact copy of the source.
                        Files added or changed in source are copied to destination.
                        Files deleted from source are also deleted from destination.
                    </p>
                    <div class="help-method-best" b-6l10twseh5>
                        Best for: simple "keep a current safe copy" scenarios where you don't
                        need version history.
                    </div>
                    <div class="help-method-note" b-6l10twseh5>
                        ⚠ If you accidentally delete files from your source, the mirror will
                        delete them from the destination too on the next run. Use Incremental
                        if you want a safety net against accidental deletion.
                    </div></div>

                <div class="help-method-card" b-6l10twseh5><div class="help-method-name" b-6l10twseh5>Incremental</div>
                    <p b-6l10twseh5>
                        Each backup run creates a new timestamped snapshot folder
                        (e.g., <code b-6l10twseh5>_snapshots\20260504_143200</code>) containing all files
                        that changed since the last run. Previous snapshots are never modified
                        or deleted - you build up a complete version history over time.
                    </p>
                    <div class="help-method-best" b-6l10twseh5>
                        Best for: projects where you want to go back to an earlier state -
                        raw photo shoots, video edits in progress, audio sessions.
                    </div>
                    <div class="help-method-note" b-6l10twseh5>
                        ⓘ Storage grows with every run. Set a retention policy (workspace edit)
                        to automatically remove old snapshots if disk space is a concern.
                    </div></div></div></div>
        """;

    /// <summary>
    /// Triggers section. The debounce and schedule defaults quoted here are hard-coded text and are
    /// not read from AppSettingsSvc, so changing the real defaults will not update them.
    /// </summary>
    private const string TriggersMarkup = """
        <div class="help-section" id="triggers" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Triggers</h2>
            <p b-6l10twseh5>A workspace can have one or both triggers active simultaneously.</p>

            <h3 class="help-sub" b-6l10twseh5>File-change watcher</h3>
            <p b-6l10twseh5>
                Monitors the source folder for any change (new file, modification, rename,
                delete). When a change is detected, QuasaVo waits for the
                <strong b-6l10twseh5>debounce period</strong> (default: 30 seconds) before starting
                a backup. If more changes arrive during that window, the timer resets.
            </p>
            <p b-6l10twseh5>
                This prevents constant small backups during an active editing session -
                QuasaVo waits for you to pause before it runs. Increase the debounce
                for large exports or renders that write many files at once.
            </p>

            <h3 class="help-sub" b-6l10twseh5>Scheduled backup</h3>
            <p b-6l10twseh5>
                Runs once per day at a configured time (default: 02:00). Useful as a
                guaranteed daily catch-up even if the file-change watcher missed something,
                or as the sole trigger for workspaces you work in infrequently.
            </p>

            <div class="help-info-box" b-6l10twseh5><strong b-6l10twseh5>Tip:</strong> For active creative workspaces, use <em b-6l10twseh5>both</em> - the
                file-change watcher keeps your backup current during the day; the schedule ensures
                a full run happens overnight even if you forgot to save.
            </div></div>
        """;

    /// <summary>
    /// Exclusion rules section listing the rule kinds with example patterns. The examples are
    /// static text and are not validated against any matcher.
    /// </summary>
    private const string ExclusionsMarkup = """
        <div class="help-section" id="exclusions" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Exclusion rules</h2>
            <p b-6l10twseh5>
                Exclusion rules tell QuasaVo which files and folders to skip during a
                backup. Rules apply per workspace and are evaluated before any file is copied -
                if a file matches any exclusion rule, it is skipped entirely.
            </p>

            <h3 class="help-sub" b-6l10twseh5>Rule types</h3>
            <ul class="help-list" b-6l10twseh5><li b-6l10twseh5><strong b-6l10twseh5>File extension</strong> - skip files with a specific extension.
                    Example: <code b-6l10twseh5>.tmp</code>, <code b-6l10twseh5>.bak</code>, <code b-6l10twseh5>.DS_Store</code>.
                </li>
                <li b-6l10twseh5><strong b-6l10twseh5>Folder name</strong> - skip entire folders matching a name,
                    anywhere in the source tree.
                    Example: <code b-6l10twseh5>node_modules</code>, <code b-6l10twseh5>.git</code>, <code b-6l10twseh5>cache</code>.
                </li>
                <li b-6l10twseh5><strong b-6l10twseh5>Glob pattern</strong> - flexible wildcard matching.
                    Example: <code b-6l10twseh5>**/*.log</code> skips all log files in any subfolder;
                    <code b-6l10twseh5>**/Thumbs.db</code> skips Windows thumbnail caches.
                </li>
                <li b-6l10twseh5><strong b-6l10twseh5>Maximum file size</strong> - skip any file larger than N megabytes.
                    Useful for excluding large intermediate render files or video proxies.
                </li>
                <li b-6l10twseh5><strong b-6l10twseh5>Media category</strong> - pre-built sets for common file types.
                    Select <em b-6l10twseh5>Photos</em>, <em b-6l10twseh5>RAW Photos</em>, <em b-6l10twseh5>Videos</em>,
                    <em b-6l10twseh5>Audio</em>, <em b-6l10twseh5>Design files</em>, or <em b-6l10twseh5>Documents</em> to
                    include or exclude that entire category without listing every extension.
                </li></ul>

            <div class="help-info-box" b-6l10twseh5><strong b-6l10twseh5>Example - Lightroom workspace:</strong> Exclude the folder
                <code b-6l10twseh5>Lightroom Catalog Previews.lrdata</code> to back up your raw files
                without the large preview cache. Rules are evaluated before copying -
                any file matching an exclusion is skipped, regardless of other settings.
            </div></div>
        """;

    /// <summary>
    /// Restore walkthrough. The menu path it names is text only and must be kept in step with the
    /// actual page layout by hand.
    /// </summary>
    private const string RestoringMarkup = """
        <div class="help-section" id="restoring" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Restoring files</h2>
            <p b-6l10twseh5>
                Restore is available for <strong b-6l10twseh5>Incremental</strong> backups. Each Incremental
                run creates its own snapshot, and every snapshot is an independent restore point -
                including files that have since been deleted from your source.
            </p>
            <p b-6l10twseh5>
                Mirror backups keep only the current state in sync with the source. Because Mirror
                is designed to reflect the source exactly, it does not retain deleted files once the
                next run has synced. If you need the ability to recover deleted or overwritten files,
                use Incremental.
            </p>

            <h3 class="help-sub" b-6l10twseh5>How to restore</h3>
            <div class="help-steps" b-6l10twseh5><div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>1</div>
                    <div class="help-step-body" b-6l10twseh5>
                        Go to <em b-6l10twseh5>Backup Workspaces</em> → click <strong b-6l10twseh5>⋮</strong> on
                        the workspace → <strong b-6l10twseh5>Restore</strong>.
                        (Or: Workspaces table → History → choose a run → Restore.)
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>2</div>
                    <div class="help-step-body" b-6l10twseh5>
                        Select the backup run you want to restore from. Runs are listed newest
                        first, with date, duration, and file count.
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>3</div>
                    <div class="help-step-body" b-6l10twseh5>
                        Browse the file tree of that snapshot. Select the file or folder you
                        need.
                    </div></div>
                <div class="help-step" b-6l10twseh5><div class="help-step-num" b-6l10twseh5>4</div>
                    <div class="help-step-body" b-6l10twseh5>
                        Click <strong b-6l10twseh5>Restore</strong>. The file is copied back to its
                        original location. If the original already exists, you'll be asked
                        to confirm before overwriting.
                    </div></div></div></div>
        """;

    /// <summary>
    /// Logs section. The log path pattern it quotes is plain text. GetRecentLogLines finds files
    /// through QuasaVoPaths.LogsDirectory and the "*.log" pattern, not from this string.
    /// </summary>
    private const string LogsMarkup = """
        <div class="help-section" id="logs" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Logs</h2>
            <p b-6l10twseh5>
                The <strong b-6l10twseh5>Logs</strong> page shows the live application log - every backup
                start, file copied, warning, and error is recorded here. Entries are shown
                newest-first.
            </p>
            <ul class="help-list" b-6l10twseh5><li b-6l10twseh5><strong b-6l10twseh5>Search</strong> - filter by workspace name or any text. The search box autocompletes workspace names.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Level filter</strong> - show only errors, warnings, or all entries.</li>
                <li b-6l10twseh5><strong b-6l10twseh5>Copy</strong> - copies all visible entries to the clipboard for sharing with support.</li></ul>
            <p b-6l10twseh5>
                Log files are stored at
                <code b-6l10twseh5>%AppData%\QuasaVo\logs\quasavo-yyyyMMdd.log</code>,
                one file per day. They roll automatically and can be opened in any text editor.
            </p></div>
        """;

    /// <summary>
    /// Settings reference. The defaults listed, such as concurrency and debounce, are literal text
    /// independent of the settings service.
    /// </summary>
    private const string SettingsMarkup = """
        <div class="help-section" id="settings" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>Settings reference</h2>

            <h3 class="help-sub" b-6l10twseh5>General</h3>
            <div class="help-settings-table mb-4" b-6l10twseh5><div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Language</div>
                    <div class="help-settings-val" b-6l10twseh5>UI language. Currently only English is available; more languages may be added in a future release.</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Appearance</div>
                    <div class="help-settings-val" b-6l10twseh5>Light, Dark, or System (follows your OS colour scheme automatically).</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Start with Windows</div>
                    <div class="help-settings-val" b-6l10twseh5>Registers QuasaVo to launch automatically at login. Useful if you don't run it as a Windows Service.</div></div></div>

            <h3 class="help-sub" b-6l10twseh5>Backups</h3>
            <div class="help-settings-table mb-4" b-6l10twseh5><div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Prevent sleep during backups</div>
                    <div class="help-settings-val" b-6l10twseh5>Keeps the PC awake while any backup is running. Allows sleep once all runs complete.</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Max concurrent runs</div>
                    <div class="help-settings-val" b-6l10twseh5>How many workspaces may back up simultaneously. Extra runs are queued and start automatically as soon as a slot frees up. Default: 2.</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Default debounce</div>
                    <div class="help-settings-val" b-6l10twseh5>The quiet period (seconds) the file-change watcher waits after the last detected change before starting a backup. Default: 30 s.</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Default schedule time</div>
                    <div class="help-settings-val" b-6l10twseh5>The daily time pre-filled when you create a new scheduled workspace. Default: 02:00.</div></div></div>

            <h3 class="help-sub" b-6l10twseh5>Dashboard</h3>
            <div class="help-settings-table mb-4" b-6l10twseh5><div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Remember filter</div>
                    <div class="help-settings-val" b-6l10twseh5>Saves the Dashboard workspace filter (All / Enabled / Disabled) in your browser and restores it next time you open the app.</div></div></div>

            <h3 class="help-sub" b-6l10twseh5>Notifications</h3>
            <div class="help-settings-table" b-6l10twseh5><div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Windows notifications</div>
                    <div class="help-settings-val" b-6l10twseh5>Balloon notifications in the system tray: All runs, Failures only, or Off.</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Email notifications</div>
                    <div class="help-settings-val" b-6l10twseh5>Enter a notification email address and choose which events trigger an alert - failures, weekly summary, or both.</div></div>
                <div class="help-settings-row" b-6l10twseh5><div class="help-settings-key" b-6l10twseh5>Weekly summary</div>
                    <div class="help-settings-val" b-6l10twseh5>A Monday-morning digest of per-workspace run stats for the past 7 days. Disabled by default. Requires a notification email address.</div></div></div></div>
        """;

    /// <summary>
    /// FAQ section. Its last answer links to the logs route and tells readers to use the copy
    /// feature described in the Logs section.
    /// </summary>
    private const string FaqMarkup = """
        <div class="help-section" id="faq" b-6l10twseh5><h2 class="help-section-title" b-6l10twseh5>FAQ</h2>

            <div class="help-faq" b-6l10twseh5><div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>What backup destinations does QuasaVo support?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        Any folder your device can access - <abbr title="Network-Attached Storage - a dedicated storage device on your local network, often a Synology, QNAP, or similar appliance." b-6l10twseh5>NAS</abbr> shares (UNC paths like
                        <code b-6l10twseh5>\\NAS\Backups\Photos</code>), external drives (e.g. <code b-6l10twseh5>E:\Backups</code>),
                        or any local directory. The destination must be reachable at the time a backup runs.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>Is my data sent anywhere?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        No. QuasaVo runs entirely on your device and copies files directly to your
                        chosen destination. There is no cloud service, no account, and no telemetry.
                        Your files never leave your local network unless your destination is on a
                        cloud-synced folder.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>Is QuasaVo an off-site or cloud backup service?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        No. QuasaVo is a local backup tool - it copies your files to destinations
                        on your own network or attached storage. It has no cloud component and does not
                        store anything on external servers. For off-site redundancy, point a workspace
                        at a folder that is itself synced by a cloud storage service.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>What happens if my network drive is offline when a backup runs?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        The backup run is skipped and logged as failed (with the reason). The next
                        trigger - whether file-change watcher or schedule - will try again automatically.
                        No manual intervention is needed.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>What happens if the destination disk runs out of space?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        QuasaVo will detect the write failure and mark the run as Failed, with the
                        reason recorded in the Logs page. No partial or corrupt files are left behind -
                        the run stops cleanly. Free up space on the destination (or use the retention
                        policy to remove old Incremental snapshots) and the next trigger will retry.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>Can I use QuasaVo with cloud storage?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        Yes, if the cloud storage service (such as Dropbox, Google Drive, OneDrive,
                        iCloud, and others…) syncs to a local folder on your device. Point the
                        workspace destination at that local folder and QuasaVo will treat it
                        like any other path. The cloud service then syncs the backup off-site on
                        its own schedule.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>Can I temporarily stop backups while I'm working?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        Yes. Use <strong b-6l10twseh5>Pause</strong> from the ⋮ menu on any workspace card to
                        suspend its automatic triggers without deactivating the workspace. Resume
                        when you're ready and the workspace picks up where it left off. You can also
                        disable the file-change watcher trigger individually while keeping the
                        scheduled backup active.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>How do I run QuasaVo as a Windows Service?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        Use the <code b-6l10twseh5>install-service.ps1</code> script in the application folder
                        (run as Administrator). Running as a service means backups continue even
                        when no user is logged in. To uninstall the service, use
                        <code b-6l10twseh5>uninstall-service.ps1</code>. These scripts will be replaced by a
                        proper installer in a future release.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>Will backups run when my PC is asleep?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        No - the PC must be on for a backup to run. Enable
                        <em b-6l10twseh5>Prevent sleep during backups</em> in Settings to ensure the PC
                        stays awake for the duration of an active backup. If the PC is already
                        asleep when a scheduled backup is due, that run is skipped and the next
                        trigger will catch it.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>How does the debounce period work?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        When the file-change watcher detects a change, it starts a countdown timer
                        (default: 30 seconds). If another change arrives before the timer expires,
                        the timer resets. The backup starts only once the quiet period passes with
                        no new changes. This prevents dozens of small backups during an active
                        editing session - QuasaVo waits for you to pause.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>How much disk space do Incremental backups use?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        Each run stores only the files that changed since the previous run, so
                        individual snapshots are small after the first full backup. Storage grows
                        as snapshots accumulate. Use the workspace's retention policy to
                        automatically delete snapshots older than N days if space is a concern.
                    </div></div>

                <div class="help-faq-item" b-6l10twseh5><div class="help-faq-q" b-6l10twseh5>Something went wrong - where do I look?</div>
                    <div class="help-faq-a" b-6l10twseh5>
                        Open the <a href="/logs" b-6l10twseh5>Logs</a> page and filter by <em b-6l10twseh5>Error</em>.
                        The log entry will show which workspace failed and why. For persistent
                        issues, use the <em b-6l10twseh5>Copy</em> button to get the full log and email it
                        to <a href="mailto:support@helpdesk.example" b-6l10twseh5>support@helpdesk.example</a>.
                    </div></div></div></div>
        """;

    /// <summary>
    /// Builds the render tree by hand. Sequence numbers are literal constants that rise with each
    /// call site, so the diffing algorithm can pair up frames between renders. The optional error
    /// paragraph keeps its own numbers, so they stay stable whether it renders or not. New frames
    /// need fresh numbers, and existing ones should not be renumbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title text is passed as a ChildContent fragment, so the PageTitle component sets the
        // browser tab title from it.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Help - QuasaVo")));
        builder.CloseComponent();
        // Inserts literal whitespace between the title component and the layout, matching the
        // spacing of the markup blocks.
        builder.AddMarkupContent(3, "\n\n");

        // The outer layout wrapper holds the contents sidebar and the content column as siblings;
        // its class names come from the scoped stylesheet.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "help-layout");
        builder.AddAttribute(6, CssScope);
        // Injected as raw markup, so its anchors and scope attributes reach the DOM exactly as
        // written in the constant.
        builder.AddMarkupContent(7, TocMarkup);

        // Opens the content column. It stays open until the second of the three consecutive
        // CloseElement calls near the end.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "help-content");
        builder.AddAttribute(10, CssScope);
        builder.AddMarkupContent(11, HeaderMarkup);
        // The sections are emitted in the same order as the contents links. Reordering these calls
        // changes page order without touching the sidebar.
        builder.AddMarkupContent(12, ConceptsMarkup);
        builder.AddMarkupContent(13, GettingStartedMarkup);
        builder.AddMarkupContent(14, WorkspacesMarkup);
        builder.AddMarkupContent(15, BackupMethodsMarkup);
        builder.AddMarkupContent(16, TriggersMarkup);
        builder.AddMarkupContent(17, ExclusionsMarkup);
        builder.AddMarkupContent(18, RestoringMarkup);
        builder.AddMarkupContent(19, LogsMarkup);
        builder.AddMarkupContent(20, SettingsMarkup);
        builder.AddMarkupContent(21, FaqMarkup);

        // Diagnostics is built from individual frames rather than one markup string because its
        // button and error text depend on component fields that change between renders.
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "help-section");
        builder.AddAttribute(24, "id", "diagnostics");
        builder.AddAttribute(25, CssScope);
        // The heading and lead paragraph are static, so they go in as markup frames carrying the
        // scope attribute inline like the other sections.
        builder.AddMarkupContent(26, "<h2 class=\"help-section-title\" b-6l10twseh5>Diagnostics</h2>\n");
        builder.AddMarkupContent(27, "<p b-6l10twseh5>If you need to report a problem, use the button below to copy a diagnostics summary to your clipboard, then paste it into your support email.</p>\n");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn btn-outline-secondary");
        // Creating the callback with this as receiver means the component re-renders once the
        // handler's task finishes, in addition to the explicit StateHasChanged calls inside it.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyDiagnosticsAsync));
        // A boolean attribute value lets the renderer leave out "disabled" entirely when false and
        // add it when true, so the button is clickable only while no copy is running.
        builder.AddAttribute(31, "disabled", _diagCopying);
        builder.AddAttribute(32, CssScope);
        // The label reflects the last outcome: after a successful copy it reads as confirmed until
        // the next click resets _diagCopied.
        builder.AddContent(33, _diagCopied ? "✓ Copied!" : "Copy diagnostics to clipboard");
        builder.CloseElement();

        // The error paragraph exists only after a failed attempt; its sequence numbers are skipped
        // when it is absent.
        if (_diagError != null)
        {
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "text-danger mt-2");
            builder.AddAttribute(36, CssScope);
            builder.AddContent(37, _diagError);
            builder.CloseElement();
        }

        // These three closes end, in order, the diagnostics section, the content column and the
        // layout wrapper. They must stay balanced with the three OpenElement calls above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(38, "\n\n");
        // The footer sits outside the layout wrapper. CurrentPage receives this page's own route.
        builder.OpenComponent<PageFooterLinks>(39);
        builder.AddComponentParameter(40, "CurrentPage", "/help");
        builder.CloseComponent();
    }

    /// <summary>
    /// Click handler that gathers the diagnostics text and writes it to the clipboard. A render at
    /// the start shows the busy state before any awaiting, and a render in finally shows success or
    /// failure. Any exception, whether from the repository, the settings service or the JavaScript
    /// call, ends in the error text instead of escaping the handler.
    /// </summary>
    private async Task CopyDiagnosticsAsync()
    {
        // Flags are reset and rendered before the first await. The button disables at once and a
        // stale confirmation or error from a previous click disappears while the data loads.
        _diagCopying = true;
        _diagError   = null;
        _diagCopied  = false;
        StateHasChanged();

        try
        {
            // Materialised to a list so the two counts below enumerate one in-memory copy instead
            // of querying twice.
            var workspaces = (await WorkspaceRepo.GetAllAsync()).ToList();

            // Uses the assembly version of the page's own assembly. If no version is set, the
            // summary says "unknown" instead of failing.
            var version  = typeof(Help).Assembly.GetName().Version?.ToString() ?? "unknown";
            var os       = Environment.OSVersion.ToString();
            // UserInteractive is false when the process runs without a desktop session, so that
            // case is labelled as service mode and everything else as interactive.
            var runMode  = Environment.UserInteractive
                ? "Interactive (dotnet run / direct)"
                : "Service (Session 0)";
            var settings = AppSettingsSvc.Current;
            // The 60 here must match the "last 60 lines" heading text below, since the two are
            // written separately.
            var logLines = GetRecentLogLines(60);

            var sb = new StringBuilder();
            sb.AppendLine($"=== QuasaVo Diagnostics ===");
            // The timestamp uses the local clock with its UTC offset, so a reader can tell which
            // time zone the log lines refer to.
            sb.AppendLine($"Date       : {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
            sb.AppendLine($"Version    : {version}");
            sb.AppendLine($"OS         : {os}");
            sb.AppendLine($"Run mode   : {runMode}");
            // Both figures come from the same list. With five workspaces of which three have
            // IsEnabled set, this line reads "5 total, 3 enabled".
            sb.AppendLine($"Workspaces : {workspaces.Count} total, {workspaces.Count(w => w.IsEnabled)} enabled");
            sb.AppendLine($"Theme      : {settings.Theme}");
            sb.AppendLine($"Max runs   : {settings.MaxConcurrentRuns}");
            sb.AppendLine();
            sb.AppendLine("=== Recent log (last 60 lines) ===");
            // Whatever GetRecentLogLines returns is appended as is, including its parenthesised
            // placeholder messages when no log could be read.
            sb.AppendLine(logLines);

            // Calls the browser's clipboard writeText by its global path through interop. If the
            // browser rejects the write, the failure arrives here as an exception and is handled
            // by the catch block.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", sb.ToString());
            // Set only after the write returns, so the confirmation never appears for a copy that
            // did not happen.
            _diagCopied = true;
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user verbatim, prefixed with a short
            // explanation; the copied flag stays false.
            _diagError = "Could not copy: " + ex.Message;
        }
        finally
        {
            // Running in finally re-enables the button after both success and failure, so a failed
            // attempt can be retried.
            _diagCopying = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns the last count non-empty lines of the newest log file as one string. It never
    /// throws: a missing directory, no log files, or any read error each yields a parenthesised
    /// message instead. That keeps the diagnostics text complete even when logging is unavailable.
    /// </summary>
    private static string GetRecentLogLines(int count)
    {
        try
        {
            var dir = QuasaVoPaths.LogsDirectory;
            if (!Directory.Exists(dir)) return "(no log directory found)";

            // Picks the file whose full path sorts last as a string, using the default string
            // comparer. This finds the latest day only when names share a prefix and embed a
            // sortable date stamp; file timestamps are not consulted.
            var file = Directory.GetFiles(dir, "*.log")
                .OrderByDescending(f => f)
                .FirstOrDefault();

            if (file is null) return "(no log files found)";

            // FileShare.ReadWrite lets the read open a log that another writer still holds open
            // for appending; a stricter share mode could fail while logging is active.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Reads the whole file, then splits on both CR and LF while removing empty entries. A
            // CRLF pair therefore does not produce blank lines, so "a\r\nb\r\n" becomes ["a",
            // "b"]. Genuinely blank log lines are dropped as well and do not count toward the
            // limit.
            var all   = reader.ReadToEnd().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            // With fewer lines than count, TakeLast yields all of them, so a 20-line file returns
            // 20 lines, not an error.
            var tail  = all.TakeLast(count);
            // Rejoined with the platform newline, which may differ from the separators in the
            // file.
            return string.Join(Environment.NewLine, tail);
        }
        catch (Exception ex)
        {
            return "(could not read log: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// Private nested render-mode attribute applied to the enclosing page. It selects interactive
    /// server rendering with prerendering disabled, so the component renders only once a circuit
    /// exists.
    /// </summary>
    private sealed class InteractiveServerNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Builds a new mode object on each read of Mode; nothing is cached.
        /// </summary>
        private static IComponentRenderMode ModeImpl => new InteractiveServerRenderMode(prerender: false);
        public override IComponentRenderMode Mode => ModeImpl;
    }
}
