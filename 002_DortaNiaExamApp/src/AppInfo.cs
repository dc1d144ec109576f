namespace DortaNia.ExamApp;

/// <summary>Phiên bản ứng dụng và nhật ký trong thư mục dữ liệu của người dùng.</summary>
public static class AppInfo
{
    private static readonly object Gate = new();

    public static string Version => typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Thư mục của ứng dụng trong Local Application Data: cấu hình, nhật ký, bài làm.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DortaNia");

    public static void Log(string message)
    {
        // Logging must never break the exam, so a write that fails is dropped.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "app.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
