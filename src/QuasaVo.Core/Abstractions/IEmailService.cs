namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Sends transactional emails using the configured SMTP relay in <see cref="Models.AppSettings"/>.
/// </summary>
public interface IEmailService
{
    /// <summary>
    /// Returns true when SMTP is fully configured and email delivery is possible.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Sends an HTML email to the configured recipient.
    /// </summary>
    /// <param name="subject">Email subject line.</param>
    /// <param name="bodyHtml">HTML body content.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SendAsync(string subject, string bodyHtml, CancellationToken ct = default);
}
