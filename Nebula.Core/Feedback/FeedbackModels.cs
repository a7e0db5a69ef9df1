namespace Nebula.Core.Feedback;

/// <summary>Input to <see cref="FeedbackClient.SubmitAsync"/>.</summary>
public sealed class FeedbackRequest
{
    public string Message { get; init; } = string.Empty;
    public string? Email { get; init; }
    public FeedbackCategory Category { get; init; }
    public string Version { get; init; } = "2.1.2";
    /// <summary>
    /// Evaluated for each new request; CoarseOs returns "unknown" if the runtime lookup throws.
    /// </summary>
    public string Os { get; init; } = FeedbackClient.CoarseOs();

    public static FeedbackRequest Create(string message, string? email = null,
        FeedbackCategory category = FeedbackCategory.Feedback) =>
        new() { Message = message ?? string.Empty, Email = email, Category = category };
}

/// <summary>Outcome of a submission. <see cref="IsFallback"/> ⇒ open <see cref="MailtoUri"/> instead.</summary>
public sealed class FeedbackResult
{
    public bool Sent { get; init; }
    public string? MailtoUri { get; init; }
    /// <summary>
    /// A delivered result has no MailtoUri, so this is true only for results built by Fallback.
    /// </summary>
    public bool IsFallback => !Sent && MailtoUri is not null;

    internal static FeedbackResult Delivered() => new() { Sent = true };
    internal static FeedbackResult Fallback(string mailtoUri) => new() { Sent = false, MailtoUri = mailtoUri };
}

/// <summary>What a feedback message is about. The dialog says BugReport and the client Bug: one member.</summary>
public enum FeedbackCategory
{
    Feedback,
    Bug,
    BugReport = Bug,
}
