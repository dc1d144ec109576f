using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable
{
    private RuleResult FormulaContains(Rule r)
    {
        var s = RequireSheet(r, out var fail); if (fail != null) return fail;
        // Upper-casing the wanted text assumes NormFormula returns upper-case formulas; an empty
        // "contains" matches every formula cell.
        var want = (r.Str("contains") ?? "").ToUpperInvariant();
        int matched = s!.Value.ws.Worksheet.Descendants<Cell>()
            .Count(c => c.CellFormula != null && NormFormula(FormulaOf(s.Value.ws, c)).Contains(want));
        // A sheet with no formula cells yields zero and fails, since "min" defaults to one.
        if (matched < (r.Int("min") ?? 1)) return RuleResult.Fail(r.Type, $"≥{r.Int("min") ?? 1} công thức chứa {r.Str("contains")}", matched.ToString());
        return RuleResult.Ok(r.Type, matched.ToString());
    }

    private RuleResult CellIndent(Rule r)
    {
        var s = RequireSheet(r, out var fail); if (fail != null) return fail;
        var cells = ExpandRange(r.Str("range") ?? r.Str("cell") ?? "");
        foreach (var addr in cells)
        {
            var indent = FormatOf(GetCell(s!.Value.ws, addr))?.Alignment?.Indent?.Value ?? 0;
            // Indent is cast to int before comparing, and a cell with no alignment counts as
            // indent 0, so expect=0 passes it.
            if ((int)indent != (r.Int("expect") ?? 1))
                return RuleResult.Fail(r.Type, "indent=" + (r.Int("expect") ?? 1), "indent=" + indent, addr);
        }
        return RuleResult.Ok(r.Type);
    }

    private static readonly Regex RefRx = new(@"(\$?)([A-Z]{1,3})(\$?)(\d+)", RegexOptions.Compiled);

    private static bool HasBorder(BorderPropertiesType? b, string? want) =>
        b?.Style != null && b.Style.Value != BorderStyleValues.None
        && (want == null || Eq(b.Style.InnerText, want));

    internal static bool LabelFlag(DocumentFormat.OpenXml.Drawing.Charts.DataLabels d, string what)
    {
        // Flags are read by local name and the "val" attribute, so only "1" or "true" count; a
        // missing element reads as off.
        var c = d.ChildElements.FirstOrDefault(c => c.LocalName == what);
        var v = c?.GetAttributes().FirstOrDefault(a => a.LocalName == "val").Value;
        return v == "1" || v == "true";
    }

    /// <summary>
    /// Two formats with equal font, fill, border, number format and alignment XML give the same key
    /// even when their other attributes differ.
    /// </summary>
    internal static string StyleKey(CellFormat f) => $"{f?.FontId?.Value}|{f?.FillId?.Value}|{f?.BorderId?.Value}|{f?.NumberFormatId?.Value}|{f?.Alignment?.OuterXml}";
}
