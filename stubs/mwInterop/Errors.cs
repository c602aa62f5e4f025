// Stands in for the MeldeRix engine's (mwInterop) error type InteropException: a message, an error code and
// the engine's stack of (code, text) entries that ExceptionHandler (002) writes into its reports.
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    public class InteropException : Exception
    {
        public InteropException(string message) : base(message) { }

        public int ErrorCode { get; }

        /// <summary>Entries the engine adds while an error passes through it; none for an exception made outside it.</summary>
        public IEnumerable<Tuple<int, string>> ExceptionStack { get; } = new List<Tuple<int, string>>();
    }
}
