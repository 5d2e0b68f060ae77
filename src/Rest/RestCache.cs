using System.Collections.Concurrent;

namespace Core.Rest
{
    /// <summary>
    /// Responses kept by request key until flushed.
    /// </summary>
    public class RestCache
    {
        private readonly ConcurrentDictionary<string, string> responses = new ConcurrentDictionary<string, string>();

        public void Flush()
        {
            responses.Clear();
        }
    }
}
