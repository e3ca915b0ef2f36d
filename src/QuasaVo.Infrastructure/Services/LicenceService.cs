using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Licence;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace QuasaVo.Infrastructure.Services;

/// <summary>
/// Local-only licence service.
/// - Validates keys offline using the HMAC secret from config.
/// - Persists the activated key to the licence file.
/// - On startup, re-validates the stored key (automatic downgrade at expiry).
/// - The development environment can override the tier via DevTierOverride.
/// </summary>
public sealed class LicenceService : ILicenceService, IDisposable
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private readonly ILogger<LicenceService> _log;
    private readonly string _hmacSecret;

    /// <summary>
    /// Stays at this default when there is no licence file or it deserialises to null.
    /// </summary>
    private LicenceInfo _current = new(); // → Initialize() on construction
    private System.Threading.Timer? _expiryTimer;

    public LicenceTier CurrentTier => _current.Tier;
    public LicenceInfo CurrentInfo => _current;

    public event Action? LicenceChanged;

    /// <summary>
    /// Days until the current PRO licence expires, or null when the user isn't
    /// on PRO or has a permanent key. Useful for UI counters.
    /// </summary>
    public int? DaysUntilExpiry
    {
        get
        {
            if (_current.Tier != LicenceTier.Pro) return null;
            if (!_current.ExpiresAt.HasValue) return null; // Permanent key.
            var days = (_current.ExpiresAt.Value - DateTimeOffset.UtcNow).TotalDays;
            // Rounded up, then floored at zero: 1.2 days left shows 2, 0.01 shows 1, and a past
            // expiry shows 0.
            return Math.Max(0, (int)Math.Ceiling(days));
        }
    }

    /// <summary>True when the user has the requested tier or a higher one.</summary>
    public bool IsAtLeast(LicenceTier tier) => (int)CurrentTier >= (int)tier;

    public LicenceService(
        IConfiguration config,
        IHostEnvironment env,
        ILogger<LicenceService> log)
    {
        _log = log;
        _hmacSecret = config["Licence:HmacSecret"] ?? string.Empty;

        if (string.IsNullOrWhiteSpace(_hmacSecret))
        {
            // No HMAC secret = no key validation possible. Logged once at startup;
            // useful when running Dev without a secret configured.
            _log.LogWarning("Licence:HmacSecret is not configured. Key validation will fail.");
        }

        // Initialize runs before the timer exists, so the first tick, 60 minutes later, sees the
        // loaded state.
        Initialize(config, env);

        // Check every hour if PRO has expired, even without triggering operations
        _expiryTimer = new System.Threading.Timer(CheckExpiryCallback, null,
            TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(60));
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Startup — apply dev-override or restore persisted licence
    // ──────────────────────────────────────────────────────────────────────────

    private void Initialize(IConfiguration config, IHostEnvironment env)
    {
        // Dev-only override: lets developers test PRO/FREE flows without a real key.
        if (env.IsDevelopment())
        {
            var raw = config["DevTierOverride"];
            // Only honoured in Development. An unparsable value falls through to the licence file.
            // The override is never persisted and has no ExpiresAt, so the hourly check never
            // downgrades it.
            if (!string.IsNullOrWhiteSpace(raw)
                && Enum.TryParse<LicenceTier>(raw, ignoreCase: true, out var devTier))
            {
                _log.LogInformation("Dev tier override active: {Tier}", devTier);
                _current = new LicenceInfo
                {
                    Tier        = devTier,
                    ActivatedAt = DateTimeOffset.UtcNow
                };
                return;
            }
        }

        var path = QuasaVoPaths.LicenceFilePath;

        if (!File.Exists(path))
        {
            _log.LogInformation("No licence file found - Free tier");
            return;
        }

        try
        {
            var json = File.ReadAllText(path);
            var saved = JsonSerializer.Deserialize<LicenceInfo>(json);

            // A file whose JSON is null leaves the default LicenceInfo.
            if (saved is null) return;

            // No LicenceKey now means a corrupt/legacy file. Treat as Free silently.
            if (string.IsNullOrWhiteSpace(saved.LicenceKey))
            {
                _log.LogWarning("Licence file present but LicenceKey is missing - defaulting to Free");
                _current = new LicenceInfo { Tier = LicenceTier.Free };
                return;
            }

            // Re-validate against the current HMAC secret + clock. If anything
            // fails (secret rotation, key revocation, clock manipulation), we
            // silently downgrade to Free rather than crash or trust stale state.
            var result = LicenceKeyValidator.Validate(saved.LicenceKey, _hmacSecret);
            if (!result.IsSuccess)
            {
                _log.LogWarning(
                    "Stored licence key failed re-validation ({Error}) - defaulting to Free",
                    result.Error);
                _current = new LicenceInfo { Tier = LicenceTier.Free };
                return;
            }

            // Belt-and-braces expiry check (machine clock could have jumped).
            if (result.ExpiresAt.HasValue && DateTimeOffset.UtcNow > result.ExpiresAt.Value)
            {
                _log.LogWarning(
                    "PRO licence expired on {ExpiresAt:d}. Downgrading to Free.",
                    result.ExpiresAt.Value);
                // The key and activation time are kept, but ExpiresAt is dropped.
                _current = new LicenceInfo
                {
                    Tier        = LicenceTier.Free,
                    LicenceKey  = saved.LicenceKey,
                    ActivatedAt = saved.ActivatedAt
                };
                return;
            }

            _current = new LicenceInfo
            {
                Tier        = result.Tier,
                LicenceKey  = saved.LicenceKey,
                ActivatedAt = saved.ActivatedAt,
                ExpiresAt   = result.ExpiresAt
            };
            _log.LogInformation("Licence loaded: {Tier}", result.Tier);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to read licence file - defaulting to Free");
            _current = new LicenceInfo { Tier = LicenceTier.Free };
        }
    }

    /// <summary>
    /// Runs on a timer thread, so LicenceChanged is raised there too. _current is replaced rather
    /// than mutated, so readers see the whole old or the whole new info. The downgrade is not
    /// written to the file; the next start re-derives expiry from the key.
    /// </summary>
    private void CheckExpiryCallback(object? state)
    {
        if (_current.Tier != LicenceTier.Pro) return;
        if (!_current.ExpiresAt.HasValue) return;

        // A time exactly equal to ExpiresAt still counts as valid, matching the strict '>' in
        // Initialize.
        if (DateTimeOffset.UtcNow <= _current.ExpiresAt.Value) return;

        _log.LogWarning(
            "PRO licence expired (hourly check on {Date:d}). Downgrading to Free.",
            _current.ExpiresAt.Value);

        _current = new LicenceInfo
        {
            Tier        = LicenceTier.Free,
            LicenceKey  = _current.LicenceKey,
            ActivatedAt = _current.ActivatedAt
        };
        LicenceChanged?.Invoke();
    }

    // ──────────────────────────────────────────────────────────────────────────
    // Activation — validate key, persist, update state
    // ──────────────────────────────────────────────────────────────────────────

    public async Task<LicenceActivationResult> ActivateLicenceAsync(string rawKey)
    {
        if (string.IsNullOrWhiteSpace(_hmacSecret))
        {
            _log.LogError("ActivateLicenceAsync called but Licence:HmacSecret is not configured.");
            // Without a secret, every activation reports InvalidKey rather than a separate error.
            return LicenceActivationResult.Fail(LicenceActivationError.InvalidKey);
        }

        var result = LicenceKeyValidator.Validate(rawKey, _hmacSecret);
        if (!result.IsSuccess)
        {
            _log.LogWarning("Licence activation failed: {Error} for key input length {Len}",
                result.Error, rawKey.Length);
            return result;
        }

        var info = new LicenceInfo
        {
            Tier        = result.Tier,
            LicenceKey  = rawKey.Trim().ToUpperInvariant(),
            ActivatedAt = DateTimeOffset.UtcNow,
            ExpiresAt   = result.ExpiresAt  // null for standard keys (permanent)
        };
        await SetLicenceAsync(info);

        _log.LogInformation("Licence activated: {Tier}, expires {ExpiresAt}",
            result.Tier, result.ExpiresAt);
        return result;
    }

    public async Task SetLicenceAsync(LicenceInfo info)
    {
        // Memory is updated before the write. If the write throws, the new licence is live but not
        // persisted, and LicenceChanged is not raised.
        _current = info;

        var path = QuasaVoPaths.LicenceFilePath;
        var dir  = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(info, _jsonOptions);
        await File.WriteAllTextAsync(path, json);

        _log.LogInformation("Licence set: {Tier}", info.Tier);
        LicenceChanged?.Invoke();
    }

    /// <summary>
    /// Kept for interface compatibility; always reports the licence as valid.
    /// </summary>
    public Task<bool> ValidateProAsync()
    {
        _log.LogDebug("ValidateProAsync called - using offline key expiry check only");
        return Task.FromResult(true);
    }

    public void Dispose()
    {
        _expiryTimer?.Dispose();
    }
}
