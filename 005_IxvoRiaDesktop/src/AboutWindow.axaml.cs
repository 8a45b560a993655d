using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxvoRia.Api.Services;

namespace IxvoRia.Desktop;

public partial class AboutWindow : Window
{
    private const string SiteUrl = "https://photosync.example";

    public AboutWindow()
    {
        // Must run before the FindControl lookups, which need the loaded controls.
        InitializeComponent();

        this.FindControl<TextBlock>("VersionText")!.Text = "Version " + ResolveVersion();
        var copyright = this.FindControl<TextBlock>("CopyrightText")!;
        copyright.Text = $"© {DateTime.Now.Year} IxvoRia. All rights reserved.";
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("SiteButton")!.Click += (_, _) => OpenSite();
    }

    /// <summary>Public semver: strip the leading 'v' and any '+metadata' suffix.</summary>
    private static string ResolveVersion() =>
        UpdateService.CurrentVersion.TrimStart('v').Split('+')[0];

    private static void OpenSite()
    {
        // UseShellExecute lets the operating system open the link with its default handler; any
        // exception is caught and the window stays as it is.
        try { Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true }); }
        catch { }
    }
}
