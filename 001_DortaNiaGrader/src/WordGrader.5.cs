using DocumentFormat.OpenXml;
using D = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DortaNia.Grader;

public sealed partial class WordGrader : IDisposable
{
    private RuleResult CheckExtra(Rule r) => r.Type switch
    {
        "drop_cap" => DropCap(r),
        "first_page_different" => FirstPageDifferent(r),
        "hyphenation" => Hyphenation(r),
        "line_numbers" => LineNumbers(r),
        "page_border" => PageBorder(r),
        "page_color" => PageColor(r),
        "revisions_absent" => RevisionsAbsent(r),
        "style_font" => StyleFont(r),
        "tab_stop" => TabStop(r),
        "theme_name" => ThemeName(r),
        "watermark_exists" => WatermarkExists(r),
        "word_count" => WordCount(r),
        _ => CheckExtra2(r),
    };

    // ---------- helpers ----------

    /// <summary>Thân tài liệu cùng mọi header và footer.</summary>
    private IEnumerable<OpenXmlPartRootElement> AllParts => HeaderFooterRoots(null).Prepend(_main.Document!);

    /// <summary>Ảnh, biểu đồ, SmartArt… trong thân tài liệu, theo thứ tự xuất hiện.</summary>
    private IEnumerable<W.Drawing> Drawings => Body.Descendants<W.Drawing>();

    /// <summary>
    /// The table holding "text", else the 1-based "table" (the first by default).
    /// </summary>
    private W.Table? TableAt(Rule r, out RuleResult? miss)
    {
        var tables = Body.Descendants<W.Table>().ToList();
        var t = r.Str("text") is { } text ? tables.FirstOrDefault(x => Has(x.InnerText, text)) : tables.ElementAtOrDefault((r.Int("table") ?? 1) - 1);
        miss = t == null ? RuleResult.Fail(r.Type, r.Str("text") ?? "bảng " + (r.Int("table") ?? 1), tables.Count + " bảng", "Không có bảng") : null;
        return t;
    }

    /// <summary>The style a run shows: its character style, else its paragraph's style.</summary>
    private string ActualStyleIdOf(W.Paragraph p, W.Run run)
        => StyleKeyOf(run.RunProperties?.RunStyle?.Val?.Value ?? StyleIdOf(p) ?? "Normal");

    /// <summary>
    /// The style the whole paragraph shows: when every run with text carries one character style,
    /// that style, else the paragraph style.
    /// </summary>
    private string EffectiveStyle(string paragraphStyleId, W.Paragraph p)
    {
        var runStyles = p.Elements<W.Run>().Where(x => !string.IsNullOrWhiteSpace(x.InnerText))
            .Select(x => x.RunProperties?.RunStyle?.Val?.Value).Distinct().ToList();
        return StyleKeyOf(runStyles is [{ } only] ? only : paragraphStyleId);
    }

    /// <summary>
    /// Normalised style name; a character style linked to a paragraph style ("Heading 1 Char")
    /// counts as that paragraph style.
    /// </summary>
    private string StyleKeyOf(string id)
    {
        var s = StyleById(id);
        if (s?.Type?.Value == W.StyleValues.Character && StyleById(s.LinkedStyle?.Val?.Value) is { } linked) s = linked;
        return Norm(s?.StyleName?.Val?.Value ?? id);
    }

    /// <summary>
    /// The SDK's StyleRunProperties has no typed highlight, so a style's w:highlight is read by
    /// element name.
    /// </summary>
    private static string? HighlightOf(OpenXmlElement? rp)
        => rp?.ChildElements.FirstOrDefault(e => e.LocalName == "highlight")?.GetAttributes().FirstOrDefault(a => a.LocalName == "val").Value;

    private static bool IsPicture(W.Drawing d) => d.Descendants<D.Pictures.Picture>().Any();

    // ---------- checks ----------

