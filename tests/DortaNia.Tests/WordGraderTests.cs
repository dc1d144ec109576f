/*
 * Tests the grader's Word rules on small generated documents, most building one file and running
 * several single rules through Check. The rules cover: paragraph and run styles reached through
 * paragraph, character and linked styles; highlight; header and footer content; list kinds from
 * direct or style numbering; table of contents, notes, captions and comments; tables; sections and
 * breaks; hyperlinks and settings; word count; unknown rules; and image placement and effects. P
 * builds a one-run paragraph, and Styles adds a shared set of style definitions.
 */
using DocumentFormat.OpenXml.Packaging;
using DortaNia.Grader;
using Xunit;
using static DortaNia.Tests.OfficeFiles;

namespace DortaNia.Tests;

public class WordGraderTests
{
    /// <summary>
    /// pPr and rPr are inner XML and empty by default; xml:space="preserve" keeps leading and
    /// trailing spaces in the text.
    /// </summary>
    static string P(string text, string pPr = "", string rPr = "") => $"<w:p><w:pPr>{pPr}</w:pPr><w:r><w:rPr>{rPr}</w:rPr><w:t xml:space=\"preserve\">{text}</w:t></w:r></w:p>";

    /// <summary>
    /// Style ids differ from display names, e.g. id Heading1 and name "heading 1", so rules that
    /// give a display name must resolve it through this part. Heading1 and Heading1Char link to
    /// each other, and Mark is a character style that sets yellow highlight.
    /// </summary>
    static void Styles(MainDocumentPart main) => main.AddNewPart<StyleDefinitionsPart>().Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles(Root("w:styles", """
        <w:style w:type="paragraph" w:styleId="Normal"><w:name w:val="Normal"/></w:style>
        <w:style w:type="paragraph" w:styleId="Heading1"><w:name w:val="heading 1"/><w:link w:val="Heading1Char"/></w:style>
        <w:style w:type="character" w:styleId="Heading1Char"><w:name w:val="Heading 1 Char"/><w:link w:val="Heading1"/></w:style>
        <w:style w:type="character" w:styleId="Mark"><w:name w:val="Mark"/><w:rPr><w:highlight w:val="yellow"/></w:rPr></w:style>
        <w:style w:type="paragraph" w:styleId="Caption"><w:name w:val="caption"/></w:style>
        """));

    [Fact]
    public void GradeFile_Word_PassesAStyledHeadingAndFailsMissingText()
    {
        var path = Docx(P("Giới thiệu", "<w:pStyle w:val=\"Heading1\"/>") + P("Nội dung"), Styles);
        // The rule names the style "Heading 1", while the styles part names it "heading 1" under
        // id Heading1, and the test expects that to pass.
        var result = GraderCore.GradeFile(path, Tasks("""
            [ { "id": "2.1", "points": 5, "rules": [ { "type": "paragraph_style", "text": "Giới thiệu", "style": "Heading 1" } ] },
              { "id": "2.2", "points": 5, "rules": [ { "type": "text_exists", "contains": "Kết luận" } ] } ]
            """));
        Assert.Equal([true, false], result.Tasks.Select(t => t.Passed));
        // Each task is worth 5 and only 2.1 passes, so Earned is 5.
        Assert.Equal(5, result.Earned);
    }

    [Fact]
    public void RunRules_FollowCharacterAndLinkedStyles()
    {
        // The four paragraphs are styled through the paragraph style, through the character style
        // linked to Heading1, not at all, and through the Mark character style.
        var path = Docx(P("Giới thiệu", "<w:pStyle w:val=\"Heading1\"/>") + P("Phụ đề", "", "<w:rStyle w:val=\"Heading1Char\"/>")
            + P("Thường") + P("Đánh dấu", "", "<w:rStyle w:val=\"Mark\"/>"), Styles);
        // The first two runs count as Heading 1: one through its paragraph's style, the other
        // through the linked character style. The plain run does not.
        Assert.True(Check(path, """{ "type": "run_style", "text": "Giới thiệu", "style": "Heading 1" }""").Passed);
        Assert.True(Check(path, """{ "type": "run_style", "text": "Phụ đề", "style": "Heading 1" }""").Passed);
        Assert.False(Check(path, """{ "type": "run_style", "text": "Thường", "style": "Heading 1" }""").Passed);
        // The highlight comes only from the Mark character style, not from direct run formatting,
        // so the rule must follow rStyle.
        Assert.True(Check(path, """{ "type": "run_format", "text": "Đánh dấu", "highlight": "yellow" }""").Passed);
        Assert.False(Check(path, """{ "type": "run_format", "text": "Thường", "highlight": "yellow" }""").Passed);
    }

