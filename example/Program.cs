// The host's part: builds the identity provider for a state and prints what was built; given a URL
// and a message file as well, posts the message with the service provider's certificates.
using System;
using System.IO;
using Sustainsys.Saml2;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Internal;
using Sustainsys.Saml2.Mvc;

if (args.Length != 1 && args.Length != 3)
{
    Console.Error.WriteLine("usage: Example <state file> [<url> <message file>]");
    return 1;
}

var options = new Options(new SPOptions());
var idp = new IdentityProviderCreator().Create(args[0], options);
Console.WriteLine($"IdP entity id: {idp.EntityId.Id}");
Console.WriteLine($"IdP binding: {idp.Binding}");
Console.WriteLine($"IdP sign-on URL: {idp.SingleSignOnServiceUrl}");
Console.WriteLine($"IdP logout URL: {idp.SingleLogoutServiceUrl?.ToString() ?? "(none)"}");
foreach (var key in idp.SigningKeys)
    Console.WriteLine($"IdP signing key: {key.Subject}");

var sp = Saml2Controller.Options.SPOptions;
Console.WriteLine($"SP entity id: {sp.EntityId.Id}");
Console.WriteLine($"SP return URL: {sp.ReturnUrl}");
Console.WriteLine($"SP request signing: {sp.AuthenticateRequestSigningBehavior}");
foreach (var certificate in sp.ServiceCertificates)
    Console.WriteLine($"SP service certificate: {certificate.Subject} (private key: {certificate.HasPrivateKey})");
Console.WriteLine($"Name id policy: {options.SPOptions.NameIdPolicy.Format} (allow create: {options.SPOptions.NameIdPolicy.AllowCreate})");

if (args.Length == 3)
{
    using var client = new ClientCertificateHttpClient(sp.ServiceCertificates) { Logger = new ConsoleLogger() };
    Console.WriteLine(client.UploadString(new Uri(args[1]), File.ReadAllText(args[2])));
}
return 0;
