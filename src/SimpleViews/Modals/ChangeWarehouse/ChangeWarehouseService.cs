/*
 * Switches the logged-in user's warehouse on the server and in memory, and lists the warehouses
 * the user may switch to. ChangeWarehouseAsync calls the server first, sets the new id only after
 * that call returns, puts back the old id and rethrows on failure, and in either case then runs
 * WarehouseDataAccess.setWarehouse on a thread-pool thread. GetWarehouses leaves out the current
 * warehouse and, for restricted users, keeps only ids in the user's allowed list.
 */
using Core.Data;
using Core.Rest;

namespace Core.SimpleViews.Modals.ChangeWarehouse
{
    public class ChangeWarehouseService : IChangeWarehouseService
    {
        public async Task ChangeWarehouseAsync(int whid)
        {
            // Captured before the server call so the catch block can put it back.
            int oldWhid = App.LoggedInUser.whid;
            try
            {
                await RestManager.ChangeWarehouse(App.LoggedInUser.userid, whid);
                App.LoggedInUser.whid = whid;
            }
            catch (Exception ex)
            {
                App.LoggedInUser.whid = oldWhid;
                Console.WriteLine($"Error changing warehouse: {ex.Message}");
                // Rethrown so the caller can show its own error alert.
                throw;
            }
            finally
            {
                // Runs after success and failure alike, with whichever id is then on the user.
                await Task.Run(() =>
                {
                    WarehouseDataAccess.setWarehouse();
                });
            }
        }

        public async Task<IReadOnlyList<Warehouse>> GetWarehouses()
        {
            return await Task.Run(() =>
                {
                    if (App.LoggedInUser.restrictwarehouses)
                    {
                        List<int> userRestrictedToWarehouseIds = UserDataAccess.GetUserRestrictWarehouseIds(App.LoggedInUser.userid);
                        return WarehouseDataAccess.GetWarehouses()
                            .Where(w => w.whid != App.LoggedInUser.whid && userRestrictedToWarehouseIds.Contains(w.whid))
                            .ToList();
                    }
                    return WarehouseDataAccess.GetWarehouses().Where(w => w.whid != App.LoggedInUser.whid).ToList();
                }
            );
        }
    }
}
