/*
 * Exception for token failures; each constructor passes its optional message and inner exception
 * to Exception.
 */
using System;

namespace Tokens.Models.Exceptions
{
    public class TokenException : Exception
    {
        public TokenException()
        {
        }

        public TokenException(string message) : base(message)
        {
        }

        public TokenException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
