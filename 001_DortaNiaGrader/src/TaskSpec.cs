namespace DortaNia.Grader;

/// <summary>Một task của project: đề bài, điểm và các rule chấm.</summary>
public sealed class TaskSpec
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public int Points { get; set; }
    /// <summary>"all": mọi rule phải đạt; "any": một rule đạt là đủ.</summary>
    public string Mode { get; set; } = "all";
    public List<Rule> Rules { get; set; } = [];
}

public sealed class TaskResult
{
    public string Task { get; set; } = "";
    public int Points { get; set; }
    public bool Passed { get; set; }
    public List<RuleResult> Rules { get; set; } = [];
}

public sealed class ProjectResult
{
    public List<TaskResult> Tasks { get; set; } = [];
    /// <summary>Điểm các task đạt.</summary>
    public int Earned => Tasks.Where(t => t.Passed).Sum(t => t.Points);
    public int Max => Tasks.Sum(t => t.Points);
}
