namespace QuasaVo.Core.Models;

/// <summary>
/// User preferences saved as settings.json in the data folder, plus the hidden user state the UI keeps there.
/// </summary>
public sealed class AppSettings
{
    /// <summary>UI language code.</summary>
    public string Language { get; set; } = "en";

    /// <summary>"light", "dark" or "system".</summary>
    public string Theme { get; set; } = "system";

    /// <summary>Register the app to start at login.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>Keep the machine awake while a backup runs.</summary>
    public bool PreventSleep { get; set; } = true;

    /// <summary>How many workspaces may back up at the same time.</summary>
    public int MaxConcurrentRuns { get; set; } = 2;

    /// <summary>Quiet period in seconds after a file change before a run, for new workspaces.</summary>
    public int DefaultDebounceSeconds { get; set; } = 30;

    /// <summary>Seconds between connectivity checks while the destination is away mid-run.</summary>
    public int NasRetryIntervalSeconds { get; set; } = 30;

    /// <summary>Minutes to wait for an away destination before the run is aborted; 0 aborts at once.</summary>
    public int NasRetryMaxWaitMinutes { get; set; } = 10;

    /// <summary>Retries at the start of a run while a source or the destination is unreachable.</summary>
    public int NetworkStartRetryCount { get; set; } = 3;

    /// <summary>Seconds between the start-of-run retries.</summary>
    public int NetworkStartRetryDelaySec { get; set; } = 10;

    /// <summary>Hour pre-filled for new scheduled workspaces.</summary>
    public int DefaultScheduleHour { get; set; } = 2;

    /// <summary>Minute pre-filled for new scheduled workspaces.</summary>
    public int DefaultScheduleMinute { get; set; }

    /// <summary>Keep the dashboard's workspace filter between visits.</summary>
    public bool RememberDashboardFilter { get; set; }

    /// <summary>Tray notifications: "All", "FailuresOnly" or "Off".</summary>
    public string NotificationLevel { get; set; } = "All";

    /// <summary>SMTP relay host name.</summary>
    public string SmtpHost { get; set; } = string.Empty;

    /// <summary>SMTP relay port.</summary>
    public int SmtpPort { get; set; } = 587;

    /// <summary>Connect to the relay with TLS.</summary>
    public bool SmtpUseSsl { get; set; } = true;

    /// <summary>SMTP user name; empty for no authentication.</summary>
    public string SmtpUsername { get; set; } = string.Empty;

    /// <summary>SMTP password.</summary>
    public string SmtpPassword { get; set; } = string.Empty;

    /// <summary>Sender address of notification emails.</summary>
    public string SmtpFromAddress { get; set; } = string.Empty;

    /// <summary>Recipient of notification emails.</summary>
    public string SmtpToAddress { get; set; } = string.Empty;

    /// <summary>Send an email when a run fails.</summary>
    public bool EmailOnFailure { get; set; }

    /// <summary>Send the weekly summary email.</summary>
    public bool WeeklySummaryEnabled { get; set; }

    /// <summary>Hour on Monday the weekly summary is sent.</summary>
    public int WeeklySummaryHour { get; set; } = 8;

    /// <summary>The user accepted the terms.</summary>
    public bool TermsAccepted { get; set; }

    /// <summary>When the terms were accepted (UTC).</summary>
    public DateTime? TermsAcceptedDate { get; set; }

    /// <summary>The onboarding wizard was finished.</summary>
    public bool OnboardingCompleted { get; set; }

    /// <summary>The onboarding wizard was skipped.</summary>
    public bool OnboardingSkipped { get; set; }

    /// <summary>How often the scheduling nudge was shown.</summary>
    public int SchedulingNudgeCount { get; set; }

    /// <summary>The user left onboarding for the full workspace editor.</summary>
    public bool OnboardingUsedAdvancedSetup { get; set; }

    /// <summary>The review prompt was dismissed.</summary>
    public bool ReviewPromptDismissed { get; set; }

    /// <summary>Update version whose banner the user dismissed.</summary>
    public string? DismissedUpdateVersion { get; set; }

    /// <summary>Number of successful backups so far.</summary>
    public int SuccessfulBackupCount { get; set; }
}
