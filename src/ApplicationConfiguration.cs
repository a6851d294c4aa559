namespace PelviDex;

/// <summary>
/// net48 không sinh sẵn lớp này như .NET 6+: bật visual styles và tắt compatible text rendering.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
