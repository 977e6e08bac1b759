/*
 * Handles OAuth authorization and stream-target lookup for one streaming service inside the XSplit
 * add-in framework, as a StreamAuth subclass. Tokens come from an OAuth code through Api. They are
 * persisted per profile through the parent GalnenorProps by SaveUserData, reloaded by
 * LoadTokenCredentials, and refreshed on demand whenever HasSavedAuthorization is read. That
 * property gates the lookups: GetChannels fetches and caches the user's stream key, GetRtmpTargets
 * lists ingest servers, and the GetRtmp overloads build the publish URL, swapping the host for SRT
 * channels. Base-class hooks around best-location selection adjust the ingest list, the status
 * text and the SRT host.
 */
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq.Expressions;
using System.Xml.Serialization;
using Galnenor.ApiBase;

namespace Galnenor
{
	class GalnenorAuth : StreamAuth
	{
		/// <summary>
		/// Cached host name of Api.ApiAddress, filled lazily by ApiDomain.
		/// </summary>
		string _apiDomain;
		private GalnenorProps Parent;
		/// <summary>
		/// Raw stream-key JSON and its parsed form, reused across GetChannels calls until
		/// Parent.FetchChannels asks for a fresh request.
		/// </summary>
		private string streamKeyResponse;
		internal GalnenorStreamKey StreamKeyObject;
		/// <summary>
		/// True only while base.GetRtmp(streamArgs) runs for a bandwidth test, so the out-parameter
		/// GetRtmp overload can relax its checks.
		/// </summary>
		private bool _BwTestFromStartStream = false;

		#region RTMPTRACK
		/// <summary>
		/// Status patterns where the parenthesised group matches any listed suffix, for example
		/// Connect.Rejected or Connect.Failed.
		/// </summary>
		private const string BroadcastConnectFailedPattern = @"NetConnection.Connect.(Rejected|Failed)";
		private const string NetConnectionConnectSuccess = "NetConnection.Connect.Success";

		private const string NetStreamPublishStart = "NetStream.Publish.Start";
		private const string NetStreamPublishRejected = @"NetStream.Publish.(Rejected|Denied|BadName)";

		/// <summary>
		/// Set by OnBefogalneNorStop; volatile so a write is seen by reads on other threads without
		/// locking.
		/// </summary>
		private volatile bool streamStopSignaled;

		#endregion RTMPTRACK

		public override string ApiDomain
		{
			get
			{
				// Only the host part of the address is kept, without scheme, port or path; it is
				// recomputed while still empty.
				if (string.IsNullOrEmpty(_apiDomain))
				{
					Uri uri = new Uri(Api.ApiAddress);
					_apiDomain = uri.Host;
				}
				return _apiDomain;
			}
		}

		public IDictionary<string, GalnenorIngest> Ingests = new Dictionary<string, GalnenorIngest>();

		/// <summary>
		/// Starts with an empty AuthToken, so HasSavedAuthorization stays false until tokens are
		/// loaded or obtained.
		/// </summary>
		public GalnenorAuth(GalnenorProps parent) : base()
		{
			Parent = parent;
			AccessTokenJson = new AuthToken();
			OAuthBase.VerifyCertErrorHandler2 += VerifyCertError;
			OAuthBase.ShowCertErrorHandler2 += ShowCertError;
		}

		~GalnenorAuth()
		{
			Parent = null;
		}

		public void Dispose()
		{
			Parent = null;
		}

		private void ShowCertError(string message, string title, string icon)
		{
		}

		/// <summary>
		/// Returns false and sets usesFailoverAuth to true when the URL starts with the token
		/// endpoint, compared case-insensitively. For any other URL it returns true with
		/// usesFailoverAuth false.
		/// </summary>
		private bool VerifyCertError(string url, System.Net.HttpWebRequest request, out bool usesFailoverAuth)
		{
			bool result = url.StartsWith("https://api.galnenor.io/oauth/token", StringComparison.InvariantCultureIgnoreCase);
			usesFailoverAuth = result;
			return !result;
		}

