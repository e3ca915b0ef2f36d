using QuasaVo.Core.Abstractions;

namespace QuasaVo.Engine.Services;

/// <summary>
/// Makes a workspace path usable by the engine wherever it runs: environment variables such as
/// %USERPROFILE% are expanded and a mapped drive letter becomes its UNC path.
/// </summary>
public sealed class WorkspacePathNormalizer : IWorkspacePathNormalizer
{
    public Task<string> NormalizeAsync(string path, CancellationToken ct = default)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        return Task.FromResult(NetworkPathHelper.TryNormalizeMappedDriveToUnc(expanded, out var unc) ? unc! : expanded);
    }
}
