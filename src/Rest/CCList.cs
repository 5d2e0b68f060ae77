namespace Core.Rest
{
    /// <summary>
    /// The page of cycle counts returned by the new API (/cycle-counts/?type=normal).
    /// </summary>
    public class CCList
    {
        public List<CycleCountNewRest> CycleCounts { get; set; }
    }

    /// <summary>
    /// A cycle count as listed by the new API.
    /// </summary>
    public class CycleCountNewRest
    {
        public int CycleCountId { get; set; }
        public DateTime DateStarted { get; set; }
        public bool Completed { get; set; }
        public int LocationCount { get; set; }
        public int CompletedLocationCount { get; set; }
    }
}
