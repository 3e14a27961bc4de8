/*
 * Message-only exception that the repository throws in place of most failed Tekla Structures
 * calls.
 */
using System;

namespace FabStationExportDomain.Exceptions
{
    public class FabStationExportBadRequestException : Exception
    {
        public FabStationExportBadRequestException(string message) : base(message)
        {
        }
    }
}
