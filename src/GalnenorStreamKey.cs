/*
 * Carries a stream key and an SRT URL from the service reply into a plain object.
 * GalnenorStreamKeyJson adds Response's error fields, which FromJsonToken uses to reject error
 * replies.
 */
using System;
using Galnenor.ApiBase;

namespace Galnenor
{
    public class GalnenorStreamKey
    {
        public string streamKey
        {
            get;
            set;
        }

        public string srtUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Copies streamKey and srtUrl; throws ArgumentException on a null or error reply.
        /// </summary>
        public static GalnenorStreamKey FromJsonToken(GalnenorStreamKeyJson jsonToken)
        {
            if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(jsonToken))
            {
                throw new ArgumentException();
            }

            return new GalnenorStreamKey
            {
                streamKey = jsonToken.streamKey,
                srtUrl = jsonToken.srtUrl
            };
        }
    }

    /// <summary>
    /// Its properties mirror GalnenorStreamKey, so FromJsonToken copies them across one to one.
    /// </summary>
    public class GalnenorStreamKeyJson : Response
    {
        public string streamKey
        {
            get;
            set;
        }

        public string srtUrl
        {
            get;
            set;
        }
    }
}
