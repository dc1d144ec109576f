using System.Diagnostics;
using System.IO.Pipes;

namespace DortaNia.ExamApp;

/// <summary>
/// Một link dortania:// có thể tới lúc app đang mở (trình duyệt gọi tiến trình mới).
/// Tiến trình sau gửi link qua named pipe cho tiến trình đang chạy rồi thoát.
/// </summary>
internal static class SingleInstance
{
    public const string Activate = "activate";

    // Tên pipe ghép theo phiên người dùng, tránh trùng giữa các phiên RDP.
    private static readonly string PipeName =
        "QuavaTo-" + Environment.UserName + "-" + Process.GetCurrentProcess().SessionId;
    private static readonly object Gate = new();
    private static readonly Queue<string> Pending = new();
    private static Action<string>? _handler;
    private static Control? _ui;

    public static bool TrySend(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 3 seconds for the running instance. If it never answers, this returns
            // false and the caller shows a warning.
            client.Connect(3000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(message);
            return true;
        }
        catch (Exception e)
        {
            AppInfo.Log("Không chuyển được link sang app đang chạy: " + e.Message);
            return false;
        }
    }

    /// <summary>Nền máy chủ pipe: nghe link từ tiến trình sau gửi tới.</summary>
    public static void StartServer()
    {
        // This hidden control is created on the UI thread and is the BeginInvoke target, so pipe
        // messages run on that thread. It must be called from the UI thread before the loop
        // starts.
        _ui = new Control();
        _ui.CreateControl();
        new Thread(Loop) { IsBackground = true, Name = "QuavaTo pipe" }.Start();
    }

    /// <summary>Khi form đã sẵn sàng xử lý thì đăng ký callback; message đến sớm được xếp chờ.</summary>
    public static void Listen(Action<string>? handler)
    {
        string[] backlog;
        lock (Gate)
        {
            _handler = handler;
            // Setting a handler hands over the queued messages in arrival order, and they run
            // outside the lock. Setting null keeps the queue, and later messages pile up in it.
            backlog = handler is null ? [] : Pending.ToArray();
            if (handler is not null) Pending.Clear();
        }
        // The backlog is empty when handler is null, so handler! is never invoked on null.
        foreach (var msg in backlog) handler!(msg);
    }

    private static void Loop()
    {
        while (true)
        {
            try
            {
                // Only one server instance exists at a time. Each connection delivers one line,
                // then a new server is created, so a sender may briefly wait in Connect.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                var line = reader.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                AppInfo.Log("Nhận link từ tiến trình khác: " + Describe(line));
                _ui?.BeginInvoke(() =>
                {
                    Action<string>? h;
                    lock (Gate)
                    {
                        h = _handler;
                        if (h is null) Pending.Enqueue(line);
                    }
                    h?.Invoke(line);
                });
            }
            catch (Exception e)
            {
                AppInfo.Log("Pipe lỗi: " + e.Message);
                // This pause stops a tight loop when the pipe keeps failing.
                Thread.Sleep(500);
            }
        }
    }

    public static string Describe(string? arg)
    {
        if (string.IsNullOrEmpty(arg)) return "(không có)";
        var q = arg.IndexOf('?');
        return q < 0 ? arg : arg[..q] + "?token=…";
    }

    public static void BringToFront(Form f)
    {
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        var t = f.TopMost;
        // Briefly forcing TopMost lifts the form above other windows, and then the form's own
        // setting is restored.
        f.TopMost = true;
        f.Activate();
        f.TopMost = t;
    }
}
