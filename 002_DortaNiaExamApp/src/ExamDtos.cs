using System.Text.Json.Serialization;
using DortaNia.Grader;

namespace DortaNia.ExamApp;

/// <summary>JSON của gói đề và API: tên snake_case, đọc không phân biệt hoa thường.</summary>
public static class ExamJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>Gói đề của một lượt thi: thông tin bài thi và các project.</summary>
public sealed class ExamPackage
{
    public ExamInfo Exam { get; set; } = new();
    public List<ProjectDto> Projects { get; set; } = [];
}

public sealed class ExamInfo
{
    public string Title { get; set; } = "";
    /// <summary>Thời gian làm bài (phút).</summary>
    public int DurationMinutes { get; set; }
}

public sealed class ProjectDto
{
    public int Id { get; set; }
    public int Order { get; set; }
    public string Title { get; set; } = "";
    /// <summary>Tên file gốc của project (vd project1.xlsx).</summary>
    public string File { get; set; } = "";
    public List<TaskSpec> Tasks { get; set; } = [];
}

/// <summary>Kết quả lượt thi do máy chủ trả về khi kết thúc.</summary>
public sealed class AttemptDto
{
    public int? Score { get; set; }
    public bool? Passed { get; set; }
    public int? Earned_points { get; set; }
    public int? Max_points { get; set; }

    /// <summary>
    /// Earned points are the package points of the passed tasks, max the points of all tasks;
    /// score is earned × 1000 / max and passes at 700.
    /// </summary>
    public static AttemptDto Of(ExamPackage package, IReadOnlyDictionary<int, ProjectResult> results)
    {
        int max = package.Projects.Sum(p => p.Tasks.Sum(t => t.Points));
        int earned = package.Projects.Sum(p => results.TryGetValue(p.Id, out var r)
            ? p.Tasks.Where(t => r.Tasks.Any(x => x.Task == t.Id && x.Passed)).Sum(t => t.Points) : 0);
        int score = max == 0 ? 0 : earned * 1000 / max;
        return new AttemptDto { Score = score, Passed = score >= 700, Earned_points = earned, Max_points = max };
    }
}

/// <summary>Đánh dấu của người học trên một task.</summary>
public sealed class TaskMark
{
    public bool Completed { get; set; }
    public bool Review { get; set; }
}
