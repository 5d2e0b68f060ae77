using System;

namespace Core
{
    /// <summary>
    /// Thrown when the web service cannot be reached, so callers fall back to their local copy.
    /// </summary>
    public class OfflineException : Exception
    {
        public OfflineException() : base("The web service cannot be reached.")
        {
        }
    }
}
