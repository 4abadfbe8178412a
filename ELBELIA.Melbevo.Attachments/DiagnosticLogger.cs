/*
 * Implements the diagnostic logger interface as a no-op: header names and logged data are accepted
 * but discarded, and nothing is written.
 */
using System.Collections.Generic;
using ELBELIA.Devices;

namespace ELBELIA.Melbevo.Attachments
{
    public class DiagnosticLogger : IDiagnosticLogger
    {
        /// <summary>
        /// Never assigned in this class, so it keeps the default value of its type.
        /// </summary>
        public DiagnosticLoggerStyle Style { get; }

        public void AddDiagnosticNameToHeader(string name)
        {
        }
        
        public void LogData(Dictionary<string, string> data)
        {
        }
        
        public void WriteHeader() { }
    }
}
