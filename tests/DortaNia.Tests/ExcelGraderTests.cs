using DocumentFormat.OpenXml.Packaging;
using DortaNia.Grader;
using Xunit;
using static DortaNia.Tests.OfficeFiles;

namespace DortaNia.Tests;

public class ExcelGraderTests
{
    const string Styles = """
        <x:numFmts count="1"><x:numFmt numFmtId="164" formatCode="[$-409]m/d/yyyy"/></x:numFmts>
        <x:fonts count="1"><x:font/></x:fonts><x:fills count="1"><x:fill/></x:fills>
        <x:borders count="2"><x:border/><x:border><x:left style="thin"/><x:right style="thin"/><x:top style="thin"/><x:bottom style="thin"/></x:border></x:borders>
        <x:cellXfs count="5"><x:xf/><x:xf borderId="1"/><x:xf borderId="1" numFmtId="10"/><x:xf numFmtId="18"/><x:xf numFmtId="164"/></x:cellXfs>
        """;

    const string Chart = """<c:chart><c:plotArea><c:barChart><c:barDir val="col"/><c:ser><c:idx val="0"/><c:order val="0"/><c:dLbls><c:showVal val="1"/><c:showPercent val="0"/></c:dLbls></c:ser></c:barChart></c:plotArea></c:chart>""";

    static ChartPart AddChart(OpenXmlPartContainer owner)
    {
        var dp = owner switch { WorksheetPart w => w.AddNewPart<DrawingsPart>(), ChartsheetPart c => c.AddNewPart<DrawingsPart>(), _ => throw new ArgumentException() };
        dp.WorksheetDrawing = new DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing();
        var cp = dp.AddNewPart<ChartPart>();
        cp.ChartSpace = new DocumentFormat.OpenXml.Drawing.Charts.ChartSpace(Root("c:chartSpace", Chart));
        return cp;
    }

    [Fact]
    public void SheetRules_ReadTheSheetAndItsPart()
    {
        var path = Xlsx("""
            <x:sheetPr><x:tabColor rgb="FFFF0000"/></x:sheetPr>
            <x:sheetData><x:row r="1"><x:c r="A1"><x:f>SUMIF(B1:B9,"x",C1:C9)</x:f></x:c><x:c r="B1"><x:f>SUM(C1:C9)</x:f></x:c></x:row>
              <x:row r="2"><x:c r="D2"><x:v>5</x:v></x:c></x:row><x:row r="3"><x:c r="D3"><x:v>40</x:v></x:c></x:row><x:row r="5"><x:c r="D5" t="inlineStr"><x:is><x:t>n/a</x:t></x:is></x:c></x:row></x:sheetData>
            <x:pageSetup orientation="landscape"/>
            <x:extLst><x:ext uri="{78C0D931-6437-407d-A8EE-F0AAD8C3A5C2}" xmlns:x14="http://schemas.microsoft.com/office/spreadsheetml/2009/9/main" xmlns:xm="http://schemas.microsoft.com/office/excel/2006/main">
              <x14:conditionalFormattings><x14:conditionalFormatting><x14:cfRule type="iconSet" priority="1" id="{00000000-0000-0000-0000-000000000001}"><x14:iconSet iconSet="3Triangles"/></x14:cfRule><xm:sqref>D2:D5</xm:sqref></x14:conditionalFormatting></x14:conditionalFormattings></x:ext></x:extLst>
            """);
        Assert.True(Check(path, """{ "type": "tab_color", "sheet": "Data", "color": "FF0000" }""").Passed);
        Assert.True(Check(path, """{ "type": "page_setup", "sheet": "Data", "orientation": "landscape" }""").Passed);
        Assert.True(Check(path, """{ "type": "formula_contains", "sheet": "Data", "contains": "SUM", "min": 2 }""").Passed);
        Assert.Equal("1", Check(path, """{ "type": "formula_contains", "sheet": "Data", "contains": "SUMIF", "min": 2 }""").Actual);
        Assert.Equal("Không có sheet", Check(path, """{ "type": "tab_color", "sheet": "Khác" }""").Note);
        Assert.True(Check(path, """{ "type": "conditional_formatting", "sheet": "Data", "kind": "iconSet", "range": "D2:D5", "icon_set": "3Triangles" }""").Passed);
        Assert.False(Check(path, """{ "type": "conditional_formatting", "sheet": "Data", "kind": "iconSet", "range": "A2:A5" }""").Passed);
        Assert.True(Check(path, """{ "type": "sorted", "sheet": "Data", "range": "D2:D6", "columns": [ { "col": "D" } ] }""").Passed);
    }