    [Fact]
    public void HeaderFooterRules_FindThePageFieldAndText()
    {
        var path = Docx(P("Thân"), main =>
        {
            // The header holds a text paragraph and the footer holds a simple PAGE field, so each
            // part passes a different rule.
            main.AddNewPart<HeaderPart>().Header = new DocumentFormat.OpenXml.Wordprocessing.Header(Root("w:hdr", P("Công ty DortaNia")));
            main.AddNewPart<FooterPart>().Footer = new DocumentFormat.OpenXml.Wordprocessing.Footer(Root("w:ftr", "<w:p><w:fldSimple w:instr=\" PAGE \"><w:r><w:t>1</w:t></w:r></w:fldSimple></w:p>"));
        });
        Assert.True(Check(path, """{ "type": "page_number", "part": "footer" }""").Passed);
        // Only the footer carries the PAGE field.
        Assert.False(Check(path, """{ "type": "page_number", "part": "header" }""").Passed);
        // The lower-case search text matches the header's mixed-case text, so this comparison
        // ignores case.
        Assert.True(Check(path, """{ "type": "header_footer_text", "part": "header", "contains": "dortania" }""").Passed);
        Assert.False(Check(path, """{ "type": "header_footer_text", "part": "footer", "contains": "dortania" }""").Passed);
    }

    [Fact]
    public void ListType_ReadsTheLevelFormat()
    {
        // numId 1 maps to abstract 0 (bullet) and numId 2 to abstract 1 (decimal). The last two
        // paragraphs get numbering only through their pStyle.
        var path = Docx(P("Táo", "<w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"1\"/></w:numPr>") + P("Bước một", "<w:numPr><w:ilvl w:val=\"0\"/><w:numId w:val=\"2\"/></w:numPr>") + P("Thường")
            + P("Mục kiểu", "<w:pStyle w:val=\"ListBullet\"/>") + P("Số kiểu", "<w:pStyle w:val=\"ListNumber\"/>"), main =>
            {
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = new DocumentFormat.OpenXml.Wordprocessing.Numbering(Root("w:numbering", """
                    <w:abstractNum w:abstractNumId="0"><w:lvl w:ilvl="0"><w:numFmt w:val="bullet"/><w:lvlText w:val="•"/></w:lvl></w:abstractNum>
                    <w:abstractNum w:abstractNumId="1"><w:lvl w:ilvl="0"><w:numFmt w:val="decimal"/><w:lvlText w:val="%1."/></w:lvl></w:abstractNum>
                    <w:num w:numId="1"><w:abstractNumId w:val="0"/></w:num><w:num w:numId="2"><w:abstractNumId w:val="1"/></w:num>
                    """));
                // These styles carry a numId but no ilvl, and the test expects their paragraphs to
                // resolve to the same bullet and decimal formats.
                main.AddNewPart<StyleDefinitionsPart>().Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles(Root("w:styles", """
                    <w:style w:type="paragraph" w:styleId="ListBullet"><w:name w:val="List Bullet"/><w:pPr><w:numPr><w:numId w:val="1"/></w:numPr></w:pPr></w:style>
                    <w:style w:type="paragraph" w:styleId="ListNumber"><w:name w:val="List Number"/><w:pPr><w:numPr><w:numId w:val="2"/></w:numPr></w:pPr></w:style>
                    """));
            });
        Assert.True(Check(path, """{ "type": "list_type", "text": "Táo", "kind": "bullet" }""").Passed);
        // "Bước" is only a prefix of "Bước một", so text matches a substring; a decimal list
        // passes as both "number" and "decimal".
        Assert.True(Check(path, """{ "type": "list_type", "text": "Bước", "kind": "number" }""").Passed);
        Assert.True(Check(path, """{ "type": "list_type", "text": "Bước", "kind": "decimal" }""").Passed);
        // With no kind given, Actual reports "none" for a paragraph without numbering.
        Assert.Equal("none", Check(path, """{ "type": "list_type", "text": "Thường" }""").Actual);
        // Numbering that comes from the paragraph's style, as List Bullet and List Number save it.
        Assert.True(Check(path, """{ "type": "list_type", "text": "Mục kiểu", "kind": "bullet" }""").Passed);
        Assert.True(Check(path, """{ "type": "list_type", "text": "Số kiểu", "kind": "number" }""").Passed);
    }

