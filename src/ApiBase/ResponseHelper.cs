namespace Galnenor.ApiBase
{
    public static class ResponseHelper
    {
        /// <summary>
        /// True for a missing reply or one that carries an error.
        /// </summary>
        public static bool IsNullOrUnsuccessful(IResponse response)
        {
            return response == null || !response.IsSuccessful;
        }
    }
}
