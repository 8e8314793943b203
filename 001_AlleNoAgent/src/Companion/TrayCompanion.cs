using System.Drawing;
using System.Windows.Forms;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Remote;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Companion;

/// <summary>
/// Das Begleitprogramm in der Benutzersitzung (<c>AlleNo.Agent.exe tray</c>): Symbol im Infobereich. Es
/// fragt den Kanal zum Dienst im Sekundentakt ab und zeigt Nachrichten, die Einwilligungsabfrage und
/// das Banner einer laufenden Fernwartung.
/// </summary>
internal sealed class TrayCompanion : ApplicationContext
{
    private readonly AgentPaths _paths = AgentPaths.ForCompanion();
    private readonly HashSet<Guid> _handled = new();
    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.Timer _poll;
    private RemoteBanner? _banner;

    /// <summary>Einstieg des Verbs <c>tray</c>; WinForms braucht einen STA-Thread.</summary>
    public static int Run()
    {
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayCompanion());
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return 0;
    }

    private TrayCompanion()
    {
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "AlleNo Agent", Visible = true };
        _poll = new System.Windows.Forms.Timer { Interval = 1000 };
        _poll.Tick += (_, _) => Poll();
        _poll.Start();
    }

    private void Poll()
    {
        foreach (CompanionRequest request in CompanionChannel.ReadOpenRequests(_paths))
        {
            // Eine Einwilligung ist beantwortet, erst wenn das Fenster zu ist: bis dahin nicht noch einmal zeigen.
            if (!_handled.Add(request.Id))
            {
                continue;
            }

            if (request.Kind == CompanionRequestKind.Consent)
            {
                AskConsent(request);
            }
            else
            {
                new MessageWindow(request.Title, request.Body, request.Sender).Show();
                CompanionChannel.Answer(_paths, request, null);
            }
        }

        string? adminName = CompanionChannel.ReadBanner(_paths);
        if (_banner?.AdminName != adminName)
        {
            _banner?.Close();
            _banner = adminName == null ? null : new RemoteBanner(adminName);
            _banner?.Show();
        }
    }

    private void AskConsent(CompanionRequest request)
    {
        var dialog = new ConsentDialog(request.AdminName ?? "", request.DeadlineUtc);
        // Die Frist schließt das Fenster; das zählt als Timeout, nicht als Ablehnung.
        bool timedOut = false;
        var deadline = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)(request.DeadlineUtc - DateTime.UtcNow).TotalMilliseconds) };
        deadline.Tick += (_, _) =>
        {
            timedOut = true;
            dialog.Close();
        };
        dialog.FormClosed += (_, _) =>
        {
            deadline.Dispose();
            CompanionChannel.Answer(_paths, request, timedOut ? RemoteConsentOutcome.Timeout : dialog.Outcome);
        };
        deadline.Start();
        dialog.Show();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _poll.Dispose();
            _icon.Dispose();
        }

        base.Dispose(disposing);
    }
}
