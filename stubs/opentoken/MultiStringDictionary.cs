// Stand-in for opentoken.MultiStringDictionary of the SSO server's OpenToken agent library,
// which cannot be had here: a token's attributes, each name with its list of values.
using System.Collections.Generic;

namespace opentoken
{
    public class MultiStringDictionary : Dictionary<string, List<string>>
    {
    }
}
