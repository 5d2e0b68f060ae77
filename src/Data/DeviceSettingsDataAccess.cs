using System;

namespace Core.Data
{
    /// <summary>
    /// Reads and writes the device settings row in zen_base.
    /// </summary>
    public class DeviceSettingsDataAccess : BaseDataAccess
    {
        /// <summary>
        /// The settings row, or null when the table has not been created yet.
        /// </summary>
        public static DeviceSettings GetDeviceSettings()
        {
            if (BaseConn == null)
                ResetConnection();

            lock (locker)
            {
                try
                {
                    return BaseConn.Find<DeviceSettings>(1);
                }
                catch (SQLite.SQLiteException)
                {
                    return null;
                }
            }
        }

        public static void UpdateSettings(DeviceSettings settings)
        {
            if (settings == null)
                return;
            if (BaseConn == null)
                ResetConnection();

            lock (locker)
            {
                if (BaseConn.Update(settings) == 0)
                    BaseConn.Insert(settings);
            }
        }
    }
}
