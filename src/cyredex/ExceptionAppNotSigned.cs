/*
 * Exception carrying only a message, constructible only within this assembly.
 */
using System;

namespace cyredex
{
    class ExceptionAppNotSigned: Exception
    {
        internal ExceptionAppNotSigned( string message )
            : base( message )
        { }
    }
}
