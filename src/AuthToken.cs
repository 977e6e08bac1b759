/*
 * Copies the token endpoint's deserialized reply into a plain AuthToken, one field at a time, for
 * all seven token fields. AuthTokenJson also carries Response's error fields, which let
 * FromJsonToken reject an error reply before copying anything.
 */
using System;
using Galnenor.ApiBase;

namespace Galnenor
{
    public class AuthToken
    {
        public string access_token { get; set; }
        public int expires { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }
        public int refreshTokenExpiresEpoch { get; set; }

        /// <summary>
        /// Throws ArgumentException for a null or unsuccessful reply. The Api wrappers call this
        /// outside their try blocks, so the exception reaches their callers unchanged.
        /// </summary>
        public static AuthToken FromJsonToken(AuthTokenJson jsonToken)
        {
            if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(jsonToken))
            {
                throw new ArgumentException();
            }

            return new AuthToken
            {
                access_token = jsonToken.access_token,
                expires = jsonToken.expires,
                expires_in = jsonToken.expires_in,
                refresh_token = jsonToken.refresh_token,
                scope = jsonToken.scope,
                token_type = jsonToken.token_type,
                refreshTokenExpiresEpoch = jsonToken.refreshTokenExpiresEpoch
            };
        }
    }

    /// <summary>
    /// Because it derives from Response, an error reply fills error and error_description and
    /// leaves the token fields at null or 0.
    /// </summary>
    public class AuthTokenJson : Response
    {
        public string access_token { get; set; }
        public int expires { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }
        public int refreshTokenExpiresEpoch { get; set; }
    }
}
