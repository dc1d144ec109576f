namespace DortaNia.ExamApp;

public sealed class StartForm : Form
{
    /// <summary>
    /// Both stay null unless one path succeeds, and Program then treats the dialog as cancelled.
    /// </summary>
    public IExamApi? Api { get; private set; }
    public string? AttemptUuid { get; private set; }

    public StartForm(AppConfig config)
    {
        Text = "DortaNia Exam";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 330);
        MinimizeBox = false;
        MaximizeBox = false;
        Font = Ui.Base;
        BackColor = Color.White;

        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Ui.BarGreen };
        head.Controls.Add(new Label { Text = "DortaNia Exam · MOS Practice", ForeColor = Color.White, Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Left = 20, Top = 16 });
        head.Controls.Add(new Label { Text = "v" + AppInfo.Version, ForeColor = Color.White, AutoSize = true, Left = 480, Top = 24 });

        var info = new Label
        {
            Text = "Bình thường ứng dụng tự mở khi bạn bấm \"Bắt đầu thi\" trên dortania.vn.\nNếu trình duyệt không mở được, dán link dortania://… vào ô dưới.",
            Left = 20, Top = 80, Width = 520, Height = 44, ForeColor = Color.DimGray,
        };
        var link = new TextBox { Left = 20, Top = 130, Width = 520 };
        var apiLabel = new Label { Text = "Máy chủ API", Left = 20, Top = 170, AutoSize = true };
        // Starts with the saved server. An edited value is saved only when a valid link is
        // submitted.
        var api = new TextBox { Left = 120, Top = 167, Width = 420, Text = config.ApiBase };
        var go = Ui.Button("Bắt đầu thi ➤", Ui.BarGreen, Color.White, null, 160);
        go.Location = new Point(380, 215);
        go.Click += (_, _) =>
        {
            var launch = Protocol.Parse(link.Text);
            if (launch is null)
            {
                MessageBox.Show(this, "Link không đúng dạng dortania://exam/{id}?token=…", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The server is saved first, so ApiOr checks the link's api= against the value just
            // entered.
            config.ApiBase = api.Text.Trim();
            config.Save();
            Api = new ApiClient(launch.ApiOr(config.ApiBase), launch.Token);
            AttemptUuid = launch.AttemptUuid;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        };
        var demo = Ui.Button("Chạy thử (demo, không cần tài khoản)", Color.White, Ui.BarGreen, null, 300, Ui.BarGreen);
        demo.Location = new Point(20, 215);
        demo.Click += (_, _) =>
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Demo");
            // Demo mode needs package.json in a Demo folder next to the executable.
            if (!File.Exists(Path.Combine(dir, "package.json")))
            {
                Ui.Error(this, "Không tìm thấy thư mục Demo cạnh ứng dụng.", Text);
                return;
            }
            Api = new DemoApi(dir);
            AttemptUuid = "demo-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            DialogResult = DialogResult.OK;
        };

        var note = new Label
        {
            Text = "Cần Microsoft Office 2019 hoặc Microsoft 365 (Word, Excel, PowerPoint) trên máy. Thanh thi ghim ở cạnh màn hình, Office mở ở phần còn lại.",
            Left = 20, Top = 270, Width = 520, Height = 40, ForeColor = Color.Gray
        };

        Controls.AddRange(new Control[] { head, info, link, apiLabel, api, go, demo, note });
        AcceptButton = go;

        // Link tới từ tiến trình khác khi form đang mở: đưa form ra trước và bắt đầu lượt thi.
        Shown += (_, _) => SingleInstance.Listen(msg =>
        {
            // This handler is registered on Shown, so links queued before the form appeared are
            // replayed here.
            SingleInstance.BringToFront(this);
            // A message that doesn't parse, such as "activate", only brings the form forward. This
            // path uses the saved server, not unsaved text in the server box.
            if (Protocol.Parse(msg) is { } launch)
            {
                Api = new ApiClient(launch.ApiOr(config.ApiBase), launch.Token);
                AttemptUuid = launch.AttemptUuid;
                DialogResult = DialogResult.OK;
            }
        });
        // Clearing the handler makes later messages queue until the next Listen call, instead of
        // reaching this closed form.
        FormClosed += (_, _) => SingleInstance.Listen(null);
    }
}
