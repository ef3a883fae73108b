/*
 * Signals that the target process or window could not be found, which ends the whole read or post.
 */
using System;

namespace UniversalIntegrator
{
    class PanicException : Exception
    {
        public PanicException(string message) : base(message) { }
    }
}
