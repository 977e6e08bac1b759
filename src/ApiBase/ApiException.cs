/*
 * An exception type for API failures, with a message and an optional inner exception.
 */
using System;

namespace Galnenor.ApiBase
{
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }

        public ApiException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
