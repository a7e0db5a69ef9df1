/*
 * Turns a FeedbackRequest into a JSON payload, POSTs it to a relay URL, and hands back a mailto
 * URI instead whenever delivery does not succeed. SubmitAsync serializes through BuildPayloadJson
 * and BuildPayload, checks the outbound gate, then posts to the address ResolveUrl picks. A
 * blocked gate, a non-success status or any exception all produce a Fallback result built by
 * BuildMailto. The payload and the mailto body carry the same product, version, OS and category
 * values.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Nebula.Core.Feedback;

/// <summary>Fire-and-forget POST of a <see cref="FeedbackRequest"/>.</summary>
public static class FeedbackClient
{
    public const string Product = "nebula";
    public const string SupportEmail = "support@feedback-relay.example";
    public const string DefaultUrl = "https://telemetry.feedback-relay.example/feedback";
    public const string UrlEnvVar = "NEBULA_FEEDBACK_URL";
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    public static string ResolveUrl(string? urlOverride = null)
    {
        // An explicit override wins even when it is an empty string; the environment variable
        // counts only when it is non-empty.
        if (urlOverride is not null) return urlOverride;
        var env = Environment.GetEnvironmentVariable(UrlEnvVar);
        return string.IsNullOrEmpty(env) ? DefaultUrl : env;
    }

    public static string CoarseOs()
    {
        // If the runtime lookup throws, the OS is reported as "unknown" rather than failing
        // request construction.
        try { return RuntimeInformation.OSDescription + " / " + RuntimeInformation.OSArchitecture; }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Every value other than Bug maps to "feedback"; BugReport shares Bug's value, so it also
    /// gives "bug".
    /// </summary>
    public static string CategoryWire(FeedbackCategory category) =>
        category == FeedbackCategory.Bug ? "bug" : "feedback";

    public static IReadOnlyDictionary<string, object?> BuildPayload(FeedbackRequest request)
    {
        // Null fields become empty strings, so the JSON always carries these five keys.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["product"] = Product,
            ["version"] = request.Version ?? string.Empty,
            ["os"] = request.Os ?? string.Empty,
            ["category"] = CategoryWire(request.Category),
            ["message"] = request.Message ?? string.Empty,
        };
        // Email is trimmed and the key is left out when the result is null or empty, so "  a@b "
        // is sent as "a@b" and "   " sends no email key.
        var email = request.Email?.Trim();
        if (!string.IsNullOrEmpty(email)) payload["email"] = email;
        return payload;
    }

    public static string BuildPayloadJson(FeedbackRequest request) => JsonSerializer.Serialize(BuildPayload(request));

    /// <summary>Plain <c>mailto:</c> URI used when the relay is unreachable.</summary>
    public static string BuildMailto(FeedbackRequest request)
    {
        var version = request.Version ?? string.Empty;
        var subject = $"Nebula.NET feedback — v{version}";
        var body = (request.Message ?? string.Empty)
                   + "\n\n----- details -----\nproduct: " + Product + "\nversion: " + version
                   + "\nos: " + (request.Os ?? string.Empty)
                   + "\ncategory: " + CategoryWire(request.Category);
        // Subject and body are percent-encoded so spaces and newlines survive as query values; the
        // email address is not included.
        return $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    /// <summary>Bounded POST; every outcome resolves. Never throws.</summary>
    public static async Task<FeedbackResult> SubmitAsync(
        FeedbackRequest request,
        string? urlOverride = null,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var body = BuildPayloadJson(request);
        // When outbound traffic is not allowed the payload never leaves the machine and the
        // caller gets the same mailto fallback as an unreachable relay.
        if (!Nebula.Core.Net.OutboundGate.IsOutboundAllowed()) return FeedbackResult.Fallback(BuildMailto(request));
        try
        {
            // The timeout bounds the whole request; when it expires the call throws, and the catch
            // below handles it.
            using var http = new HttpClient { Timeout = timeout ?? DefaultTimeout };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Nebula.NET/" + request.Version);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(ResolveUrl(urlOverride), content, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return FeedbackResult.Delivered();
        }
        catch { /* swallow — fall through to the mailto fallback */ }
        // Reached on a non-success status or on any exception, including cancellation through ct.
        return FeedbackResult.Fallback(BuildMailto(request));
    }
}
