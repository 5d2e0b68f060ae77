using Core.Data;

namespace Core.Templates.MoveInventory
{
    /// <summary>
    /// One step of the other version's move-inventory carousel; StockTemplate is bound to it and
    /// works on the move it holds.
    /// </summary>
    public class MoveInventoryCarouselObject
    {
        public MoveInventoryModel Model { get; set; }
    }
}
