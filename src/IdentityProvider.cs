/*
 * Describes one identity provider. Its entity id and the service provider options it was built for
 * are set once by the constructor. Settable properties hold the binding, the sign-on and logout
 * URLs and an unsolicited-response flag, and a signing key collection starts empty.
 */
using System;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Metadata;
using Sustainsys.Saml2.WebSso;

namespace Sustainsys.Saml2;

public class IdentityProvider
{
    public IdentityProvider(EntityId entityId, SPOptions spOptions)
    {
        EntityId = entityId;
        SPOptions = spOptions;
    }

    public EntityId EntityId { get; }

    public SPOptions SPOptions { get; }

    public bool AllowUnsolicitedAuthnResponse { get; set; }

    public Saml2BindingType Binding { get; set; }

    public Uri SingleSignOnServiceUrl { get; set; }

    public Uri SingleLogoutServiceUrl { get; set; }

    /// <summary>
    /// Keys that signatures from this identity provider are checked against.
    /// </summary>
    public SigningKeyCollection SigningKeys { get; } = new SigningKeyCollection();
}
