namespace DortaNia.ExamApp;

/// <summary>Phông chữ, màu và các điều khiển dùng chung của các form.</summary>
public static class Ui
{
    public static readonly Font Base = new("Segoe UI", 10f);
    public static readonly Font Bold = new("Segoe UI", 10f, FontStyle.Bold);
    public static readonly Font Mono = new("Consolas", 14f, FontStyle.Bold);

    public static readonly Color BarGreen = Color.FromArgb(33, 115, 70);
    public static readonly Color Navy = Color.FromArgb(31, 41, 55);
    public static readonly Color NavGray = Color.FromArgb(75, 85, 99);
    public static readonly Color Completed = Color.FromArgb(22, 163, 74);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);

    public static Button Button(string text, Color back, Color fore, EventHandler? click, int width = 120, Color? border = null)
    {
        var b = new Button { Text = text, BackColor = back, ForeColor = fore, Width = width, Height = 36, FlatStyle = FlatStyle.Flat, Font = Bold, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = border ?? back;
        if (click != null) b.Click += click;
        return b;
    }

    public static void Error(IWin32Window? owner, string message, string title)
        => MessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>Thời gian còn lại dạng giờ:phút:giây; số âm hiện là 00:00:00.</summary>
    public static string Clock(int seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss");
}
