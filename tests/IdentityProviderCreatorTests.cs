/*
 * Checks that the identity provider creator reads a name=value state file and builds an identity
 * provider. The creator fills the process-wide controller options and, when given, the caller's
 * options too. The tests cover the binding choice, an empty logout endpoint, the name id format
 * mapping and concurrent creation. Certificate files are read from a data folder under the test's
 * base directory.
 */
using System;
using System.IO;
using System.Linq;
using Sustainsys.Saml2;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Mvc;
using Sustainsys.Saml2.Saml2P;
using Sustainsys.Saml2.WebSso;
using Xunit;

public class IdentityProviderCreatorTests
{
    /// <summary>
    /// Writes a temporary state file with one name=value line per setting. The three parameters let
    /// a test vary the binding flag, the logout endpoint and the name id format while the rest
    /// stays fixed.
    /// </summary>
    private static string WriteState(
        string isRedirectBinding = "true",
        string singleLogoutEndpoint = "https://idp.test/logout",
        string nameIdPolicyFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress")
    {
        // The sp.pfx and idp.cer files are looked up under data in the application base directory.
        var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[]
        {
            "LocalSiteURL=https://sp.test/app/",
            "ServiceProviderEntityId=https://sp.test/saml",
            "isRedirectBinding=" + isRedirectBinding,
            // "secret" encrypted with the key below.
            "KeiZbEzvAweascxmjb=bYVNnv9vyLcRhf6RRdICZQ==",
            "KeyCrypt =00112233445566778899aabbccddeeff",
            "KeyStPathCredential=" + Path.Combine(data, "sp.pfx"),
            "SingleLogoutEndpoint=" + singleLogoutEndpoint,
            "IdentityProviderEntityId=https://idp.test/",
            "SamlEndpointLocation=https://idp.test/sso",
            "KeyStoreTrustCred=true",
            "KeyStoreFilePathTrustCred=" + Path.Combine(data, "idp.cer"),
            "NameIDPolicyFormat=" + nameIdPolicyFormat
        });
        return path;
    }

    [Fact]
    public void Create_BuildsIdentityProviderAndSharedOptionsFromState()
    {
        var options = new Options(new SPOptions());

        var idp = new IdentityProviderCreator().Create(WriteState(), options);

        Assert.Equal("https://idp.test/", idp.EntityId.Id);
        // The state has no line for this flag, yet the created provider has it turned on.
        Assert.True(idp.AllowUnsolicitedAuthnResponse);
        Assert.Equal(Saml2BindingType.HttpRedirect, idp.Binding);
        Assert.Equal(new Uri("https://idp.test/sso"), idp.SingleSignOnServiceUrl);
        Assert.Equal(new Uri("https://idp.test/logout"), idp.SingleLogoutServiceUrl);
        // The one trusted certificate, from idp.cer, becomes the provider's only signing key.
        Assert.Equal("CN=idp.test", Assert.Single(idp.SigningKeys).Subject);

        // Create also writes the static Saml2Controller.Options, which is read here right after
        // the call.
        var shared = Saml2Controller.Options.SPOptions;
        Assert.Equal("https://sp.test/saml", shared.EntityId.Id);
        Assert.Equal(new Uri("https://sp.test/app/"), shared.ReturnUrl);
        Assert.Equal(SigningBehavior.Always, shared.AuthenticateRequestSigningBehavior);
        // The service certificate comes from sp.pfx with its private key loaded.
        Assert.True(Assert.Single(shared.ServiceCertificates).HasPrivateKey);
        // The built provider is not added to the shared options' identity provider list.
        Assert.Empty(Saml2Controller.Options.IdentityProviders);

        // The same service provider values also land in the caller's options.
        Assert.Equal("https://sp.test/saml", options.SPOptions.EntityId.Id);
        Assert.Equal(new Uri("https://sp.test/app/"), options.SPOptions.ReturnUrl);
        Assert.Equal("CN=sp.test", Assert.Single(options.SPOptions.ServiceCertificates).Subject);
        // AllowCreate comes out true even though the state has no line for it.
        Assert.True(options.SPOptions.NameIdPolicy.AllowCreate);
        Assert.Equal(NameIdFormat.EmailAddress, options.SPOptions.NameIdPolicy.Format);
    }

