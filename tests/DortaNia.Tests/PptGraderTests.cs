/*
 * Checks the grader on generated presentations. It covers per-task pass or fail and point totals,
 * slide titles with the title found, run formatting, picture alt text and artistic effects, click
 * actions that jump between slides, and entrance animations identified by preset id.
 */
using DortaNia.Grader;
using Xunit;
using static DortaNia.Tests.OfficeFiles;

namespace DortaNia.Tests;

public class PptGraderTests
{
    [Fact]
    public void GradeFile_PowerPoint_PassesTheSlideCountAndFailsAWrongTitle()
    {
        // Both slides get a title placeholder, so each slide's title is the text of its shape.
        var path = Pptx(Shape("Doanh thu 2025", title: true), Shape("Kế hoạch", title: true));
        // Task 3.2 expects "Tổng kết" on slide 2, but that slide holds "Kế hoạch", so only task
        // 3.1 can pass.
        var result = GraderCore.GradeFile(path, Tasks("""
            [ { "id": "3.1", "points": 4, "rules": [ { "type": "slide_count", "expect": 2 } ] },
              { "id": "3.2", "points": 6, "rules": [ { "type": "slide_title", "slide": 2, "expect": "Tổng kết" } ] } ]
            """));
        Assert.Equal([true, false], result.Tasks.Select(t => t.Passed));
        // A failed title rule reports the title it did find in Actual.
        Assert.Equal("Kế hoạch", result.Tasks[1].Rules[0].Actual);
        // The failed task adds nothing to Earned, but its 6 points still count: Max is 4 + 6 = 10
        // and Earned is 4.
        Assert.Equal((4, 10), (result.Earned, result.Max));
    }

    [Fact]
    public void SlideRules_ReadRunFormatPicturesAndMissingSlides()
    {
        // The picture carries alt text in descr and an artistic pencil-sketch effect inside the
        // blip's a14 extension list; the effect rules read it from there.
        const string picture = """<p:pic><p:nvPicPr><p:cNvPr id="4" name="p" descr="Biểu đồ doanh thu"/><p:cNvPicPr/><p:nvPr/></p:nvPicPr><p:blipFill><a:blip r:embed="rId9"><a:extLst><a:ext uri="{BEBA8EAE-BF5A-486C-A8C5-ECC9F3942E4B}"><a14:imgProps xmlns:a14="http://schemas.microsoft.com/office/drawing/2010/main"><a14:imgLayer><a14:imgEffect><a14:artisticPencilSketch/></a14:imgEffect></a14:imgLayer></a14:imgProps></a:ext></a:extLst></a:blip></p:blipFill><p:spPr/></p:pic>""";
        // sz is in hundredths of a point, so 2400 is the 24 the size rule expects, and b="1" makes
        // the run bold.
        var path = Pptx(Shape("Quan trọng", runProps: "b=\"1\" sz=\"2400\"") + picture);
        Assert.True(Check(path, """{ "type": "text_format", "text": "Quan trọng", "bold": true, "size": 24 }""").Passed);
        // The run has no italic, and Actual names the failed property after the "sai: " prefix.
        Assert.Equal("sai: italic", Check(path, """{ "type": "text_format", "text": "Quan trọng", "italic": true }""").Actual);
        Assert.True(Check(path, """{ "type": "artistic_effect", "effect": "pencilSketch" }""").Passed);
        // Only pencil sketch is present, so a blur effect is not found.
        Assert.False(Check(path, """{ "type": "artistic_effect", "effect": "blur" }""").Passed);
        // The alt-text rule matches a substring of descr.
        Assert.True(Check(path, """{ "type": "alt_text", "contains": "doanh thu" }""").Passed);
        // The deck has one slide, so slide 3 is out of range, and the rule reports this in Note.
        Assert.Equal("Không có slide này", Check(path, """{ "type": "slide_title", "slide": 3, "contains": "x" }""").Note);
    }

    [Fact]
    public void ActionLinksAndAnimations_ReadTheirActionAndPresetId()
    {
        // This shape's click action jumps to the next slide through an action string, with an
        // empty relationship id and no hyperlink target.
        const string next = """<p:sp><p:nvSpPr><p:cNvPr id="5" name="n"><a:hlinkClick r:id="" action="ppaction://hlinkshowjump?jump=nextslide"/></p:cNvPr><p:cNvSpPr/><p:nvPr/></p:nvSpPr><p:spPr/><p:txBody><a:bodyPr/><a:p><a:r><a:t>Tiếp</a:t></a:r></a:p></p:txBody></p:sp>""";
        var path = Pptx(Shape("Mở đầu") + next);
        // Pptx writes only shape trees, so the file is reopened for editing to append a p:timing
        // element to the first slide; disposal at the end of the using statement saves it before
        // the checks.
        using (var doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(path, true))
            doc.PresentationPart!.SlideParts.First().Slide!.Append(new DocumentFormat.OpenXml.Presentation.Timing(Root("p:timing", """<p:tnLst><p:par><p:cTn id="1" presetID="22" presetClass="entr"/></p:par></p:tnLst>""")));
        // The rule is expected to match "nextslide" inside the action string of the shape whose
        // text is "Tiếp".
        Assert.True(Check(path, """{ "type": "hyperlink_exists", "text": "Tiếp", "target": "nextslide" }""").Passed);
        // The test expects an entrance-class time node with presetID 22 to be reported as the Wipe
        // effect, and a Zoom check to fail.
        Assert.True(Check(path, """{ "type": "animation_exists", "effect": "Wipe" }""").Passed);
        Assert.False(Check(path, """{ "type": "animation_exists", "effect": "Zoom" }""").Passed);
    }
}
