// Stand-in for the cloud print service: sign-in and sign-out. One process serves every data centre
// of data.json's "dataCenters": a request belongs to the data centre whose host name (with port) it
// was sent to, and "users" says in which data centre each user is known. The data-centre list is
// answered without sign-in. An e-mail sign-in sends a code, which is written to this program's log
// for a person to type; the authorize page signs in the user of the login hint (else
// "signIn.defaultUser") and sends the browser back to the app with a code; the token route trades
// an e-mail code, an authorize code or an identity provider's token (IdentityProviderRoutes) for a
// token. The tokens issued are kept in data.json's "tokens"; every signed-in route (IsSignedIn)
// answers 401 to any other token, to an expired one, and to one where "revoked": true (or the
// revoke route, the sign-out) is set.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

internal static class SignInRoutes
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    private static readonly object Sync = new();

    /// <summary>E-mail sign-ins waiting for their code, by the id the app sends back with it.</summary>
    private static readonly ConcurrentDictionary<string, PendingCode> EmailCodes = new();

    /// <summary>Codes the authorize page handed out, each good for one token.</summary>
    private static readonly ConcurrentDictionary<string, AuthorizeCode> AuthorizeCodes = new();

    private static string DataFile => Path.Join(AppContext.BaseDirectory, "data.json");

    public static void MapSignInRoutes(this WebApplication app)
    {
        var log = app.Logger;

        // The listed data centres, for the app's choice before anyone signs in.
        app.MapGet("/api/regions", () => Results.Json(Load().DataCenters
            .Where(d => d.Listed)
            .Select(d => new { d.Id, d.DisplayName, d.ServerHostname })));

        // An e-mail sign-in: whether this data centre knows the user, and for a user it knows a new
        // code of "signIn.codeLength" digits, logged here.
        app.MapPost("/api/oauth2/email-auth", (HttpRequest request, EmailAuthBody body) =>
        {
            var data = Load();
            var dataCenter = request.Host.Value ?? "";
            var authId = NewSecret(16);
            var user = FindUser(data, body.Email, dataCenter);
            if (user is null)
            {
                log.LogInformation("E-mail sign-in at {DataCenter}: {Email} is not known here", dataCenter, body.Email);
                return Results.Json(new { userExists = false, length = data.SignIn.CodeLength, authId });
            }

            var code = string.Concat(Enumerable.Range(0, data.SignIn.CodeLength).Select(_ => RandomNumberGenerator.GetInt32(10)));
            EmailCodes[authId] = new PendingCode(user.Email, dataCenter, code, DateTimeOffset.UtcNow + CodeLifetime);
            log.LogInformation("E-mail sign-in at {DataCenter}: the code for {Email} is {Code}", dataCenter, user.Email, code);
            return Results.Json(new { userExists = true, length = code.Length, authId });
        });

        // The sign-in page: signs in the user of the login hint, or the default user, and sends the
        // browser back to redirect_uri with a code (or with the error).
        app.MapGet("/oauth2/authorize", (HttpRequest request, string? response_type, string? redirect_uri, string? state, string? login_hint) =>
        {
            if (response_type != "code" || string.IsNullOrEmpty(redirect_uri))
                return Results.BadRequest("response_type=code and redirect_uri are required");

            var data = Load();
            var dataCenter = request.Host.Value ?? "";
            var email = string.IsNullOrEmpty(login_hint) ? data.SignIn.DefaultUser : login_hint;
            if (string.IsNullOrEmpty(email))
                return Redirect(redirect_uri, state, ("error", "login_required"), ("error_description", "No user to sign in"));

            var user = FindUser(data, email, dataCenter);
            if (user is null)
            {
                log.LogInformation("Authorize page at {DataCenter}: {Email} is not known here", dataCenter, email);
                return Redirect(redirect_uri, state, ("error", "user_unknown"), ("error_description", $"{email} is not known at {dataCenter}"));
            }

            var code = NewSecret(24);
            AuthorizeCodes[code] = new AuthorizeCode(user.Email, dataCenter, redirect_uri, DateTimeOffset.UtcNow + CodeLifetime);
            log.LogInformation("Authorize page at {DataCenter}: signed in {Email}", dataCenter, user.Email);
            return Redirect(redirect_uri, state, ("code", code));
        });

        // The token route (form-encoded, as OAuth 2): an e-mail code, an authorize code or a provider's token.
        app.MapPost("/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var dataCenter = request.Host.Value ?? "";
            var data = Load();
            string? email;
            switch (form["grant_type"].ToString())
            {
                case "email_code":
                    if (!EmailCodes.TryGetValue(form["auth_id"].ToString(), out var pending) || pending.ExpiresAt < DateTimeOffset.UtcNow
                        || pending.DataCenter != dataCenter || !string.Equals(pending.Email, form["email"], StringComparison.OrdinalIgnoreCase))
                        return OAuthError("invalid_grant", "The sign-in has expired; start it again");
                    if (pending.Code != form["code"])
                    {
                        log.LogInformation("E-mail sign-in at {DataCenter}: wrong code for {Email}", dataCenter, pending.Email);
                        return OAuthError("invalid_code", "The code is not the one sent");
                    }

                    EmailCodes.TryRemove(form["auth_id"].ToString(), out _);
                    email = pending.Email;
                    break;

                case "authorization_code":
                    if (!AuthorizeCodes.TryRemove(form["code"].ToString(), out var issued) || issued.ExpiresAt < DateTimeOffset.UtcNow
                        || issued.DataCenter != dataCenter || issued.RedirectUri != form["redirect_uri"])
                        return OAuthError("invalid_grant", "The code is not valid");
                    email = issued.Email;
                    break;

                case "external":
                    var provider = form["provider"].ToString();
                    var signedIn = IdentityProviderRoutes.SignedInUser(provider, form["token"].ToString());
                    if (signedIn is null)
                        return OAuthError("invalid_grant", $"The {provider} token is not valid");
                    email = FindUser(data, signedIn, dataCenter)?.Email;
                    if (email is null)
                    {
                        log.LogInformation("Sign-in through {Provider} at {DataCenter}: {Email} is not known here", provider, dataCenter, signedIn);
                        return OAuthError("user_unknown", $"{signedIn} is not known at {dataCenter}");
                    }

                    break;

                default:
                    return OAuthError("unsupported_grant_type", "Unknown grant_type");
            }

            var token = IssueToken(data, email, dataCenter, form["device_id"].ToString());
            log.LogInformation("Signed in {Email} at {DataCenter} (device {DeviceId}): token {Token}", email, dataCenter, form["device_id"].ToString(), token.AccessToken);
            return Results.Json(new { access_token = token.AccessToken, token_type = "Bearer", expires_in = (long)(token.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds });
        });

        // Sign-out (token revocation, RFC 7009): the token of the form, or else the request's own.
        app.MapPost("/oauth2/revoke", async (HttpRequest request) =>
        {
            var token = request.HasFormContentType ? (await request.ReadFormAsync())["token"].ToString() : "";
            if (string.IsNullOrEmpty(token))
                token = BearerToken(request) ?? "";
            if (Revoke(token) is { } revoked)
                log.LogInformation("Signed out {Email}: token {Token} revoked", revoked.Email, token);
            return Results.Ok();
        });

        // The signed-in user.
        app.MapGet("/api/user-info", (HttpRequest request) =>
        {
            var data = Load();
            if (SignedInToken(request, data) is not { } token)
                return Results.Unauthorized();
            var user = data.Users.FirstOrDefault(u => string.Equals(u.Email, token.Email, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new { email = token.Email, ssoUsername = user?.SsoUsername });
        });

        app.MapIdentityProviderRoutes();
    }

    /// <summary>Whether the request carries a token that sign-in issued, not revoked and not expired: the check of every signed-in route.</summary>
    internal static bool IsSignedIn(HttpRequest request) => SignedInToken(request, Load()) is not null;

    /// <summary>The issued token, not revoked and not expired, that the request carries; else null.</summary>
    private static IssuedToken? SignedInToken(HttpRequest request, SignInData data)
    {
        var bearer = BearerToken(request);
        return data.Tokens.FirstOrDefault(t => t.AccessToken == bearer) is { Revoked: false } token && token.ExpiresAt > DateTimeOffset.UtcNow
            ? token
            : null;
    }

    private static string? BearerToken(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ", StringComparison.Ordinal) && authorization.Length > 7 ? authorization[7..] : null;
    }

    private static SignInUser? FindUser(SignInData data, string? email, string dataCenter)
        => data.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)
                                          && string.Equals(u.DataCenter, dataCenter, StringComparison.OrdinalIgnoreCase));

    private static IssuedToken IssueToken(SignInData data, string email, string dataCenter, string deviceId)
    {
        var token = new IssuedToken(NewSecret(32), false, email, dataCenter, deviceId,
            DateTimeOffset.UtcNow.AddDays(data.SignIn.TokenLifetimeDays));
        UpdateTokens(tokens => tokens.Add(JsonSerializer.SerializeToNode(token, Json)));
        return token;
    }

    private static IssuedToken? Revoke(string accessToken)
    {
        IssuedToken? revoked = null;
        UpdateTokens(tokens =>
        {
            foreach (var node in tokens)
            {
                if (node?["accessToken"]?.GetValue<string>() == accessToken)
                {
                    node["revoked"] = true;
                    revoked = node.Deserialize<IssuedToken>(Json);
                }
            }
        });
        return revoked;
    }

    /// <summary>
    /// Changes data.json's "tokens" and leaves the rest of the file as it is; the file is replaced
    /// whole, so the routes reading it never see half of it.
    /// </summary>
    private static void UpdateTokens(Action<JsonArray> change)
    {
        lock (Sync)
        {
            var root = JsonNode.Parse(File.ReadAllText(DataFile))!.AsObject();
            if (root["tokens"] is not JsonArray tokens)
                root["tokens"] = tokens = [];
            change(tokens);
            var temp = DataFile + ".tmp";
            File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, DataFile, overwrite: true);
        }
    }

    private static SignInData Load()
    {
        lock (Sync)
            return JsonSerializer.Deserialize<SignInData>(File.ReadAllText(DataFile), Json)!;
    }

    private static IResult OAuthError(string error, string description)
        => Results.Json(new { error, error_description = description }, statusCode: StatusCodes.Status400BadRequest);

    internal static IResult Redirect(string redirectUri, string? state, params (string Name, string Value)[] parameters)
    {
        var query = parameters.Append(("state", state ?? "")).Where(p => p.Item2.Length > 0)
            .Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2)}");
        return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + string.Join('&', query));
    }

    internal static string NewSecret(int bytes)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed record PendingCode(string Email, string DataCenter, string Code, DateTimeOffset ExpiresAt);

    private sealed record AuthorizeCode(string Email, string DataCenter, string RedirectUri, DateTimeOffset ExpiresAt);
}

internal sealed record EmailAuthBody(string? Email, string? AppVersion, string? DeviceIdentifier, string? DeviceName, string? OperatingSystem);

/// <summary>A data centre: its host name (with port) is the address the app signs in at.</summary>
internal sealed record DataCenterData(string Id, string DisplayName, string ServerHostname, bool Listed = true);

internal sealed record SignInUser(string Email, string DataCenter, string? SsoUsername);

internal sealed record SignInSettings(int CodeLength = 6, int TokenLifetimeDays = 30, string? DefaultUser = null);

internal sealed record IssuedToken(string AccessToken, bool Revoked, string Email, string DataCenter, string? DeviceId, DateTimeOffset ExpiresAt);

/// <summary>The sign-in's part of data.json.</summary>
internal sealed class SignInData
{
    public List<DataCenterData> DataCenters { get; init; } = [];
    public List<SignInUser> Users { get; init; } = [];
    public SignInSettings SignIn { get; init; } = new();
    public List<IssuedToken> Tokens { get; init; } = [];
}
