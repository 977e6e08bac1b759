/*
 * Holds the user profile types and the channel list types. GalnenorProfile.FromJsonToken copies
 * id, username and email out of a GalnenorProfileJson, throwing ArgumentException on a null or
 * error reply. Api.GetProfileFromAccessToken calls it. The plain channel wrapper and the
 * Response-derived wrapper hold the same GalnenorChannel items.
 */
using System;
using System.Collections.Generic;
using Galnenor.ApiBase;

namespace Galnenor
{
    public class GalnenorChannel
    {
        public string embed_url { get; set; }
        public string identifier { get; set; }
        public bool enabled { get; set; }
        public string url { get; set; }
    }

    public class GalnenorChannels
    {
        public List<GalnenorChannel> channels;
    }

    /// <summary>
    /// Derives from Response, so an error reply exposes its error fields while channels stays null.
    /// </summary>
    public class GalnenorChannelsJson : Response
    {
        public List<GalnenorChannel> channels;
    }

    public class GalnenorProfile
    {
        public int id { get; set; }
        public string username { get; set; }
        public string email { get; set; }

        /// <summary>
        /// Checks the reply before copying, so a returned profile never comes from a null or error
        /// reply.
        /// </summary>
        public static GalnenorProfile FromJsonToken(GalnenorProfileJson jsonToken)
        {
            if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(jsonToken))
            {
                throw new ArgumentException();
            }

            return new GalnenorProfile
            {
                id = jsonToken.id,
                username = jsonToken.username,
                email = jsonToken.email
            };
        }
    }

    public class GalnenorProfileJson : Response
    {
        public int id { get; set; }
        public string username { get; set; }
        public string email { get; set; }
    }
}
