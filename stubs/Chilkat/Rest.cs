// Stand-in for Chilkat.Rest (Chilkat .NET library, which is paid and not available here): a real
// HTTP client handing on to HttpWebRequest, with only the members DDCDropBox calls.
// Connect fixes where requests go. If the environment variable DROPBOX_API_URL is set
// (e.g. http://127.0.0.1:8765), requests for api.dropboxapi.com and content.dropboxapi.com go to
// that base URL instead; otherwise to https://host:port (http:// when tls is false).
// A 4xx/5xx answer is a received response: LastMethodSuccess is true and the body is returned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Chilkat
{
    public class Rest : IDisposable
    {
        private readonly object sync = new object();
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private string baseUrl;          // set by Connect, e.g. https://api.dropboxapi.com:443
        private bool connected, autoReconnect;
        private byte[] respBody;
        private Encoding respEncoding = Encoding.UTF8;
        private WebHeaderCollection respHeaders;
        private bool pending;            // a response from SendReqNoBody not yet read

        public string LastErrorText { get; private set; } = "";
        public bool LastMethodSuccess { get; private set; }
        public int ConnectFailReason { get; private set; }
        public int ResponseStatusCode { get; private set; }
        public string ResponseStatusText { get; private set; } = "";
        public string ResponseHeader { get; private set; } = "";
        public string LastRequestStartLine { get; private set; } = "";

        public bool Connect(string hostname, int port, bool tls, bool autoReconnect)
        {
            lock (sync)
            {
                this.autoReconnect = autoReconnect;
                connected = false;
                ConnectFailReason = 0;
                string h = (hostname ?? "").Trim().ToLowerInvariant();
                string over = Environment.GetEnvironmentVariable("DROPBOX_API_URL");
                if (!string.IsNullOrEmpty(over) && (h == "api.dropboxapi.com" || h == "content.dropboxapi.com"))
                    baseUrl = over.TrimEnd('/');
                else
                    baseUrl = (tls ? "https://" : "http://") + hostname + ":" + port;
                if (h.Length == 0) return Fail(1, "Connect: empty hostname.");
                Uri u;
                if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out u)) return Fail(5, "Connect: bad URL " + baseUrl);
                // Check that the server can be reached; the requests themselves open their own connections.
                try
                {
                    using (var tcp = new TcpClient())
                    {
                        if (!tcp.ConnectAsync(u.Host, u.Port).Wait(30000)) return Fail(6, "Connect: timed out connecting to " + u.Host + ":" + u.Port);
                    }
                }
                catch (AggregateException ex)
                {
                    var se = ex.InnerException as SocketException;
                    bool dns = se != null && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData);
                    return Fail(dns ? 2 : 7, "Connect: cannot connect to " + u.Host + ":" + u.Port + ": " + (ex.InnerException ?? ex).Message);
                }
                connected = true;
                LastErrorText = "";
                LastMethodSuccess = true;
                return true;
            }
        }

        private bool Fail(int reason, string error)
        {
            ConnectFailReason = reason;
            LastErrorText = error;
            LastMethodSuccess = false;
            return false;
        }

        public bool Disconnect(int maxWaitMs)
        {
            lock (sync) { connected = false; LastMethodSuccess = true; return true; }
        }

        public void Dispose() { Disconnect(0); }

        // A header of the same name (case-insensitive) replaces the old one; headers stay until ClearAllHeaders.
        public bool AddHeader(string name, string value)
        {
            lock (sync)
            {
                int i = headers.FindIndex(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
                var entry = new KeyValuePair<string, string>(name, value ?? "");
                if (i >= 0) headers[i] = entry; else headers.Add(entry);
                return true;
            }
        }

        public bool ClearAllHeaders()
        {
            lock (sync) { headers.Clear(); return true; }
        }

        public string FullRequestString(string httpVerb, string uriPath, string bodyText)
        {
            return Send(httpVerb, uriPath, Encoding.UTF8.GetBytes(bodyText ?? "")) ? BodyText() : null;
        }

        public string FullRequestNoBody(string httpVerb, string uriPath)
        {
            return Send(httpVerb, uriPath, null) ? BodyText() : null;
        }

        public bool FullRequestSb(string httpVerb, string uriPath, StringBuilder requestBody, StringBuilder responseBody)
        {
            return Send(httpVerb, uriPath, Encoding.UTF8.GetBytes(requestBody.GetAsString())) && SetSb(responseBody);
        }

        public bool FullRequestNoBodySb(string httpVerb, string uriPath, StringBuilder responseBody)
        {
            return Send(httpVerb, uriPath, null) && SetSb(responseBody);
        }

        // Sends the request; the status, headers and body are then read with ReadResponseHeader,
        // ReadRespSb or ReadRespBodyStream.
        public bool SendReqNoBody(string httpVerb, string uriPath)
        {
            bool ok = Send(httpVerb, uriPath, null);
            pending = ok;
            return ok;
        }

        public int ReadResponseHeader()
        {
            if (!pending) { NoPending("ReadResponseHeader"); return -1; }
            LastMethodSuccess = true;
            return ResponseStatusCode;
        }

        public bool ReadRespSb(StringBuilder responseBody)
        {
            if (!pending) return NoPending("ReadRespSb");
            pending = false;
            return SetSb(responseBody);
        }

        public bool ReadRespBodyStream(Stream stream, bool autoSetStreamCharset)
        {
            if (!pending) return NoPending("ReadRespBodyStream");
            pending = false;
            try { stream.WriteAll(respBody); }
            catch (Exception ex) { LastErrorText = "ReadRespBodyStream: " + ex.Message; return LastMethodSuccess = false; }
            return LastMethodSuccess = true;
        }

        public string ResponseHdrByName(string name)
        {
            string v = respHeaders?[name];
            LastMethodSuccess = v != null;
            return v;
        }

        private bool NoPending(string method)
        {
            LastErrorText = method + ": no response is waiting to be read (call SendReqNoBody first).";
            return LastMethodSuccess = false;
        }

        private bool SetSb(StringBuilder sb)
        {
            sb.Sb.Clear().Append(BodyText());
            return true;
        }

        private string BodyText() { return respBody == null ? null : respEncoding.GetString(respBody); }

        private bool Send(string verb, string uriPath, byte[] body)
        {
            lock (sync)
            {
                pending = false;
                respBody = null; respHeaders = null;
                ResponseStatusCode = 0; ResponseStatusText = ""; ResponseHeader = "";
                LastRequestStartLine = verb + " " + uriPath + " HTTP/1.1";
                if (baseUrl == null || (!connected && !autoReconnect))
                {
                    LastErrorText = "Not connected: call Connect first.";
                    return LastMethodSuccess = false;
                }
                HttpWebResponse resp = null;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(baseUrl + uriPath);
                    req.Method = verb;
                    req.AllowAutoRedirect = false;
                    req.ServicePoint.Expect100Continue = false;
                    foreach (var kv in headers)
                    {
                        string v = kv.Value;   // sent as given (Mono writes non-ASCII as UTF-8)
                        if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) req.ContentType = v;
                        else if (kv.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) req.Accept = v;
                        else if (kv.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) req.UserAgent = v;
                        else req.Headers[kv.Key] = v;
                    }
                    if (body != null || verb == "POST" || verb == "PUT")
                    {
                        body = body ?? new byte[0];
                        req.ContentLength = body.Length;
                        using (var rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                    }
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException wex) when (wex.Response is HttpWebResponse r) { resp = r; }

                    ResponseStatusCode = (int)resp.StatusCode;
                    ResponseStatusText = resp.StatusDescription;
                    respHeaders = resp.Headers;
                    ResponseHeader = string.Concat(resp.Headers.AllKeys.Select(k => k + ": " + resp.Headers[k] + "\r\n"));
                    respEncoding = Encoding.UTF8;
                    string ct = resp.ContentType ?? "";
                    int cs = ct.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                    if (cs >= 0)
                        try { respEncoding = Encoding.GetEncoding(ct.Substring(cs + 8).Split(';')[0].Trim(' ', '"')); }
                        catch (ArgumentException) { }
                    using (var s = resp.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        respBody = ms.ToArray();
                    }
                    connected = true;
                    LastErrorText = "";
                    return LastMethodSuccess = true;
                }
                catch (Exception ex)
                {
                    LastErrorText = verb + " " + baseUrl + uriPath + " failed: " + ex.Message;
                    return LastMethodSuccess = false;
                }
                finally { resp?.Close(); }
            }
        }
    }
}
