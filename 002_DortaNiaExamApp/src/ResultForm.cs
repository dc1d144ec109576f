/*
 * Builds a fixed-size, always-on-top dialog for a finished attempt. A coloured header shows the
 * total score out of 1000 and a pass label, and a table below has one row per session project plus
 * a totals row. Header values come from the attempt, and per-project rows come from the session's
 * ProjectScores.
 */
namespace DortaNia.ExamApp;

public sealed class ResultForm : Form
{
    public ResultForm(AttemptDto attempt, ExamSession session)
    {
        Text = "Kết quả bài thi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(660, 440);
        MinimizeBox = false;
        MaximizeBox = false;
        TopMost = true;
        Font = Ui.Base;
        BackColor = Color.White;

        // The pass state is used as the attempt reports it, and null counts as not passed. It is
        // not recomputed from the score, so the 700-point note below is only text.
        var passed = attempt.Passed ?? false;
        var head = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = passed ? Ui.BarGreen : Ui.Navy };
        head.Controls.Add(new Label { Text = session.Package.Exam.Title, ForeColor = Color.White, Font = Ui.Bold, AutoSize = true, Left = 24, Top = 16 });
        // A missing score is shown as 0.
        head.Controls.Add(new Label
        {
            Text = $"{attempt.Score ?? 0}",
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 44, FontStyle.Bold),
            AutoSize = true,
            Left = 20,
            Top = 44,
        });
        head.Controls.Add(new Label { Text = "/ 1000", ForeColor = Color.LightGray, Font = new Font("Segoe UI", 16), AutoSize = true, Left = 150, Top = 84 });
        head.Controls.Add(new Label
        {
            Text = passed ? "ĐẠT" : "CHƯA ĐẠT",
            ForeColor = passed ? Color.White : Color.Gold,
            Font = new Font("Segoe UI", 22, FontStyle.Bold),
            AutoSize = true,
            Left = 380,
            Top = 70,
        });
        head.Controls.Add(new Label { Text = "Chuẩn MOS: đạt từ 700 điểm", ForeColor = Color.LightGray, AutoSize = true, Left = 380, Top = 116 });

        var list = new ListView
        {
            Left = 24,
            Top = 170,
            Width = 612,
            Height = 180,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.FixedSingle,
        };
        list.Columns.Add("Project", 260);
        list.Columns.Add("Điểm", 100, HorizontalAlignment.Right);
        list.Columns.Add("Tỷ lệ", 100, HorizontalAlignment.Right);
        foreach (var project in session.Projects)
        {
            // A project with no entry in ProjectScores shows dashes in both numeric columns.
            session.ProjectScores.TryGetValue(project.Id, out var r);
            // Integer division truncates, so 7 of 9 points gives 700 / 9 = 77%. A zero maximum
            // shows a dash instead of dividing by zero.
            var ratio = r is null || r.Max == 0 ? "–" : $"{r.Earned * 100 / r.Max}%";
            list.Items.Add(new ListViewItem(new[]
            {
                $"Project {project.Order} · {project.Title}",
                r is null ? "–" : $"{r.Earned}/{r.Max}",
                ratio,
            }));
        }
        // The total comes from the attempt's own point fields, not from a sum of the rows above.
        // Null fields show as 0.
        list.Items.Add(new ListViewItem(new[] { "Tổng", $"{attempt.Earned_points ?? 0}/{attempt.Max_points ?? 0}", "" }) { Font = Ui.Bold });

        var info = new Label { Text = "Chi tiết từng task xem tại dortania.vn → Kết quả.", Left = 24, Top = 400, AutoSize = true, ForeColor = Color.DimGray };
        var close = Ui.Button("Đóng", Ui.BarGreen, Color.White, (_, _) => Close(), 120);
        close.Location = new Point(516, 392);
        Controls.AddRange(new Control[] { head, list, info, close });
        // Pressing Enter closes the dialog through the close button.
        AcceptButton = close;
    }
}
