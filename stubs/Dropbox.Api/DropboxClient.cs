// Stand-in for the Dropbox.Api SDK (Dropbox's .NET SDK, not available here), with only the members
// DDCDropBox calls. It makes real HTTP calls: to the base URL in the environment variable
// DROPBOX_API_URL when that is set (e.g. http://127.0.0.1:8765, the Dropbox stand-in server),
// otherwise to https://api.dropboxapi.com and https://content.dropboxapi.com.
// Every call is done synchronously and handed back as an already completed Task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Dropbox.Api.Files;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dropbox.Api
{
    public class DropboxClient : IDisposable
    {
        public DropboxClient(string oauth2AccessToken) : this(oauth2AccessToken, null, null) { }

        internal DropboxClient(string token, string selectHeader, string selectId)
        {
            Files = new FilesUserRoutes(new DropboxHttp(token, selectHeader, selectId));
        }

        public FilesUserRoutes Files { get; }

        public void Dispose() { }
    }

    public class DropboxTeamClient : IDisposable
    {
        private readonly string token;

        public DropboxTeamClient(string oauth2AccessToken) { token = oauth2AccessToken; }

        // Requests of the returned client carry Dropbox-API-Select-Admin (none when the id is null).
        public DropboxClient AsAdmin(string adminTeamMemberId)
        {
            return new DropboxClient(token, "Dropbox-API-Select-Admin", adminTeamMemberId);
        }

        public void Dispose() { }
    }

    // Raised (inside the faulted Task) for a non-2xx answer; Message is the error_summary.
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    internal class DropboxHttp
    {
        private readonly string token, selectHeader, selectId;

        internal DropboxHttp(string token, string selectHeader, string selectId)
        {
            this.token = token; this.selectHeader = selectHeader; this.selectId = selectId;
        }

        private static string BaseUrl(string host)
        {
            string over = Environment.GetEnvironmentVariable("DROPBOX_API_URL");
            return string.IsNullOrEmpty(over) ? "https://" + host : over.TrimEnd('/');
        }

        // JSON with non-ASCII escaped as \uXXXX, as HTTP headers need.
        internal static string AsciiJson(JObject o)
        {
            var sw = new StringWriter();
            using (var w = new JsonTextWriter(sw) { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }) o.WriteTo(w);
            return sw.ToString();
        }

        // RPC call on api.dropboxapi.com: JSON body in, JSON body out.
        internal JObject Rpc(string route, JObject arg)
        {
            WebHeaderCollection h;
            byte[] body = Post(BaseUrl("api.dropboxapi.com") + route, null, Encoding.UTF8.GetBytes(arg.ToString(Formatting.None)), out h);
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        // Content-download call on content.dropboxapi.com: argument in Dropbox-API-Arg, result in the
        // dropbox-api-result header, file bytes in the body.
        internal byte[] Download(string route, JObject arg, out JObject result)
        {
            WebHeaderCollection h;
            byte[] body = Post(BaseUrl("content.dropboxapi.com") + route, AsciiJson(arg), null, out h);
            string r = h["Dropbox-API-Result"];
            result = string.IsNullOrEmpty(r) ? new JObject() : JObject.Parse(r);
            return body;
        }

        private byte[] Post(string url, string apiArg, byte[] json, out WebHeaderCollection respHeaders)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.AllowAutoRedirect = false;
            req.ServicePoint.Expect100Continue = false;
            req.Headers["Authorization"] = "Bearer " + token;
            if (selectHeader != null && selectId != null) req.Headers[selectHeader] = selectId;
            if (apiArg != null) req.Headers["Dropbox-API-Arg"] = apiArg;
            if (json != null) req.ContentType = "application/json";
            byte[] data = json ?? new byte[0];
            req.ContentLength = data.Length;
            using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);

            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException wex) when (wex.Response is HttpWebResponse r) { resp = r; }
            using (resp)
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                int status = (int)resp.StatusCode;
                respHeaders = resp.Headers;
                if (status >= 200 && status < 300) return ms.ToArray();
                string text = Encoding.UTF8.GetString(ms.ToArray());
                string summary = null;
                try { summary = (string)JObject.Parse(text)["error_summary"]; } catch (JsonException) { }
                throw new ApiException(summary ?? (text.Length > 0 ? text : status + " " + resp.StatusDescription));
            }
        }
    }
}
