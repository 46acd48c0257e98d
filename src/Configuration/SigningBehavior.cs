/*
 * Lists how authentication requests get signed; its single value is Always.
 */
namespace Sustainsys.Saml2.Configuration;

public enum SigningBehavior
{
    Always
}
