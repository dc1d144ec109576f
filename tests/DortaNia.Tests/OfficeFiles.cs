/*
 * Builds throwaway Office packages in the temp folder for the grader tests and grades them against
 * one rule. Each builder wraps caller XML fragments in a root element that carries the shared
 * namespace declarations, parses it into an Open XML SDK part, and writes the relationship ids
 * into the workbook's sheet list or the presentation's slide list. It returns the path once the
 * package is disposed and saved. Check wraps one rule's JSON in a one-task list, deserializes it
 * with case-insensitive property names, and returns the first rule result from
 * GraderCore.GradeFile.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DortaNia.Grader;

namespace DortaNia.Tests;

/// <summary>Small Office files written with the Open XML SDK from XML fragments, and one-rule grading.</summary>
internal static class OfficeFiles
{
    /// <summary>
    /// Root declares these on every root element, so fragments can use the x, w, r, a, c, p, wp and
    /// pic prefixes without declaring them; a fragment with an undeclared prefix would not parse.
    /// </summary>
    public const string Ns = "xmlns:x=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
        + "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" "
        + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" "
        + "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
        + "xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" "
        + "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" "
        + "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" "
        + "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"";

    /// <summary>
    /// Case-insensitive matching lets the lower-case keys in test JSON, such as "id", "points" and
    /// "rules", bind to TaskSpec properties whatever their casing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call gets a fresh file name and
    /// tests never share a file; ext must include its leading dot.
    /// </summary>
    public static string Temp(string ext) => Path.Combine(Path.GetTempPath(), "dortania-" + Guid.NewGuid().ToString("N") + ext);

    /// <summary>Root element XML with every namespace the tests use declared on it.</summary>
    public static string Root(string prefixedName, string inner) => $"<{prefixedName} {Ns}>{inner}</{prefixedName}>";

    /// <summary>A workbook with one worksheet per (name, inner XML of x:worksheet); extra may add parts.</summary>
    public static string Xlsx(IEnumerable<(string Name, string Xml)> sheets, string? styles = null, Action<WorkbookPart>? extra = null)
    {
        // The extension must agree with the package type created on the next line.
        var path = Temp(".xlsx");
        using var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        // Collects one x:sheet entry per worksheet part; the workbook root can only be written
        // after the loop, once the list is complete.
        var list = "";
        // sheetId counts from 1 in input order, so three sheets get ids 1, 2 and 3.
        uint id = 1;
        foreach (var (name, xml) in sheets)
        {
            var wp = wb.AddNewPart<WorksheetPart>();
            wp.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(Root("x:worksheet", xml));
            // GetIdOfPart returns the relationship id of the part just added, which ties this
            // sheet entry to its worksheet.
            list += $"<x:sheet name=\"{name}\" sheetId=\"{id++}\" r:id=\"{wb.GetIdOfPart(wp)}\"/>";
        }
        wb.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook(Root("x:workbook", $"<x:sheets>{list}</x:sheets>"));
        // A styles part is added only when styles is given, and the fragment becomes the inner XML
        // of x:styleSheet.
        if (styles != null) wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new DocumentFormat.OpenXml.Spreadsheet.Stylesheet(Root("x:styleSheet", styles));
        // Runs after the workbook and all worksheets exist, so the callback can find them or add
        // parts next to them.
        extra?.Invoke(wb);
        // The using declaration disposes the package as the method returns, which saves it, so the
        // file is complete when the caller opens it.
        return path;
    }

    /// <summary>
    /// Single-sheet shortcut; the sheet is always named "Data".
    /// </summary>
    public static string Xlsx(string sheetXml) => Xlsx([("Data", sheetXml)]);

    /// <summary>A document whose body is the given XML; extra may add parts to the main part.</summary>
    public static string Docx(string bodyXml, Action<MainDocumentPart>? extra = null)
    {
        var path = Temp(".docx");
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        // bodyXml becomes the whole inner content of w:body, so it may hold paragraphs, tables and
        // a final w:sectPr.
        main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(Root("w:document", $"<w:body>{bodyXml}</w:body>"));
        // The callback gets the main part after Document is set, so it can rewrite the body or add
        // styles, numbering, notes, header and footer parts.
        extra?.Invoke(main);
        return path;
    }

    /// <summary>A presentation with one slide per inner XML of p:cSld/p:spTree.</summary>
    public static string Pptx(params string[] slides)
    {
        var path = Temp(".pptx");
        using var doc = PresentationDocument.Create(path, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        var ids = "";
        // PresentationML requires slide ids of at least 256, so slides get 256, 257 and so on in
        // argument order.
        uint id = 256;
        foreach (var tree in slides)
        {
            var sp = pres.AddNewPart<SlidePart>();
            sp.Slide = new DocumentFormat.OpenXml.Presentation.Slide(Root("p:sld", $"<p:cSld><p:spTree>{tree}</p:spTree></p:cSld>"));
            ids += $"<p:sldId id=\"{id++}\" r:id=\"{pres.GetIdOfPart(sp)}\"/>";
        }
        // Rule slide numbers follow this list order. The slide size is 12192000 by 6858000 EMU,
        // which is 13.333 by 7.5 inches at 914400 EMU per inch: a 16:9 slide.
        pres.Presentation = new DocumentFormat.OpenXml.Presentation.Presentation(Root("p:presentation", $"<p:sldIdLst>{ids}</p:sldIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/>"));
        return path;
    }

    /// <summary>A shape with text, optionally a title placeholder.</summary>
    public static string Shape(string text, bool title = false, string runProps = "")
        => $"<p:sp><p:nvSpPr><p:cNvPr id=\"{(title ? 2 : 3)}\" name=\"s\"/><p:cNvSpPr/><p:nvPr>{(title ? "<p:ph type=\"title\"/>" : "")}</p:nvPr></p:nvSpPr><p:spPr/>"
           + $"<p:txBody><a:bodyPr/><a:p><a:r><a:rPr lang=\"en-US\" {runProps}/><a:t>{text}</a:t></a:r></a:p></p:txBody></p:sp>";

    /// <summary>
    /// The null-forgiving operator covers JSON "null", which would deserialize to null rather than
    /// throw.
    /// </summary>
    public static List<TaskSpec> Tasks(string json) => JsonSerializer.Deserialize<List<TaskSpec>>(json, Json)!;

    /// <summary>Grades the file through GraderCore.GradeFile with one task holding one rule.</summary>
    public static RuleResult Check(string path, string ruleJson)
        => GraderCore.GradeFile(path, Tasks($"[{{\"id\":\"t\",\"points\":1,\"rules\":[{ruleJson}]}}]")).Tasks[0].Rules[0];
}
