using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Sustainsys.Saml2.Metadata;
using Sustainsys.Saml2.Saml2P;

namespace Sustainsys.Saml2.Configuration;

/// <summary>
/// Options of the service provider, shared by every identity provider built for it.
/// </summary>
public class SPOptions
{
    public EntityId EntityId { get; set; }

    public Uri ReturnUrl { get; set; }

    public Uri DiscoveryServiceUrl { get; set; }

    public SigningBehavior AuthenticateRequestSigningBehavior { get; set; }

    public Saml2NameIdPolicy NameIdPolicy { get; set; }

    public ICollection<X509Certificate2> ServiceCertificates { get; } = new List<X509Certificate2>();
}
