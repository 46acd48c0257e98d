/*
 * Holds configured identity providers and adds each, in order, to the identity provider list of
 * given options.
 */
using System.Collections.ObjectModel;

namespace Sustainsys.Saml2.Configuration;

public class IdentityProviderCollection : Collection<IdentityProvider>
{
    public void RegisterIdentityProviders(IOptions options)
    {
        foreach (var identityProvider in this)
        {
            options.IdentityProviders.Add(identityProvider);
        }
    }
}