    [Fact]
    public void ReferenceRules_FindTocNotesCaptionsAndComments()
    {
        // The first paragraph holds a TOC field, where &quot; escapes the quotes inside the
        // attribute. The second is a caption: Caption style plus a SEQ Figure field. The third
        // wraps "Đoạn cần sửa" in comment range 0.
        var path = Docx("<w:p><w:fldSimple w:instr=\" TOC \\o &quot;1-3&quot; \"/></w:p>"
            + "<w:p><w:pPr><w:pStyle w:val=\"Caption\"/></w:pPr><w:r><w:t xml:space=\"preserve\">Hình </w:t></w:r><w:fldSimple w:instr=\" SEQ Figure \"><w:r><w:t>1</w:t></w:r></w:fldSimple></w:p>"
            + "<w:p><w:commentRangeStart w:id=\"0\"/><w:r><w:t>Đoạn cần sửa</w:t></w:r><w:commentRangeEnd w:id=\"0\"/><w:r><w:commentReference w:id=\"0\"/></w:r></w:p>" + P("Khác"), main =>
        {
            Styles(main);
            // Id -1 is a separator footnote with an empty paragraph; the footnote with id 1 holds
            // the text the rule searches.
            main.AddNewPart<FootnotesPart>().Footnotes = new DocumentFormat.OpenXml.Wordprocessing.Footnotes(Root("w:footnotes", "<w:footnote w:type=\"separator\" w:id=\"-1\"><w:p/></w:footnote><w:footnote w:id=\"1\">" + P("Nguồn: Tổng cục Thống kê") + "</w:footnote>"));
            // The comment's id 0 matches the range and reference ids in the body, which ties the
            // comment to "Đoạn cần sửa".
            main.AddNewPart<WordprocessingCommentsPart>().Comments = new DocumentFormat.OpenXml.Wordprocessing.Comments(Root("w:comments", "<w:comment w:id=\"0\" w:author=\"GV\">" + P("Sửa lại câu này") + "</w:comment>"));
        });
        Assert.True(Check(path, """{ "type": "toc_exists" }""").Passed);
        // "thống kê" matches "Thống kê" in the footnote, so case is ignored.
        Assert.True(Check(path, """{ "type": "footnote_exists", "contains": "thống kê" }""").Passed);
        Assert.False(Check(path, """{ "type": "footnote_exists", "contains": "Wikipedia" }""").Passed);
        // No endnotes part is added, so the endnote rule fails.
        Assert.False(Check(path, """{ "type": "endnote_exists" }""").Passed);
        Assert.True(Check(path, """{ "type": "caption_exists", "contains": "Hình" }""").Passed);
        // contains is matched against the comment's own text and text against the commented range
        // in the body.
        Assert.True(Check(path, """{ "type": "comment_exists", "contains": "sửa lại", "text": "cần sửa" }""").Passed);
        // "Khác" lies outside every comment range.
        Assert.False(Check(path, """{ "type": "comment_exists", "text": "Khác" }""").Passed);
        Assert.False(Check(Docx(P("Trống")), """{ "type": "toc_exists" }""").Passed);
    }

