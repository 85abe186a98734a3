using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>An answer to one request: a status and the body. Redirects have been followed.</summary>
    public sealed class HttpReply
    {
        public int Status;
        public string Body = "";
        /// <summary>The message of a request that never got an answer (no network, no DNS, refused).</summary>
        public string Error = "";
    }

    /// <summary>
    /// The production HTTP implementation: a registered transport, or else a WebRequest
    /// over TLS 1.2 through the system proxy with the default credentials. Read-only, so
    /// a request is safe to repeat.
    /// </summary>
    public sealed class WebUpdateHttp : IUpdateHttp
    {
        public HttpReply Get(string url)
        {
            HttpReply r = null;
            // At most three tries, waiting 2 s and then 4 s between them; the last reply is
            // returned as is.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                r = Once(url);
                // No answer at all (network/DNS) or a gateway hiccup: wait and ask again.
                if (r.Status != 0 && r.Status != 502 && r.Status != 504 && r.Status != 429)
                    break;
                if (attempt < 3) Thread.Sleep(2000 * attempt);
            }
            return r;
        }

        // When a transport is registered it serves the request; otherwise the
        // WebRequest path below runs. A failure is reported in Error with no status,
        // so Get asks again.
        private static HttpReply OnceVia(IHttpTransport transport, string url)
        {
            HttpReply reply = new HttpReply();
            try
            {
                HttpTransportRequest req = new HttpTransportRequest
                {
                    Method = "GET",
                    Url = url,
                    ConnectTimeoutMs = 30000,
                    ReadWriteTimeoutMs = 30000,
                    FollowRedirects = true
                };
                req.AddHeader("Accept", "application/json");
                req.AddHeader("User-Agent", "Garsania-Update/1.0");
                ProxyInfo p = Proxy.System(url);
                // With no system proxy set, the transport's own default routing is used.
                if (!string.IsNullOrEmpty(p.Uri)) req.ProxyUrl = p.Uri;

                using (HttpTransportResponse resp = transport.Send(req))
                {
                    reply.Status = resp.Status;
                    using (StreamReader sr = new StreamReader(resp.Body, Encoding.UTF8))
                    {
                        reply.Body = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure stays in Error with Status 0, which Get treats as retryable.
                reply.Error = (ex.Message ?? "").Trim();
            }
            return reply;
        }

        private static HttpReply Once(string url)
        {
            IHttpTransport via = HttpTransport.Current;
            if (via != null) return OnceVia(via, url);
            // TLS 1.2 is enabled only on this path; a registered transport handles its own.
            Net.EnableTls12();
            return OnceWebRequest(url);
        }

        private static HttpReply OnceWebRequest(string url)
        {
            HttpReply reply = new HttpReply();
            System.Net.HttpWebResponse web = null;
            try
            {
                System.Net.HttpWebRequest r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                r.Method = "GET";
                r.Accept = "application/json";
                r.Timeout = 30000;
                r.ReadWriteTimeout = 30000;
                r.UserAgent = "Garsania-Update/1.0";
                ProxyInfo p = Proxy.System(url);
                if (!string.IsNullOrEmpty(p.Uri))
                {
                    r.Proxy = new System.Net.WebProxy(p.Uri) { UseDefaultCredentials = true };
                }
                else
                {
                    // A null proxy sends the request directly and skips the default proxy lookup.
                    r.Proxy = null;
                }
                try
                {
                    web = (System.Net.HttpWebResponse)r.GetResponse();
                }
                catch (System.Net.WebException wex)
                {
                    // A 4xx/5xx comes back as an exception that still carries the answer.
                    web = wex.Response as System.Net.HttpWebResponse;
                    if (web == null)
                    {
                        // No response at all, such as DNS failure or refusal, leaves Status at 0
                        // so Get retries.
                        reply.Error = (wex.Message ?? "").Trim();
                        return reply;
                    }
                }
                reply.Status = (int)web.StatusCode;
                using (System.IO.Stream body = web.GetResponseStream())
                using (StreamReader sr = new StreamReader(body, Encoding.UTF8))
                {
                    reply.Body = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                reply.Error = (ex.Message ?? "").Trim();
            }
            finally
            {
                // Close is wrapped so that an error while closing cannot replace the reply already
                // built.
                if (web != null) { try { web.Close(); } catch { } }
            }
            return reply;
        }
    }
}
