using System.IO;

namespace DortaNia.ExamApp;

/// <summary>Which Office app a given sandbox file needs.</summary>
public sealed record OfficeKind(
    string Name,        // "Excel" | "Word" | "PowerPoint"
    string ExeName,     // main window process image
    string ChildClass,  // document child window class
    string[] Extensions)
{
    /// <summary>
    /// Strips only the final extension, so "EXCEL.EXE" gives "EXCEL", the form process lookups by
    /// name expect.
    /// </summary>
    public string ProcessName => Path.GetFileNameWithoutExtension(ExeName);

    public static readonly OfficeKind Excel = new(
        "Excel", "EXCEL.EXE", "EXCEL7", [".xlsx", ".xlsm"]);

    public static readonly OfficeKind Word = new(
        "Word", "WINWORD.EXE", "_WwG", [".docx", ".docm"]);

    public static readonly OfficeKind PowerPoint = new(
        "PowerPoint", "POWERPNT.EXE", "paneClassDC", [".pptx", ".pptm"]);

    /// <summary>Choose by extension. Defaults to Excel for unknown.</summary>
    public static OfficeKind ForFile(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".docx" or ".docm" => Word,
        ".pptx" or ".pptm" => PowerPoint,
        _ => Excel,
    };
}
