/*
 * Declares an empty class that holds no state and has only a parameterless constructor.
 */
using System.IO.Abstractions;

namespace cyredex
{
    class CIPException
    {
        public CIPException()
        {
        }
    }
}
