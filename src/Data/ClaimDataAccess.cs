/*
 * Stores offline work claims in the base database's offlineclaims table. Each row records which
 * user holds a customer order, transfer order, cycle count or offline cycle count for the current
 * company. The list queries return claims of one kind, SaveClaimOffline inserts a claim or
 * reassigns an existing one, and DeleteClaim removes one. Those two methods take locker and then
 * call the private lookup, which relies on the caller already holding it. Every query is scoped to
 * App.Settings.lastcompanyid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sentry;

namespace Core.Data
{
    public class ClaimDataAccess : BaseDataAccess
    {
        public ClaimDataAccess() : base() { }

        public static List<OfflineClaims> GetOfflineCustomerOrderClaims()
        {
            lock (locker)
            {
                // A row counts as a customer-order claim when customerorderid is positive; the
                // other id columns are not checked.
                return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and customerorderid > 0");
            }
        }

        public static List<OfflineClaims> GetOfflineTansferOrderClaims()
        {
            lock (locker)
            {
                return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and transferorderid > 0");
            }
        }

        public static List<OfflineClaims> GetOfflineCycleCountClaims()
        {
            lock (locker)
            {
                // Cycle-count claims match either an online or an offline cycle count id.
                return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and (cyclecountid > 0 or offlinecyclecountid > 0)");
            }
        }

        private static OfflineClaims GetOfflineClaim(int coid = 0, int toid = 0, int ccid = 0, int offccid = 0)
        {
            // Exactly one lookup runs, chosen by the first positive id in the order coid, toid,
            // ccid. If none of them is positive, it falls back to offccid, even when that is 0.
            // Example: (0, 7, 3) searches transferorderid = 7 and ignores ccid. First throws when
            // there is no match, which each catch turns into null; when several rows match, the
            // first one returned is used.
            if (coid > 0)
            {
                try
                {
                    return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and customerorderid = " + coid).First();
                }
                catch (Exception ex)
                {
                    return null;
                }
            }

            if (toid > 0)
            {
                try
                {
                    return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and transferorderid = " + toid).First();
                }
                catch (Exception ex)
                {
                    return null;
                }
            }

            if (ccid > 0)
            {
                try
                {
                    return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and cyclecountid = " + ccid).First();
                }
                catch (Exception ex)
                {
                    return null;
                }
            }

            try
            {
                return BaseConn.Query<OfflineClaims>("select * from offlineclaims where companyid = " + App.Settings.lastcompanyid + " and offlinecyclecountid = " + offccid).First();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private static void SaveClaim(int userid, int coid = 0, int toid = 0, int ccid = 0, int offccid = 0)
        {
            lock (locker)
            {
                // Unused ids are stored as 0, which the > 0 filters in the list queries rely on.
                OfflineClaims oc = new OfflineClaims();
                oc.userid = userid;
                oc.transferorderid = toid;
                oc.customerorderid = coid;
                oc.cyclecountid = ccid;
                oc.offlinecyclecountid = offccid;
                oc.companyid = App.Settings.lastcompanyid;
                try
                {
                    BaseConn.Insert(oc);
                }
                catch (Exception ex)
                {
                    // Insert failures are reported at Info level and not rethrown, so callers
                    // cannot tell whether the claim was saved.
                    App.ReportException(ex, "", 0d, SentryLevel.Info);
                }
            }
        }

        public static void SaveClaimOffline(int userid, int coid = 0, int toid = 0, int ccid = 0, int offccId = 0)
        {
            lock (locker)
            {
                // Works as an upsert. An existing claim for the same id keeps its row and only
                // changes its user; otherwise SaveClaim inserts a new one. SaveClaim takes locker
                // again, which is allowed because C# locks are re-entrant on the same thread.
                var claim = GetOfflineClaim(coid, toid, ccid, offccId);
                if (claim == null)
                {
                    SaveClaim(userid, coid, toid, ccid, offccId);
                    return;
                }

                claim.userid = userid;
                try
                {
                    BaseConn.Update(claim);
                }
                catch (Exception ex)
                {
                    App.ReportException(ex, "", 0d, SentryLevel.Info);
                }
            }
        }

        public static void DeleteClaim(int coid = 0, int toid = 0, int ccid = 0, int offccId = 0)
        {
            lock (locker)
            {
                var claim = GetOfflineClaim(coid, toid, ccid, offccId);
                if (claim != null)
                {
                    BaseConn.Delete(claim);
                }
            }
        }

        public static Task DeleteClaimAsync(int coid = 0, int toid = 0, int ccid = 0, int offccId = 0)
        {
            // Runs the synchronous delete on the thread pool, where it still waits on locker.
            return Task.Run(() =>
            {
                DeleteClaim(coid, toid, ccid, offccId);
            });
        }
    }
}
