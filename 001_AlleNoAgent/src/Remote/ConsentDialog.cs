/*
 * Shows a topmost dialog that names the requesting admin, counts down to a UTC deadline and
 * records exactly one consent outcome. Both buttons go through Answer, which stores the first
 * outcome and closes the form. OnFormClosing sets Denied if nothing was recorded yet, so once the
 * form has closed, Outcome is never null. The timer only refreshes the countdown text.
 */
using System.Drawing;
using System.Windows.Forms;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Remote;

/// <summary>
/// Der sichtbare Teil der Einwilligung: nennt, wer zugreifen will, zeigt die verbleibende Frist an
/// und wertet jedes Schließen ohne Antwort als Ablehnung.
/// </summary>
internal sealed class ConsentDialog : Form
{
    /// <summary>
    /// Compared against DateTime.UtcNow, so callers must pass a UTC time.
    /// </summary>
    private readonly DateTime _deadlineUtc;
    private readonly Label _countdown;
    private readonly System.Windows.Forms.Timer _timer;

    /// <summary>
    /// Null while the dialog is open; set by the first Answer call or, failing that, by
    /// OnFormClosing.
    /// </summary>
    public RemoteConsentOutcome? Outcome { get; private set; }

    public ConsentDialog(string adminName, DateTime deadlineUtc)
    {
        _deadlineUtc = deadlineUtc;

        Text = "AlleNo – Fernwartung";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without the control box there are no title-bar buttons, so the user answers with the two
        // buttons or the keyboard.
        ControlBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;
        ClientSize = new Size(520, 250);
        Font = new Font("Segoe UI", 10f);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(20, 30, 60) };
        var title = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Text = "Anfrage zur Fernwartung",
        };
        header.Controls.Add(title);

        var body = new Label
        {
            Location = new Point(20, 72),
            Size = new Size(480, 90),
            Font = new Font("Segoe UI", 10.5f),
            Text = $"{adminName} möchte sich auf diesen PC aufschalten.\r\n\r\n" +
                   "Dabei ist Ihr Bildschirm für die IT sichtbar, und Maus und Tastatur können mitbedient werden. " +
                   "Möchten Sie das zulassen?",
        };

        _countdown = new Label
        {
            Location = new Point(20, 168),
            Size = new Size(480, 22),
            ForeColor = Color.FromArgb(90, 90, 90),
            Font = new Font("Segoe UI", 9f),
        };

        var allow = new Button
        {
            Text = "Zulassen",
            Size = new Size(140, 38),
            Location = new Point(360, 200),
            BackColor = Color.FromArgb(18, 84, 48),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
        };
        allow.FlatAppearance.BorderSize = 0;
        allow.Click += (_, _) => Answer(RemoteConsentOutcome.Granted);

        var decline = new Button
        {
            Text = "Ablehnen",
            Size = new Size(140, 38),
            Location = new Point(210, 200),
            Font = new Font("Segoe UI", 10f),
            FlatStyle = FlatStyle.Flat,
        };
        decline.Click += (_, _) => Answer(RemoteConsentOutcome.Denied);

        Controls.AddRange(new Control[] { header, body, _countdown, decline, allow });
        // Enter and Escape both trigger decline, so an accidental keypress can only refuse access,
        // never grant it.
        AcceptButton = decline;
        CancelButton = decline;

        // Ticking every 500 ms keeps the shown whole seconds current even if a tick arrives late.
        _timer = new System.Windows.Forms.Timer { Interval = 500 };
        _timer.Tick += (_, _) => UpdateCountdown();
        _timer.Start();
        // Fills the label right away; otherwise it would stay empty until the first tick.
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // Rounds up, e.g. 12.3 s left shows 13; once the deadline has passed, the negative value
        // is clamped to 0.
        var remaining = Math.Max(0, (int)Math.Ceiling((_deadlineUtc - DateTime.UtcNow).TotalSeconds));
        _countdown.Text = $"Ohne Antwort wird der Zugriff in {remaining} Sekunden abgelehnt.";
    }

    private void Answer(RemoteConsentOutcome outcome)
    {
        // The null-coalescing assignment keeps the first answer, so the later OnFormClosing call
        // cannot overwrite it.
        Outcome ??= outcome;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Schließen ohne Antwort zählt als Ablehnung.
        Outcome ??= RemoteConsentOutcome.Denied;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stopping first prevents a tick from writing to the label while the form is being
            // torn down.
            _timer.Stop();
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
