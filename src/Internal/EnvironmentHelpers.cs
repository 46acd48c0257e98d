/*
 * Reports IsNetCore as a constant false, regardless of the runtime.
 */
namespace Sustainsys.Saml2.Internal
{
	public class EnvironmentHelpers
	{
		public static bool IsNetCore => false;
	}
}
