/*
 * Drives FeedbackWindow on Avalonia's headless platform, where the assembly attribute tells the
 * test runner to build its app from BuildAvaloniaApp. Send finds controls by their place in the
 * window's panel, clicks Send and pumps the UI dispatcher until the status moves past its sending
 * text. One test covers an empty message, a successful post and a failed one in turn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Nebula.Core.Feedback;
using Nebula.Gui;

[assembly: AvaloniaTestApplication(typeof(Nebula.Tests.FeedbackWindowTests))]

namespace Nebula.Tests;

[Collection("Env")]
public class FeedbackWindowTests
{
    public FeedbackWindowTests() => EnvCollection.Reset();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Types the message, picks the category, clicks Send and lets the dispatcher run until sending ends.</summary>
    private static (TextBlock Status, Button Send) Send(string message, int category = 0)
    {
        // These lookups assume a fixed layout: the content is a StackPanel whose first TextBox
        // holds the message, whose only ComboBox picks the category, whose last TextBlock is the
        // status and whose one nested StackPanel holds Send as its first button.
        var panel = (StackPanel)new FeedbackWindow().Content!;
        panel.Children.OfType<TextBox>().First().Text = message;
        panel.Children.OfType<ComboBox>().Single().SelectedIndex = category;
        var status = panel.Children.OfType<TextBlock>().Last();
        var send = panel.Children.OfType<StackPanel>().Single().Children.OfType<Button>().First();
        send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The send completes asynchronously, so queued UI jobs are run here. The ten-second
        // deadline keeps a stuck send from hanging the test, and a status that never reads
        // Sending… ends the loop at once.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); status.Text == "Sending…" && DateTime.UtcNow < deadline;)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        return (status, send);
    }

    [AvaloniaFact]
    public void Send_checks_the_message_posts_it_and_reports_a_failure()
    {
        using var relay = new TestRelay();
        Environment.SetEnvironmentVariable(FeedbackClient.UrlEnvVar, relay.Url);

        Assert.Equal("Please enter a message first.", Send("   ").Status.Text);
        Assert.Empty(relay.Bodies);

        var (status, send) = Send("It crashed", category: 1);
        Assert.Contains("\"category\":\"bug\"", Assert.Single(relay.Bodies));
        Assert.Equal("Thanks! Your feedback was sent.", status.Text);
        Assert.Equal("Sent", send.Content);
        Assert.False(send.IsEnabled);

        using var failing = new TestRelay(500);
        Environment.SetEnvironmentVariable(FeedbackClient.UrlEnvVar, failing.Url);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", ""); // no mail handler, so the status names the address
        try { (status, send) = Send("It crashed again"); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal($"We couldn't reach the feedback service. Please email {FeedbackClient.SupportEmail} directly.", status.Text);
        Assert.True(send.IsEnabled);
    }
}
