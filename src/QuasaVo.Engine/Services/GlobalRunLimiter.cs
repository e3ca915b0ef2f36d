using QuasaVo.Core.Abstractions;

namespace QuasaVo.Engine.Services;

/// <summary>
/// Counts running backups against <see cref="Core.Models.AppSettings.MaxConcurrentRuns"/>, read
/// at each acquire so a changed setting applies to the next run.
/// </summary>
public sealed class GlobalRunLimiter : IGlobalRunLimiter
{
    private readonly IAppSettingsService _settings;
    private readonly object _lock = new();
    private int _active;

    public GlobalRunLimiter(IAppSettingsService settings) => _settings = settings;

    public int ActiveCount => _active;

    public bool TryAcquire()
    {
        lock (_lock)
        {
            if (_active >= _settings.Current.MaxConcurrentRuns) return false;
            _active++;
            return true;
        }
    }

    public void Release()
    {
        lock (_lock) _active--;
    }
}
