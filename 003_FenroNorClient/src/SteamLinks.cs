namespace FenroNor.Client;

/// <summary>
/// Where the browser is allowed to be while signing in with Steam: the OpenID sign-in
/// page itself and nothing else.
///
/// This is deliberately not a prefix test on the URL text, which a host such as
/// "steamcommunity.com.example" would pass. The check pins https on its default port,
/// no user info, the exact host and the /openid/ path.
/// </summary>
internal static class SteamLinks
{
    /// <summary>
    /// Uri parsing normalizes the host, so case, trailing dots in the text or user info cannot
    /// spoof it; the path check is case-sensitive.
    /// </summary>
    public static bool IsSteamOpenIdPage(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.Equals(uri.Host, "steamcommunity.com", StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.StartsWith("/openid/", StringComparison.Ordinal);
}
