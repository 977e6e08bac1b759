/*
 * Defines the error model shared by the reply types. A Response counts as successful only when
 * both error and error_description are empty, and ErrorMessage picks the most specific text
 * available. GalnenorApiException carries such a reply. Its Message adds the service's menu name
 * as a prefix through ResponseHelper, falling back to the base message when the reply has no error
 * text.
 */
using Galnenor.ApiBase;

namespace Galnenor
{
    public class GalnenorApiException : ApiException
    {
        public GalnenorApiException(Response response) : this(response, null)
        {
        }

        public GalnenorApiException(Response response, string message) : base(message)
        {
            ErrorResponse = response;
        }

        public Response ErrorResponse { get; private set; }

        public override string Message
        {
            get { return ResponseHelper.GetErrorMessageOrDefault(ErrorResponse, base.Message); }
        }
    }

    public class Response : IResponse
    {
        public string error;
        public string error_description;

        private const string DefaultErrorMessage = "Unexpected error occured";

        public virtual bool IsSuccessful
        {
            // A reply with only one of the two fields set, e.g. error "invalid_grant" and no
            // description, already counts as failed.
            get { return string.IsNullOrEmpty(error) && string.IsNullOrEmpty(error_description); }
        }

        public string ErrorMessage
        {
            get
            {
                // Prefers error_description, then error. For error "invalid_grant" with no
                // description, the result is "invalid_grant"; a successful reply gives null.
                if (IsSuccessful)
                {
                    return null;
                }
                else if (!string.IsNullOrEmpty(error_description))
                {
                    return error_description;
                }

                return error ?? DefaultErrorMessage;
            }
        }
    }

    public class Response<TResult> : Response
    {
        public TResult result;
        /// <summary>
        /// Also requires a non-null result, so an error-free reply without a result still counts as
        /// failed.
        /// </summary>
        public override bool IsSuccessful
        {
            get { return base.IsSuccessful && result != null; }
        }
    }

    public static class ResponseHelper
    {
        /// <summary>
        /// Extension method. It returns defaultMessage for a null reply or one with no error
        /// message, so a successful reply leaves the exception message unchanged.
        /// </summary>
        public static string GetErrorMessageOrDefault(this IResponse obj, string defaultMessage)
        {
            if (obj != null && !string.IsNullOrEmpty(obj.ErrorMessage))
            {
                return string.Format("The {0} server returned an error: {1}",GalnenorProps.MenuName, obj.ErrorMessage);
            }

            return defaultMessage;
        }
    }
}
