/*
 * ExecuteAuthAsync drives one sign-in end to end: it makes a fresh request ID and RelayState,
 * builds the request with CreateAuthnRequest and packs it into the browser URL with
 * EncodeRedirectBinding. When the browser returns, the RelayState is checked and the artifact
 * taken. ResolveArtifactAsync trades that artifact for the Response element, and
 * HandleResponseAsync checks its status, its InResponseTo against the request ID and its NameID
 * before the assertion goes to the discovery client. Nothing is kept between sign-ins; the
 * settings are read again on each one.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Authentication;
using ZenmeBex.ConfigSections;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// Signs in through a SAML 2.0 identity provider: the authentication request goes to its single
/// sign-on service in the browser (HTTP-Redirect binding), the browser comes back to the app with an
/// artifact (HTTP-Artifact binding), and the artifact resolution service trades it for the
/// assertion, whose subject and text go to the service.
/// </summary>
internal sealed class SamlAuthProvider : IExternalAuthProvider
{
    /// <summary>
    /// The assertion consumer service the identity provider sends the browser back to.
    /// </summary>
    private const string RedirectUriString = "com.zenmebex.zalnobex://SamlAuth";

    /// <summary>
    /// The only status accepted; any other code, or a missing Status element, is a refusal.
    /// </summary>
    private const string SuccessStatus = "urn:oasis:names:tc:SAML:2.0:status:Success";

    /// <summary>
    /// Protocol holds the samlp messages, Assertion the saml elements inside them, and Soap the
    /// envelope of the artifact resolution call.
    /// </summary>
    private static readonly XNamespace Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
    private static readonly XNamespace Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    private readonly ILogger<SamlAuthProvider> _logger;
    private readonly ICustomWebAuthenticator _authenticator;
    private readonly IExternalAuthDiscoveryClient _discoveryClient;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<AuthenticationConfigSection> _options;

    public SamlAuthProvider(ILogger<SamlAuthProvider> logger, ICustomWebAuthenticator authenticator, IExternalAuthDiscoveryClient discoveryClient, IHttpClientFactory httpClientFactory, IOptionsMonitor<AuthenticationConfigSection> options)
    {
        _logger = logger;
        _authenticator = authenticator;
        _discoveryClient = discoveryClient;
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public bool BlocksUI => false;

    public bool ForceServerSelection => false;

    public string IconPath => "saml.png";

    public string LabelText => "Single sign-on (SAML)";

    public async Task<ExternalAuthResult> ExecuteAuthAsync(List<ServerLocation> targetServerLocations,
        string? loginHint, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Login started.");

        // Read on every sign-in, so a changed setting applies without a restart.
        var settings = _options.CurrentValue.Saml;
        // Fails before the browser opens, so an unconfigured provider never shows a page.
        if (!settings.IsConfigured)
        {
            _logger.LogError("SAML sign-in is not configured (Authentication:Saml)");
            return ExternalAuthResult.Failure("SAML sign-in is not configured");
        }

        // Only a cancellation becomes a Canceled result; other exceptions, such as a failed POST
        // or an unparsable SOAP reply, reach the caller.
        try
        {
            // RelayState comes back unchanged and ties the answer to this request.
            var relayState = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // A SAML ID must be an XML NCName, which can't begin with a digit, and an "N" GUID is
            // 32 hex digits that may; the underscore keeps it valid. The ID is checked again
            // against InResponseTo.
            var requestId = "_" + Guid.NewGuid().ToString("N");
            // The base64 request holds '+', '/' and '=', so it is escaped; the hex RelayState
            // needs no escaping.
            var query = "SAMLRequest=" + Uri.EscapeDataString(EncodeRedirectBinding(CreateAuthnRequest(requestId, settings.EntityId!, loginHint)))
                        + "&RelayState=" + relayState;

            var result = await _authenticator.AuthenticateAsync(new WebAuthenticatorOptions
            {
                Url = new UriBuilder(settings.SingleSignOnUri!) { Query = query }.Uri,
                CallbackUrl = new Uri(RedirectUriString)
            }, cancellationToken).ConfigureAwait(false);

            var properties = result.Properties;
            // An answer meant for another sign-in carries a different RelayState, and a provider
            // error comes back without SAMLart; both end in the same failure.
            if (properties.GetValueOrDefault("RelayState") != relayState || properties.GetValueOrDefault("SAMLart") is not { } artifact)
            {
                // The returned properties go only to the debug log; the error line holds no
                // details of the answer.
                _logger.LogDebug("Response properties: {@Properties}", properties);
                _logger.LogError("An unexpected error occurred during SAML authorization - no artifact for this request");
                return ExternalAuthResult.Failure("An unexpected error occurred - invalid response");
            }

            // A null from the resolution step, on an HTTP error or a reply without a Response,
            // becomes a failure in HandleResponseAsync.
            var response = await ResolveArtifactAsync(settings, artifact, cancellationToken).ConfigureAwait(false);
            return await HandleResponseAsync(response, requestId, targetServerLocations, progress).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return ExternalAuthResult.Canceled();
        }
    }

    /// <summary>
    /// AssertionConsumerServiceURL and ProtocolBinding ask the identity provider to send the
    /// browser back to the app's address with an artifact rather than the assertion itself.
    /// </summary>
    private static XElement CreateAuthnRequest(string requestId, string entityId, string? loginHint)
    {
        var request = new XElement(Protocol + "AuthnRequest",
            new XAttribute(XNamespace.Xmlns + "samlp", Protocol),
            new XAttribute(XNamespace.Xmlns + "saml", Assertion),
            new XAttribute("ID", requestId),
            new XAttribute("Version", "2.0"),
            new XAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            new XAttribute("AssertionConsumerServiceURL", RedirectUriString),
            new XAttribute("ProtocolBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact"),
            new XElement(Assertion + "Issuer", entityId));
        // With no hint, the request names no Subject and the identity provider picks the user.
        if (!string.IsNullOrEmpty(loginHint))
        {
            // The user the identity provider is asked to sign in.
            request.Add(new XElement(Assertion + "Subject", new XElement(Assertion + "NameID", loginHint)));
        }

        return request;
    }

    /// <summary>
    /// The HTTP-Redirect binding: the message deflated, then base64.
    /// </summary>
    private static string EncodeRedirectBinding(XElement message)
    {
        // leaveOpen keeps the buffer usable after the deflate stream closes; closing it writes the
        // final block, so the buffer is read only after the inner using ends.
        using var buffer = new MemoryStream();
        using (var deflate = new DeflateStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Unformatted XML keeps the message short; DeflateStream writes raw deflate with no
            // zlib header, which the redirect binding expects.
            var bytes = Encoding.UTF8.GetBytes(message.ToString(SaveOptions.DisableFormatting));
            deflate.Write(bytes, 0, bytes.Length);
        }

        return Convert.ToBase64String(buffer.ToArray());
    }

    /// <summary>
    /// Trades the artifact for the identity provider's response (SOAP ArtifactResolve).
    /// </summary>
    private async Task<XElement?> ResolveArtifactAsync(SamlProviderConfigSection settings, string artifact, CancellationToken cancellationToken)
    {
        // The resolve message gets its own fresh ID, which the reply is not checked against.
        var resolve = new XElement(Soap + "Envelope",
            new XElement(Soap + "Body",
                new XElement(Protocol + "ArtifactResolve",
                    new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")),
                    new XAttribute("Version", "2.0"),
                    new XAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(Assertion + "Issuer", settings.EntityId),
                    new XElement(Protocol + "Artifact", artifact))));

        using var client = _httpClientFactory.CreateClient();
        using var content = new StringContent(resolve.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        using var httpResponse = await client.PostAsync(settings.ArtifactResolutionUri, content, cancellationToken).ConfigureAwait(false);
        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogError("The artifact resolution service answered {StatusInt} ({StatusStr})", (int)httpResponse.StatusCode, httpResponse.ReasonPhrase);
            return null;
        }

        // A body that is not XML throws here and is not caught in this class; Descendants finds
        // the ArtifactResponse at any depth, and only its first direct Response child is taken.
        var envelope = XElement.Parse(await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        return envelope.Descendants(Protocol + "ArtifactResponse").Elements(Protocol + "Response").FirstOrDefault();
    }

    private async Task<ExternalAuthResult> HandleResponseAsync(XElement? response, string requestId, List<ServerLocation> targetServerLocations, IProgress<ExternalAuthPhase> progress)
    {
        if (response is null)
        {
            return ExternalAuthResult.Failure("An unexpected error occurred - invalid response");
        }

        // Any missing element in the chain leaves the status null, which counts as a refusal.
        var status = response.Element(Protocol + "Status")?.Element(Protocol + "StatusCode")?.Attribute("Value")?.Value;
        if (status != SuccessStatus)
        {
            var message = response.Element(Protocol + "Status")?.Element(Protocol + "StatusMessage")?.Value;
            _logger.LogError("The SAML identity provider refused the sign-in - {Status} - {StatusMessage}", status, message);
            // Only the last part of the code is shown, e.g.
            // "urn:oasis:names:tc:SAML:2.0:status:Requester" gives "Requester"; a missing code
            // gives "null".
            return ExternalAuthResult.Failure("An unexpected error occurred - " + (status?.Split(':').Last() ?? "null"));
        }

        var assertion = response.Element(Assertion + "Assertion");
        var username = assertion?.Element(Assertion + "Subject")?.Element(Assertion + "NameID")?.Value;
        // A response without InResponseTo, or one answering another request, fails; a missing
        // assertion leaves the user name null and fails as well.
        if (response.Attribute("InResponseTo")?.Value != requestId || string.IsNullOrEmpty(username))
        {
            _logger.LogError("The SAML response does not answer this request or names no user");
            return ExternalAuthResult.Failure("Failed to fetch user info");
        }

        _logger.LogDebug("Detected signed-in user {UserName}", username);

        // signal that we are authenticated with the external provider
        progress.Report(ExternalAuthPhase.ServerSignIn);

        // The assertion can't be null here, since a non-empty user name was read from it; it is
        // sent unformatted, as UTF-8 in base64.
        var assertionText = Convert.ToBase64String(Encoding.UTF8.GetBytes(assertion!.ToString(SaveOptions.DisableFormatting)));
        return await _discoveryClient.SignInExternalAsync(targetServerLocations, username, "saml", assertionText).ConfigureAwait(false);
    }
}
