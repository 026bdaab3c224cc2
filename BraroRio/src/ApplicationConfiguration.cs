namespace BraroRio;

/// <summary>
/// Yang dibuat generator .NET 6+ untuk proyek Windows Forms biasa; net48 tak punya generatornya.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
