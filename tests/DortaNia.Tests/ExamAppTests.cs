using DocumentFormat.OpenXml.Packaging;
using DortaNia.ExamApp;
using Xunit;

namespace DortaNia.Tests;

public class ExamAppTests
{
    public static string DemoDir => Path.Combine(AppContext.BaseDirectory, "Demo");

    /// <summary>Does task 1.1 and 1.2 of the demo workbook: "Tổng" in A6 and SUM(B2:B5) in B6.</summary>
    public static void SolveExcelProject(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, true);
        var data = doc.WorkbookPart!.WorksheetParts.First().Worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>()!;
        data.Append(new DocumentFormat.OpenXml.Spreadsheet.Row(OfficeFiles.Root("x:row", """<x:c r="A6" t="inlineStr"><x:is><x:t>Tổng</x:t></x:is></x:c><x:c r="B6"><x:f>SUM(B2:B5)</x:f><x:v>500</x:v></x:c>""")) { RowIndex = 6 });
    }

    [Fact]
    public void Protocol_ParsesAnExamLinkAndRefusesOthers()
    {
        var launch = Protocol.Parse("dortania://exam/a1b2?token=secret&api=http://127.0.0.1:5080/api");
        Assert.Equal(new Protocol.Launch("a1b2", "secret", "http://127.0.0.1:5080/api"), launch);
        Assert.Null(Protocol.Parse("dortania://exam/a1b2?token=secret")!.ApiBase);
        Assert.Equal("http://127.0.0.1:5080/api", launch!.ApiOr("http://127.0.0.1:5080/"));
        Assert.Equal("https://dortania.vn/api", launch.ApiOr("https://dortania.vn/api"));
        Assert.Null(Protocol.Parse("dortania://exam/a1b2"));
        Assert.Null(Protocol.Parse("dortania://result/a1b2?token=secret"));
        Assert.Null(Protocol.Parse("https://exam/a1b2?token=secret"));
        Assert.Null(Protocol.Parse("dortania://exam?token=secret"));
        Assert.Null(Protocol.Parse("not a link"));
    }

    [Fact]
    public void DemoAttempt_GradesEditedAndUnchangedProjects_AndFinishesWithTheScore()
    {
        using var session = new ExamSession(new DemoApi(DemoDir), "test-" + Guid.NewGuid().ToString("N"));
        session.Load();
        Assert.Equal([1, 2, 3], session.Projects.Select(p => p.Order));
        Assert.InRange(session.SecondsLeft, 50 * 60 - 5, 50 * 60);

        var excel = session.Projects[0];
        SolveExcelProject(session.FileOf(excel));
        Assert.Equal((30, 30), (session.Submit(excel).Earned, session.ProjectScores[excel.Id].Max));
        Assert.Equal(0, session.Submit(session.Projects[1]).Earned);

        var attempt = session.Finish();
        Assert.Equal([1, 2, 3], session.SubmittedProjectIds.OrderBy(i => i));
        Assert.Equal((300, false, 30, 100), (attempt.Score, attempt.Passed, attempt.Earned_points, attempt.Max_points));
    }
}
