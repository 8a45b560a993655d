using Avalonia.Controls;
using Avalonia.Headless;
using IxvoRia.Desktop;

namespace IxvoRia.Tests.Desktop;

public class AboutWindowTests
{
    [Fact]
    public async Task About_window_shows_the_update_service_version_and_this_years_copyright()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(App));
        // The window is built, read and closed on the headless session's dispatcher.
        var (version, copyright) = await session.Dispatch(() =>
        {
            var window = new AboutWindow();
            window.Show();
            var texts = (window.FindControl<TextBlock>("VersionText")!.Text, window.FindControl<TextBlock>("CopyrightText")!.Text);
            window.Close();
            return texts;
        }, CancellationToken.None);
        // The API assembly is version 1.0.0; its informational version carries a "+commit" suffix.
        Assert.Equal("Version 1.0.0", version);
        Assert.Equal($"© {DateTime.Now.Year} IxvoRia. All rights reserved.", copyright);
    }
}
