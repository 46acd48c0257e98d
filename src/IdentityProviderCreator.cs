/*
 * Builds a Sustainsys SAML2 identity provider from authentication parameters recovered from a
 * state string. Create passes the state to getauthenticationparmsfromstate, splits its output into
 * CRLF-separated key=value lines and reads values by key. Those values set the service provider's
 * entity id, return URL and certificates, plus the provider's binding and endpoints. Create also
 * replaces the static Saml2Controller options. When an IOptions is passed, Create copies the
 * entity id, certificate, return URL and name-id policy into it.
 */
using GeneXus.Security.API;
using Sustainsys.Saml2.Metadata;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Text.RegularExpressions;
using Sustainsys.Saml2.Mvc;
using Sustainsys.Saml2.WebSso;
using GeneXus.Encryption;
using Sustainsys.Saml2.Saml2P;
using Sustainsys.Saml2.Configuration;

namespace Sustainsys.Saml2
{
    public class IdentityProviderCreator
    {
        /// <summary>
        /// With no IOptions, only the static controller options and the returned provider receive
        /// the settings.
        /// </summary>
        public IdentityProvider Create(string state)
        {
            return Create(state, null);
        }
        public IdentityProvider Create(string state, IOptions pOptions)
        {
            getauthenticationparmsfromstate authData = new getauthenticationparmsfromstate();
            String authParms;

            authData.execute(state, out authParms);
            // Each line splits at its first '=' only, so "a=b=c" gives key "a" and value "b=c". A
            // line with no '=' has no element [1] and throws. Duplicate keys are kept, and
            // FirstOrDefault below takes the first. A missing key yields an empty sequence, so
            // FirstOrDefault returns null.
            var authParmsLookup = Regex.Split(authParms, "\r\n").ToLookup(m => m.Split(new char[] { '=' }, 2)[0],
                                                                        m => m.Split(new char[] { '=' }, 2)[1]);
            
            string localSiteUrl = authParmsLookup["LocalSiteURL"].FirstOrDefault();

            // The entity id comes from ServiceProviderEntityId, and LocalSiteURL is the return URL.
            SPOptions spOptions = CreateSPOptions(authParmsLookup["ServiceProviderEntityId"].FirstOrDefault(), localSiteUrl);

            // Only the entity id is copied into pOptions here; the certificate, return URL and
            // name-id policy follow once they are built.
            if (pOptions != null)
            {
                pOptions.SPOptions.EntityId = spOptions.EntityId;
            }
            // This sets static options shared by every Saml2Controller, so the latest call
            // replaces them for all requests in the process. The rest of this call changes its own
            // spOptions, not the static ones, which another call may have replaced meanwhile.
            Saml2Controller.Options = CreateOptions(spOptions);
            spOptions.DiscoveryServiceUrl = null;

            Saml2BindingType samlBinding;


            // Any value other than exactly "true", including "True" or a missing key, selects
            // POST.
            if (authParmsLookup["isRedirectBinding"].FirstOrDefault() == "true")
            {
                samlBinding = Saml2BindingType.HttpRedirect;
            }
            else
            {
                samlBinding = Saml2BindingType.HttpPost;
            }

            // The key is looked up exactly as written, trailing space included. The decrypted
            // password then opens the certificate file named by KeyStPathCredential. A missing key
            // gives null, and Trim then throws.
            string Password = Crypto.Decrypt64(authParmsLookup["KeyStPwdCredential"].FirstOrDefault().Trim(),
                                         authParmsLookup["KeyCrypt "].FirstOrDefault().Trim());
            X509Certificate2 serviceCertificate = new X509Certificate2(
                authParmsLookup["KeyStPathCredential"].FirstOrDefault(), Password);
            // The same certificate instance goes to both the local spOptions and, when given,
            // pOptions.
            spOptions.ServiceCertificates.Add(serviceCertificate);
            if (pOptions != null)
            {
                pOptions.SPOptions.ServiceCertificates.Add(serviceCertificate);
                pOptions.SPOptions.ReturnUrl = new Uri(authParmsLookup["LocalSiteURL"].FirstOrDefault());
                pOptions.SPOptions.NameIdPolicy = new Saml2NameIdPolicy(true, LoadNameIDFormat(authParmsLookup));
            }
            Uri singleLogoutServiceURL = null;
            // Only an empty string means no logout endpoint. A missing key gives null, which is
            // not "", so new Uri(null) throws.
            if (authParmsLookup["SingleLogoutEndpoint"].FirstOrDefault() != "")
            {
                singleLogoutServiceURL = new Uri(authParmsLookup["SingleLogoutEndpoint"].FirstOrDefault());
            }

            IdentityProvider identity = new IdentityProvider(new EntityId(authParmsLookup["IdentityProviderEntityId"].FirstOrDefault()), spOptions)
            {
                // Lets the provider accept responses that were not answers to a request from this
                // service provider.
                AllowUnsolicitedAuthnResponse = true,
                Binding = samlBinding,
                SingleLogoutServiceUrl = singleLogoutServiceURL,
                SingleSignOnServiceUrl = new Uri(authParmsLookup["SamlEndpointLocation"].FirstOrDefault())
            };

            string verifySignature = authParmsLookup["KeyStoreTrustCred"].FirstOrDefault().ToLower().Trim();

            // Loaded from a file path without a password. The provider's signatures are checked
            // against this key.
            X509Certificate2 signingCertificate = new X509Certificate2(authParmsLookup["KeyStoreFilePathTrustCred"].FirstOrDefault());
            identity.SigningKeys.AddConfiguredKey(signingCertificate);

            return identity;
        }
        public static Options CreateOptions(SPOptions spOptions)
        {
            // The general overload returns IOptions; the factory builds an Options, so the cast
            // succeeds.
            return (Options)CreateOptions(spOptions, (sp) => new Options(sp));
        }
        private NameIdFormat LoadNameIDFormat(ILookup<string, string> authParmsLookup)
        {
            string Format = authParmsLookup["NameIDPolicyFormat"].FirstOrDefault();
            NameIdFormat nameIdFormat = NameIdFormat.Unspecified;
            // Format comes from NameIDPolicyFormat, and a missing key makes Trim throw.
            // Surrounding spaces are ignored, so " ...:emailAddress " maps to EmailAddress. The
            // encrypted format and any unknown value both leave Unspecified.
            switch (Format.Trim())
            {
                case "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified":
                    nameIdFormat = NameIdFormat.Unspecified;
                    break;
                case "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress":
                    nameIdFormat = NameIdFormat.EmailAddress;
                    break;
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:transient":
                    nameIdFormat = NameIdFormat.Transient;
                    break;
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent":
                    nameIdFormat = NameIdFormat.Persistent;
                    break;
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:entity":
                    nameIdFormat = NameIdFormat.EntityIdentifier;
                    break;
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:kerberos":
                    nameIdFormat = NameIdFormat.KerberosPrincipalName;
                    break;
                case "urn:oasis:names:tc:SAML:1.1:nameid-format:WindowsDomainQualifiedName":
                    nameIdFormat = NameIdFormat.WindowsDomainQualifiedName;
                    break;
                case "urn:oasis:names:tc:SAML:1.1:nameid-format:X509SubjectName":
                    nameIdFormat = NameIdFormat.X509SubjectName;
                    break;
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:encrypted":
                    break;
                default:
                    nameIdFormat = NameIdFormat.Unspecified;
                    break;
            }
            return nameIdFormat;
        }
        public static IOptions CreateOptions(SPOptions sp, Func<SPOptions, IOptions> factory)
        {

            // The factory builds the options first, then a newly created section's identity
            // providers are registered into them.
            IOptions result = factory(sp);

            SustainsysSaml2Section spConfig = new SustainsysSaml2Section();
            spConfig.IdentityProviders.RegisterIdentityProviders(result);

            return result;
        }
        public static SPOptions CreateSPOptions(string entityId, string returnURL)
        {

            // Requests are always signed, which needs a service certificate; Create adds one after
            // this returns. A null returnURL makes new Uri throw.
            return new SPOptions
            {
                EntityId = new EntityId(entityId),
                ReturnUrl = new Uri(returnURL),
                AuthenticateRequestSigningBehavior = SigningBehavior.Always
            };

        }
    }
}
