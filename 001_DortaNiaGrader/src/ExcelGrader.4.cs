/*
 * These are grading checks that each take a Rule, read one aspect of a sheet's layout, view or
 * print settings through the Open XML SDK, and return a RuleResult that passes, or fails with
 * expected and actual text. Most checks first call RequireSheet, which yields either the sheet and
 * its part or a ready failure that is returned at once. Optional rule keys are compared only when
 * present. When an attribute is absent, the code substitutes a fixed default such as portrait,
 * zoom 100 or visible gridlines, so a missing element compares the same as one left at that value.
 */
namespace DortaNia.Grader;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

public sealed partial class ExcelGrader : IDisposable
{
    // ===== tab color: đổi màu tab =====

    private RuleResult TabColor(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        var tc = ws.Value.sp.Worksheet.SheetProperties?.TabColor;
        if (tc == null)
            return RuleResult.Fail(r.Type, r.Str("color") ?? "màu", null, "Chưa đổi màu tab");
        // With no Rgb value, hex becomes "theme" followed by the theme index, for example
        // "theme4". Both sides pass through Rgb6 before Eq compares them.
        string hex = tc.Rgb?.Value ?? ("theme" + tc.Theme?.Value);
        if (r.Str("color") is { } want && !Eq(Rgb6(hex), Rgb6(want)))
            return RuleResult.Fail(r.Type, want, hex);
        return RuleResult.Ok(r.Type, hex);
    }

