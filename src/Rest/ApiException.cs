using System;
using System.Net;

namespace Core.Rest
{
    /// <summary>
    /// An error answer of the web service: its message, and either the HTTP status or the error
    /// code and parameter of its JSON body.
    /// </summary>
    public class ApiException : Exception
    {
        public string StatusCode { get; }
        public string Code { get; }
        public string Parameter { get; }

        public ApiException(string message, HttpStatusCode? statusCode) : base(message)
        {
            StatusCode = statusCode.HasValue ? ((int)statusCode.Value).ToString() : "";
        }

        public ApiException(string message, string code, string parameter) : base(message)
        {
            Code = code;
            Parameter = parameter;
            StatusCode = code;
        }
    }
}
