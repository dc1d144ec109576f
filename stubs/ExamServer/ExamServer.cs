// Stand-in: replaces the exam website's API, a server that can't be had here. It answers only the
// requests the app's ApiClient makes, for one exam folder in the package format (package.json and
// the project files beside it), for any attempt id and only with the token it was started with.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DortaNia.ExamApp;
using DortaNia.Grader;

namespace DortaNia.Stubs;

public sealed class ExamServer : IDisposable
{
    private static readonly Regex Route = new(@"/attempts/([^/]+)(?:/projects/(\d+)(/file)?|/(finish))?/?$");
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly string _examDir;
    private readonly string _packageJson;
    private readonly ExamPackage _package;
    // Graded results sent for each attempt, by project id.
    private readonly Dictionary<string, Dictionary<int, ProjectResult>> _results = new();

    public ExamServer(int port, string token, string examDir)
    {
        _token = token;
        _examDir = examDir;
        _packageJson = File.ReadAllText(Path.Combine(examDir, "package.json"));
        _package = JsonSerializer.Deserialize<ExamPackage>(_packageJson, ExamJson.Options)!;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        new Thread(() =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }) { IsBackground = true }.Start();
    }

    private void Handle(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        try
        {
            var m = Route.Match(request.Url!.AbsolutePath);
            if (request.Headers["Authorization"] != "Bearer " + _token) Send(response, 401, "{\"error\":\"unauthorized\"}");
            else if (!m.Success) Send(response, 404, "{\"error\":\"not found\"}");
            else if (request.HttpMethod == "GET" && !m.Groups[2].Success && !m.Groups[4].Success) Send(response, 200, _packageJson);
            else if (request.HttpMethod == "GET" && m.Groups[3].Success) SendFile(response, int.Parse(m.Groups[2].Value));
            else if (request.HttpMethod == "POST" && m.Groups[4].Success) Send(response, 200, JsonSerializer.Serialize(Finish(m.Groups[1].Value), ExamJson.Options));
            else if (request.HttpMethod == "POST" && m.Groups[2].Success) Send(response, 200, Keep(m.Groups[1].Value, int.Parse(m.Groups[2].Value), request));
            else Send(response, 405, "{\"error\":\"method not allowed\"}");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            Send(response, 500, JsonSerializer.Serialize(new { error = e.Message }));
        }
    }

    private void SendFile(HttpListenerResponse response, int projectId)
    {
        var project = _package.Projects.FirstOrDefault(p => p.Id == projectId);
        if (project == null) { Send(response, 404, "{\"error\":\"no project\"}"); return; }
        var bytes = File.ReadAllBytes(Path.Combine(_examDir, project.File));
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    private string Keep(string attempt, int projectId, HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var result = JsonSerializer.Deserialize<ProjectResult>(reader.ReadToEnd(), ExamJson.Options)!;
        lock (_results)
        {
            if (!_results.TryGetValue(attempt, out var projects)) _results[attempt] = projects = new();
            projects[projectId] = result;
        }
        Console.WriteLine($"{attempt}: project {projectId} đã nộp");
        return "{\"ok\":true}";
    }

    /// <summary>The attempt's score from the kept results and the package's own task points.</summary>
    private AttemptDto Finish(string attempt)
    {
        lock (_results)
        {
            var attemptDto = AttemptDto.Of(_package, _results.TryGetValue(attempt, out var projects) ? projects : new());
            Console.WriteLine($"{attempt}: kết thúc, {attemptDto.Score}/1000");
            return attemptDto;
        }
    }

    private static void Send(HttpListenerResponse response, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
