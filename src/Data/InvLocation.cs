using System;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A stock location of a warehouse (core database). Locations form a tree through
    /// ilparentid (0 = top level).
    /// </summary>
    [Table("invlocation")]
    public class InvLocation
    {
        [PrimaryKey]
        public int ilid { get; set; }
        public int whid { get; set; }
        public int ilparentid { get; set; }
        public string ilname { get; set; }
        public string ildescription { get; set; }
        public int ildefault { get; set; }
        public int ilgoodsin { get; set; }

        [Ignore]
        public bool AddedToCycleCount { get; set; }
        [Ignore]
        public bool AlreadyInCycleCount { get; set; }
        [Ignore]
        public DateTime LastCompletedDate { get; set; }

        /// <summary>
        /// A location already in a count is shown dimmed and without its add/remove button.
        /// </summary>
        [Ignore]
        public double CellOpacity => AlreadyInCycleCount ? 0.5 : 1;
        [Ignore]
        public bool ShowAddOrRemoveButton => !AlreadyInCycleCount;
    }
}