    private RuleResult PageNumber(Rule r)
    {
        // A PAGE field in a header or footer; "part" narrows the search to one of them.
        bool ok = HeaderFooterRoots(r.Str("part")).Any(h => HasField(h, "PAGE"));
        return ok ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "số trang " + r.Str("part"), null, "Chưa chèn số trang");
    }

    private RuleResult HeaderFooterText(Rule r)
    {
        string text = string.Join(" ", HeaderFooterRoots(r.Str("part")).Select(h => h.InnerText)).Trim();
        string want = r.Str("contains") ?? r.Str("text") ?? "";
        return Has(text, want) ? RuleResult.Ok(r.Type, text) : RuleResult.Fail(r.Type, want, text);
    }

    private RuleResult ListType(Rule r)
    {
        var p = FindParagraph(r, out var miss);
        if (p == null) return miss!;
        // The level's numFmt decides: "bullet", or any numbering format counted as "number"; the
        // rule may also name the format itself, such as "lowerLetter".
        string fmt = ListLevelOf(p).lvl?.NumberingFormat?.Val?.InnerText ?? "none";
        string kind = r.Str("kind") ?? "bullet";
        string actual = fmt is "none" or "bullet" ? fmt : "number";
        return Norm(kind) == Norm(actual) || Norm(kind) == Norm(fmt) ? RuleResult.Ok(r.Type, fmt) : RuleResult.Fail(r.Type, kind, fmt);
    }

    private RuleResult TocExists(Rule r)
        => HasField(Body, "TOC") ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "TOC", null, "Không có mục lục");

    private RuleResult NoteExists(Rule r, bool footnote)
    {
        // Separator notes carry a type; only notes the learner inserted have none.
        var notes = (footnote
            ? _main.FootnotesPart?.Footnotes?.Elements<W.Footnote>().Where(n => n.Type == null).Select(n => n.InnerText)
            : _main.EndnotesPart?.Endnotes?.Elements<W.Endnote>().Where(n => n.Type == null).Select(n => n.InnerText))?.ToList() ?? [];
        string? want = r.Str("contains");
        var hit = notes.FirstOrDefault(t => want == null || Has(t, want));
        return hit != null ? RuleResult.Ok(r.Type, hit.Trim())
            : RuleResult.Fail(r.Type, want ?? (footnote ? "footnote" : "endnote"), notes.Count + " ghi chú", "Không có ghi chú");
    }

    private RuleResult ImageExists(Rule r)
    {
        var pics = Drawings.Where(IsPicture).ToList();
        if (r.Str("wrap") is { } wrap) pics = pics.Where(d => Norm(WrapOf(d)) == Norm(wrap)).ToList();
        int min = r.Int("min") ?? 1;
        return pics.Count >= min ? RuleResult.Ok(r.Type, pics.Count.ToString()) : RuleResult.Fail(r.Type, $"≥{min} ảnh", pics.Count.ToString());
    }

    private RuleResult ImageAlignment(Rule r)
    {
        var list = Drawings.Where(IsPicture).ToList();
        if (r.Int("index") is int i) list = i - 1 < list.Count ? new() { list[i - 1] } : new();
        var seen = new List<string>();
        foreach (var d in list)
        {
            // An inline picture is placed by its paragraph's alignment, an anchored one by its
            // horizontal position.
            var p = d.Ancestors<W.Paragraph>().FirstOrDefault();
            string align = d.Inline != null
                ? (p?.ParagraphProperties?.Justification?.Val?.InnerText ?? StyleById(p == null ? null : StyleIdOf(p))?.StyleParagraphProperties?.Justification?.Val?.InnerText ?? "left") switch
                  { "both" => "justify", "start" => "left", "end" => "right", var j => j }
                : d.Anchor?.HorizontalPosition?.HorizontalAlignment?.Text ?? "offset";
            string wrap = WrapOf(d);
            seen.Add($"{align}/{wrap}");
            if (r.Str("alignment") is { } a && Norm(a) != Norm(align)) continue;
            if (r.Str("wrap") is { } w && Norm(w) != Norm(wrap)) continue;
            return RuleResult.Ok(r.Type, $"{align}/{wrap}");
        }
        return RuleResult.Fail(r.Type, $"{r.Str("alignment")}/{r.Str("wrap")}", list.Count == 0 ? "không có ảnh" : string.Join(", ", seen));
    }

    private RuleResult TableExists(Rule r)
    {
        var seen = new List<string>();
        foreach (var t in Body.Descendants<W.Table>())
        {
            // Rows are counted from table rows and columns from the grid, as in PowerPoint.
            int rows = t.Elements<W.TableRow>().Count(), cols = t.GetFirstChild<W.TableGrid>()?.Elements<W.GridColumn>().Count() ?? 0;
            string style = t.GetFirstChild<W.TableProperties>()?.TableStyle?.Val?.Value ?? "";
            seen.Add($"{rows}x{cols} {style}".Trim());
            if (r.Str("text") is { } text && !Has(t.InnerText, text)) continue;
            if ((r.Int("rows") is int rr && rr != rows) || (r.Int("cols") is int cc && cc != cols)) continue;
            if (r.Str("style") is { } st && Norm(st) != Norm(style) && Norm(st) != Norm(StyleById(style)?.StyleName?.Val?.Value)) continue;
            return RuleResult.Ok(r.Type, seen[^1]);
        }
        return RuleResult.Fail(r.Type, $"{r.Int("rows")}x{r.Int("cols")} {r.Str("style")}".Trim(), string.Join(", ", seen), seen.Count == 0 ? "Không có bảng" : null);
    }

    private RuleResult Columns(Rule r)
    {
        // Any section laid out in "count" columns (2 by default) passes; a section without w:cols
        // has one column.
        int need = r.Int("count") ?? 2;
        var counts = Body.Descendants<W.SectionProperties>().Select(s => (int?)s.GetFirstChild<W.Columns>()?.ColumnCount?.Value ?? 1).ToList();
        return counts.Contains(need) ? RuleResult.Ok(r.Type, need + " cột") : RuleResult.Fail(r.Type, need + " cột", string.Join(",", counts));
    }

    private RuleResult SectionExists(Rule r)
    {
        // Every document has one section, so by default a section break must have made a second.
        int n = Body.Descendants<W.SectionProperties>().Count(), min = r.Int("min") ?? 2;
        return n >= min ? RuleResult.Ok(r.Type, n + " section") : RuleResult.Fail(r.Type, $"≥{min} section", n + " section");
    }

    private RuleResult BreakExists(Rule r)
    {
        // "kind" is page (default), column or line; a w:br without a type is a line break.
        string kind = r.Str("kind") ?? "page", want = Norm(kind == "line" ? "textWrapping" : kind);
        var paras = Paragraphs.ToList();
        if (r.Str("before_text") is { } bt)
        {
            int i = paras.FindIndex(p => Has(p.InnerText, bt));
            if (i < 0) return RuleResult.Fail(r.Type, bt, null, "Không tìm thấy đoạn");
            // The break ends the paragraph before the text or opens the text's own paragraph;
            // "page break before" on that paragraph counts as a page break.
            if (want == "page" && paras[i].ParagraphProperties?.PageBreakBefore is { } pb && (pb.Val?.Value ?? true))
                return RuleResult.Ok(r.Type, "pageBreakBefore");
            paras = paras.GetRange(Math.Max(0, i - 1), i > 0 ? 2 : 1);
        }
        bool found = paras.Any(p => p.Descendants<W.Break>().Any(b => Norm(b.Type?.InnerText ?? "textWrapping") == want));
        return found ? RuleResult.Ok(r.Type, kind) : RuleResult.Fail(r.Type, kind + " break" + (r.Str("before_text") is { } t ? $" trước \"{t}\"" : ""), null, "Không có ngắt");
    }

    private RuleResult HyperlinkExists(Rule r)
    {
        foreach (var h in Body.Descendants<W.Hyperlink>())
        {
            // External links resolve through their relationship; links inside the document keep a
            // bookmark name in Anchor.
            string target = h.Id?.Value is { } id ? _main.HyperlinkRelationships.FirstOrDefault(x => x.Id == id)?.Uri?.ToString() ?? "" : "#" + h.Anchor?.Value;
            if ((r.Str("text") is not { } text || Has(h.InnerText, text)) && (r.Str("target") is not { } want || Has(target, want)))
                return RuleResult.Ok(r.Type, target);
        }
        return RuleResult.Fail(r.Type, r.Str("text") ?? r.Str("target") ?? "hyperlink", null, "Không có hyperlink");
    }

    private RuleResult CaptionExists(Rule r)
    {
        // A caption is a paragraph in the Caption style or one holding a SEQ field.
        var caps = Paragraphs.Where(p => Norm(StyleIdOf(p)) == "caption" || Norm(StyleNameOf(p)) == "caption" || HasField(p, "SEQ")).ToList();
        string? want = r.Str("contains") ?? r.Str("text");
        var hit = caps.FirstOrDefault(p => want == null || Has(p.InnerText, want));
        return hit != null ? RuleResult.Ok(r.Type, hit.InnerText)
            : RuleResult.Fail(r.Type, want ?? "caption", string.Join(" | ", caps.Select(c => c.InnerText)), "Không có chú thích");
    }

    private RuleResult CommentExists(Rule r)
    {
        var comments = _main.WordprocessingCommentsPart?.Comments?.Elements<W.Comment>().ToList() ?? [];
        if (r.Str("contains") is { } c) comments = comments.Where(x => Has(x.InnerText, c)).ToList();
        // With "text" the comment must be anchored in a paragraph holding that text.
        if (r.Str("text") is { } at)
        {
            var ids = Paragraphs.Where(p => Has(p.InnerText, at))
                .SelectMany(p => p.Descendants<W.CommentRangeStart>().Select(s => s.Id?.Value).Concat(p.Descendants<W.CommentReference>().Select(x => x.Id?.Value)))
                .ToHashSet();
            comments = comments.Where(x => ids.Contains(x.Id?.Value)).ToList();
        }
        return comments.Count > 0 ? RuleResult.Ok(r.Type, comments[0].InnerText) : RuleResult.Fail(r.Type, r.Str("contains") ?? r.Str("text") ?? "bình luận", null, "Không có bình luận");
    }

    private RuleResult TrackChanges(Rule r)
    {
        var t = _main.DocumentSettingsPart?.Settings?.GetFirstChild<W.TrackRevisions>();
        // As with AutoHyphenation, the element with no val means on.
        bool actual = t is not null && (t.Val is null || t.Val.Value);
        bool expect = r.Bool("expect") ?? true;
        return actual == expect ? RuleResult.Ok(r.Type, actual.ToString()) : RuleResult.Fail(r.Type, "Track Changes=" + expect, actual.ToString());
    }
}
