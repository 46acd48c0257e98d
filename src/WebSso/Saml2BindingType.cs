/*
 * Lists the two HTTP bindings, redirect and post, an identity provider can use.
 */
namespace Sustainsys.Saml2.WebSso;

public enum Saml2BindingType
{
    HttpRedirect,
    HttpPost
}
