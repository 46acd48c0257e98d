/*
 * Lists the name identifier formats a name id policy can request.
 */
namespace Sustainsys.Saml2.Saml2P;

public enum NameIdFormat
{
    Unspecified,
    EmailAddress,
    X509SubjectName,
    WindowsDomainQualifiedName,
    KerberosPrincipalName,
    EntityIdentifier,
    Persistent,
    Transient
}
