/*
 * Exposes the service provider's options together with the identity providers registered for it.
 */
using System.Collections.Generic;

namespace Sustainsys.Saml2.Configuration;

public interface IOptions
{
    SPOptions SPOptions { get; }

    ICollection<IdentityProvider> IdentityProviders { get; }
}
