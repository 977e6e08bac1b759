/*
 * Wraps the remote REST service behind static helpers. A single private ApiImpl instance, built on
 * the IApi base class, performs the OAuth code exchange, the token refresh and the profile fetch.
 * The static methods then turn its JSON replies into AuthToken and GalnenorProfile objects. Token
 * requests authenticate the client with an HTTP Basic header. Profile requests and CallMethod send
 * the access token as an Authorization header instead. Every request path turns an
 * ArgumentException into an ApiException wrapping a ReceiveFailure WebException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;
using XSplit.CommonUtils;
using Galnenor.ApiBase;
using Galnenor.Properties;
using SplitMediaLabs.Xsplit.AddinFramework;
using SplitMediaLabs.Xsplit.AddinFramework.Classes;

namespace Galnenor
{
    internal class Api
    {
        private static string ClientId = Resources.ClientId;
        private static string ClientSecret = Resources.ClientSecret;
        private static string RedirectUrl = StaticClass.PluginAuthCallbackUrl;

        /// <summary>
        /// Forwards to the shared ApiImpl, so the flag affects every request made through this
        /// class.
        /// </summary>
        internal static bool ShowDebugMessages
        {
            get { return ApiInstance.ShowDebugMessages; }
            set { ApiInstance.ShowDebugMessages = value; }
        }

        /// <summary>
        /// Single shared client that every static method below delegates to, so the AccessToken it
        /// stores is shared by all callers.
        /// </summary>
        private static readonly ApiImpl ApiInstance = new ApiImpl();

        internal const string BaseProtocol = "https://";
        internal const string WebAddress = "galnenor.io";
        internal const string BaseAddress = "api.galnenor.io";
        /// <summary>
        /// Concatenated at compile time from the protocol, the host and a version path segment;
        /// CallMethod appends a slash and the resource path to it.
        /// </summary>
        internal const string ApiAddress = BaseProtocol + BaseAddress + "/v2";
        internal const int MaxListResponseLimit = 100;

        /// <summary>
        /// Static fields initialize in textual order, so ClientId and RedirectUrl, declared above,
        /// are already set when this string is built.
        /// </summary>
        internal static string WebServerAuthUrl =
            $"{BaseProtocol}{BaseAddress}/login?response_type=code&client_id={ClientId}&redirect_uri={RedirectUrl}";

        private class ApiImpl : IApi
        {
            public ApiImpl():this(false) 
            { 
            }

            /// <summary>
            /// The default constructor passes false for debug; every instance gets a Timeout of
            /// 10000 on the base class.
            /// </summary>
            public ApiImpl(bool debug) : base(GalnenorProps.ServiceName, ApiAddress, debug) 
            {
                Timeout = 10000;
            }

            /// <summary>
            /// CallMethod sets AccessToken, and GetPresetWebClient reads it when preparing web
            /// clients.
            /// </summary>
            public string AccessToken { get; set; }
            public string TokenType { get; set; }
            public string UserId { get; set; }

            /// <summary>
            /// Exchanges an authorization code for tokens by POSTing code, redirect_uri and
            /// grant_type as form fields. The client authenticates with a Basic header holding the
            /// Base64 of "clientId:clientSecret" in UTF-8; for id "a" and secret "b" the header is
            /// "Basic YTpi".
            /// </summary>
            public AuthTokenJson GetAccessTokenFromCode(string code)
            {
                var requestHeaders = new Dictionary<string, string> {
                    {"Content-Type", "application/x-www-form-urlencoded"},
                    { "Authorization", $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret))}" }
                };

                var queries = new Dictionary<string, string> {
                    {"code", code},
                    {"redirect_uri", RedirectUrl},
                    {"grant_type", "authorization_code"}
                };

                try
                {
                    // The token endpoint sits at the host root, not under the versioned
                    // ApiAddress.
                    return SendPostRequest<AuthTokenJson>($"{BaseProtocol}{BaseAddress}/oauth/token", queries, requestHeaders);
                }
                catch (ArgumentException aex)
                {
                    // An ArgumentException is treated as an unreadable reply: it is logged, then
                    // reported as a ReceiveFailure WebException inside an ApiException with an
                    // empty message.
                    Utility.WriteException(aex);
                    throw new ApiException("", new WebException("The remote server returned an unexpected response.", aex,
                        WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    // Every other exception becomes the inner exception of a new ApiException, so
                    // callers only need to catch ApiException.
                    throw new ApiException("", e);
                }
            }

            /// <summary>
            /// Same Basic-authenticated POST to the token endpoint, but with grant_type
            /// refresh_token and the stored refresh token. authToken must be non-null, since its
            /// refresh_token is read before the try block.
            /// </summary>
            public AuthTokenJson GetAccessTokenFromRefreshToken(AuthToken authToken)
            {
                var requestHeaders = new Dictionary<string, string> {
                    {"Content-Type", "application/x-www-form-urlencoded"},
                    { "Authorization", $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret))}" }
                };

                var queries = new Dictionary<string, string> {
                    { "refresh_token", authToken.refresh_token },
                    {"grant_type", "refresh_token"}
                };

                try
                {
                    return SendPostRequest<AuthTokenJson>($"{BaseProtocol}{BaseAddress}/oauth/token", queries, requestHeaders);
                }
                catch (ArgumentException aex)
                {
                    Utility.WriteException(aex);
                    throw new ApiException("", new WebException("The remote server returned an unexpected response.", aex,
                        WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiException("", e);
                }
            }

            /// <summary>
            /// Sends a GET with no query parameters. The Authorization header is the token type, a
            /// space, then the access token; for token_type "Bearer" and access_token "abc" it is
            /// "Bearer abc".
            /// </summary>
            public GalnenorProfileJson GetProfileFromAccessToken(AuthToken authToken)
            {
                var requestHeaders = new Dictionary<string, string>
                {
                    { "Authorization", $"{authToken.token_type} {authToken.access_token}" }
                };

                var queries = new Dictionary<string, string>();

                try
                {
                    // Built from the host plus "/v2", which gives the same prefix as ApiAddress.
                    return SendGetRequest<GalnenorProfileJson>($"{BaseProtocol}{BaseAddress}/v2/user/profile", queries, requestHeaders);
                }
                catch (ArgumentException aex)
                {
                    Utility.WriteException(aex);
                    throw new ApiException("", new WebException("The remote server returned an unexpected response.", aex,
                        WebExceptionStatus.ReceiveFailure, null));
                }
                catch (Exception e)
                {
                    throw new ApiException("", e);
                }
            }

            /// <summary>
            /// Sends arguments as a JSON body to ApiAddress + "/" + resourceUri using the given
            /// HTTP method and a Bearer header, then parses a non-empty reply into T. A null or
            /// empty reply yields default(T), e.g. null for a class type. An empty resourceUri or
            /// method throws ArgumentNullException before any request is made.
            /// </summary>
            public T CallMethod<T>(string resourceUri, IDictionary<string, object> arguments, string method, string accessToken)
            {
                if (string.IsNullOrEmpty(resourceUri))
                {
                    throw new ArgumentNullException();
                }
                if (string.IsNullOrEmpty(method))
                {
                    throw new ArgumentNullException();
                }

                var param = MethodObject.Create(method, resourceUri, arguments);

                // Stores the token so clients later built by GetPresetWebClient carry the same
                // Bearer header; the request below passes its own header directly.
                if (AccessToken != accessToken)
                {
                    AccessToken = accessToken;
                }

                try
                {
                    var result = SplitMediaLabs.Xsplit.AddinFramework.Utils.GenerateHttpWebRequestResponse(ApiAddress + "/" + resourceUri, SplitMediaLabs.Xsplit.AddinFramework.Utils.ToJson(arguments), method,
                        null, null, new Dictionary<string, string> { { "Authorization", "Bearer " + accessToken } });
                    return !string.IsNullOrEmpty(result) ? SplitMediaLabs.Xsplit.AddinFramework.Utils.FromJson<T>(result) : default(T);
                }
                catch (ArgumentException aex)
                {
                    Utility.WriteToDebugView("ArgumentException CallMethod :: " + resourceUri + " :: " + method);
                    Utility.WriteException(aex);
                    throw new ApiException("", new WebException("The remote server returned an unexpected response.", aex,
                        WebExceptionStatus.ReceiveFailure, null));
                }
                catch (WebException webex)
                {
                    throw new ApiException("", webex);
                }
            }

            /// <summary>
            /// Base-class hook that parses reply text with the add-in framework's JSON reader, the
            /// same one CallMethod uses.
            /// </summary>
            protected override T Deserialize<T>(string s)
            {
                return SplitMediaLabs.Xsplit.AddinFramework.Utils.FromJson<T>(s);
            }

            /// <summary>
            /// Starts from the base client and forces UTF-8. It adds a Bearer header only when a
            /// token has been stored, reading the field once so the check and the header use the
            /// same value.
            /// </summary>
            protected override WebClient GetPresetWebClient()
            {
                var webClient = base.GetPresetWebClient();
                webClient.Encoding = Encoding.UTF8;

                var accessToken = AccessToken;

                if (!string.IsNullOrEmpty(accessToken))
                {
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
                }

                return webClient;
            }

            /// <summary>
            /// Lets an HTTP error reply still be handled as a response. It returns true with the
            /// raw body only when the failed request has a non-blank body that parses as Response.
            /// With no response object, a blank body or an unparseable body, it returns false and
            /// response stays null.
            /// </summary>
            protected override bool TryHandleWebException(WebException e, out string response)
            {
                response = null;

                if (e.Response == null) { return false; }

                string htmlResponse;
                // Disposing the stream releases the error response body once it has been read into
                // a string.
                using (var stream = e.Response.GetResponseStream())
                {
                    htmlResponse = Utility.GenerateStringFromStream(stream);
                }

                if (htmlResponse != null && htmlResponse.Trim() != "")
                {
                    Utility.WriteToDebugView("WebException response stream: " + htmlResponse);
                    try
                    {
                        // The parse only checks the shape of the body: its result is discarded,
                        // and any exception it throws is swallowed so the method falls through to
                        // false.
                        TryParseResponse<Response>(htmlResponse);
                        response = htmlResponse;
                        return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }

            /// <summary>
            /// Drops client_id, client_secret and code from the logged queries before the base
            /// method writes them.
            /// </summary>
            protected override void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries,
                HttpRequestType requestType)
            {
                if (queries != null && queries.Any())
                {
                    var allQueryKeysToHide = new[] {
                        "client_id",
                        "client_secret",
                        "code"
                    };

                    // ToDictionary builds a new dictionary, so only the logged copy is filtered
                    // and the request's own queries are left unchanged.
                    queries = queries.Where(kvp => !allQueryKeysToHide.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                base.WriteHttpRequestToDebug(request, queries, requestType);
            }

            private class MethodObject
            {
                public string call;
                public object args;

                public static MethodObject Create(string method, string resourceUri, object arguments)
                {
                    // For method "POST" and resourceUri "user/profile" this gives "POST
                    // /user/profile"; an empty method drops both the method and the space, giving
                    // "/user/profile".
                    var call = $"{(string.IsNullOrEmpty(method) ? "" : method + " ")}/{resourceUri}";
                    return new MethodObject
                    {
                        call = call,
                        args = arguments
                    };
                }
            }
        }

        /// <summary>
        /// Caches the current thread's two-letter UI language on first read, e.g. "en" for en-US;
        /// later changes to the culture are not picked up.
        /// </summary>
        public static string Localization => localization ?? (localization = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
        private static string localization;

        /// <summary>
        /// Each static entry point runs the request on the shared ApiImpl and then calls
        /// FromJsonToken. FromJsonToken throws ArgumentException when
        /// ResponseHelper.IsNullOrUnsuccessful flags the reply, and that exception reaches the
        /// caller unwrapped.
        /// </summary>
        public static AuthToken GetAccessTokenFromCode(string code)
        {
            return AuthToken.FromJsonToken(ApiInstance.GetAccessTokenFromCode(code));
        }

        public static AuthToken GetAccessTokenFromRefreshToken(AuthToken authToken)
        {
            return AuthToken.FromJsonToken(ApiInstance.GetAccessTokenFromRefreshToken(authToken));
        }

        public static GalnenorProfile GetProfileFromAccessToken(AuthToken authToken)
        {
            return GalnenorProfile.FromJsonToken(ApiInstance.GetProfileFromAccessToken(authToken));
        }
    }
}
