// Stand-in for opentoken.TokenException of the SSO server's OpenToken agent library,
// which cannot be had here: a token that does not decode or verify.
using System;

namespace opentoken
{
    public class TokenException : Exception
    {
        public TokenException(string message) : base(message)
        {
        }
    }
}
