/*
 * Grades an .xlsx workbook against rule specs: it opens the package read-only, loads the
 * shared-string table once, and hands each rule to Check, which picks a checker by the rule's
 * Type. Each checker locates its sheet, cells, styles or tables in the OpenXML parts and returns
 * an Ok or Fail RuleResult carrying the expected and actual text. Formulas are compared after
 * NormFormula, and children of shared formulas are rebuilt by shifting the master formula. A-1
 * helpers convert between column letters and numbers and expand ranges row by row.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Table = DocumentFormat.OpenXml.Spreadsheet.Table;
using TableStyleInfo = DocumentFormat.OpenXml.Spreadsheet.TableStyleInfo;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable
{
    private readonly SpreadsheetDocument _doc;
    private readonly WorkbookPart _wb;
    /// <summary>
    /// Shared strings indexed by the number stored in a cell; InnerText joins all rich-text runs of
    /// an item.
    /// </summary>
    private readonly string[] _sst;          // shared strings
    /// <summary>
    /// Non-null only when the path constructor opened the stream, so Dispose never closes a
    /// caller's stream.
    /// </summary>
    private readonly Stream? _ownedStream;

    public ExcelGrader(string path) : this(File.OpenRead(path), true) { }
    public ExcelGrader(Stream stream) : this(stream, false) { }

    private ExcelGrader(Stream stream, bool ownsStream)
    {
        _ownedStream = ownsStream ? stream : null;
        // The document is opened read-only. The stream is disposed by Dispose only when this class
        // opened it from a path, or here when the file cannot be read as a workbook.
        try
        {
            _doc = SpreadsheetDocument.Open(stream, false);
            _wb = _doc.WorkbookPart ?? throw new InvalidDataException("Không có WorkbookPart");
            _sst = _wb.SharedStringTablePart?.SharedStringTable
                ?.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray() ?? Array.Empty<string>();
        }
        catch { _ownedStream?.Dispose(); throw; }
    }

    /// <summary>
    /// The document is disposed before the stream it reads from.
    /// </summary>
    public void Dispose() { _doc.Dispose(); _ownedStream?.Dispose(); }

    public static ProjectResult GradeFile(string path, IEnumerable<TaskSpec> tasks)
    {
        // The using block closes both the document and the file once grading returns or throws.
        using var g = new ExcelGrader(path);
        return g.Grade(tasks);
    }

    /// <summary>
    /// Check is passed as the per-rule callback, so GraderCore decides the order and scoring of
    /// rules.
    /// </summary>
    public ProjectResult Grade(IEnumerable<TaskSpec> tasks) => GraderCore.Grade(tasks, Check);

    /// <summary>
    /// Any Type not listed here falls through to CheckExtra.
    /// </summary>
    public RuleResult Check(Rule r) => r.Type switch
    {
        "cell_formula" => CellFormula(r),
        "cell_value" => CellValue(r),
        "range_formula_fill" => RangeFormulaFill(r),
        "number_format" => NumberFormat(r),
        "sheet_exists" => SheetExists(r),
        "sheet_renamed" => SheetRenamed(r),
        "table_total_row" => TableTotalRow(r),
        "table_style_option" => TableStyleOption(r),
        "named_range" => NamedRange(r),
        "header_footer" => HeaderFooter(r),
        "print_area" => PrintArea(r),
        "conditional_formatting" => ConditionalFormatting(r),
        "cell_alignment" => CellAlignment(r),
        "cell_style" => CellStyle(r),
        "hyperlink_absent" => HyperlinkAbsent(r),
        "doc_property" => DocProperty(r),
        "chart_exists" => ChartExists(r),
        "chart_series_count" => ChartSeriesCount(r),
        "chart_series_ref" => ChartSeriesRef(r),
        "chart_style" => ChartStyle(r),
        "chart_title" => ChartTitle(r),
        "row_values" => RowValues(r),
        _ => CheckExtra(r),
    };

    // ---------------- công thức ----------------
    private static bool Eq(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// So sánh công thức: bỏ dấu '=' đầu, khoảng trắng và dấu $, viết hoa.
    public static string NormFormula(string? f)
        => Regex.Replace((f ?? "").TrimStart('='), @"[\s$]", "").ToUpperInvariant();

    /// <summary>
    /// Yields nothing when the workbook has no Sheets element.
    /// </summary>
    private IEnumerable<Sheet> Sheets => _wb.Workbook.Sheets?.Elements<Sheet>() ?? [];

    private (Sheet sheet, WorksheetPart sp)? FindSheet(string? name)
    {
        // Names are matched trimmed and case-insensitively, so " data " finds "Data".
        var s = Sheets.FirstOrDefault(x => Eq(x.Name, name));
        var rid = s?.Id?.Value;
        if (rid == null) return null;
        // A sheet whose relationship points to something other than a WorksheetPart, such as a
        // chartsheet, counts as not found.
        return _wb.GetPartById(rid) is WorksheetPart wp ? (s!, wp) : null;
    }

    /// <summary>
    /// Callers return fail when it is non-null, so the null-forgiving access to the result after
    /// that check is reached only with a found sheet.
    /// </summary>
    private (Sheet sheet, WorksheetPart sp)? RequireSheet(Rule r, out RuleResult? fail)
    {
        var sheet = r.Str("sheet");
        var f = FindSheet(sheet!);
        fail = f == null ? RuleResult.Fail(r.Type, sheet, null, "Không có sheet") : null;
        return f;
    }

    /// <summary>
    /// Scans every cell of the sheet; a cell that is absent from the XML gives null.
    /// </summary>
    private Cell? GetCell(WorksheetPart wp, string address)
        => wp.Worksheet.Descendants<Cell>().FirstOrDefault(c => Eq(c.CellReference, address));

    private string CellText(Cell? c)
    {
        if (c == null) return "";
        // An index past the end of the table falls through and returns the raw index text.
        if (c.DataType?.Value == CellValues.SharedString && int.TryParse(c.CellValue?.Text, out var i) && i < _sst.Length)
            return _sst[i];
        if (c.DataType?.Value == CellValues.InlineString) return c.InlineString?.InnerText ?? "";
        // Numbers, booleans and cached formula results come back as their stored text, for example
        // "1" for TRUE.
        return c.CellValue?.Text ?? "";
    }

    private string? FormulaOf(WorksheetPart wp, Cell c)
    {
        var f = c.CellFormula;
        if (f == null) return null;
        // The master cell of a shared formula, or a plain formula, carries its own text.
        if (!string.IsNullOrEmpty(f.Text)) return f.Text;
        if (f.FormulaType?.Value == CellFormulaValues.Shared && f.SharedIndex != null)
        {
            // A child of a shared formula has only the shared index; its text comes from the cell
            // with the same index that has text, shifted from that cell's address to this one.
            var master = wp.Worksheet.Descendants<Cell>().FirstOrDefault(m =>
                m.CellFormula?.SharedIndex?.Value == f.SharedIndex.Value && !string.IsNullOrEmpty(m.CellFormula.Text));
            if (master?.CellReference?.Value is { } from && c.CellReference?.Value is { } to)
                return ShiftFormula(master.CellFormula!.Text, from, to);
        }
        // With no master found, the empty or null text is returned as stored.
        return f.Text;
    }

    /// <summary>Dịch tham chiếu tương đối (công thức lưu trong shared-formula dùng relative).</summary>
    public static string ShiftFormula(string formula, string from, string to)
    {
        var (c0, r0) = SplitRef(from);
        var (c1, r1) = SplitRef(to);
        // From C2 to E5 gives dc = 2 and dr = 3, so a relative column D becomes F and a relative
        // row 7 becomes 10.
        int dc = c1 - c0, dr = r1 - r0;
        return RefRx.Replace(formula, m =>
        {
            // Groups 1 and 3 are the optional '$' markers; a marked column or row is kept as
            // written.
            var col = m.Groups[1].Value == "$" ? m.Groups[2].Value : ColName(ColIndex(m.Groups[2].Value) + dc);
            var row = m.Groups[3].Value == "$" ? m.Groups[4].Value : (int.Parse(m.Groups[4].Value) + dr).ToString();
            return m.Groups[1].Value + col + m.Groups[3].Value + row;
        });
    }

    public static (int col, int row) SplitRef(string a1)
    {
        // Dollar signs and letter case are ignored; input that is not a plain A1 reference leaves
        // group 2 empty, and int.Parse then throws.
        var m = Regex.Match(a1.Replace("$", ""), @"^([A-Z]+)(\d+)$", RegexOptions.IgnoreCase);
        return (ColIndex(m.Groups[1].Value.ToUpperInvariant()), int.Parse(m.Groups[2].Value));
    }

    public static int ColIndex(string col)
    {
        int n = 0;
        // Base-26 with no zero digit: "AB" gives 1 × 26 + 2 = 28.
        foreach (var ch in col.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
        return n;
    }

    public static string ColName(int idx)
    {
        string s = "";
        // The decrement before each digit undoes the missing zero: 28 gives idx 27, so 'B' and idx
        // 1, then 'A', building "AB".
        while (idx > 0) { idx--; s = (char)('A' + idx % 26) + s; idx /= 26; }
        return s;
    }

    public static IEnumerable<string> ExpandRange(string range)
    {
        var parts = range.Replace("$", "").Split(':');
        var (c1, r1) = SplitRef(parts[0]);
        var (c2, r2) = parts.Length > 1 ? SplitRef(parts[1]) : (c1, r1);
        // Corners may be given in any order; "B3:A2" yields A2, B2, A3, B3, and a single cell
        // yields only itself.
        for (int r = Math.Min(r1, r2); r <= Math.Max(r1, r2); r++)
            for (int c = Math.Min(c1, c2); c <= Math.Max(c1, c2); c++)
                yield return ColName(c) + r;
    }

    private static bool RangeCovers(string ranges, string target)
    {
        var want = ExpandRange(target).ToHashSet();
        // ranges is a space-separated list such as "A1:B2 D4"; that list covers "B1:B2" but not
        // "B1:C1".
        var have = ranges.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(ExpandRange).ToHashSet();
        return want.IsSubsetOf(have);
    }

    // ---------------- định dạng số ----------------
    private CellFormat? FormatOf(Cell? c)
    {
        var styles = _wb.WorkbookStylesPart?.Stylesheet.CellFormats;
        // A missing cell or one with no style index uses the first CellFormat.
        int idx = (int)(c?.StyleIndex?.Value ?? 0);
        return styles?.Elements<CellFormat>().ElementAtOrDefault(idx);
    }

    private string NumFmtCode(CellFormat? f)
    {
        var id = (int)(f?.NumberFormatId?.Value ?? 0);
        var code = _wb.WorkbookStylesPart?.Stylesheet.NumberingFormats
            ?.Elements<NumberingFormat>().FirstOrDefault(n => n.NumberFormatId?.Value == id)?.FormatCode?.Value;
        // Ids missing from both give "", which Category reports as "number".
        return code ?? BuiltInNumFmt(id);
    }

    private static string BuiltInNumFmt(int id) => id switch
    {
        0 => "General", 1 => "0", 2 => "0.00", 3 => "#,##0", 4 => "#,##0.00",
        9 => "0%", 10 => "0.00%", 11 => "0.00E+00", 14 => "m/d/yyyy", 15 => "d-mmm-yy",
        16 => "d-mmm", 17 => "mmm-yy", 18 => "h:mm AM/PM", 19 => "h:mm:ss AM/PM", 20 => "h:mm", 21 => "h:mm:ss",
        22 => "m/d/yyyy h:mm", 37 => "#,##0 ;(#,##0)", 38 => "#,##0 ;[Red](#,##0)",
        39 => "#,##0.00;(#,##0.00)", 40 => "#,##0.00;[Red](#,##0.00)",
        44 => "_(\"$\"* #,##0.00_)", 45 => "mm:ss", 46 => "[h]:mm:ss", 47 => "mmss.0",
        48 => "##0.0E+0", 49 => "@", _ => ""
    };

    private static string Category(string code)
    {
        // A locale tag such as [$-409] names no currency, and an AM/PM marker is no date part, so
        // both are dropped first: "[$-409]m/d/yyyy" is a date and "h:mm AM/PM" a time.
        var c = Regex.Replace(code.ToLowerInvariant(), @"\[\$-[^\]]*\]|\s*(am/pm|a/p)", "");
        // The order matters. A currency tag such as [$€-407] can hold 'd' or 'y', so the percent
        // and currency tests run before date, and date runs before time.
        if (c.Contains('%')) return "percent";
        // The '₫' test marks a dong symbol written directly as currency.
        if (c.Contains('$') || c.Contains('₫') || c.Contains("[$")) return "currency";
        // The separator after the d/m/y run is what sets "d-mmm-yy" apart from a plain "0.00".
        if (Regex.IsMatch(c, @"[dmy]{1,4}[/\-\. ]") || c.Contains("yy")) return "date";
        if (c.Contains('h') && c.Contains(':')) return "time";
        if (c == "general") return "general";
        if (c == "@") return "text";
        return "number";
    }

    // ================= KiỂM TRA =================

    private RuleResult CellFormula(Rule r)
    {
        var sh = RequireSheet(r, out var f); if (f != null) return f;
        var c = GetCell(sh!.Value.Item2, r.Str("cell")!);
        // A missing cell and a cell without a formula both give null, which NormFormula turns into
        // "".
        var actual = c == null ? null : FormulaOf(sh.Value.Item2, c);
        // expect and expect_any_of are pooled; matching any one entry passes, and an empty pool
        // always fails.
        var expect = r.StrList("expect").Concat(r.StrList("expect_any_of")).ToList();
        var fn = r.Str("contains_function");
        if (fn != null)
        {
            // Looking for "SUM(" in "=SUMIF(A:A,1)" fails, because the name must be followed
            // directly by the bracket.
            bool ok = NormFormula(actual).Contains(fn.ToUpperInvariant() + "(");
            return ok ? RuleResult.Ok(r.Type, actual) : RuleResult.Fail(r.Type, $"hàm {fn}", actual);
        }
        bool eq = expect.Any(e => NormFormula(e) == NormFormula(actual));
        return eq ? RuleResult.Ok(r.Type, actual) : RuleResult.Fail(r.Type, string.Join(" | ", expect), actual);
    }

    private RuleResult CellValue(Rule r)
    {
        var sh = RequireSheet(r, out var f); if (f != null) return f;
        var c = GetCell(sh!.Value.Item2, r.Str("cell")!);
        var actual = CellText(c);
        var expect = r.Str("expect") ?? "";
        // Default tolerance 0.0001: expecting "3.1416" accepts a stored 3.14159.
        var tol = r.Num("tolerance") ?? 0.0001;
        // The numeric comparison is used only when both texts parse under the invariant culture;
        // otherwise the texts are compared trimmed and case-insensitively.
        if (double.TryParse(expect, NumberStyles.Any, CultureInfo.InvariantCulture, out var e1) && double.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out var e2))
            return Math.Abs(e1 - e2) <= tol ? RuleResult.Ok(r.Type, actual) : RuleResult.Fail(r.Type, expect, actual);
        return Eq(expect, actual) ? RuleResult.Ok(r.Type, actual) : RuleResult.Fail(r.Type, expect, actual);
    }

    private RuleResult RangeFormulaFill(Rule r)
    {
        var sh = RequireSheet(r, out var f); if (f != null) return f;
        var pattern = r.Str("pattern") ?? "";
        var range = r.Str("range") ?? "";
        var parts = ExpandRange(range);
        // xác định ô gốc
        var first = range.Split(':')[0];
        // The first corner as written is the origin for shifting, not necessarily the top-left
        // cell.
        var (c0, r0) = SplitRef(first);
        foreach (var addr in parts)
        {
            var (c, row) = SplitRef(addr);
            // With {r}/{c} placeholders each cell gets its own text; otherwise, for pattern
            // "=B2*C2" over D2:D4, cell D3 expects "=B3*C3".
            var expectText = pattern.Contains("{r}") || pattern.Contains("{c}")
                ? pattern.Replace("{r}", row.ToString()).Replace("{c}", ColName(c))
                : ShiftFormula(pattern, ColName(c0) + r0, addr);
            var cell = GetCell(sh!.Value.Item2, addr);
            var actual = cell == null ? null : FormulaOf(sh.Value.Item2, cell);
            // The check stops at the first mismatching cell and reports its address.
            if (NormFormula(actual) != NormFormula(expectText))
                return RuleResult.Fail(r.Type, expectText, actual, $"Sai tại {addr}");
        }
        return RuleResult.Ok(r.Type);
    }

    private RuleResult NumberFormat(Rule r)
    {
        var sh = RequireSheet(r, out var fail); if (fail != null) return fail;
        var want = r.Str("format");       // định dạng chính xác (vd "dd/mm/yyyy")
        var cat = r.Str("category");      // hoặc phân loại (date/currency/percent)
        // range is used when present, otherwise cell.
        foreach (var addr in ExpandRange(r.Str("range") ?? r.Str("cell") ?? ""))
        {
            var code = NumFmtCode(FormatOf(GetCell(sh!.Value.Item2, addr)));
            // An exact format, when given, overrides category; format codes are compared trimmed
            // and case-insensitively.
            bool ok = want != null ? Eq(code, want) : Eq(Category(code), cat);
            if (!ok) return RuleResult.Fail(r.Type, want ?? cat, code, $"Sai tại {addr}");
        }
        return RuleResult.Ok(r.Type);
    }

    private RuleResult SheetExists(Rule r)
    {
        var f = FindSheet(r.Str("name")!);
        return f == null ? RuleResult.Fail(r.Type, r.Str("name"), string.Join(", ", Sheets.Select(x => x.Name?.Value))) : RuleResult.Ok(r.Type);
    }

    private RuleResult SheetRenamed(Rule r)
    {
        // index is 1-based and defaults to the first sheet; an out-of-range index gives a null
        // name.
        var idx = (r.Int("index") ?? 1) - 1;
        var name = Sheets.ElementAtOrDefault(idx)?.Name?.Value;
        return Eq(name, r.Str("name")) ? RuleResult.Ok(r.Type, name) : RuleResult.Fail(r.Type, r.Str("name"), name);
    }

    private IEnumerable<Table> TablesOf(WorksheetPart wp, string? name = null)
    {
        // A table matches when either its Name or its DisplayName equals the requested name; no
        // name selects all tables on the sheet.
        foreach (var part in wp.TableDefinitionParts)
            if (part.Table is { } t && (name == null || Eq(t.Name, name) || Eq(t.DisplayName, name)))
                yield return t;
    }

    private RuleResult TableTotalRow(Rule r)
    {
        var sh = RequireSheet(r, out var fail); if (fail != null) return fail;
        var tables = TablesOf(sh!.Value.Item2, r.Str("table")).ToList();
        if (tables.Count == 0) return RuleResult.Fail(r.Type, "bảng", null, "Không có bảng");
        var col = r.Str("column");
        var fn = r.Str("function");
        foreach (var t in tables)
        {
            // Tables whose totals row is neither shown nor counted are skipped.
            if ((t.TotalsRowShown?.Value != true) && (t.TotalsRowCount?.Value ?? 0) == 0) continue;
            // With no column given, the first table column is checked.
            var tc = t.TableColumns?.Elements<TableColumn>().FirstOrDefault(c => col == null || Eq(c.Name, col));
            // The built-in function name, such as "sum", matches case-insensitively; a totals row
            // with only a formula reports "custom".
            var got = tc?.TotalsRowFunction?.InnerText
                      ?? (tc?.TotalsRowFormula != null ? "custom" : null);
            if (fn == null || Eq(got, fn)) return RuleResult.Ok(r.Type, got);
            // hàm tự viết (custom) tính đúng nhưng khác chữ — vd "=SUM(Table1[Revenue])" thay vì SUM
            if (Eq(got, "custom") && tc?.TotalsRowFormula?.Text is { } custom
                && TotalFormulaMatches(custom, fn, tc.Name?.Value))
                return RuleResult.Ok(r.Type, $"custom: {custom}");
            // Only the first table with a totals row is judged; the remaining tables are never
            // looked at.
            return RuleResult.Fail(r.Type, fn, got == "custom" ? $"custom: {tc?.TotalsRowFormula?.Text}" : got);
        }
        // Reached only when none of the matching tables has a totals row.
        return RuleResult.Fail(r.Type, "Total Row bật", "tắt");
    }
}
