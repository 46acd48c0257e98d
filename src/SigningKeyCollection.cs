/*
 * A certificate collection whose AddConfiguredKey appends the given certificate at the end.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

namespace Sustainsys.Saml2;

public class SigningKeyCollection : Collection<X509Certificate2>
{
    public void AddConfiguredKey(X509Certificate2 certificate)
    {
        Add(certificate);
    }
}
