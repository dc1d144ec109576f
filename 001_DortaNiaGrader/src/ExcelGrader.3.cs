/*
 * Grades chart and sheet-layout rules against a workbook through the Open XML SDK. Each check
 * resolves its worksheet with RequireSheet and returns that miss result at once when one is set.
 * It then reads chart XML or worksheet elements and compares them with the rule's parameters. A
 * pass returns RuleResult.Ok with what was found; a miss returns RuleResult.Fail with the wanted
 * value, the found value and sometimes a message. CheckExtra routes a rule by its type string and
 * hands any unmatched type to CheckExtra2, while the chart checks share ChartAt and SeriesOf.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable
{
    /// <summary>
    /// The rule's "chart" number is 1-based and defaults to 1, so chart 1 is index 0; a number past
    /// the end, 0 or a negative one gives null, which callers report as a missing chart.
    /// </summary>
    private ChartPart? ChartAt(WorksheetPart wp, Rule r) => ChartsOf(wp).ElementAtOrDefault((r.Int("chart") ?? 1) - 1);

    /// <summary>
    /// Matches "ser" by local name at any depth, so series of every plot type in the chart space
    /// are taken together, whatever their namespace prefix.
    /// </summary>
    private static IEnumerable<DocumentFormat.OpenXml.OpenXmlElement> SeriesOf(ChartPart cp) =>
        cp.ChartSpace!.Descendants().Where(e => e.LocalName == "ser");

    /// <summary>
    /// Passes on the first plot-type element (local name ending in "Chart") that meets every filter
    /// given among kind, bar_dir and grouping; unset filters are skipped, so with none set any
    /// chart with a plot type passes.
    /// </summary>
    private RuleResult ChartExists(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var charts = ChartsOf(wp).ToList();
        if (charts.Count == 0) return RuleResult.Fail(r.Type, "biểu đồ", null, "Sheet không có biểu đồ");
        string? kind = r.Str("kind"), dir = r.Str("bar_dir"), group = r.Str("grouping");
        foreach (var c in charts)
        {
            var plot = c.ChartSpace!.Descendants<DocumentFormat.OpenXml.Drawing.Charts.PlotArea>().FirstOrDefault();
            // A chart without a plot area yields an empty list, so it just contributes no
            // candidates.
            var types = plot?.ChildElements.Where(e => e.LocalName.EndsWith("Chart")).ToList() ?? new();
            foreach (var t in types)
            {
                if (kind != null && !Eq(t.LocalName, kind)) continue;
                // A plot type with no barDir child gives null here, so setting bar_dir only lets
                // bar-direction types through.
                if (dir != null && !Eq(t.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.BarDirection>()?.Val?.InnerText, dir)) continue;
                if (group != null && !Eq(t.Descendants().FirstOrDefault(e => e.LocalName == "grouping")?.GetAttribute("val", "").Value, group)) continue;
                return RuleResult.Ok(r.Type, t.LocalName);
            }
        }
        // On failure the found value lists the plot types of all charts on the sheet,
        // comma-separated, so the report shows what was actually drawn.
        return RuleResult.Fail(r.Type, kind ?? "biểu đồ", string.Join(", ", charts.SelectMany(c =>
            c.ChartSpace!.Descendants<DocumentFormat.OpenXml.Drawing.Charts.PlotArea>()
                .SelectMany(p => p.ChildElements)
                .Where(e => e.LocalName.EndsWith("Chart"))
                .Select(e => e.LocalName))), null);
    }

    private RuleResult ChartSeriesCount(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var c = ChartAt(wp, r); if (c == null) return RuleResult.Fail(r.Type, "biểu đồ", null, "Không có biểu đồ");
        int n = SeriesOf(c).Count();
        // "equals" wins when present; otherwise the count must reach "min", default 1. Example: 3
        // series passes with min=2 but fails with equals=2.
        bool pass = r.Int("equals") is int eq ? n == eq : n >= (r.Int("min") ?? 1);
        return pass ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, r.Str("equals") ?? "≥" + r.Str("min"), n.ToString(), null);
    }

    private RuleResult ChartSeriesRef(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var c = ChartAt(wp, r); if (c == null) return RuleResult.Fail(r.Type, "biểu đồ", null, "Không có biểu đồ");
        var want = NormFormula(r.Str("ref"));
        // Each series becomes its values formula, else its categories formula, else an empty
        // string, so refs keeps one entry per series in order.
        var refs = SeriesOf(c).Select(s =>
            s.Descendants().FirstOrDefault(e => e.LocalName == "val")?.Descendants().FirstOrDefault(e => e.LocalName == "f")?.InnerText
            ?? s.Descendants().FirstOrDefault(e => e.LocalName == "cat")?.Descendants().FirstOrDefault(e => e.LocalName == "f")?.InnerText
            ?? "").ToList();
        // With "series" set only that 1-based series is compared, and an index past the end passes
        // null to NormFormula; without it any matching series passes.
        bool pass = r.Int("series") is int si ? NormFormula(refs.ElementAtOrDefault(si - 1)) == want : refs.Any(x => NormFormula(x) == want);
        return pass ? RuleResult.Ok(r.Type, string.Join("; ", refs)) : RuleResult.Fail(r.Type, r.Str("ref"), string.Join("; ", refs), null);
    }

    private RuleResult ChartStyle(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var c = ChartAt(wp, r); if (c == null) return RuleResult.Fail(r.Type, "biểu đồ", null, "Không có biểu đồ");
        // A missing "style" parameter compares against 0.
        int want = r.Int("style").GetValueOrDefault();
        var part = c.Parts.Select(p => p.OpenXmlPart).FirstOrDefault(p => p!.ContentType.Contains("chartstyle", StringComparison.OrdinalIgnoreCase));
        int? sid = null;
        if (part != null)
        {
            using var sr = new StreamReader(part.GetStream());
            // Reads the first numeric id attribute on a chartStyle element straight from the style
            // part's raw XML text.
            var m = Regex.Match(sr.ReadToEnd(), "chartStyle[^>]*\\sid=\"(\\d+)\"");
            if (m.Success) sid = int.Parse(m.Groups[1].Value);
        }
        var styleVals = c.ChartSpace!.Descendants().Where(e => e.LocalName == "style")
            .Select(e => int.TryParse(e.GetAttribute("val", "").Value, out var v) ? v : -1).ToList();
        // The style part id matches on its last two digits, and a c:style value matches either the
        // number or the number plus 100. Example: want 2 passes with id 202, or c:style 2 or 102.
        bool ok = (sid is int d && d % 100 == want) || styleVals.Any(v => v == want || v == 100 + want);
        string got = $"chartStyle={sid?.ToString() ?? "-"}, c:style={string.Join("/", styleVals)}";
        return ok ? RuleResult.Ok(r.Type, got) : RuleResult.Fail(r.Type, want.ToString(), got, null);
    }

    private RuleResult ChartTitle(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var c = ChartAt(wp, r); if (c == null) return RuleResult.Fail(r.Type, "biểu đồ", null, "Không có biểu đồ");
        // Only the chart's own c:chart/c:title; an axis title is no chart title.
        var title = c.ChartSpace!.GetFirstChild<DocumentFormat.OpenXml.Drawing.Charts.Chart>()?.Title;
        // Joins every text run of the title, so a title split across formatted runs is read as one
        // string.
        string text = string.Concat(title?.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(t => t.Text) ?? Enumerable.Empty<string>());
        // A title with no literal text may be linked to a cell instead, so its formula is
        // followed.
        if (string.IsNullOrEmpty(text))
        {
            var formula = title?.Descendants<DocumentFormat.OpenXml.Drawing.Charts.StringReference>().FirstOrDefault()?.Formula?.Text;
            if (formula != null)
            {
                // Accepts a single-cell reference such as Sheet1!$B$2 or 'My sheet'!B2, with
                // quotes trimmed and dollar signs optional; a range does not match and the text
                // stays empty.
                var mm = Regex.Match(formula, @"^'?(.+?)'?!\$?([A-Z]+)\$?(\d+)$");
                if (mm.Success)
                {
                    var found = FindSheet(mm.Groups[1].Value);
                    if (found != null) text = CellText(GetCell(found.Value.Item2, mm.Groups[2].Value + mm.Groups[3].Value));
                }
            }
        }
        // With no title at all the empty text is compared with "expect".
        return Eq(text, r.Str("expect")) ? RuleResult.Ok(r.Type, text) : RuleResult.Fail(r.Type, r.Str("expect"), text, null);
    }

    private RuleResult RowValues(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var want = r.StrList("expect");
        var got = ExpandRange(r.Str("range") ?? "").Select(a => CellText(GetCell(wp, a))).ToList();
        // Lengths must match, and each cell passes if Eq accepts it or both sides parse as
        // invariant-culture numbers within 1e-6. Example: "3.0" against "3" passes numerically.
        bool pass = got.Count == want.Count && got.Zip(want).All(p => Eq(p.Item1, p.Item2) ||
            (double.TryParse(p.Item1, NumberStyles.Any, CultureInfo.InvariantCulture, out var a) &&
             double.TryParse(p.Item2, NumberStyles.Any, CultureInfo.InvariantCulture, out var b) && Math.Abs(a - b) < 1e-6));
        return pass ? RuleResult.Ok(r.Type, string.Join(", ", got)) : RuleResult.Fail(r.Type, string.Join(", ", want), string.Join(", ", got), null);
    }

    private RuleResult CheckExtra(Rule r) => r.Type switch
    {
        "freeze_panes" => FreezePanes(r), "cell_merge" => CellMerge(r),
        "hidden" => Hidden(r), "column_width" => ColumnWidth(r), "row_height" => RowHeight(r),
        "tab_color" => TabColor(r), "sheet_hidden" => SheetHidden(r), "sheet_order" => SheetOrder(r),
        "print_titles" => PrintTitles(r), "page_setup" => PageSetup(r), "print_options" => PrintOptions(r),
        "sheet_view" => SheetView(r), "hyperlink_exists" => HyperlinkExists(r),
        "sparkline_exists" => SparklineExists(r), "comment_exists" => CommentExists(r),
        "data_validation" => DataValidation(r), "autofilter" => AutoFilterRule(r),
        "row_count" => RowCount(r), "cell_no_formula" => CellNoFormula(r), "cell_border" => CellBorder(r),
        "chart_axis_title" => ChartAxisTitle(r), "chart_legend" => ChartLegend(r),
        "chart_data_labels" => ChartDataLabels(r), "chart_alt_text" => ChartAltText(r),
        "table_exists" => TableExistsRule(r), "table_style" => TableStyleRule(r),
        _ => CheckExtra2(r),
    };

    /// <summary>
    /// Only the first sheet view is read.
    /// </summary>
    private SheetView? ViewOf(WorksheetPart wp) => wp.Worksheet!.GetFirstChild<SheetViews>()?.Elements<SheetView>().FirstOrDefault();

    private RuleResult FreezePanes(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var v = ViewOf(wp); var pane = v?.Pane;
        // A split pane that is not frozen fails the same way as no pane.
        if (pane == null || pane.State?.Value != PaneStateValues.Frozen) return RuleResult.Fail(r.Type, "freeze", null, "Chưa cố định");
        // VerticalSplit holds frozen rows and HorizontalSplit frozen columns; freezing at B3 gives
        // rows=2, cols=1. Absent splits count as 0, and rows and cols are checked only when the
        // rule gives them.
        int fr = (int)(pane.VerticalSplit?.Value ?? 0), fc = (int)(pane.HorizontalSplit?.Value ?? 0);
        if (r.Int("rows") is int rr && rr != fr) return RuleResult.Fail(r.Type, $"rows={rr}", $"rows={fr}", null);
        if (r.Int("cols") is int rc && rc != fc) return RuleResult.Fail(r.Type, $"cols={rc}", $"cols={fc}", null);
        return RuleResult.Ok(r.Type, $"rows={fr}, cols={fc}");
    }

    private RuleResult CellMerge(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        var merges = wp.Worksheet!.GetFirstChild<MergeCells>()?.Elements<MergeCell>().Select(m => m.Reference?.Value ?? "").ToList() ?? new List<string>();
        // Dollar signs are dropped so an absolute range matches, and the range must equal a whole
        // merge area; a sub-range of a merge fails.
        var want = (r.Str("range") ?? "").Replace("$", "");
        if (!merges.Any(m => Eq(m, want))) return RuleResult.Fail(r.Type, want, string.Join(",", merges), null);
        return RuleResult.Ok(r.Type, want);
    }

    private RuleResult Hidden(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        // "expect" defaults to true, meaning hidden.
        bool expect = r.Bool("expect") ?? true; var ws = wp.Worksheet!;
        if (r.Str("rows") is string rs)
        {
            var parts = rs.Split(':');
            // "rows" is one number or "a:b"; rows missing from the sheet XML count as visible.
            int a = int.Parse(parts[0]), b = int.Parse(parts.Length > 1 ? parts[1] : parts[0]);
            var hidden = ws.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().Where(x => x.Hidden?.Value ?? false).Select(x => (int)x.RowIndex!.Value).ToHashSet();
            for (int i = a; i <= b; i++)
                if (hidden.Contains(i) != expect) return RuleResult.Fail(r.Type, (expect ? "ẩn" : "hiện") + " hàng " + i, expect ? "hiện" : "ẩn", null);
        }
        if (r.Str("cols") is string cs)
        {
            var parts = cs.Split(':');
            int a = ColIndex(parts[0]), b = ColIndex(parts.Length > 1 ? parts[1] : parts[0]);
            var cols = ws.GetFirstChild<Columns>()?.Elements<DocumentFormat.OpenXml.Spreadsheet.Column>().ToList() ?? new List<DocumentFormat.OpenXml.Spreadsheet.Column>();
            for (int i = a; i <= b; i++)
            {
                // A column counts as hidden when any cols entry spanning it is hidden. When both
                // rows and cols are given both are checked, and the first mismatch fails naming
                // that row or column.
                var col = cols.Any(c => (int)c.Min!.Value <= i && (int)c.Max!.Value >= i && (c.Hidden?.Value ?? false));
                if (col != expect) return RuleResult.Fail(r.Type, (expect ? "ẩn" : "hiện") + " cột " + ColName(i), expect ? "hiện" : "ẩn", null);
            }
        }
        return RuleResult.Ok(r.Type, null);
    }

    private RuleResult ColumnWidth(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        // A missing "col" defaults to column A.
        int idx = ColIndex(r.Str("col") ?? "A");
        var col = wp.Worksheet!.GetFirstChild<Columns>()?.Elements<DocumentFormat.OpenXml.Spreadsheet.Column>().FirstOrDefault(c => (int)c.Min!.Value <= idx && (int)c.Max!.Value >= idx);
        double? w = col?.Width?.Value;
        // A column without an explicit width fails as default even when only "min" is set.
        if (w == null) return RuleResult.Fail(r.Type, r.Str("expect") ?? r.Str("min"), "mặc định", null);
        // Widths within 0.6 of "expect" pass: want 20 passes 20.5 but fails 20.7; "min" is then
        // checked separately.
        if (r.Num("expect") is double e && Math.Abs(w.Value - e) > 0.6) return RuleResult.Fail(r.Type, e.ToString(), w.Value.ToString("0.##"), null);
        if (r.Num("min") is double m && w.Value < m) return RuleResult.Fail(r.Type, "≥" + m, w.Value.ToString("0.##"), null);
        return RuleResult.Ok(r.Type, w.Value.ToString("0.##"));
    }

    private RuleResult RowHeight(Rule r)
    {
        var (_, wp) = RequireSheet(r, out var miss)!.Value; if (miss != null) return miss;
        // The "row" parameter defaults to 1, and a row without an explicit height fails as
        // default; tolerance and min work as for column width.
        var row = wp.Worksheet!.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().FirstOrDefault(x => (int)x.RowIndex!.Value == r.Int("row").GetValueOrDefault(1));
        double? h = row?.Height?.Value;
        if (h == null) return RuleResult.Fail(r.Type, r.Str("expect") ?? r.Str("min"), "mặc định", null);
        if (r.Num("expect") is double e && Math.Abs(h.Value - e) > 0.6) return RuleResult.Fail(r.Type, e.ToString(), h.Value.ToString("0.##"), null);
        if (r.Num("min") is double m && h.Value < m) return RuleResult.Fail(r.Type, "≥" + m, h.Value.ToString("0.##"), null);
        return RuleResult.Ok(r.Type, h.Value.ToString("0.##"));
    }
}
