/*
 * Serves an exam offline from one folder. The package comes from package.json and project files
 * from paths beside it. Submitted results stay in memory, so Finish scores them locally through
 * AttemptDto.Of.
 */
using DortaNia.Grader;

namespace DortaNia.ExamApp;

/// <summary>Bài thi thử không cần máy chủ: đọc dir/package.json và các file bên cạnh, tự tính điểm.</summary>
public sealed class DemoApi : IExamApi
{
    private readonly string _dir;
    private readonly Dictionary<int, ProjectResult> _results = new();
    private ExamPackage? _package;

    public DemoApi(string dir) => _dir = dir;

    public ExamPackage LoadPackage(string attemptUuid)
        => _package = JsonSerializer.Deserialize<ExamPackage>(File.ReadAllText(Path.Combine(_dir, "package.json")), ExamJson.Options)
           ?? throw new InvalidDataException("package.json rỗng");

    public byte[] GetProjectFile(string attemptUuid, ProjectDto project) => File.ReadAllBytes(Path.Combine(_dir, project.File));

    /// <summary>
    /// Resubmitting a project replaces its earlier result.
    /// </summary>
    public void SubmitProject(string attemptUuid, int projectId, ProjectResult result) => _results[projectId] = result;

    /// <summary>
    /// If Finish comes before any load, the package is read now.
    /// </summary>
    public AttemptDto Finish(string attemptUuid) => AttemptDto.Of(_package ?? LoadPackage(attemptUuid), _results);
}
