/*
 * Builds a fixed-width feedback dialog in code, with a category picker, a message box, an optional
 * email box, a hidden status line, and Send and Close buttons. Clicking Send checks the trimmed
 * message, packs it into a FeedbackRequest, and awaits FeedbackClient.SubmitAsync while Send is
 * disabled. On success Send stays disabled and reads "Sent". Otherwise the handler tries to open
 * the returned mailto URI through the OS shell, says which outcome happened, and enables Send
 * again. Every status update goes through ShowStatus.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Nebula.Core.Feedback;

namespace Nebula.Gui;

/// <summary>
/// Gives end users a way to report bugs or rate Nebula.NET. Submits via
/// <see cref="FeedbackClient"/> to the default support endpoint, and falls back to opening
/// the user's mail client with a pre-addressed message if the network call fails.
/// </summary>
public sealed class FeedbackWindow : Window
{
    /// <summary>
    /// Kept as fields because OnSendClick reads or updates these controls after the constructor has
    /// finished.
    /// </summary>
    private readonly TextBox _messageBox;
    private readonly TextBox _emailBox;
    private readonly ComboBox _categoryBox;
    private readonly TextBlock _status;
    private readonly Button _sendBtn;

    public FeedbackWindow()
    {
        Title = "Send feedback — Nebula.NET";
        Width = 560;
        // Width stays at 560 while the height follows the panel, so the window grows when the
        // status line appears.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = DialogStyle.Bg;

        // If the icon asset can't be loaded, the error is swallowed and the window opens with the
        // default icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://NebulaGui/nebula.ico"))); }
        catch { /* icon asset optional */ }

        var panel = new StackPanel { Margin = new Thickness(26, 24), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Send feedback",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = DialogStyle.Text,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Tell us what's working, what isn't, or report a bug. We only send your message " +
                   "along with Nebula.NET's version and a coarse OS string — never any of your code, " +
                   "assembly names, or file paths.",
            FontSize = 12,
            Foreground = DialogStyle.Muted,
            TextWrapping = TextWrapping.Wrap,
        });

        // Item order matters: OnSendClick maps index 1 to BugReport and any other index to
        // Feedback.
        _categoryBox = new ComboBox
        {
            ItemsSource = new[] { "Feedback", "Bug report" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 180,
            Foreground = DialogStyle.Text,
            Background = DialogStyle.Surface2,
            BorderBrush = DialogStyle.Border,
        };
        panel.Children.Add(_categoryBox);

        _messageBox = new TextBox
        {
            AcceptsReturn = true,
            Height = 150,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "Your message…",
            Foreground = DialogStyle.Text,
            Background = DialogStyle.Surface2,
            BorderBrush = DialogStyle.Border,
            FontSize = 12,
        };
        panel.Children.Add(_messageBox);

        _emailBox = new TextBox
        {
            Watermark = "Your email (optional — so we can reply)",
            Foreground = DialogStyle.Text,
            Background = DialogStyle.Surface2,
            BorderBrush = DialogStyle.Border,
            FontSize = 12,
        };
        panel.Children.Add(_emailBox);

        // Starts hidden, so it takes up no row in the panel until the first ShowStatus call.
        _status = new TextBlock
        {
            FontSize = 12,
            Foreground = DialogStyle.Muted,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        };
        panel.Children.Add(_status);

        _sendBtn = new Button { Content = "Send" };
        _sendBtn.Classes.Add("primary");
        _sendBtn.Click += OnSendClick;

        var closeBtn = new Button { Content = "Close" };
        closeBtn.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(_sendBtn);
        buttons.Children.Add(closeBtn);
        panel.Children.Add(buttons);

        Content = panel;
    }

    private async void OnSendClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var message = _messageBox.Text?.Trim();
        // Trimming comes first, so a message of only spaces or newlines, such as "   ", counts as
        // empty and is rejected here.
        if (string.IsNullOrEmpty(message))
        {
            ShowStatus("Please enter a message first.", DialogStyle.Danger);
            return;
        }

        var request = FeedbackRequest.Create(
            message,
            _emailBox.Text?.Trim(),
            _categoryBox.SelectedIndex == 1 ? FeedbackCategory.BugReport : FeedbackCategory.Feedback);

        // Disabling Send during the await blocks a second submission from a repeated click.
        _sendBtn.IsEnabled = false;
        ShowStatus("Sending…", DialogStyle.Muted);

        // ConfigureAwait(true) resumes on the UI thread, which the control updates below depend
        // on.
        var result = await FeedbackClient.SubmitAsync(request).ConfigureAwait(true);

        // On success Send is left disabled, so each window sends at most one message.
        if (result.Sent)
        {
            ShowStatus("Thanks! Your feedback was sent.", DialogStyle.Success);
            _sendBtn.Content = "Sent";
            return;
        }

        // Network/service unreachable: hand the message to the user's mail client instead so
        // nothing is lost. Only possible if we have something meaningful to send.
        var opened = result.MailtoUri is not null && OpenUri(result.MailtoUri);
        // If there is no mailto URI, the && short-circuit skips OpenUri, so opened is false and
        // the user is shown the support address instead.
        ShowStatus(
            opened
                ? "We couldn't reach the feedback service, so your mail client opened with your message ready to send."
                : $"We couldn't reach the feedback service. Please email {FeedbackClient.SupportEmail} directly.",
            DialogStyle.Warn);
        // Re-enabled only on failure, so the user can try sending again.
        _sendBtn.IsEnabled = true;
    }

    /// <summary>
    /// Each call replaces the previous text and colour and makes the line visible; nothing hides it
    /// again.
    /// </summary>
    private void ShowStatus(string text, IBrush brush)
    {
        _status.Text = text;
        _status.Foreground = brush;
        _status.IsVisible = true;
    }

    /// <summary>
    /// UseShellExecute hands the URI to the OS default handler, for example a mail client for a
    /// mailto: link. Any exception from the launch is turned into false.
    /// </summary>
    private static bool OpenUri(string uri)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true,
            });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