    [Fact]
    public void CellBorder_AndCellStyleSame_ReadTheStylesheet()
    {
        var path = Xlsx([("Data", """<x:sheetData><x:row r="1"><x:c r="A1" s="1"/><x:c r="B1" s="1"/><x:c r="C1" s="2"/><x:c r="D1"/><x:c r="E1" s="3"/><x:c r="F1" s="4"/></x:row></x:sheetData>""")], Styles);
        Assert.True(Check(path, """{ "type": "cell_border", "sheet": "Data", "range": "A1:C1", "style": "thin" }""").Passed);
        Assert.True(Check(path, """{ "type": "cell_border", "sheet": "Data", "range": "A1:B1", "sides": "outline" }""").Passed);
        Assert.False(Check(path, """{ "type": "cell_border", "sheet": "Data", "range": "A1:D1", "sides": "bottom" }""").Passed);
        Assert.False(Check(path, """{ "type": "cell_border", "sheet": "Data", "cell": "A1", "style": "thick" }""").Passed);
        Assert.True(Check(path, """{ "type": "cell_style_same", "sheet": "Data", "cell": "B1", "as": "A1" }""").Passed);
        Assert.False(Check(path, """{ "type": "cell_style_same", "sheet": "Data", "cell": "C1", "as": "A1" }""").Passed);
        Assert.Equal("Không có sheet", Check(path, """{ "type": "cell_style_same", "sheet": "Data", "cell": "B1", "as": "A1", "as_sheet": "Khác" }""").Note);
        Assert.True(Check(path, """{ "type": "number_format", "sheet": "Data", "cell": "E1", "category": "time" }""").Passed);
        Assert.True(Check(path, """{ "type": "number_format", "sheet": "Data", "cell": "F1", "category": "date" }""").Passed);
    }

    [Fact]
    public void ChartRules_ReadDataLabelsAndChartSheets()
    {
        var path = Xlsx([("Data", "<x:sheetData/>")], null, wb =>
        {
            AddChart(wb.WorksheetParts.First());
            var cs = wb.AddNewPart<ChartsheetPart>();
            cs.Chartsheet = new DocumentFormat.OpenXml.Spreadsheet.Chartsheet(Root("x:chartsheet", "<x:sheetViews><x:sheetView workbookViewId=\"0\"/></x:sheetViews>"));
            AddChart(cs);
            wb.Workbook.Sheets!.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet { Name = "Biểu đồ", SheetId = 2, Id = wb.GetIdOfPart(cs) });
        });
        Assert.True(Check(path, """{ "type": "chart_data_labels", "sheet": "Data", "show": "value" }""").Passed);
        Assert.False(Check(path, """{ "type": "chart_data_labels", "sheet": "Data", "show": "percent" }""").Passed);
        Assert.True(Check(path, """{ "type": "chartsheet_check", "name": "Biểu đồ", "kind": "barChart" }""").Passed);
        Assert.False(Check(path, """{ "type": "chartsheet_check", "name": "Biểu đồ", "kind": "pieChart" }""").Passed);
        Assert.Equal("Không có chart sheet", Check(path, """{ "type": "chartsheet_check", "name": "Data" }""").Note);
    }

    [Fact]
    public void TableAndLayoutRules_ReadTablesColumnsRowsAndFilters()
    {
        var path = Xlsx([("Data", """
            <x:cols><x:col min="2" max="3" width="20" customWidth="1"/></x:cols>
            <x:sheetData><x:row r="1" ht="30" customHeight="1"><x:c r="A1" t="inlineStr"><x:is><x:t>Tên</x:t></x:is></x:c></x:row></x:sheetData>
            """), ("Trống", "<x:sheetData/>")], null, wb =>
        {
            var tp = wb.WorksheetParts.First().AddNewPart<TableDefinitionPart>();
            tp.Table = new DocumentFormat.OpenXml.Spreadsheet.Table(Root("x:table", """<x:autoFilter ref="A1:B5"><x:filterColumn colId="1"><x:filters><x:filter val="Hà Nội"/></x:filters></x:filterColumn></x:autoFilter><x:tableColumns count="2"><x:tableColumn id="1" name="Tên"/><x:tableColumn id="2" name="Tỉnh"/></x:tableColumns>"""));
            tp.Table.Id = 1; tp.Table.Name = tp.Table.DisplayName = "Bang1"; tp.Table.Reference = "A1:B5";
        });
        Assert.True(Check(path, """{ "type": "table_exists", "sheet": "Data", "range": "$A$1:$B$5" }""").Passed);
        Assert.Equal("A1:B5", Check(path, """{ "type": "table_exists", "sheet": "Data", "name": "Khác" }""").Actual);
        Assert.True(Check(path, """{ "type": "autofilter", "sheet": "Data", "filtered_column": "Tỉnh" }""").Passed);
        Assert.True(Check(path, """{ "type": "column_width", "sheet": "Data", "col": "C", "expect": "20" }""").Passed);
        Assert.Equal("mặc định", Check(path, """{ "type": "column_width", "sheet": "Data", "col": "D", "min": 5 }""").Actual);
        Assert.True(Check(path, """{ "type": "row_height", "sheet": "Data", "row": 1, "min": 25 }""").Passed);
        Assert.False(Check(path, """{ "type": "table_exists", "sheet": "Trống" }""").Passed);
    }
}
