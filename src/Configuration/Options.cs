/*
 * Pairs the service provider options passed to the constructor with an identity provider list that
 * starts empty.
 */
using System.Collections.Generic;

namespace Sustainsys.Saml2.Configuration;

public class Options : IOptions
{
    public Options(SPOptions spOptions)
    {
        SPOptions = spOptions;
    }

    public SPOptions SPOptions { get; }

    public ICollection<IdentityProvider> IdentityProviders { get; } = new List<IdentityProvider>();
}
