using System;

namespace Core.Data
{
    public class UserSessionDataAccess : BaseDataAccess
    {
        public static UserSession GetUserSessionById(int userSessionId)
        {
            if (BaseConn == null)
                ResetConnection();

            lock (locker)
            {
                return BaseConn.Find<UserSession>(userSessionId);
            }
        }

        /// <summary>
        /// Updates the row of a stored session; a new session (no id yet) is inserted and gets
        /// its id.
        /// </summary>
        public static void UpdateOrSaveSession(UserSession session)
        {
            if (BaseConn == null)
                ResetConnection();

            lock (locker)
            {
                if (session.UserSessionId <= 0 || BaseConn.Update(session) == 0)
                    BaseConn.Insert(session);
            }
        }
    }
}
