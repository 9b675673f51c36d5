/*
 * Exception type that carries only a message, with no extra data.
 */
using System;

namespace RenbeTor.IWS.FileLink
{
    class EXTException : System.Exception
    {
        public EXTException(string message)
            : base(message)
        {
        }
    }
}
