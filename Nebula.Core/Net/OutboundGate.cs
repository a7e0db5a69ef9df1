namespace Nebula.Core.Net;

/// <summary>Whether Nebula may make network calls at all.</summary>
public static class OutboundGate
{
    public const string OfflineEnvVar = "NEBULA_OFFLINE";

    /// <summary>False when <see cref="OfflineEnvVar"/> is "1" or "true" (any case); true otherwise.</summary>
    public static bool IsOutboundAllowed()
    {
        var value = Environment.GetEnvironmentVariable(OfflineEnvVar);
        return value != "1" && !string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}
