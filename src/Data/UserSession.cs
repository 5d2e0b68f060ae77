using System;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A signed-in session kept in zen_base, so a restart can resume it
    /// (DeviceSettings.LastUserSessionId points at the row).
    /// </summary>
    [Table("usersession")]
    public class UserSession
    {
        [PrimaryKey, AutoIncrement]
        public int UserSessionId { get; set; }
        public int UserId { get; set; }
        public string SessionId { get; set; }
        public string AuthToken { get; set; }
        public string AuthNonce { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// Marks the session as ended and forgets its server session and sign-in tokens.
        /// </summary>
        public void EndSession()
        {
            IsValid = false;
            SessionId = null;
            AuthToken = null;
            AuthNonce = null;
            if (UserSessionId > 0)
                UserSessionDataAccess.UpdateOrSaveSession(this);
        }
    }
}
