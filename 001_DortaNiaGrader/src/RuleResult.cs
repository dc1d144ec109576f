namespace DortaNia.Grader;

/// <summary>Kết quả một rule: đạt hay không, giá trị mong đợi, giá trị thực tế và ghi chú.</summary>
public sealed class RuleResult
{
    public string Type { get; set; } = "";
    public bool Passed { get; set; }
    public string? Expected { get; set; }
    public string? Actual { get; set; }
    public string? Note { get; set; }

    public static RuleResult Ok(string type, string? actual = null)
        => new() { Type = type, Passed = true, Actual = actual };

    public static RuleResult Fail(string type, string? expected = null, string? actual = null, string? note = null)
        => new() { Type = type, Expected = expected, Actual = actual, Note = note };
}
