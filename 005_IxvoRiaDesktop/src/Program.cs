using Avalonia;

namespace IxvoRia.Desktop;

internal static class Program
{
    /// <summary>Desktop launcher: the Avalonia app starts the server in-process and shows the About window.</summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}
