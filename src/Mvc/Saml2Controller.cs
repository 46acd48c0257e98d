using Sustainsys.Saml2.Configuration;

namespace Sustainsys.Saml2.Mvc;

public class Saml2Controller
{
    /// <summary>
    /// Options shared by every controller in the process.
    /// </summary>
    public static IOptions Options { get; set; }
}
