/*
 * The tray alerts of upcoming events. EventNotificationPreferences is stored as JSON in the user
 * folder and written through a temp file; a missing or unreadable file gives the defaults.
 * EventNotificationWindow is a small top-most notice in the corner of the screen that lists the
 * alerts as cards; a click on it opens the launcher.
 */
using System.Text.Json;

namespace TalroNex;

internal sealed class EventNotificationPreferences
{
    public bool Enabled { get; set; } = true;
    public bool Sound { get; set; } = true;
    public bool KeepInTray { get; set; } = true;
    /// <summary>Event names that raise no alert.</summary>
    public List<string> Excluded { get; set; } = [];

    public static EventNotificationPreferences Load(string path)
    {
        try { return JsonSerializer.Deserialize<EventNotificationPreferences>(File.ReadAllText(path)) is { Excluded: not null } loaded ? loaded : new(); }
        catch { return new(); }
    }

    public void Save(string path)
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }
}

internal sealed record EventNoticeCard(string Name, bool Starting, string? Icon);

internal sealed class EventNotificationWindow : Form
{
    private readonly Action open;
    private readonly FlowLayoutPanel cards = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
    private readonly System.Windows.Forms.Timer hide = new() { Interval = 12000 };

    public EventNotificationWindow(Action open)
    {
        this.open = open;
        Text = "MU Velneria • Eventos";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(340, 200);
        BackColor = Color.FromArgb(18, 9, 29);
        ForeColor = Color.White;
        Controls.Add(cards);
        cards.Click += (_, _) => Open();
        hide.Tick += (_, _) => { hide.Stop(); Hide(); };
    }

    public void Notify(IEnumerable<EventNoticeCard> notices)
    {
        cards.Controls.Clear();
        foreach (var notice in notices)
        {
            var card = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 6), Cursor = Cursors.Hand };
            if (notice.Icon is not null)
            {
                var icon = new PictureBox { Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
                icon.LoadAsync(notice.Icon);
                card.Controls.Add(icon);
            }
            card.Controls.Add(new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Text = notice.Name + "\n" + (notice.Starting ? "Começou agora!" : "Começa em poucos minutos.") });
            foreach (Control part in card.Controls) part.Click += (_, _) => Open();
            card.Click += (_, _) => Open();
            cards.Controls.Add(card);
        }
        var area = Screen.PrimaryScreen!.WorkingArea;
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        Show();
        hide.Stop();
        hide.Start();
    }

    private void Open()
    {
        Hide();
        open();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) hide.Dispose();
        base.Dispose(disposing);
    }
}
