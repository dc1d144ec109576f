using System.Runtime.InteropServices;

namespace DortaNia.ExamApp;

/// <summary>
/// Mở file Word/Excel/PowerPoint bằng Microsoft Office trên máy người học qua COM, xếp cửa sổ vào vùng màn hình được giao.
/// </summary>
public sealed class OfficeHost : IDisposable
{
    private dynamic? _app;
    private dynamic? _docObj;
    private string? _openPath;
    private OfficeKind? _kind;
    private bool _ownsApp;
    private bool _hwndWarned;

    public string? OfficeVersion { get; private set; }
    public bool IsOpen => _docObj != null;
    public string? OpenPath => _openPath;
    public OfficeKind? Kind => _kind;

    private static double Dpi { get { using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero); return g.DpiX; } }

    /// <summary>
    /// Handle cửa sổ Office, lấy qua COM.
    /// Không lấy được qua COM thì tìm theo tiêu đề của tài liệu đang mở.
    /// </summary>
    public IntPtr Hwnd
    {
        get
        {
            if (_app == null || _kind == null) return IntPtr.Zero;
            string? docName = null;
            try
            {
                // Word's HWND comes from the document window, falling back to the app's active
                // window when no document is held.
                if (_kind == OfficeKind.Word) return new IntPtr((int)(_docObj?.ActiveWindow ?? _app.ActiveWindow).Hwnd);
                if (_kind == OfficeKind.PowerPoint && _docObj != null) return new IntPtr((int)_docObj.Windows.Item(1).HWND);
                if (_kind == OfficeKind.Excel) return new IntPtr((int)_app.Hwnd);
            }
            catch (Exception ex)
            {
                // Logged only once per instance, since this getter runs on every fit check.
                if (!_hwndWarned) { _hwndWarned = true; AppInfo.Log($"Lấy HWND qua COM lỗi, dùng tiêu đề cửa sổ: {ex.Message}"); }
            }
            if (_openPath != null) docName = Path.GetFileNameWithoutExtension(_openPath);
            // Fallback when COM fails: finds a top-level window of the process whose title holds
            // the file name without extension.
            return docName != null ? Native.FindTopLevelByTitle(_kind.ProcessName, docName) : IntPtr.Zero;
        }
    }

    public static string? FindExe(OfficeKind kind)
    {
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view);
                using var appPath = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + kind.ExeName);
                // The App Paths default value may be quoted; the quotes are stripped and the file
                // must exist. Both registry views are tried so 32-bit and 64-bit installs are
                // found.
                if (appPath?.GetValue("") is string p && (p = p.Trim('"')) != "" && File.Exists(p)) return p;
            }
            catch { }
        }
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)];
        foreach (var root in roots)
            foreach (string sub in new[] { @"Microsoft Office\root\Office16\", @"Microsoft Office\Office16\", @"Microsoft Office\root\Office15\" })
            {
                string candidate = Path.Combine(root, sub, kind.ExeName);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    private static bool ProgIdIsGenuine(OfficeKind kind)
    {
        try
        {
            var clsid = Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\" + kind.Name + @".Application\CLSID", "", null) as string;
            string? exe = clsid == null ? null
                : Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\CLSID\" + clsid + @"\LocalServer32", "", null) as string
                  ?? Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\WOW6432Node\CLSID\" + clsid + @"\LocalServer32", "", null) as string;
            return exe != null && exe.Contains(kind.ExeName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static T Retry<T>(Func<T> call, int timeoutMs = 30000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try { return call(); }
            catch (COMException ex) when (((uint)ex.HResult == 0x80010001 || (uint)ex.HResult == 0x8001010A) && sw.ElapsedMilliseconds < timeoutMs) { Thread.Sleep(250); }
            catch (Exception ex) when ((ex.Message.Contains("0x8001010A") || ex.Message.Contains("0x80010001")) && sw.ElapsedMilliseconds < timeoutMs) { Thread.Sleep(250); }
        }
    }

    private static void Retry(Action call, int timeoutMs = 30000) => Retry(() => { call(); return true; }, timeoutMs);

    private bool AppAlive()
    {
        if (_app == null) return false;
        try { _ = _app.Version; return true; }
        catch { Release(ref _app); return false; }
    }

    private dynamic Collection(dynamic app) => _kind == OfficeKind.Word ? app.Documents : _kind == OfficeKind.PowerPoint ? app.Presentations : app.Workbooks;

    /// <summary>Tài liệu đang mở có đúng đường dẫn này, kể cả file đã được mở từ trước.</summary>
    private object? FindOpen(dynamic app, string path)
    {
        foreach (dynamic doc in Collection(app))
        {
            if (string.Equals((string)doc.FullName, path, StringComparison.OrdinalIgnoreCase)) return doc;
        }
        return null;
    }

    public void Open(string path)
    {
        // Any previous document is closed without saving before another one is opened.
        CloseDoc(false);
        var kind = OfficeKind.ForFile(path)!;
        // A dead app or a different Office kind needs a fresh instance, so the old one is quit and
        // released first.
        if (!AppAlive() || _kind != kind)
        {
            Quit();
            _kind = kind;
            _app = null;
        }

        if (_app != null)
        {
            _docObj = OpenViaCom(path);
        }
        else
        {
            // Khởi động Office bằng file exe rồi lấy tài liệu qua cửa sổ; không được thì dùng ProgID.
            string? exe = FindExe(kind);
            // Counted before starting the exe: if no window of this process existed, this instance
            // launched Office and owns it; otherwise the learner's running Office is only
            // borrowed.
            int before = Native.TopLevelWindowsOfProcess(kind.ProcessName).Count;
            if (exe != null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, $"\"{path}\"") { UseShellExecute = false });
                var ids = WaitForDocument(kind, path, TimeSpan.FromSeconds(90));
                // _ownsApp stays true only when no Office window existed before the launch, so an
                // Office the learner already had open is not treated as ours.
                if (ids is { } got) { (_app, _docObj) = got; _ownsApp = before == 0; }
                else AppInfo.Log($"Không lấy được {kind.Name} qua cửa sổ sau khi mở {Path.GetFileName(path)}.");
            }
            if (_app == null)
            {
                // Refuses to go on when the ProgID's LocalServer32 does not name the expected exe,
                // so another suite registered under the same ProgID is never automated.
                if (!ProgIdIsGenuine(kind))
                    throw new InvalidOperationException($"Không khởi động được Microsoft {kind.Name} (ProgID {kind.Name}.Application đang trỏ tới phần mềm khác, ví dụ WPS). Hãy cài Microsoft Office 2019 hoặc Microsoft 365.");
                var type = Type.GetTypeFromProgID(kind.Name + ".Application")
                    ?? throw new InvalidOperationException("Máy chưa cài Microsoft " + kind.Name + ".");
                _app = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Không khởi động được " + kind.Name + ".");
                _ownsApp = true;
                // The first call waits until the new instance answers COM at all, before the
                // document lookup.
                Retry(() => (int)Collection(_app).Count);
                // The file may already be open in this instance, so it is looked up first; opening
                // it again would fail or open a second copy.
                _docObj = Retry(() => FindOpen(_app, path)) ?? OpenViaCom(path);
                AppInfo.Log($"{kind.Name} qua ProgID");
            }
            Configure();
            AppInfo.Log($"{kind.Name}: {OfficeVersion}, ownsApp={_ownsApp}");
        }
        _openPath = path;
        // Normalising and showing the window are best effort with a short 5 s retry; a failure
        // here must not fail the open.
        try { Retry(Normalize, 5000); } catch { }
        try { Retry(() => { _app.Visible = true; _docObj.Activate(); }, 5000); } catch { }
    }

    private dynamic OpenViaCom(string path)
    {
        if (_kind == OfficeKind.Word) return _app!.Documents.Open(path, false, false);
        // Opens writable and without the untitled flag, and -1 asks for a visible window.
        if (_kind == OfficeKind.PowerPoint) return _app!.Presentations.Open(path, 0, 0, -1);
        // 0 skips updating external links; the workbook opens writable.
        return _app!.Workbooks.Open(path, 0, false);
    }

    private void Configure()
    {
        try { _app!.Visible = true; } catch { }
        // Word and PowerPoint expect a numeric alert level here (wdAlertsNone 0, ppAlertsNone 1),
        // while Excel takes a boolean.
        try { if (_kind == OfficeKind.Word) _app!.DisplayAlerts = 0; else if (_kind == OfficeKind.PowerPoint) _app!.DisplayAlerts = 1; else _app!.DisplayAlerts = false; } catch { }
        if (_kind == OfficeKind.Excel) { try { _app!.UserControl = true; } catch { } }
        try { OfficeVersion = _kind!.Name + " " + (string)_app!.Version + (_kind == OfficeKind.Excel ? " build " + _app.Build.ToString() : ""); }
        catch { OfficeVersion = _kind!.Name; }
    }

    /// <summary>Đưa cửa sổ Office về trạng thái bình thường (không phóng to, không thu nhỏ).</summary>
    private void Normalize()
    {
        // Office constants for the normal window state: -4143 in Excel, 0 in Word and 1 in
        // PowerPoint.
        if (_kind == OfficeKind.Excel) _app!.WindowState = -4143;                       // xlNormal
        else if (_kind == OfficeKind.Word) _docObj!.ActiveWindow.WindowState = 0;
        else if ((int)_docObj!.Windows.Count > 0) _docObj.Windows.Item(1).WindowState = 1;
    }

    /// <summary>
    /// Chờ Office vừa khởi động mở xong file: tìm qua cửa sổ tài liệu, dự phòng qua ROT.
    /// Hết thời gian mà vẫn không thấy thì trả về null.
    /// </summary>
    private System.ValueTuple<object, object>? WaitForDocument(OfficeKind kind, string path, TimeSpan timeout)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            foreach (var win in Native.TopLevelWindowsOfProcess(kind.ProcessName))
            {
                // Only a window with the document child class yields the native Office object;
                // other top-level windows of the process are skipped.
                var view = Native.FindChildByClass(win, kind.ChildClass);
                if (view == IntPtr.Zero) continue;
                dynamic? window = Native.NativeObjectFromWindow(view);
                if (window == null) continue;
                try
                {
                    var app = Retry(() => window.Application, 10000);
                    var doc = Retry(() => FindOpen(app, path), 10000);
                    if (doc != null) return (app, doc);
                }
                catch (Exception ex) { AppInfo.Log($"Window.Application lỗi: {ex.Message}"); }
            }
            try    // Đường dự phòng: lấy Office đang chạy qua ROT.
            {
                dynamic app = Native.GetActiveObject(kind.Name + ".Application");
                string appPath = Retry(() => (string)app.Path, 5000);
                // The ROT entry is accepted only if the app's install path looks like Microsoft
                // Office.
                if (appPath.Contains("Microsoft Office", StringComparison.OrdinalIgnoreCase) || appPath.Contains("Office16", StringComparison.OrdinalIgnoreCase))
                {
                    var doc = Retry(() => FindOpen(app, path), 5000);
                    if (doc != null) return (app, doc);
                }
            }
            catch (COMException) { }
            catch (Exception ex) { AppInfo.Log($"ROT lỗi: {ex.Message}"); }
            // Polls about every 300 ms until the 90 s timeout given by Open.
            Thread.Sleep(300);
        }
        return null;
    }

    /// <summary>
    /// The path is captured before CloseDoc clears it. A failed save throws and leaves the document
    /// open in Office.
    /// </summary>
    public string? SaveAndClose() { var savedPath = _openPath; CloseDoc(true); return savedPath; }
    public void CloseWithoutSaving() => CloseDoc(false);

    private void CloseDoc(bool save)
    {
        if (_docObj == null) return;
        // A save that fails while the document is still open in Office (read-only or locked file,
        // full disk) is thrown with the document kept and held, so the learner's work is neither
        // closed away nor graded as if it had been saved. A document the learner already closed
        // has nothing left to save.
        try { if (save) Retry(() => _docObj.Save()); }
        catch (Exception ex) when (DocStillOpen()) { throw new InvalidOperationException("Không lưu được file bài làm: " + ex.Message, ex); }
        catch (Exception ex) { AppInfo.Log($"Lưu tài liệu lỗi: {ex.Message}"); }
        try
        {
            Retry(() =>
            {
                // Word takes -1 to save changes and 0 to discard. PowerPoint has no save flag on
                // Close, so marking Saved as true discards changes without a prompt.
                if (_kind == OfficeKind.Word) _docObj.Close(save ? -1 : 0);
                else if (_kind == OfficeKind.PowerPoint) { if (!save) _docObj.Saved = -1; _docObj.Close(); }
                else _docObj.Close(save);
            });
        }
        catch (Exception ex) { AppInfo.Log($"Đóng tài liệu lỗi: {ex.Message}"); }
        finally { Release(ref _docObj); _openPath = null; }
    }

    private bool DocStillOpen() { try { _ = _docObj!.FullName; return true; } catch { return false; } }

    /// <summary>Đưa cửa sổ Office vào vùng màn hình được giao: đặt qua COM (đơn vị điểm) rồi qua MoveWindow.</summary>
    public void Fit(Rectangle area, bool activate = false)
    {
        var handle = Hwnd;
        if (handle == IntPtr.Zero) return;
        // 9 restores a minimised window, which must happen before it can be moved.
        if (Native.IsIconic(handle)) Native.ShowWindow(handle, 9);
        try
        {
            // COM positions are in points; at 96 DPI one pixel is 0.75 pt, so a 1280 px width
            // becomes 960 pt.
            double pt = 72.0 / Dpi;
            // A maximised window ignores position changes, so it is made normal first.
            Normalize();
            dynamic win = _kind == OfficeKind.Word ? _docObj!.ActiveWindow
                    : _kind == OfficeKind.PowerPoint ? _docObj!.Windows.Item(1)
                    : _app!;
            win.Left = area.X * pt;
            win.Top = area.Y * pt;
            win.Width = area.Width * pt;
            win.Height = area.Height * pt;
        }
        catch (Exception ex) { AppInfo.Log($"Đặt cửa sổ Office qua COM lỗi: {ex.Message}"); }
        // MoveWindow sets the exact pixel rectangle after COM, correcting rounding from the point
        // conversion.
        Native.MoveWindow(handle, area);
        if (activate) Native.SetForegroundWindow(handle);
    }

    public bool IsFitted(Rectangle area)
    {
        var handle = Hwnd;
        // An unknown window counts as fitted so callers do not keep refitting. Each edge may be
        // off by up to 24 px, which allows for frame borders.
        if (handle == IntPtr.Zero || !Native.GetWindowRect(handle, out var r)) return true;
        return Math.Abs(r.Left - area.Left) <= 24 && Math.Abs(r.Top - area.Top) <= 24
            && Math.Abs(r.Right - area.Right) <= 24 && Math.Abs(r.Bottom - area.Bottom) <= 24;
    }

    /// <summary>Đóng tài liệu, thoát Office nếu không còn tài liệu nào mở, rồi thả đối tượng COM.</summary>
    public void Quit()
    {
        CloseDoc(false);
        if (_app != null)
        {
            // Office is quit only when no documents remain, so the learner's other open files are
            // kept.
            try { if ((int)Collection(_app).Count == 0) _app.Quit(); }
            catch (Exception ex) { AppInfo.Log($"Thoát Office lỗi: {ex.Message}"); }
            Release(ref _app);
        }
        _ownsApp = false;
    }

    /// <summary>Thả hẳn đối tượng COM (FinalReleaseComObject) rồi đặt tham chiếu về null.</summary>
    private static void Release(ref dynamic? obj)
    {
        if (obj == null) return;
        try { Marshal.FinalReleaseComObject(obj); } catch { }
        obj = null;
    }

    /// <summary>
    /// Collecting and waiting for finalizers frees the remaining runtime wrappers so the Office
    /// process can exit.
    /// </summary>
    public void Dispose() { Quit(); GC.Collect(); GC.WaitForPendingFinalizers(); }
}
