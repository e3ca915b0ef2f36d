/*
 * Moves a workspace's backed-up files from its current storage folder to a new one, then repoints
 * the workspace at the new folder. The workspace is loaded once on initialization, and
 * BuildRenderTree picks a view from the _loading, _done and _moving flags plus whether a workspace
 * was found. StartMove lists the files through the NAS client and copies each one under the new
 * root, keeping its relative path. It then saves the new path through a fresh DI scope and tries
 * to delete the old folder. StateHasChanged calls during the copy push progress to the browser
 * while the handler is still running.
 */
using System.IO;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages.Workspaces;

/// <summary>
/// The guid constraint means a URL whose segment is not a GUID does not reach this page.
/// </summary>
[Route("/workspaces/{Id:guid}/move-storage")]
[MoveStorage.InteractiveServerWithoutPrerender]
public class MoveStorage : ComponentBase
{
    [Parameter]
    public Guid Id { get; set; }

    [Inject] private IStringLocalizer<MoveStorage> L { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] private INasClient NasClient { get; set; } = null!;
    [Inject] private IWorkspaceRepository WorkspaceRepo { get; set; } = null!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;

    /// <summary>
    /// Null both while loading and when the lookup finds nothing; _loading tells the two apart.
    /// </summary>
    private Workspace? _workspace;
    private bool _loading = true;

    private string _newPath = "";
    /// <summary>
    /// Captured before copying starts, so the old folder can still be deleted, or the workspace
    /// restored, after NasDestinationPath has been overwritten.
    /// </summary>
    private string _oldPath = "";
    private string? _moveError;
    private bool _moving;
    /// <summary>
    /// _totalFiles and _filesDone feed both the progress bar percentage and the failure message.
    /// </summary>
    private int _totalFiles;
    private int _filesDone;
    /// <summary>
    /// Relative path of the file being copied; it stays null until the first file starts.
    /// </summary>
    private string? _currentFile;
    private bool _done;
    /// <summary>
    /// Set only when deleting the old folder fails, which still counts as a finished move.
    /// </summary>
    private string? _deleteError;
    private string? _pickerHint;

    /// <summary>
    /// The indexer returns a LocalizedString, which converts implicitly to its text.
    /// </summary>
    private string T(string key) => L[key];

    /// <summary>
    /// The checks run in a fixed order: not-found, then header, then loading, done, moving and
    /// finally the form. Each branch returns early, so only one body is ever rendered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, T("PageTitle"))));
        builder.CloseComponent();

