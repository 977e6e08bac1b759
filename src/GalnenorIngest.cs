/*
 * Maps an ingest entry reply (id, name, url and rtmpUrl, plus Response's error fields) into a
 * plain GalnenorIngest. FromJsonToken throws ArgumentException instead when the reply is null or
 * unsuccessful.
 */
using System;
using Galnenor.ApiBase;

namespace Galnenor
{
    public class GalnenorIngest
    {
        public int id;
        public string name;
        public string url;
        public string rtmpUrl;

        public static GalnenorIngest FromJsonToken(GalnenorIngestJson jsonToken)
        {
            if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(jsonToken))
            {
                throw new ArgumentException();
            }

            return new GalnenorIngest
            {
                id = jsonToken.id,
                name = jsonToken.name,
                url = jsonToken.url,
                rtmpUrl = jsonToken.rtmpUrl
            };
        }
    }

    /// <summary>
    /// Uses public fields rather than properties, unlike the token and profile reply types.
    /// </summary>
    public class GalnenorIngestJson : Response
    {
        public int id;
        public string name;
        public string url;
        public string rtmpUrl;
    }
}