    private RuleResult SheetHidden(Rule r)
    {
        var s = Sheets.FirstOrDefault(x => Eq(x.Name!, r.Str("name")));
        if (s == null) return RuleResult.Fail(r.Type, r.Str("name"), null, "Không có sheet");
        // A sheet counts as hidden when it is either Hidden or VeryHidden. A sheet with no State
        // attribute counts as visible.
        bool hidden = s.State?.Value is SheetStateValues v &&
                      (v == SheetStateValues.Hidden || v == SheetStateValues.VeryHidden);
        // Without an expect key, the rule checks that the sheet is hidden.
        bool expect = r.Bool("expect") ?? true;
        return hidden == expect ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, expect ? "ẩn" : "hiện", hidden ? "ẩn" : "hiện");
    }

    private RuleResult SheetOrder(Rule r)
    {
        var names = r.StrList("names");
        var actual = Sheets.Select(x => x.Name?.Value ?? "").ToList();
        // The listed names are checked only as a prefix of the actual order, so extra trailing
        // sheets are allowed. For example, names A,B against A,B,C passes, while against A alone
        // it fails at i=1 because i reaches actual.Count.
        for (int i = 0; i < names.Count; i++)
            if (i >= actual.Count || !Eq(actual[i], names[i]))
                return RuleResult.Fail(r.Type, string.Join(",", names), string.Join(",", actual));
        return RuleResult.Ok(r.Type, string.Join(",", actual));
    }

    private RuleResult PrintTitles(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        // The position in Sheets is what LocalSheetId holds on a sheet-scoped defined name, so it
        // picks out this sheet's Print_Titles among those of other sheets.
        var idx = Sheets.ToList().FindIndex(x => Eq(x.Name!, ws.Value.sheet.Name!));  // Print_Titles là defined name cục bộ sheet
        var dn = _wb.Workbook.DefinedNames?.Elements<DefinedName>()
            .FirstOrDefault(d => Eq(d.Name!, "_xlnm.Print_Titles") && d.LocalSheetId?.Value == (uint)idx);
        if (dn == null)
            return RuleResult.Fail(r.Type, r.Str("rows") ?? r.Str("cols"), null, "Chưa đặt Print Titles");
        // Dollar signs are stripped from both sides, so "1:2" matches "$1:$2". The test is a
        // case-insensitive substring match, so rows and cols can each match part of a combined
        // value such as "Sheet1!$1:$2,$A:$B".
        var val = dn.Text.Replace("$", "");
        if (r.Str("rows") is { } wr && !val.Contains(wr.Replace("$", ""), StringComparison.OrdinalIgnoreCase))
            return RuleResult.Fail(r.Type, wr, dn.Text);
        if (r.Str("cols") is { } wc && !val.Contains(wc.Replace("$", ""), StringComparison.OrdinalIgnoreCase))
            return RuleResult.Fail(r.Type, wc, dn.Text);
        return RuleResult.Ok(r.Type, dn.Text);
    }

    private RuleResult PageSetup(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        var w = ws.Value.sp.Worksheet;
        // A missing PageSetup or attribute reads as portrait, fit width and height 1, and paper
        // size 1.
        var ps = w.GetFirstChild<PageSetup>();
        if (r.Str("orientation") is { } want &&
            !Eq(ps?.Orientation?.InnerText ?? "portrait", want))
            return RuleResult.Fail(r.Type, want, ps?.Orientation?.InnerText ?? "portrait");
        // The fit-to-page flag is read from SheetProperties/PageSetupProperties, not from
        // PageSetup, and defaults to false.
        if (r.Bool("fit_to_page") is { } ftp && (w.SheetProperties?.PageSetupProperties?.FitToPage?.Value ?? false) != ftp)
            return RuleResult.Fail(r.Type, "fitToPage=" + ftp, "fitToPage=" + (w.SheetProperties?.PageSetupProperties?.FitToPage?.Value ?? false));
        if (r.Int("fit_width") is { } fw && (int)(ps?.FitToWidth?.Value ?? 1u) != fw)
            return RuleResult.Fail(r.Type, "fitToWidth=" + fw, "fitToWidth=" + (ps?.FitToWidth?.Value ?? 1));
        if (r.Int("fit_height") is { } fh && (int)(ps?.FitToHeight?.Value ?? 1u) != fh)
            return RuleResult.Fail(r.Type, "fitToHeight=" + fh, "fitToHeight=" + (ps?.FitToHeight?.Value ?? 1));
        if (r.Int("paper_size") is { } paper && (int)(ps?.PaperSize?.Value ?? 1u) != paper)
            return RuleResult.Fail(r.Type, "paperSize=" + paper, "paperSize=" + (ps?.PaperSize?.Value ?? 1));
        return RuleResult.Ok(r.Type);
    }

    private RuleResult PrintOptions(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        // Every print option that is absent, including a missing PrintOptions element, compares as
        // false.
        var po = ws.Value.sp.Worksheet.GetFirstChild<PrintOptions>();
        if (r.Bool("gridlines") is { } gl && (po?.GridLines?.Value ?? false) != gl)
            return RuleResult.Fail(r.Type, "gridlines=" + gl, "gridlines=" + (po?.GridLines?.Value ?? false));
        if (r.Bool("headings") is { } hd && (po?.Headings?.Value ?? false) != hd)
            return RuleResult.Fail(r.Type, "headings=" + hd, "headings=" + (po?.Headings?.Value ?? false));
        if (r.Bool("center_h") is { } ch && (po?.HorizontalCentered?.Value ?? false) != ch)
            return RuleResult.Fail(r.Type, "centerH=" + ch, "centerH=" + (po?.HorizontalCentered?.Value ?? false));
        if (r.Bool("center_v") is { } cv && (po?.VerticalCentered?.Value ?? false) != cv)
            return RuleResult.Fail(r.Type, "centerV=" + cv, "centerV=" + (po?.VerticalCentered?.Value ?? false));
        return RuleResult.Ok(r.Type);
    }

    private RuleResult SheetView(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        var v = ViewOf(ws.Value.sp);
        // Absent view values default to gridlines shown, formulas hidden, zoom 100 and view
        // "normal".
        if (r.Bool("show_gridlines") is { } gl && (v?.ShowGridLines?.Value ?? true) != gl)
            return RuleResult.Fail(r.Type, "gridlines=" + gl, "gridlines=" + (v?.ShowGridLines?.Value ?? true));
        if (r.Bool("show_formulas") is { } sf && (v?.ShowFormulas?.Value ?? false) != sf)
            return RuleResult.Fail(r.Type, "showFormulas=" + sf, "showFormulas=" + (v?.ShowFormulas?.Value ?? false));
        if (r.Int("zoom") is { } z && (int)(v?.ZoomScale?.Value ?? 100u) != z)
            return RuleResult.Fail(r.Type, "zoom=" + z, "zoom=" + (v?.ZoomScale?.Value ?? 100));
        if (r.Str("view") is { } vw && !Eq(v?.View?.InnerText ?? "normal", vw))
            return RuleResult.Fail(r.Type, vw, v?.View?.InnerText ?? "normal");
        return RuleResult.Ok(r.Type);
    }

    private RuleResult HyperlinkExists(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        var h = ws.Value.sp.Worksheet.Descendants<Hyperlink>()
            .FirstOrDefault(x => Eq(x.Reference!, r.Str("cell")));
        if (h == null) return RuleResult.Fail(r.Type, r.Str("cell"), null, "Không có hyperlink");
        // A link with an Id points outside the workbook, and its Uri comes from the part's
        // hyperlink relationships. Otherwise Location holds an in-workbook target. The wanted
        // target only has to appear as a case-insensitive substring.
        string target = h.Id != null
            ? ws.Value.sp.HyperlinkRelationships.FirstOrDefault(x => x.Id == h.Id)?.Uri?.ToString() ?? ""
            : h.Location?.Value ?? "";
        if (r.Str("target") is { } want && !target.Contains(want, StringComparison.OrdinalIgnoreCase))
            return RuleResult.Fail(r.Type, want, target);
        return RuleResult.Ok(r.Type, target);
    }

    private RuleResult SparklineExists(Rule r)
    {
        var ws = RequireSheet(r, out var fail);
        if (fail != null) return fail;
        // đi tìm element local-name = "sparklineGroup" (không phụ thuộc namespace)
        var groups = ws.Value.sp.Worksheet.Descendants()
            .Where(e => e.LocalName == "sparklineGroup").ToList();
        if (groups.Count == 0)
            return RuleResult.Fail(r.Type, "sparkline", null, "Không có sparkline");
        foreach (var g in groups)
        {
            // GetAttributes yields structs, so a missing type attribute gives a default whose
            // Value is null, and the group is then treated as "line".
            var type = g.GetAttributes().FirstOrDefault(a => a.LocalName == "type").Value ?? "line";
            var cells = g.Descendants().Where(e => e.LocalName == "sqref").Select(e => e.InnerText).ToList();
            if (r.Str("kind") is { } k && !Eq(type, k)) continue;
            // Every cell of the expanded range must equal some sqref text. Groups failing the kind
            // or range filter are skipped, and the first group passing both wins.
            if (r.Str("range") is { } rg &&
                !ExpandRange(rg).All(c => cells.Any(x => Eq(x, c))))
                continue;
            return RuleResult.Ok(r.Type, type + "@" + string.Join(",", cells));
        }
        // The failure reports how many groups exist, none of which matched the filters.
        return RuleResult.Fail(r.Type, (r.Str("kind") ?? "sparkline") + "@" + r.Str("range"),
            groups.Count + " nhóm khác");
    }
}
