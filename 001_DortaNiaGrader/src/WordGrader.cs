/*
 * Grades a Word .docx against rule specifications by reading its Open XML package directly. A
 * grader opens the package read-only, either from a path, in which case it owns the file stream,
 * or from a stream the caller supplies. Grade hands the task list to GraderCore together with
 * Check, which dispatches each rule by its Type string to a check method. The checks read the
 * body, the style definitions, the last section's properties and the header and footer parts. They
 * convert stored units (twips, half-points, 240ths of a line) into inches, points or lines and
 * compare them within small tolerances, returning Ok with the observed value or Fail with what was
 * expected and found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DortaNia.Grader;

/// <summary>
/// Chấm file .docx bằng Open XML SDK, không cần Microsoft Word.
/// </summary>
public sealed partial class WordGrader : IDisposable
{
    readonly WordprocessingDocument _doc;
    readonly MainDocumentPart _main;
    /// <summary>
    /// Set only by the path constructor, so Dispose never closes a stream the caller passed in.
    /// </summary>
    readonly Stream? _ownedStream;

    public WordGrader(string path) : this(File.OpenRead(path), owns: true) { }
    public WordGrader(Stream stream) : this(stream, owns: false) { }

    WordGrader(Stream stream, bool owns)
    {
        _ownedStream = owns ? stream : null;
        // A file that cannot be read as a document releases the stream this class opened.
        try
        {
            // The second argument opens the package as not editable, so no check can write back to
            // the file.
            _doc = WordprocessingDocument.Open(stream, false);
            _main = _doc.MainDocumentPart ?? throw new InvalidDataException("Không có MainDocumentPart");
        }
        catch { _ownedStream?.Dispose(); throw; }
    }

    public void Dispose()
    {
        // The package is disposed before the stream it reads from.
        _doc.Dispose();
        _ownedStream?.Dispose();
    }

    public static ProjectResult GradeFile(string path, IEnumerable<TaskSpec> tasks)
    {
        using var g = new WordGrader(path);
        return g.Grade(tasks);
    }

    /// <summary>
    /// GraderCore evaluates each rule of the tasks by calling back into Check.
    /// </summary>
    public ProjectResult Grade(IEnumerable<TaskSpec> tasks)
        => GraderCore.Grade(tasks, Check);

    /// <summary>
    /// Type strings must match exactly and case-sensitively; any other value goes to CheckExtra.
    /// </summary>
    public RuleResult Check(Rule r) => r.Type switch
    {
        "paragraph_style" => ParagraphStyle(r),
        "paragraph_format" => ParagraphFormat(r),
        "run_format" => RunFormat(r),
        "text_exists" => TextExists(r, true),
        "text_absent" => TextExists(r, false),
        "page_margins" => PageMargins(r),
        "page_orientation" => PageOrientation(r),
        "page_number" => PageNumber(r),
        "page_size" => PageSize(r),
        "header_footer_text" => HeaderFooterText(r),
        "list_type" => ListType(r),
        "toc_exists" => TocExists(r),
        "footnote_exists" => NoteExists(r, true),
        "endnote_exists" => NoteExists(r, false),
        "image_exists" => ImageExists(r),
        "image_alignment" => ImageAlignment(r),
        "table_exists" => TableExists(r),
        "columns" => Columns(r),
        "section_exists" => SectionExists(r),
        "break_exists" => BreakExists(r),
        "hyperlink_exists" => HyperlinkExists(r),
        "caption_exists" => CaptionExists(r),
        "comment_exists" => CommentExists(r),
        "track_changes" => TrackChanges(r),
        "doc_property" => GraderCore.DocProperty(_doc, r),
        _ => CheckExtra(r),
    };

    // ---------- helpers ----------

    Body Body => _main.Document.Body ?? throw new InvalidDataException("Không có Body");
    /// <summary>
    /// Descendants includes paragraphs nested in tables and other containers, in document order,
    /// and each use walks the body again.
    /// </summary>
    IEnumerable<Paragraph> Paragraphs => Body.Descendants<Paragraph>();

    /// <summary>
    /// An empty or null needle never matches. Only the needle is trimmed, and the match is an
    /// ordinal case-insensitive substring test, so Has("Chapter One", " one ") is true.
    /// </summary>
    static bool Has(string hay, string needle)
        => !string.IsNullOrEmpty(needle) && (hay ?? "").Contains(needle.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips whitespace, underscores and hyphens and lowercases, so "Heading 1", "heading_1" and
    /// "Heading-1" all become "heading1".
    /// </summary>
    static string Norm(string? s) => Regex.Replace(s ?? "", @"[\s_\-]", "").ToLowerInvariant();

    /// <summary>
    /// With no text given, the first paragraph of the body is used; fail is non-null only when no
    /// paragraph is found.
    /// </summary>
    Paragraph? FindParagraph(Rule r, out RuleResult? fail)
    {
        string? text = r.Str("text");
        var p = string.IsNullOrEmpty(text)
            ? Paragraphs.FirstOrDefault()
            : Paragraphs.FirstOrDefault(x => Has(x.InnerText, text));
        fail = p == null ? RuleResult.Fail(r.Type, text, null, "Không tìm thấy đoạn văn chứa chuỗi") : null;
        return p;
    }

    /// <summary>
    /// Reads only the paragraph's own pStyle and gives null when it has none.
    /// </summary>
    string? StyleIdOf(Paragraph p) => p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;

    /// <summary>
    /// Matches StyleId exactly. It returns null when the id is null or the document has no styles
    /// part.
    /// </summary>
    Style? StyleById(string? id)
    {
        if (id == null) return null;
        var styles = _main.StyleDefinitionsPart?.Styles;
        return styles?.Elements<Style>().FirstOrDefault(s => s.StyleId == id);
    }

    /// <summary>
    /// Falls back to the style id when the style is undefined or unnamed, and gives null when the
    /// paragraph has no pStyle.
    /// </summary>
    string? StyleNameOf(Paragraph p) => StyleById(StyleIdOf(p))?.StyleName?.Val?.Value ?? StyleIdOf(p);

    /// <summary>
    /// Prefers a body-level sectPr, which belongs to the final section, and otherwise takes the
    /// last one nested in paragraph properties.
    /// </summary>
    SectionProperties? LastSection =>
        Body.Elements<SectionProperties>().LastOrDefault() ?? Body.Descendants<SectionProperties>().LastOrDefault();

    /// <summary>
    /// 1440 twips per inch, so 720 gives 0.5; a missing value reads as 0 inches.
    /// </summary>
    static double Twips(int? v) => v is int n ? n / 1440.0 : 0;

    // ---------- checks ----------

    RuleResult ParagraphStyle(Rule r)
    {
        string want = Norm(r.Str("style"));
        string text = r.Str("text") ?? "";
        var ps = (string.IsNullOrEmpty(text)
            ? Paragraphs
            : Paragraphs.Where(p => Has(p.InnerText, text))).ToList();

        if (ps.Count == 0)
            return RuleResult.Fail(r.Type, r.Str("style"), null, "Không tìm thấy đoạn văn");

        // Passes if any candidate paragraph carries the style, by normalized id or name. On
        // failure it reports the first candidate's style, or "Normal" when that paragraph has no
        // pStyle.
        var hit = ps.FirstOrDefault(p => Norm(StyleIdOf(p)) == want || Norm(StyleNameOf(p)) == want);
        return hit == null
            ? RuleResult.Fail(r.Type, r.Str("style"), StyleNameOf(ps[0]) ?? "Normal", null)
            : RuleResult.Ok(r.Type, StyleNameOf(hit));
    }

    RuleResult ParagraphFormat(Rule r)
    {
        var p = FindParagraph(r, out var fail);
        if (p == null) return fail!;
        var ppr = p.ParagraphProperties;
        // Only direct properties and the directly assigned style are consulted, not the styles it
        // is based on or the document defaults.
        var style = StyleById(StyleIdOf(p))?.StyleParagraphProperties;
        var errs = new List<string>();

        // alignment
        if (r.Str("alignment") is string align)
        {
            // No justification anywhere is read as left.
            var j = ppr?.Justification?.Val?.InnerText ?? style?.Justification?.Val?.InnerText ?? "left";
            string got = j switch
            {
                "both" => "justify",
                "start" => "left",
                "end" => "right",
                _ => j,
            };
            if (!string.Equals(got, align, StringComparison.OrdinalIgnoreCase)) errs.Add($"alignment={got}");
        }

        // Spacing comes whole from one source: if the paragraph has its own spacing element, the
        // style's spacing is ignored even for attributes that element leaves unset.
        var sp = ppr?.SpacingBetweenLines ?? style?.SpacingBetweenLines;

        // Spacing is stored in twentieths of a point, so After="240" is 12 pt; the tolerance is
        // half a point.
        if (r.Num("spacing_after") is double after &&
            Math.Abs(int.Parse(sp?.After?.Value ?? "0") / 20.0 - after) > 0.5)
            errs.Add($"after={sp?.After?.Value ?? "0"}twips");
        if (r.Num("spacing_before") is double bef &&
            Math.Abs(int.Parse(sp?.Before?.Value ?? "0") / 20.0 - bef) > 0.5)
            errs.Add($"before={sp?.Before?.Value ?? "0"}twips");
        // Passes only when the line rule is exact and the stored line is within 0.5 pt of the
        // wanted value.
        if (r.Num("line_exact") is double le &&
            !(sp?.LineRule?.Value == LineSpacingRuleValues.Exact &&
              int.TryParse(sp.Line?.Value, out int l) && Math.Abs(l / 20.0 - le) < 0.5))
            errs.Add($"line={sp?.Line?.Value ?? "auto"} rule={sp?.LineRule?.InnerText ?? "auto"}");

        // Single/multiple spacing is stored as lineRule=auto with line = n*240, so 360 means 1.5
        // lines; when no spacing is set, the check assumes single spacing (1.0). An exact or
        // at-least line is in twentieths of a point, not lines, so it never passes.
        if (r.Num("line_spacing") is double ls)
        {
            // dòng nhiều lần: giá trị lưu là lineRule=auto, line = n*240
            double got = sp?.Line?.Value is string v ? int.Parse(v) / 240.0 : 1.0;
            if (sp?.LineRule is { } rule && rule.Value != LineSpacingRuleValues.Auto)
                errs.Add($"line={sp.Line?.Value ?? "auto"} rule={rule.InnerText}");
            else if (Math.Abs(got - ls) > 0.05)
                errs.Add($"line={got:0.##}");
        }

        // Indents are in twips, so Left="720" is 0.5 inch. Only FirstLine is read, so a hanging
        // indent counts as 0.
        var ind = ppr?.Indentation ?? style?.Indentation;
        if (r.Num("indent_left") is double il &&
            Math.Abs(int.Parse(ind?.Left?.Value ?? "0") / 1440.0 - il) > 0.05)
            errs.Add($"left={ind?.Left?.Value ?? "0"}");
        if (r.Num("first_line") is double fl &&
            Math.Abs(int.Parse(ind?.FirstLine?.Value ?? "0") / 1440.0 - fl) > 0.05)
            errs.Add($"firstLine={ind?.FirstLine?.Value ?? "0"}");

        return errs.Count == 0
            ? RuleResult.Ok(r.Type)
            : RuleResult.Fail(r.Type, null, string.Join(", ", errs), null);
    }

    /// <summary>
    /// An empty or absent text never matches because Has rejects empty needles, so the rule then
    /// fails.
    /// </summary>
    RuleResult RunFormat(Rule r)
    {
        string text = r.Str("text") ?? "";
        var p = Paragraphs.FirstOrDefault(x => Has(x.InnerText, text));
        if (p == null) return RuleResult.Fail(r.Type, text, null, "Không tìm thấy chuỗi");

        // Only runs that are direct children of the paragraph are examined. When the text is split
        // across runs and no single run contains it, every non-blank run is checked instead.
        var runs = p.Elements<Run>().Where(x => Has(x.InnerText, text)).ToList();
        if (runs.Count == 0)
            runs = p.Elements<Run>().Where(x => !string.IsNullOrWhiteSpace(x.InnerText)).ToList();
        if (runs.Count == 0) return RuleResult.Fail(r.Type, text, null, "Đoạn không có run");

        var styleRp = StyleById(StyleIdOf(p))?.StyleRunProperties;
        // The character style of the first run that resolves to a defined style is applied as the
        // fallback for all runs.
        var charStyleRp = runs.Select(x => StyleById(x.RunProperties?.RunStyle?.Val?.Value)?.StyleRunProperties)
                              .FirstOrDefault(x => x != null);

        // An on/off element present without val counts as on, and an absent one as off.
        static bool On(OnOffType? t) => t != null && (t.Val?.Value ?? true);
        // All selected runs must pass, so with bold=false the check passes as soon as one run is
        // not bold.
        bool Every(Func<Run, bool> test) => runs.All(test);

        var errs = new List<string>();
        if (r.Bool("bold") is bool bo &&
            Every(x => On(x.RunProperties?.Bold ?? charStyleRp?.Bold ?? styleRp?.Bold)) != bo)
            errs.Add("bold");
        if (r.Bool("italic") is bool it &&
            Every(x => On(x.RunProperties?.Italic ?? charStyleRp?.Italic ?? styleRp?.Italic)) != it)
            errs.Add("italic");
        // Underline counts as on unless its val is "none".
        if (r.Bool("underline") is bool un &&
            Every(x => (x.RunProperties?.Underline ?? charStyleRp?.Underline ?? styleRp?.Underline) is Underline u
                       && u.Val?.InnerText != "none") != un)
            errs.Add("underline");

        // Sizes are half-points, so 24 is 12 pt. The comparison is exact, and a run with no size
        // anywhere fails it.
        if (r.Num("size") is double sz &&
            !Every(x => (x.RunProperties?.FontSize?.Val?.Value ?? charStyleRp?.FontSize?.Val?.Value
                         ?? styleRp?.FontSize?.Val?.Value) is string v && int.Parse(v) / 2.0 == sz))
            errs.Add("size");

        // The expected colour has any leading # removed before a case-insensitive match against
        // the stored hex value.
        if (r.Str("color") is string col &&
            !Every(x => string.Equals(x.RunProperties?.Color?.Val?.Value ?? charStyleRp?.Color?.Val?.Value
                                      ?? styleRp?.Color?.Val?.Value, col.TrimStart('#'),
                                      StringComparison.OrdinalIgnoreCase)))
            errs.Add("color");

        // Spaces are removed from the expected value, so "dark blue" matches darkBlue.
        if (r.Str("highlight") is string hl &&
            !Every(x => string.Equals(x.RunProperties?.Highlight?.Val?.InnerText ?? HighlightOf(charStyleRp)
                                      ?? HighlightOf(styleRp), hl.Replace(" ", ""),
                                      StringComparison.OrdinalIgnoreCase)))
            errs.Add("highlight");

        // Only the ASCII font slot is read, with a substring match.
        if (r.Str("font") is string fn &&
            !Every(x => Has(x.RunProperties?.RunFonts?.Ascii?.Value ?? charStyleRp?.RunFonts?.Ascii?.Value
                            ?? styleRp?.RunFonts?.Ascii?.Value ?? "", fn)))
            errs.Add("font");

        return errs.Count == 0 ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, null, "sai: " + string.Join(", ", errs), null);
    }

    RuleResult TextExists(Rule r, bool want)
    {
        // "contains" takes precedence over "text". With an empty needle nothing is found, so
        // text_exists fails and text_absent passes.
        string needle = r.Str("contains") ?? r.Str("text") ?? "";
        // tìm cả trong header/footer đính kèm
        string all = Body.InnerText + " "
            + string.Join(" ", _main.HeaderParts.Select(h => h.Header?.InnerText))
            + " " + string.Join(" ", _main.FooterParts.Select(f => f.Footer?.InnerText));
        bool found = Has(all, needle);
        return found == want
            ? RuleResult.Ok(r.Type)
            : RuleResult.Fail(r.Type, want ? needle : "(không có) " + needle, found ? "có" : "không có", null);
    }

    RuleResult PageMargins(Rule r)
    {
        // Margins come from the last section only.
        var pm = LastSection?.GetFirstChild<PageMargin>();
        if (pm == null) return RuleResult.Fail(r.Type, null, null, "Không có pgMar");

        double top = Twips(pm.Top?.Value), bot = Twips(pm.Bottom?.Value), left = Twips((int?)pm.Left?.Value), right = Twips((int?)pm.Right?.Value);

        double? gT = r.Num("top"), gB = r.Num("bottom"), gL = r.Num("left"), gR = r.Num("right");
        // A recognized preset overrides any individual sides given; an unknown preset leaves them.
        // Each side must be within 0.05 inch, and sides left unset are not checked.
        switch (r.Str("preset")?.ToLowerInvariant())
        {
            case "narrow": gT = gB = gL = gR = 0.5; break;
            case "normal": gT = gB = gL = gR = 1.0; break;
            case "moderate": gT = gB = 1.0; gL = gR = 0.75; break;
            case "wide": gT = gB = 1.0; gL = gR = 2.0; break;
        }

        bool ok = (gT == null || Math.Abs(top - gT.Value) < 0.05)
               && (gB == null || Math.Abs(bot - gB.Value) < 0.05)
               && (gL == null || Math.Abs(left - gL.Value) < 0.05)
               && (gR == null || Math.Abs(right - gR.Value) < 0.05);

        string got = $"{top:0.##}/{bot:0.##}/{left:0.##}/{right:0.##}";
        // Without a preset, the expected text lists the four values, with blanks for unset sides.
        return ok ? RuleResult.Ok(r.Type, got) : RuleResult.Fail(r.Type, r.Str("preset") ?? $"{gT}/{gB}/{gL}/{gR}", got, null);
    }

    RuleResult PageOrientation(Rule r)
    {
        var ps = LastSection?.GetFirstChild<PageSize>();
        // Landscape if the orient attribute says so or the width exceeds the height; a missing
        // pgSz reads as portrait.
        string got = ps?.Orient?.Value == PageOrientationValues.Landscape
                     || (ps?.Width?.Value is uint w && ps.Height?.Value is uint h && w > h)
            ? "landscape" : "portrait";
        return string.Equals(got, r.Str("expect"), StringComparison.OrdinalIgnoreCase)
            ? RuleResult.Ok(r.Type, got)
            : RuleResult.Fail(r.Type, r.Str("expect"), got, null);
    }

    RuleResult PageSize(Rule r)
    {
        var ps = LastSection?.GetFirstChild<PageSize>();
        if (ps?.Width?.Value is not uint w || ps.Height?.Value is not uint h)
            return RuleResult.Fail(r.Type, null, null, "Không có pgSz");

        // chuẩn hoá: rộng ≤ cao, đơn vị inch
        double longSide = Math.Max(w, h) / 1440.0, shortSide = Math.Min(w, h) / 1440.0;

        (double W, double H) expect = r.Str("expect")?.ToLowerInvariant() switch
        {
            "a4" => (8.27, 11.69),
            "letter" => (8.5, 11.0),
            "legal" => (8.5, 14.0),
            "a5" => (5.83, 8.27),
            _ => (r.Num("width") ?? 0, r.Num("height") ?? 0),
        };

        bool ok = Math.Abs(shortSide - expect.W) < 0.05 && Math.Abs(longSide - expect.H) < 0.05;
        return ok ? RuleResult.Ok(r.Type, $"{shortSide:0.##}x{longSide:0.##}")
                  : RuleResult.Fail(r.Type, r.Str("expect") ?? $"{expect.W}x{expect.H}", $"{shortSide:0.##}x{longSide:0.##}", null);
    }

    /// <summary>
    /// Any part value other than header or footer, including null, yields every header root
    /// followed by every footer root.
    /// </summary>
    IEnumerable<OpenXmlPartRootElement> HeaderFooterRoots(string? part) => part?.ToLowerInvariant() switch
    {
        "header" => _main.HeaderParts.Select(h => (OpenXmlPartRootElement)h.Header!),
        "footer" => _main.FooterParts.Select(f => (OpenXmlPartRootElement)f.Footer!),
        _ => _main.HeaderParts.Select(h => (OpenXmlPartRootElement)h.Header!)
            .Concat(_main.FooterParts.Select(f => (OpenXmlPartRootElement)f.Footer!))
    };

    /// <summary>
    /// Matches simple-field instructions or complex field code text as case-insensitive substrings,
    /// so "PAGE" also matches an instruction such as NUMPAGES. Content controls count only when the
    /// field asked for is PAGE and their raw XML contains that word.
    /// </summary>
    static bool HasField(OpenXmlElement root, string field)
    {
        return root.Descendants<SimpleField>().Any(f => (f.Instruction?.Value ?? "").Contains(field, StringComparison.OrdinalIgnoreCase))
            || root.Descendants<FieldCode>().Any(f => (f.Text ?? "").Contains(field, StringComparison.OrdinalIgnoreCase))
            || root.Descendants<SdtBlock>().Concat<OpenXmlElement>(root.Descendants<SdtRun>())
                   .Any(s => s.InnerXml.Contains("PAGE", StringComparison.OrdinalIgnoreCase) && field == "PAGE");
    }
}
