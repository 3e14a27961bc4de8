/*
 * Message-only exception for a not-found case, built like the bad-request exception.
 */
using System;

namespace FabStationExportDomain.Exceptions
{
    public class FabStationExportNotFoundException : Exception
    {
        public FabStationExportNotFoundException(string message) : base(message)
        {
        }
    }
}
