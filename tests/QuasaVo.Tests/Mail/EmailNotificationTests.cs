/*
 * Checks the email notifier that the host registers as a hosted service. The Free-tier test swaps
 * in an IEmailService that only records subjects, then shows that a failed run records none. The
 * other tests call the notifier's send methods directly against a minimal SMTP listener answered
 * by ReceiveAsync and parse what it captured with MimeKit. HostMailingToAsync must start the
 * listener and save the SMTP settings before any send, and ReceiveAsync is started before each
 * send so the session is already being accepted when the client connects.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MimeKit;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Services;
using QuasaVo.Tests.Dashboard;

namespace QuasaVo.Tests.Mail;

/// <summary>The host's email notifier on the Free tier; the mails themselves are sent from behind the Pro gate.</summary>
[Collection(nameof(DataDirectory))]
public class EmailNotificationTests
{
    [Fact]
    public async Task On_the_Free_tier_a_failed_run_sends_no_mail()
    {
        var outbox = new Outbox();
        // Replacing IEmailService means any mail the notifier attempts lands in the outbox instead
        // of going out.
        using var host = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IEmailService>(outbox)));
        // One network retry with no delay lets the run reach its failure quickly.
        await host.Services.GetRequiredService<IAppSettingsService>().SaveAsync(
            new AppSettings { EmailOnFailure = true, NetworkStartRetryCount = 1, NetworkStartRetryDelaySec = 0 });

        // With "offline/share" as the destination, the run ends Failed (asserted below), which is
        // the case that would call for a failure mail.
        var run = await RunAsync(host, "offline/share");

        Assert.Equal(BackupRunStatus.Failed, run.Status);
        Assert.Empty(outbox.Subjects);
    }

    [Fact]
    public async Task Behind_the_gate_a_failed_run_mails_its_workspace_error_and_logs_link_over_SMTP()
    {
        using var smtp = new TcpListener(IPAddress.Loopback, 0);
        using var host = await HostMailingToAsync(smtp);
        // Start accepting before sending, so the notifier's connection finds a session waiting.
        var received = ReceiveAsync(smtp);

        await Notifier(host).SendFailureAsync(new BackupRun
        {
            WorkspaceName = "Docs", Status = BackupRunStatus.Failed, ErrorMessage = "Destination <NAS> not accessible", CompletedAt = DateTimeOffset.UtcNow,
        });

        // Waiting at most ten seconds turns a mail that never arrives into a timeout instead of a
        // hang.
        var mail = (await received.WaitAsync(TimeSpan.FromSeconds(10)))!;
        Assert.Equal(("QuasaVo: \"Docs\" backup failed", "quasavo@localhost", "me@localhost"),
            (mail.Subject, mail.From.Mailboxes.Single().Address, mail.To.Mailboxes.Single().Address));
        // The angle brackets come back as entities, so the error text is HTML-encoded in the body.
        Assert.Contains("Destination &lt;NAS&gt; not accessible", mail.HtmlBody);
        // The body carries an absolute link to the dashboard's logs page.
        Assert.Contains("href=\"http://localhost:5000/logs\"", mail.HtmlBody);
    }

    [Fact]
    public async Task With_SSL_on_no_mail_goes_to_a_server_that_offers_no_STARTTLS()
    {
        using var smtp = new TcpListener(IPAddress.Loopback, 0);
        // SmtpUseSsl is on, but the listener never offers STARTTLS, so the client must give up
        // before sending a message.
        using var host = await HostMailingToAsync(smtp, useSsl: true);
        var received = ReceiveAsync(smtp);

        await Notifier(host).SendFailureAsync(new BackupRun { WorkspaceName = "Docs", Status = BackupRunStatus.Failed, CompletedAt = DateTimeOffset.UtcNow });

        // ReceiveAsync returns null when no DATA arrived, so null means the session ended without
        // a message.
        Assert.Null(await received.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Behind_the_gate_the_weekly_summary_lists_the_runs_of_the_week()
    {
        using var smtp = new TcpListener(IPAddress.Loopback, 0);
        using var host = await HostMailingToAsync(smtp);
        // A real run comes first, so the summary has one succeeded run of this workspace to list.
        var run = await RunAsync(host, "dest");
        var received = ReceiveAsync(smtp);

        await Notifier(host).SendWeeklyDigestAsync(DateTimeOffset.Now.AddDays(-1));

        var mail = (await received.WaitAsync(TimeSpan.FromSeconds(10)))!;
        Assert.Equal(BackupRunStatus.Succeeded, run.Status);
        Assert.StartsWith("QuasaVo: your weekly backup summary", mail.Subject);
        // The row must show the workspace name and a run count of 1, in the exact markup the
        // summary writes.
        Assert.Contains($"<td style=\"padding:6px 8px\">{run.WorkspaceName}</td>\n  <td style=\"padding:6px 8px;text-align:center\">1</td>", mail.HtmlBody);
    }

    /// <summary>A started host whose settings send mail to the listener, which is started too.</summary>
    private static async Task<WebApplicationFactory<Program>> HostMailingToAsync(TcpListener smtp, bool useSsl = false)
    {
        // Starting the listener assigns its port, which must happen before the port is written
        // into SmtpPort.
        smtp.Start();
        // Each call builds its own host, which the caller disposes.
        var host = new WebApplicationFactory<Program>();
        await host.Services.GetRequiredService<IAppSettingsService>().SaveAsync(new AppSettings
        {
            SmtpHost = "127.0.0.1", SmtpPort = ((IPEndPoint)smtp.LocalEndpoint).Port, SmtpUseSsl = useSsl,
            SmtpFromAddress = "quasavo@localhost", SmtpToAddress = "me@localhost",
        });
        return host;
    }

    private static EmailNotificationService Notifier(WebApplicationFactory<Program> host)
        => host.Services.GetServices<IHostedService>().OfType<EmailNotificationService>().Single();

    /// <summary>Saves a workspace with one file to back up to the given folder under it, and runs it through the host's engine.</summary>
    private static async Task<BackupRun> RunAsync(WebApplicationFactory<Program> host, string destination)
    {
        var root = TestEnvironment.NewFolder();
        // One small file in src gives the run something to copy.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "src")).FullName, "a.txt"), "a");
        var ws = new Workspace
        {
            Name = Path.GetFileName(root), SourceFolders = [Path.Combine(root, "src")],
            NasDestinationPath = Path.Combine(root, destination), TriggerOnFileChanges = false,
        };
        // The repository and the engine come from one async scope, which is disposed when the run
        // returns.
        await using var scope = host.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>().AddAsync(ws);
        return await scope.ServiceProvider.GetRequiredService<IBackupEngine>().RunAsync(ws);
    }

    /// <summary>Answers one SMTP session on the listener and returns the message it carried, if any.</summary>
    private static async Task<MimeMessage?> ReceiveAsync(TcpListener listener)
    {
        // Accepts exactly one connection, so each call answers a single session.
        using var client = await listener.AcceptTcpClientAsync();
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
        var data = new StringBuilder();
        // The 220 greeting opens the session; the client waits for it before sending commands.
        await writer.WriteLineAsync("220 test");
        // Each command gets a plain 250 until QUIT or end of stream. Because the reply to EHLO
        // lists no extensions, STARTTLS is never offered.
        for (var line = await reader.ReadLineAsync(); line is not null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
        {
            if (line.StartsWith("DATA"))
            {
                // After 354, the message lines are collected with CRLF endings until the lone dot
                // that ends DATA.
                await writer.WriteLineAsync("354 go");
                while ((line = await reader.ReadLineAsync()) != ".") data.Append(line).Append("\r\n");
            }
            // This 250 also acknowledges the end of the message data.
            await writer.WriteLineAsync("250 ok");
        }
        await writer.WriteLineAsync("221 bye");
        // No DATA means no message was sent, reported as null; otherwise the collected text is
        // parsed as a MIME message.
        return data.Length == 0 ? null : MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString())));
    }

    /// <summary>Keeps the subjects of the mails it is asked to send.</summary>
    private sealed class Outbox : IEmailService
    {
        public readonly List<string> Subjects = [];
        /// <summary>
        /// Always configured, so missing SMTP settings cannot be the reason no subject is recorded.
        /// </summary>
        public bool IsConfigured => true;
        public Task SendAsync(string subject, string bodyHtml, CancellationToken ct = default)
        {
            Subjects.Add(subject);
            return Task.CompletedTask;
        }
    }
}
