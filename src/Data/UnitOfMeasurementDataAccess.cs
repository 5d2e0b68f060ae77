using System.Linq;

namespace Core.Data
{
    public class UnitOfMeasurementDataAccess : CoreDataAccess
    {
        public static UnitOfMeasurement GetById(int uomid)
        {
            lock (locker)
            {
                return Conn.Find<UnitOfMeasurement>(uomid);
            }
        }

        /// <summary>
        /// The unit with that name, compared without regard to case; null when none.
        /// </summary>
        public static UnitOfMeasurement GetByName(string uomName)
        {
            lock (locker)
            {
                return Conn.Query<UnitOfMeasurement>("select * from unitofmeasurement where lower(uomname) = lower(?) limit 1", uomName).FirstOrDefault();
            }
        }
    }
}
