using System.Collections.Generic;
using Core.Data;

namespace Core.Rest
{
    /// <summary>
    /// The serials of one item at one location that an order may pick.
    /// </summary>
    public class AvailableSerials
    {
        public int ItemMasterId { get; set; }
        public int LocationId { get; set; }
        public List<Serial> Serials { get; set; } = new List<Serial>();
    }
}
