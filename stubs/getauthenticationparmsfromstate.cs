// Stand-in for the sign-in service's API that hands out the authentication parameters stored
// for a state. Here the state is the path of a file whose lines are "name=value".
using System.IO;

namespace GeneXus.Security.API;

public class getauthenticationparmsfromstate
{
    public void execute(string state, out string parms)
    {
        parms = string.Join("\r\n", File.ReadAllLines(state));
    }
}
