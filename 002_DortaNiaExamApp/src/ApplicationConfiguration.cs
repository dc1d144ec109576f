namespace DortaNia.ExamApp;

/// <summary>net48 has no generated ApplicationConfiguration: visual styles and the default text rendering.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
