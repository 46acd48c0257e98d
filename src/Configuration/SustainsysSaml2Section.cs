namespace Sustainsys.Saml2.Configuration;

/// <summary>
/// The configured identity providers; a new section holds none.
/// </summary>
public class SustainsysSaml2Section
{
    public IdentityProviderCollection IdentityProviders { get; } = new IdentityProviderCollection();
}
