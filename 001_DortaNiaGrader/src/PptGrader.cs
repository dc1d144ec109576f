/*
 * Grades a PowerPoint package against rule specs, where each rule carries a type string and named
 * arguments read through Int, Str, Bool, Num and StrList. The constructor opens the package
 * read-only and caches the slide parts in presentation order. Grade hands the tasks to GraderCore
 * with Check as the per-rule callback, and Check dispatches by rule type through three chained
 * switches that end in an unsupported-rule failure. Most rule methods first narrow the slides with
 * Targets, then scan slide XML and build a RuleResult with Ok or Fail from expected and actual
 * strings. Text matching uses Has, a trimmed case-insensitive substring test that is false for an
 * empty needle, and names are compared after Norm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace DortaNia.Grader;

/// <summary>
/// Holds an open package, so each instance must be disposed once grading is done; GradeFile shows
/// the intended using pattern.
/// </summary>
public sealed class PptGrader : IDisposable
{
    /// <summary>
    /// The open package that every rule reads from; Dispose closes it before any owned stream.
    /// </summary>
    readonly DocumentFormat.OpenXml.Packaging.PresentationDocument _doc;
    /// <summary>
    /// Presentation part: the source of the slide list, slide size, sections, masters, handout
    /// master and show properties.
    /// </summary>
    readonly DocumentFormat.OpenXml.Packaging.PresentationPart _pres;
    /// <summary>
    /// Slide parts in slide id list order, so index i is slide number i + 1 as Targets reports it.
    /// Ids whose relationship does not resolve to a SlidePart are dropped, so numbering counts only
    /// resolvable slides.
    /// </summary>
    readonly List<DocumentFormat.OpenXml.Packaging.SlidePart> _slides;
    /// <summary>
    /// Set only when the grader opened the stream itself; a stream passed in by the caller stays
    /// the caller's to close.
    /// </summary>
    readonly Stream? _ownedStream;

    /// <summary>
    /// Opens the file for reading and hands ownership to the instance, so Dispose also closes the
    /// file.
    /// </summary>
    public PptGrader(string path) : this(File.OpenRead(path), owns: true) { }
    /// <summary>
    /// The caller keeps ownership of the stream and must keep it open for as long as the grader is
    /// used.
    /// </summary>
    public PptGrader(Stream stream) : this(stream, owns: false) { }
    /// <summary>
    /// Shared constructor; owns decides whether the stream is recorded for disposal.
    /// </summary>
    PptGrader(Stream stream, bool owns)
    {
        // Assigned before the package is opened so that the catch block below can release an owned
        // stream when opening fails.
        _ownedStream = owns ? stream : null;
        // The false argument opens the package read-only, so grading never writes back to the
        // student's file. A file that cannot be read as a presentation releases the stream.
        try
        {
            _doc = DocumentFormat.OpenXml.Packaging.PresentationDocument.Open(stream, false);
            // A package without a presentation part is rejected with InvalidDataException, which
            // the catch block rethrows after releasing the stream.
            _pres = _doc.PresentationPart ?? throw new InvalidDataException("Không có PresentationPart");
            // A missing slide id list yields zero slides, so count rules see 0 and Targets rejects
            // every slide number.
            _slides = (_pres.Presentation.SlideIdList?.Elements<SlideId>() ?? Enumerable.Empty<SlideId>())
                .Select(id => _pres.GetPartById(id.RelationshipId!) as DocumentFormat.OpenXml.Packaging.SlidePart)
                .Where(s => s != null).Select(s => s!).ToList();
        }
        catch { _ownedStream?.Dispose(); throw; }
    }

    /// <summary>
    /// Closes the package first and then the owned stream, which is null for caller-supplied
    /// streams.
    /// </summary>
    public void Dispose() { _doc.Dispose(); _ownedStream?.Dispose(); }

    /// <summary>
    /// One-shot entry point: opens the file, grades it and disposes the grader even when grading
    /// throws.
    /// </summary>
    public static ProjectResult GradeFile(string path, IEnumerable<TaskSpec> tasks)
    { using var g = new PptGrader(path); return g.Grade(tasks); }

    /// <summary>
    /// GraderCore receives Check as the callback for each rule; how task scores are combined from
    /// the results is decided there.
    /// </summary>
    public ProjectResult Grade(IEnumerable<TaskSpec> tasks)
        => GraderCore.Grade(tasks, Check);

    /// <summary>
    /// First of three dispatch switches. Unknown types fall through to CheckExtra and then
    /// CheckExtra2, which returns a not-supported failure. doc_property is passed the whole package
    /// so GraderCore can read its document properties.
    /// </summary>
    public RuleResult Check(Rule r) => r.Type switch
    {
        "slide_count" => SlideCount(r),
        "slide_size" => SlideSize(r),
        "slide_layout" => SlideLayout(r),
        "slide_hidden" => SlideHidden(r),
        "slide_title" => SlideTitle(r),
        "slide_transition" => SlideTransition(r),
        "animation_exists" => AnimationExists(r),
        "section_exists" => SectionExists(r),
        "smartart_exists" => SmartArtExists(r),
        "notes_exists" => NotesExists(r),
        "table_exists" => TableExists(r),
        "chart_exists" => ChartExists(r),
        "image_exists" => ImageExists(r),
        "shape_exists" => ShapeExists(r),
        "text_contains" => TextContains(r, true),
        "text_absent" => TextContains(r, false),
        "footer" => Footer(r),
        "theme_name" => ThemeName(r),
        "hyperlink_exists" => HyperlinkExists(r),
        "doc_property" => GraderCore.DocProperty(_doc, r),
        _ => CheckExtra(r)
    };

    // ---------- helpers ----------
    static bool Has(string? hay, string? needle) => !string.IsNullOrEmpty(needle) && (hay ?? "").Contains(needle.Trim(), System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Removes whitespace, underscores, hyphens and ampersands and lowercases the rest, so "Title
    /// &amp; Content" and "title_content" both become "titlecontent". Null becomes empty, so a
    /// missing argument compares equal to a missing name.
    /// </summary>
    static string Norm(string? s) => Regex.Replace(s ?? "", @"[\s_\-&]", "").ToLowerInvariant();

    /// <summary>
    /// Resolves the optional 1-based "slide" argument into (number, part) pairs. Callers must check
    /// fail before using the list: it is null on success and holds the failure when the number is
    /// out of range.
    /// </summary>
    List<(int No, DocumentFormat.OpenXml.Packaging.SlidePart S)> Targets(Rule r, out RuleResult fail)
    {
        // Null signals success; every caller tests fail != null before reading the returned list.
        fail = null!;
        // Pairs each part with its 1-based number, so the result strings report slides the way a
        // user counts them.
        var all = _slides.Select((s, i) => (i + 1, s)).ToList();
        if (r.Int("slide") is int n)
        {
            // Example: with 5 slides and slide = 6 the rule fails with expected "slide 6" and
            // actual "5 slide", and an empty list is returned.
            if (n < 1 || n > all.Count) { fail = RuleResult.Fail(r.Type, $"slide {n}", $"{all.Count} slide", "Không có slide này"); return new(); }
            // A valid number narrows the list to exactly one entry, which is why single-slide
            // branches may safely index element 0.
            return new() { all[n - 1] };
        }
        return all;
    }
    /// <summary>
    /// Text of the first shape whose placeholder type is Title or CenteredTitle. Returns null when
    /// there is none, including placeholders that carry no explicit type, and callers replace that
    /// null with an empty string.
    /// </summary>
    static string TitleOf(DocumentFormat.OpenXml.Packaging.SlidePart s)
        => s.Slide.Descendants<P.Shape>().FirstOrDefault(sh =>
            sh.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value is var v
            && (v == PlaceholderValues.Title || v == PlaceholderValues.CenteredTitle))?.InnerText;
    /// <summary>
    /// Name of the layout the slide is linked to, or an empty string when the layout or its name is
    /// absent.
    /// </summary>
    static string LayoutNameOf(DocumentFormat.OpenXml.Packaging.SlidePart s)
        => s.SlideLayoutPart?.SlideLayout?.CommonSlideData?.Name?.Value ?? "";
    // Graphic frame theo uri dữ liệu (diagram/table/chart) bất kể nó được bọc ra sao.
    static IEnumerable<P.GraphicFrame> Frames(DocumentFormat.OpenXml.Packaging.SlidePart s, string uriPart)
        => s.Slide.Descendants<P.GraphicFrame>().Where(f => f.Graphic?.GraphicData?.Uri?.Value?.Contains(uriPart, System.StringComparison.OrdinalIgnoreCase) == true);

    // ---------- rules ----------
    RuleResult SlideCount(Rule r)
    {
        // An "expect" argument requests an exact count and takes precedence over "min", which
        // defaults to 1. Example: 3 slides with min 5 fails with expected "≥5" and actual "3".
        var n = _slides.Count;
        if (r.Int("expect") is int e) return n == e ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, e.ToString(), n.ToString());
        var min = r.Int("min") ?? 1;
        return n >= min ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, $"≥{min}", n.ToString());
    }
    RuleResult SlideSize(Rule r)
    {
        // Slide size in EMUs from the presentation's sldSz element.
        var size = _pres.Presentation.SlideSize;
        if (size?.Cx?.Value is not int cx || size.Cy?.Value is not int cy) return RuleResult.Fail(r.Type, null, null, "Không có sldSz");
        // Only the aspect ratio matters here. Example: 12192000 / 6858000 ≈ 1.778 is within 0.05
        // of 16/9 and counts as widescreen, and 9144000 / 6858000 ≈ 1.333 counts as standard.
        var ratio = (double)cx / cy;
        // Any other ratio is written with up to two decimals, so an expect of "1.6" can match a
        // 16:10 size. A missing expect never equals the computed name.
        var name = System.Math.Abs(ratio - 16.0 / 9) < 0.05 ? "widescreen" : System.Math.Abs(ratio - 4.0 / 3) < 0.05 ? "standard" : $"{ratio:0.##}";
        return string.Equals(name, r.Str("expect"), System.StringComparison.OrdinalIgnoreCase) ? RuleResult.Ok(r.Type, name) : RuleResult.Fail(r.Type, r.Str("expect"), name);
    }
    /// <summary>
    /// Passes when any targeted slide's normalized layout name equals the normalized "layout"
    /// argument; a failure reports the layout of the first targeted slide.
    /// </summary>
    RuleResult SlideLayout(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var want = Norm(r.Str("layout"));
        // hit is a value tuple, so when no slide matches, its S field is null; the next line
        // relies on that to detect the miss.
        var hit = ts.FirstOrDefault(x => Norm(LayoutNameOf(x.S)) == want);
        return hit.S == null ? RuleResult.Fail(r.Type, r.Str("layout"), ts.Count > 0 ? LayoutNameOf(ts[0].S) : null) : RuleResult.Ok(r.Type, LayoutNameOf(hit.S));
    }
    /// <summary>
    /// A slide counts as hidden only when its show attribute is present and false; an absent
    /// attribute means shown. "expect" defaults to true, meaning the slide should be hidden.
    /// </summary>
    RuleResult SlideHidden(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var want = r.Bool("expect") ?? true;
        var actual = ts.Select(x => x.S.Slide.Show is { } h && !h.Value).ToList();
        // With "slide" given, Targets returned exactly one entry, so actual[0] is that slide;
        // otherwise any slide in the wanted state passes. The failure message reports the first
        // targeted slide's state.
        var ok = r.Int("slide") is not null ? actual[0] == want : actual.Any(h => h == want);
        return ok ? RuleResult.Ok(r.Type, null) : RuleResult.Fail(r.Type, want ? "ẩn" : "hiện", actual.FirstOrDefault() ? "ẩn" : "hiện");
    }
    /// <summary>
    /// "expect" checks a trimmed, case-insensitive exact title and overrides "contains". Either way
    /// the Ok result reports the first targeted slide's title, which need not be the one that
    /// matched.
    /// </summary>
    RuleResult SlideTitle(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var titles = ts.Select(x => TitleOf(x.S) ?? "").ToList();
        if (r.Str("expect") is string exact)
            return titles.Any(x => string.Equals(x.Trim(), exact.Trim(), System.StringComparison.OrdinalIgnoreCase)) ? RuleResult.Ok(r.Type, titles[0]) : RuleResult.Fail(r.Type, exact, titles.FirstOrDefault());
        // An absent "contains" becomes empty, and Has rejects an empty needle, so the rule then
        // fails on every slide.
        var frag = r.Str("contains") ?? "";
        return titles.Any(x => Has(x, frag)) ? RuleResult.Ok(r.Type, titles[0]) : RuleResult.Fail(r.Type, frag, titles.FirstOrDefault());
    }
    /// <summary>
    /// Compares normalized transition element names from Tkind with the normalized "kind". An empty
    /// kind accepts any transition, and a name that contains the kind also passes, so kind "fade"
    /// matches a fade element.
    /// </summary>
    RuleResult SlideTransition(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var kind = Norm(r.Str("kind"));
        var kinds = ts.Select(x => Tkind(x.S)).ToList();
        // "all" requires every targeted slide to pass, including the rule that a slide with no
        // transition fails; otherwise one slide is enough.
        bool ok = r.Bool("all") == true ? kinds.All(k => k != null && (string.IsNullOrEmpty(kind) || Norm(k) == kind || Norm(k).Contains(kind))) : kinds.Any(k => k != null && (string.IsNullOrEmpty(kind) || Norm(k) == kind || Norm(k).Contains(kind)));
        // Duration is checked only after the kind test passed, using the dur attribute of the
        // first targeted slide that has a transition.
        if (r.Num("duration") is double d && ok)
        {
            // With "all" set, only that first slide's duration is compared and the other slides'
            // values are not read.
            var dur = ts.Select(x => x.S.Slide.Descendants<P.Transition>().FirstOrDefault()).Where(x => x != null)
                .Select(x => x!.GetAttributes().FirstOrDefault(a => a.LocalName == "dur").Value).FirstOrDefault();
            // dur is treated as milliseconds with a 0.05 s tolerance: dur "1500" passes duration
            // 1.5. A missing attribute fails and is reported with the default label.
            if (dur == null || System.Math.Abs(int.Parse(dur) / 1000.0 - d) > 0.05)
                return RuleResult.Fail(r.Type, $"{d}s", dur == null ? "mặc định" : $"{int.Parse(dur) / 1000.0}s", "Thời lượng");
        }
        // The actual string lists every targeted slide's transition kind in order, with "-" for a
        // slide without a transition.
        return ok ? RuleResult.Ok(r.Type, string.Join(",", kinds.Select(k => k ?? "-"))) : RuleResult.Fail(r.Type, r.Str("kind") ?? "transition", string.Join(",", kinds.Select(k => k ?? "-")));
    }
    /// <summary>
    /// Maps effect names to the preset ids stored in the presetID attribute of animation time
    /// nodes. Keys are compared case-insensitively and callers normalize their argument first; some
    /// names share an id, such as float and floatin.
    /// </summary>
    static readonly Dictionary<string, int> Presets = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["appear"] = 1, ["flyin"] = 2, ["blinds"] = 3, ["box"] = 4,
        ["checkerboard"] = 5, ["circle"] = 6, ["diamond"] = 8, ["dissolve"] = 9,
        ["fade"] = 10, ["crawlin"] = 7, ["flashonce"] = 11,
        ["peekin"] = 12, ["plus"] = 13, ["randombars"] = 14,
        ["spiral"] = 15, ["split"] = 16, ["stretch"] = 17, ["strips"] = 18,
        ["swivel"] = 19, ["wedge"] = 20, ["wheel"] = 21, ["wipe"] = 22,
        ["zoom"] = 23, ["float"] = 42, ["floatin"] = 42,
        ["bounce"] = 26, ["grow"] = 55, ["growturn"] = 55, ["shape"] = 4,
    };

    /// <summary>
    /// Looks for a time node with a presetID on the targeted slides, optionally filtered by preset
    /// id, preset class and the text of the animated shape. The first slide with a match wins and
    /// the result reports that match's id and class.
    /// </summary>
    RuleResult AnimationExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        // An explicit "preset_id" wins over "effect". An effect name missing from Presets leaves
        // wantId null, which accepts any preset id.
        var wantId = r.Int("preset_id") ?? (r.Str("effect") is { } e && Presets.TryGetValue(Norm(e), out var pid) ? pid : (int?)null);
        var wantClass = r.Str("class");   // entr/exit/emph/path
        foreach (var (no, s) in ts)
        {
            // Nodes without a presetID are not counted as effects. A slide without timing yields
            // an empty list and is skipped.
            var nodes = s.Slide.Timing?.Descendants<CommonTimeNode>().Where(n => n.PresetId != null).ToList() ?? new List<CommonTimeNode>();
            if (nodes.Count == 0) continue;
            var matched = nodes.Where(n =>
                (wantId is null || n.PresetId?.Value is var v && v == wantId) &&
                (wantClass is null || string.Equals(n.PresetClass?.InnerText, wantClass, System.StringComparison.OrdinalIgnoreCase))).ToList();
            if (r.Str("text") is { } wantText && matched.Count > 0)
            {
                // Shape ids from the spTgt elements of the matched nodes, compared as strings with
                // each shape's cNvPr id converted by ToString.
                var ids = matched.SelectMany(n => n.Descendants<ShapeTarget>()).Select(st => st.ShapeId?.Value).Where(x => x != null).ToHashSet();
                // When no animated shape contains the text, the slide is skipped even with "slide"
                // set, and the method ends in the generic no-animation failure.
                if (!s.Slide.Descendants<P.Shape>().Any(sh => ids.Contains(sh.NonVisualShapeProperties?.NonVisualDrawingProperties?.Id?.Value.ToString()) && Has(sh.InnerText, wantText)))
                    continue;
            }
            if (matched.Count > 0)
                return RuleResult.Ok(r.Type, $"slide {no}: preset {matched[0].PresetId} {matched[0].PresetClass}");
            // Reached only when the named slide has effects but none matched; the actual string
            // lists each effect found as class:id.
            if (r.Int("slide") is not null) return RuleResult.Fail(r.Type, r.Str("effect") ?? wantClass ?? "animation", string.Join(",", nodes.Select(n => $"{n.PresetClass}:{n.PresetId}")));
        }
        return RuleResult.Fail(r.Type, r.Str("effect") ?? "animation", null, "Không có animation");
    }
    /// <summary>
    /// Reads section elements of the Office 2010 PowerPoint extension anywhere in presentation.xml.
    /// "name" requires a trimmed, case-insensitive exact match; otherwise the count must reach
    /// "min", which defaults to 1.
    /// </summary>
    RuleResult SectionExists(Rule r)
    {
        var names = _pres.Presentation.Descendants<DocumentFormat.OpenXml.Office2010.PowerPoint.Section>().Select(s => s.Name?.Value ?? "").ToList();
        if (r.Str("name") is { } n)
            return names.Any(x => string.Equals(x.Trim(), n.Trim(), System.StringComparison.OrdinalIgnoreCase)) ? RuleResult.Ok(r.Type, n) : RuleResult.Fail(r.Type, n, string.Join(",", names));
        var min = r.Int("min") ?? 1;
        return names.Count >= min ? RuleResult.Ok(r.Type, names.Count.ToString()) : RuleResult.Fail(r.Type, $"≥{min} section", names.Count.ToString());
    }
    /// <summary>
    /// SmartArt is detected as a graphic frame whose data URI contains "/diagram"; the first
    /// targeted slide that has one is reported.
    /// </summary>
    RuleResult SmartArtExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var hit = ts.FirstOrDefault(x => Frames(x.S, "/diagram").Any());
        return hit.S == null ? RuleResult.Fail(r.Type, "SmartArt") : RuleResult.Ok(r.Type, $"slide {hit.No}");
    }
    /// <summary>
    /// Reads the body placeholder of each targeted slide's notes page. Whitespace-only notes count
    /// as no notes, and "contains" further requires a substring match.
    /// </summary>
    RuleResult NotesExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var wantFrag = r.Str("contains");
        foreach (var (no, s) in ts)
        {
            var text = s.NotesSlidePart?.NotesSlide?.Descendants<P.Shape>()
                .FirstOrDefault(sh => sh.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value == PlaceholderValues.Body)
                ?.InnerText;
            if (!string.IsNullOrWhiteSpace(text) && (wantFrag == null || Has(text, wantFrag)))
                return RuleResult.Ok(r.Type, $"slide {no}");
        }
        return RuleResult.Fail(r.Type, wantFrag ?? "notes", null, "Không có ghi chú");
    }
    /// <summary>
    /// Inspects the first a:tbl inside each graphic frame whose data URI contains "/table". Rows
    /// are counted from tr elements and columns from gridCol elements, so merged cells do not
    /// change the size.
    /// </summary>
    RuleResult TableExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var tbl in Frames(s, "/table").Select(f => f.Descendants<D.Table>().FirstOrDefault()).Where(x => x != null).Cast<D.Table>())
            {
                var rows = tbl.Elements<TableRow>().Count();
                var cols = tbl.TableGrid?.Elements<GridColumn>().Count() ?? 0;
                // "rows" and "cols" are each optional; when both are absent, the first table found
                // passes.
                if ((r.Int("rows") is int rr && rr != rows) || (r.Int("cols") is int cc && cc != cols))
                {
                    // With "slide" set, the first mismatching table fails the rule at once, even
                    // if a later table on that slide would match.
                    if (r.Int("slide") is not null) return RuleResult.Fail(r.Type, $"{r.Int("rows")}x{r.Int("cols")}", $"{rows}x{cols}");
                    continue;
                }
                return RuleResult.Ok(r.Type, $"slide {no}: {rows}x{cols}");
            }
        return RuleResult.Fail(r.Type, "table", null, "Không có bảng");
    }
    /// <summary>
    /// Reads each chart part linked from a targeted slide. The kinds are the local names of
    /// plot-area children ending in "Chart", such as barChart or pieChart.
    /// </summary>
    RuleResult ChartExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var kind = r.Str("kind");
        foreach (var (no, s) in ts)
            foreach (var cp in s.ChartParts)
            {
                var plot = (cp.ChartSpace?.GetFirstChild<D.Charts.Chart>()?.PlotArea);
                var kinds = plot?.ChildElements.Where(c => c.LocalName.EndsWith("Chart")).Select(c => c.LocalName).ToList() ?? new List<string>();
                // "kind" must equal one of those names case-insensitively, so "barChart" matches
                // but "bar" does not; a combination chart lists several names.
                if (kind != null && !kinds.Any(k => string.Equals(k, kind, System.StringComparison.OrdinalIgnoreCase))) continue;
                return RuleResult.Ok(r.Type, $"slide {no}: {string.Join(",", kinds)}");
            }
        return RuleResult.Fail(r.Type, kind ?? "chart", null, "Không có biểu đồ");
    }
    /// <summary>
    /// Counts p:pic elements on each slide on its own, not summed: with min 2 and one picture on
    /// each of two slides the rule fails.
    /// </summary>
    RuleResult ImageExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var min = r.Int("min") ?? 1;
        foreach (var (no, s) in ts)
        {
            var pics = s.Slide.Descendants<P.Picture>().ToList();
            // "style" keeps only pictures whose preset geometry matches after Norm, so "Rounded
            // Rectangle" is compared as "roundedrectangle".
            if (r.Str("style") is string st) pics = pics.Where(p => Norm(p.ShapeProperties?.GetFirstChild<D.PresetGeometry>()?.Preset?.InnerText) == Norm(st)).ToList();
            if (pics.Count >= min) return RuleResult.Ok(r.Type, $"slide {no}: {pics.Count}");
            // With "slide" set, the one targeted slide decides and the actual count is reported.
            if (r.Int("slide") is not null) return RuleResult.Fail(r.Type, $"≥{min}", pics.Count.ToString());
        }
        return RuleResult.Fail(r.Type, $"≥{min} ảnh", "0");
    }
    /// <summary>
    /// Passes on the first p:sp whose preset geometry matches "kind" after Norm and whose text
    /// contains "contains"; each filter applies only when its argument is given.
    /// </summary>
    RuleResult ShapeExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var kind = Norm(r.Str("kind"));
        foreach (var (no, s) in ts)
            if (s.Slide.Descendants<P.Shape>().FirstOrDefault(sh =>
                    (string.IsNullOrEmpty(kind) || Norm(sh.ShapeProperties?.GetFirstChild<D.PresetGeometry>()?.Preset?.InnerText) == kind) &&
                    (r.Str("contains") is not string c || Has(sh.InnerText, c))) != null)
                return RuleResult.Ok(r.Type, $"slide {no}");
        return RuleResult.Fail(r.Type, r.Str("kind") ?? "shape");
    }
    /// <summary>
    /// Backs both text_contains (want true) and text_absent (want false). The fragment comes from
    /// "contains", falling back to "text".
    /// </summary>
    RuleResult TextContains(Rule r, bool want)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var frag = r.Str("contains") ?? r.Str("text") ?? "";
        // Slide InnerText joins every text node without separators, so a fragment can match across
        // runs or shapes: runs "Hel" and "lo" match "Hello". An empty fragment is never found, so
        // text_absent passes and text_contains fails.
        bool found = ts.Any(x => Has(x.S.Slide.InnerText, frag));
        return found == want ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, (want ? "" : "(không có) ") + frag, found ? "có" : "không có");
    }
    /// <summary>
    /// Looks only at placeholders placed on the slide itself, not at those defined on its layout or
    /// master. "all" requires every targeted slide to pass.
    /// </summary>
    RuleResult Footer(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var all = r.Bool("all") == true;
        bool Slide(DocumentFormat.OpenXml.Packaging.SlidePart s)
        {
            // Pairs each shape's placeholder type, null for a non-placeholder, with its text.
            var found = s.Slide.Descendants<P.Shape>().Select(sh => (sh.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value, sh.InnerText)).ToList();
            if (r.Bool("slide_number") == true && !found.Any(p => p.Value == PlaceholderValues.SlideNumber)) return false;
            if (r.Bool("date") == true && !found.Any(p => p.Value == PlaceholderValues.DateAndTime)) return false;
            // The presence of a "footer" argument requires a footer placeholder; only a string
            // value also requires its text to appear there, while a value such as true checks
            // presence alone.
            if (r.Args.TryGetValue("footer", out var f))
            {
                var ft = found.FirstOrDefault(p => p.Value == PlaceholderValues.Footer);
                // FirstOrDefault on value tuples returns a default whose Value is null when the
                // slide has no footer placeholder.
                if (ft.Value == null) return false;
                if (f.ValueKind == System.Text.Json.JsonValueKind.String && !Has(ft.InnerText, f.GetString())) return false;
            }
            return true;
        }
        return (all ? ts.All(x => Slide(x.S)) : ts.Any(x => Slide(x.S))) ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "footer/slide number/date", null, "Thiếu placeholder");
    }
    /// <summary>
    /// Uses the theme of the first slide master. It passes when the normalized name equals or
    /// contains the expected name: "Office Theme" with expect "office" passes as "officetheme". An
    /// absent expect normalizes to empty, which every name contains.
    /// </summary>
    RuleResult ThemeName(Rule r)
    {
        var tn = _pres.SlideMasterParts.FirstOrDefault()?.ThemePart?.Theme?.Name?.Value ?? "";
        return Norm(tn) == Norm(r.Str("expect")) || Norm(tn).Contains(Norm(r.Str("expect"))) ? RuleResult.Ok(r.Type, tn) : RuleResult.Fail(r.Type, r.Str("expect"), tn);
    }
    /// <summary>
    /// Scans hlinkClick elements on the targeted slides. "text" and "target" are optional substring
    /// filters, so with neither given, the first link found passes.
    /// </summary>
    RuleResult HyperlinkExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var h in s.Slide.Descendants<HyperlinkOnClick>())
            {
                // A link with a relationship id resolves through the hyperlink relationships
                // first, then through an internal part such as a linked slide. A link without an
                // id, or with the empty one that action links such as "next slide" carry, falls
                // back to its action string.
                var target = !string.IsNullOrEmpty(h.Id?.Value) ? (s.HyperlinkRelationships.FirstOrDefault(x => x.Id == h.Id!.Value)?.Uri?.ToString() ?? s.GetPartById(h.Id!.Value)?.Uri?.ToString() ?? "") : (h.Action?.Value ?? "");
                // The link text is its run's text, or the whole enclosing shape's text when the
                // link sits on the shape itself.
                var text = h.Ancestors<D.Run>().FirstOrDefault()?.InnerText ?? h.Ancestors<P.Shape>().FirstOrDefault()?.InnerText ?? "";
                if ((r.Str("text") == null || Has(text, r.Str("text"))) && (r.Str("target") == null || Has(target, r.Str("target")))) return RuleResult.Ok(r.Type, $"slide {no}: {target}");
            }
        // The failure reports the text filter, then the target filter, then a generic label.
        return RuleResult.Fail(r.Type, r.Str("text") ?? r.Str("target") ?? "hyperlink");
    }
    /// <summary>
    /// Second dispatch switch. slide_notes_master is listed but always fails with the not-supported
    /// note, and unknown types continue to CheckExtra2.
    /// </summary>
    RuleResult CheckExtra(Rule r) => r.Type switch
    {
        "group_exists" => GroupExists(r),
        "slide_background" => SlideBackground(r),
        "text_format" => TextFormat(r),
        "bullet_type" => BulletType(r),
        "text_alignment" => TextAlignment(r),
        "text_columns" => TextColumns(r),
        "shape_fill" => ShapeFill(r),
        "shape_outline" => ShapeOutline(r),
        "media_exists" => MediaExists(r),
        "model3d_exists" => Model3dExists(r),
        "table_style" => TableStyle(r),
        "chart_title" => ChartTitle(r),
        "slideshow_settings" => SlideshowSettings(r),
        "alt_text" => AltText(r),
        "animation_trigger" => AnimationTrigger(r),
        "shape_count" => ShapeCount(r),
        "slide_notes_master" => RuleResult.Fail(r.Type, note: "Rule chưa hỗ trợ"),
        "layout_count" => LayoutCount(r),
        "master_font" => MasterFont(r),
        "picture_effect" => PictureEffect(r),
        "wordart_exists" => WordArtExists(r),
        "text_contains_count" => TextContainsCount(r),
        _ => CheckExtra2(r)
    };

    // ---------- shared helpers for format checks ----------
    IEnumerable<P.Shape> ShapesWithText(DocumentFormat.OpenXml.Packaging.SlidePart s, string? text)
        => s.Slide.Descendants<P.Shape>().Where(sh => text == null || Has(sh.InnerText, text));

    /// <summary>
    /// Returns the local name of the first child of the slide's first transition that is not a misc
    /// node, a sound action or an extension list. Example: a transition holding a fade element
    /// gives "fade". Null means no transition and "none" means a transition with no such child.
    /// </summary>
    static string? Tkind(DocumentFormat.OpenXml.Packaging.SlidePart s)
    {
        var t = s.Slide.Descendants<P.Transition>().FirstOrDefault();
        if (t == null) return null;
        return t.ChildElements.FirstOrDefault(c => c is not DocumentFormat.OpenXml.OpenXmlMiscNode && c.LocalName != "sndAc" && c.LocalName != "extLst")?.LocalName ?? "none";
    }

    /// <summary>
    /// Passes on the first targeted slide whose shape tree contains a group shape at any depth.
    /// </summary>
    RuleResult GroupExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var hit = ts.FirstOrDefault(x => x.S.Slide.CommonSlideData?.ShapeTree?.Descendants<P.GroupShape>().Any() == true);
        return hit.S == null ? RuleResult.Fail(r.Type, "group", null, "Không có nhóm shape") : RuleResult.Ok(r.Type, $"slide {hit.No}");
    }
    /// <summary>
    /// Only slides with their own p:bg element count, so a background inherited from the layout or
    /// master is never seen.
    /// </summary>
    RuleResult SlideBackground(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
        {
            var bg = s.Slide.CommonSlideData?.Background;
            if (bg == null) continue;
            var bp = bg.BackgroundProperties;
            // Fill kinds are tested in the order solid, gradient, picture, pattern; a bg with only
            // a style reference is "style" and anything else is "other".
            var kindActual = bp?.GetFirstChild<D.SolidFill>() != null ? "solid" : bp?.GetFirstChild<D.GradientFill>() != null ? "gradient"
                           : bp?.GetFirstChild<D.BlipFill>() != null ? "picture" : bp?.GetFirstChild<D.PatternFill>() != null ? "pattern"
                           : bg.BackgroundStyleReference != null ? "style" : "other";
            if (r.Str("kind") is string k && !string.Equals(kindActual, k, System.StringComparison.OrdinalIgnoreCase)) continue;
            // The color test is a suffix match on normalized srgbClr hex: "#FF0000" becomes
            // "ff0000". A scheme-colored solid fill has no hex and fails the test.
            if (r.Str("color") is string c && !Norm(bp?.GetFirstChild<D.SolidFill>()?.RgbColorModelHex?.Val?.Value).EndsWith(Norm(c.TrimStart('#')))) continue;
            return RuleResult.Ok(r.Type, $"slide {no}: {kindActual}");
        }
        return RuleResult.Fail(r.Type, r.Str("kind") ?? "background", null, "Chưa đổi nền slide");
    }
    /// <summary>
    /// Finds runs whose own text contains "text"; when the text is split across runs it falls back
    /// to every run of the first paragraph containing it. The first slide with such runs decides,
    /// and later slides are not checked.
    /// </summary>
    RuleResult TextFormat(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var text = r.Str("text") ?? "";
        foreach (var (no, s) in ts)
        {
            var runs = s.Slide.Descendants<D.Run>().Where(x => Has(x.Text?.Text, text)).ToList();
            if (runs.Count == 0)
            {
                var p = s.Slide.Descendants<D.Paragraph>().FirstOrDefault(p => Has(p.InnerText, text));
                // Fallback for text split across runs, such as a word partly bolded.
                if (p != null) runs = p.Elements<D.Run>().ToList();
            }
            if (runs.Count == 0) continue;
            var diffs = new List<string>();
            // Toàn bộ đoạn phải đạt.
            static bool All(List<D.Run> runs, System.Func<D.RunProperties?, bool> f) => runs.All(x => f(x.RunProperties));
            // Each property must hold on every run. With bold true, all runs must be bold; with
            // bold false, the check fails only when all runs are bold.
            if (r.Bool("bold") is bool b && All(runs, p => p?.Bold?.Value == true) != b) diffs.Add("bold");
            if (r.Bool("italic") is bool i && All(runs, p => p?.Italic?.Value == true) != i) diffs.Add("italic");
            // An underline counts when the attribute exists and is anything other than none.
            if (r.Bool("underline") is bool u && All(runs, p => p?.Underline is { } v && v.Value != D.TextUnderlineValues.None) != u) diffs.Add("underline");
            // sz is in hundredths of a point: sz 2400 matches size 24.
            if (r.Num("size") is double sz)  { if (!All(runs, p => p?.FontSize is { } fs && System.Math.Abs(fs.Value / 100.0 - sz) < 0.01)) diffs.Add("size"); }
            // Only run-level properties are read, so a color or font inherited from a placeholder,
            // layout or theme does not satisfy the check.
            if (r.Str("color") is string c)  { if (!All(runs, p => Norm(p?.GetFirstChild<D.SolidFill>()?.RgbColorModelHex?.Val?.Value).EndsWith(Norm(c.TrimStart('#'))))) diffs.Add("color"); }
            if (r.Str("scheme") is string sc){ if (!All(runs, p => string.Equals(p?.GetFirstChild<D.SolidFill>()?.SchemeColor?.Val?.InnerText, sc, System.StringComparison.OrdinalIgnoreCase))) diffs.Add("scheme"); }
            if (r.Str("font") is string f)   { if (!All(runs, p => string.Equals(p?.GetFirstChild<D.LatinFont>()?.Typeface?.Value, f, System.StringComparison.OrdinalIgnoreCase))) diffs.Add("font"); }
            // The failure lists the name of every property that differed.
            return diffs.Count == 0 ? RuleResult.Ok(r.Type, $"slide {no}") : RuleResult.Fail(r.Type, null, "sai: " + string.Join(", ", diffs));
        }
        return RuleResult.Fail(r.Type, text, null, "Không tìm thấy chuỗi");
    }
    /// <summary>
    /// Classifies the first paragraph containing "text": buNone means none, buAutoNum means number,
    /// buChar means bullet, and no bullet element means inherit. "kind" defaults to bullet.
    /// </summary>
    RuleResult BulletType(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var text = r.Str("text") ?? "";
        foreach (var (no, s) in ts)
        {
            var p = s.Slide.Descendants<D.Paragraph>().FirstOrDefault(x => Has(x.InnerText, text));
            if (p == null) continue;
            var pr = p.ParagraphProperties;
            var actual = pr?.GetFirstChild<D.NoBullet>() != null ? "none" : pr?.GetFirstChild<D.AutoNumberedBullet>() != null ? "number"
                       : pr?.GetFirstChild<D.CharacterBullet>() != null ? "bullet" : "inherit";
            // Đoạn trong placeholder không ghi kiểu đầu dòng thì kế thừa, coi là "bullet".
            var kind = r.Str("kind") ?? "bullet";
            // A paragraph counts as being in a placeholder when its nearest enclosing p:sp has a
            // ph element.
            bool placeholder = p.Ancestors<P.Shape>().FirstOrDefault()?.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape != null;
            if (!string.Equals(actual, kind, System.StringComparison.OrdinalIgnoreCase) && !(actual == "inherit" && kind == "bullet" && placeholder))
                return RuleResult.Fail(r.Type, kind, actual);
            // "char" is compared exactly with buChar's char attribute; an inherited bullet has
            // none and fails.
            if (r.Str("char") is string ch && pr?.GetFirstChild<D.CharacterBullet>()?.Char?.Value != ch)
                return RuleResult.Fail(r.Type, "char " + ch, pr?.GetFirstChild<D.CharacterBullet>()?.Char?.Value);
            return RuleResult.Ok(r.Type, $"slide {no}: {actual}");
        }
        return RuleResult.Fail(r.Type, text, null, "Không tìm thấy đoạn");
    }
    /// <summary>
    /// Maps readable names to algn values ("left" to l, "center" to ctr, "right" to r, "justify" to
    /// just) and passes any other lowercased value through as given. The default is ctr.
    /// </summary>
    RuleResult TextAlignment(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var text = r.Str("text") ?? "";
        var want = (r.Str("alignment") ?? "ctr").ToLowerInvariant() switch { "left" => "l", "center" => "ctr", "right" => "r", "justify" => "just", var x => x };
        foreach (var (no, s) in ts)
        {
            var p = s.Slide.Descendants<D.Paragraph>().FirstOrDefault(x => Has(x.InnerText, text));
            if (p == null) continue;
            // A paragraph without algn is treated as left; alignment inherited from a placeholder
            // or master is not considered.
            var actual = p.ParagraphProperties?.Alignment?.InnerText ?? "l";
            return actual == want ? RuleResult.Ok(r.Type, $"slide {no}: {actual}") : RuleResult.Fail(r.Type, want, actual);
        }
        return RuleResult.Fail(r.Type, text, null, "Không tìm thấy đoạn");
    }
    /// <summary>
    /// Column count comes from numCol on the text body; an absent attribute counts as one column.
    /// "count" defaults to 2, and a null "text" makes every shape a candidate.
    /// </summary>
    RuleResult TextColumns(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var need = r.Int("count") ?? 2;
        foreach (var (no, s) in ts)
            foreach (var sh in ShapesWithText(s, r.Str("text")))
                if ((sh.TextBody?.BodyProperties?.ColumnCount?.Value ?? 1) == need) return RuleResult.Ok(r.Type, $"slide {no}");
        return RuleResult.Fail(r.Type, $"{need} cột");
    }
    /// <summary>
    /// Filters shapes by "contains" and preset geometry "kind", then checks only the fill written
    /// in spPr; a fill that comes from the shape style reference is not seen.
    /// </summary>
    RuleResult ShapeFill(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var sh in s.Slide.Descendants<P.Shape>())
            {
                if (r.Str("contains") is { } cc && !Has(sh.InnerText, cc)) continue;
                if (r.Str("kind") is { } k && Norm(sh.ShapeProperties?.GetFirstChild<D.PresetGeometry>()?.Preset?.InnerText) != Norm(k)) continue;
                var fill = sh.ShapeProperties;
                // "none" passes only on a shape with an explicit noFill and skips the color
                // checks.
                if (r.Bool("none") == true) { if (fill?.GetFirstChild<D.NoFill>() == null) continue; return RuleResult.Ok(r.Type, $"slide {no}: noFill"); }
                var solid = fill?.GetFirstChild<D.SolidFill>();
                if (solid == null) continue;
                var hex = solid.RgbColorModelHex?.Val?.Value; var scheme = solid.SchemeColor?.Val?.InnerText;
                if (r.Str("color") is { } c && !Norm(hex).EndsWith(Norm(c.TrimStart('#')))) continue;
                if (r.Str("scheme") is { } sc && !string.Equals(scheme, sc, System.StringComparison.OrdinalIgnoreCase)) continue;
                // The result reports the hex value, or the scheme color name when there is no hex.
                return RuleResult.Ok(r.Type, $"slide {no}: {hex ?? scheme}");
            }
        return RuleResult.Fail(r.Type, r.Str("color") ?? r.Str("scheme") ?? "fill", null, "Không có shape khớp");
    }
    /// <summary>
    /// Checks the a:ln outline inside spPr of shapes that pass the "contains" and "kind" filters.
    /// "none" requires a noFill child in the outline.
    /// </summary>
    RuleResult ShapeOutline(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var sh in s.Slide.Descendants<P.Shape>())
            {
                if (r.Str("contains") is { } cc && !Has(sh.InnerText, cc)) continue;
                if (r.Str("kind") is { } k && Norm(sh.ShapeProperties?.GetFirstChild<D.PresetGeometry>()?.Preset?.InnerText) != Norm(k)) continue;
                var ln = sh.ShapeProperties?.GetFirstChild<D.Outline>();
                if (r.Bool("none") == true) { if (ln?.GetFirstChild<D.NoFill>() == null) continue; return RuleResult.Ok(r.Type, $"slide {no}: no line"); }
                if (ln == null) continue;
                if (r.Str("color") is { } c && !Norm(ln.GetFirstChild<D.SolidFill>()?.RgbColorModelHex?.Val?.Value).EndsWith(Norm(c.TrimStart('#')))) continue;
                if (r.Num("width") is double w)
                {
                    // Width is in EMUs at 12700 per point with a 0.3 pt tolerance: w 28575 is 2.25
                    // pt and passes both width 2.25 and width 2.
                    if (ln.Width?.Value is not int lw || System.Math.Abs(lw / 12700.0 - w) >= 0.3) continue;
                }
                return RuleResult.Ok(r.Type, $"slide {no}");
            }
        return RuleResult.Fail(r.Type, r.Str("color") ?? "outline", null, "Không có shape khớp");
    }
    /// <summary>
    /// Video is found through a videoFile element or any element named video, and audio through
    /// audioFile or any element named audio. A kind other than null or "video" is treated as audio.
    /// </summary>
    RuleResult MediaExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var kind = r.Str("kind");
        foreach (var (no, s) in ts)
        {
            bool v = s.Slide.Descendants<VideoFromFile>().Any() || s.Slide.Descendants().Any(e => e.LocalName == "video");
            bool a = s.Slide.Descendants<AudioFromFile>().Any() || s.Slide.Descendants().Any(e => e.LocalName == "audio");
            if (kind == null ? (v || a) : kind == "video" ? v : a) return RuleResult.Ok(r.Type, $"slide {no}");
        }
        return RuleResult.Fail(r.Type, kind ?? "media", null, "Không có media");
    }
    /// <summary>
    /// Detects a 3D model through a graphicData URI containing "model3d" or the raw slide XML
    /// containing the "2017/model3d" namespace fragment.
    /// </summary>
    RuleResult Model3dExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var hit = ts.FirstOrDefault(x => x.S.Slide.Descendants<D.GraphicData>().Any(g => g.Uri?.Value?.Contains("model3d", System.StringComparison.OrdinalIgnoreCase) == true) || x.S.Slide.InnerXml.Contains("2017/model3d"));
        return hit.S == null ? RuleResult.Fail(r.Type, "3D model") : RuleResult.Ok(r.Type, $"slide {hit.No}");
    }
    /// <summary>
    /// Considers every a:tbl on the slide. Absent first_row, banded_rows and first_column
    /// attributes count as false, and only the flags given are compared.
    /// </summary>
    RuleResult TableStyle(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var tbl in s.Slide.Descendants<D.Table>())
            {
                var pr = tbl.TableProperties;
                if (r.Bool("first_row") is bool a && (pr?.FirstRow?.Value ?? false) != a) continue;
                if (r.Bool("banded_rows") is bool br && (pr?.BandRow?.Value ?? false) != br) continue;
                if (r.Bool("first_column") is bool fc && (pr?.FirstColumn?.Value ?? false) != fc) continue;
                // style_id must equal the tableStyleId text case-insensitively.
                if (r.Str("style_id") is { } id && !string.Equals(pr?.GetFirstChild<D.TableStyleId>()?.Text, id, System.StringComparison.OrdinalIgnoreCase)) continue;
                return RuleResult.Ok(r.Type, $"slide {no}: {pr?.GetFirstChild<D.TableStyleId>()?.Text}");
            }
        return RuleResult.Fail(r.Type, "table style", null, "Không có bảng khớp");
    }
    RuleResult ChartTitle(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var cp in s.ChartParts)
            {
                var t = cp.ChartSpace?.GetFirstChild<D.Charts.Chart>()?.Title;
                if (t == null) continue;
                var text = string.Concat(t.Descendants<D.Text>().Select(x => x.Text));
                if (r.Str("expect") is { } e && !string.Equals(text.Trim(), e.Trim(), System.StringComparison.OrdinalIgnoreCase)) continue;
                if (r.Str("contains") is { } c && !Has(text, c)) continue;
                return RuleResult.Ok(r.Type, $"slide {no}: {text}");
            }
        return RuleResult.Fail(r.Type, r.Str("expect") ?? r.Str("contains") ?? "chart title");
    }
    /// <summary>
    /// Reads showPr from the presentation properties part and returns on the first mismatch. Absent
    /// attributes default to loop false, narration true, animation true and timings true.
    /// </summary>
    RuleResult SlideshowSettings(Rule r)
    {
        var sp = _pres.PresentationPropertiesPart?.PresentationProperties?.GetFirstChild<P.ShowProperties>();
        if (sp == null) return RuleResult.Fail(r.Type, "showPr", null, "Chưa cài đặt slideshow");
        if (r.Bool("loop") is bool lo && (sp.Loop?.Value ?? false) != lo) return RuleResult.Fail(r.Type, "loop=" + lo, "loop=" + (sp.Loop?.Value ?? false));
        var wantKiosk = r.Bool("kiosk") ?? false;
        // Kiosk mode is detected by a child element named kiosk, not by an attribute.
        var hasKiosk = sp.ChildElements.Any(c => c.LocalName == "kiosk");
        // wantKiosk is used only when the "kiosk" argument is present; without it this check is
        // skipped.
        if (r.Bool("kiosk") is bool ks && hasKiosk != wantKiosk) return RuleResult.Fail(r.Type, "kiosk=" + wantKiosk, "kiosk=" + hasKiosk);
        if (r.Bool("show_narration") is bool sn && (sp.ShowNarration?.Value ?? true) != sn) return RuleResult.Fail(r.Type, "narration=" + sn, "narration=" + (sp.ShowNarration?.Value ?? true));
        if (r.Bool("show_animation") is bool sa && (sp.ShowAnimation?.Value ?? true) != sa) return RuleResult.Fail(r.Type, "animation=" + sa, "animation=" + (sp.ShowAnimation?.Value ?? true));
        if (r.Bool("use_timings") is bool ut && (sp.UseTimings?.Value ?? true) != ut) return RuleResult.Fail(r.Type, "timings=" + ut, "timings=" + (sp.UseTimings?.Value ?? true));
        return RuleResult.Ok(r.Type);
    }
    /// <summary>
    /// Alt text is the description plus the title, trimmed, so either one alone counts. "kind"
    /// chooses shapes, graphic frames for tables or charts, or, by default, pictures.
    /// </summary>
    RuleResult AltText(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var kind = r.Str("kind");
        foreach (var (no, s) in ts)
        {
            // Shape, bảng/biểu đồ và ảnh giữ cNvPr ở chỗ khác nhau.
            var props = kind switch
            {
                "shape" => s.Slide.Descendants<P.Shape>().Select(x => x.NonVisualShapeProperties?.NonVisualDrawingProperties).Where(x => x != null),
                "table" or "chart" => s.Slide.Descendants<P.GraphicFrame>().Select(x => x.NonVisualGraphicFrameProperties?.NonVisualDrawingProperties).Where(x => x != null),
                _ => s.Slide.Descendants<P.Picture>().Select(x => x.NonVisualPictureProperties?.NonVisualDrawingProperties).Where(x => x != null)
            };
            foreach (var p in props)
            {
                var t = ((p!.Description?.Value + " " + p.Title?.Value).Trim());
                // Elements with empty alt text are skipped rather than failing the rule.
                if (string.IsNullOrEmpty(t)) continue;
                if (r.Str("contains") is { } c && !Has(t, c)) continue;
                return RuleResult.Ok(r.Type, $"slide {no}: {t}");
            }
        }
        return RuleResult.Fail(r.Type, r.Str("contains") ?? "alt text", null, "Chưa có Alt Text");
    }
    /// <summary>
    /// Maps "trigger" to a nodeType: withPrevious to withEffect, afterPrevious to afterEffect, and
    /// anything else, including the default onClick, to clickEffect. Matching of the argument is
    /// case-insensitive.
    /// </summary>
    RuleResult AnimationTrigger(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var eff = (r.Str("trigger") ?? "onClick").ToLowerInvariant() switch { "withprevious" => "withEffect", "afterprevious" => "afterEffect", _ => "clickEffect" };
        // Unlike AnimationExists there is no preset_id argument, and an unknown effect name
        // accepts any preset.
        var wantId = r.Str("effect") is { } e && Presets.TryGetValue(Norm(e), out var pid) ? pid : (int?)null;
        foreach (var (no, s) in ts)
        {
            var nodes = s.Slide.Timing?.Descendants<CommonTimeNode>().Where(n => n.PresetId != null && (wantId is null || n.PresetId?.Value is var v && v == wantId)).ToList() ?? new List<CommonTimeNode>();
            if (r.Str("text") is { } wantText)   // hiệu ứng đúng văn bản đích
            {
                var ids = s.Slide.Descendants<P.Shape>().Where(sh => Has(sh.InnerText, wantText)).Select(sh => sh.NonVisualShapeProperties?.NonVisualDrawingProperties?.Id?.Value.ToString()).ToHashSet();
                // Keeps only nodes whose spTgt points at a shape containing the text, compared as
                // string ids.
                nodes = nodes.Where(n => n.Descendants<ShapeTarget>().Any(st => ids.Contains(st.ShapeId?.Value))).ToList();
            }
            foreach (var n in nodes)
            {
                if (n.NodeType?.InnerText != eff) continue;
                if (r.Num("duration") is double d
                    && !n.Descendants<CommonTimeNode>().Concat([n]).Any(x => { var v = x.Duration?.Value; return v != null && int.TryParse(v, out var ms) && System.Math.Abs(ms / 1000.0 - d) < 0.05; }))
                    continue;
                return RuleResult.Ok(r.Type, $"slide {no}: {n.NodeType?.InnerText}");
            }
            // A slide with candidate effects of the wrong type fails the rule at once, even when
            // "slide" is not set, listing the node types found.
            if (nodes.Count > 0) return RuleResult.Fail(r.Type, eff, string.Join(",", nodes.Select(n => n.NodeType?.InnerText)));
        }
        return RuleResult.Fail(r.Type, eff, null, "Không có animation khớp");
    }
    /// <summary>
    /// Sums p:sp, p:pic and p:graphicFrame elements across the targeted slides, including those
    /// inside groups; group and connector elements are not counted. Example: two slides with 3
    /// shapes and 1 picture each give 8.
    /// </summary>
    RuleResult ShapeCount(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        int n = ts.Sum(x => x.S.Slide.Descendants<P.Shape>().Count() + x.S.Slide.Descendants<P.Picture>().Count() + x.S.Slide.Descendants<P.GraphicFrame>().Count());
        if (r.Int("expect") is int e) return n == e ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, e.ToString(), n.ToString());
        return n >= (r.Int("min") ?? 1) ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, "≥" + (r.Int("min") ?? 1), n.ToString());
    }
    RuleResult LayoutCount(Rule r)
    {
        // Counts layouts across all slide masters; a layout part linked to two masters would be
        // counted twice.
        int n = _pres.SlideMasterParts.Sum(m => m.SlideLayoutParts.Count());
        return n >= (r.Int("min") ?? 1) ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, "≥" + r.Int("min"), n.ToString());
    }
    /// <summary>
    /// Reads the theme of the first slide master: the major Latin font is compared with
    /// "title_font" and the minor one with "body_font", case-insensitively. A missing font reads as
    /// empty.
    /// </summary>
    RuleResult MasterFont(Rule r)
    {
        var fs = _pres.SlideMasterParts.FirstOrDefault()?.ThemePart?.Theme?.ThemeElements?.FontScheme;
        var major = fs?.MajorFont?.LatinFont?.Typeface?.Value ?? "";
        var minor = fs?.MinorFont?.LatinFont?.Typeface?.Value ?? "";
        if (r.Str("title_font") is { } t && !string.Equals(major, t, System.StringComparison.OrdinalIgnoreCase)) return RuleResult.Fail(r.Type, t, major);
        if (r.Str("body_font") is { } b && !string.Equals(minor, b, System.StringComparison.OrdinalIgnoreCase)) return RuleResult.Fail(r.Type, b, minor);
        return RuleResult.Ok(r.Type, $"{major}/{minor}");
    }
    /// <summary>
    /// Searches the serialized spPr of each picture for an effect element name. The reflection and
    /// glow cases look for the a: prefix as written. An empty effect accepts any effectLst or
    /// scene3d, and an unknown effect never matches.
    /// </summary>
    RuleResult PictureEffect(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var kind = (r.Str("effect") ?? "").ToLowerInvariant();
        foreach (var (no, s) in ts)
            foreach (var p in s.Slide.Descendants<P.Picture>())
            {
                var sp = p.ShapeProperties;
                if (sp is null) continue;
                var xml = sp.OuterXml;
                bool has = kind switch
                {
                    "shadow" => xml.Contains("outerShdw") || xml.Contains("innerShdw"),
                    "reflection" => xml.Contains("<a:reflection"),
                    "glow" => xml.Contains("<a:glow"),
                    "softedge" => xml.Contains("softEdge"),
                    "bevel" => xml.Contains("bevel"),
                    "rotation3d" => xml.Contains("scene3d"),
                    "" => xml.Contains("effectLst") || xml.Contains("scene3d"),
                    _ => false,
                };
                // The geometry filter can turn a found effect back into a miss, so both conditions
                // must hold on the same picture.
                if (r.Str("geometry") is { } g && Norm(sp.GetFirstChild<D.PresetGeometry>()?.Preset?.InnerText) != Norm(g)) has = false;
                if (has) return RuleResult.Ok(r.Type, $"slide {no}");
            }
        return RuleResult.Fail(r.Type, r.Str("effect") ?? "picture effect");
    }
    /// <summary>
    /// Treats a run as WordArt when its run properties hold an effect list, gradient fill, pattern
    /// fill or outline. "contains" is matched against the run's own text only.
    /// </summary>
    RuleResult WordArtExists(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
            foreach (var run in s.Slide.Descendants<D.Run>())
            {
                if (r.Str("contains") is { } c && !Has(run.Text?.Text, c)) continue;
                var rp = run.RunProperties;
                if (rp is not null && (rp.GetFirstChild<D.EffectList>() != null || rp.GetFirstChild<D.GradientFill>() != null || rp.GetFirstChild<D.PatternFill>() != null || rp.GetFirstChild<D.Outline>() != null))
                    return RuleResult.Ok(r.Type, $"slide {no}");
            }
        return RuleResult.Fail(r.Type, r.Str("contains") ?? "WordArt", null, "Không có hiệu ứng chữ");
    }
    RuleResult TextContainsCount(Rule r)
    {
        string frag = r.Str("contains") ?? "";
        // Counts slides, not occurrences, and always covers all slides because "slide" is not read
        // here. "expect" requires an exact count; otherwise "min" defaults to 1.
        int n = _slides.Count(s => Has(s.Slide.InnerText, frag));
        if (r.Int("expect") is int e) return n == e ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, e.ToString(), n.ToString());
        return n >= (r.Int("min") ?? 1) ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, "≥" + r.Int("min"), n.ToString());
    }

    /// <summary>
    /// Last dispatch switch: manual rules go to GraderCore.Manual and any other type fails as not
    /// supported.
    /// </summary>
    RuleResult CheckExtra2(Rule r) => r.Type switch
    {
        "manual" => GraderCore.Manual(r),
        "artistic_effect" => ArtisticEffect(r),
        "shape_effect" => ShapeEffect(r),
        "smartart_count" => SmartArtCount(r),
        "animation_count" => AnimationCount(r),
        "layout_exists" => LayoutExists(r),
        "handout_master_text" => HandoutMasterText(r),
        "background_transparency" => BackgroundTransparency(r),
        "transition_option" => TransitionOption(r),
        "table_cell_text" => TableCellText(r),
        "text_absent_in_shapes" => TextAbsentInShapes(r),
        _ => RuleResult.Fail(r.Type, note: "Rule chưa hỗ trợ")
    };

    // a14:artisticWatercolorSponge, lcCameo...: đọc OuterXml của ảnh để tìm tên hiệu ứng.
    RuleResult ArtisticEffect(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        // Builds the wanted name the same way as found names: effect "Watercolor Sponge"
        // normalizes to "artisticwatercolorsponge".
        var want = Norm("artistic" + r.Str("effect"));
        foreach (var (no, s) in ts)
            foreach (var b in s.Slide.Descendants<D.Blip>())
            {
                var xml = b.OuterXml;
                // Captures effect names after the a14:artistic prefix in the blip XML, so the
                // element must be serialized with the a14 prefix to be found.
                var found = Regex.Matches(xml, @"a14:artistic(\w+)").Cast<Match>().Select(m => Norm("artistic" + m.Groups[1].Value)).ToList();
                if (found.Count == 0) continue;
                // An empty or absent "effect" accepts any artistic effect found on a blip.
                if (string.IsNullOrEmpty(r.Str("effect")) || found.Contains(want))
                    return RuleResult.Ok(r.Type, $"slide {no}: {string.Join(",", found)}");
            }
        return RuleResult.Fail(r.Type, r.Str("effect") ?? "artistic effect", null, "Không có hiệu ứng nghệ thuật");
    }

    // kind: outerShdw/innerShdw/softEdge/reflection/glow; "dist" so khoảng cách bóng (pt).
    // "min" (mặc định 1): đếm số shape có hiệu ứng.
    RuleResult ShapeEffect(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        // The kind is matched case-insensitively against the local names of effectLst children;
        // the default is outerShdw.
        var kind = r.Str("kind") ?? "outerShdw";
        int need = r.Int("min") ?? 1;
        foreach (var (no, s) in ts)
        {
            int count = 0;
            // Shape properties of shapes and pictures; Distinct removes entries that appear in
            // both sequences. Counting is per slide, so shapes on different slides do not add up.
            foreach (var sp in s.Slide.Descendants<P.ShapeProperties>().Concat(s.Slide.Descendants<P.Picture>().Select(p => p.ShapeProperties)).Where(x => x != null).Distinct())
            {
                // "contains" is tested against the text of the element that owns the shape
                // properties.
                if (r.Str("contains") is { } c && !Has(sp!.Parent?.InnerText, c)) continue;
                if (r.Str("geometry") is { } g && Norm(sp!.GetFirstChild<D.PresetGeometry>()?.Preset?.InnerText) != Norm(g)) continue;
                var eff = sp!.GetFirstChild<D.EffectList>()?.ChildElements.FirstOrDefault(e => string.Equals(e.LocalName, kind, System.StringComparison.OrdinalIgnoreCase));
                if (eff == null) continue;
                // dist is in EMUs at 12700 per point with a 0.3 pt tolerance: dist 38100 is 3 pt.
                // An effect without a dist attribute fails when "dist" is asked.
                if (r.Num("dist") is double d && (eff.GetAttributes().FirstOrDefault(a => a.LocalName == "dist").Value is not string dv || Math.Abs(long.Parse(dv) / 12700.0 - d) >= 0.3)) continue;
                count++;
            }
            if (count >= need) return RuleResult.Ok(r.Type, $"slide {no}: {count} shape");
        }
        return RuleResult.Fail(r.Type, $"{kind} ×{need}", null, "Không đủ shape có hiệu ứng");
    }
    RuleResult SmartArtCount(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        // Sums diagram frames over all targeted slides, unlike ImageExists, which checks each
        // slide on its own.
        int n = ts.Sum(x => Frames(x.S, "/diagram").Count());
        return n >= (r.Int("min") ?? 1) ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, "≥" + (r.Int("min") ?? 1) + " SmartArt", n.ToString());
    }
    // Với class "path" còn đếm cả animateMotion.
    RuleResult AnimationCount(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        string? cls = r.Str("class");
        // Counts time nodes with a presetID whose preset class matches "class"; without a class,
        // every preset node counts.
        int n = ts.Sum(x => x.S.Slide.Timing?.Descendants<CommonTimeNode>().Count(nd => nd.PresetId != null && (cls is null || string.Equals(nd.PresetClass?.InnerText, cls, System.StringComparison.OrdinalIgnoreCase))) ?? 0);
        // For motion paths, the larger of the preset count and the number of animMotion elements
        // is used.
        if (cls == "path") n = Math.Max(n, ts.Sum(x => x.S.Slide.Timing?.Descendants<AnimateMotion>().Count() ?? 0));
        return n >= (r.Int("min") ?? 1) ? RuleResult.Ok(r.Type, n.ToString()) : RuleResult.Fail(r.Type, "≥" + (r.Int("min") ?? 1), n.ToString());
    }
    RuleResult LayoutExists(Rule r)
    {
        // Layouts from every master are searched and the first one whose normalized name matches
        // decides the result.
        var want = Norm(r.Str("name"));
        foreach (var l in _pres.SlideMasterParts.SelectMany(m => m.SlideLayoutParts))
        {
            if (Norm(l.SlideLayout?.CommonSlideData?.Name?.Value) != want) continue;
            // A placeholder without a type attribute is listed as "body".
            var types = l.SlideLayout!.Descendants<PlaceholderShape>().Select(p => p.Type?.InnerText ?? "body").ToList();
            // Every name in "placeholders" must appear among the layout's types
            // case-insensitively; an empty list passes on any layout with the right name.
            var miss = r.StrList("placeholders").Where(p => !types.Any(x => string.Equals(x, p, System.StringComparison.OrdinalIgnoreCase))).ToList();
            return miss.Count == 0 ? RuleResult.Ok(r.Type, string.Join(",", types)) : RuleResult.Fail(r.Type, string.Join(",", r.StrList("placeholders")), string.Join(",", types), "Thiếu placeholder " + string.Join(",", miss));
        }
        return RuleResult.Fail(r.Type, r.Str("name"), null, "Không có layout");
    }
    RuleResult HandoutMasterText(Rule r)
    {
        var hm = _pres.HandoutMasterPart?.HandoutMaster;
        // Text of the first handout-master shape whose placeholder is the given type, or an empty
        // string; it is only called after the null check below.
        string Of(PlaceholderValues type) => hm?.Descendants<P.Shape>().FirstOrDefault(sh => sh.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value == type)?.InnerText ?? "";
        if (hm == null) return RuleResult.Fail(r.Type, "handout master", null, "Chưa có Handout Master");
        if (r.Str("header") is { } h && !Has(Of(PlaceholderValues.Header), h)) return RuleResult.Fail(r.Type, "header " + h, Of(PlaceholderValues.Header));
        if (r.Str("footer") is { } f && !Has(Of(PlaceholderValues.Footer), f)) return RuleResult.Fail(r.Type, "footer " + f, Of(PlaceholderValues.Footer));
        return RuleResult.Ok(r.Type);
    }
    // DrawingML: độ trong suốt = 100 - amount/1000 (%); 20% = amount 80000.
    RuleResult BackgroundTransparency(Rule r)
    {
        // The first targeted slide whose own background is a picture fill decides the result.
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        foreach (var (no, s) in ts)
        {
            var b = s.Slide.CommonSlideData?.Background?.BackgroundProperties?.GetFirstChild<D.BlipFill>()?.Blip;
            if (b == null) continue;
            var amt = b.GetFirstChild<D.AlphaModulationFixed>()?.Amount?.Value;
            // The amount is divided by integers, so 85500 gives 85 and a transparency of 15%. A
            // blip without alphaModFix counts as 0%.
            int actual = amt == null ? 0 : 100 - amt.Value / 1000; // 20% → amount=80000 → actual=20
            // Allows two percentage points either way: a request of 20% passes for 18% through
            // 22%.
            if (r.Int("percent") is int p && Math.Abs(actual - p) > 2) return RuleResult.Fail(r.Type, p + "%", actual + "%");
            return RuleResult.Ok(r.Type, $"slide {no}: {actual}%");
        }
        return RuleResult.Fail(r.Type, "nền ảnh", null, "Slide chưa dùng ảnh nền");
    }
    // Kiểu chuyển cảnh và tuỳ chọn (dir/option/pattern/spokes); "all" xét mọi slide.
    RuleResult TransitionOption(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        // kind is normalized, while option is only lowercased before a case-insensitive
        // comparison.
        string kind = Norm(r.Str("kind")), opt = (r.Str("option") ?? "").ToLowerInvariant();
        bool Slide(DocumentFormat.OpenXml.Packaging.SlidePart s)
        {
            var t = s.Slide.Descendants<P.Transition>().FirstOrDefault(); if (t == null) return false;
            // Picks the transition's effect element the same way Tkind does; a transition without
            // one fails.
            var e = t.ChildElements.FirstOrDefault(c => c is not DocumentFormat.OpenXml.OpenXmlMiscNode && c.LocalName != "sndAc" && c.LocalName != "extLst"); if (e == null) return false;
            var name = e.LocalName; var prst = e.GetAttributes().FirstOrDefault(a => a.LocalName == "prst").Value ?? "";
            // Passes when the normalized element name equals the kind or its prst attribute
            // contains it, so kind "wipe" matches a wipe element.
            if (!string.IsNullOrEmpty(kind) && Norm(name) != kind && !Norm(prst).Contains(kind)) return false;
            // option is compared with the first of the dir, option, pattern or spokes attributes:
            // a wipe element with dir "r" passes option "r".
            if (!string.IsNullOrEmpty(opt) && !string.Equals(e.GetAttributes().FirstOrDefault(a => a.LocalName is "dir" or "option" or "pattern" or "spokes").Value ?? "", opt, System.StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        return (r.Bool("all") == true ? ts.All(x => Slide(x.S)) : ts.Any(x => Slide(x.S))) ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, r.Str("kind") + " " + opt, null);
    }
    /// <summary>
    /// Scans every a:tbl on the targeted slides. "row" and "col" are optional 1-based filters, and
    /// the first cell whose text contains the fragment passes.
    /// </summary>
    RuleResult TableCellText(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        var frag = r.Str("contains") ?? "";
        foreach (var (no, s) in ts)
            foreach (var tbl in s.Slide.Descendants<D.Table>())
            {
                var rows = tbl.Elements<TableRow>().ToList();
                for (int i = 0; i < rows.Count; i++)
                {
                    // Converts the 1-based argument to the 0-based loop index: row 2 selects i =
                    // 1.
                    if (r.Int("row") is { } ri && ri - 1 != i) continue;
                    var cells = rows[i].Elements<TableCell>().ToList();
                    for (int j = 0; j < cells.Count; j++)
                    {
                        if (r.Int("col") is { } ci && ci - 1 != j) continue;
                        // The result names the matching cell with 1-based coordinates, such as
                        // r2c3.
                        if (Has(cells[j].InnerText, frag)) return RuleResult.Ok(r.Type, $"slide {no} r{i + 1}c{j + 1}");
                    }
                }
            }
        return RuleResult.Fail(r.Type, frag, null, "Không thấy trong bảng");
    }
    RuleResult TextAbsentInShapes(Rule r)
    {
        var ts = Targets(r, out var fail); if (fail != null) return fail;
        // An empty fragment never matches, so the rule then passes.
        var frag = r.Str("contains") ?? "";
        // Chỉ xét chữ nằm trong shape.
        bool found = ts.Any(x => x.S.Slide.Descendants<P.Shape>().Any(sh => Has(sh.InnerText, frag)));
        return !found ? RuleResult.Ok(r.Type) : RuleResult.Fail(r.Type, "(không còn trong shape) " + frag, "vẫn còn");
    }
}
