// Stands in for the Galnenor.io service, which can't be had here: sign-in (the stand-in approves the
// data file's account at once), single-use codes, access and refresh tokens with expiry, the
// profile, the stream key and the ingest servers, all worked out from data.json.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GalnenorService
{
    public class ServiceData
    {
        public string clientId, clientSecret, scope;
        public int codeLifetime, accessTokenLifetime, refreshTokenLifetime;
        public Account account;
        public List<Server> servers;
    }

    public class Account
    {
        public int id;
        public string username, email, streamKey, srtUrl;
    }

    public class Server
    {
        public int id;
        public string name, url, rtmpUrl;
    }

    public class Service : IDisposable
    {
        private class Grant
        {
            public long Expires;
            public string RedirectUri;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly ServiceData data;
        private readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> refreshTokens = new Dictionary<string, Grant>();

        private Service(string prefix, ServiceData data)
        {
            listener.Prefixes.Add(prefix);
            this.data = data;
        }

        /// <summary>
        /// Serves on prefix (e.g. "http://127.0.0.1:8901/") with the data file beside the program.
        /// </summary>
        public static Service Start(string prefix)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            var service = new Service(prefix, new JavaScriptSerializer().Deserialize<ServiceData>(File.ReadAllText(path)));
            service.listener.Start();
            new Thread(service.Serve) { IsBackground = true }.Start();
            return service;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var status = 200;
            object reply;
            lock (codes)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "GET /login":
                        reply = Login(request.QueryString, response, now, ref status);
                        break;
                    case "POST /oauth/token":
                        reply = Token(request, now, ref status);
                        break;
                    case "GET /v2/user/profile":
                        reply = Authorized(request, now, ref status)
                            ?? new { data.account.id, data.account.username, data.account.email };
                        break;
                    case "GET /v2/user/streamKey":
                        reply = Authorized(request, now, ref status)
                            ?? new { data.account.streamKey, data.account.srtUrl };
                        break;
                    case "GET /v2/server/all":
                        reply = data.servers;
                        break;
                    default:
                        status = 404;
                        reply = Error("not_found", "No such resource");
                        break;
                }
            }
            response.StatusCode = status;
            if (reply != null)
            {
                var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                response.ContentType = "application/json; charset=utf-8";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        /// <summary>
        /// Redirects to redirect_uri with a new code, or with an error for a wrong client or
        /// response type; state goes back as it came.
        /// </summary>
        private object Login(NameValueCollection query, HttpListenerResponse response, long now, ref int status)
        {
            var redirectUri = query["redirect_uri"];
            if (!Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute))
            {
                status = 400;
                return Error("invalid_request", "redirect_uri is missing or not absolute");
            }
            string answer;
            if (query["client_id"] != data.clientId)
            {
                answer = "error=unauthorized_client";
            }
            else if (query["response_type"] != "code")
            {
                answer = "error=unsupported_response_type";
            }
            else
            {
                var code = NewSecret();
                codes[code] = new Grant { Expires = now + data.codeLifetime, RedirectUri = redirectUri };
                answer = "code=" + code;
            }
            var state = query["state"];
            response.RedirectLocation = redirectUri + (redirectUri.Contains("?") ? "&" : "?") + answer
                + (state == null ? "" : "&state=" + Uri.EscapeDataString(state));
            status = 302;
            return null;
        }

        private object Token(HttpListenerRequest request, long now, ref int status)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            var client = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) : null;
            if (client != data.clientId + ":" + data.clientSecret)
            {
                status = 401;
                return Error("invalid_client", "Client authentication failed");
            }

            string body;
            using (var reader = new StreamReader(request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            var form = body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Decode(pair[0]), pair => pair.Length > 1 ? Decode(pair[1]) : "");
            string grantType, value;
            form.TryGetValue("grant_type", out grantType);
            Grant grant;
            status = 400;
            switch (grantType)
            {
                case "authorization_code":
                    form.TryGetValue("redirect_uri", out value);
                    if (!Take(codes, form, "code", now, out grant) || grant.RedirectUri != value)
                    {
                        return Error("invalid_grant", "The code is unknown, used, expired or for another redirect_uri");
                    }
                    break;
                case "refresh_token":
                    if (!Take(refreshTokens, form, "refresh_token", now, out grant))
                    {
                        return Error("invalid_grant", "The refresh token is unknown, used or expired");
                    }
                    break;
                default:
                    return Error("unsupported_grant_type", "grant_type must be authorization_code or refresh_token");
            }

            status = 200;
            var accessToken = NewSecret();
            var refreshToken = NewSecret();
            accessTokens[accessToken] = new Grant { Expires = now + data.accessTokenLifetime };
            refreshTokens[refreshToken] = new Grant { Expires = now + data.refreshTokenLifetime };
            return new Dictionary<string, object>
            {
                { "access_token", accessToken },
                { "token_type", "Bearer" },
                { "expires_in", data.accessTokenLifetime },
                { "expires", accessTokens[accessToken].Expires },
                { "refresh_token", refreshToken },
                { "refreshTokenExpiresEpoch", refreshTokens[refreshToken].Expires },
                { "scope", data.scope }
            };
        }

        /// <summary>
        /// Removes the code or token named by the form's key, so it serves once; true while it had
        /// not expired.
        /// </summary>
        private static bool Take(Dictionary<string, Grant> grants, Dictionary<string, string> form, string key, long now, out Grant grant)
        {
            string value;
            grant = null;
            return form.TryGetValue(key, out value) && grants.TryGetValue(value, out grant) && grants.Remove(value) && grant.Expires > now;
        }

        /// <summary>
        /// Null for a live bearer token; otherwise the 401 error.
        /// </summary>
        private object Authorized(HttpListenerRequest request, long now, ref int status)
        {
            var parts = (request.Headers["Authorization"] ?? "").Split(' ');
            Grant grant;
            if (parts.Length == 2 && parts[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase)
                && accessTokens.TryGetValue(parts[1], out grant) && grant.Expires > now)
            {
                return null;
            }
            status = 401;
            return Error("invalid_token", "The access token is missing, unknown or expired");
        }

        private static object Error(string error, string description)
        {
            return new { error, error_description = description };
        }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private static string NewSecret()
        {
            var bytes = new byte[24];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
