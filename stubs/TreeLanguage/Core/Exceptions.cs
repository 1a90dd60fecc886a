// Replacement for the unavailable TreeLanguage library: the exception for a change that was applied but not fully reported.
using System;

namespace TreeLanguage.Exceptions
{
    /// <summary>
    /// Thrown when an edit was committed but a listener failed while being notified, so views built on the
    /// previous state can no longer be trusted.
    /// </summary>
    public class CriticalTransactionException : Exception
    {
        public CriticalTransactionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
