/*
 * Talks to the exam website over HTTP for one attempt. Every URL is built from the trimmed base
 * and the escaped attempt id. Every request goes through Call with the bearer token, and JSON
 * bodies use ExamJson.Options.
 */
using System.Net;
using System.Text;
using DortaNia.Grader;

namespace DortaNia.ExamApp;

/// <summary>Gọi API của website thi qua HTTP, token gửi dạng Bearer, JSON snake_case.</summary>
public sealed class ApiClient : IExamApi
{
    private readonly string _base;
    private readonly string _token;

    public ApiClient(string apiBase, string token)
    {
        // Trimming a trailing slash lets both "…/api/" and "…/api" yield "…/api/attempts/{id}".
        _base = apiBase.TrimEnd('/');
        _token = token;
    }

    public ExamPackage LoadPackage(string attemptUuid)
        => JsonSerializer.Deserialize<ExamPackage>(Call(c => c.DownloadString(Url(attemptUuid))), ExamJson.Options)!;

    public byte[] GetProjectFile(string attemptUuid, ProjectDto project)
        => Call(c => c.DownloadData(Url(attemptUuid, $"projects/{project.Id}/file")));

    /// <summary>
    /// UploadString sends the serialized result as a POST; the reply body is discarded.
    /// </summary>
    public void SubmitProject(string attemptUuid, int projectId, ProjectResult result)
        => Call(c => c.UploadString(Url(attemptUuid, $"projects/{projectId}"), JsonSerializer.Serialize(result, ExamJson.Options)));

    /// <summary>
    /// An empty JSON object is posted, and the reply is read as the attempt's final score.
    /// </summary>
    public AttemptDto Finish(string attemptUuid)
        => JsonSerializer.Deserialize<AttemptDto>(Call(c => c.UploadString(Url(attemptUuid, "finish"), "{}")), ExamJson.Options)!;

    private string Url(string attemptUuid, string? rest = null)
        => $"{_base}/attempts/{Uri.EscapeDataString(attemptUuid)}" + (rest == null ? "" : "/" + rest);

    /// <summary>
    /// A fresh WebClient per call carries the token and the JSON content type. A 401 or 403 becomes
    /// a message telling the learner to start again from the web; any other WebException becomes a
    /// connection message. Both are InvalidOperationException, with the original error kept as the
    /// inner exception.
    /// </summary>
    private T Call<T>(Func<WebClient, T> send)
    {
        using var client = new WebClient { Encoding = Encoding.UTF8 };
        client.Headers[HttpRequestHeader.Authorization] = "Bearer " + _token;
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        try { return send(client); }
        catch (WebException e) when (e.Response is HttpWebResponse { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
        {
            throw new InvalidOperationException("Link làm bài không hợp lệ hoặc đã hết hạn. Hãy bấm \"Bắt đầu thi\" trên web lần nữa.", e);
        }
        catch (WebException e)
        {
            throw new InvalidOperationException("Không kết nối được máy chủ thi: " + e.Message, e);
        }
    }
}
