using Core.Rest.Responses;

namespace Core.Rest
{
    /// <summary>
    /// The device databases the server offers; each part is null or has an empty Database when
    /// the local copy is current.
    /// </summary>
    public class ZenDatabases
    {
        public ZenDatabaseFile ReferenceData { get; set; }
        public ZenDatabaseFile CoreData { get; set; }
        public ZenDatabaseFile InvData { get; set; }
    }
}
