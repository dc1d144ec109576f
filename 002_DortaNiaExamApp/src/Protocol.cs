using Microsoft.Win32;

namespace DortaNia.ExamApp;

/// <summary>
/// Giao thức dortania:// : đăng ký trong Registry để trình duyệt biết mở ứng dụng này.
/// </summary>
public static class Protocol
{
    public sealed record Launch(string AttemptUuid, string Token, string? ApiBase)
    {
        /// <summary>
        /// Máy chủ thi cho link: api= chỉ được dùng khi cùng gốc (scheme, host, port) với máy chủ đã
        /// cấu hình, để một trang web lạ không đưa app sang máy chủ của nó và mở file của nó.
        /// </summary>
        public string ApiOr(string trusted)
            => ApiBase is { } api && Uri.TryCreate(api, UriKind.Absolute, out var link) && Uri.TryCreate(trusted, UriKind.Absolute, out var own)
               && Uri.Compare(link, own, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0 ? api : trusted;
    }

    public static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\dortania");
        key.SetValue("", "URL:DortaNia Exam Protocol");
        key.SetValue("URL Protocol", "");
        using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{ExePath}\",0");
        using var cmd = key.CreateSubKey(@"shell\open\command");
        // "%1" is quoted so the whole URL arrives as a single argument.
        cmd.SetValue("", $"\"{ExePath}\" \"%1\"");
    }

    public static void Unregister()
    {
        // A missing key is not an error, and any other failure here is ignored.
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\dortania", throwOnMissingSubKey: false); } catch { }
    }

    /// <summary>Kiểm tra lệnh mở đang trỏ đúng .exe, nếu không thì đăng ký lại.</summary>
    public static void EnsureRegistered()
    {
        try
        {
            using var cmd = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dortania\shell\open\command");
            var value = cmd?.GetValue("") as string;
            // This uses Contains rather than equality because the stored value wraps the path in
            // quotes and adds "%1". If the exe has moved, it is registered again on the next
            // start.
            if (value is null || !value.Contains(ExePath, StringComparison.OrdinalIgnoreCase))
            {
                Register();
            }
        }
        catch (Exception e)
        {
            AppInfo.Log("Đăng ký protocol lỗi: " + e.Message);
        }
    }

    public static Launch? Parse(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!uri.Scheme.Equals("dortania", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // dortania://exam/{uuid}?token=...&api=...
        var segments = (uri.Host + uri.AbsolutePath).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2 || !segments[0].Equals("exam", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var token = query["token"];
        // A link without a token is rejected. api is optional and only ever passes through ApiOr.
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        return new Launch(segments[1], token, query["api"]);
    }
}