    [Fact]
    public void TableRules_ReadSizeStyleAndColumnWidth()
    {
        // Each row has three cells, and only the third holds text, so the text "Giá" locates
        // column 3.
        string row = "<w:tr><w:tc><w:p/></w:tc><w:tc><w:p/></w:tc><w:tc>" + P("Giá") + "</w:tc></w:tr>";
        // The grid widths are 1440, 1440 and 2880 twips; at 1440 twips per inch, column 3 is 2
        // inches, the width the rule expects. No styles part is added, yet the rule's display form
        // "Grid Table 4 - Accent 1" is expected to match the style id.
        var path = Docx($"<w:tbl><w:tblPr><w:tblStyle w:val=\"GridTable4-Accent1\"/></w:tblPr><w:tblGrid><w:gridCol w:w=\"1440\"/><w:gridCol w:w=\"1440\"/><w:gridCol w:w=\"2880\"/></w:tblGrid>{row}{row}</w:tbl>" + P("Sau bảng"));
        Assert.True(Check(path, """{ "type": "table_exists", "rows": 2, "cols": 3, "style": "Grid Table 4 - Accent 1" }""").Passed);
        // The table has 2 rows, so asking for 5 fails.
        Assert.False(Check(path, """{ "type": "table_exists", "rows": 5 }""").Passed);
        Assert.True(Check(path, """{ "type": "table_column_width", "text": "Giá", "column": 3, "width": 2 }""").Passed);
        // The document has one table, so table 2 yields the "Không có bảng" note.
        Assert.Equal("Không có bảng", Check(path, """{ "type": "table_column_width", "table": 2 }""").Note);
    }

    [Fact]
    public void LayoutRules_ReadSectionsColumnsAndBreaks()
    {
        // The sectPr in the first paragraph's pPr closes a continuous, two-column section. A
        // paragraph holding a page break precedes "Chương 2", and the body's final sectPr makes
        // the second section landscape at 16838 by 11906 twips.
        var path = Docx(P("Mở đầu", "<w:sectPr><w:type w:val=\"continuous\"/><w:cols w:num=\"2\"/></w:sectPr>")
            + "<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>" + P("Chương 2")
            + "<w:sectPr><w:pgSz w:w=\"16838\" w:h=\"11906\" w:orient=\"landscape\"/></w:sectPr>");
        Assert.True(Check(path, """{ "type": "columns", "count": 2 }""").Passed);
        Assert.False(Check(path, """{ "type": "columns", "count": 3 }""").Passed);
        // The paragraph-level sectPr yields two sections, while the one-paragraph document below
        // has none and fails.
        Assert.True(Check(path, """{ "type": "section_exists" }""").Passed);
        // The page-break paragraph sits directly before "Chương 2", and nothing breaks before "Mở
        // đầu".
        Assert.True(Check(path, """{ "type": "break_exists", "before_text": "Chương 2" }""").Passed);
        Assert.False(Check(path, """{ "type": "break_exists", "before_text": "Mở đầu" }""").Passed);
        // Only a page break exists, so a column break is not found.
        Assert.False(Check(path, """{ "type": "break_exists", "kind": "column" }""").Passed);
        Assert.True(Check(path, """{ "type": "section_break", "kind": "continuous" }""").Passed);
        Assert.False(Check(path, """{ "type": "section_break", "kind": "even_page" }""").Passed);
        // Index 2 is the final section, the one marked landscape.
        Assert.True(Check(path, """{ "type": "section_orientation", "index": 2 }""").Passed);
        Assert.False(Check(Docx(P("Một")), """{ "type": "section_exists" }""").Passed);
    }

