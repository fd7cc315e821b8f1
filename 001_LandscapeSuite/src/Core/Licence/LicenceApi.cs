/*
 * Talks to the licence server. Each call builds a small JSON body by hand, posts it, and turns the
 * reply into an ApiAnswer. Login, move and check-in bodies carry this PC's hashed parts from
 * PcIdentity. AskSubscription carries either the stored token or an email and password. Post turns
 * an HTTP error status into an answer with its parsed body and Code, and turns an exception
 * without a response into Status 0.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LandscapeSuite.Core.Licence
{

   sealed class ApiAnswer
    {
        /// <summary>
        /// Holds the HTTP status code, or 0 when no response arrived at all.
        /// </summary>
        public int Status;                 
        /// <summary>
        /// Taken from the "code" field of the JSON reply, and null when there is none.
        /// </summary>
        public string Code;                
        public string Message;
        public Json.Node Body;

        public bool Ok       { get { return Status >= 200 && Status < 300; } }
        /// <summary>
        /// Licence uses this to tell "offline" apart from a refusal by the server.
        /// </summary>
        public bool Unreached { get { return Status == 0; } }
    }

   static class LicenceApi
    {
        public static string Base
        {
            get
            {
                var o = Environment.GetEnvironmentVariable("LANDSCAPESUITE_LICENCE_API");
                // An environment variable overrides the server. Trailing slashes are trimmed
                // because every path starts with "/".
                return string.IsNullOrWhiteSpace(o) ? "https://api.torviren.example" : o.TrimEnd('/');
            }
        }

        public static ApiAnswer LogIn(string email, string password, PcIdentity pc)
        {
            return Post("/v1/client/login", Creds(email, password, pc));
        }

        public static ApiAnswer MoveHere(string email, string password, PcIdentity pc)
        {
            return Post("/v1/client/unlink-and-use-this-pc", Creds(email, password, pc));
        }

        public static ApiAnswer CheckIn(string licence, PcIdentity pc)
        {
            // Builds a body of the form {"licence":token,"pc":{...}}.
            var sb = new StringBuilder("{");
            Json.Prop(sb, "licence", licence);
            sb.Append("\"pc\":"); PcJson(sb, pc);
            return Post("/v1/client/check-in", sb.Append('}').ToString());
        }

        public static ApiAnswer AskSubscription(string licence, string email, string password)
        {
            var sb = new StringBuilder("{");
            // Example: a non-empty token sends only {"licence":...}. Otherwise the email and
            // password are sent.
            if (!string.IsNullOrEmpty(licence))
            {
                Json.Prop(sb, "licence", licence, false);
            }
            else
            {
                Json.Prop(sb, "email", email);
                Json.Prop(sb, "password", password, false);
            }
            return Post("/v1/client/ask-subscription", sb.Append('}').ToString());
        }

        static string Creds(string email, string password, PcIdentity pc)
        {
            var sb = new StringBuilder("{");
            // The email is trimmed, and null values go out as empty strings.
            Json.Prop(sb, "email", (email ?? "").Trim());
            Json.Prop(sb, "password", password ?? "");
            sb.Append("\"pc\":"); PcJson(sb, pc);
            return sb.Append('}').ToString();
        }

        static void PcJson(StringBuilder sb, PcIdentity pc)
        {
            // Builds {"parts":{machineGuid,board,cpu,disk},"machineName":...}, where the four
            // parts are already SHA-256 hashes. The false flag is passed on each object's last
            // property.
            sb.Append("{\"parts\":{");
            Json.Prop(sb, "machineGuid", pc.MachineGuid);
            Json.Prop(sb, "board",       pc.Board);
            Json.Prop(sb, "cpu",         pc.Cpu);
            Json.Prop(sb, "disk",        pc.Disk, false);
            sb.Append("},");
            Json.Prop(sb, "machineName", pc.MachineName, false);
            sb.Append('}');
        }

        static ApiAnswer Post(string path, string json)
        {
            var a = new ApiAnswer();
            try
            {
                // The OR adds TLS 1.2 to the process-wide protocol setting without removing the
                // protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(Base + path);
                req.Method      = "POST";
                req.ContentType = "application/json";
                req.Accept      = "application/json";
                req.UserAgent   = "Torviren/" + BuildInfo.Version;
                // Both timeouts are 15 seconds. A timeout lands in the general catch below and
                // gives Status 0.
                req.Timeout     = 15000;
                req.ReadWriteTimeout = 15000;
                var bytes = Encoding.UTF8.GetBytes(json);
                req.ContentLength = bytes.Length;
                using (var rq = req.GetRequestStream()) rq.Write(bytes, 0, bytes.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) Read(resp, a);
            }
            catch (WebException bad) when (bad.Response is HttpWebResponse)
            {
                // A 4xx or 5xx response raises WebException, but its body still holds the server's
                // code and message, so it is read like a success.
                using (var resp = (HttpWebResponse)bad.Response) Read(resp, a);
            }
            catch (Exception ex)
            {
                // Status 0 marks the answer as Unreached, and Message keeps the exception text.
                a.Status = 0;
                a.Message = ex.Message;
            }
            return a;
        }

        static void Read(HttpWebResponse resp, ApiAnswer a)
        {
            a.Status = (int)resp.StatusCode;
            string body;
            using (var s = resp.GetResponseStream())
            using (var r = new StreamReader(s, Encoding.UTF8))
                body = r.ReadToEnd();
            // A body that is not JSON leaves Body, Code and Message null, while Status still holds
            // the HTTP code.
            try { a.Body = Json.Parse(body); } catch (Exception) { a.Body = null; }
            if (a.Body != null)
            {
                var code    = a.Body["code"];
                var message = a.Body["message"];
                a.Code    = code    == null ? null : code.AsString;
                a.Message = message == null ? null : message.AsString;
            }
        }
    }
}
