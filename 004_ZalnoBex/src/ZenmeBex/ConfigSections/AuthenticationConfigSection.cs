namespace ZenmeBex.ConfigSections;

/// <summary>How the user signs in ("Authentication" in the app's settings).</summary>
public sealed class AuthenticationConfigSection
{
    /// <summary>Sign-in with e-mail and code (or a provider), or with the Windows account.</summary>
    public AuthenticationTypeSetting AuthenticationType { get; set; } = AuthenticationTypeSetting.Token;

    /// <summary>The data centre the sign-in pages start with; empty tries every data centre.</summary>
    public string? DefaultDataCenterHostname { get; set; }

    /// <summary>Keeps the user from choosing or typing another data centre.</summary>
    public bool DisableDataCenterSelection { get; set; }

    /// <summary>The Microsoft identity platform, for the Microsoft sign-in and the Windows account.</summary>
    public OAuthProviderConfigSection Microsoft { get; set; } = new();

    public OAuthProviderConfigSection Google { get; set; } = new();

    public SamlProviderConfigSection Saml { get; set; } = new();
}

/// <summary>The kinds of sign-in that <see cref="AuthenticationConfigSection.AuthenticationType"/> names.</summary>
public enum AuthenticationTypeSetting
{
    Token,
    SystemAccount
}

/// <summary>An OpenID Connect provider's endpoints and the app's client id there.</summary>
public sealed class OAuthProviderConfigSection
{
    public string? AuthorizeUri { get; set; }

    public string? TokenUri { get; set; }

    public string? ClientId { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(AuthorizeUri) && !string.IsNullOrEmpty(TokenUri) && !string.IsNullOrEmpty(ClientId);
}

/// <summary>A SAML identity provider's endpoints and the app's entity id there.</summary>
public sealed class SamlProviderConfigSection
{
    /// <summary>The single sign-on service (HTTP-Redirect binding).</summary>
    public string? SingleSignOnUri { get; set; }

    /// <summary>The artifact resolution service, which trades the artifact for the assertion.</summary>
    public string? ArtifactResolutionUri { get; set; }

    public string? EntityId { get; set; }

    public bool IsConfigured => !string.IsNullOrEmpty(SingleSignOnUri) && !string.IsNullOrEmpty(ArtifactResolutionUri) && !string.IsNullOrEmpty(EntityId);
}
