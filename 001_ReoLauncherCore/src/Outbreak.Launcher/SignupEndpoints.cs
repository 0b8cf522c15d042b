/*
 * Picks the co-op signup endpoint: loopback when hosting, the configured host when joining with a
 * positive port, otherwise null.
 */
namespace Outbreak.Launcher;

internal static class SignupEndpoints
{
    internal static Uri? For(Settings settings, string? hostedAddress = null)
    {
        OnlineOptions.TryHost(settings.CoopHost, out var configuredHost);
        // A null hosted address, or one equal to the configured host, counts as local hosting; any
        // other address falls through and yields null.
        if (settings.ResolvedCoopMode == "host" && (hostedAddress is null || hostedAddress == configuredHost))
            return AutomaticAccount.SignupEndpoint("127.0.0.1", settings.SignupPort);
        return settings.ResolvedCoopMode == "join" && settings.JoinSignupPort > 0
            ? AutomaticAccount.SignupEndpoint(configuredHost, settings.JoinSignupPort)
            : null;
    }
}
