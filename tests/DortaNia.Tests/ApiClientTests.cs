using System.Net;
using System.Net.Sockets;
using DortaNia.ExamApp;
using DortaNia.Stubs;
using Xunit;

namespace DortaNia.Tests;

public sealed class ApiClientTests : IDisposable
{
    private readonly ExamServer _server;
    private readonly string _api;

    public ApiClientTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new ExamServer(port, "secret", ExamAppTests.DemoDir);
        _server.Start();
        _api = $"http://127.0.0.1:{port}/api";
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public void LinkAttempt_LoadsSubmitsAndFinishesWithTheServersScore()
    {
        using var session = new ExamSession(new ApiClient(_api, "secret"), "a-" + Guid.NewGuid().ToString("N"));
        session.Load();
        Assert.Equal("MOS Demo · Word, Excel, PowerPoint", session.Package.Exam.Title);
        var excel = session.Projects[0];
        ExamAppTests.SolveExcelProject(session.FileOf(excel));
        Assert.Equal(30, session.Submit(excel).Earned);

        var attempt = session.Finish();
        Assert.Equal((300, false, 30, 100), (attempt.Score, attempt.Passed, attempt.Earned_points, attempt.Max_points));
    }

    [Fact]
    public void WrongToken_GivesTheErrorTheAppShows()
    {
        using var session = new ExamSession(new ApiClient(_api, "wrong"), "a1");
        var error = Assert.Throws<InvalidOperationException>(session.Load);
        Assert.StartsWith("Link làm bài không hợp lệ", error.Message);
    }
}
