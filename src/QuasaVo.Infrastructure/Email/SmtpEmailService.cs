/*
 * Sends HTML notification email through MailKit, reading the SMTP settings fresh from the settings
 * service on each call. IsConfigured and SendAsync use the same test, which needs both a host and
 * a recipient; when that test fails, SendAsync returns without sending. Each send builds one
 * message for all recipients, opens a new connection, logs in only when a username is set, and
 * then disconnects. Any exception, cancellation included, is logged as a warning and not rethrown.
 */
using QuasaVo.Core.Abstractions;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace QuasaVo.Infrastructure.Email;

public sealed class SmtpEmailService : IEmailService
{
    private readonly IAppSettingsService _settingsService;
    private readonly ILogger<SmtpEmailService> _logger;

    public SmtpEmailService(IAppSettingsService settingsService, ILogger<SmtpEmailService> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    public bool IsConfigured
    {
        get
        {
            var s = _settingsService.Current;
            return !string.IsNullOrWhiteSpace(s.SmtpHost)
                && !string.IsNullOrWhiteSpace(s.SmtpToAddress);
        }
    }

    public async Task SendAsync(string subject, string bodyHtml, CancellationToken ct = default)
    {
        var s = _settingsService.Current;
        if (string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.SmtpToAddress))
        {
            _logger.LogDebug("Email send skipped - SMTP not configured.");
            return;
        }

        try
        {
            var message = new MimeMessage();
            // With no from address, the username is used as the sender; if both are blank, Parse
            // throws and the catch below logs it.
            var from = string.IsNullOrWhiteSpace(s.SmtpFromAddress) ? s.SmtpUsername! : s.SmtpFromAddress!;
            message.From.Add(MailboxAddress.Parse(from));

            // Recipients are separated by semicolons; for example, "a@x; b@y;" yields two
            // addresses, because blank entries are dropped and spaces are trimmed.
            foreach (var to in s.SmtpToAddress.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                message.To.Add(MailboxAddress.Parse(to));

            message.Subject = subject;
            message.Body = new TextPart("html") { Text = bodyHtml };

            using var client = new SmtpClient();
            // StartTls fails the connection when the server does not offer STARTTLS, so nothing is
            // sent in plain text while SSL is on.
            var socketOpts = s.SmtpUseSsl
                ? SecureSocketOptions.StartTls
                : SecureSocketOptions.None;

            await client.ConnectAsync(s.SmtpHost, s.SmtpPort, socketOpts, ct);

            // Without a username, the message is sent without logging in.
            if (!string.IsNullOrWhiteSpace(s.SmtpUsername))
                await client.AuthenticateAsync(s.SmtpUsername, s.SmtpPassword, ct);

            await client.SendAsync(message, ct);
            // quit: true sends QUIT before the socket closes.
            await client.DisconnectAsync(quit: true, cancellationToken: ct);

            _logger.LogInformation("Email sent: '{Subject}' → {To}", subject, s.SmtpToAddress);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send email: '{Subject}'", subject);
            // Email failure is non-critical — swallow and continue
        }
    }
}
