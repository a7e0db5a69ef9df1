/*
 * Tests FeedbackClient's submission path against TestRelay listeners on loopback: a successful
 * post and its JSON fields, the mailto fallback on a server error or a closed port, and the
 * offline switch. It also tests OutboundGate's parsing and the order ResolveUrl checks its sources
 * in. All of these read process-wide environment variables, so the Env collection keeps such tests
 * from running side by side, and each constructor clears the variables first.
 */
using System.Text.Json;
using Nebula.Core.Feedback;
using Nebula.Core.Net;

namespace Nebula.Tests;

/// <summary>Every test class that sets or reads NEBULA_* variables is in this collection, so none run side by side.</summary>
[CollectionDefinition("Env")]
public class EnvCollection
{
    /// <summary>
    /// Setting a variable to null removes it, so afterwards the gate allows outbound calls and
    /// ResolveUrl falls back to its default.
    /// </summary>
    public static void Reset()
    {
        Environment.SetEnvironmentVariable(OutboundGate.OfflineEnvVar, null);
        Environment.SetEnvironmentVariable(FeedbackClient.UrlEnvVar, null);
    }
}

[Collection("Env")]
public class FeedbackClientTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this clears any variable that an earlier test
    /// left set.
    /// </summary>
    public FeedbackClientTests() => EnvCollection.Reset();

    [Fact]
    public async Task SubmitAsync_posts_the_payload_to_the_relay()
    {
        using var relay = new TestRelay();
        // The email is given with spaces on both sides, and the email assertion below expects it
        // trimmed.
        var result = await FeedbackClient.SubmitAsync(
            FeedbackRequest.Create("It crashed", "  me@example.com ", FeedbackCategory.BugReport), relay.Url);

        Assert.True(result.Sent);
        var body = JsonDocument.Parse(Assert.Single(relay.Bodies)).RootElement;
        Assert.Equal("nebula", body.GetProperty("product").GetString());
        Assert.Equal("2.1.2", body.GetProperty("version").GetString());
        Assert.Equal(FeedbackClient.CoarseOs(), body.GetProperty("os").GetString());
        Assert.Equal("bug", body.GetProperty("category").GetString());
        Assert.Equal("It crashed", body.GetProperty("message").GetString());
        Assert.Equal("me@example.com", body.GetProperty("email").GetString());

        await FeedbackClient.SubmitAsync(FeedbackRequest.Create("Nice", "   "), relay.Url);
        // An email of only spaces must leave the email property out entirely rather than send it
        // empty.
        Assert.False(JsonDocument.Parse(relay.Bodies[1]).RootElement.TryGetProperty("email", out _));
    }

    [Fact]
    public async Task SubmitAsync_falls_back_to_mailto_on_error_status_or_no_listener()
    {
        using var failing = new TestRelay(500);
        // Disposing this relay before it is used leaves nothing listening on its port, so the call
        // fails to connect instead of getting a status back.
        var gone = new TestRelay();
        gone.Dispose();
        foreach (var url in new[] { failing.Url, gone.Url })
        {
            var result = await FeedbackClient.SubmitAsync(
                FeedbackRequest.Create("Save broke", category: FeedbackCategory.Bug), url);

            Assert.True(result.IsFallback);
            Assert.StartsWith($"mailto:{FeedbackClient.SupportEmail}?", result.MailtoUri);
            // Taking everything after &body= as the body only works while body is the last query
            // parameter of the mailto link.
            var body = Uri.UnescapeDataString(result.MailtoUri!.Split("&body=")[1]);
            Assert.StartsWith("Save broke", body);
            Assert.Contains("category: bug", body);
        }
    }

    [Fact]
    public async Task SubmitAsync_offline_sends_nothing_and_falls_back()
    {
        using var relay = new TestRelay();
        Environment.SetEnvironmentVariable(OutboundGate.OfflineEnvVar, "1");

        var result = await FeedbackClient.SubmitAsync(FeedbackRequest.Create("Hello"), relay.Url);

        Assert.True(result.IsFallback);
        Assert.Empty(relay.Bodies);
    }

    [Theory]
    [InlineData("1", false)]
    [InlineData("TRUE", false)]
    [InlineData("0", true)]
    [InlineData("", true)]
    public void OutboundGate_blocks_only_on_1_or_true(string value, bool allowed)
    {
        Environment.SetEnvironmentVariable(OutboundGate.OfflineEnvVar, value);
        Assert.Equal(allowed, OutboundGate.IsOutboundAllowed());
    }

    [Fact]
    public void ResolveUrl_prefers_override_then_environment_then_default()
    {
        Assert.Equal(FeedbackClient.DefaultUrl, FeedbackClient.ResolveUrl());
        Environment.SetEnvironmentVariable(FeedbackClient.UrlEnvVar, "http://127.0.0.1:5077/feedback");
        Assert.Equal("http://127.0.0.1:5077/feedback", FeedbackClient.ResolveUrl());
        Assert.Equal("http://override/", FeedbackClient.ResolveUrl("http://override/"));
        // An empty override is returned as given, not treated as missing.
        Assert.Equal("", FeedbackClient.ResolveUrl(""));
    }
}
