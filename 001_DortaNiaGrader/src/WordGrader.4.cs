/*
 * Runs rule checks on an opened Word document without Office. Each private method takes a Rule and
 * reads its optional parameters through Str, Int and Num. It inspects the main part (_main), its
 * headers, footers, settings or the Body, Paragraphs and Drawings views, and returns RuleResult.Ok
 * or RuleResult.Fail with the expected and found text. Text matching goes through the Has and Norm
 * helpers, and the static helpers at the end read border, page orientation and numbering values.
 */
using System.Text.RegularExpressions;
using OpenXml = DocumentFormat.OpenXml;
using D = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DortaNia.Grader;

/// <summary>Kiểm tra file .docx bằng OpenXML thuần C#, không MS Office.</summary>
public sealed partial class WordGrader : IDisposable
{
    private RuleResult HeaderFooterAbsent(Rule r)
    {
        // Collects the non-blank text of every header and footer part; a part whose root is null
        // counts as empty.
        var hf = _main.HeaderParts.Select(h => h.Header?.InnerText ?? "")
                 .Concat(_main.FooterParts.Select(f => f.Footer?.InnerText ?? ""))
                 .Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        // Drawings are counted separately so that a header holding only an image, which has no
        // text, still fails.
        int imgs = _main.HeaderParts.Sum(h => h.Header?.Descendants<W.Drawing>().Count() ?? 0)
                 + _main.FooterParts.Sum(f => f.Footer?.Descendants<W.Drawing>().Count() ?? 0);
        if (hf.Count > 0 || imgs > 0) return RuleResult.Fail(r.Type, "không header/footer", $"{hf.Count} phần có chữ, {imgs} hình");
        return RuleResult.Ok(r.Type);
    }

    private RuleResult ImageHyperlink(Rule r)
    {
        var list = Drawings.ToList();
        // The index parameter is 1-based, so index 2 keeps only the second drawing; an index past
        // the end leaves an empty list and the rule fails.
        if (r.Int("index") is int i) list = i - 1 < list.Count ? new() { list[i - 1] } : new();
        foreach (var d in list)
        foreach (var h in d.Descendants<D.HyperlinkOnClick>())
        {
            // The click hyperlink stores only a relationship id, which is resolved through
            // HyperlinkRelationships to its URI; an unresolved id gives an empty string.
            var target = h.Id is { } id ? _main.HyperlinkRelationships.FirstOrDefault(x => x.Id == id)?.Uri?.ToString() ?? "" : "";
            var t = r.Str("target");
            // With no target parameter, the first hyperlink found passes whatever its URI;
            // otherwise the URI must contain the target, ignoring case.
            if (t == null || target.Contains(t, StringComparison.OrdinalIgnoreCase)) return RuleResult.Ok(r.Type, target);
        }
        return RuleResult.Fail(r.Type, r.Str("target") ?? "hyperlink", null, "Ảnh chưa có liên kết");
    }

    private RuleResult ImageBorder(Rule r)
    {
        var list = Drawings.ToList();
        if (r.Int("index") is int i) list = i - 1 < list.Count ? new() { list[i - 1] } : new();
        foreach (var d in list)
        {
            // Only the outline of the first picture ShapeProperties is read; a drawing with no
            // outline or an explicit NoFill has no border and is skipped.
            var outln = d.Descendants<D.Pictures.ShapeProperties>().FirstOrDefault()?.GetFirstChild<D.Outline>();
            if (outln == null || outln.GetFirstChild<D.NoFill>() != null) continue;
            var hex = outln.GetFirstChild<D.SolidFill>()?.RgbColorModelHex?.Val?.Value;
            var scheme = outln.GetFirstChild<D.SolidFill>()?.SchemeColor?.Val?.InnerText;
            // Colors are compared after Norm, with any leading '#' removed from the parameter, as
            // a suffix match, so "#FF0000" matches a hex of "FF0000".
            if (r.Str("color") is { } c && !Norm(hex).EndsWith(Norm(c.TrimStart('#')))) continue;
            if (r.Str("scheme") is { } s && !string.Equals(scheme, s, StringComparison.OrdinalIgnoreCase)) continue;
            // Outline width is in EMUs at 12700 per point, so 25400 gives 2 pt; a tolerance of
            // 0.01 pt allows for rounding.
            if (r.Num("min_width") is { } m && !(outln.Width?.Value is { } w && w / 12700.0 >= m - 0.01)) continue;
            // Every given filter must hold for the same drawing before it passes.
            return RuleResult.Ok(r.Type, hex ?? scheme ?? "line");
        }
        return RuleResult.Fail(r.Type, r.Str("color") ?? r.Str("scheme") ?? "viền ảnh");
    }

