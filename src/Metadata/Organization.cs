namespace Sustainsys.Saml2.Metadata;

public class Organization
{
}