        // Not-found is shown only after loading ends, because the workspace is also null during
        // the load.
        if (_workspace is null && !_loading)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-warning");
            builder.AddContent(5, T("NotFound"));
            builder.CloseElement();
            return;
        }

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-4");

        builder.OpenElement(8, "a");
        builder.AddAttribute(9, "href", $"/workspaces/{Id}/edit");
        builder.AddAttribute(10, "class", "btn btn-link ps-0");
        builder.AddContent(11, T("BackToEdit"));
        builder.CloseElement();

        builder.OpenElement(12, "h1");
        builder.AddAttribute(13, "class", "h3");
        builder.AddContent(14, T("Heading"));
        builder.CloseElement();

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "text-muted");
        builder.AddMarkupContent(17, "\n            Move all of ");
        builder.OpenElement(18, "strong");
        // While the workspace is still loading, an ellipsis stands in for its name.
        builder.AddContent(19, _workspace?.Name ?? "…");
        builder.CloseElement();
        builder.AddMarkupContent(20, "'s backed-up files to a new\n            folder on your network drive or external drive.\n        ");
        builder.CloseElement();

        builder.CloseElement();

        if (_loading)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "text-muted");
            builder.AddContent(23, T("Loading"));
            builder.CloseElement();
            return;
        }

        // Done is checked before moving. StartMove sets _done inside its try block and clears
        // _moving in its finally block, so the two flags are never both shown.
        if (_done)
        {
            RenderDone(builder);
            return;
        }

        if (_moving)
        {
            RenderProgress(builder);
            return;
        }

        RenderForm(builder);
    }

    private void RenderDone(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert alert-success");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, T("DoneSuccess"));
        builder.CloseElement();
        builder.AddContent(4, " ");
        builder.AddContent(5, T("DoneBody"));
        builder.AddContent(6, " ");
        builder.OpenElement(7, "code");
        builder.AddContent(8, _newPath);
        builder.CloseElement();
        builder.AddMarkupContent(9, ".\n        ");
        builder.CloseElement();

        if (_deleteError != null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert alert-warning small");
            builder.AddContent(12, T("DoneOldFolderError"));
            builder.AddMarkupContent(13, "\n                <br>");
            builder.AddContent(14, _deleteError);
            builder.CloseElement();
        }

        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "href", "/");
        builder.AddAttribute(17, "class", "btn btn-primary");
        builder.AddContent(18, T("BtnGoToDashboard"));
        builder.CloseElement();
    }

    private void RenderProgress(RenderTreeBuilder builder)
    {
        // Integer division rounds down. For example, 7 of 20 files gives 700 / 20 = 35. A zero
        // total gives 0 instead of dividing by zero.
        var percent = _totalFiles > 0 ? _filesDone * 100 / _totalFiles : 0;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "max-width:560px");

        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "text-muted mb-1");
        builder.AddContent(4, T("ProgressCopying"));
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "progress mb-2");
        builder.AddAttribute(7, "style", "height:8px");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "progress-bar bg-primary progress-bar-striped progress-bar-animated");
        builder.AddAttribute(10, "style", $"width:{percent}%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "small text-muted");
        // The localized format string takes {0} as the files done and {1} as the total.
        builder.AddContent(13, string.Format(T("ProgressFilesCopied"), _filesDone, _totalFiles));
        if (_currentFile != null)
        {
            builder.AddMarkupContent(14, "<br>\n                    ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "font-monospace");
            builder.AddContent(17, _currentFile);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_moveError != null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "alert alert-danger mt-2 p-2 small");
            builder.AddContent(20, _moveError);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "max-width:560px");

        // Current folder
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mb-3");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "form-label fw-semibold");
        builder.AddContent(6, T("LabelCurrentFolder"));
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-control font-monospace");
        builder.AddAttribute(9, "type", "text");
        // The null-forgiving operator holds because the form is reached only after loading has
        // finished with a workspace found.
        builder.AddAttribute(10, "value", _workspace!.NasDestinationPath);
        builder.AddAttribute(11, "disabled");
        builder.CloseElement();
        builder.CloseElement();

        // New folder
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "mb-3");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "form-label fw-semibold");
        builder.AddContent(16, T("LabelNewFolder"));
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "input-group");
        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "form-control font-monospace");
        builder.AddAttribute(21, "type", "text");
        builder.AddAttribute(22, "placeholder", "\\\\NAS\\Backups\\NewFolder  or  Z:\\NewFolder");
        // Two-way binding: the value is formatted for display, onchange writes it back to
        // _newPath, and SetUpdatesAttributeName tells the renderer the browser changes "value".
        // The change event fires when the field loses focus, so that is when the Move button's
        // disabled state is updated.
        builder.AddAttribute(23, "value", BindConverter.FormatValue(_newPath));
        builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, value => _newPath = value, _newPath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "btn btn-outline-secondary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseNewFolder));
        builder.AddAttribute(29, "title", "Browse for folder");
        builder.AddMarkupContent(30, "…");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "form-text");
        builder.AddContent(33, T("HintNewFolder"));
        builder.CloseElement();

        // The same availability flag makes BrowseNewFolder show a hint instead of opening the
        // picker.
        if (!FolderPicker.IsAvailable)
        {
            builder.AddMarkupContent(34, "<div class=\"form-text\">Running as a Windows Service - type or paste the full destination path.</div>");
        }

        if (_pickerHint != null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-info py-2 px-3 small mt-2 mb-0");
            builder.AddContent(37, _pickerHint);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Warning
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "alert alert-warning py-2 small mb-3");
        builder.OpenElement(40, "strong");
        builder.AddContent(41, T("WarnWhat"));
        builder.CloseElement();
        builder.AddContent(42, " ");
        builder.AddContent(43, T("WarnBody"));
        builder.CloseElement();

        if (_moveError != null)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "alert alert-danger py-2 small mb-3");
            builder.AddContent(46, _moveError);
            builder.CloseElement();
        }

        // Actions
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "d-flex gap-2");
        builder.OpenElement(49, "button");
        builder.AddAttribute(50, "class", "btn btn-primary");
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartMove));
        // This only disables the button for blank input; StartMove repeats the check on the
        // trimmed text.
        builder.AddAttribute(52, "disabled", string.IsNullOrWhiteSpace(_newPath));
        builder.AddContent(53, T("BtnMoveStorage"));
        builder.CloseElement();
        builder.OpenElement(54, "a");
        builder.AddAttribute(55, "href", $"/workspaces/{Id}/edit");
        builder.AddAttribute(56, "class", "btn btn-outline-secondary");
        builder.AddContent(57, T("BtnCancel"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // A null result leaves _workspace null, which makes BuildRenderTree show the not-found
        // alert.
        _workspace = await WorkspaceRepo.GetByIdAsync(Id);
        _loading = false;
    }

    private async Task StartMove()
    {
        _moveError = null;
        var newPath = _newPath.Trim();
        if (string.IsNullOrEmpty(newPath))
        {
            _moveError = "Please enter a new storage folder path.";
            return;
        }
        // This catches only an exact, case-insensitive match such as "z:\old" against "Z:\Old". A
        // variant with a trailing separator is caught by the prefix check below.
        if (string.Equals(newPath, _workspace!.NasDestinationPath, StringComparison.OrdinalIgnoreCase))
        {
            _moveError = "The new folder is the same as the current one.";
            return;
        }
        // A folder inside the current one (or the current one with a trailing separator) would be
        // deleted with it once the files are copied.
        var currentBase = _workspace.NasDestinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Example with current path "Z:\Old\": the base is "Z:\Old" (6 chars). "Z:\Old\Sub" starts
        // with the base and its first 7 chars "Z:\Old\" end in a separator, so it is rejected.
        // "Z:\Older" gives "Z:\Olde", so it is allowed.
        if (newPath.Length > currentBase.Length && newPath.StartsWith(currentBase, StringComparison.OrdinalIgnoreCase)
            && Path.EndsInDirectorySeparator(newPath[..(currentBase.Length + 1)]))
        {
            _moveError = "The new folder cannot be the current one or a folder inside it.";
            return;
        }

        // The progress view first appears when the handler reaches its first await and Blazor
        // renders.
        _moving = true;
        _totalFiles = 0;
        _filesDone = 0;
        _currentFile = null;
        _oldPath = _workspace.NasDestinationPath;

        try
        {
            IReadOnlyList<string> backedUpFiles = await NasClient.ListFilesAsync(_workspace.NasDestinationPath);
            _totalFiles = backedUpFiles.Count;
            // Shows the total before the first copy begins.
            StateHasChanged();

            foreach (var sourceFile in backedUpFiles)
            {
                // Compute path relative to the base folder
                if (sourceFile.Length <= _workspace.NasDestinationPath.Length)
                    continue;

                // Drops the base and the separators after it. For base "Z:\Old" (6 chars) or "Z:\Old\",
                // "Z:\Old\a\b.txt" becomes "a\b.txt".
                var relative = sourceFile[_workspace.NasDestinationPath.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The relative path is already stripped of leading separators, so Path.Combine
                // appends it under newPath rather than treating it as rooted.
                var destination = Path.Combine(newPath, relative);
                var destDir = Path.GetDirectoryName(destination)!;

                _currentFile = relative;
                StateHasChanged();

                // The target directory is ensured for every file, since nested folders appear one
                // file at a time.
                await NasClient.EnsureDirectoryAsync(destDir);
                await NasClient.CopyFileAsync(sourceFile, destination);
                // The counter rises only after a copy returns, so a failure message counts only
                // files that were fully copied.
                _filesDone++;
            }

            // Persist new path, through a scope of its own as Edit saves: the circuit's context may
            // still track an earlier copy of this workspace.
            _workspace.NasDestinationPath = newPath;
            await using (var scope = ScopeFactory.CreateAsyncScope())
                await scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>().UpdateAsync(_workspace);

            // Delete old folder
            try
            {
                // The old folder is deleted only after the new path has been saved. If deletion
                // fails, the error is recorded and the move still completes.
                await NasClient.DeleteDirectoryAsync(_oldPath);
            }
            catch (Exception deleteEx)
            {
                _deleteError = deleteEx.Message;
            }

            _done = true;
        }
        catch (Exception ex)
        {
            // Any failure while listing, copying or saving lands here. _done stays false, so the
            // form is shown again with this message and the workspace's unsaved path put back.
            _workspace.NasDestinationPath = _oldPath;
            // For example, "Move failed after 3 file(s): …". Files already copied stay in the new
            // folder, because nothing in this handler removes them.
            _moveError = $"Move failed after {_filesDone} file(s): {ex.Message}";
        }
        finally
        {
            _moving = false;
            // The final render shows either the done view or the form with the error.
            StateHasChanged();
        }
    }

    /// <summary>Opens the shared folder picker (see <see cref="FolderPicker"/>) to choose the new storage folder.</summary>
    private async Task BrowseNewFolder()
    {
        // Under the token-free Windows Service the picker can't spawn a window — say so
        // instead of doing nothing, so the button never looks broken.
        if (!FolderPicker.IsAvailable)
        {
            // The picker is not called at all when it reports itself unavailable.
            _pickerHint = "The folder browser could not be opened. Type or paste the full path in the text field above.";
            return;
        }
        _pickerHint = null;

        // Browsing starts from whatever path is already typed, otherwise from the current storage
        // folder.
        var start = string.IsNullOrEmpty(_newPath) ? _workspace?.NasDestinationPath : _newPath;
        var picked = await FolderPicker.PickAsync("Select new backup storage folder", start);
        // A null result means no folder was chosen; the typed path is kept and a hint built from
        // it is shown.
        if (picked is not null)
            _newPath = picked;
        else
            _pickerHint = DesktopUiContext.PickCancelledHint(_newPath);
    }

    /// <summary>
    /// A new InteractiveServerRenderMode with prerendering off is returned on each access. It is
    /// applied to this page through the attribute on the class.
    /// </summary>
    private sealed class InteractiveServerWithoutPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
