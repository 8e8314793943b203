using System.Drawing;
using System.Windows.Forms;

namespace AlleNo.Agent.Companion;

/// <summary>Das Fenster einer Nachricht der IT (Auftrag ShowMessage): Titel, Text und Absender.</summary>
internal sealed class MessageWindow : Form
{
    public MessageWindow(string? title, string? body, string? sender)
    {
        Text = "AlleNo – Nachricht";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;
        ClientSize = new Size(520, 330);
        Font = new Font("Segoe UI", 10f);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(20, 30, 60) };
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Text = title,
        });

        // Bis zu 2000 Zeichen: ein schreibgeschütztes Textfeld mit Bildlaufleiste.
        var text = new TextBox
        {
            Location = new Point(20, 72),
            Size = new Size(480, 180),
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Segoe UI", 10.5f),
            Text = (body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };

        var from = new Label
        {
            Location = new Point(20, 276),
            Size = new Size(330, 40),
            ForeColor = Color.FromArgb(90, 90, 90),
            Font = new Font("Segoe UI", 9f),
            Text = $"Von: {sender ?? "Ihre IT-Betreuung"}",
        };

        var ok = new Button
        {
            Text = "OK",
            Size = new Size(140, 38),
            Location = new Point(360, 276),
            Font = new Font("Segoe UI", 10f),
            FlatStyle = FlatStyle.Flat,
        };
        ok.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { header, text, from, ok });
        AcceptButton = ok;
        CancelButton = ok;
        // Sonst hätte das Textfeld den Fokus und zeigte seinen Inhalt markiert.
        ActiveControl = ok;
    }
}
