using System.Windows.Forms;

namespace DortaNia.ExamApp;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to the ThreadException handler below, so they
        // are logged and shown rather than ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            AppInfo.Log("Lỗi không bắt: " + e.Exception);
            Ui.Error(null, e.Exception.Message, "DortaNia Exam");
        };

        AppConfig config = AppConfig.Load();
        string? link = null;
        bool demo = false;
        int? projectOrder = null;

        foreach (var arg in args)
        {
            // These switches return before logging and before the mutex check, so they also work
            // while an exam is open.
            if (arg == "--register") { Protocol.Register(); return 0; }
            if (arg == "--unregister") { Protocol.Unregister(); return 0; }
            if (arg == "--demo") { demo = true; continue; }
            // The slice skips the 10 characters of "--project=", so "--project=3" gives 3. A
            // non-numeric value matches no branch and is ignored.
            if (arg.StartsWith("--project=", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(arg[10..], out var n)) { projectOrder = n; continue; }
            if (arg.StartsWith("--api=", StringComparison.OrdinalIgnoreCase))
            {
                // Saved to the config, so the server also applies to later launches.
                config.ApiBase = arg[6..].Trim();
                config.Save();
                continue;
            }
            if (arg.StartsWith("dortania://", StringComparison.OrdinalIgnoreCase)) link = arg;
        }

        AppInfo.Log($"Khởi động v{AppInfo.Version}, link: {SingleInstance.Describe(link)}");
        Protocol.EnsureRegistered();

        // The mutex is held until Main returns. The Local\ prefix limits it to the current Windows
        // session.
        using var single = new Mutex(true, @"Local\QuavaToApp", out bool first);
        if (!first)
        {
            // Exit code 1 means the running process did not accept the pipe connection within the
            // client's timeout.
            if (SingleInstance.TrySend(link ?? "activate"))
            {
                return 0;
            }
            MessageBox.Show("DortaNia Exam đang chạy nhưng không phản hồi.\nHãy đóng ứng dụng (hoặc khởi động lại máy) rồi bấm \"Làm bài\" trên web lần nữa.",
                "DortaNia Exam", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        // The server starts before any form, so links that arrive early are queued until a form
        // calls Listen.
        SingleInstance.StartServer();
        IExamApi? api = null;
        string? attemptUuid = null;

        // --demo wins over a link passed with it.
        if (demo)
        {
            api = new DemoApi(Path.Combine(AppContext.BaseDirectory, "Demo"));
            attemptUuid = "demo-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }
        else if (Protocol.Parse(link) is { } launch)
        {
            api = new ApiClient(launch.ApiOr(config.ApiBase), launch.Token);
            attemptUuid = launch.AttemptUuid;
        }
        else
        {
            using var form = new StartForm(config);
            // Cancelling, or closing without a chosen attempt, ends the app with code 0.
            if (form.ShowDialog() != DialogResult.OK || form.Api is null || form.AttemptUuid is null)
            {
                return 0;
            }
            api = form.Api;
            attemptUuid = form.AttemptUuid;
        }

        AppInfo.Log($"Bắt đầu lượt thi {attemptUuid} (v{AppInfo.Version})");
        using var session = new ExamSession(api, attemptUuid) { StartProjectOrder = projectOrder };
        Application.Run(new MainForm(session, config));
        AppInfo.Log($"Kết thúc lượt thi {attemptUuid}");
        return 0;
    }
}
