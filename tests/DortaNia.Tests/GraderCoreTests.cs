using DocumentFormat.OpenXml.Packaging;
using DortaNia.Grader;
using Xunit;
using static DortaNia.Tests.OfficeFiles;

namespace DortaNia.Tests;

public class GraderCoreTests
{
    [Fact]
    public void GradeFile_Excel_EarnsThePointsOfPassedTasksOnly()
    {
        var path = Xlsx("""<x:sheetData><x:row r="2"><x:c r="B2"><x:v>10</x:v></x:c></x:row><x:row r="3"><x:c r="B3"><x:v>20</x:v></x:c></x:row><x:row r="10"><x:c r="B10"><x:f>SUM(B2:B9)</x:f><x:v>30</x:v></x:c></x:row></x:sheetData>""");
        var result = GraderCore.GradeFile(path, Tasks("""
            [ { "id": "1.1", "text": "Tổng", "points": 10, "rules": [ { "type": "cell_formula", "sheet": "Data", "cell": "B10", "expect": "=SUM(B2:B9)" } ] },
              { "id": "1.2", "text": "Giá trị", "points": 20, "rules": [ { "type": "cell_value", "sheet": "Data", "cell": "B10", "expect": 99 } ] } ]
            """));
        Assert.True(result.Tasks[0].Passed);
        Assert.False(result.Tasks[1].Passed);
        Assert.Equal("99", result.Tasks[1].Rules[0].Expected);
        Assert.Equal((10, 30), (result.Earned, result.Max));
    }

    [Fact]
    public void Grade_AppliesTaskModes_AndTurnsAThrowingRuleIntoAFailure()
    {
        var tasks = Tasks("""
            [ { "id": "all", "points": 1, "rules": [ { "type": "ok" }, { "type": "no" } ] },
              { "id": "any", "points": 2, "mode": "any", "rules": [ { "type": "ok" }, { "type": "no" } ] },
              { "id": "empty", "points": 4, "rules": [] },
              { "id": "boom", "points": 8, "mode": "any", "rules": [ { "type": "boom" } ] } ]
            """);
        var result = GraderCore.Grade(tasks, r => r.Type switch
        {
            "ok" => RuleResult.Ok(r.Type),
            "no" => RuleResult.Fail(r.Type),
            _ => throw new InvalidOperationException("hỏng"),
        });
        Assert.Equal([false, true, false, false], result.Tasks.Select(t => t.Passed));
        Assert.Equal("Lỗi chấm: hỏng", result.Tasks[3].Rules[0].Note);
        Assert.Equal((2, 15), (result.Earned, result.Max));
    }

    [Fact]
    public void GradeFile_RefusesAnUnsupportedExtension()
    {
        var ex = Assert.Throws<NotSupportedException>(() => GraderCore.GradeFile("bai.odt", []));
        Assert.Contains(".odt", ex.Message);
        Assert.False(GraderCore.SupportsFile("bai.odt"));
    }

    [Fact]
    public void DocProperty_ReadsExpectContainsAndEmpty()
    {
        var path = Docx("<w:p/>");
        using (var doc = WordprocessingDocument.Open(path, true)) { doc.PackageProperties.Title = "Báo cáo quý"; doc.PackageProperties.Creator = "An"; }
        Assert.True(Check(path, """{ "type": "doc_property", "name": "title", "expect": "báo cáo quý" }""").Passed);
        Assert.True(Check(path, """{ "type": "doc_property", "name": "title", "contains": "QUÝ" }""").Passed);
        var personal = Check(path, """{ "type": "doc_property", "name": "author", "empty": true }""");
        Assert.False(personal.Passed);
        Assert.Equal("Còn thông tin cá nhân", personal.Note);
        Assert.False(Check(path, """{ "type": "doc_property", "name": "subject" }""").Passed);
    }
}
