// Starts the stand-in exam API: ExamServer.exe --port 5080 --token secret --exam <exam folder>
namespace DortaNia.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        if (!int.TryParse(Arg("--port"), out var port) || Arg("--token") is not { } token || Arg("--exam") is not { } exam)
        {
            Console.Error.WriteLine("Cách dùng: ExamServer.exe --port 5080 --token secret --exam 002_DortaNiaExamApp/Demo");
            return 2;
        }
        using var server = new ExamServer(port, token, exam);
        server.Start();
        Console.WriteLine($"API thi: http://127.0.0.1:{port}/api (Ctrl+C để dừng)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
