using DortaNia.Grader;

namespace DortaNia.ExamApp;

/// <summary>
/// Một lượt thi: gói đề, đồng hồ, đánh dấu task, file bài làm của từng project và kết quả đã nộp.
/// </summary>
public sealed class ExamSession : IDisposable
{
    private readonly IExamApi _api;
    private readonly Dictionary<TaskSpec, TaskMark> _marks = new();
    private DateTime _deadline;

    public ExamSession(IExamApi api, string attemptUuid)
    {
        _api = api;
        AttemptUuid = attemptUuid;
        Folder = Path.Combine(AppInfo.Folder, "attempts", attemptUuid);
    }

    public string AttemptUuid { get; }
    /// <summary>Thư mục của lượt thi, giữ file bài làm của từng project.</summary>
    public string Folder { get; }
    /// <summary>Project (theo Order) mở đầu tiên, từ --project=N.</summary>
    public int? StartProjectOrder { get; set; }
    public ExamPackage Package { get; private set; } = new();
    public List<ProjectDto> Projects { get; private set; } = [];
    public Dictionary<int, ProjectResult> ProjectScores { get; } = new();
    public HashSet<int> SubmittedProjectIds { get; } = [];

    public int SecondsLeft => Math.Max(0, (int)Math.Ceiling((_deadline - DateTime.UtcNow).TotalSeconds));

    /// <summary>Tải gói đề; đồng hồ bắt đầu đếm ngược từ đây.</summary>
    public void Load()
    {
        Package = _api.LoadPackage(AttemptUuid);
        Projects = Package.Projects.OrderBy(p => p.Order).ToList();
        _deadline = DateTime.UtcNow.AddMinutes(Package.Exam.DurationMinutes);
    }

    public TaskMark MarkOf(TaskSpec task) => _marks.TryGetValue(task, out var mark) ? mark : _marks[task] = new TaskMark();

    /// <summary>
    /// The project's file in the attempt folder, fetched once; a file already there holds the
    /// learner's work, so it is kept.
    /// </summary>
    public string FileOf(ProjectDto project)
    {
        var path = Path.Combine(Folder, Path.GetFileName(project.File));
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(path, _api.GetProjectFile(AttemptUuid, project));
        }
        return path;
    }

    /// <summary>Chấm file bài làm của project, gửi kết quả rồi ghi nhận đã nộp.</summary>
    public ProjectResult Submit(ProjectDto project)
    {
        var result = GraderCore.GradeFile(FileOf(project), project.Tasks);
        _api.SubmitProject(AttemptUuid, project.Id, result);
        ProjectScores[project.Id] = result;
        SubmittedProjectIds.Add(project.Id);
        AppInfo.Log($"Nộp project {project.Order}: {result.Earned}/{result.Max}");
        return result;
    }

    /// <summary>Nộp các project chưa nộp rồi kết thúc lượt thi.</summary>
    public AttemptDto Finish()
    {
        foreach (var project in Projects.Where(p => !SubmittedProjectIds.Contains(p.Id)).ToList()) Submit(project);
        return _api.Finish(AttemptUuid);
    }

    public void Dispose() => (_api as IDisposable)?.Dispose();
}
