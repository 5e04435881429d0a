// Stand-in for the sign-in services of Google and Microsoft. It writes under the settings folder
// what a finished interactive sign-in leaves there, for one account.
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn
{
public static class SignInStandIn
{
    public const string Email = "user@example.com";
    public const string AccessToken = "stand-in-access-token";

    /// <summary>
    /// The token response that the Google client's FileDataStore keeps in settings/GDrive, fresh,
    /// so that it is used with no call to the token server.
    /// </summary>
    public static void WriteGoogle(string settingsPath)
    {
        var tokenPath = Path.Combine(settingsPath, "GDrive");
        Directory.CreateDirectory(tokenPath);
        File.WriteAllText(Path.Combine(tokenPath, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + Environment.UserName), new JsonObject
        {
            ["access_token"] = AccessToken,
            ["token_type"] = "Bearer",
            ["expires_in"] = 3600,
            ["refresh_token"] = "stand-in-refresh-token",
            ["Issued"] = DateTime.Now.ToString("o"),
            ["IssuedUtc"] = DateTime.UtcNow.ToString("o"),
        }.ToJsonString());
    }

    /// <summary>
    /// The token cache that MSAL keeps in settings/OneDrive/msal_token_cache, in MSAL's JSON
    /// format, holding a fresh access token for the app's client id and scopes.
    /// </summary>
    public static void WriteMicrosoft(string settingsPath)
    {
        const string clientId = "YOUR_ONEDRIVE_CLIENT_ID";
        const string environment = "login.microsoftonline.com";
        const string uid = "00000000-0000-0000-0000-0000000000aa";
        const string utid = "00000000-0000-0000-0000-0000000000bb";
        const string target = "email User.Read Files.ReadWrite.AppFolder";
        const string homeId = uid + "." + utid;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        JsonObject Credential(string type, string secret) => new JsonObject
        {
            ["home_account_id"] = homeId,
            ["environment"] = environment,
            ["credential_type"] = type,
            ["client_id"] = clientId,
            ["secret"] = secret,
            ["realm"] = utid,
        };

        // The id token is unsigned, with alg none and an empty signature part, unlike those the
        // Microsoft identity platform issues.
        var idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(new JsonObject
        {
            ["aud"] = clientId,
            ["iss"] = $"https://{environment}/{utid}/v2.0",
            ["tid"] = utid,
            ["oid"] = uid,
            ["preferred_username"] = Email,
        }.ToJsonString()) + ".";
        var accessToken = Credential("AccessToken", AccessToken);
        accessToken["target"] = target;
        accessToken["cached_at"] = now.ToString();
        accessToken["expires_on"] = (now + 3600).ToString();
        accessToken["extended_expires_on"] = (now + 3600).ToString();
        var refreshToken = Credential("RefreshToken", "stand-in-refresh-token");
        refreshToken.Remove("realm");

        var cache = new JsonObject
        {
            ["Account"] = new JsonObject
            {
                [Key(homeId, environment, utid)] = new JsonObject
                {
                    ["home_account_id"] = homeId,
                    ["environment"] = environment,
                    ["realm"] = utid,
                    ["local_account_id"] = uid,
                    ["username"] = Email,
                    ["authority_type"] = "MSSTS",
                    ["client_info"] = Base64Url($"{{\"uid\":\"{uid}\",\"utid\":\"{utid}\"}}"),
                },
            },
            ["IdToken"] = new JsonObject { [Key(homeId, environment, "idtoken", clientId, utid, "")] = Credential("IdToken", idToken) },
            ["AccessToken"] = new JsonObject { [Key(homeId, environment, "accesstoken", clientId, utid, target)] = accessToken },
            ["RefreshToken"] = new JsonObject { [Key(homeId, environment, "refreshtoken", clientId, "", "")] = refreshToken },
            ["AppMetadata"] = new JsonObject
            {
                [Key("appmetadata", environment, clientId)] = new JsonObject { ["environment"] = environment, ["client_id"] = clientId },
            },
        };
        var cachePath = Path.Combine(settingsPath, "OneDrive");
        Directory.CreateDirectory(cachePath);
        File.WriteAllText(Path.Combine(cachePath, "msal_token_cache"), cache.ToJsonString());
    }

    // MSAL's cache keys are the lower-case parts joined by dashes.
    private static string Key(params string[] parts)
    {
        return string.Join("-", parts).ToLowerInvariant();
    }

    private static string Base64Url(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
}