    private RuleResult FormattingCleared(Rule r)
    {
        string text = r.Str("text") ?? "";
        // Only the first paragraph containing the text is judged.
        var p = Paragraphs.FirstOrDefault(x => Has(x.InnerText, text));
        if (p == null) return RuleResult.Fail(r.Type, text, null, "Không tìm thấy");
        var runs = p.Elements<W.Run>().Where(x => Has(x.InnerText, text)).ToList();
        // When the text spans several runs so no single run contains it, every non-blank run of
        // the paragraph is checked instead.
        if (runs.Count == 0) runs = p.Elements<W.Run>().Where(x => !string.IsNullOrWhiteSpace(x.InnerText)).ToList();
        // The paragraph passes with no style or a style id that normalizes to "normal".
        bool styleOk = StyleIdOf(p) == null || Norm(StyleIdOf(p)) == "normal";
        // Run properties may hold only language, proofing, font, complex-script size and kerning
        // children; any other child, such as bold, counts as leftover formatting.
        bool runOk = runs.All(x => x.RunProperties == null || x.RunProperties.ChildElements.All(c =>
            c.LocalName is "lang" or "noProof" or "rFonts" or "szCs" or "kern"));
        if (!(styleOk && runOk))
            return RuleResult.Fail(r.Type, "không định dạng",
                (styleOk ? "" : $"style {StyleNameOf(p)} ") + (runOk ? "" : "còn định dạng run"));
        return RuleResult.Ok(r.Type);
    }

    private RuleResult CompatMode(Rule r)
    {
        var val = _main.DocumentSettingsPart?.Settings
                  ?.GetFirstChild<W.Compatibility>()?.Elements<W.CompatibilitySetting>()
                  .FirstOrDefault(c => c.Name?.Value == W.CompatSettingNameValues.CompatibilityMode)?.Val?.Value;
        // A missing or unparsable compatibility mode counts as 0 and is reported as "Compatibility
        // Mode"; the default minimum is 15.
        if (!int.TryParse(val, out int cur)) cur = 0;
        int want = r.Int("min") ?? 15;
        return cur >= want ? RuleResult.Ok(r.Type, cur.ToString()) : RuleResult.Fail(r.Type, "≥" + want, cur == 0 ? "Compatibility Mode" : cur.ToString());
    }

    private RuleResult TextEffectExists(Rule r)
    {
        // "header" and "footer" search those parts; any other value, including none, searches the
        // body.
        var scope = (r.Str("part") ?? "body") switch
        {
            "header" => _main.HeaderParts.Select(h => (OpenXml.OpenXmlElement?)h.Header),
            "footer" => _main.FooterParts.Select(f => (OpenXml.OpenXmlElement?)f.Footer),
            _ => new OpenXml.OpenXmlElement?[] { Body },
        };
        foreach (var s in scope.Where(x => x != null))
            foreach (var run in s!.Descendants<W.Run>())
            {
                if (r.Str("contains") is { } c && !Has(run.InnerText, c)) continue;
                string xml = run.RunProperties?.OuterXml ?? "";
                // Effects are found by substring on the serialized run properties, so any w14
                // fill, shadow, glow, reflection or outline element passes.
                if (xml.Contains("w14:textFill") || xml.Contains("w14:shadow") || xml.Contains("w14:glow")
                    || xml.Contains("w14:reflection") || xml.Contains("w14:textOutline")) return RuleResult.Ok(r.Type);
            }
        return RuleResult.Fail(r.Type, "text effect", null, "Không có hiệu ứng chữ");
    }

    private RuleResult BookmarkExists(Rule r)
    {
        // Names are compared ignoring case; with no name parameter, only bookmarks without a name
        // match.
        var list = Body.Descendants<W.BookmarkStart>().Where(b => string.Equals(b.Name?.Value, r.Str("name"), StringComparison.OrdinalIgnoreCase)).ToList();
        // The failure message lists up to five existing bookmark names.
        if (list.Count == 0) return RuleResult.Fail(r.Type, r.Str("name"), string.Join(",", Body.Descendants<W.BookmarkStart>().Select(b => b.Name?.Value).Take(5)), "Không có bookmark");
        // At least one matching bookmark must sit in a paragraph whose text contains before_text.
        if (r.Str("before_text") is { } bt)
            if (!list.Any(b => Has(b.Ancestors<W.Paragraph>().FirstOrDefault()?.InnerText, bt)))
                return RuleResult.Fail(r.Type, $"bookmark tại \"{bt}\"", "ở đoạn khác");
        return RuleResult.Ok(r.Type, r.Str("name"));
    }

