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
        /// Only streamKey is copied; srtUrl on the result stays null even when the reply has one.
        /// </summary>
        public static GalnenorStreamKey FromJsonToken(GalnenorStreamKeyJson jsonToken)
        {
            if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(jsonToken))
            {
                throw new ArgumentException();
            }

            return new GalnenorStreamKey
            {
                streamKey = jsonToken.streamKey
            };
        }
    }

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