    [Fact]
    public void Create_WithoutOptions_SetsSharedOptionsOnly()
    {
        var idp = new IdentityProviderCreator().Create(WriteState(singleLogoutEndpoint: ""));

        // An empty endpoint value yields no logout URL rather than an error.
        Assert.Null(idp.SingleLogoutServiceUrl);
        Assert.Equal("https://sp.test/saml", Saml2Controller.Options.SPOptions.EntityId.Id);
        Assert.Single(Saml2Controller.Options.SPOptions.ServiceCertificates);
        // Without caller options, no name id policy is set on the shared options.
        Assert.Null(Saml2Controller.Options.SPOptions.NameIdPolicy);
    }

    [Fact]
    public void Create_OnSeveralThreadsAtOnce_GivesEachIdentityProviderItsOwnCertificate()
    {
        // Eight separate state files, built concurrently on eight threads, check that service
        // certificates do not pile up across calls: each result ends with exactly one.
        var states = Enumerable.Range(0, 8).Select(_ => WriteState()).ToArray();

        var idps = states.AsParallel().WithDegreeOfParallelism(8)
            .Select(state => new IdentityProviderCreator().Create(state)).ToArray();

        Assert.All(idps, idp => Assert.Single(idp.SPOptions.ServiceCertificates));
    }

    [Theory]
    [InlineData("true", Saml2BindingType.HttpRedirect)]
    [InlineData("false", Saml2BindingType.HttpPost)]
    public void Create_TakesBindingFromIsRedirectBinding(string isRedirectBinding, Saml2BindingType expected)
    {
        // A true flag selects the redirect binding and false selects post.
        Assert.Equal(expected, new IdentityProviderCreator().Create(WriteState(isRedirectBinding)).Binding);
    }

    /// <summary>
    /// Known formats map to their enum value after surrounding spaces are trimmed. The encrypted
    /// format and any unknown text fall back to Unspecified.
    /// </summary>
    [Theory]
    [InlineData("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified", NameIdFormat.Unspecified)]
    [InlineData(" urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress ", NameIdFormat.EmailAddress)]
    [InlineData("urn:oasis:names:tc:SAML:2.0:nameid-format:transient", NameIdFormat.Transient)]
    [InlineData("urn:oasis:names:tc:SAML:2.0:nameid-format:persistent", NameIdFormat.Persistent)]
    [InlineData("urn:oasis:names:tc:SAML:2.0:nameid-format:entity", NameIdFormat.EntityIdentifier)]
    [InlineData("urn:oasis:names:tc:SAML:2.0:nameid-format:kerberos", NameIdFormat.KerberosPrincipalName)]
    [InlineData("urn:oasis:names:tc:SAML:1.1:nameid-format:WindowsDomainQualifiedName", NameIdFormat.WindowsDomainQualifiedName)]
    [InlineData("urn:oasis:names:tc:SAML:1.1:nameid-format:X509SubjectName", NameIdFormat.X509SubjectName)]
    [InlineData("urn:oasis:names:tc:SAML:2.0:nameid-format:encrypted", NameIdFormat.Unspecified)]
    [InlineData("unknown", NameIdFormat.Unspecified)]
    public void Create_MapsNameIdPolicyFormat(string format, NameIdFormat expected)
    {
        var options = new Options(new SPOptions());

        new IdentityProviderCreator().Create(WriteState(nameIdPolicyFormat: format), options);

        Assert.Equal(expected, options.SPOptions.NameIdPolicy.Format);
    }
}
