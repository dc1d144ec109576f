using DortaNia.Grader;

namespace DortaNia.ExamApp;

/// <summary>Những gì lượt thi cần từ máy chủ thi.</summary>
public interface IExamApi
{
    ExamPackage LoadPackage(string attemptUuid);
    byte[] GetProjectFile(string attemptUuid, ProjectDto project);
    void SubmitProject(string attemptUuid, int projectId, ProjectResult result);
    AttemptDto Finish(string attemptUuid);
}
