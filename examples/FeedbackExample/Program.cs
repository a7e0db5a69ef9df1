// Plays the host program's part: starts Avalonia and opens the feedback dialog as its main window.
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Nebula.Gui;

AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

internal sealed class ExampleApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new FeedbackWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