		public AuthToken AccessTokenJson { get; private set; }

		public override bool CheckRtmp()
		{
			return HasSavedAuthorization;
		}

		/// <summary>
		/// Reading this property can call the token endpoint and save the profile through
		/// RefreshAuthorization. It is false at once if either the access or refresh token is
		/// missing.
		/// </summary>
		internal bool HasSavedAuthorization
		{
			get
			{
				if (AccessTokenJson == null
					|| string.IsNullOrEmpty(AccessTokenJson.access_token) || string.IsNullOrEmpty(AccessTokenJson.refresh_token))
				{
					return false;
				}

				return RefreshAuthorization();
			}
		}

		internal bool CheckAuthorizationState()
		{
			return CheckAuthorizationState(this.Parent, this.Parent.Text);
		}

		internal bool CheckAuthorizationState(IWin32Window owner, string text)
		{
			if (!HasSavedAuthorization)
			{
				Parent.ShowError(owner, Parent.GetLocalizedText("msgAuthorizeRequired"), text);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Compares stored Unix-second expiries with the current time. With expires 1000 and now
		/// 900, it returns true without a network call. With now 1100 and refreshTokenExpiresEpoch
		/// 2000, it refreshes and saves. With refreshTokenExpiresEpoch 1050, it returns false. A
		/// null refresh result leaves AccessTokenJson null and returns false, and any exception
		/// also yields false.
		/// </summary>
		internal bool RefreshAuthorization()
		{
			try
			{
				TimeSpan curTime = DateTime.UtcNow - new DateTime(1970, 1, 1);
				var epoch = (int)curTime.TotalSeconds;
				if (AccessTokenJson.expires > epoch)
				{
					return true;
				}
				if (AccessTokenJson.refreshTokenExpiresEpoch < epoch)
				{
					return false;
				}
				AccessTokenJson = Api.GetAccessTokenFromRefreshToken(AccessTokenJson);
				if (AccessTokenJson != null)
				{
					SaveUserData();
					return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// True only when the inner exception is a WebException with a trust, secure-channel or
		/// proxy-prohibited status.
		/// </summary>
		static bool IsSecurityError(ApiException e)
		{
			if (e == null)
				return false;

			WebException w = e.InnerException as WebException;
			if (w == null)
				return false;

			return w.Status == WebExceptionStatus.TrustFailure ||
				w.Status == WebExceptionStatus.SecureChannelFailure ||
				w.Status == WebExceptionStatus.RequestProhibitedByProxy;
		}

		/// <summary>
		/// Returns one entry, keyed by Parent.AutoIngestLabel and holding the stream key, or null
		/// rather than an empty dictionary when authorization or the fetch fails.
		/// </summary>
		public override Dictionary<string, string> GetChannels()
		{
			Utility.WriteToDebugView("GetChannels() called");
			Dictionary<string, string> channel = new Dictionary<string, string>();
			if (HasSavedAuthorization)
			{
				if (Parent.FetchChannels)
				{
					streamKeyResponse = null;
					StreamKeyObject = null;
					Utility.WriteToDebugView("Stream key variables cleared.", "devdebug");
				}
				try
				{
					if (string.IsNullOrEmpty(streamKeyResponse))
					{
						Utility.WriteToDebugView("Getting stream keys...", "devdebug");
						// The header value is token_type, a space, then access_token, for example
						// "Bearer abc".
						streamKeyResponse = SplitMediaLabs.Xsplit.AddinFramework.Utils.GenerateHttpWebRequestResponse("https://api.galnenor.io/v2/user/streamKey", null, "GET", null, null, new Dictionary<string, string>() { { "Authorization", string.Format("{0} {1}", AccessTokenJson.token_type, AccessTokenJson.access_token) } });
						Utility.WriteToDebugView(string.Format("Stream key result length: {0}", streamKeyResponse == null ? 0 : streamKeyResponse.Length), "devdebug");
					}
					if (!string.IsNullOrEmpty(streamKeyResponse))
					{
						if (StreamKeyObject == null)
						{
							Utility.WriteToDebugView("Parsing stream key result...", "devdebug");
							StreamKeyObject = streamKeyResponse.FromJson<GalnenorStreamKey>();
						}
						channel.Add(Parent.AutoIngestLabel, StreamKeyObject.streamKey);
						Utility.WriteToDebugView("Stream key added to channel object.", "devdebug");
					}
				}
				catch
				{
					// On failure only the response length and whether the parsed object exists are
					// logged, never the key itself.
					Utility.WriteToDebugView(string.Format("streamKeyResponse length: {0}\r\nstreamKeyObject: {1}", streamKeyResponse == null ? 0 : streamKeyResponse.Length, StreamKeyObject == null ? "null" : "set"), "devdebug");
				}
			}

			channel = channel == null || channel.Count == 0 ? null : channel;
			return channel;
		}

		/// <summary>
		/// The auto-ingest label always comes first, mapped to itself, followed by name-to-rtmpUrl
		/// pairs from the server list. The server list is requested without an Authorization
		/// header. A duplicate name throws inside the try, which keeps the entries already added.
		/// </summary>
		public override Dictionary<string, string> GetRtmpTargets()
		{
			Dictionary<string, string> res = new Dictionary<string, string>() { { Parent.AutoIngestLabel, Parent.AutoIngestLabel } };
			if (HasSavedAuthorization)
			{
				string galnenorIngestsResponse = null;
				try
				{
					galnenorIngestsResponse = SplitMediaLabs.Xsplit.AddinFramework.Utils.GenerateHttpWebRequestResponse("https://api.galnenor.io/v2/server/all", null, "GET", null, null, null);
					if (!string.IsNullOrEmpty(galnenorIngestsResponse))
					{
						List<GalnenorIngest> ingests = galnenorIngestsResponse.FromJson<List<GalnenorIngest>>();
						if (ingests.Count > 0)
						{
							foreach (var ing in ingests)
							{
								res.Add(ing.name, ing.rtmpUrl);
							}
						}
					}
				}
				catch
				{
					Utility.WriteToDebugView(galnenorIngestsResponse, "devdebug");
				}
			}
			return res;
		}

		public override bool IsAutoSelectLocation(StartStreamArgs streamArgs)
		{
			return IsAutoSelectLocation(streamArgs.Channel);
		}

		static bool IsAutoSelectLocation(Channel channel)
		{
			return IsAutoSelectLocationRaw(channel);
		}

		/// <summary>
		/// Auto-select applies when no preferred URL is set or either URL is the literal "dummy",
		/// which GetRtmp itself returns for auto-selection.
		/// </summary>
		static bool IsAutoSelectLocationRaw(Channel channel)
		{
			return string.IsNullOrEmpty(channel.PreferredRtmpUrl) ||
					channel.PreferredRtmpUrl == "dummy" ||
					channel.RtmpUrl == "dummy";
		}


		public override void OnBeforeGetBestLocationAsync(StartStreamArgs streamArgs)
		{

			base.OnBeforeGetBestLocationAsync(streamArgs);
			// Drops any stale auto entry, then re-adds it pointing at streamArgs.RtmpUrl when that
			// is set, so the test can include the current URL under the auto label.
			streamArgs.IngestsRemove(Parent.AutoIngestLabel);

			if (string.IsNullOrEmpty(streamArgs.RtmpUrl))
			{
				streamArgs.IngestsRemove(Parent.AutoIngestLabel);
			}
			else
			{
				streamArgs.Ingests[Parent.AutoIngestLabel] = streamArgs.RtmpUrl;
			}

			Parent.WriteLogLine(null);
			Parent.WriteLogLine(string.Format("Ingest Test - {0}", GalnenorProps.MenuName));
			Parent.WriteLogLine(Parent.GetLocalizedText("BwTester_Autosel"));
		}


		public override void OnGetBestLocationElapsed(StartStreamArgs streamArgs)
		{

			base.OnGetBestLocationElapsed(streamArgs);
			
			// this is so we don't show this message more than once.
			if (!streamArgs.xsplitbwtest && streamArgs.AutoIngestElapsedTime >= (streamArgs.AutoIngestTime - 250))
			{
				string bestServer = string.Format(Parent.GetLocalizedText("BroadcastStatus_BestServerFound"), string.Format(": {0} - {1}", streamArgs.AutoIngestName, streamArgs.Channel.DisplayName));
				Parent.SetBroadcastStatusText("BroadcastStatus_BestServerFound", bestServer);
			}
		}

		public override void OnAfterGetBestLocationAsync(ref StartStreamArgs streamArgs)
		{
			base.OnAfterGetBestLocationAsync(ref streamArgs);

			if (streamArgs.xsplitbwtest)
			{
				//avoid modifying channel config
				return;
			}

			var channel = streamArgs.Channel;
			if ("srt".Equals(channel.ServiceType))
			{
				//returned url will use rtmp, we need to replace it
				var srtUrl = new UriBuilder(channel.ServerUrl);
				var preferredSrtUrl = new Uri(streamArgs.AutoIngestUrl);
				srtUrl.Host = preferredSrtUrl.Host;
				streamArgs.AutoIngestUrl = channel.ServerUrl = srtUrl.ToString();
			}
		}

		internal void DeauthorizeAndSave()
		{
			// Saving after Deauthorize clears Username, so SaveUserData writes null to every
			// stored token field and wipes the profile.
			Deauthorize();
			SaveUserData();
			Username = null;
		}

		internal void Deauthorize()
		{
			AccessTokenJson = null;
			Username = null;
		}

		internal void ToggleAuthorization(IWin32Window caller)
		{
			if (HasSavedAuthorization)
			{
				DeauthorizeAndSave();
			}
			else
			{
				AuthorizeAndSave(caller);
			}
		}

		/// <summary>
		/// ExternalAuth runs the web authorization flow and reports success through its out
		/// parameter. It is disposed before the result is returned.
		/// </summary>
		bool AuthorizeAndSave(IWin32Window caller)
		{
			bool ret;
			using (var auth = new ExternalAuth())
			{
				auth.DoAuthProc(this, Parent, Parent.Host, Api.WebServerAuthUrl, out ret);
			}
			return ret;
		}

		internal bool ProcessAuthResult(string param)
		{
			// Only JSON object payloads are handled; anything else returns false without a
			// message. A present code returns true whatever the exchange yields.
			if (param.StartsWith("{"))
			{
				OAuthResultXbcBeta resultObj = param.FromJson<OAuthResultXbcBeta>();
				if (!string.IsNullOrEmpty(resultObj.code))
				{
					ExchangeOAuthCodeToToken(resultObj.code);
					return true;
				}
				//empty content means cancel authorization
				Parent.ShowError(resultObj != null && !string.IsNullOrEmpty(resultObj.error) ?
					resultObj.error :
					Parent.GetLocalizedText("msgAPIError"));
			}
			return false;
		}


		private void doPostAuthProc()
		{
			// The profile must be fetched first so Username is set before it is copied to Channel
			// and saved. With an empty Username, SaveUserData would store nulls.
			GetUserProfile();
			Channel.Username = this.Username;
			SaveUserData();
		}

		public GalnenorProfile UserProfile { get; private set; }

		private void GetUserProfile()
		{
			UserProfile = Api.GetProfileFromAccessToken(AccessTokenJson);
			if (UserProfile != null)
			{
				this.Username = UserProfile.username;
			}
		}

		public override string ExchangeOAuthCodeToToken(string code)
		{
			// Cleared first so that a failed exchange leaves no stale token.
			AccessTokenJson = null;
			if (!string.IsNullOrEmpty(code))
			{
				if (GetAccessToken(code))
				{
					if (Channel == null)
					{
						Channel = new Channel();
					}
					doPostAuthProc();
					// A token object is returned only for a profile with a username and a non-zero
					// id. Its storageId is itself a JSON string of StorageIdObj, which
					// GetTokenDetails3 later parses.
					if (UserProfile != null && !string.IsNullOrEmpty(UserProfile.username) && UserProfile.id != 0)
					{
						return new SplitMediaLabs.Xsplit.AddinFramework.Classes.XbcConfigTokenObject()
						{
							token = AccessTokenJson.access_token,
							username = this.Username,
							storageId = new StorageIdObj() { userId = UserProfile == null ? null : UserProfile.id.ToString(), username = this.Username }.ToJson()
						}.ToJson();
					}
				}
			}
			return null;
		}

		/// <summary>
		/// JSON shape of the storageId handed out by ExchangeOAuthCodeToToken and read back by
		/// GetTokenDetails3.
		/// </summary>
		[Serializable]
		class StorageIdObj
		{
			public string userId;
			public string username;
		}

		/// <summary>
		/// Reverses ExchangeOAuthCodeToToken. It parses the storage id, reloads stored tokens,
		/// fetches the profile, and answers only when the stored userId equals the current profile
		/// id. Malformed JSON, an empty Username (which makes LoadTokenCredentials clear the token)
		/// or an id mismatch all yield null.
		/// </summary>
		public override string GetTokenDetails3(string id)
		{
			if (!string.IsNullOrEmpty(id))
			{
				StorageIdObj credsObj = null;
				try
				{
					credsObj = id.FromJson<StorageIdObj>();
				}
				catch
				{

				}
				if (credsObj != null && !string.IsNullOrEmpty(credsObj.username) && !string.IsNullOrEmpty(credsObj.userId))
				{
					if (Channel == null)
					{
						Channel = new Channel();
					}
					LoadTokenCredentials();
					if (AccessTokenJson != null)
					{
						GetUserProfile();
						if (UserProfile != null && credsObj.userId.Equals(UserProfile.id.ToString()))
						{
							return new SplitMediaLabs.Xsplit.AddinFramework.Classes.XbcConfigTokenObject()
							{
								token = AccessTokenJson.access_token,
								username = Username,
								storageId = id
							}.ToJson();
						}
					}
				}
			}
			return null;
		}

		bool GetAccessToken(string code)
		{
			// Returns true whenever the Api call completes without throwing. Failures are logged
			// and shown with a help link built from the exception.
			bool res = false;
			try
			{
				AccessTokenJson = Api.GetAccessTokenFromCode(code);
				res = true;
			}
			catch (Exception ex)
			{
				// The first line is the plain message, the second a help link written as
				// [url](url) with the same URL twice.
				var msg = string.Format("{1}{0}{2}",
					Environment.NewLine,
					"An error is preventing you from authenticating.",
					string.Format("Please read this blog post to get help: [{0}]({0})", SplitMediaLabs.Xsplit.AddinFramework.Utils.GetBlogUrlForException(ex)));
				ex.LogException("An error is preventing you from authenticating.");
				Parent.ShowError(msg, "Failure getting auth token.", null, MessageBoxIcon.Error);
			}
			return res;
		}

		public override bool GetRtmp(out string rtmpUrl, out string streamName)
		{
			// For SRT channels streamName is always null and the URL comes from the cached stream
			// key, with its host swapped for the preferred server when one is set. The final URL
			// is written back to RtmpUrl and ServerUrl, and success means a non-empty URL.
			if ("srt".Equals(Channel.ServiceType))
			{
				rtmpUrl = null;
				streamName = null;
				GetChannels();
				if (StreamKeyObject == null)
				{
					Channel.ServerUrl = null;
				}
				else
				{
					//srt allows periods and dashes in the stream name
					//after replacing url properly it become part of the ip address,
					//that's the reason it won't be validated here and msgInvalidStreamNameOrServiceKey with a . or - char at the end of the name
					//the app would be able to show the correct message when the user tries to stream.
					rtmpUrl = StreamKeyObject.srtUrl;
					if (!string.IsNullOrEmpty(Channel.PreferredRtmpUrl))
					{
						//we want to reuse the stream key in srt url, but use xsplit's preferred server
						var newUrl = new UriBuilder(rtmpUrl);
						var preferredSrtUrl = new Uri(Channel.PreferredRtmpUrl);
						newUrl.Host = preferredSrtUrl.Host;
						Channel.PreferredRtmpUrl = rtmpUrl = newUrl.ToString();
					}
					Channel.RtmpUrl = Channel.ServerUrl = rtmpUrl;
				}

				return !string.IsNullOrEmpty(rtmpUrl);
			}

			streamName = Channel.StreamName;

			var autoSelect = IsAutoSelectLocation(Channel);

			// Auto-selection returns the "dummy" placeholder; otherwise the preferred URL wins
			// over RtmpUrl when non-empty.
			rtmpUrl = autoSelect ? "dummy" :
				string.IsNullOrEmpty(Channel.PreferredRtmpUrl) ?
				Channel.RtmpUrl : Channel.PreferredRtmpUrl;

			if (autoSelect && string.IsNullOrEmpty(rtmpUrl))
			{
				return false;
			}

			// During a bandwidth test started from StartStream with the new test enabled, a
			// missing stream name is accepted.
			if (_BwTestFromStartStream && Parent.Host.UseNewBWTest())
			{
				return true;
			}

			return !string.IsNullOrEmpty(rtmpUrl) && !string.IsNullOrEmpty(streamName);
		}

		/// <summary>
		/// Stored credentials are loaded before the base call so later checks see the persisted
		/// token.
		/// </summary>
		public override bool GetRtmp(StartStreamArgs streamArgs)
		{
			bool res = true;
			bool deauth = false;

			//get from saved credentials, we don't need GetAccessToken anymore
			LoadTokenCredentials();

			// The finally block resets the flag even when the base call throws, so later plain
			// GetRtmp calls do not keep bandwidth-test behaviour.
			_BwTestFromStartStream = streamArgs.xsplitbwtest;
			try
			{
				if (!base.GetRtmp(streamArgs))
				{
					res = false;
				}
			}
			finally
			{
				_BwTestFromStartStream = false;
			}

			//it's not enough to call RefreshAuthorization(), the user is never notified to log in again.
			//this way the user can get asked to login again,
			//even though the expired credentials where loaded from persistent storage.
			if (!HasSavedAuthorization)
			{
				streamArgs.Exception = new ShowMessageException(Parent.GetLocalizedText("msgAuthExpiredOrInvalid"));
				res = false;
				deauth = true;
			}

			if (!res)
			{
				if (deauth)
				{
					streamArgs.Channel.Password = null;
				}

				//bw test usually doesn't show error messages
				if (streamArgs.Exception == null)
				{
					streamArgs.Exception = new HandledException("");
				}
				return false;
			}
			return res;
		}

		/// <summary>
		/// Returns false with avgSendBytesPerSec 0 when the host raises a COMException. The other
		/// three figures are only logged.
		/// </summary>
		static bool GetBwStats(IAddinHost host, out long avgSendBytesPerSec)
		{
			var ret = false;
			long bytesPerSec = 0, lastSendBytesPerSec = 0, minSendBytesPerSec = 0;
			avgSendBytesPerSec = 0;
			try
			{
				host.GetBWStats(ref bytesPerSec, ref lastSendBytesPerSec, ref minSendBytesPerSec, ref avgSendBytesPerSec);
				Utility.WriteToDebugView(string.Format("[BwTester2]GetStats LastSendBytesPerSec={0} :: AvgSendBytesPerSec={1}", lastSendBytesPerSec, avgSendBytesPerSec));
				ret = true;
			}
			catch (COMException)
			{
				Utility.WriteToDebugView("[BwTester2]GetStats COM error");
				//mostly Operation not supported.
			}
			return ret;
		}



		/// <summary>
		/// Requires Username: without it, the stored profile is wiped and AccessTokenJson is left
		/// null. Otherwise it reads the seven token fields under the same keys SaveUserData writes,
		/// keyed by Parent.ProfileId.
		/// </summary>
		internal void LoadTokenCredentials()
		{
			if (string.IsNullOrEmpty(Username))
			{
				DeauthorizeAndSave();
				return;
			}
			Utility.WriteToDebugView(string.Format("Loading {0} profile for user: {1}", GalnenorProps.ServiceName, Username));

			if (AccessTokenJson == null)
			{
				AccessTokenJson = new AuthToken();
			}
			AccessTokenJson.access_token = Parent.GetProfileData<string>(Parent.ProfileId, "access_token");
			AccessTokenJson.expires = Parent.GetProfileData<int>(Parent.ProfileId, "expires");
			AccessTokenJson.expires_in = Parent.GetProfileData<int>(Parent.ProfileId, "expires_in");
			AccessTokenJson.refresh_token = Parent.GetProfileData<string>(Parent.ProfileId, "refresh_token");
			AccessTokenJson.scope = Parent.GetProfileData<string>(Parent.ProfileId, "scope");
			AccessTokenJson.token_type = Parent.GetProfileData<string>(Parent.ProfileId, "token_type");
			AccessTokenJson.refreshTokenExpiresEpoch = Parent.GetProfileData<int>(Parent.ProfileId, "refreshTokenExpiresEpoch");
		}

		/// <summary>
		/// Every field stays null unless Username is set, so saving without a user clears the
		/// stored tokens. uid is always written as null.
		/// </summary>
		internal void SaveUserData()
		{
			object accessToken = null;
			object expires = null;
			object expiresIn = null;
			object refreshToken = null;
			object scope = null;
			object tokenType = null;
			object refreshTokenExpiresEpoch = null;
			object uid = null;

			if (!string.IsNullOrEmpty(Username))
			{
				accessToken = AccessTokenJson.access_token;
				expires = AccessTokenJson.expires;
				expiresIn = AccessTokenJson.expires_in;
				refreshToken = AccessTokenJson.refresh_token;
				scope = AccessTokenJson.scope;
				tokenType = AccessTokenJson.token_type;
				refreshTokenExpiresEpoch = AccessTokenJson.refreshTokenExpiresEpoch;
			}

			Utility.WriteToDebugView(string.Format("Saving {0} profile for user: {1}", GalnenorProps.ServiceName, Username));
			Parent.SetProfileData(Parent.ProfileId, "access_token", accessToken);
			Parent.SetProfileData(Parent.ProfileId, "expires", expires);
			Parent.SetProfileData(Parent.ProfileId, "expires_in", expiresIn);
			Parent.SetProfileData(Parent.ProfileId, "refresh_token", refreshToken);
			Parent.SetProfileData(Parent.ProfileId, "scope", scope);
			Parent.SetProfileData(Parent.ProfileId, "token_type", tokenType);
			Parent.SetProfileData(Parent.ProfileId, "refreshTokenExpiresEpoch", refreshTokenExpiresEpoch);
			Parent.SetProfileData(Parent.ProfileId, "uid", uid);
		}

		#region RTMPTRACK

		/// <summary>
		/// The flag is raised before the base hook runs.
		/// </summary>
		public override void OnBefogalneNorStop(StartStreamArgs streamArgs)
		{
			streamStopSignaled = true;
			base.OnBefogalneNorStop(streamArgs);
		}

		#endregion RTMPTRACK
	}
}
