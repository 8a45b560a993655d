using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using IxvoRia.Api;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Builder;

namespace IxvoRia.Desktop;

public partial class App : Application
{
    private Task<WebApplication>? _server;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            // HostBootstrap adds the API's controllers itself only on the macOS and Windows desktop;
            // elsewhere the application is named after the API assembly so they are found.
            if (!RuntimeEnvironment.IsDesktop)
                args = [.. args, "--applicationName", typeof(HostBootstrap).Assembly.GetName().Name!];
            // The server is built (database migrations included) and started off the UI thread.
            _server = Task.Run(async () =>
            {
                var app = HostBootstrap.Build(args);
                await app.StartAsync();
                return app;
            });
            desktop.MainWindow = new AboutWindow();
            // Closing the window ends the program and stops the server with it.
            desktop.Exit += (_, _) =>
            {
                if (_server.IsCompletedSuccessfully)
                    _server.Result.StopAsync().Wait(TimeSpan.FromSeconds(10));
            };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
