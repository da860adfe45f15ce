// Stand-in for opentoken.TokenExpiredException of the SSO server's OpenToken agent library,
// which cannot be had here: a token past its not-on-or-after or renew-until.
using System;

namespace opentoken
{
    public class TokenExpiredException : Exception
    {
        public TokenExpiredException(string message) : base(message)
        {
        }
    }
}
