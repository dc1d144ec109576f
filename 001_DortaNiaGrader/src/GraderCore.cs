/*
 * Shared grading core for spreadsheet, document and presentation files. Grade runs each task's
 * rules through a caller-supplied check and decides task passes by mode. GradeFile dispatches by
 * extension to the format graders, SupportsFile accepts the same extensions, and DocProperty
 * checks core and extended package properties common to all formats.
 */
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.Packaging;

namespace DortaNia.Grader;

/// <summary>
/// Lõi chấm dùng chung cho cả 3 loại file: nhận chuỗi Rule đã nạp sẵn, trả về kết quả.
/// </summary>
public static class GraderCore
{
    public static ProjectResult Grade(IEnumerable<TaskSpec> tasks, Func<Rule, RuleResult> check)
    {
        var result = new ProjectResult();
        foreach (var t in tasks)
        {
            var tr = new TaskResult { Task = t.Id, Points = t.Points };
            foreach (var r in t.Rules)
            {
                // Catching here keeps one throwing rule from aborting the whole grade; the
                // exception message becomes the failure note.
                try { tr.Rules.Add(check(r)); }
                catch (Exception ex) { tr.Rules.Add(RuleResult.Fail(r.Type, null, null, "Lỗi chấm: " + ex.Message)); }
            }
            // Mode "any" needs one passing rule and any other mode needs all of them; a task with
            // no rules never passes.
            tr.Passed = tr.Rules.Count > 0 && (t.Mode.Equals("any", StringComparison.OrdinalIgnoreCase)
                ? tr.Rules.Any(r => r.Passed) : tr.Rules.All(r => r.Passed));
            result.Tasks.Add(tr);
        }
        return result;
    }

    /// <summary>Chấm trực tiếp một file theo định dạng (Excel / Word / PowerPoint).</summary>
    public static ProjectResult GradeFile(string path, IEnumerable<TaskSpec> tasks)
    {
        // Lower-casing maps "Report.XLSX" to ".xlsx"; unsupported extensions throw, so
        // SupportsFile's list must stay in step with this switch.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".xlsx" or ".xlsm" => ExcelGrader.GradeFile(path, tasks),
            ".docx" or ".docm" => WordGrader.GradeFile(path, tasks),
            ".pptx" or ".pptm" => PptGrader.GradeFile(path, tasks),
            _ => throw new NotSupportedException("Định dạng chưa hỗ trợ: " + ext),
        };
    }

    /// <summary>Rule chấm tay: luôn trả không-pass kèm ghi chú.</summary>
    public static RuleResult Manual(Rule r) => RuleResult.Fail(r.Type, null, null, r.Str("note") ?? "Chấm thủ công — không ảnh hưởng điểm");

    public static bool SupportsFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".xlsx" or ".xlsm" or ".docx" or ".docm" or ".pptx" or ".pptm";
    }

    /// <summary>Kiểm tra thuộc tính tài liệu chung cho cả 3 loại file (title/author/subject/...).</summary>
    public static RuleResult DocProperty(OpenXmlPackage doc, Rule r)
    {
        // Unknown property names leave have null, so they pass only under the empty check.
        var want = (r.Str("name") ?? "").ToLowerInvariant();
        var pp = doc.PackageProperties;
        var ext = doc.GetPartsOfType<ExtendedFilePropertiesPart>().FirstOrDefault()?.Properties;
        string? have = want switch
        {
            "title" => pp.Title, "subject" => pp.Subject, "status" => pp.ContentStatus, "creator" or "author" => pp.Creator,
            "keywords" => pp.Keywords, "category" => pp.Category, "comments" or "description" => pp.Description, "lastmodifiedby" => pp.LastModifiedBy,
            "company" => ext?.Company?.Text, "manager" => ext?.Manager?.Text,
            _ => null,
        };
        var expect = r.Str("expect");
        // The checks apply in order: empty, then contains, then expect, and the first one present
        // decides.
        if (r.Bool("empty") == true)
            return !string.IsNullOrWhiteSpace(have) ? RuleResult.Fail(r.Type, "(trống)", have, "Còn thông tin cá nhân") : RuleResult.Ok(r.Type, "(trống)");
        // A null value is searched as empty text, so it fails unless the fragment is empty.
        if (r.Str("contains") is { } part) return (have ?? "").Contains(part, StringComparison.OrdinalIgnoreCase) ? RuleResult.Ok(r.Type, have) : RuleResult.Fail(r.Type, part, have);
        // Without expect the property only has to be non-blank; with it, "  My Title " matches "my
        // title" after trimming and ignoring case.
        return (expect == null ? !string.IsNullOrWhiteSpace(have) : string.Equals(have?.Trim(), expect.Trim(), StringComparison.OrdinalIgnoreCase))
            ? RuleResult.Ok(r.Type, have) : RuleResult.Fail(r.Type, expect, have);
    }
}
