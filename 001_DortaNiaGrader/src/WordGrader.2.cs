/*
 * Runs Word-document grading checks: each check takes a Rule, reads parameters through Str, Num,
 * Int or Bool, inspects the document and returns RuleResult.Ok or RuleResult.Fail with the
 * expected and actual values. The checks read the main part's body, the last section's properties,
 * header parts, styles, settings, theme and image blips through the shared members LastSection,
 * Body, Paragraphs, AllParts and _main, and compare text with the Norm and Has helpers.
 * CheckExtra2 routes a rule by its type string to one of these checks, and WrapOf gives one shared
 * name for a drawing's wrap type.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using WP = DocumentFormat.OpenXml.Wordprocessing;
using D = DocumentFormat.OpenXml.Drawing;
using Wps = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;

namespace DortaNia.Grader;

public sealed partial class WordGrader : IDisposable
{
    /// <summary>
    /// Passes when page-border visibility matches "expect", which defaults to true; the style, size
    /// and scheme checks run only when a border is visible.
    /// </summary>
    private RuleResult PageBorder(Rule r)
    {
        var borders = LastSection?.GetFirstChild<PageBorders>();
        // A border whose Val is missing still counts as visible, because a null Val is neither
        // None nor Nil.
        bool visible = borders is not null && borders.OfType<BorderType>()
            .Any(b => b.Val?.Value != BorderValues.None && b.Val?.Value != BorderValues.Nil);
        bool expect = r.Bool("expect") ?? true;
        if (visible != expect) return RuleResult.Fail(r.Type, expect ? "có viền trang" : "không", visible ? "có" : "không");
        if (visible)
        {
            string? style = r.Str("style");
            // The style, size and scheme checks each pass if any one border side matches. They
            // need not be the same side.
            if (style != null && !borders!.OfType<BorderType>().Any(b => string.Equals(b.Val?.InnerText, style, StringComparison.OrdinalIgnoreCase)))
                return RuleResult.Fail(r.Type, style, borders!.OfType<BorderType>().FirstOrDefault()?.Val?.InnerText);
            // Border Size is in eighths of a point, so Size 12 is 1.5 pt, and a rule size of 1.5
            // accepts any side within 0.3 pt of it.
            if (r.Num("size") is { } szPt && !borders!.OfType<BorderType>().Any(b => b.Size?.Value is { } v && Math.Abs(v / 8.0 - szPt) < 0.3))
                return RuleResult.Fail(r.Type, szPt + "pt", borders.OfType<BorderType>().FirstOrDefault()?.Size?.Value is { } v2 ? (v2 / 8.0).ToString() : null);
            // On failure the reported actual value is the first side's theme color name or, if it
            // has none, its raw color value.
            if (r.Str("scheme") is { } sc && !borders!.OfType<BorderType>().Any(b => string.Equals(b.ThemeColor?.InnerText, sc, StringComparison.OrdinalIgnoreCase)))
                return RuleResult.Fail(r.Type, sc, borders.OfType<BorderType>().FirstOrDefault()?.ThemeColor?.InnerText ?? borders.OfType<BorderType>().FirstOrDefault()?.Color?.Value);
        }
        return RuleResult.Ok(r.Type);
    }

    private RuleResult PageColor(Rule r)
    {
        // A missing or empty background color fails, whether or not a color was asked for.
        string? c = _main.Document.GetFirstChild<DocumentBackground>()?.Color?.Value;
        if (string.IsNullOrEmpty(c)) return RuleResult.Fail(r.Type, r.Str("color") ?? "màu trang", null, "Chưa đặt Page Color");
        string? want = r.Str("color");
        // The leading '#' is dropped from the wanted color, and the test is a suffix match on the
        // normalized strings.
        if (want != null && !Norm(c).EndsWith(Norm(want.TrimStart('#')))) return RuleResult.Fail(r.Type, want, c);
        return RuleResult.Ok(r.Type, c);
    }

    private RuleResult WatermarkExists(Rule r)
    {
        // Gathers bookmark names from every header plus the text of every drawing shape in a
        // header, tagged "wps|". Every shape is kept, so any header shape counts as a watermark,
        // while bookmarks count only if their name contains "WaterMark".
        var marks = _main.HeaderParts.SelectMany(p => p.Header!.Descendants<BookmarkStart>().Select(b => b.Name?.InnerText ?? ""))
            .Concat(_main.HeaderParts.SelectMany(p => p.Header!.Descendants<Wps.WordprocessingShape>().Select(s => "wps|" + s.InnerText)))
            .Where(t => t.Contains("WaterMark", StringComparison.OrdinalIgnoreCase) || t.StartsWith("wps|"))
            .ToList();
        if (marks.Count == 0) return RuleResult.Fail(r.Type, r.Str("contains") ?? "watermark", null, "Không có watermark");
        string? want = r.Str("contains");
        // Split('|').Last() strips the "wps|" tag before the text is reported.
        if (want != null && !marks.Any(w => Has(w, want))) return RuleResult.Fail(r.Type, want, marks[0].Split('|').Last());
        return RuleResult.Ok(r.Type, marks[0].Split('|').Last());
    }

    private RuleResult RevisionsAbsent(Rule r)
    {
        // Counts tracked insertions, deletions and paragraph-mark formatting changes in the body
        // only. Any count above zero fails.
        int n = Body.Descendants<InsertedRun>().Count() + Body.Descendants<DeletedRun>().Count() +
                Body.Descendants<ParagraphMarkRunPropertiesChange>().Count();
        return n == 0 ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "0 revision", n.ToString(), "Còn thay đổi chưa Accept/Reject");
    }

    private RuleResult StyleFont(Rule r)
    {
        // The style is matched by id or by display name, both normalized. Only the style's own run
        // properties are compared, so a value it inherits shows as "kế thừa".
        string want = Norm(r.Str("style"));
        var style = _main.StyleDefinitionsPart?.Styles?.Elements<Style>().FirstOrDefault(s => Norm(s.StyleId) == want || Norm(s.StyleName?.Val?.Value) == want);
        if (style is null) return RuleResult.Fail(r.Type, r.Str("style"), null, "Không có style");
        var rp = style.StyleRunProperties;
        var diffs = new List<string>();
        if (r.Str("font") is { } font && !string.Equals(rp?.RunFonts?.Ascii?.Value, font, StringComparison.OrdinalIgnoreCase)) diffs.Add($"font={rp?.RunFonts?.Ascii?.Value ?? "kế thừa"}");
        // FontSize is in half-points, so "24" is 12 pt and matches a rule size of 12.
        if (r.Num("size") is { } size && !(rp?.FontSize?.Val?.Value is { } hp && Math.Abs(int.Parse(hp) / 2.0 - size) < 0.01)) diffs.Add($"size={rp?.FontSize?.Val?.Value ?? "kế thừa"}");
        if (r.Str("color") is { } col && !Norm(rp?.Color?.Val?.Value).EndsWith(Norm(col.TrimStart('#')))) diffs.Add($"color={rp?.Color?.Val?.Value ?? "kế thừa"}");
        // A Bold element with no Val counts as bold.
        if (r.Bool("bold") is { } b && (rp?.Bold is not null && (rp.Bold.Val is null || rp.Bold.Val.Value)) != b) diffs.Add("bold");
        // Every mismatched attribute is collected first, so one failure reports all of them,
        // joined by commas.
        return diffs.Count == 0 ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, null, string.Join(", ", diffs));
    }

    private RuleResult DropCap(Rule r)
    {
        string text = r.Str("text") ?? "";
        var paras = Paragraphs.ToList();
        // Uses the first paragraph whose text contains the rule text.
        int idx = paras.FindIndex(p => Has(p.InnerText, text));
        if (idx < 0) return RuleResult.Fail(r.Type, text, null, "Không tìm thấy đoạn");
        // Checks the found paragraph first and then the one just before it, taking the first frame
        // whose DropCap is set to something other than None.
        var frame = new[] { paras[idx], idx > 0 ? paras[idx - 1] : null }.Where(p => p is not null)
            .Select(p => p!.ParagraphProperties?.FrameProperties)
            .FirstOrDefault(f => f?.DropCap is not null && f.DropCap.Value != DropCapLocationValues.None);
        if (frame is null) return RuleResult.Fail(r.Type, "drop cap", null, "Không có Drop Cap");
        // A frame with no Lines value counts as 0 lines.
        if (r.Int("lines") is { } n && (frame.Lines?.Value ?? 0) != n) return RuleResult.Fail(r.Type, "lines=" + n, "lines=" + (int?)frame.Lines?.Value);
        return RuleResult.Ok(r.Type, frame.DropCap!.InnerText);
    }

    private RuleResult TabStop(Rule r)
    {
        var p = FindParagraph(r, out var miss);
        if (p is null) return miss;
        // Uses the paragraph's own tab list if it has one, else the list on the style its id
        // names. The two lists are never merged.
        var tabs = (p.ParagraphProperties?.Tabs ?? StyleById(StyleIdOf(p))?.StyleParagraphProperties?.Tabs)?.Elements<TabStop>().ToList() ?? [];
        if (tabs.Count == 0) return RuleResult.Fail(r.Type, "tab stop", null, "Không có tab stop");
        var want = r.Num("position");
        // Tab positions are in twips, 1440 per inch, so a rule position of 1.5 matches positions
        // near 2160, within about 86 twips. Every criterion given must hold for the same tab.
        var tab = tabs.FirstOrDefault(t => (!want.HasValue || Math.Abs((t.Position?.Value ?? 0) / 1440d - want!.Value) < 0.06)
            && (r.Str("alignment") is not { } a || string.Equals(t.Val?.InnerText, a, StringComparison.OrdinalIgnoreCase))
            && (r.Str("leader") is not { } l || string.Equals(t.Leader?.InnerText, l, StringComparison.OrdinalIgnoreCase)));
        // On failure all tab stops are listed in inches with their alignment, so the grader can
        // see what was set instead.
        if (tab is null) return RuleResult.Fail(r.Type, $"{want}\" {r.Str("alignment")}", string.Join(",", tabs.Select(t => $"{(t.Position?.Value ?? 0) / 1440d:0.##}\" {t.Val?.InnerText}")));
        return RuleResult.Ok(r.Type, $"{(tab.Position?.Value ?? 0) / 1440d:0.##}\" {tab.Val?.InnerText}");
    }

    private RuleResult FirstPageDifferent(Rule r)
    {
        var titlePg = LastSection?.GetFirstChild<TitlePage>();
        // A TitlePage element with no Val means the setting is on.
        bool actual = titlePg is not null && (titlePg.Val is null || titlePg.Val.Value);
        bool expect = r.Bool("expect") ?? true;
        if (actual != expect) return RuleResult.Fail(r.Type, "Different First Page=" + expect, actual.ToString());
        return RuleResult.Ok(r.Type);
    }

    private RuleResult ThemeName(Rule r)
    {
        string name = _main.ThemePart?.Theme?.Name?.Value ?? "";
        string expect = r.Str("expect") ?? "";
        // Passes on equality or when the normalized expected name appears inside the theme name.
        if (Norm(name) == Norm(expect) || Norm(name).Contains(Norm(expect))) return RuleResult.Ok(r.Type, name);
        return RuleResult.Fail(r.Type, expect, name);
    }

    private RuleResult LineNumbers(Rule r)
    {
        // Only checks whether the last section has a line-numbering element. Its settings are not
        // compared.
        var ln = LastSection?.GetFirstChild<LineNumberType>();
        bool expect = r.Bool("expect") ?? true;
        if ((ln is not null) != expect) return RuleResult.Fail(r.Type, "line numbers=" + expect, (ln is not null).ToString());
        return RuleResult.Ok(r.Type);
    }

    private RuleResult Hyphenation(Rule r)
    {
        var h = _main.DocumentSettingsPart?.Settings?.GetFirstChild<AutoHyphenation>();
        bool expect = r.Bool("expect") ?? true;
        // As with TitlePage, an AutoHyphenation element without Val means hyphenation is on.
        bool actual = h is not null && (h.Val is null || h.Val.Value);
        if (actual != expect) return RuleResult.Fail(r.Type, "hyphenation=" + expect, actual.ToString());
        return RuleResult.Ok(r.Type);
    }

    private RuleResult WordCount(Rule r)
    {
        // Words are maximal runs of non-whitespace in the body text, so punctuation that stands
        // apart from a word counts as a word. Each paragraph starts with a space, so the last word
        // of one paragraph and the first of the next are not merged into one.
        int n = Regex.Matches(string.Concat(Body.Descendants().Select(e => e is Paragraph ? " " : e is DocumentFormat.OpenXml.OpenXmlLeafTextElement t ? t.Text : "")), @"\S+").Count;
        // Both bounds are inclusive and optional. The minimum is checked first.
        if (r.Int("min") is { } min && n < min) return RuleResult.Fail(r.Type, "≥" + min, n.ToString());
        if (r.Int("max") is { } max && n > max) return RuleResult.Fail(r.Type, "≤" + max, n.ToString());
        return RuleResult.Ok(r.Type, n.ToString());
    }

    // Shared wrap-type mapping: inline|square|tight|through|topAndBottom|behind|inFront.
    private static string WrapOf(WP.Drawing d)
    {
        // Inline drawings report "inline". Anything else is read as an anchor, and its first child
        // whose local name starts with "wrap" gives the wrap type.
        if (d.Inline is not null) return "inline";
        var anchor = d.Anchor!;
        // An anchor with no wrap child is handled as wrapNone. Its behindDoc flag then chooses
        // between "behind" and "inFront".
        string wrap = anchor.ChildElements.FirstOrDefault(c => c.LocalName.StartsWith("wrap"))?.LocalName ?? "wrapNone";
        return wrap switch
        {
            "wrapNone" => anchor.BehindDoc?.Value == true ? "behind" : "inFront",
            "wrapSquare" => "square", "wrapTight" => "tight", "wrapThrough" => "through",
            "wrapTopAndBottom" => "topAndBottom", _ => wrap,
        };
    }

    /// <summary>
    /// Matches the rule type string exactly. Any type not listed fails with an "unsupported rule"
    /// message instead of throwing.
    /// </summary>
    private RuleResult CheckExtra2(Rule r) => r.Type switch
    {
        "manual" => GraderCore.Manual(r),
        "artistic_effect" => ArtisticEffect(r),
        "symbol_exists" => SymbolExists(r),
        "run_style" => RunStyle(r),
        "section_orientation" => SectionOrientation(r),
        "section_break" => SectionBreak(r),
        "table_column_width" => TableColumnWidth(r),
        "table_sorted" => TableSorted(r),
        "table_cell_spacing" => TableCellSpacing(r),
        "list_same_numbering" => ListSameNumbering(r),
        "list_bullet_char" => ListBulletChar(r),
        "paragraph_keep_next" => ParagraphKeepNext(r),
        "comment_resolved" => CommentResolved(r),
        "header_footer_absent" => HeaderFooterAbsent(r),
        "image_hyperlink" => ImageHyperlink(r),
        "image_border" => ImageBorder(r),
        "formatting_cleared" => FormattingCleared(r),
        "compat_mode" => CompatMode(r),
        "text_effect_exists" => TextEffectExists(r),
        "bookmark_exists" => BookmarkExists(r),
        "toc_levels" => TocLevels(r),
        "model3d_exists" => Model3dExists(r),
        "smartart_alt_text" => SmartArtAltText(r),
        "table_count" => TableCount(r),
        "header_exists" => HeaderExists(r),
        _ => RuleResult.Fail(r.Type, null, null, "Rule chưa hỗ trợ"),
    };

    /// <summary>
    /// Collects every image reference from every part in AllParts, in that part order.
    /// </summary>
    private IEnumerable<D.Blip> Blips => AllParts.SelectMany(p => p.Descendants<D.Blip>());

    private RuleResult ArtisticEffect(Rule r)
    {
        // The wanted name is "artistic" followed by the normalized effect, so "blur" gives
        // Norm("blur") prefixed with "artistic".
        string want = "artistic" + Norm(r.Str("effect"));
        var effects = Blips.Select(b => b.OuterXml).ToList();
        // The index is 1-based into Blips. An index out of range empties the list, which then
        // fails with "không có ảnh".
        if (r.Int("index") is { } i) effects = i - 1 >= 0 && i - 1 < effects.Count ? [effects[i - 1]] : [];
        // Without an effect parameter any a14:artistic element passes. With one, each matched
        // element suffix is rebuilt as "artistic" plus the suffix, normalized and compared with
        // the wanted name.
        if (!effects.Any(x => Regex.IsMatch(x, @"a14:artistic(\w+)", RegexOptions.IgnoreCase) &&
                              (string.IsNullOrEmpty(r.Str("effect")) || Regex.Matches(x, @"a14:artistic(\w+)").Cast<Match>().Any(m => Norm("artistic" + m.Groups[1].Value) == want))))
            return RuleResult.Fail(r.Type, r.Str("effect") ?? "artistic effect", effects.Count == 0 ? "không có ảnh" : "không có hiệu ứng");
        return RuleResult.Ok(r.Type);
    }
}
