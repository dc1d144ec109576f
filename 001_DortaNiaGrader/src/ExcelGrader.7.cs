/*
 * Implements several spreadsheet rule checks: counting formula cells that contain a fragment,
 * comparing cell indents over a range, reading chart data-label flags, building a style comparison
 * key and checking chart sheets. Each check reads its inputs and defaults from the Rule, returns
 * RequireSheet's failure early when the sheet is missing, and otherwise returns a RuleResult.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable
{
    private RuleResult FormulaContains(Rule r)
    {
        var s = RequireSheet(r, out var fail); if (fail != null) return fail;
        // Contains is case-sensitive, so the upper-cased fragment only matches normalized formula
        // text in upper case; a missing fragment matches every formula cell.
        var want = (r.Str("contains") ?? "").ToUpperInvariant();
        int matched = s!.Value.sp.Worksheet.Descendants<Cell>()
            .Count(c => c.CellFormula != null && NormFormula(FormulaOf(s.Value.sp, c)).Contains(want));
        // With the default min of 1, zero matches fails; with min 2 and one match it fails with
        // actual "1".
        if (matched < (r.Int("min") ?? 1)) return RuleResult.Fail(r.Type, $"≥{r.Int("min") ?? 1} công thức chứa {r.Str("contains")}", matched.ToString());
        return RuleResult.Ok(r.Type, matched.ToString());
    }

    private RuleResult CellIndent(Rule r)
    {
        var s = RequireSheet(r, out var fail); if (fail != null) return fail;
        var cells = ExpandRange(r.Str("range") ?? r.Str("cell") ?? "");
        foreach (var addr in cells)
        {
            // A cell with no format, alignment or indent counts as 0, so it fails the default
            // expectation of 1.
            var indent = FormatOf(GetCell(s!.Value.sp, addr))?.Alignment?.Indent?.Value ?? 0;
            if ((int)indent != (r.Int("expect") ?? 1))
                return RuleResult.Fail(r.Type, "indent=" + (r.Int("expect") ?? 1), "indent=" + indent, addr);
        }
        return RuleResult.Ok(r.Type);
    }

    /// <summary>
    /// Matches an A1-style reference, capturing optional column $, 1–3 letters, optional row $ and
    /// digits, e.g. $B$12.
    /// </summary>
    private static readonly Regex RefRx = new(@"(\$?)([A-Z]{1,3})(\$?)(\d+)", RegexOptions.Compiled);

    private static bool HasBorder(BorderPropertiesType? b, ref string? want) =>
        b?.Style != null && b.Style.Value != BorderStyleValues.None
        && (want == null || Eq(b.Style.InnerText, want));

    internal static bool LabelFlag(DocumentFormat.OpenXml.Drawing.Charts.DataLabels d, string what)
    {
        var c = d.ChildElements.FirstOrDefault(c => c.LocalName == what);
        // A missing attribute yields the default OpenXmlAttribute with a null Value, so the flag
        // reads false.
        var v = c?.GetAttributes().FirstOrDefault(a => a.LocalName == "val").Value;
        return v == "1" || v == "true";
    }

    /// <summary>
    /// Absent parts become empty segments, e.g. "3||1|14|".
    /// </summary>
    internal static string StyleKey(CellFormat f) => $"{f?.FontId?.Value}|{f?.FillId?.Value}|{f?.BorderId?.Value}|{f?.NumberFormatId?.Value}|{f?.Alignment?.OuterXml}";

    private RuleResult ChartsheetCheck(Rule r)
    {
        // Without "name" the first chart sheet is judged; "kind" is a plot-area element name such
        // as barChart, as in ChartExists.
        var name = r.Str("name");
        var part = Sheets.Where(s => name == null || Eq(s.Name, name))
            .Select(s => s.Id?.Value is { } id ? _wb.GetPartById(id) as ChartsheetPart : null).FirstOrDefault(p => p != null);
        if (part == null) return RuleResult.Fail(r.Type, name ?? "chart sheet", null, "Không có chart sheet");
        var kinds = (part.DrawingsPart?.ChartParts ?? [])
            .SelectMany(c => c.ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Charts.PlotArea>().SelectMany(p => p.ChildElements))
            .Select(e => e.LocalName).Where(n => n.EndsWith("Chart")).ToList();
        if (kinds.Count == 0) return RuleResult.Fail(r.Type, r.Str("kind") ?? "biểu đồ", null, "Chart sheet không có biểu đồ");
        var kind = r.Str("kind");
        return kind == null || kinds.Any(k => Eq(k, kind)) ? RuleResult.Ok(r.Type, string.Join(",", kinds)) : RuleResult.Fail(r.Type, kind, string.Join(",", kinds));
    }
}
