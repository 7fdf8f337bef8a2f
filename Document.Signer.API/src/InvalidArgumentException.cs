/*
 * Exception type with only a parameterless constructor, so it carries no message.
 */
using System;

namespace Document.Signer.API
{
    public class InvalidArgumentException : Exception
    {
        public InvalidArgumentException()
        {
        }
    }
}
