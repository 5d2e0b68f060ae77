/*
 * Lists warehouses and changes warehouse given an integer id.
 */
using Core.Data;

namespace Core.SimpleViews.Modals.ChangeWarehouse;

public interface IChangeWarehouseService
{
    Task ChangeWarehouseAsync(int whid);
    Task<IReadOnlyList<Warehouse>> GetWarehouses();
}
