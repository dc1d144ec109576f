/*
 * Grades the advanced-section rules against the open workbook: CheckExtra2 picks a checker from
 * the rule's Type string, and an unknown type gets a failure. Most checkers first resolve the
 * worksheet through RequireSheet and return its error result at once. They then read the relevant
 * Open XML parts (cells, tables, autofilters, chart parts, drawings, stylesheet) and end in
 * RuleResult.Ok or RuleResult.Fail, carrying expected and actual text plus an optional note. All
 * of them read the shared workbook part _wb and helpers such as ExpandRange, GetCell and CellText,
 * and none of them writes to the workbook.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Text.Json;
using Drawing = DocumentFormat.OpenXml.Drawing;
using System.Text.RegularExpressions;
using C = DocumentFormat.OpenXml.Drawing.Charts;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable
{
    // =====================================================================
    // Bộ rule phần nâng cao
    // =====================================================================
    private RuleResult TableStyleRule(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (sh, wsp) = found!.Value;
        // Only the first table returned by TablesOf for the optional "table" argument is checked,
        // so a workbook with several tables and no name given is judged by one of them only.
        var t = TablesOf(wsp, r.Str("table")).FirstOrDefault();
        if (t == null) return RuleResult.Fail(r.Type, "bảng", null, "Không có bảng");
        var style = t.TableStyleInfo?.Name?.Value ?? "";
        var want = r.Str("style") ?? "";
        // The style passes on an Eq match or a case-insensitive substring, so "Medium2" accepts
        // "TableStyleMedium2"; with no "style" argument want is empty, and any table that has a
        // style passes.
        if (!Eq(style, want) && !style.Contains(want, StringComparison.OrdinalIgnoreCase))
            return RuleResult.Fail(r.Type, want, style);
        return RuleResult.Ok(r.Type, style);
    }


    /// <summary>
    /// Each known rule type maps to exactly one checker; an unmatched type falls to the default arm
    /// and fails with a note rather than throwing.
    /// </summary>
    private RuleResult CheckExtra2(Rule r) => r.Type switch
    {
        // Nâng cao
        "manual" => GraderCore.Manual(r),
        "chart_sheet_exists" => ChartSheetExists(r),
        "conditional_formatting_absent" => ConditionalFormattingAbsent(r),
        "cells_empty" => CellsEmpty(r),
        "sorted" => Sorted(r),
        "sheet_text_absent" => SheetTextAbsent(r),
        "sheet_text_exists" => SheetTextExists(r),
        "filter_criteria" => FilterCriteria(r),
        "table_absent" => TableAbsent(r),
        "chart_data_table" => ChartDataTable(r),
        "cell_named_style" => CellNamedStyle(r),
        "cell_style_same" => CellStyleSame(r),
        "chart_series_count_min" => ChartSeriesCountMin(r),
        "image_hyperlink" => ImageHyperlink(r),
        "cell_has_formula" => CellHasFormula(r),
        "cell_text_contains" => CellTextContains(r),
        "formula_contains" => FormulaContains(r),
        "cell_indent" => CellIndent(r),
        "chartsheet_check" => ChartsheetCheck(r),
        _ => RuleResult.Fail(r.Type, null, null, "Rule chưa hỗ trợ")
    };
    private RuleResult ChartSheetExists(Rule r)
    {
        // A sheet counts as a chart sheet when its relationship id resolves to a ChartsheetPart
        // rather than a worksheet part.
        var names = Sheets.Where(s => s.Id?.Value != null && _wb.GetPartById(s.Id!.Value!) is ChartsheetPart)
                          .Select(s => s.Name?.Value ?? "").ToList();
        var want = r.Str("name");
        if (want != null)
        {
            if (!names.Any(n => Eq(n, want))) return RuleResult.Fail(r.Type, want, string.Join(",", names), "Không có chart sheet");
            return RuleResult.Ok(r.Type, want);
        }
        // With no "name" argument, any chart sheet passes, and the result lists every chart sheet
        // name joined by commas.
        return names.Count > 0 ? RuleResult.Ok(r.Type, string.Join(",", names)) : RuleResult.Fail(r.Type, "chart sheet", null);
    }

    private RuleResult ConditionalFormattingAbsent(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        // Both the classic conditionalFormatting elements and the Office 2010 extension ones are
        // counted, so a rule kept only in the extension list still makes the check fail.
        var n = wsp.Worksheet.Descendants<ConditionalFormatting>().Count()
              + wsp.Worksheet.Descendants<DocumentFormat.OpenXml.Office2010.Excel.ConditionalFormatting>().Count();
        return n == 0 ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "0 rule", $"{n} rule", "Còn định dạng có điều kiện");
    }

    private RuleResult CellsEmpty(Rule r)
    {
        string? sheet = r.Str("sheet");
        string? rng = r.Str("range");
        // dùng tên vùng thay cho sheet/range
        if (r.Str("name") is { } nm)
        {
            // A "name" argument overrides "sheet" and "range", replacing them with the target of
            // the matching defined name.
            var dn = _wb.Workbook.DefinedNames?.Elements<DefinedName>().FirstOrDefault(d => Eq(d.Name!, nm));
            if (dn == null) return RuleResult.Fail(r.Type, nm, null, "Không có tên vùng");
            // The pattern splits a reference such as 'Data 2'!$A$1:$B$3 into sheet "Data 2" and
            // range "$A$1:$B$3", and the next lines strip the dollar signs to give "A1:B3"; a
            // target without a sheet prefix fails here.
            var mm = Regex.Match(dn.Text!, @"^'?(?<s>[^'!]+)'?!(?<r>.+)$");
            if (!mm.Success) return RuleResult.Fail(r.Type, nm, dn.Text, "Tên vùng không trỏ tới ô");
            sheet = mm.Groups["s"].Value; rng = mm.Groups["r"].Value.Replace("$", "");
        }
        var found = FindSheet(sheet);
        if (found == null) return RuleResult.Fail(r.Type, sheet, null, "Không có sheet");
        var (_, wsp) = found.Value;
        foreach (var c in ExpandRange(rng ?? ""))
        {
            var cell = GetCell(wsp, c);
            // Because && binds tighter than ||, a cell fails when it has non-empty text or when it
            // holds any formula, even one whose result is blank; a missing cell passes.
            if (cell != null && !string.IsNullOrEmpty(CellText(cell)) || cell?.CellFormula != null)
                return RuleResult.Fail(r.Type, "trống", CellText(cell), c);
        }
        return RuleResult.Ok(r.Type);
    }

    // sorted {range, columns:[{col,desc}]} — so sánh cả vùng, chữ theo InvariantCulture
    // để ra cùng kết quả trên mọi máy (Việt/Mỹ). Hàng trống được bỏ qua.
    private RuleResult Sorted(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        if (!r.Args.TryGetValue("columns", out var colsEl) || colsEl.ValueKind != JsonValueKind.Array)
            return RuleResult.Fail(r.Type, null, null, "Thiếu columns");
        // Each key defaults to column A and is descending only when "desc" is the JSON literal
        // true; any other value means ascending.
        var keys = colsEl.EnumerateArray().Select(c => (col: c.GetProperty("col").GetString() ?? "A",
            desc: c.TryGetProperty("desc", out var d) && d.ValueKind == JsonValueKind.True)).ToList();
        var rng = r.Str("range") ?? "";
        var parts = rng.Split(':');
        // Only the row numbers at the two ends of the range are used, and columns come from the
        // keys, so "A2:D10" reads rows 2 to 10 of each key column.
        int r1 = SplitRef(parts[0]).row, r2 = SplitRef(parts[^1]).row;
        var rows = new List<List<IComparable>>();
        var rowNumbers = new List<int>();    // số hàng thật của từng mục, vì hàng trống bị bỏ qua
        for (int row = r1; row <= r2; row++)
        {
            // The cell reference is built by joining column and row, for example "B" and 7 give
            // "B7".
            var vals = keys.Select(k => Key(CellText(GetCell(wsp, k.col + row)))).ToList();
            // Key turns blank text into an empty string, so a row is skipped only when every key
            // column is blank.
            if (vals.All(v => v is string s && s.Length == 0)) continue; // hàng trống
            rows.Add(vals);
            rowNumbers.Add(row);
        }
        for (int i = 1; i < rows.Count; i++)
        {
            for (int k = 0; k < keys.Count; k++)
            {
                // Comparison is lexicographic over the key tuple. If an earlier key is equal, the
                // loop falls through to the next key. If all keys are equal, the pair counts as
                // ordered. For example, ("x",2) followed by ("x",1) passes when the second key is
                // desc.
                // As Excel sorts, a number comes before text (after it when descending), and a
                // blank key comes last either way; a number and a string are never compared
                // directly.
                IComparable a = rows[i - 1][k], b = rows[i][k];
                // Mixed types order numbers first: with a = 3 and b = "abc", cmp is -1 ascending,
                // and the next line flips it to 1 when descending, which is a violation.
                int cmp = a.GetType() == b.GetType() ? Comparer<object>.Default.Compare(a, b) : a is double ? -1 : 1;
                if (keys[k].desc) cmp = -cmp;
                // This runs after the descending flip, so a blank key is forced after a non-blank
                // one in either direction.
                if ((a is "") != (b is "")) cmp = a is "" ? 1 : -1;
                if (cmp < 0) break;          // cặp này đúng thứ — kiểm cặp kế tiếp
                if (cmp > 0)                 // vi phạm
                    return RuleResult.Fail(r.Type,
                        $"sắp xếp theo {string.Join(" rồi ", keys.Select(x => x.col + (x.desc ? "↓" : "↑")))}",
                        $"sai tại hàng {rowNumbers[i]}");
            }
        }
        return RuleResult.Ok(r.Type);
    }

    /// <summary>
    /// Invariant parsing with NumberStyles.Any reads "1,234" as 1234 and "1.5" as 1.5 on any
    /// machine; any text that does not parse is lower-cased, so the comparison ignores case.
    /// </summary>
    private static IComparable Key(string text)
        => double.TryParse(text, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (IComparable)text.ToLowerInvariant();

    private RuleResult SheetTextAbsent(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var needle = r.Str("contains") ?? "";
        // Every cell of the sheet is searched in document order, and the first one containing the
        // text is reported as still present.
        var hit = wsp.Worksheet.Descendants<Cell>().FirstOrDefault(x => CellText(x).Contains(needle, StringComparison.OrdinalIgnoreCase));
        return hit == null ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, $"(không có) {needle}", hit.CellReference, "Vẫn còn");
    }
    private RuleResult SheetTextExists(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var needle = r.Str("contains") ?? "";
        // With no "contains" argument the needle is empty, so any cell in the sheet counts as a
        // hit.
        var hit = wsp.Worksheet.Descendants<Cell>().FirstOrDefault(x => CellText(x).Contains(needle, StringComparison.OrdinalIgnoreCase));
        return hit != null ? RuleResult.Ok(r.Type, hit.CellReference) : RuleResult.Fail(r.Type, needle, null, "Không thấy");
    }

    // Kiểm tiêu chí lọc của cột trong AutoFilter của sheet/bảng; value lọc trong Filter/CustomFilter
    private RuleResult FilterCriteria(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var filters = new List<AutoFilter>();
        var af = wsp.Worksheet.GetFirstChild<AutoFilter>();
        if (af != null) filters.Add(af);
        // The sheet-level AutoFilter is searched first, then each table's AutoFilter, in that
        // order.
        filters.AddRange(wsp.TableDefinitionParts.Select(t => t.Table.AutoFilter).Where(a => a != null)!);
        var col = r.Str("column") ?? "";
        var want = r.Str("value") ?? "";
        foreach (var f in filters)
        {
            // A numeric column is taken as 1-based and turned into the 0-based ColumnId, so "3"
            // looks for ColumnId 2; a column name is resolved by TableColIndex against that
            // filter.
            int idx = int.TryParse(col, out var n) ? n - 1 : TableColIndex(wsp, f, col);
            var fc = f.Elements<FilterColumn>().FirstOrDefault(x => (int)x.ColumnId!.Value == idx);
            if (fc != null)
            {
                var vals = fc.Descendants<Filter>().Select(f2 => f2.Val?.Value ?? "")
                    .Concat(fc.Descendants<CustomFilter>().Select(f2 => f2.Val?.Value ?? "")).ToList();
                // The first filter that has a matching FilterColumn decides the result; later
                // filters are not consulted, even if one of them would match.
                return vals.Any(v => Eq(v, want)) ? RuleResult.Ok(r.Type, string.Join(",", vals))
                       : RuleResult.Fail(r.Type, want, string.Join(",", vals));
            }
        }
        return RuleResult.Fail(r.Type, $"lọc {col} = {want}", null, "Chưa lọc cột này");
    }

    // Không còn bảng (đổi về vùng thường)
    private RuleResult TableAbsent(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        // The rule passes only when TablesOf returns nothing for the optional "name", so with a
        // name the other tables on the sheet do not matter.
        var left = TablesOf(wsp, r.Str("name")).ToList();
        return left.Count == 0 ? RuleResult.Ok(r.Type)
            : RuleResult.Fail(r.Type, "không bảng", string.Join(",", left.Select(t => t.Name?.Value)), "Vẫn còn bảng");
    }

    // Bảng dữ liệu (show_data_table)
    private RuleResult ChartDataTable(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var cp = ChartAt(wsp, r);
        if (cp == null) return RuleResult.Fail(r.Type, "chart", null, "Không có biểu đồ");
        var dt = cp.ChartSpace.Descendants<C.DataTable>().FirstOrDefault();
        if (dt == null) return RuleResult.Fail(r.Type, "data table", null, "Chưa có bảng dữ liệu");
        var showKeys = r.Bool("legend_keys");
        // Legend keys are checked only when "legend_keys" is given, and a missing ShowKeys element
        // counts as false.
        if (showKeys.HasValue && (dt.ShowKeys?.Val?.Value ?? false) != showKeys.Value)
            return RuleResult.Fail(r.Type, $"legend keys={showKeys.Value}", $"legend keys={dt.ShowKeys?.Val?.Value ?? false}");
        return RuleResult.Ok(r.Type);
    }

    // CellStyle theo tên (Percent/Currency...)
    private RuleResult CellNamedStyle(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var ss = _wb.WorkbookStylesPart?.Stylesheet;
        // Spaces are removed and case is lowered on both sides, so "Heading 1" matches a style
        // named "heading1".
        var want = (r.Str("name") ?? "").Replace(" ", "").ToLowerInvariant();
        foreach (var c in ExpandRange(r.Str("range") ?? r.Str("cell") ?? ""))
        {
            var cf = FormatOf(GetCell(wsp, c));
            // A cell with no format, or with no FormatId on its format, falls back to index 0.
            int xfId = (int)(cf?.FormatId?.Value ?? 0);
            var name = (ss?.CellStyles?.Elements<CellStyle>().FirstOrDefault(x => (int)(x.FormatId?.Value ?? 0u) == xfId)
                ?.Name?.Value) ?? "Normal"; // FormatId của cellXfs chính là index cellStyleXfs → tên CellStyle
            if (name.Replace(" ", "").ToLowerInvariant() != want) return RuleResult.Fail(r.Type, r.Str("name"), name, c);
        }
        return RuleResult.Ok(r.Type);
    }

    // Giống định dạng sheet khác
    private RuleResult CellStyleSame(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        // Without "as_sheet", the reference cell is looked up on the rule's own sheet.
        if (FindSheet(r.Str("as_sheet") ?? r.Str("sheet")) is not { } asSheet)
            return RuleResult.Fail(r.Type, r.Str("as_sheet"), null, "Không có sheet");
        var (_, other) = asSheet;
        var refFmt = FormatOf(GetCell(other, r.Str("as") ?? ""));
        foreach (var c in ExpandRange(r.Str("range") ?? r.Str("cell") ?? ""))
            if (StyleKey(FormatOf(GetCell(wsp, c))!) != StyleKey(refFmt!))
                return RuleResult.Fail(r.Type, $"giống {r.Str("as")}", "khác", c);
        return RuleResult.Ok(r.Type);
    }

    // Chart: số chuỗi tối thiểu
    private RuleResult ChartSeriesCountMin(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var cp = ChartAt(wsp, r);
        if (cp == null) return RuleResult.Fail(r.Type, "chart", null, "Không có biểu đồ");
        int n = SeriesOf(cp).Count();
        // Without "min" the threshold is 1, while the failure text then shows "≥" with no number.
        if (n < (r.Int("min") ?? 1)) return RuleResult.Fail(r.Type, $"≥{r.Int("min")}", n.ToString());
        return RuleResult.Ok(r.Type, n.ToString());
    }

    // Drawing có hyperlink (hyperlink ảnh)
    private RuleResult ImageHyperlink(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var dp = wsp.DrawingsPart;
        if (dp == null) return RuleResult.Fail(r.Type, "ảnh", null, "Không có ảnh");
        foreach (var hl in dp.WorksheetDrawing.Descendants<Drawing.HyperlinkOnClick>())
        {
            // The click hyperlink's relationship id is resolved against the drawing part's
            // hyperlink relationships to get its URI; an unresolved id gives an empty string.
            string u = hl.Id != null
                ? (dp.HyperlinkRelationships.FirstOrDefault(x => x.Id == hl.Id!.Value)?.Uri?.ToString() ?? "")
                : "";
            var target = r.Str("target");
            // With no "target", the first image hyperlink passes whatever its URI; otherwise the
            // URI must contain the target, ignoring case.
            if (target == null || u.Contains(target, StringComparison.OrdinalIgnoreCase))
                return RuleResult.Ok(r.Type, u);
        }
        return RuleResult.Fail(r.Type, r.Str("target") ?? "hyperlink", null, "Ảnh chưa có liên kết");
    }

    // Ô có công thức (huấn luyện: phải dùng SUMIF… chứ không nhập số)
    private RuleResult CellHasFormula(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        foreach (var c in ExpandRange(r.Str("range") ?? r.Str("cell") ?? ""))
            if (GetCell(wsp, c)?.CellFormula == null) return RuleResult.Fail(r.Type, "công thức", "không", c);
        return RuleResult.Ok(r.Type);
    }

    // Nội dung ô chứa chuỗi (vd text sự kiện trong filter)
    private RuleResult CellTextContains(Rule r)
    {
        var found = RequireSheet(r, out var err);
        if (err != null) return err;
        var (_, wsp) = found!.Value;
        var txt = CellText(GetCell(wsp, r.Str("cell") ?? ""));
        // The text is searched ignoring case, and a missing "contains" argument is an empty
        // needle, which any cell text contains.
        if (!txt.Contains(r.Str("contains") ?? "", StringComparison.OrdinalIgnoreCase))
            return RuleResult.Fail(r.Type, r.Str("contains"), txt);
        return RuleResult.Ok(r.Type, txt);
    }
}
