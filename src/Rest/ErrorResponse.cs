namespace Core.Rest
{
    /// <summary>
    /// JSON error body of the web service: {"code","message","parameter"}.
    /// </summary>
    public class ErrorResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Parameter { get; set; }
    }
}