    private RuleResult TocLevels(Rule r)
    {
        // Takes the first instruction containing "TOC", searching complex field codes before
        // simple fields.
        string? instr = Body.Descendants<W.FieldCode>().Select(f => f.Text)
            .Concat(Body.Descendants<W.SimpleField>().Select(f => f.Instruction?.Value ?? ""))
            .FirstOrDefault(t => t.Contains("TOC", StringComparison.OrdinalIgnoreCase));
        if (instr == null) return RuleResult.Fail(r.Type, "TOC", null, "Không có mục lục");
        // Reads the \o outline switch, so "1-2" gives a maximum level of 2; only single-digit
        // levels are captured.
        var m = Regex.Match(instr, @"\\o\s+""?(\d)-(\d)""?");
        int max = m.Success ? int.Parse(m.Groups[2].Value) : 3; // mặc định TOC = 3 cấp
        int want = r.Int("max") ?? 1;
        if (max != want) return RuleResult.Fail(r.Type, $"1-{want}", m.Success ? m.Value : "mặc định 1-3");
        // Even with the right switch, a paragraph styled TOC2 to TOC9 deeper than the wanted level
        // means the table was not refreshed; with want 2, a TOC3 paragraph fails.
        bool deep = Paragraphs.Any(p => Regex.IsMatch(StyleIdOf(p) ?? "", @"^TOC([2-9])$") && int.Parse(Regex.Match(StyleIdOf(p)!, @"\d").Value) > want);
        return deep ? RuleResult.Fail(r.Type, $"chỉ cấp 1-{want}", "còn mục cấp sâu hơn", "Chưa cập nhật mục lục") : RuleResult.Ok(r.Type, m.Value);
    }

    private RuleResult Model3dExists(Rule r)
    {
        // Falls back to a raw search of the body XML when no graphic data URI names a 3D model.
        bool has = Body.Descendants<D.GraphicData>().Any(g => g.Uri?.Value?.Contains("model3d", StringComparison.OrdinalIgnoreCase) == true)
                   || Body.OuterXml.Contains("2017/model3d");
        return has ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "3D model");
    }

    private RuleResult SmartArtAltText(Rule r)
    {
        // SmartArt is recognized by a graphic data URI containing "/diagram"; the first such
        // drawing with usable alt text passes.
        foreach (var d in Drawings.Where(d => d.Descendants<D.GraphicData>().Any(g => g.Uri?.Value?.Contains("/diagram") == true)))
        {
            var pr = d.Descendants<OpenXml.Drawing.Wordprocessing.DocProperties>().FirstOrDefault();
            // Description and title are joined, so either one alone counts as alt text.
            string alt = ((pr?.Description?.Value ?? "") + " " + (pr?.Title?.Value ?? "")).Trim();
            if (!string.IsNullOrEmpty(alt) && (r.Str("contains") == null || Has(alt, r.Str("contains")!))) return RuleResult.Ok(r.Type, alt);
        }
        return RuleResult.Fail(r.Type, r.Str("contains") ?? "alt text", null, "SmartArt chưa có Alt Text");
    }

    private RuleResult HeaderExists(Rule r)
    {
        string part = r.Str("part") ?? "header";
        // A part counts as present if any header or footer has text, a drawing or a field, so a
        // page-number field alone is enough.
        var found = (part == "footer" ? _main.FooterParts.Select(f => f.Footer) : _main.HeaderParts.Select(h => (OpenXml.OpenXmlElement?)h.Header))
            .Any(p => p != null && (!string.IsNullOrWhiteSpace(p.InnerText) || p.Descendants<W.Drawing>().Any() || p.Descendants<W.SimpleField>().Any() || p.Descendants<W.FieldCode>().Any()));
        return found ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, part, null, "Chưa có");
    }

    private RuleResult TableCount(Rule r)
    {
        int n = Body.Descendants<W.Table>().Count();
        // An exact expected count takes precedence; otherwise the minimum defaults to 1.
        if (r.Int("expect") is int exp) return n == exp ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, exp.ToString(), n.ToString());
        return n >= (r.Int("min") ?? 1) ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, "≥" + (r.Int("min") ?? 1), n.ToString());
    }

    /// <summary>
    /// A border counts only when its value is neither none nor nil; an optional style is compared
    /// with the attribute's XML text, such as "single".
    /// </summary>
    private static bool IsBorderSet(W.BorderType? x, Rule r) => x != null && x.Val != null && x.Val.Value != W.BorderValues.None
        && x.Val.Value != W.BorderValues.Nil && (r.Str("style") == null || string.Equals(x.Val.InnerText, r.Str("style"), StringComparison.OrdinalIgnoreCase));

    internal static string OrientationOf(W.SectionProperties s)
    {
        var ps = s.GetFirstChild<W.PageSize>();
        // Landscape is either declared explicitly or inferred from width exceeding height, so a
        // 15840 by 12240 page is landscape.
        return ps?.Orient?.Value == W.PageOrientationValues.Landscape || ps?.Width?.Value is uint w && ps.Height?.Value is uint h && w > h ? "landscape" : "portrait";
    }

    /// <summary>
    /// Gives null when the paragraph carries no numbering id.
    /// </summary>
    internal static int? NumberingIdOf(W.Paragraph p) => p.ParagraphProperties?.NumberingProperties?.NumberingId?.Val?.Value;
}
