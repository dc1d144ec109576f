/*
 * Runs grading checks against a Word document through the Open XML SDK, one method per rule type.
 * Each check reads its settings from the rule's arguments and looks at the body, paragraphs,
 * tables, section properties, numbering definitions or comment parts. It returns RuleResult.Ok or
 * RuleResult.Fail with the expected and actual text. Checks that target a single paragraph or
 * table get it from FindParagraph or TableAt and return that helper's prepared miss result when
 * nothing is found. ListLevelOf is shared by the list checks to resolve which numbering level a
 * paragraph is drawn with.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DortaNia.Grader;

public sealed partial class WordGrader : IDisposable
{
    private RuleResult SymbolExists(Rule r)
    {
        var font = r.Str("font");
        // A bare decimal code becomes a Symbol-font private-use code point, so "40" turns into
        // 0xF000+40 = 0xF028, written "F028".
        var ch = (r.Str("char") ?? "").ToUpperInvariant();
        if (int.TryParse(ch, out var cp)) ch = (0xF000 + cp).ToString("X4");
        // Normalises leading zeros so the code matches how w:char is written: "00B7" is trimmed to
        // "B7" and padded back to "00B7". Codes longer than four digits are kept as they are.
        ch = ch.TrimStart('0'); if (ch.Length < 4) ch = ch.PadLeft(4, '0');
        var syms = Body.Descendants<SymbolChar>().ToList();
        var hit = syms.FirstOrDefault(s => string.Equals(s.Font?.Value, font, StringComparison.OrdinalIgnoreCase)
                                           && string.Equals(s.Char?.Value, ch, StringComparison.OrdinalIgnoreCase));
        // With no matching w:sym, the check still passes if any run sets the font as its ASCII or
        // high-ANSI font, which covers a symbol typed as an ordinary character in that font.
        if (hit == null && Body.Descendants<Run>().FirstOrDefault(run => run.Descendants<RunFonts>().Any(f =>
                string.Equals(f.Ascii?.Value, font, StringComparison.OrdinalIgnoreCase) || string.Equals(f.HighAnsi?.Value, font, StringComparison.OrdinalIgnoreCase))) == null)
            return RuleResult.Fail(r.Type, $"{font} {ch}", syms.Count > 0 ? $"{syms[0].Font} {syms[0].Char}" : "không có w:sym");
        var bt = r.Str("before_text");
        if (bt != null)
        {
            var p = Paragraphs.FirstOrDefault(x => x.InnerText.Contains(bt, StringComparison.OrdinalIgnoreCase));
            // The paragraph only needs some w:sym, or a run whose ASCII font is the rule's font;
            // the exact code point is not checked again here.
            if (p == null || (!p.Descendants<SymbolChar>().Any() && !p.Descendants<Run>().Any(run => run.Descendants<RunFonts>().Any(f => string.Equals(f.Ascii?.Value, font, StringComparison.OrdinalIgnoreCase))))) return RuleResult.Fail(r.Type, $"ký hiệu trước \"{bt}\"");
        }
        return RuleResult.Ok(r.Type, hit != null ? $"{hit.Font} {hit.Char}" : font);
    }

    private RuleResult RunStyle(Rule r)
    {
        var p = FindParagraph(r, out var miss);
        if (p == null) return miss!;
        var want = Norm(r.Str("style"));
        // Dùng InnerText làm điều kiện lọc run rỗng, để run chỉ chứa chỉ số trên/dưới
        // không bị coi là rỗng và bỏ qua.
        if (p.Elements<Run>().Where(x => !string.IsNullOrWhiteSpace(x.InnerText)).Any(x => ActualStyleIdOf(p, x) != want)
            || EffectiveStyle(StyleIdOf(p) ?? "Normal", p) != want)
            return RuleResult.Fail(r.Type, r.Str("style"), StyleNameOf(p));
        return RuleResult.Ok(r.Type, null);
    }

    private RuleResult SectionOrientation(Rule r)
    {
        var secs = Body.Descendants<SectionProperties>().ToList();
        var any = r.Str("any");
        if (any != null)
        {
            // In "any" mode one section with that orientation is enough, and the failure lists
            // every section's orientation.
            if (!secs.Any(s => OrientationOf(s) == any)) return RuleResult.Fail(r.Type, any, string.Join(",", secs.Select(OrientationOf)));
            return RuleResult.Ok(r.Type, secs.Count + " section");
        }
        // The index is 1-based and defaults to the first section; index 2 reads secs[1]. The
        // expected orientation defaults to landscape.
        var idx = (r.Int("index") ?? 1) - 1;
        if (idx < 0 || idx >= secs.Count) return RuleResult.Fail(r.Type, $"section {idx + 1}", secs.Count + " section");
        var o = OrientationOf(secs[idx]);
        if (o != (r.Str("expect") ?? "landscape")) return RuleResult.Fail(r.Type, r.Str("expect"), o);
        return RuleResult.Ok(r.Type, o);
    }

    private RuleResult SectionBreak(Rule r)
    {
        var paras = Paragraphs.ToList();
        var kind = r.Str("kind");
        var bt = r.Str("before_text");
        // Without "kind" any section break counts; kinds compare loosely, so "next_page" is nextPage.
        bool Sb(SectionProperties sp) => kind == null || Norm(sp.GetFirstChild<SectionType>()?.Val?.InnerText ?? "nextPage") == Norm(kind);
        if (bt != null)
        {
            var i = paras.FindIndex(x => x.InnerText.Contains(bt, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return RuleResult.Fail(r.Type, bt, null, "Không tìm thấy đoạn");
            // Looks back at most three paragraphs before the target; for i = 5 it checks 4, 3 and
            // 2. A section break is stored in the properties of the paragraph that ends the
            // section.
            for (var j = i - 1; j >= Math.Max(0, i - 3); j--)
            {
                var sp = paras[j].ParagraphProperties?.SectionProperties;
                if (sp != null)
                {
                    if (!Sb(sp)) return RuleResult.Fail(r.Type, kind, sp.GetFirstChild<SectionType>()?.Val?.InnerText ?? "nextPage");
                    return RuleResult.Ok(r.Type, null);
                }
                // Blank paragraphs between the break and the text are skipped, but the first
                // paragraph with text and no break ends the search.
                if (!string.IsNullOrWhiteSpace(paras[j].InnerText)) break;
            }
            return RuleResult.Fail(r.Type, (kind ?? "section") + " break trước \"" + bt + "\"");
        }
        // Body descendants also include the body's final sectPr, so the last section takes part in
        // this match.
        return Body.Descendants<SectionProperties>().Any(Sb) ? RuleResult.Ok(r.Type, null) : RuleResult.Fail(r.Type, kind ?? "section break");
    }

    private RuleResult TableColumnWidth(Rule r)
    {
        var tbl = TableAt(r, out var miss);
        if (tbl == null) return miss!;
        var want = r.Num("width") ?? 1.0;
        var grid = tbl.GetFirstChild<TableGrid>();
        // Grid widths are in twips, so 2160 becomes 1.5 inches. The wanted width defaults to 1
        // inch.
        var cols = grid?.Elements<GridColumn>().Select(c => double.Parse(c.Width?.Value ?? "0") / 1440.0).ToList() ?? new();
        // The column number is 1-based; a number past the last column leaves the list empty and
        // fails below.
        if (r.Int("column") is int ci) cols = cols.Skip(ci - 1).Take(1).ToList();
        if (cols.Count == 0) return RuleResult.Fail(r.Type, want.ToString(), null, "Không có cột");
        // Dung sai 0,06" cho sai số làm tròn khi width lưu theo 1/1440 inch.
        if (cols.FirstOrDefault(c => Math.Abs(c - want) > 0.06, -1) >= 0)
            return RuleResult.Fail(r.Type, want + "\"", string.Join(",", cols.Select(c => c.ToString("0.##"))));
        return RuleResult.Ok(r.Type, string.Join(",", cols.Select(c => c.ToString("0.##"))));
    }

    private RuleResult TableSorted(Rule r)
    {
        var tbl = TableAt(r, out var miss);
        if (tbl == null) return miss!;
        if (!r.Args.TryGetValue("columns", out var colsEl)) return RuleResult.Fail(r.Type, null, null, "Thiếu columns");
        // Each entry gives a 1-based column and an optional desc flag; only a JSON true turns
        // descending on.
        var cols = colsEl.EnumerateArray().Select(c => (col: c.GetProperty("col").GetInt32() - 1, desc: c.TryGetProperty("desc", out var d) && d.ValueKind == JsonValueKind.True)).ToList();
        var fmt = r.Str("date_format") ?? "dd/MM/yyyy";
        // A cell is compared as a date in the given format first, then as an invariant-culture
        // number, then as trimmed lowercase text.
        IComparable Key(string s) => DateTime.TryParseExact(s.Trim(), fmt, null, DateTimeStyles.None, out var d) ? d
            : (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : (IComparable)s.Trim().ToLowerInvariant());
        // The first row is skipped as the header, and rows whose cells are all blank are dropped
        // before the order is checked.
        var rows = tbl.Elements<TableRow>().Skip(1).Select(row => row.Elements<TableCell>().Select(c => c.InnerText).ToList()).Where(cells => cells.Any(c => c.Trim().Length > 0)).ToList();
        for (var i = 1; i < rows.Count; i++)
        {
            foreach (var c in cols)
            {
                var a = Key(rows[i - 1].ElementAtOrDefault(c.col) ?? ""); var b = Key(rows[i].ElementAtOrDefault(c.col) ?? "");
                // Keys of different kinds, such as a date against text, fall back to a
                // case-insensitive string comparison.
                var cmp = a.GetType() == b.GetType() ? a.CompareTo(b) : string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
                if (c.desc) cmp = -cmp;
                // Keys are compared in order: a smaller key settles the pair as ordered, an equal
                // key moves on to the next column, and a larger one fails. The reported row is
                // 1-based among the remaining data rows.
                if (cmp < 0) break;
                if (cmp > 0) return RuleResult.Fail(r.Type, "đã sắp xếp", $"sai tại hàng {i + 1}");
            }
        }
        return RuleResult.Ok(r.Type, null);
    }

    private RuleResult TableCellSpacing(Rule r)
    {
        var tbl = TableAt(r, out var miss);
        if (tbl == null) return miss!;
        var w = tbl.GetFirstChild<TableProperties>()?.TableCellSpacing?.Width?.Value;
        if (w == null) return RuleResult.Fail(r.Type, r.Str("inches"), null, "Chưa đặt cell spacing");
        // Spacing is stored in twips; the tolerance of 0.006 inch is about 8.6 twips, so 29 twips
        // still passes for 0.02 inch.
        var inches = double.Parse(w) / 1440.0;
        if (Math.Abs(inches - (r.Num("inches") ?? 0)) >= 0.006) return RuleResult.Fail(r.Type, r.Str("inches"), inches.ToString("0.###"));
        return RuleResult.Ok(r.Type, inches.ToString("0.###"));
    }

    private RuleResult ListSameNumbering(Rule r)
    {
        var a = Paragraphs.FirstOrDefault(p => Has(p.InnerText, r.Str("text_a")));
        var b = Paragraphs.FirstOrDefault(p => Has(p.InnerText, r.Str("text_b")));
        if (a == null || b == null) return RuleResult.Fail(r.Type, null, null, "Không tìm thấy đoạn");
        var na = NumberingIdOf(a); var nb = NumberingIdOf(b);
        // Both paragraphs must carry a numbering id before list continuation can be judged.
        if (na == null || nb == null) return RuleResult.Fail(r.Type, "cùng danh sách", "không phải danh sách");
        var numbering = _main.NumberingDefinitionsPart?.Numbering;
        // Word cho phép để nguyên numId khi tách đoạn, đánh số tiếp; chỉ khi numId
        // khác hoặc bắt đầu lại (startOverride) mới sinh ra danh sách mới.
        DocumentFormat.OpenXml.Wordprocessing.NumberingInstance? Inst(int n) => numbering?.Elements<DocumentFormat.OpenXml.Wordprocessing.NumberingInstance>().FirstOrDefault(x => x.NumberID?.Value == n);
        var sameAbstract = Inst(na.Value)?.AbstractNumId?.Val?.Value == Inst(nb.Value)?.AbstractNumId?.Val?.Value;
        var restarts = Inst(nb.Value)?.Elements<LevelOverride>().Any(l => l.StartOverrideNumberingValue != null) == true;
        // Equal numIds always pass. Different numIds pass only when they share an abstract
        // definition and the second one has no start override.
        if (na != nb && (!sameAbstract || restarts))
            return RuleResult.Fail(r.Type, "tiếp tục đánh số", "bắt đầu lại");
        return RuleResult.Ok(r.Type, null);
    }

    private RuleResult ListBulletChar(Rule r)
    {
        var p = FindParagraph(r, out var miss);
        if (p == null) return miss!;
        var (numId, lvl) = ListLevelOf(p);
        if (numId == null) return RuleResult.Fail(r.Type, r.Str("char"), null, "Không phải danh sách");
        var text = lvl?.LevelText?.Val?.Value ?? "";
        var font = lvl?.NumberingSymbolRunProperties?.RunFonts?.Ascii?.Value ?? lvl?.NumberingSymbolRunProperties?.RunFonts?.HighAnsi?.Value;
        var ch = r.Str("char") ?? "";
        // Chấp nhận cả ký tự thật lẫn mã hex 4 chữ số; đổi mã sang ký tự thật
        // trước khi so khớp với chuỗi dấu đầu dòng.
        if (Regex.IsMatch(ch, @"^[0-9A-Fa-f]{4}$")) ch = ((char)Convert.ToInt32(ch, 16)).ToString();
        // An empty char or a missing font argument leaves that part of the check open.
        var charOk = string.IsNullOrEmpty(ch) || text.Contains(ch);
        var wantFont = r.Str("font");
        var fontOk = wantFont == null || string.Equals(font, wantFont, StringComparison.OrdinalIgnoreCase);
        if (!(charOk && fontOk)) return RuleResult.Fail(r.Type, $"{r.Str("char")} {r.Str("font")}", text + " (" + font + ")");
        return RuleResult.Ok(r.Type, text + " (" + font + ")");
    }

    /// <summary>The paragraph's numId and the level definition that Word draws it with.</summary>
    private (int? numId, Level? lvl) ListLevelOf(Paragraph p)
    {
        // Direct numbering on the paragraph wins; otherwise the numbering of its named style is
        // used.
        var np = p.ParagraphProperties?.NumberingProperties ?? StyleById(StyleIdOf(p))?.StyleParagraphProperties?.NumberingProperties;
        if (np?.NumberingId?.Val?.Value is not int numId) return (null, null);
        // A missing ilvl means level 0.
        var ilvl = np.NumberingLevelReference?.Val?.Value ?? 0;
        var numbering = _main.NumberingDefinitionsPart?.Numbering;
        var num = numbering?.Elements<DocumentFormat.OpenXml.Wordprocessing.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
        var abs = numbering?.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == num?.AbstractNumId?.Val?.Value);
        // A level redefined in the num's lvlOverride takes precedence over the abstract
        // definition. If neither exists, numId is still returned with a null level, and
        // ListBulletChar then compares against empty text.
        var lvl = num?.Elements<LevelOverride>().FirstOrDefault(l => l.LevelIndex?.Value == ilvl)?.Level
                  ?? abs?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == ilvl);
        return (numId, lvl);
    }

    private RuleResult ParagraphKeepNext(Rule r)
    {
        var p = FindParagraph(r, out var miss);
        if (p == null) return miss!;
        // Direct keepNext overrides the style's setting, so an explicit false on the paragraph
        // fails even if the style turns it on.
        var kn = p.ParagraphProperties?.KeepNext ?? StyleById(StyleIdOf(p))?.StyleParagraphProperties?.KeepNext;
        // A keepNext element without a val counts as on.
        if (kn == null || (kn.Val != null && !kn.Val.Value)) return RuleResult.Fail(r.Type, "Keep with next", "tắt");
        return RuleResult.Ok(r.Type, null);
    }

    private RuleResult CommentResolved(Rule r)
    {
        var comments = _main.WordprocessingCommentsPart?.Comments?.Elements<Comment>().ToList() ?? new();
        var contains = r.Str("contains");
        if (contains != null) comments = comments.Where(x => Has(x.InnerText, contains)).ToList();
        // When the filter leaves no comments, or the document has none, the rule passes.
        if (comments.Count == 0) return RuleResult.Ok(r.Type, "không còn bình luận");
        // Resolved state lives in the commentsEx part, keyed by the paraId of a comment's
        // paragraph. Without that part the set is empty and any remaining comment fails.
        var doneIds = _main.WordprocessingCommentsExPart?.CommentsEx?.Elements<DocumentFormat.OpenXml.Office2013.Word.CommentEx>().Where(e => (e.Done?.Value ?? false)).Select(e => e.ParaId?.Value).ToHashSet() ?? new();
        // A comment counts as resolved when any of its paragraphs has a paraId marked done, and
        // every remaining comment must be resolved.
        if (!comments.All(cm => cm.Descendants<Paragraph>().Any(p => p.ParagraphId?.Value is { } id2 && doneIds.Contains(id2))))
            return RuleResult.Fail(r.Type, "đã resolve", "chưa");
        return RuleResult.Ok(r.Type, null);
    }
}
