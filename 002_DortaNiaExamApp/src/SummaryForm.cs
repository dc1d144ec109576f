/*
 * Shows a full-screen summary of every task in the session's projects, with completed and review
 * marks, and returns the user's choice through DialogResult: Cancel for Escape or Back, Yes for
 * Finish, and OK after a row is picked. The constructor builds the header, list and footer, fills
 * the rows once from the session, and starts a one-second timer that refreshes the countdown. Each
 * row carries its project and task indices, which Pick copies into SelectedProject and
 * SelectedTask before returning OK.
 */
using DortaNia.ExamApp;

namespace DortaNia.ExamApp;

/// <summary>
/// The "Show summary" panel — all projects and tasks with completed / review marks.
/// Clicking a task row returns Ok with the selected indices; the caller seeks there.
/// </summary>
public sealed class SummaryForm : Form
{
    private readonly ExamSession _session;
    private readonly ListView _list;
    private readonly Label _clock;
    /// <summary>
    /// Ticks once a second to redraw the countdown from the session, and is stopped when the form
    /// closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    /// <summary>
    /// Set only by Pick, so it is meaningful only when the result is OK; it indexes
    /// _session.Projects, and SelectedTask indexes that project's Tasks.
    /// </summary>
    public int SelectedProject { get; private set; }
    public int SelectedTask { get; private set; }

    public SummaryForm(ExamSession session)
    {
        _session = session;
        Text = "Exam Summary";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        BackColor = Ui.Navy;
        Font = Ui.Base;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; } };

        Panel header = new() { Dock = DockStyle.Top, Height = 64, BackColor = Ui.Navy };
        _clock = new Label { Text = "⏱ " + Ui.Clock(session.SecondsLeft), ForeColor = Color.White, Font = Ui.Mono, AutoSize = true, Left = 24, Top = 20 };
        Label labelTitle = new() { Text = "Exam Summary", ForeColor = Color.White, Font = new Font("Segoe UI", 20, FontStyle.Bold), AutoSize = true, Left = 220, Top = 12 };
        Label meta = new() { Text = $"{session.Package.Exam.Title} · {session.Projects.Count} project · {session.Projects.Sum(p => p.Tasks.Count)} task", ForeColor = Color.LightGray, AutoSize = true, Top = 24 };
        header.Controls.AddRange([_clock, labelTitle, meta]);
        // The title and meta labels sit in a row after the clock, each Left taken from the
        // previous label's Right, so the row shifts with the clock text's width.
        labelTitle.Left = _clock.Right + 40;
        meta.Left = labelTitle.Right + 24;

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Font = new Font("Segoe UI", 11f),
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            GridLines = false,
            HideSelection = false
        };
        _list.Columns.Add("Task", 110);
        _list.Columns.Add("Nội dung", 900);
        _list.Columns.Add("Hoàn thành", 130, HorizontalAlignment.Center);
        _list.Columns.Add("Xem lại", 110, HorizontalAlignment.Center);
        _list.Columns.Add("Project", 220, HorizontalAlignment.Center);
        // Column 1 takes the space left by the four fixed columns (110+130+110+220) and 4 more
        // pixels, with a floor of 400; a 1600-pixel client gives 1600-574 = 1026.
        _list.Resize += (_, _) => _list.Columns[1].Width = Math.Max(400, _list.ClientSize.Width - 110 - 130 - 110 - 220 - 4);
        Fill();

        // Both activation and a plain click pick a row, so one click is enough to leave the
        // summary.
        _list.ItemActivate += (_, _) => Pick();
        _list.MouseClick += (_, _) => Pick();

        Panel footer = new() { Dock = DockStyle.Bottom, Height = 64, BackColor = Ui.Navy };
        Button back = Ui.Button("‹ Back to exam", Ui.NavGray, Color.White, (_, _) => DialogResult = DialogResult.Cancel, width: 160);
        Button finish = Ui.Button("Finish", Ui.Completed, Color.White, (_, _) => DialogResult = DialogResult.Yes, width: 160);
        Label hint = new() { Text = "Bấm một hàng để quay lại task đó. Finish = nộp toàn bộ bài và kết thúc.", ForeColor = Color.LightGray, AutoSize = true, Left = 24, Top = 24 };
        footer.Controls.AddRange([hint, back, finish]);
        // Right-aligns Finish 24 px from the footer edge, with Back 12 px to its left.
        footer.Resize += (_, _) =>
        {
            finish.Location = new Point(footer.Width - finish.Width - 24, 16);
            back.Location = new Point(finish.Left - back.Width - 12, 16);
        };

        Panel pad = new() { Dock = DockStyle.Fill, Padding = new Padding(24, 0, 24, 0), BackColor = Ui.Navy };
        pad.Controls.Add(_list);
        // The fill panel is added first, so it is docked last and takes only the space left
        // between the header and footer.
        Controls.AddRange([pad, header, footer]);

        _timer.Tick += (_, _) => _clock.Text = "⏱ " + Ui.Clock(_session.SecondsLeft);
        _timer.Start();
        FormClosed += (_, _) => _timer.Stop();
    }

    private void Fill()
    {
        _list.Items.Clear();
        // Counts rows across all projects, so the striping continues over project boundaries: rows
        // 0, 2, 4 stay white and rows 1, 3, 5 turn grey.
        int row = 0;
        for (int p = 0; p < _session.Projects.Count; p++)
        {
            ProjectDto project = _session.Projects[p];
            bool submitted = _session.SubmittedProjectIds.Contains(project.Id);
            for (int t = 0; t < project.Tasks.Count; t++)
            {
                DortaNia.Grader.TaskSpec task = project.Tasks[t];
                TaskMark mark = _session.MarkOf(task);
                ListViewItem item = new(new[]
                {
                    task.Id,
                    task.Text,
                    mark.Completed ? "✓" : "",
                    mark.Review ? "⚑" : "",
                    submitted ? $"Project {project.Order} · đã nộp" : $"Project {project.Order}"
                })
                {
                    // Pick unboxes this tag as an (int, int) tuple, so it must stay that exact
                    // type.
                    Tag = (p, t),
                    UseItemStyleForSubItems = false,
                    BackColor = row++ % 2 == 1 ? Color.FromArgb(243, 244, 246) : Color.White
                };
                // These column styles apply only because UseItemStyleForSubItems is false.
                item.SubItems[2].ForeColor = Ui.Completed;
                item.SubItems[2].Font = Ui.Bold;
                item.SubItems[3].ForeColor = Ui.Danger;
                item.SubItems[3].Font = Ui.Bold;
                // The loop below copies this grey to every column, which also overrides the
                // completed and review colours for a submitted project.
                if (submitted) { item.ForeColor = Color.Gray; }
                // The item's own colours reach only the first column, so each column takes the
                // stripe, and the grey of a submitted project.
                foreach (ListViewItem.ListViewSubItem sub in item.SubItems) { sub.BackColor = item.BackColor; if (submitted) sub.ForeColor = item.ForeColor; }
                _list.Items.Add(item);
            }
        }
    }

    private void Pick()
    {
        // With no selected row the dialog stays open.
        if (_list.SelectedItems.Count == 0) { return; }
        (int p, int t) = ((int, int))_list.SelectedItems[0].Tag!;
        SelectedProject = p;
        SelectedTask = t;
        // Setting DialogResult closes the dialog, and the caller moves to the chosen task.
        DialogResult = DialogResult.OK;
    }
}
