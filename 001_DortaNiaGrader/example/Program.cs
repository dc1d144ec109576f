// Ví dụ dùng thư viện chấm: chấm một file Office theo các task trong một file JSON.
// Cách chạy: mono DortaNia.Grader.Example.exe <file Office> <tasks.json>
using System.Text.Json;
using DortaNia.Grader;

if (args.Length != 2)
{
    Console.Error.WriteLine("Cách dùng: DortaNia.Grader.Example <file .xlsx/.docx/.pptx> <tasks.json>");
    return 2;
}

try
{
    // The JSON holds a "tasks" array in the exam package format; names are read case-insensitively.
    using var json = JsonDocument.Parse(File.ReadAllText(args[1]));
    var tasks = json.RootElement.GetProperty("tasks").Deserialize<List<TaskSpec>>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    var result = GraderCore.GradeFile(args[0], tasks);
    foreach (var task in result.Tasks)
    {
        Console.WriteLine($"Task {task.Task}: {(task.Passed ? "ĐẠT" : "CHƯA ĐẠT")} ({(task.Passed ? task.Points : 0)}/{task.Points})");
        foreach (var rule in task.Rules)
            Console.WriteLine($"  {(rule.Passed ? "✓" : "✗")} {rule.Type}: mong đợi={rule.Expected ?? "-"}, thực tế={rule.Actual ?? "-"}{(rule.Note is { } note ? ", ghi chú=" + note : "")}");
    }
    Console.WriteLine($"Điểm: {result.Earned}/{result.Max}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("Lỗi: " + ex.Message);
    return 1;
}
