// Replaces Rebex's HTTP types, HttpRequestCreator, HttpRequest, HttpResponse and WebClient (written from
// the engine's callers, not from the maker's code). Hands on to System.Net (HttpWebRequest, WebClient,
// WebProxy, ServicePointManager for the TLS versions).
using System;
using System.IO;
using System.Net;

namespace Rebex.Net
{
    public class HttpSettings
    {
        public TlsVersion SslAllowedVersions { get; set; } = TlsVersion.TLS12;
    }

    public class HttpRequestCreator
    {
        public HttpSettings Settings { get; } = new HttpSettings();

        public Proxy Proxy { get; set; }

        public HttpRequest Create(string uri)
        {
            // Each call sets the process-wide ServicePointManager.SecurityProtocol, so the allowed
            // TLS versions then apply to every System.Net connection in the process. Rebex instead
            // negotiates TLS in its own stack for each request.
            SecurityProtocolType protocols = 0;
            if (Settings.SslAllowedVersions.HasFlag(TlsVersion.TLS10)) protocols |= SecurityProtocolType.Tls;
            if (Settings.SslAllowedVersions.HasFlag(TlsVersion.TLS11)) protocols |= SecurityProtocolType.Tls11;
            if (Settings.SslAllowedVersions.HasFlag(TlsVersion.TLS12)) protocols |= SecurityProtocolType.Tls12;
            if (protocols != 0)
                ServicePointManager.SecurityProtocol = protocols;

            var request = (HttpWebRequest)WebRequest.Create(uri);
            if (Proxy != null)
                request.Proxy = Proxy.ToWebProxy();
            return new HttpRequest(request);
        }
    }

    /// <summary>A WebRequest (the callers cast to it) over HttpWebRequest.</summary>
    public class HttpRequest : WebRequest
    {
        readonly HttpWebRequest _request;

        internal HttpRequest(HttpWebRequest request) { _request = request; }

        public string Accept
        {
            get => _request.Accept;
            set => _request.Accept = value;
        }

        public override string Method { get => _request.Method; set => _request.Method = value; }
        public override string ContentType { get => _request.ContentType; set => _request.ContentType = value; }
        public override long ContentLength { get => _request.ContentLength; set => _request.ContentLength = value; }
        public override int Timeout { get => _request.Timeout; set => _request.Timeout = value; }
        public override Uri RequestUri => _request.RequestUri;

        public override Stream GetRequestStream() => _request.GetRequestStream();

        /// <summary>Returns an HttpResponse; an HTTP error status throws a WebException as usual.</summary>
        public override WebResponse GetResponse() => new HttpResponse((HttpWebResponse)_request.GetResponse());
    }

    public class HttpResponse : WebResponse
    {
        readonly HttpWebResponse _response;

        internal HttpResponse(HttpWebResponse response) { _response = response; }

        public override Stream GetResponseStream() => _response.GetResponseStream();

        public override void Close() => _response.Close();
    }

    /// <summary>Rebex.Net.WebClient over System.Net.WebClient.</summary>
    public class WebClient : IDisposable
    {
        readonly System.Net.WebClient _client = new System.Net.WebClient();

        public WebHeaderCollection Headers => _client.Headers;

        public ICredentials Credentials
        {
            get => _client.Credentials;
            set => _client.Credentials = value;
        }

        public byte[] UploadData(string address, byte[] data) => _client.UploadData(address, data);

        public void Dispose() => _client.Dispose();
    }
}
