/*
 * Runs the exam as a borderless, always-on-top bar across the bottom of the primary screen, with
 * Office fitted into the space above it. Load starts the session and the one-second timer, and
 * Shown opens the first project's file. _p and _t select the current project and task, which
 * ShowTask, Step and Go read and move. Every switch, submit and finish first saves and closes
 * Office, so the file on disk holds the learner's latest work before it is reopened or graded.
 */
namespace DortaNia.ExamApp;

/// <summary>
/// Thanh thi ghim ở cạnh dưới màn hình: đồng hồ, project và task hiện tại, các nút điều khiển.
/// Office mở file của project hiện tại ở phần màn hình phía trên thanh.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// OfficeArea subtracts the same height from the screen, so Office fills exactly the space
    /// above the bar.
    /// </summary>
    private const int BarHeight = 112;
    private readonly ExamSession _session;
    private readonly OfficeHost _office = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly Label _clock, _title, _project, _task;
    private readonly Button _prev, _next, _completed, _review, _submit;
    /// <summary>
    /// 0-based indexes: _p into the Order-sorted session projects, _t into that project's tasks.
    /// </summary>
    private int _p, _t;
    /// <summary>
    /// Set when finishing starts or the load fails; it keeps Shown from opening Office and stops
    /// Finish from running twice.
    /// </summary>
    private bool _finished;

    public MainForm(ExamSession session, AppConfig config)
    {
        _session = session;
        Text = "DortaNia Exam";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        BackColor = Ui.Navy;
        Font = Ui.Base;
        var screen = Screen.PrimaryScreen!.WorkingArea;
        // For example, a 1920x1040 working area at the origin puts the bar at y=928, 1920 wide and
        // 112 high.
        Bounds = new Rectangle(screen.Left, screen.Bottom - BarHeight, screen.Width, BarHeight);

        _clock = new Label { ForeColor = Color.White, Font = Ui.Mono, Dock = DockStyle.Left, Width = 150, TextAlign = ContentAlignment.MiddleCenter };
        _title = new Label { ForeColor = Color.LightGray, AutoSize = true, Left = 8, Top = 8 };
        _project = new Label { ForeColor = Color.White, Font = Ui.Bold, AutoSize = true, Left = 8, Top = 30 };
        _task = new Label { ForeColor = Color.White, Left = 8, Top = 54, Height = 50, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, AutoEllipsis = true };
        var middle = new Panel { Dock = DockStyle.Fill };
        middle.Controls.AddRange([_title, _project, _task]);
        middle.Resize += (_, _) => _task.Width = middle.Width - 16;

        _prev = Ui.Button("‹ Task trước", Ui.NavGray, Color.White, (_, _) => Step(-1), 130);
        _next = Ui.Button("Task sau ›", Ui.NavGray, Color.White, (_, _) => Step(1), 130);
        _completed = Ui.Button("✓ Hoàn thành", Ui.NavGray, Color.White, (_, _) => { var m = CurrentMark; m.Completed = !m.Completed; ShowTask(); }, 130);
        _review = Ui.Button("⚑ Xem lại", Ui.NavGray, Color.White, (_, _) => { var m = CurrentMark; m.Review = !m.Review; ShowTask(); }, 130);
        var summary = Ui.Button("Tổng quan", Ui.NavGray, Color.White, (_, _) => ShowSummary(), 130);
        _submit = Ui.Button("Nộp project", Ui.BarGreen, Color.White, (_, _) => SubmitProject(), 130);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 4 * 136 + 12, Padding = new Padding(4, 14, 4, 0) };
        buttons.Controls.AddRange([_prev, _next, _completed, _review, summary, _submit]);

        // The Fill panel is added first so it is docked last and takes only the space left between
        // the clock and the buttons.
        Controls.AddRange([middle, buttons, _clock]);

        _timer.Tick += (_, _) => Tick();
        Load += (_, _) => StartExam();
        Shown += (_, _) =>
        {
            if (_finished) return;
            // Once the bar is shown, a second launch of the app brings this bar to the front.
            SingleInstance.Listen(_ => SingleInstance.BringToFront(this));
            OpenProject();
        };
        // The null callback stops listening for other launches.
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            SingleInstance.Listen(null);
            _office.Dispose();
        };
    }

    private ProjectDto Project => _session.Projects[_p];
    private TaskMark CurrentMark => _session.MarkOf(Project.Tasks[_t]);

    /// <summary>Phần màn hình phía trên thanh thi, dành cho Office.</summary>
    private Rectangle OfficeArea
    {
        get { var screen = Screen.PrimaryScreen!.WorkingArea; return new Rectangle(screen.Left, screen.Top, screen.Width, screen.Height - BarHeight); }
    }

    private void StartExam()
    {
        // A load failure sets _finished so Shown opens nothing. Close is deferred with BeginInvoke
        // because this runs inside the Load event.
        try { _session.Load(); }
        catch (Exception e)
        {
            AppInfo.Log("Không tải được bài thi: " + e);
            _finished = true;
            Ui.Error(this, "Không tải được bài thi: " + e.Message, Text);
            BeginInvoke(new Action(Close));
            return;
        }
        // FindIndex gives -1 when no --project was given or no project has that Order, so Max
        // falls back to the first project.
        _p = Math.Max(0, _session.Projects.FindIndex(p => p.Order == _session.StartProjectOrder));
        ShowTask();
        Tick();
        _timer.Start();
    }

    private void Tick()
    {
        _clock.Text = "⏱ " + Ui.Clock(_session.SecondsLeft);
        // SecondsLeft never goes below 0, so reaching 0 ends the exam without asking.
        if (_session.SecondsLeft == 0) { Finish(byTimer: true); return; }
        // The Office window is refitted on any tick where it has moved or resized.
        if (_office.IsOpen && !_office.IsFitted(OfficeArea)) _office.Fit(OfficeArea);
    }

    private void ShowTask()
    {
        var project = Project;
        var task = project.Tasks[_t];
        bool submitted = _session.SubmittedProjectIds.Contains(project.Id);
        _title.Text = _session.Package.Exam.Title;
        _project.Text = $"Project {_p + 1}/{_session.Projects.Count}: {project.Title}" + (submitted ? " · đã nộp" : "");
        _task.Text = $"Task {task.Id} ({_t + 1}/{project.Tasks.Count}): {task.Text}";
        var mark = _session.MarkOf(task);
        _completed.BackColor = mark.Completed ? Ui.Completed : Ui.NavGray;
        _review.BackColor = mark.Review ? Ui.Danger : Ui.NavGray;
        // Prev is disabled only on the first task of the first project, and Next only on the last
        // task of the last project.
        _prev.Enabled = _p > 0 || _t > 0;
        _next.Enabled = _p < _session.Projects.Count - 1 || _t < project.Tasks.Count - 1;
        _submit.Enabled = !submitted;
    }

    /// <summary>Task trước/sau; qua đầu hay cuối project thì sang project kề bên.</summary>
    private void Step(int delta)
    {
        // For example, +1 on the last task of project 0 goes to task 0 of project 1, and -1 on the
        // first task of project 1 goes to the last task of project 0. At either end nothing
        // happens.
        int t = _t + delta;
        if (t >= 0 && t < Project.Tasks.Count) Go(_p, t);
        else if (delta > 0 && _p + 1 < _session.Projects.Count) Go(_p + 1, 0);
        else if (delta < 0 && _p > 0) Go(_p - 1, _session.Projects[_p - 1].Tasks.Count - 1);
    }

    private void Go(int project, int task)
    {
        // Only a change of project reopens Office; moving within one project just refreshes the
        // labels.
        bool otherProject = project != _p;
        _p = project;
        _t = task;
        ShowTask();
        if (otherProject) OpenProject();
    }

    /// <summary>
    /// Opens the current project's file in Office beside the bar. The file left behind is saved
    /// first; a submitted project is not opened again.
    /// </summary>
    private void OpenProject()
    {
        // The project being left is saved even when the new one is already submitted and opens
        // nothing.
        _office.SaveAndClose();
        var project = Project;
        if (_session.SubmittedProjectIds.Contains(project.Id)) return;
        // Declared outside the try so the error message can show where the work file is.
        string? path = null;
        try
        {
            path = _session.FileOf(project);
            _office.Open(path);
            _office.Fit(OfficeArea, activate: true);
        }
        catch (Exception e)
        {
            AppInfo.Log($"Mở project {project.Order} lỗi: {e}");
            Ui.Error(this, $"Không mở được project {project.Order} trong Microsoft Office: {e.Message}" + (path == null ? "" : $"\nFile bài làm: {path}"), Text);
        }
    }

    private void SubmitProject()
    {
        var project = Project;
        if (MessageBox.Show(this, $"Nộp project {project.Order} ({project.Title})? Sau khi nộp không sửa được nữa.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            // Saving and closing Office first makes the grader read the learner's latest saved
            // file.
            _office.SaveAndClose();
            _session.Submit(project);
        }
        catch (Exception e)
        {
            AppInfo.Log("Nộp project lỗi: " + e);
            Ui.Error(this, "Nộp project lỗi: " + e.Message, Text);
            // After a failed submit the project is reopened so the learner can keep working.
            OpenProject();
            return;
        }
        // Go on with the next project not yet submitted, if any.
        int next = Enumerable.Range(1, _session.Projects.Count).Select(i => (_p + i) % _session.Projects.Count)
            .FirstOrDefault(i => !_session.SubmittedProjectIds.Contains(_session.Projects[i].Id), -1);
        // The search starts after the current project and wraps around: with 3 projects and _p=1
        // it tries 2, then 0, then 1. A result of -1 means all are submitted, so only the labels
        // refresh.
        if (next >= 0) Go(next, 0); else ShowTask();
    }

    private void ShowSummary()
    {
        using var summary = new SummaryForm(_session);
        var answer = summary.ShowDialog(this);
        // OK from the summary jumps to the chosen project and task; Yes finishes the exam.
        if (answer == DialogResult.OK) Go(summary.SelectedProject, summary.SelectedTask);
        else if (answer == DialogResult.Yes) Finish(byTimer: false);
    }

    /// <summary>Nộp toàn bộ bài và hiện kết quả; hết giờ thì tự kết thúc, không hỏi lại.</summary>
    private void Finish(bool byTimer)
    {
        if (_finished) return;
        // Only a learner-chosen finish asks first.
        if (!byTimer && MessageBox.Show(this, "Kết thúc bài thi? Các project chưa nộp sẽ được nộp như hiện tại.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _finished = true;
        // Stopping the timer keeps a tick from re-entering Finish while dialogs or server calls
        // run.
        _timer.Stop();
        AttemptDto attempt;
        try
        {
            _office.SaveAndClose();
            // The session submits every unsubmitted project as it stands, then asks for the final
            // result.
            attempt = _session.Finish();
        }
        catch (Exception e)
        {
            AppInfo.Log("Kết thúc bài thi lỗi: " + e);
            // The learner can finish again from the summary.
            _finished = false;
            Ui.Error(this, "Không kết thúc được bài thi: " + e.Message, Text);
            return;
        }
        AppInfo.Log($"Kết quả {_session.AttemptUuid}: {attempt.Score}/1000");
        // The bar hides while the result is shown modally; Close then runs the FormClosed cleanup.
        Hide();
        using (var result = new ResultForm(attempt, _session)) result.ShowDialog();
        Close();
    }
}
