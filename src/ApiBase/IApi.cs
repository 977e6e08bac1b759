/*
 * Provides the plumbing for a service's HTTP API. GET and POST both go through one private method,
 * which encodes the query pairs, puts the headers on a new web client and hands the reply text to
 * the subclass's Deserialize. Subclasses choose the web client, decide whether an HTTP error reply
 * is read as a normal response, and may change the debug line. Timeout and ShowDebugMessages are
 * read on each request, so a change applies from the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SplitMediaLabs.Xsplit.AddinFramework;
using XSplit.CommonUtils;

namespace Galnenor.ApiBase
{
    public enum HttpRequestType
    {
        Get,
        Post
    }

    /// <summary>
    /// Base of a service's HTTP API: sends GET and form POST requests through a preset web client
    /// and deserializes the replies.
    /// </summary>
    public abstract class IApi
    {
        /// <summary>
        /// Used only as the category of the debug-view line.
        /// </summary>
        private readonly string serviceName;

        protected IApi(string serviceName, string apiAddress, bool debug)
        {
            this.serviceName = serviceName;
            ShowDebugMessages = debug;
        }

        /// <summary>
        /// Request timeout in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// When true, each request is written to the debug view before it is sent.
        /// </summary>
        public bool ShowDebugMessages { get; set; }

        /// <summary>
        /// Sends the queries as an url-encoded form body.
        /// </summary>
        public T SendPostRequest<T>(string url, IDictionary<string, string> queries, IDictionary<string, string> headers)
        {
            return SendRequest<T>(url, queries, headers, HttpRequestType.Post);
        }

        /// <summary>
        /// Sends the queries in the query string.
        /// </summary>
        public T SendGetRequest<T>(string url, IDictionary<string, string> queries, IDictionary<string, string> headers)
        {
            return SendRequest<T>(url, queries, headers, HttpRequestType.Get);
        }

        private T SendRequest<T>(string url, IDictionary<string, string> queries, IDictionary<string, string> headers, HttpRequestType requestType)
        {
            // Each key and value is percent-encoded, and a null value becomes empty. For example,
            // {"a b": "x&y", "c": null} gives "a%20b=x%26y&c=". Null queries give an empty string.
            var query = string.Join("&", (queries ?? new Dictionary<string, string>())
                .Select(kvp => Uri.EscapeDataString(kvp.Key) + "=" + Uri.EscapeDataString(kvp.Value ?? "")));

            string response;
            // A new client is made for each request and disposed once the reply is read, so
            // headers set here do not carry over to later requests.
            using (var webClient = GetPresetWebClient())
            {
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        webClient.Headers[header.Key] = header.Value;
                    }
                }

                if (ShowDebugMessages)
                {
                    // The debug line shows the queries as given, not the encoded text that is
                    // sent.
                    WriteHttpRequestToDebug(url, queries, requestType);
                }

                try
                {
                    response = requestType == HttpRequestType.Post
                        ? webClient.UploadString(url, "POST", query)
                        : webClient.DownloadString(query.Length == 0 ? url : url + (url.Contains("?") ? "&" : "?") + query);
                }
                catch (WebException e)
                {
                    // The service's error reply is handled as a normal response when the subclass
                    // accepts it.
                    if (!TryHandleWebException(e, out response))
                    {
                        // A bare throw keeps the original stack trace when the subclass does not
                        // accept the error reply.
                        throw;
                    }
                }
            }

            // Gets either the normal reply or an error reply accepted by TryHandleWebException,
            // and returns the result as is, even null; only TryParseResponse rejects a null
            // result.
            return Deserialize<T>(response);
        }

        /// <summary>
        /// The subclass's text-to-T conversion, shared by SendRequest and TryParseResponse.
        /// </summary>
        protected abstract T Deserialize<T>(string s);

        protected virtual WebClient GetPresetWebClient()
        {
            // Timeout is read each time a client is made, so a changed value applies from the next
            // request.
            return new TimedWebClient(Timeout);
        }

        protected virtual bool TryHandleWebException(WebException e, out string response)
        {
            // By default no error reply is accepted, so every WebException leaves SendRequest.
            response = null;
            return false;
        }

        protected virtual void WriteHttpRequestToDebug(string request, IDictionary<string, string> queries, HttpRequestType requestType)
        {
            // Null queries show as an empty string in the line.
            Utility.WriteToDebugView(string.Format("{0} {1} {2}", requestType, request,
                queries == null ? "" : queries.ToString("&", "=")), serviceName);
        }

        /// <summary>
        /// Throws when the text does not deserialize to T.
        /// </summary>
        protected T TryParseResponse<T>(string s)
        {
            var result = Deserialize<T>(s);
            // A reply that deserializes to null becomes an ArgumentException that names the
            // expected type.
            if (result == null)
            {
                throw new ArgumentException("The response is not a " + typeof(T).Name);
            }
            return result;
        }
    }
}
