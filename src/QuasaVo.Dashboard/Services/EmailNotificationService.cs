using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Email;
using QuasaVo.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace QuasaVo.Dashboard.Services;

/// <summary>
/// Hosted service that sends the notification emails: the failure email when a run fails
/// (EmailOnFailure) and the weekly summary on Monday at WeeklySummaryHour (WeeklySummaryEnabled).
/// Both are Pro features, as on the Settings page; below Pro nothing is sent. Settings and tier are
/// read at each send, so changes apply without restart.
/// </summary>
public sealed class EmailNotificationService : BackgroundService
{
    private const string DashboardUrl = "http://localhost:5000";

    private readonly IBackupEventBus _bus;
    private readonly IAppSettingsService _settings;
    private readonly ILicenceService _licence;
    private readonly IEmailService _email;
    private readonly IServiceScopeFactory _scopes;

    public EmailNotificationService(IBackupEventBus bus, IAppSettingsService settings,
        ILicenceService licence, IEmailService email, IServiceScopeFactory scopes)
    {
        _bus = bus;
        _settings = settings;
        _licence = licence;
        _email = email;
        _scopes = scopes;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _bus.RunCompleted += OnRunCompleted;
        try
        {
            // Wakes at every full hour; the summary goes out in the Monday hour the user chose and
            // covers the seven days before that Monday.
            while (true)
            {
                var now = DateTimeOffset.Now;
                var hour = new DateTimeOffset(now.Date, now.Offset).AddHours(now.Hour + 1);
                await Task.Delay(hour - now, ct);

                var s = _settings.Current;
                if (hour.DayOfWeek == DayOfWeek.Monday && hour.Hour == s.WeeklySummaryHour
                    && s.WeeklySummaryEnabled && _licence.IsAtLeast(LicenceTier.Pro))
                    await SendWeeklyDigestAsync(new DateTimeOffset(hour.Date.AddDays(-7), hour.Offset), ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Host stopping.
        }
        finally
        {
            _bus.RunCompleted -= OnRunCompleted;
        }
    }

    private void OnRunCompleted(BackupRun run)
    {
        if (run.Status != BackupRunStatus.Failed || !_settings.Current.EmailOnFailure
            || !_licence.IsAtLeast(LicenceTier.Pro)) return;
        // The email service logs and swallows its own failures.
        _ = SendFailureAsync(run);
    }

    /// <summary>Sends the failure email of a failed run.</summary>
    public Task SendFailureAsync(BackupRun run, CancellationToken ct = default)
    {
        var (subject, body) = EmailTemplates.BackupFailure(run.WorkspaceName,
            (run.CompletedAt ?? run.StartedAt).ToLocalTime(), run.ErrorMessage ?? "An error occurred.", DashboardUrl + "/logs");
        return _email.SendAsync(subject, body, ct);
    }

    /// <summary>Sends the summary of each workspace's runs in the seven days from weekStart.</summary>
    public async Task SendWeeklyDigestAsync(DateTimeOffset weekStart, CancellationToken ct = default)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var runRepo = scope.ServiceProvider.GetRequiredService<IBackupRunRepository>();
        var rows = new List<WeeklyWorkspaceRow>();
        foreach (var ws in await scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>().GetAllAsync(ct))
        {
            // Newest first, so the first run is the last one.
            var runs = (await runRepo.GetByWorkspaceAsync(ws.Id, int.MaxValue, ct))
                .Where(r => r.StartedAt >= weekStart && r.StartedAt < weekStart.AddDays(7)).ToList();
            rows.Add(new WeeklyWorkspaceRow(ws.Name, runs.Count, runs.Sum(r => r.BytesWritten),
                runs.Count > 0 ? runs[0].StartedAt.ToLocalTime() : null, runs.Any(r => r.Status == BackupRunStatus.Failed)));
        }

        var (subject, body) = EmailTemplates.WeeklyDigest(weekStart, rows, DashboardUrl);
        await _email.SendAsync(subject, body, ct);
    }
}