    [Fact]
    public void LinkAndSettingRules_ReadHyperlinksTrackChangesAndExtraRules()
    {
        // The body is left empty here and filled in the callback, because the hyperlink needs a
        // relationship id that exists only after the relationship is added.
        var path = Docx("", main =>
        {
            var rel = main.AddHyperlinkRelationship(new Uri("https://dortania.vn/mos"), true);
            // InnerXml is parsed without Root's declarations, so the fragment declares the w and r
            // namespaces itself.
            main.Document.Body!.InnerXml = $"<w:p xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:hyperlink r:id=\"{rel.Id}\"><w:r><w:t>Trang chủ</w:t></w:r></w:hyperlink></w:p>";
            // Settings turn on revision tracking and automatic hyphenation for the two setting
            // rules.
            main.AddNewPart<DocumentSettingsPart>().Settings = new DocumentFormat.OpenXml.Wordprocessing.Settings(Root("w:settings", "<w:trackRevisions/><w:autoHyphenation/>"));
        });
        // The target is matched as a substring of the relationship's URL.
        Assert.True(Check(path, """{ "type": "hyperlink_exists", "text": "Trang chủ", "target": "dortania.vn" }""").Passed);
        Assert.False(Check(path, """{ "type": "hyperlink_exists", "target": "example.com" }""").Passed);
        Assert.True(Check(path, """{ "type": "track_changes" }""").Passed);
        // expect false asks for tracking to be off; it is on, so the rule fails.
        Assert.False(Check(path, """{ "type": "track_changes", "expect": false }""").Passed);
        Assert.True(Check(path, """{ "type": "hyphenation" }""").Passed);
        // The document holds only the two words of "Trang chủ", below the minimum of 5.
        Assert.False(Check(path, """{ "type": "word_count", "min": 5 }""").Passed);
        // Words are counted across paragraphs: two plus two gives "4".
        Assert.Equal("4", Check(Docx(P("Một hai") + P("ba bốn")), """{ "type": "word_count" }""").Actual);
        // An unknown rule type is reported through Note instead of failing the call.
        Assert.Equal("Rule chưa hỗ trợ", Check(path, """{ "type": "no_such_rule" }""").Note);
    }

    [Fact]
    public void ImageRules_ReadPicturesTheirPlaceAndEffects()
    {
        // The same picture, carrying an artistic blur effect, is used inline and anchored.
        const string pic = """<a:graphic><a:graphicData uri="http://schemas.openxmlformats.org/drawingml/2006/picture"><pic:pic><pic:nvPicPr><pic:cNvPr id="1" name="a"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed="rId9"><a:extLst><a:ext uri="{BEBA8EAE-BF5A-486C-A8C5-ECC9F3942E4B}"><a14:imgProps xmlns:a14="http://schemas.microsoft.com/office/drawing/2010/main"><a14:imgLayer><a14:imgEffect><a14:artisticBlur/></a14:imgEffect></a14:imgLayer></a14:imgProps></a:ext></a:extLst></a:blip></pic:blipFill><pic:spPr/></pic:pic></a:graphicData></a:graphic>""";
        // The first image is inline in a centered paragraph. The second is anchored, aligned right
        // relative to the margin, with square wrapping.
        var path = Docx($"""
            <w:p><w:pPr><w:jc w:val="center"/></w:pPr><w:r><w:drawing><wp:inline><wp:extent cx="1" cy="1"/><wp:docPr id="1" name="a"/>{pic}</wp:inline></w:drawing></w:r></w:p>
            <w:p><w:r><w:drawing><wp:anchor behindDoc="0" distT="0" distB="0" distL="0" distR="0" simplePos="0" relativeHeight="0" locked="0" layoutInCell="1" allowOverlap="1"><wp:simplePos x="0" y="0"/><wp:positionH relativeFrom="margin"><wp:align>right</wp:align></wp:positionH><wp:positionV relativeFrom="paragraph"><wp:posOffset>0</wp:posOffset></wp:positionV><wp:extent cx="1" cy="1"/><wp:wrapSquare wrapText="bothSides"/><wp:docPr id="2" name="b"/>{pic}</wp:anchor></w:drawing></w:r></w:p>
            """);
        Assert.True(Check(path, """{ "type": "image_exists", "min": 2 }""").Passed);
        // Filtering by square wrap leaves only the anchored image, so Actual is "1".
        Assert.Equal("1", Check(path, """{ "type": "image_exists", "wrap": "square" }""").Actual);
        // For an inline image the alignment comes from the paragraph's jc, which is center.
        Assert.True(Check(path, """{ "type": "image_alignment", "index": 1, "alignment": "center", "wrap": "inline" }""").Passed);
        Assert.True(Check(path, """{ "type": "image_alignment", "alignment": "right", "wrap": "square" }""").Passed);
        // Image 1 is centered, so right alignment fails.
        Assert.False(Check(path, """{ "type": "image_alignment", "index": 1, "alignment": "right" }""").Passed);
        Assert.True(Check(path, """{ "type": "artistic_effect", "effect": "blur" }""").Passed);
        // Both images carry only blur, so pencil sketch is not found.
        Assert.False(Check(path, """{ "type": "artistic_effect", "effect": "pencilSketch" }""").Passed);
    }
}
