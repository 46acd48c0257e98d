/*
 * Holds a fixed name id format and an allow-create flag that may be null.
 */
namespace Sustainsys.Saml2.Saml2P;

public class Saml2NameIdPolicy
{
    public Saml2NameIdPolicy(bool? allowCreate, NameIdFormat format)
    {
        AllowCreate = allowCreate;
        Format = format;
    }

    public bool? AllowCreate { get; }

    public NameIdFormat Format { get; }
}
