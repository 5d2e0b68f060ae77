namespace Core.Rest
{
    /// <summary>
    /// JSON {"count": n} of the count endpoints.
    /// </summary>
    public class RestCount
    {
        public int Count { get; set; }
    }
}
