using System.Collections;
using SQLite;

namespace Core.Data
{
    public static class SQLiteConnectionExtensions
    {
        /// <summary>
        /// Inserts every object, setting each auto-increment key. The row classes have no child
        /// relations, so a recursive insert is the plain insert; it runs in a (nested) transaction.
        /// </summary>
        public static int InsertAll(this SQLiteConnection connection, IEnumerable objects, bool recursive)
        {
            return connection.InsertAll(objects, runInTransaction: true);
        }
    }
}
