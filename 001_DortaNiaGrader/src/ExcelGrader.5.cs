/*
 * Grading checks that each take a Rule, inspect one worksheet of the open workbook and return a
 * RuleResult that either passes with the observed text or fails with expected and actual text.
 * Every check first calls RequireSheet: a non-null error result is returned as is, otherwise the
 * second item of the sheet tuple is the WorksheetPart. The checks cover cell comments, data
 * validation, filters, row counts, literal values, borders, chart axis titles, legends, data
 * labels, alt text and tables. Optional rule keys narrow a check, and a key that is absent adds no
 * condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using Drawing = DocumentFormat.OpenXml.Drawing;
using X14 = DocumentFormat.OpenXml.Office2010.Excel;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable
{
    /// <summary>
    /// Takes the first comment whose reference matches "cell" through Eq and fails if there is
    /// none. When "contains" is given, it does a case-insensitive substring test on the comment
    /// text.
    /// </summary>
    RuleResult CommentExists(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var cmt = wp.WorksheetCommentsPart?.Comments?.CommentList?
            .Elements<Comment>().FirstOrDefault(x => Eq((string?)x.Reference, r.Str("cell")!));
        if (cmt == null) return RuleResult.Fail(r.Type, r.Str("cell")!, null, "Không có ghi chú");
        // InnerText joins the text of every run in the comment, so a wanted phrase can match
        // across run boundaries.
        var txt = cmt.CommentText?.InnerText ?? "";
        var want = r.Str("contains");
        if (want != null && !txt.Contains(want, StringComparison.OrdinalIgnoreCase))
            return RuleResult.Fail(r.Type, want, txt, null);
        return RuleResult.Ok(r.Type, txt);
    }

    RuleResult DataValidation(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        // Classic validations and the Office 2010 extension ones are flattened into one tuple
        // shape so the loop below treats both alike. A missing type becomes "none", and a missing
        // range, formula or operator becomes empty.
        var dvs = wp.Worksheet.Descendants<DataValidation>()
            .Select(d => (Kind: d.Type?.InnerText ?? "none", Range: d.SequenceOfReferences?.InnerText ?? "",
                          Formula: d.Formula1?.Text ?? "", Op: d.Operator?.InnerText ?? ""))
            .Concat(wp.Worksheet.Descendants<X14.DataValidation>()
            .Select(d => (Kind: d.Type?.InnerText ?? "none", Range: (string?)d.ReferenceSequence?.InnerText ?? "",
                          Formula: d.DataValidationForumla1?.InnerText ?? "", Op: d.Operator?.InnerText ?? "")))
            .ToList();
        if (dvs.Count == 0) return RuleResult.Fail(r.Type, r.Str("kind") ?? "validation", null, "Không có Data Validation");
        foreach (var d in dvs)
        {
            // Each given key rejects a candidate, and the first validation that survives all the
            // given keys passes the rule.
            if (r.Str("range") is { } want && !RangeCovers(d.Range, want)) continue;
            // "kind" takes precedence over its alias "validation".
            var kind = r.Str("kind") ?? r.Str("validation");
            if (kind != null && !Eq(d.Kind, kind)) continue;
            // Both formulas go through NormFormula before they are compared, so the rule text and
            // the stored formula are measured the same way.
            if (r.Str("formula") is { } want2 && NormFormula(d.Formula) != NormFormula(want2)) continue;
            if (r.Str("operator") is { } op && !Eq(d.Op, op)) continue;
            return RuleResult.Ok(r.Type, $"{d.Kind}@{d.Range} {d.Formula}");
        }
        // The failure lists every validation found as Kind@Range so the mismatch is visible.
        return RuleResult.Fail(r.Type, $"{r.Str("kind")}@{r.Str("range")}", string.Join("; ", dvs.Select(d => $"{d.Kind}@{d.Range}")), null);
    }

    RuleResult AutoFilterRule(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var filters = new List<AutoFilter>();
        // Candidates are the sheet's own AutoFilter plus the AutoFilter of each table on the
        // sheet.
        if (wp.Worksheet.GetFirstChild<AutoFilter>() is { } af) filters.Add(af);
        filters.AddRange(wp.TableDefinitionParts.Select(t => t.Table.AutoFilter).Where(a => a != null)!);
        if (filters.Count == 0) return RuleResult.Fail(r.Type, "AutoFilter", null, "Không có bộ lọc");
        foreach (var f in filters)
        {
            // Dollar signs are stripped from the wanted range, so "$A$1:$D$9" matches a stored
            // "A1:D9".
            if (r.Str("range") is { } wantRange && !Eq(f.Reference!, wantRange.Replace("$", ""))) continue;
            if (r.Str("filtered_column") is { } col)
            {
                var (c1, _) = SplitRef((f.Reference?.Value ?? "A1").Split(':')[0]);
                // A numeric column is a 1-based position inside the filter range, turned into the
                // 0-based colId that FilterColumn uses: "2" gives idx 1. Any other value is looked
                // up as a header name.
                int idx = int.TryParse(col, out var n) ? n - 1 : TableColIndex(wp, f, col);
                // The candidate passes only if a FilterColumn exists at that index, meaning
                // criteria are applied on that column.
                if (idx < 0 || !f.Elements<FilterColumn>().Any(fc => (int)fc.ColumnId!.Value == idx)) continue;
            }
            return RuleResult.Ok(r.Type, (string?)f.Reference);
        }
        return RuleResult.Fail(r.Type, "filter " + r.Str("filtered_column") + "@" + r.Str("range"), string.Join(",", filters.Select(f => f.Reference?.Value)), null);
    }

    /// <summary>
    /// Returns the 0-based offset of the named column within the filter range, or -1 when no column
    /// has that name.
    /// </summary>
    int TableColIndex(WorksheetPart wp, AutoFilter af, string name)
    {
        // tìm cột theo tên header (Table)
        var t = wp.TableDefinitionParts.Select(x => x.Table).FirstOrDefault(x => x.AutoFilter == af);
        var cols = t?.TableColumns?.Elements<TableColumn>().ToList();
        // For a table the name is matched only against the table's column names. A miss gives -1
        // from FindIndex, and the header row is then not scanned.
        if (cols != null) return cols.FindIndex(c => Eq((string?)c.Name, name));
        // AutoFilter thường: tìm theo hàng tiêu đề đầu vùng
        var (c1, r1) = SplitRef((af.Reference?.Value ?? "A1").Split(':')[0]); var (c2, _) = SplitRef((af.Reference?.Value ?? "A1").Split(':').Last());
        // Scans the first row of the filter range. A header found in the third column of the range
        // gives c - c1 = 2.
        for (int c = c1; c <= c2; c++)
            if (Eq(CellText(GetCell(wp, ColName(c) + r1)), name)) return c - c1;
        return -1;
    }

    RuleResult RowCount(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var col = r.Str("column");
        // Counts rows that have at least one non-empty cell. With "column" set, only that column's
        // cell counts: column "C" in row 5 needs a reference starting "C5". Rows with no cell
        // elements are never counted.
        int n = wp.Worksheet.Descendants<Row>().Count(row => row.Elements<Cell>()
            .Any(c => (col == null || c.CellReference!.Value!.StartsWith(col + row.RowIndex!.Value)) && !string.IsNullOrEmpty(CellText(c))));
        // The bounds are checked as expect, then min, then max, and the first one violated is
        // reported.
        if (r.Int("expect") is { } exp && n != exp) return RuleResult.Fail(r.Type, exp.ToString(), n.ToString());
        if (r.Int("min") is { } mn && n < mn) return RuleResult.Fail(r.Type, "≥" + mn, n.ToString());
        if (r.Int("max") is { } mx && n > mx) return RuleResult.Fail(r.Type, "≤" + mx, n.ToString());
        return RuleResult.Ok(r.Type, n.ToString());
    }

    RuleResult CellNoFormula(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        // Every cell in the range must hold a typed value. The first cell with a formula or with
        // empty text fails the rule.
        foreach (var rg in ExpandRange(r.Str("range") ?? r.Str("cell") ?? ""))
        {
            var c = GetCell(wp, rg);
            if (c?.CellFormula != null) return RuleResult.Fail(r.Type, "giá trị", "công thức " + c.CellFormula.Text, rg);
            if (string.IsNullOrEmpty(CellText(c))) return RuleResult.Fail(r.Type, "giá trị", "trống", rg);
        }
        return RuleResult.Ok(r.Type);
    }

    RuleResult CellBorder(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        // Borders come from the workbook-wide stylesheet shared through _wb, not from the sheet.
        var borders = _wb.WorkbookStylesPart?.Stylesheet.Borders;
        var sides = (r.Str("sides") ?? "all").ToLowerInvariant();
        var want = r.Str("style");
        var refs = ExpandRange(r.Str("range") ?? r.Str("cell") ?? "").ToList();
        foreach (var rf in refs)
        {
            var fmt = FormatOf(GetCell(wp, rf));
            // The cell's format gives a BorderId that indexes the Borders list. A cell with no
            // format uses index 0, the default border.
            var bd = borders?.Elements<Border>().ElementAtOrDefault((int)(fmt?.BorderId?.Value ?? 0));
            if (bd == null) return RuleResult.Fail(r.Type, want ?? "viền", null, rf);
            // Any sides value other than the four edges and "outline" requires all four edges.
            // Because want is passed by reference, any value HasBorder writes into it carries into
            // later checks and into the messages.
            bool ok = sides switch
            {
                "bottom" => HasBorder(bd.BottomBorder, ref want),
                "top" => HasBorder(bd.TopBorder, ref want),
                "left" => HasBorder(bd.LeftBorder, ref want),
                "right" => HasBorder(bd.RightBorder, ref want),
                "outline" => true, // xử lý bên dưới
                _ => HasBorder(bd.BottomBorder, ref want) && HasBorder(bd.TopBorder, ref want)
                     && HasBorder(bd.LeftBorder, ref want) && HasBorder(bd.RightBorder, ref want)
            };
            if (!ok) return RuleResult.Fail(r.Type, (want ?? "viền") + " " + sides, "thiếu", rf);
        }
        // outline: viền ngoài của vùng
        if (sides == "outline")
        {
            // Uses the first and last expanded references as opposite corners. For A1:C3, A1 needs
            // top and left, C3 needs bottom and right, and B2 needs nothing.
            var (c1, r1) = SplitRef(refs.First()); var (c2, r2) = SplitRef(refs.Last());
            foreach (var rf in refs)
            {
                var (cc, rr) = SplitRef(rf);
                var fmt = FormatOf(GetCell(wp, rf));
                var bd = borders?.Elements<Border>().ElementAtOrDefault((int)(fmt?.BorderId?.Value ?? 0));
                // Each clause applies only when the cell lies on that edge of the range, so
                // interior cells pass.
                bool ok = (rr != r1 || HasBorder(bd?.TopBorder, ref want))
                       && (rr != r2 || HasBorder(bd?.BottomBorder, ref want))
                       && (cc != c1 || HasBorder(bd?.LeftBorder, ref want))
                       && (cc != c2 || HasBorder(bd?.RightBorder, ref want));
                if (!ok) return RuleResult.Fail(r.Type, (want ?? "viền") + " outline", "thiếu", rf);
            }
        }
        return RuleResult.Ok(r.Type);
    }

    /// <summary>
    /// Joins every DrawingML text run under the element. A null element gives "".
    /// </summary>
    static string ChartText(OpenXmlElement? e) => e == null ? "" : string.Concat(e.Descendants<A.Text>().Select(t => t.Text));

    RuleResult ChartAxisTitle(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var cp = ChartAt(wp, r); if (cp == null) return RuleResult.Fail(r.Type, "chart", null, "Không có biểu đồ");
        // Any axis value other than "category", including a missing one, selects the value axis.
        // The category axis also accepts a date axis, and the first matching axis in the chart
        // space is used.
        var axisName = r.Str("axis") == "category" ? "catAx" : "valAx";
        var axis = cp.ChartSpace.Descendants().FirstOrDefault(e => e.LocalName == axisName || (axisName == "catAx" && e.LocalName == "dateAx"));
        // Only a title that is a direct child of the axis counts.
        var title = axis?.ChildElements.FirstOrDefault(c => c.LocalName == "title");
        if (title == null) return RuleResult.Fail(r.Type, r.Str("expect") ?? r.Str("contains") ?? "tiêu đề trục", null, "Chưa có tiêu đề trục");
        var txt = ChartText(title);
        // "expect" is an exact match through Eq and takes precedence over "contains", a
        // case-insensitive substring test. With neither key, any title passes.
        if (r.Str("expect") is { } ex) { if (!Eq(txt, ex)) return RuleResult.Fail(r.Type, ex, txt, null); return RuleResult.Ok(r.Type, txt); }
        if (r.Str("contains") is { } cn) { if (!txt.Contains(cn, StringComparison.OrdinalIgnoreCase)) return RuleResult.Fail(r.Type, cn, txt, null); return RuleResult.Ok(r.Type, txt); }
        return RuleResult.Ok(r.Type, txt);
    }

    /// <summary>
    /// Only these three flag names are recognised, and any other name reads as not shown.
    /// </summary>
    static bool LabelShown(Drawing.Charts.DataLabels dl, string which) => which switch
    {
        "showVal" or "showPercent" or "showCatName" => LabelFlag(dl, which),
        _ => false
    };

    RuleResult ChartLegend(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var cp = ChartAt(wp, r); if (cp == null) return RuleResult.Fail(r.Type, "chart", null, "Không có biểu đồ");
        var legend = cp.ChartSpace.Descendants<Drawing.Charts.Legend>().FirstOrDefault();
        bool exp = r.Bool("expect") ?? true;
        if ((legend != null) != exp) return RuleResult.Fail(r.Type, exp ? "có legend" : "không legend", legend != null ? "có" : "không");
        // The position is compared only when a legend is expected. A legend with no position is
        // treated as "r", the spreadsheet default for right.
        if (exp && r.Str("position") is { } pos &&
            !Eq(legend!.LegendPosition?.Val?.InnerText ?? "r", pos)) return RuleResult.Fail(r.Type, pos, legend.LegendPosition?.Val?.InnerText ?? "r");
        return RuleResult.Ok(r.Type, legend?.LegendPosition?.Val?.InnerText);
    }

    RuleResult ChartDataLabels(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var cp = ChartAt(wp, r); if (cp == null) return RuleResult.Fail(r.Type, "chart", null, "Không có biểu đồ");
        var labels = cp.ChartSpace.Descendants<Drawing.Charts.DataLabels>().ToList();
        // Label settings anywhere in the chart count, whether at chart level or series level.
        bool has = labels.Any(d => LabelShown(d, "showVal") || LabelShown(d, "showPercent") || LabelShown(d, "showCatName"));
        bool exp = r.Bool("expect") ?? true;
        if (has != exp) return RuleResult.Fail(r.Type, exp ? "có nhãn" : "không nhãn", has ? "có" : "không");
        if (has && r.Str("show") is { } show)
        {
            // "percent" and "category" map to their flags, and every other value maps to showVal.
            var key = show.ToLowerInvariant() switch { "percent" => "showPercent", "category" => "showCatName", _ => "showVal" };
            if (!labels.Any(d => LabelShown(d, key))) return RuleResult.Fail(r.Type, show, "khác");
        }
        return RuleResult.Ok(r.Type);
    }

    RuleResult ChartAltText(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        // Alt text is read from the graphic frame in the sheet's drawing, not from the chart part.
        // "chart" is a 1-based index into these frames and defaults to 1.
        var frames = wp.DrawingsPart?.WorksheetDrawing.Descendants<Drawing.Spreadsheet.GraphicFrame>().ToList() ?? new();
        var nv = frames.ElementAtOrDefault((r.Int("chart") ?? 1) - 1)?.NonVisualGraphicFrameProperties?.NonVisualDrawingProperties;
        // Description and title are joined with a space. When both are empty the result is " ",
        // which IsNullOrWhiteSpace catches.
        var desc = (nv?.Description?.Value ?? "") + " " + (nv?.Title?.Value ?? "");
        if (string.IsNullOrWhiteSpace(desc)) return RuleResult.Fail(r.Type, r.Str("contains") ?? "alt text", null, "Chưa có Alt Text");
        if (r.Str("contains") is { } cn && !desc.Contains(cn, StringComparison.OrdinalIgnoreCase)) return RuleResult.Fail(r.Type, cn, desc.Trim());
        return RuleResult.Ok(r.Type, desc.Trim());
    }

    RuleResult TableExistsRule(Rule r)
    {
        var s = RequireSheet(r, out var e); if (e != null) return e; var wp = s!.Value.Item2;
        var tables = TablesOf(wp, r.Str("name")).ToList();
        // Dollar signs are stripped from the wanted range before the references are compared.
        if (r.Str("range") is { } rg) tables = tables.Where(t => Eq((string?)t.Reference!, rg.Replace("$", ""))).ToList();
        // On failure, the references of every table on the sheet are listed as the actual value.
        if (tables.Count == 0) return RuleResult.Fail(r.Type, r.Str("range") ?? r.Str("name") ?? "bảng", string.Join(",", TablesOf(wp).Select(t => t.Reference?.Value)));
        return RuleResult.Ok(r.Type, (string?)tables[0].Reference);
    }
}
