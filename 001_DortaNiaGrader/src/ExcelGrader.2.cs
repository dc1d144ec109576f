/*
 * Grading checks over an Open XML spreadsheet: each rule method reads its parameters from a Rule
 * through Str, Bool, Int or Num and returns a RuleResult built by Ok or Fail. The sheet-level
 * checks first call RequireSheet and return its error result early. They then inspect tables,
 * defined names, header/footer text, conditional formats, cell formats or hyperlinks. The workbook
 * part _wb and the package _doc are shared by the checks. The static helpers TotalFormulaMatches,
 * SplitHeader and Rgb6 normalise formula text, header sections and colour strings so they can be
 * compared.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace DortaNia.Grader;

public sealed partial class ExcelGrader : IDisposable {
    /// <summary>
    /// Tests whether a totals formula applies the named aggregate to one column, either as the
    /// plain function or as SUBTOTAL with the matching code (1–11 or the 101–111 variant). For
    /// example, fn "sum" and column "Cost" accept both "=SUBTOTAL(109,[Cost])" and
    /// "=SUM(Table1[[#Data],[Cost]])".
    /// </summary>
    private static bool TotalFormulaMatches(string formula, string fn, string column) {
        // Upper-casing and removing all whitespace make the match ignore case and spacing. The
        // column gets the same treatment and is escaped so that characters such as '.' match
        // literally.
        var t = Regex.Replace(formula.TrimStart('=').ToUpperInvariant(), @"\s+", "");
        var col = Regex.Escape((column ?? "").ToUpperInvariant().Replace(" ", ""));
        // structured ref kiểu [Cost] hoặc Table1[[#Data],[Cost]]
        var S = @"(?:[A-Z0-9_.]*\[(?:\[#DATA\],)?\[?" + col + @"\]?\])";
        // "count" maps to COUNTA (non-empty cells) while "countnums" maps to COUNT. For stddev and
        // var the .S suffix is optional, and any other fn leaves both values null.
        var (fname, code) = fn.ToLowerInvariant() switch {
            "sum" => ("SUM", "(?:9|109)"), "average" => ("AVERAGE", "(?:1|101)"),
            "count" => ("COUNTA", "(?:3|103)"), "countnums" => ("COUNT", "(?:2|102)"),
            "max" => ("MAX", "(?:4|104)"), "min" => ("MIN", "(?:5|105)"),
            "stddev" => (@"STDEV(?:\.S)?", "(?:7|107)"), "var" => (@"VAR(?:\.S)?", "(?:10|110)"),
            _ => ((string?)null, (string?)null)
        };
        if (fname == null) return false;
        // The ^…$ anchors require the whole formula to be this single call, so "SUM([COST])+1"
        // does not match.
        return Regex.IsMatch(t, $@"^(?:{fname}\({S}\)|SUBTOTAL\({code},{S}\))$");
    }

    private RuleResult TableStyleOption(Rule r) {
        // RequireSheet yields the sheet and its part, or sets e to a failure result; the early
        // return guarantees rs is non-null for the ! below.
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (_, wp) = rs!.Value;
        // Only the first table returned by TablesOf for the "table" parameter is checked.
        var t = TablesOf(wp, r.Str("table")).FirstOrDefault();
        if (t == null) return RuleResult.Fail(r.Type, "bảng", null, "Không có bảng");
        // When "value" is absent, the option is expected to be on.
        var want = r.Bool("value") ?? true;
        var si = t.TableStyleInfo;
        // A missing TableStyleInfo reads as false for the stripe and column options. A missing
        // HeaderRowCount counts as 1, so the header is shown. The filter button is simply whether
        // an AutoFilter exists, and the total row is on if either the shown flag or a non-zero row
        // count is set.
        bool? got = r.Str("option") switch {
            "row_stripes" => si?.ShowRowStripes?.Value ?? false,
            "column_stripes" => si?.ShowColumnStripes?.Value ?? false,
            "first_column" => si?.ShowFirstColumn?.Value ?? false,
            "last_column" => si?.ShowLastColumn?.Value ?? false,
            "header_row" => (t.HeaderRowCount?.Value ?? 1) != 0U,
            "filter_button" => t.AutoFilter != null,
            "total_row" => (t.TotalsRowShown?.Value ?? false) || (t.TotalsRowCount?.Value ?? 0) != 0,
            _ => null
        };
        if (got == null) return RuleResult.Fail(r.Type, r.Str("option"), null, "option không hợp lệ");
        // Both sides are reported through bool.ToString, e.g. expected "True", actual "False".
        return got == want ? RuleResult.Ok(r.Type, got.ToString()) : RuleResult.Fail(r.Type, want.ToString(), got.ToString());
    }

    private RuleResult NamedRange(Rule r) {
        // The first workbook defined name matching "name" is used; a workbook with no DefinedNames
        // also falls to the failure below.
        var dn = _wb.Workbook.DefinedNames?.Elements<DefinedName>().FirstOrDefault(d => Eq(d.Name, r.Str("name")));
        if (dn == null) return RuleResult.Fail(r.Type, r.Str("name"), null, "Không có tên");
        var refers = r.Str("refers_to");                // null = chỉ cần tồn tại
        // NormFormula is applied to both sides so that notational differences it removes do not
        // cause a mismatch.
        if (refers != null && NormFormula(dn.Text) != NormFormula(refers)) return RuleResult.Fail(r.Type, refers, dn.Text!);
        return RuleResult.Ok(r.Type, dn.Text!);
    }

    // ---------- header / footer & in ----------
    private RuleResult HeaderFooter(Rule r) {
        // Only the first HeaderFooter element and its odd-page header or footer are read; any
        // "part" other than "footer" selects the header.
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (_, wp) = rs!.Value;
        var hf = wp.Worksheet.Descendants<HeaderFooter>().FirstOrDefault();
        var text = (r.Str("part") ?? "header") == "footer" ? hf?.OddFooter?.Text : hf?.OddHeader?.Text;
        if (string.IsNullOrEmpty(text)) return RuleResult.Fail(r.Type, r.Str("part"), null, "Chưa có header/footer");
        var secs = SplitHeader(text);
        foreach (var pos in new[] { "left", "center", "right" }) {
            var want = r.Str(pos);
            if (want == null) continue;
            // Friendly names become OOXML field codes; for example, "page" becomes "&P", which
            // must appear in that section, while any other value is searched literally and
            // case-insensitively.
            string pat = want.ToLowerInvariant() switch { "filename" or "file" => "&F", "page" or "page_number" => "&P", "pages" or "num_pages" => "&N", "date" => "&D", "time" => "&T", "sheet" or "sheet_name" => "&A", "path" => "&Z", _ => want };
            // The check stops at the first section that lacks its expected text.
            if (!secs[pos].Contains(pat, StringComparison.OrdinalIgnoreCase))
                return RuleResult.Fail(r.Type, $"{pos}: {pat}", text);
        }
        return RuleResult.Ok(r.Type, text);
    }

    /// <summary>OOXML header text: &L, &C, &R chia 3 đoạn.</summary>
    public static Dictionary<string, string> SplitHeader(string text) {
        // Text before any section code goes to center. For example, "&LName&C&P&RDate" gives left
        // "Name", center "&P" and right "Date", because '&' followed by P is not a section switch
        // and is kept. Returning to a section appends to it, and the letters are matched
        // case-sensitively.
        var d = new Dictionary<string, string> { ["left"] = "", ["center"] = "", ["right"] = "" };
        string cur = "center";
        for (int i = 0; i < text.Length; i++) {
            if (text[i] == '&' && i + 1 < text.Length && "LCR".Contains(text[i + 1])) {
                cur = text[i + 1] == 'L' ? "left" : text[i + 1] == 'R' ? "right" : "center";
                // Skips the section letter so that it is not copied into the text.
                i++;
            } else d[cur] += text[i];
        }
        return d;
    }

    private RuleResult PrintArea(Rule r) {
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (s, _) = rs!.Value;
        // The Print_Area name is scoped by LocalSheetId, the zero-based position of the sheet in
        // Sheets, so the sheet is located by name to get that index.
        int idx = Sheets.ToList().FindIndex(x => Eq(x.Name, s.Name));
        var dn = _wb.Workbook.DefinedNames?.Elements<DefinedName>()
            .FirstOrDefault(d => Eq(d.Name, "_xlnm.Print_Area") && ((UInt32Value?)d.LocalSheetId)?.Value == idx);
        if (dn == null) return RuleResult.Fail(r.Type, r.Str("range"), null, "Chưa đặt Print Area");
        // Keeps the part after the last '!' and drops '$', so "Sheet1!$A$1:$D$20" becomes
        // "A1:D20"; the expected range has '$' stripped as well.
        var rng = dn.Text!.Split('!').Last().Replace("$", "");
        return Eq(rng, r.Str("range")?.Replace("$", "")) ? RuleResult.Ok(r.Type, rng) : RuleResult.Fail(r.Type, r.Str("range"), rng);
    }

    // ---------- định dạng có điều kiện ----------
    private RuleResult ConditionalFormatting(Rule r) {
        // Walks each conditionalFormatting block and each rule inside it, recording "type@sqref"
        // for the failure message. The first rule whose type equals "kind" and which passes every
        // filter actually given succeeds.
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (s, wp) = rs!.Value;
        string kind = r.Str("kind") ?? "", range = r.Str("range");
        var found = new List<string>();
        foreach (var cm in wp.Worksheet.Descendants<S.ConditionalFormatting>()) {
            string refs = cm.SequenceOfReferences?.InnerText ?? "";
            foreach (var rule in cm.Elements<S.ConditionalFormattingRule>()) {
                string type = rule.Type?.InnerText ?? "";
                found.Add($"{type}@{refs}");
                if (!Eq(type, kind)) continue;
                if (range != null && !RangeCovers(refs, range)) continue;   // a:b phải trùm ít nhất range yêu cầu
                // A rule with no Rank yields null, which never equals the requested rank.
                if (r.Int("rank") is { } rk && (int?)rule.Rank?.Value != rk) continue;
                // Missing percent and bottom attributes read as false.
                if (r.Bool("percent") is { } pc && (rule.Percent?.Value ?? false) != pc) continue;
                if (r.Bool("bottom") is { } bt && (rule.Bottom?.Value ?? false) != bt) continue;
                if (r.Str("icon_set") is { } is1 && !Eq(rule.GetFirstChild<IconSet>()?.IconSetValue?.InnerText, is1)) continue;
                if (r.Str("operator") is { } op && !Eq(rule.Operator?.InnerText, op)) continue;
                return RuleResult.Ok(r.Type, $"{type}@{refs}");
            }
        }
        // Icon Sets đôi khi được lưu trong x14 (conditionalFormatting extLst); vùng của nó là xm:sqref
        // của x14:conditionalFormatting bao ngoài, cũng phải trùm range yêu cầu.
        if (Eq(kind, "iconSet") && wp.Worksheet.Descendants<DocumentFormat.OpenXml.Office2010.Excel.ConditionalFormattingRule>()
            .Any(x => Eq(x.Type?.InnerText, "iconSet")
                && (range == null || RangeCovers(x.Parent?.GetFirstChild<DocumentFormat.OpenXml.Office.Excel.ReferenceSequence>()?.Text ?? "", range))
                && (r.Str("icon_set") == null || Eq(x.GetFirstChild<DocumentFormat.OpenXml.Office2010.Excel.IconSet>()?.IconSetTypes?.InnerText, r.Str("icon_set"))))) return RuleResult.Ok(r.Type, "iconSet (x14)");
        // Reached when nothing matched. The actual value lists every standard rule seen, e.g.
        // "cellIs@B2:B10; top10@C2:C10", but x14 rules are not included.
        return RuleResult.Fail(r.Type, kind + " trên " + range, string.Join("; ", found));
    }

    // ---------- căn chỉnh & kiểu ô ----------
    private RuleResult CellAlignment(Rule r) {
        // Checks each address in "range", or in "cell" when no range is given, and fails at the
        // first mismatch with the address as the note. A cell without alignment reads as no wrap,
        // rotation 0 and no alignment values, and only the options that are given are compared.
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (s, wp) = rs!.Value;
        foreach (var addr in ExpandRange(r.Str("range") ?? r.Str("cell") ?? "")) {
            var a = FormatOf(GetCell(wp, addr))?.Alignment;
            if (r.Bool("wrap_text") is { } wt && (a?.WrapText?.Value ?? false) != wt) return RuleResult.Fail(r.Type, "wrap=" + wt, "wrap=" + (a?.WrapText?.Value ?? false), addr);
            if (r.Int("rotation") is { } rot && (int)(a?.TextRotation?.Value ?? 0) != rot) return RuleResult.Fail(r.Type, "rotation=" + rot, "rotation=" + (a?.TextRotation?.Value ?? 0), addr);
            if (r.Str("horizontal") is { } h && !Eq(a?.Horizontal?.InnerText, h)) return RuleResult.Fail(r.Type, h, a?.Horizontal?.InnerText, addr);
            if (r.Str("vertical") is { } v && !Eq(a?.Vertical?.InnerText, v)) return RuleResult.Fail(r.Type, v, a?.Vertical?.InnerText, addr);
        }
        return RuleResult.Ok(r.Type, null);
    }

    private RuleResult CellStyle(Rule r) {
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (s, wp) = rs!.Value;
        var ss = _wb.WorkbookStylesPart?.Stylesheet;
        foreach (var addr in ExpandRange(r.Str("range") ?? r.Str("cell") ?? "")) {
            var cf = FormatOf(GetCell(wp, addr));
            // Font and fill are looked up by position from the cell format's FontId and FillId,
            // which default to index 0 when missing.
            var font = ss?.Fonts?.Elements<DocumentFormat.OpenXml.Spreadsheet.Font>().ElementAtOrDefault((int)(cf?.FontId?.Value ?? 0));
            var fill = ss?.Fills?.Elements<Fill>().ElementAtOrDefault((int)(cf?.FillId?.Value ?? 0));
            // Bold counts as on when <b> is present and its val is absent or true, so <b val="0">
            // is not bold. Because there are only two states, the actual value is reported as the
            // negation of the expected one.
            if (r.Bool("bold") is { } b && (font?.Bold != null && (font.Bold.Val?.Value ?? true)) != b) return RuleResult.Fail(r.Type, "bold=" + b, "bold=" + !b, addr);
            if (r.Bool("italic") is { } it && (font?.Italic != null && (font.Italic.Val?.Value ?? true)) != it) return RuleResult.Fail(r.Type, "italic=" + it, "italic=" + !it, addr);
            // A missing font size reads as 0, and sizes within 0.01 count as equal.
            if (r.Num("font_size") is { } fs && Math.Abs((font?.FontSize?.Val?.Value ?? 0) - fs) > 0.01) return RuleResult.Fail(r.Type, "size=" + fs, "size=" + font?.FontSize?.Val?.Value, addr);
            // Only the explicit RGB value of the pattern foreground is compared, cut to six digits
            // by Rgb6 so that "FFDCE6F1" equals "#DCE6F1".
            if (r.Str("fill") is { } fc && !Eq(Rgb6(fill?.PatternFill?.ForegroundColor?.Rgb?.Value), Rgb6(fc))) return RuleResult.Fail(r.Type, fc, fill?.PatternFill?.ForegroundColor?.Rgb?.Value, addr);
            if (r.Str("font_color") is { } col && !Eq(Rgb6(font?.Color?.Rgb?.Value), Rgb6(col))) return RuleResult.Fail(r.Type, col, font?.Color?.Rgb?.Value, addr);
        }
        return RuleResult.Ok(r.Type, null);
    }

    // ARGB (FFDCE6F1) và RGB (DCE6F1) phải coi là bằng nhau
    private static string? Rgb6(string? v) { v = v?.TrimStart('#'); return v == null || v.Length < 6 ? v : v[^6..]; }

    private RuleResult HyperlinkAbsent(Rule r) {
        var rs = RequireSheet(r, out var e);
        if (e != null) return e;
        var (s, wp) = rs!.Value;
        string? addr = r.Str("cell");
        // Any hyperlink element whose reference matches the cell address counts as a remaining
        // link.
        bool hasLink    = wp.Worksheet.Descendants<Hyperlink>().Any(h => Eq(h.Reference, addr));
        var text   = CellText(GetCell(wp, addr));
        // hyperlink đã được xoá; ô vẫn phải còn chữ (không được xoá luôn)
        if (hasLink)                       return RuleResult.Fail(r.Type, "không hyperlink", "còn hyperlink");
        // Checked after the link test, so a cell that still has a link reports the link rather
        // than the empty text.
        if (string.IsNullOrWhiteSpace(text)) return RuleResult.Fail(r.Type, "giữ text", "ô trống", "Đã xoá cả nội dung");
        return RuleResult.Ok(r.Type, text);
    }

    private RuleResult DocProperty(Rule r) {
        var p = _doc.PackageProperties;
        string name = (r.Str("name") ?? "").ToLowerInvariant();
        // Core package properties cover most names, and company and manager come from the extended
        // properties part; an unknown name gives null.
        string? v = name switch {
            "title" => p.Title, "subject" => p.Subject, "creator" or "author" => p.Creator,
            "keywords" or "tags" => p.Keywords, "status" or "content_status" => p.ContentStatus,
            "category" => p.Category, "comments" or "description" => p.Description,
            "company" => _doc.ExtendedFilePropertiesPart?.Properties?.Company?.Text,
            "manager" => _doc.ExtendedFilePropertiesPart?.Properties?.Manager?.Text,
            "lastmodifiedby" => p.LastModifiedBy,
            _ => null
        };
        // The modes are tried in order: empty, contains, expect, then plain existence. Only the
        // first parameter present is used, and empty passes when the value is null or whitespace.
        if (r.Bool("empty") == true) return !string.IsNullOrWhiteSpace(v) ? RuleResult.Fail(r.Type, "(trống)", v, "Còn thông tin cá nhân") : RuleResult.Ok(r.Type, "(trống)");
        // A null property is treated as "" and the match ignores case.
        if (r.Str("contains") is { } ct) return (v ?? "").Contains(ct, StringComparison.OrdinalIgnoreCase) ? RuleResult.Ok(r.Type, v) : RuleResult.Fail(r.Type, ct, v);
        if (r.Str("expect")   is { } ex) return Eq(v, ex) ? RuleResult.Ok(r.Type, v) : RuleResult.Fail(r.Type, ex, v);
        return string.IsNullOrWhiteSpace(v) ? RuleResult.Fail(r.Type, name, null, "Chưa đặt") : RuleResult.Ok(r.Type, v);
    }

    /// <summary>
    /// Returns the chart parts of the sheet's drawings part, or an empty sequence when the sheet
    /// has no drawings.
    /// </summary>
    private IEnumerable<ChartPart> ChartsOf(WorksheetPart wp)
        => wp.DrawingsPart?.ChartParts ?? Enumerable.Empty<ChartPart>();
}
