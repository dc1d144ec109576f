/*
 * Keeps the API base address in config.json in the app folder. A missing, unreadable or JSON-null
 * file gives defaults, and a read error is only logged.
 */
namespace DortaNia.ExamApp;

/// <summary>Cấu hình lưu dạng JSON trong thư mục của ứng dụng.</summary>
public sealed class AppConfig
{
    private static string FilePath => Path.Combine(AppInfo.Folder, "config.json");

    public string ApiBase { get; set; } = "https://dortania.vn/api";

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), ExamJson.Options) ?? new();
        }
        catch (Exception e) { AppInfo.Log("Đọc cấu hình lỗi: " + e.Message); }
        return new();
    }

    public void Save()
    {
        // The app folder may not exist yet on first save.
        Directory.CreateDirectory(AppInfo.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, ExamJson.Options));
    }
}
