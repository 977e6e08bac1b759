// Stands in for the host's SDK (streaming): the channel, the stream start arguments and the
// StreamAuth base with the host's stream start. No stream is sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SplitMediaLabs.StreamingSdk
{
    public abstract class ChannelPropsForm1 : SplitMediaLabs.Xsplit.AddinFramework.ChannelPropsForm1
    {
    }

    public class Channel
    {
        public const string DefaultCodecCommands = "profile=main keyint=2";

        public string Username { get; set; }
        public string Password { get; set; }
        public string StreamName { get; set; }
        public string RtmpUrl { get; set; }
        public string PreferredRtmpUrl { get; set; }
        public string ServerUrl { get; set; }
        public string ServiceType { get; set; }
        public string StreamChannel { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string Link { get; set; }
        public string MaxBitrate { get; set; } = "3000k";
        public string BufferSize { get; set; } = "3000k";
        public string CodecCommands { get; set; } = DefaultCodecCommands;
        public string Preset { get; set; }
        public bool IsPreInstalled { get; set; }
        public IDictionary<string, string> RtmpConfig { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Copies the encoder settings.
        /// </summary>
        public void CopyFrom2(Channel other)
        {
            MaxBitrate = other.MaxBitrate;
            BufferSize = other.BufferSize;
            CodecCommands = other.CodecCommands;
            Preset = other.Preset;
        }

        public void SetRtmpConfig(string key, string value)
        {
            RtmpConfig[key] = value;
        }
    }

    public class StartStreamArgs
    {
        public StartStreamArgs(Channel channel, bool xsplitbwtest = false)
        {
            Channel = channel;
            this.xsplitbwtest = xsplitbwtest;
        }

        public Channel Channel;
        public string RtmpUrl;
        public string StreamName;
        public IDictionary<string, string> Ingests = new Dictionary<string, string>();
        public bool xsplitbwtest;
        public string AutoIngestName;
        public string AutoIngestUrl;
        public long AutoIngestTime;
        public long AutoIngestElapsedTime;
        public Exception Exception;

        public void IngestsRemove(string key)
        {
            Ingests.Remove(key);
        }
    }

    public class ShowMessageException : Exception
    {
        public ShowMessageException(string message) : base(message)
        {
        }
    }

    public class HandledException : Exception
    {
        public HandledException(string message) : base(message)
        {
        }
    }

    public class OAuthResultXbcBeta
    {
        public string code;
        public string error;
    }

    public abstract class StreamAuth
    {
        public Channel Channel { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public virtual string ApiDomain
        {
            get { return null; }
        }

        public virtual bool CheckRtmp()
        {
            return true;
        }

        public virtual Dictionary<string, string> GetChannels()
        {
            return null;
        }

        public virtual Dictionary<string, string> GetRtmpTargets()
        {
            return new Dictionary<string, string>();
        }

        public virtual bool IsAutoSelectLocation(StartStreamArgs streamArgs)
        {
            return false;
        }

        public virtual void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs)
        {
        }

        public virtual void OnGetBestLocationElapsed(StartStreamArgs streamArgs)
        {
        }

        public virtual void OnAfterGetBestLocationAsync(ref StartStreamArgs streamArgs)
        {
        }

        public virtual string ExchangeOAuthCodeToToken(string code)
        {
            return null;
        }

        public virtual string GetTokenDetails3(string id)
        {
            return null;
        }

        public abstract bool GetRtmp(out string rtmpUrl, out string streamName);

        /// <summary>
        /// The host's stream start: the target from GetRtmp, then, for automatic selection, the
        /// best-server step over GetRtmpTargets. The first server with an absolute URL stands in
        /// for the host's ping test.
        /// </summary>
        public virtual bool GetRtmp(StartStreamArgs streamArgs)
        {
            if (!GetRtmp(out streamArgs.RtmpUrl, out streamArgs.StreamName))
            {
                return false;
            }
            if (IsAutoSelectLocation(streamArgs))
            {
                var watch = Stopwatch.StartNew();
                streamArgs.Ingests = GetRtmpTargets();
                OnBeforeGetBestLocationAsync(streamArgs);
                var best = streamArgs.Ingests.FirstOrDefault(ingest => Uri.IsWellFormedUriString(ingest.Value, UriKind.Absolute));
                if (best.Value == null)
                {
                    return false;
                }
                streamArgs.AutoIngestName = best.Key;
                streamArgs.AutoIngestUrl = best.Value;
                streamArgs.AutoIngestTime = streamArgs.AutoIngestElapsedTime = watch.ElapsedMilliseconds;
                OnGetBestLocationElapsed(streamArgs);
                OnAfterGetBestLocationAsync(ref streamArgs);
                streamArgs.RtmpUrl = streamArgs.AutoIngestUrl;
            }
            return true;
        }

        /// <summary>
        /// Called before the stream stops; the host has nothing more to do here.
        /// </summary>
        public virtual void OnBefogalneNorStop(StartStreamArgs streamArgs)
        {
        }
    }
}
