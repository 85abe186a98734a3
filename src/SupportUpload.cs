/*
 * Uploads a local zip bundle to support servers along two routes and reports the outcome as a
 * result object rather than an exception. The ticket and e-mail route sends a WebDAV PUT with
 * retries and back-off, then an FTP STOR as a fallback, and PreCheck probes the same credentials
 * beforehand. Each network step first uses a registered transport when HttpTransport.Current or
 * HttpTransport.Ftp is non-null, and otherwise the framework's HttpWebRequest or FtpWebRequest.
 * The voucher route calls a JSON portal to check, init and complete, sends one PUT per part to
 * storage links that are refreshed when they expire, resends parts the portal reports missing and
 * aborts the transaction on failure. Classify reduces every exception to one of four kinds, and
 * that kind decides whether a loop retries or stops. A Portal object carries the options, voucher,
 * sink, cancellation token, per-host proxy cache and progress base through one voucher upload.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Garsania.Setup {

  public static class SupportUpload
  {
    /// <summary>
    /// The body asks only for property names, and PreCheck sends it with Depth 0, so only the root
    /// collection itself is examined and a 2xx answer is enough to show that the credentials work.
    /// </summary>
    const string PropfindBody = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<propfind xmlns=\"DAV:\"><propname/></propfind>";
    /// <summary>
    /// Per-file cap used when the voucher check supplies no positive MaxBytes; 5L * 1024^3 is 5
    /// GiB, and the long literals keep the product from overflowing int.
    /// </summary>
    public const long PortalMaxBytes = 5L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Part size used when the portal's multipart answer has no partSize; 16 * 1024 * 1024 bytes is
    /// 16 MiB.
    /// </summary>
    public const long PortalPartBytes = 16L * 1024L * 1024L;
    /// <summary>
    /// Api adds this header with the normalized voucher to every portal API call; storage PUTs
    /// carry only the headers from the link set.
    /// </summary>
    public const string VoucherHeader = "X-Garsania-Voucher";

    /// <summary>
    /// Rejected means the credentials were refused and is never retried, Unreachable is
    /// network-level and is retried, Server is an error answer that is retried, and Fatal stops the
    /// loop at once.
    /// </summary>
    enum Kind { Rejected, Unreachable, Server, Fatal }
    /// <summary>
    /// The outcome of Classify: Kind drives the retry decision and Text goes into user messages.
    /// </summary>
    sealed class Failure
    {
      public Kind   Kind;
      public string Text = "";
    }

    /// <summary>
    /// 256 &lt;&lt; 10 is 262144 bytes: ReadReply stops reading a reply body once its buffer holds
    /// at least this much.
    /// </summary>
    const int MaxReplyBytes = 256 << 10;

    public static string WebDavRootUri(UploadOptions o)
    {
      string d = (o.WebDavBaseUrl ?? "").TrimEnd('/');
      string p = (o.WebDavRemotePath ?? "").Trim().Trim('/');
      return p.Length > 0 ? d + "/" + p + "/" : d + "/";
    }

    /// <summary>
    /// Keeps only the last path segment and removes CR, LF and tab, so "dir/logs.zip" becomes
    /// "logs.zip". Both upload routes send this name instead of the local path.
    /// </summary>
    public static string RemoteFileName(string path)
    {
      return System.Text.RegularExpressions.Regex.Replace(Path.GetFileName(path) ?? "", @"[\r\n\t]", "");
    }

    /// <summary>
    /// Percent-encodes the name, so a space becomes %20 and a '/' in the name cannot add a path
    /// segment under the root.
    /// </summary>
    public static string WebDavFileUri(UploadOptions o, string fileName)
    {
      return WebDavRootUri(o) + Uri.EscapeDataString(fileName);
    }

    /// <summary>
    /// Uses a built-in default base when FtpBaseUrl is null. Unlike WebDAV there is no remote path
    /// option, so the file always lands directly under the base.
    /// </summary>
    public static string FtpFileUri(UploadOptions o, string fileName)
    {
      string d = (o.FtpBaseUrl ?? "ftp://ftp.upload.example/").TrimEnd('/');
      return d + "/" + Uri.EscapeDataString(fileName);
    }

    /// <summary>
    /// Builds the Basic scheme value from the base64 of the UTF-8 bytes of "ticket:email". Both
    /// WebDAV routes send it on every request.
    /// </summary>
    public static string BasicAuth(string ticket, string email)
    {
      return "Basic " +
        Convert.ToBase64String(Encoding.UTF8.GetBytes(ticket + ":" + email));
    }

    /// <summary>
    /// Turns a proxy URI into a WebProxy. User info "user:pa%3Ass" is split at the first colon only
    /// and unescaped, giving the user "user" and the password "pa:ss". Without user info, the
    /// default credentials are used, and a null, empty or unparsable URI yields null.
    /// </summary>
    public static IWebProxy ProxyFor(ProxyInfo info)
    {
      if (info == null || string.IsNullOrEmpty(info.Uri)) return null;
      try
      {
        Uri pu = new Uri(info.Uri);
        // GetLeftPart(Authority) keeps scheme, host and port and drops the user info, which goes
        // into the credentials instead.
        WebProxy p = new WebProxy(pu.GetLeftPart(UriPartial.Authority));
        if (!string.IsNullOrEmpty(pu.UserInfo))
        {
          string[] up = pu.UserInfo.Split(new char[]{':'}, 2);
          p.Credentials = new NetworkCredential(
            Uri.UnescapeDataString(up[0]),
            up.Length > 1 ? Uri.UnescapeDataString(up[1]) : "");
        }
        else
          p.UseDefaultCredentials = true;
        return p;
      }
      catch { return null; }
    }

    public static HttpWebRequest WebDavRequest(UploadOptions o, string method,
      string uri, string ticket, string email, IWebProxy proxy)
    {
      // Redirects are not followed, so a 3xx answer fails the status check in the callers and
      // HttpKind classes it as Fatal. The Authorization header is set explicitly, so the very
      // first request carries it.
      HttpWebRequest r = (HttpWebRequest)WebRequest.Create(uri);
      r.Method = method;
      r.AllowAutoRedirect = false;
      r.PreAuthenticate   = true;
      r.Headers[HttpRequestHeader.Authorization] = BasicAuth(ticket, email);
      r.UserAgent = o.UserAgent;
      r.Timeout            = o.ConnectTimeoutMs;
      r.ReadWriteTimeout   = o.ReadWriteTimeoutMs;
      r.Proxy = proxy;
      return r;
    }

    public static HttpWebRequest BuildPut(UploadOptions o, string ticket, string email,
      string fileName, long length, IWebProxy proxy)
    {
      HttpWebRequest r = WebDavRequest(o, "PUT", WebDavFileUri(o, fileName),
                                       ticket, email, proxy);
      // With buffering off, the body goes straight to the socket. When SendChunked is off, exactly
      // ContentLength bytes must then be written, and Copy writes the file as it is on disk.
      r.AllowWriteStreamBuffering = false;
      r.ContentType = "application/zip";
      if (o.SendChunked)
        r.SendChunked = true;
      else
        r.ContentLength = length;
      // Expect: 100-continue lets the server answer, for example with 401, before the body is
      // sent; any error while setting it is ignored.
      try { r.ServicePoint.Expect100Continue = true; } catch {}
      return r;
    }

    public static HttpWebRequest BuildPropfind(UploadOptions o, string ticket,
                                               string email, IWebProxy proxy)
    {
      // Depth 0 limits the PROPFIND to the root. The caller must still set ContentLength and write
      // PropfindBody, which PreCheck does.
      HttpWebRequest r = WebDavRequest(o, "PROPFIND", WebDavRootUri(o), ticket, email, proxy);
      r.ContentType = "text/xml";
      r.Headers["Depth"] = "0";
      return r;
    }

    // FTP user and password are the ticket number and e-mail address.
    public static FtpWebRequest FtpRequest(UploadOptions o, string method,
      string uri, string ticket, string email, int timeoutMs)
    {
      // Uses binary, passive mode and a new connection per request, with no TLS and no proxy, so
      // FTP requests built here ignore UseSystemProxy. The connect timeout comes from the caller,
      // so PreCheck and VerifyFtp can pass the shorter pre-check timeout.
      FtpWebRequest r = (FtpWebRequest)WebRequest.Create(uri);
      r.Method = method;
      r.Credentials = new NetworkCredential(ticket, email);
      r.UseBinary = true;
      r.UsePassive = true;
      r.KeepAlive = false;
      r.EnableSsl = false;
      r.Proxy = null;
      r.Timeout = timeoutMs;
      r.ReadWriteTimeout = o.ReadWriteTimeoutMs;
      return r;
    }

    public static FtpWebRequest BuildFtpStor(UploadOptions o, string ticket,
      string email, string fileName, long length)
    {
      // A STOR that announces the length; the caller must write exactly that many bytes to the
      // request stream.
      FtpWebRequest r = FtpRequest(o, WebRequestMethods.Ftp.UploadFile,
                                   FtpFileUri(o, fileName), ticket, email,
                                   o.ConnectTimeoutMs);
      r.ContentLength = length;
      return r;
    }

    public static HttpTransportRequest TransportRequest(UploadOptions o, string method,
      string uri, string ticket, string email, string proxyUrl, int timeoutMs,
      System.Threading.CancellationToken ct)
    {
      // The transport counterpart of WebDavRequest: the same credentials, agent and no-redirect
      // rule, but cancellation travels in the request instead of through Register(Abort).
      HttpTransportRequest r = new HttpTransportRequest();
      r.Method = method;
      r.Url    = uri;
      r.ProxyUrl = proxyUrl;
      r.ConnectTimeoutMs = timeoutMs;
      r.ReadWriteTimeoutMs = o.ReadWriteTimeoutMs;
      r.FollowRedirects = false;
      r.Cancel = ct;
      r.AddHeader("Authorization", BasicAuth(ticket, email));
      r.AddHeader("User-Agent", o.UserAgent);
      return r;
    }

    public static HttpTransportRequest TransportPut(UploadOptions o, string ticket,
      string email, string fileName, long length, string proxyUrl,
      Stream body, System.Threading.CancellationToken ct)
    {
      HttpTransportRequest r = TransportRequest(o, "PUT",
        WebDavFileUri(o, fileName), ticket, email, proxyUrl, o.ConnectTimeoutMs, ct);
      r.AddHeader("Content-Type", "application/zip");
      r.Body = body;
      // Passes -1 instead of the file length when SendChunked is set, mirroring BuildPut's choice
      // between SendChunked and ContentLength.
      r.BodyLength = o.SendChunked ? -1L : length;
      r.Expect100Continue = true;
      return r;
    }

    public static HttpTransportRequest TransportPropfind(UploadOptions o, string ticket,
      string email, string proxyUrl, byte[] payload,
      System.Threading.CancellationToken ct)
    {
      // The pre-check timeout applies to connecting. The payload is wrapped in a MemoryStream, and
      // its exact length is declared.
      HttpTransportRequest r = TransportRequest(o, "PROPFIND", WebDavRootUri(o),
        ticket, email, proxyUrl, o.PreCheckTimeoutMs, ct);
      r.AddHeader("Content-Type", "text/xml");
      r.AddHeader("Depth", "0");
      r.Body = new MemoryStream(payload);
      r.BodyLength = payload.Length;
      return r;
    }

    static void FtpTarget(string uri, out string host, out int port, out string path)
    {
      Uri u = new Uri(uri);
      host = u.Host;
      port = u.Port > 0 ? u.Port : 21;
      path = Uri.UnescapeDataString(u.AbsolutePath);
    }

    // The .NET exception behind a failed attempt decides whether it is
    // worth retrying, and a rejected ticket never is.
    static Failure Classify(Exception ex)
    {
      // Starts as Unreachable with the raw message, and each branch below overrides it.
      // UploadHttpException is checked first because this file throws it itself with an HTTP or
      // FTP status number.
      Failure f = new Failure();
      f.Kind = Kind.Unreachable;
      f.Text = ex.Message;

      UploadHttpException h = ex as UploadHttpException;
      if (h != null) { f.Text = h.Message; f.Kind = HttpKind(h.Code); return f; }

      // A transport exception may arrive directly or wrapped one level deep. TLS maps to Fatal
      // with "TLS error (...)", Protocol maps to Server, and every other transport failure maps to
      // Unreachable.
      HttpTransportException ht = ex as HttpTransportException
         ?? ex.InnerException as HttpTransportException;
      if (ht != null)
      {
        f.Text = ht.Message;
        f.Kind = ht.Kind == HttpFailureKind.Tls   ? Kind.Fatal
               : ht.Kind == HttpFailureKind.Protocol ? Kind.Server
               : Kind.Unreachable;
        if (ht.Kind == HttpFailureKind.Tls)
          f.Text = "TLS error (" + ht.Message + ")";
        return f;
      }

      FtpTransportException ff = ex as FtpTransportException;
      if (ff != null)
      {
        // In FTP reply codes, 530 is not logged in and 331/332 ask for a password or account, so
        // these map to Rejected. Codes 550, 553, 552 and 452 refuse the file or the space, so they
        // map to Fatal. Any other code maps to Server, and code 0, meaning no reply, maps to
        // Unreachable.
        f.Text = ff.Code != 0 ? "FTP " + ff.Code + " " + ff.Message : ff.Message;
        if (ff.Code == 0)
          f.Kind = Kind.Unreachable;
        else if (ff.Code == 530
              || ff.Code == 331 || ff.Code == 332)
          f.Kind = Kind.Rejected;
        else if (ff.Code == 550 || ff.Code == 553 || ff.Code == 552 || ff.Code == 452)
          f.Kind = Kind.Fatal;
        else
          f.Kind = Kind.Server;
        return f;
      }

      // The framework's WebException, direct or one level inner. An attached HTTP response goes
      // through HttpKind, so, for example, 503 becomes "HTTP 503 Service Unavailable" with kind
      // Server.
      WebException we = ex as WebException ?? ex.InnerException as WebException;
      if (we != null)
      {
        f.Text = we.Message;
        HttpWebResponse hr = we.Response as HttpWebResponse;
        if (hr != null)
        {
          int code = (int)hr.StatusCode;
          f.Text = "HTTP " + code + " " + hr.StatusDescription;
          f.Kind = HttpKind(code);
          return f;
        }
        FtpWebResponse fr = we.Response as FtpWebResponse;
        // An FtpWebResponse with status 0 carries no server reply, so it falls through to the
        // WebExceptionStatus switch below.
        if (fr != null && (int)fr.StatusCode != 0)
        {
          f.Text = "FTP " + (int)fr.StatusCode + " " + (fr.StatusDescription ?? "").Trim();
          switch (fr.StatusCode)
          {
            case FtpStatusCode.NotLoggedIn: f.Kind = Kind.Rejected; break;
            case FtpStatusCode.ActionNotTakenInsufficientSpace:
            case FtpStatusCode.ActionNotTakenFileUnavailable:
            case FtpStatusCode.ActionNotTakenFilenameNotAllowed:
              f.Kind = Kind.Fatal; break;
            default: f.Kind = Kind.Server; break;
          }
          return f;
        }
        // With no usable response, connection-level statuses map to Unreachable and certificate or
        // channel failures map to Fatal. Any other status maps to Unreachable only if a
        // network-type exception appears somewhere in the inner chain, and to Server otherwise.
        switch (we.Status)
        {
          case WebExceptionStatus.NameResolutionFailure:
          case WebExceptionStatus.ConnectFailure:
          case WebExceptionStatus.ReceiveFailure:
          case WebExceptionStatus.SendFailure:
          case WebExceptionStatus.PipelineFailure:
          case WebExceptionStatus.ConnectionClosed:
          case WebExceptionStatus.KeepAliveFailure:
          case WebExceptionStatus.Timeout:
          case WebExceptionStatus.ProxyNameResolutionFailure:
            f.Kind = Kind.Unreachable; break;
          case WebExceptionStatus.TrustFailure:
          case WebExceptionStatus.SecureChannelFailure:
            f.Kind = Kind.Fatal;
            f.Text = "TLS error (" + we.Message + ")"; break;
          default:
            f.Kind = HasNetworkInner(we) ? Kind.Unreachable : Kind.Server;
            break;
        }
        return f;
      }

      // For any other exception, I/O, socket and timeout errors are retryable, and everything else
      // is Fatal, which ends the retry loops.
      if (ex is IOException || ex is System.Net.Sockets.SocketException || ex is TimeoutException)
        f.Kind = Kind.Unreachable;
      else
        f.Kind = Kind.Fatal;
      return f;
    }

    static bool HasNetworkInner(Exception ex)
    {
      // Walks the whole InnerException chain, starting below ex itself, and returns true at the
      // first socket, I/O, HttpRequestException or timeout exception.
      for (Exception i = ex.InnerException; i != null; i = i.InnerException)
      {
        if (i is System.Net.Sockets.SocketException || i is IOException
         || i is System.Net.Http.HttpRequestException || i is TimeoutException)
          return true;
      }
      return false;
    }

    static Kind HttpKind(int code)
    {
      // 401 and 403 map to Rejected. 408, 429 and any 5xx except 507 map to Server and are
      // retried. Everything else, such as 3xx, 404 or 507, maps to Fatal: for example, 503 is
      // Server, but 507 and 404 are Fatal.
      if (code == 401 || code == 403) return Kind.Rejected;
      if (code == 408 || code == 429 || code >= 500 && code != 507) return Kind.Server;
      return Kind.Fatal;
    }

    // Cancellation wakes at once instead of after a whole back-off.
    static void Sleep(int ms, System.Threading.CancellationToken ct)
    {
      // A delay of zero or less returns at once; this is what DelayFor yields when no delays are
      // configured. WaitOne returns true only when the token is signalled, so a cancel throws
      // OperationCanceledException instead of returning.
      if (ms <= 0) return;
      if (ct.WaitHandle.WaitOne(ms)) ct.ThrowIfCancellationRequested();
    }

    static string ProxyUrlOf(ProxyInfo info)
    {
      // The proxy URI string that the transport requests take, or null for a direct connection.
      return info != null && !string.IsNullOrEmpty(info.Uri) ? info.Uri : null;
    }

    // ------------------------------------------------------------------
    // The pre-check. WebDAV first (a PROPFIND on the root), FTP (a
    // directory listing) as the fallback; a rejection by either is
    // reported as rejected credentials.
    // ------------------------------------------------------------------
    public static PreCheckResult PreCheck(string ticket, string email,
      UploadOptions o, System.Threading.CancellationToken ct)
    {
      // Proxy lookup is done once, against the WebDAV root URL. The FTP probe below never uses it.
      PreCheckResult res = new PreCheckResult();
      ProxyInfo pinfo = o.UseSystemProxy ? Proxy.System(WebDavRootUri(o)) : null;
      IWebProxy proxy = ProxyFor(pinfo);

      Failure dav = null;
      try
      {
        // The transport is tried first. A non-2xx status becomes an UploadHttpException, so the
        // catch classifies it the same way as the framework path.
        IHttpTransport t = HttpTransport.Current;
        if (t != null)
        {
          using (HttpTransportResponse r = t.Send(TransportPropfind(o, ticket, email,
            ProxyUrlOf(pinfo), Encoding.UTF8.GetBytes(PropfindBody), ct)))
          {
            if (r.Status >= 200 && r.Status < 300)
            {
              res.Status  = PreCheckStatus.Ok;
              res.Method  = "WebDAV";
              res.Message = "Credential pre-check succeeded via WebDAV.";
              return res;
            }
            throw new UploadHttpException(r.Status, r.Reason);
          }
        }

        // The framework fallback. Timeout is overridden with the pre-check timeout, and
        // ContentLength must be set before GetRequestStream is called.
        HttpWebRequest r2 = BuildPropfind(o, ticket, email, proxy);
        r2.Timeout = o.PreCheckTimeoutMs;
        byte[] body = Encoding.UTF8.GetBytes(PropfindBody);
        r2.ContentLength = body.Length;
        // A cancel aborts the request, which makes the blocking call throw; the catch then reports
        // cancellation instead of a failure.
        using (ct.Register(r2.Abort))
        {
          using (Stream s = r2.GetRequestStream())
            s.Write(body, 0, body.Length);
          using (HttpWebResponse hr = (HttpWebResponse)r2.GetResponse())
          {
            int code = (int)hr.StatusCode;
            if (code >= 200 && code < 300)
            {
              res.Status  = PreCheckStatus.Ok;
              res.Method  = "WebDAV";
              res.Message = "Credential pre-check succeeded via WebDAV.";
              return res;
            }
            throw new UploadHttpException(code, hr.StatusDescription);
          }
        }
      }
      catch (Exception x)
      {
        // Checking the token before Classify keeps an aborted request from being reported as a
        // network failure.
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        dav = Classify(x);
      }

      try
      {
        // The FTP probe runs only after WebDAV failed. It lists the base directory with the same
        // credentials, and only whether the call throws matters, not the listing.
        IFtpTransport ftp = HttpTransport.Ftp;
        if (ftp != null)
        {
          string host; int port; string path;
          FtpTarget(o.FtpBaseUrl ?? "ftp://ftp.upload.example/", out host, out port, out path);
          ftp.List(host, port, ticket, email, path, o.PreCheckTimeoutMs, ct);
          res.Status = PreCheckStatus.Ok;
          res.Method = "FTP";
          res.Message = "Credential pre-check succeeded via FTP.";
          return res;
        }

        FtpWebRequest fr = FtpRequest(o, WebRequestMethods.Ftp.ListDirectory,
                                      o.FtpBaseUrl ?? "ftp://ftp.upload.example/",
                                      ticket, email, o.PreCheckTimeoutMs);
        using (ct.Register(fr.Abort))
        using (fr.GetResponse()) { }
        res.Status = PreCheckStatus.Ok;
        res.Method = "FTP";
        res.Message = "Credential pre-check succeeded via FTP.";
      }
      catch (Exception ex)
      {
        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
        Failure f = Classify(ex);
        // Here dav is set, because the WebDAV block either returned or classified its failure. A
        // rejection by either protocol wins, and the WebDAV text is preferred: WebDAV 401 plus an
        // FTP timeout gives Rejected with Method "WebDAV". Any other combination, including Server
        // or Fatal kinds, is reported as Unreachable.
        if (f.Kind == Kind.Rejected || dav.Kind == Kind.Rejected)
        {
          res.Status  = PreCheckStatus.Rejected;
          res.Method  = dav.Kind == Kind.Rejected ? "WebDAV" : "FTP";
          res.Message = "The upload server did not accept the ticket number and e-mail address (" +
                        (dav.Kind == Kind.Rejected ? "WebDAV " + dav.Text : "FTP " + f.Text) + ").";
        }
        else
        {
          res.Status  = PreCheckStatus.Unreachable;
          res.Message = "The CALVEBEX upload servers could not be reached (WebDAV: " + dav.Text +
                        "; FTP: " + f.Text + "). The logs are collected locally; " +
                        "upload the file later or send it to support.";
        }
      }
      return res;
    }

    // ------------------------------------------------------------------
    // The upload: WebDAV PUT with back-off, then FTP.
    // ------------------------------------------------------------------
    public static UploadResult Upload(string zipPath, string ticket, string email,
      UploadOptions o, ISupportSink sink, System.Threading.CancellationToken ct)
    {
      // A null sink becomes a no-op sink. Invalid ticket or e-mail input throws a SupportException
      // before any network traffic, and the normalized values, not the raw input, are sent.
      sink = sink ?? NullSupportSink.Instance;
      string msg, norm;
      if (!SupportValidation.Ticket(ticket, out norm, out msg))
        throw new SupportException(SupportErrors.TicketInvalid, msg);
      string em;
      if (!SupportValidation.Email(email, out em, out msg))
        throw new SupportException(SupportErrors.EmailInvalid, msg);
      // A missing bundle throws rather than returning a result, so callers must expect exceptions
      // from validation as well as from cancellation.
      FileInfo fi = new FileInfo(zipPath);
      if (!fi.Exists)
        throw new SupportException(SupportErrors.UploadFailed,
          "The bundle '" + zipPath + "' does not exist.");

      string name = RemoteFileName(zipPath);
      UploadResult res = new UploadResult();
      res.Bytes = fi.Length;

      // The proxy is resolved against the WebDAV root. res.Proxy shows the redacted proxy URI and
      // its source, so the report can say which proxy was used.
      ProxyInfo pinfo = o.UseSystemProxy ? Proxy.System(WebDavRootUri(o)) : null;
      IWebProxy proxy = ProxyFor(pinfo);
      string proxyUrl = pinfo != null && !string.IsNullOrEmpty(pinfo.Uri) ? pinfo.Uri : null;
      if (pinfo != null && !string.IsNullOrEmpty(pinfo.Uri))
        res.Proxy = Redactor.Line(pinfo.Uri) + " (" + pinfo.Source + ")";

      // An Attempts value below 1 counts as 1. WebDAV and FTP each get this many tries, and
      // res.Attempts adds both.
      int attempts = Math.Max(1, o.Attempts);
      sink.StepChanged(SupportStep.Upload, StepState.Running, "");

      // ---- WebDAV ----
      Failure dav = null;
      for (int i = 1; i <= attempts; i++)
      {
        res.Attempts++;
        try
        {
          // A success returns at once. The HEAD check only sets Verified, and a false result there
          // does not fail the upload.
          PutWebDav(zipPath, fi.Length, norm, em, name, o, proxy, proxyUrl, sink, i, attempts, ct);
          res.Status    = UploadStatus.Uploaded;
          res.Method    = "WebDAV";
          res.RemoteUrl = WebDavFileUri(o, name);
          res.Verified  = VerifyWebDav(norm, em, name, fi.Length, o, proxy, proxyUrl, ct);
          Finish(res, name, sink);
          return res;
        }
        catch (Exception ex)
        {
          if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
          dav = Classify(ex);
          sink.Message("WebDAV upload attempt " + i + " of " + attempts + " failed: " + dav.Text);
          // The loop stops on Rejected, on Fatal or after the last try, without sleeping after the
          // final one. With 3 attempts and delays [1000, 5000], it waits 1000 ms after try 1 and
          // 5000 ms after try 2.
          if (dav.Kind == Kind.Rejected || dav.Kind == Kind.Fatal || i >= attempts)
            break;
          Sleep(DelayFor(o, i), ct);
        }
      }

      // ---- FTP fallback ----
      Failure ftp = null;
      // The FTP fallback runs after any WebDAV failure, including a rejection, when it is enabled.
      if (o.EnableFtpFallback)
      {
        sink.Message("Falling back to FTP...");
        for (int i = 1; i <= attempts; i++)
        {
          res.Attempts++;
          try
          {
            StorFtp(zipPath, fi.Length, norm, em, name, o, sink, i, attempts, ct);
            res.Status    = UploadStatus.Uploaded;
            res.Method    = "FTP";
            res.RemoteUrl = FtpFileUri(o, name);
            res.Verified  = VerifyFtp(norm, em, name, fi.Length, o, ct);
            Finish(res, name, sink);
            return res;
          }
          catch (Exception ex)
          {
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            ftp = Classify(ex);
            sink.Message("FTP upload attempt " + i + " of " + attempts + " failed: " + ftp.Text);
            if (ftp.Kind == Kind.Rejected || ftp.Kind == Kind.Fatal || i >= attempts) break;
            Sleep(DelayFor(o, i), ct);
          }
        }
      }

      // A protocol with no classified failure shows "-", and the FTP part is left out entirely
      // when the fallback is disabled.
      string summary = "WebDAV: " + (dav != null ? dav.Text : "-") +
                       (o.EnableFtpFallback ? "; FTP: " + (ftp != null ? ftp.Text : "-") : "");
      // Rejected takes precedence, then Unreachable, then Failed. Unreachable requires WebDAV to
      // be unreachable and FTP to be disabled or unreachable too, so WebDAV 503 plus an FTP
      // connect failure ends as Failed.
      bool rejected = dav != null && dav.Kind == Kind.Rejected
                   || ftp != null && ftp.Kind == Kind.Rejected;
      bool unreachable = (dav == null || dav.Kind == Kind.Unreachable)
        && (!o.EnableFtpFallback || ftp == null || ftp.Kind == Kind.Unreachable);
      if (rejected)
      {
        res.Status  = UploadStatus.Rejected;
        res.Error   = SupportErrors.CredentialsRejected;
        res.Message = "The upload server did not accept the ticket number and e-mail address (" + summary + ").";
      }
      else if (unreachable)
      {
        res.Status  = UploadStatus.Unreachable;
        res.Error   = SupportErrors.UploadUnreachable;
        res.Message = "The upload servers could not be reached after " + res.Attempts +
                      " attempt(s) (" + summary + ").";
      }
      else
      {
        res.Status  = UploadStatus.Failed;
        res.Error   = SupportErrors.UploadFailed;
        res.Message = "The upload failed (" + summary + ").";
      }
      // The hint ends with the local bundle path so the user can send the file by other means.
      res.Hint = res.Error.PlatformHint + " The bundle is at: " + zipPath;
      sink.StepChanged(SupportStep.Upload, StepState.Failed, res.Message);
      return res;
    }

    static int DelayFor(UploadOptions o, int attempt)
    {
      // Attempt n uses entry n-1, and the last entry repeats. With [2000, 10000], attempt 1 waits
      // 2000 ms and attempts 2 and later wait 10000 ms; a null or empty list means no wait.
      int[] d = o.RetryDelaysMs;
      if (d == null || d.Length == 0) return 0;
      return d[Math.Min(attempt - 1, d.Length - 1)];
    }

    static void Finish(UploadResult res, string name, ISupportSink sink)
    {
      // Writes the success message, forces the progress bar to the full size, and marks the step
      // Done with the method used.
      res.Message = "Uploaded " + name + " (" + ByteFormat.Size(res.Bytes) +
                    ") via " + res.Method +
                    (res.Verified ? "; the server reports the same size."
                                  : "; the size on the server could not be confirmed.");
      sink.Progress(SupportProgress.Bytes(SupportStep.Upload, res.Bytes, res.Bytes, 1, 1, name, true));
      sink.StepChanged(SupportStep.Upload, StepState.Done, res.Method);
    }

    // ---- streaming the local file (never buffered whole) ----
    static void Copy(Stream from, Stream to, long total, SupportStep step, string label,
                     ISupportSink sink)
    {
      // Uses a 64 KiB buffer. Progress is reported at most every 200 ms, plus once after the
      // flush, so the last value always shows every byte copied.
      byte[] buf = new byte[64 << 10];
      long done = 0;
      long last = Environment.TickCount;
      int k;
      while ((k = from.Read(buf, 0, buf.Length)) > 0)
      {
        to.Write(buf, 0, k);
        done += k;
        if (Environment.TickCount - last >= 200)
        {
          last = Environment.TickCount;
          sink.Progress(SupportProgress.Bytes(step, done, total, 0, 0, label, true));
        }
      }
      to.Flush();
      sink.Progress(SupportProgress.Bytes(step, done, total, 0, 0, label, true));
    }

    // Reports upload progress while a transport reads the file.
    sealed class ProgressStream : Stream
    {
      /// <summary>
      /// A read-only, forward-only wrapper that lets the transports report progress while they pull
      /// the file. Length is the declared total, and progress fires on end of stream (k == 0) or
      /// after 200 ms.
      /// </summary>
      readonly Stream _in;
      readonly long _total;
      readonly string _label;
      readonly ISupportSink _sink;
      long _sent;
      long _last = Environment.TickCount;
      public ProgressStream(Stream inner, long total, string label, ISupportSink sink)
      {
        _in = inner; _total = total; _label = label; _sink = sink;
      }
      public override int Read(byte[] buffer, int offset, int count)
      {
        int k = _in.Read(buffer, offset, count);
        _sent += k;
        if (k == 0 || Environment.TickCount - _last >= 200)
        {
          _last = Environment.TickCount;
          _sink.Progress(SupportProgress.Bytes(SupportStep.Upload, _sent, _total, 0, 0, _label, true));
        }
        return k;
      }
      public override bool CanRead { get { return true; } }
      public override bool CanSeek { get { return false; } }
      public override bool CanWrite { get { return false; } }
      public override long Length { get { return _total; } }
      public override long Position { get { return _sent; } set { throw new NotSupportedException(); } }
      public override void Flush() {}
      public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
      public override void SetLength(long value) { throw new NotSupportedException(); }
      public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }

    // ---- WebDAV ----
    static void PutWebDav(string path, long length, string ticket, string email,
      string name, UploadOptions o, IWebProxy proxy, string proxyUrl,
      ISupportSink sink, int attempt, int attempts, System.Threading.CancellationToken ct)
    {
      // The label appears in every progress report and names the protocol and the try.
      string label = "WebDAV, attempt " + attempt + " of " + attempts;
      IHttpTransport transport = HttpTransport.Current;
      if (transport != null)
      {
        // The share flags let other processes keep the bundle open, write to it or delete it while
        // it is read.
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
        using (ProgressStream ps = new ProgressStream(fs, length, label, sink))
        using (HttpTransportResponse r = transport.Send(TransportPut(o, ticket, email, name,
          length, proxyUrl, ps, ct)))
        {
          // Progress is forced to the full length once Send returns. Only 200, 201 and 204 count
          // as stored, so 202 or 207, for example, is thrown as an HTTP failure.
          sink.Progress(SupportProgress.Bytes(SupportStep.Upload, length, length, 0, 0, label, true));
          if (r.Status != 200 && r.Status != 201 && r.Status != 204)
            throw new UploadHttpException(r.Status, r.Reason);
        }
        return;
      }

      // The framework path writes the whole body through Copy before asking for the response.
      // Cancelling aborts the request at either stage.
      HttpWebRequest req = BuildPut(o, ticket, email, name, length, proxy);
      using (ct.Register(req.Abort))
      {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
        using (Stream rs = req.GetRequestStream())
          Copy(fs, rs, length, SupportStep.Upload, label, sink);
        using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
        {
          int code = (int)r.StatusCode;
          if (code != 200 && code != 201 && code != 204)
            throw new UploadHttpException(code, r.StatusDescription);
        }
      }
    }

    static bool VerifyWebDav(string ticket, string email, string name, long length,
      UploadOptions o, IWebProxy proxy, string proxyUrl, System.Threading.CancellationToken ct)
    {
      try
      {
        // A HEAD request on the uploaded file counts as verified only when the reported length
        // equals the local length. Any exception yields false, so verification never turns a
        // completed upload into a failure.
        IHttpTransport transport = HttpTransport.Current;
        if (transport != null)
        {
          using (HttpTransportResponse r = transport.Send(TransportRequest(o, "HEAD",
            WebDavFileUri(o, name), ticket, email, proxyUrl, o.ConnectTimeoutMs, ct)))
            return r.Status >= 200 && r.Status < 300 && r.ContentLength == length;
        }

        HttpWebRequest req = WebDavRequest(o, "HEAD", WebDavFileUri(o, name),
                                           ticket, email, proxy);
        // Here a non-2xx status makes GetResponse throw and the catch returns false; otherwise
        // only the length is compared.
        using (ct.Register(req.Abort))
        using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
          return r.ContentLength == length;
      }
      catch { return false; }
    }

    // ---- FTP ----
    static void StorFtp(string path, long length, string ticket, string email,
      string name, UploadOptions o, ISupportSink sink, int attempt, int attempts,
      System.Threading.CancellationToken ct)
    {
      string label = "FTP, attempt " + attempt + " of " + attempts;
      IFtpTransport t = HttpTransport.Ftp;
      if (t != null)
      {
        // The FTP transport needs host, port and path separately, so they are split out of the
        // full file URI.
        string host; int port; string rpath;
        FtpTarget(FtpFileUri(o, name), out host, out port, out rpath);
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
        using (ProgressStream ps = new ProgressStream(fs, length, label, sink))
          t.Store(host, port, ticket, email, rpath, ps, length, o.ConnectTimeoutMs, ct);
        sink.Progress(SupportProgress.Bytes(SupportStep.Upload, length, length, 0, 0, label, true));
        return;
      }

      FtpWebRequest req = BuildFtpStor(o, ticket, email, name, length);
      using (ct.Register(req.Abort))
      {
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
        using (Stream rs = req.GetRequestStream())
          Copy(fs, rs, length, SupportStep.Upload, label, sink);
        using (FtpWebResponse r = (FtpWebResponse)req.GetResponse())
        {
          // The accepted closing replies are 226, 250 and 125. Any other status is thrown as an
          // UploadHttpException carrying the FTP code, which Classify then maps through HttpKind.
          if (r.StatusCode != FtpStatusCode.ClosingData &&
              r.StatusCode != FtpStatusCode.FileActionOK &&
              r.StatusCode != FtpStatusCode.DataAlreadyOpen)
            throw new UploadHttpException((int)r.StatusCode, "FTP " + r.StatusDescription);
        }
      }
    }

    static bool VerifyFtp(string ticket, string email, string name, long length,
      UploadOptions o, System.Threading.CancellationToken ct)
    {
      try
      {
        // Asks for the file size, using the shorter pre-check timeout, and compares it with the
        // local length. Any error yields false.
        IFtpTransport t = HttpTransport.Ftp;
        if (t != null)
        {
          string host; int port; string rpath;
          FtpTarget(FtpFileUri(o, name), out host, out port, out rpath);
          return t.Size(host, port, ticket, email, rpath,
                        o.PreCheckTimeoutMs, ct) == length;
        }

        FtpWebRequest req = FtpRequest(o, WebRequestMethods.Ftp.GetFileSize,
                                       FtpFileUri(o, name), ticket, email,
                                       o.PreCheckTimeoutMs);
        using (ct.Register(req.Abort))
        using (FtpWebResponse r = (FtpWebResponse)req.GetResponse())
          return r.ContentLength == length;
      }
      catch { return false; }
    }

    // ------------------------------------------------------------------
    // Delete the local bundle after a verified upload.
    // ------------------------------------------------------------------
    public static bool DeleteLocalAfterUpload(UploadResult r, string zipPath)
    {
      // Deletes the file only when the result reports success and a verified size. The return
      // value says whether the file is really gone afterwards, and any exception yields false.
      if (r == null || !r.Success || !r.Verified) return false;
      try
      {
        File.Delete(zipPath);
        return !File.Exists(zipPath);
      }
      catch { return false; }
    }

    // ----- the portal path: POST /support/log-uploads, storage, complete -----

    public static string PortalHosts(UploadOptions o)
    {
      // Falls back to generic wording when PortalBaseUrl is missing or is not a valid URI.
      string host = "the support portal";
      try { host = new Uri(o.PortalBaseUrl).Host; } catch {}
      return host + " and *.s3.eu-central-1.amazonaws.com (HTTPS 443)";
    }

    // Only the version before any '+' suffix is sent.
    public static string ClientVersion(UploadOptions o)
    {
      // A version such as "2.4.1+abc" becomes "2.4.1". A '+' at index 0 leaves the string
      // unchanged.
      string v = !string.IsNullOrEmpty(o.SourceVersion) ? o.SourceVersion : ControlInfo.Version();
      int plus = v.IndexOf('+');
      return plus > 0 ? v.Substring(0, plus) : v;
    }

    /// <summary>
    /// Per-upload state shared by Api, Exchange, PutPart and SendParts. The proxy cache is keyed by
    /// host, case-insensitively, so the system proxy is looked up once per host, and a null answer
    /// is cached too.
    /// </summary>
    sealed class Portal
    {
      public UploadOptions O;
      public ISupportSink  Sink;
      public System.Threading.CancellationToken Ct;
      public string Voucher = "", UserAgent = "";
      readonly System.Collections.Generic.Dictionary<string, ProxyInfo> _proxies =
        new System.Collections.Generic.Dictionary<string, ProxyInfo>(StringComparer.OrdinalIgnoreCase);
      // Bytes sent before the current part: the bar moves through
      // a multi-part upload instead of restarting on every part.
      public long DoneBase, Total;
      /// <summary>
      /// The base URL loses any trailing '/', and each caller passes a path that starts with '/'.
      /// </summary>
      public string Url(string path) { return (O.PortalBaseUrl ?? "").TrimEnd('/') + path; }
      public ProxyInfo ProxyOf(string url)
      {
        if (!O.UseSystemProxy) return null;
        string host;
        try { host = new Uri(url).Host; } catch { host = url; }
        ProxyInfo p;
        // An unparsable URL is cached under its own text as the key.
        if (!_proxies.TryGetValue(host, out p)) _proxies[host] = p = Proxy.System(url);
        return p;
      }
      public void Say(string line) { Sink.Message(line); }
    }

    sealed class Reply
    {
      /// <summary>
      /// A non-2xx status is returned rather than thrown, and the string fields are never null
      /// after ReadReply.
      /// </summary>
      public int Status;
      public string Reason = "", Text = "", RetryAfter = "";
    }

    sealed class LinkSet
    {
      /// <summary>
      /// Holds either one link for the whole file or a map from part number to URL, together with
      /// the headers every storage PUT must carry. ExpiresIn defaults to 3600 s when the portal
      /// omits it.
      /// </summary>
      public bool Single;
      public string SingleUrl = "";
      public System.Collections.Generic.Dictionary<string, string> Headers =
        new System.Collections.Generic.Dictionary<string, string>();
      public System.Collections.Generic.Dictionary<int, string> PartUrls =
        new System.Collections.Generic.Dictionary<int, string>();
      public int  ExpiresIn = 3600;
      public readonly Stopwatch Age = Stopwatch.StartNew();
      /// <summary>
      /// The parts not yet stored in the current send, kept sorted; refreshes ask for links for
      /// exactly these.
      /// </summary>
      public readonly System.Collections.Generic.SortedSet<int> Pending =
        new System.Collections.Generic.SortedSet<int>();
      public string UrlFor(int part)
      {
        // A single link ignores the part number. A missing multipart link throws a
        // PortalException, which PutPart passes on without retrying.
        if (Single) return SingleUrl;
        string u;
        if (!PartUrls.TryGetValue(part, out u) || string.IsNullOrEmpty(u))
          throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
            "The support portal gave no link for part " + part + ".");
        return u;
      }
      public bool NearExpiry
      {
        // Applies only to lifetimes over 120 s and turns true in the last 60 s: with 3600 s, from
        // 3540 s onward. A lifetime of 100 s never triggers a refresh here and relies on the 403
        // path instead.
        get { return ExpiresIn > 120 && Age.Elapsed.TotalSeconds >= ExpiresIn - 60; }
      }
      public void Read(JObj j, bool initial)
      {
        // Initial answers nest the parts under "multipart", while refresh answers put "parts" at
        // the top level. Headers are merged, and part URLs are overwritten by number, so a refresh
        // for a few parts keeps the other links.
        JObj single = j.Obj("single");
        if (single != null)
        {
          Single = true;
          SingleUrl = single.Str("url") ?? "";
          ReadHeaders(single.Obj("headers"));
        }
        JObj multi = initial ? j.Obj("multipart") : j;
        if (multi != null)
        {
          ReadHeaders(multi.Obj("headers"));
          System.Collections.Generic.List<object> parts = multi.Arr("parts");
          if (parts != null) foreach (object o in parts)
          {
            JObj p = o as JObj;
            if (p == null) continue;
            long? n = p.Long("partNumber");
            if (n.HasValue && !string.IsNullOrEmpty(p.Str("url")))
              PartUrls[(int)n.Value] = p.Str("url");
          }
        }
        // Only a positive expiresIn replaces the lifetime. Age restarts on every Read, so
        // refreshed links get their full lifetime again.
        long? ttl = j.Long("expiresIn");
        if (ttl.HasValue && ttl.Value > 0) ExpiresIn = (int)Math.Min(ttl.Value, int.MaxValue);
        Age.Restart();
      }
      void ReadHeaders(JObj h)
      {
        // Values are converted with the invariant culture, so numbers in headers do not depend on
        // the user's locale.
        if (h == null) return;
        foreach (System.Collections.Generic.KeyValuePair<string, object> kv in h)
          Headers[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
      }
    }

    sealed class PortalException : Exception
    {
      /// <summary>
      /// Carries the support error, the status for the result, the HTTP status, the portal's error
      /// code and, for 409, the part numbers the portal reports as missing.
      /// </summary>
      public readonly SupportError Error;
      public readonly UploadStatus Status;
      public int    Http;
      public string Code = "";
      public System.Collections.Generic.List<int> Missing = new System.Collections.Generic.List<int>();
      public PortalException(SupportError error, UploadStatus status, string message)
        : base(message) { Error = error; Status = status; }
      // A per-request answer that retrying cannot change.
      public bool Stops
      {
        get
        {
          // CheckVoucher reports these three errors as a rejection instead of a failure.
          return Error == SupportErrors.VoucherInvalid
              || Error == SupportErrors.VoucherExpired
              || Error == SupportErrors.RateLimited;
        }
      }
    }

    static JObj ParseObject(string text)
    {
      // Never throws: empty, invalid or non-object text gives an empty JObj, so later lookups just
      // find nothing.
      try { return string.IsNullOrWhiteSpace(text) ? new JObj() : (Json.ParseObject(text) ?? new JObj()); }
      catch { return new JObj(); }
    }

    static string Clip(string s, int n)
    {
      // Line breaks become spaces before trimming, and long text is cut to n characters plus
      // "...": "abcdefg" with n = 5 gives "abcde...".
      s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
      return s.Length <= n ? s : s.Substring(0, n) + "...";
    }

    static PortalException ApiFailure(Reply r)
    {
      // Reads the portal's "error" object. The message falls back to the HTTP reason and is
      // clipped to 200 characters.
      JObj e = ParseObject(r.Text).Obj("error") ?? new JObj();
      string code = e.Str("code") ?? "", msg = Clip(e.Str("message") ?? r.Reason, 200);
      PortalException ex;
      switch (r.Status)
      {
        // 401 and 410 are voucher problems and map to Rejected. 413 reports the limit when the
        // portal gives maxBytes, and 429 is rate limiting.
        case 401:
          ex = new PortalException(SupportErrors.VoucherInvalid, UploadStatus.Rejected,
            "The support portal does not know this voucher, or it was revoked."); break;
        case 410:
          ex = new PortalException(SupportErrors.VoucherExpired, UploadStatus.Rejected,
            "The voucher has expired: its ticket was closed more than 30 days ago."); break;
        case 413:
        {
          long? max = e.Long("maxBytes");
          ex = new PortalException(SupportErrors.UploadTooLarge, UploadStatus.Failed,
            "The support portal does not accept a file this large" +
            (max.HasValue ? " (at most " + ByteFormat.Size(max.Value) + ")" : "") + "."); break;
        }
        case 429:
          ex = new PortalException(SupportErrors.RateLimited, UploadStatus.Failed,
            "The support portal is receiving too many requests from this address."); break;
        case 400:
        {
          // A 400 lists each field error as "name: text", joined with "; " and clipped to 120
          // characters each. Without field errors, the general message is used.
          JObj fe = e.Obj("fieldErrors");
          System.Text.StringBuilder sb = new System.Text.StringBuilder();
          if (fe != null) foreach (System.Collections.Generic.KeyValuePair<string, object> kv in fe)
            sb.Append((sb.Length > 0 ? "; " : "") + kv.Key + ": " +
                      Clip(Convert.ToString(kv.Value, CultureInfo.InvariantCulture), 120));
          ex = new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
            "The support portal refused the request (" + (sb.Length > 0 ? sb.ToString() : msg) + ").");
          break;
        }
        default:
          ex = new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
            "The support portal answered HTTP " + r.Status +
            (code.Length > 0 ? " " + code : "") + (msg.Length > 0 ? ": " + msg : "") + ".");
          break;
      }
      // Http and Code are set for every status. missingParts is parsed for the 409 handling in
      // UploadWithVoucher, and entries that are not integers are skipped.
      ex.Http = r.Status;
      ex.Code = code;
      System.Collections.Generic.List<object> missing = e.Arr("missingParts");
      if (missing != null) foreach (object m in missing)
      {
        long n;
        if (long.TryParse(Convert.ToString(m, CultureInfo.InvariantCulture),
                          NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
          ex.Missing.Add((int)n);
      }
      return ex;
    }

    static PortalException NetworkFailure(Failure f, int attempts, string what)
    {
      // Only the Unreachable kind becomes UploadUnreachable; Server and Fatal become UploadFailed.
      return f.Kind == Kind.Unreachable
        ? new PortalException(SupportErrors.UploadUnreachable, UploadStatus.Unreachable,
            "The " + what + " could not be reached after " + attempts + " attempt(s) (" + f.Text + ").")
        : new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
            "The " + what + " failed after " + attempts + " attempt(s) (" + f.Text + ").");
    }

    static int RetryAfterSeconds(string v)
    {
      int s;
      // Accepts only a whole number of seconds that is zero or more. A date, a negative value or
      // an empty header gives 5 s: "30" gives 30, and "" gives 5.
      return int.TryParse((v ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out s) && s >= 0
        ? s : 5;
    }

    // One JSON API call to the portal, with the retry and back-off used
    // everywhere else: a 429 obeying Retry-After once, 408/5xx/network with
    // the configured delays, everything else failing at once.
    static JObj Api(Portal p, string path, JObj body, int timeoutMs, int attempts)
    {
      string url = p.Url(path);
      // The body is serialized once and reused for every attempt, and the voucher travels in the
      // header, not in the body.
      byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(body ?? new JObj(), false));
      System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headers =
        new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
      headers.Add(new System.Collections.Generic.KeyValuePair<string, string>(VoucherHeader, p.Voucher));
      headers.Add(new System.Collections.Generic.KeyValuePair<string, string>("Accept", "application/json"));
      bool waited = false;
      // Attempts below 1 count as 1. The loop ends only through a return or a throw.
      attempts = Math.Max(1, attempts);
      for (int attempt = 1; ; attempt++)
      {
        Reply r;
        Failure net = null;
        try
        {
          r = Exchange(p, "POST", url, headers, "application/json", payload, null, 0, timeoutMs);
        }
        catch (Exception ex)
        {
          if (p.Ct.IsCancellationRequested) throw new OperationCanceledException(p.Ct);
          r = null;
          // Classify decides whether a transport exception is retried; cancellation is checked
          // first so that an abort is not reported as a network failure.
          net = Classify(ex);
        }
        if (r != null)
        {
          if (r.Status >= 200 && r.Status < 300) return ParseObject(r.Text);
          if (r.Status == 429)
          {
            // Waiting once out the advertised Retry-After is normally enough;
            // anything longer is a refusal worth showing as it stands.
            int wait = RetryAfterSeconds(r.RetryAfter);
            if (!waited && wait <= p.O.MaxRateLimitWaitSeconds)
            {
              waited = true;
              p.Say("The support portal asks to wait " + wait + " s; waiting once, then trying again...");
              Sleep(wait * 1000, p.Ct);
              // The waited flag allows one such wait per call, so a second 429 fails even when its
              // Retry-After is short.
              attempt--;   // the wait is not an attempt
              continue;
            }
            PortalException failure = ApiFailure(r);
            // An over-long wait adds advice to the message, in whole minutes from 120 s up: 150 s
            // gives "2 minutes", and 90 s gives "90 seconds".
            throw wait > p.O.MaxRateLimitWaitSeconds
              ? new PortalException(failure.Error, failure.Status, failure.Message + " Try again in " +
                  (wait >= 120 ? (wait / 60) + " minutes" : wait + " seconds") + ".") { Http = 429, Code = failure.Code }
              : failure;
          }
          // Any other non-2xx status except 408 and 5xx, such as 400, 401, 409 or 413, fails at
          // once through ApiFailure. The retryable statuses are turned into a Server failure.
          if (r.Status < 500 && r.Status != 408) throw ApiFailure(r);
          net = new Failure { Kind = Kind.Server, Text = "HTTP " + r.Status + (r.Reason.Length > 0 ? " " + r.Reason : "") };
        }
        // Here net is always set, either by the catch or by the status branch above. A Fatal
        // transport failure such as a TLS error is never retried.
        if (net.Kind == Kind.Fatal)
          throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
            "The support portal call failed (" + net.Text + ").");
        if (attempt >= attempts)
        {
          // An HTTP status from the portal itself is a failed upload, not an
          // unreachable network.
          if (net.Kind == Kind.Server)
            throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
              "The support portal answered with an error after " + attempts + " attempt(s) (" + net.Text + ").");
          throw NetworkFailure(net, attempts, "support portal");
        }
        // Reports the failed try and sleeps the configured delay for this attempt number before
        // the next one.
        p.Say("Support portal call attempt " + attempt + " of " + attempts + " failed: " + net.Text);
        Sleep(DelayFor(p.O, attempt), p.Ct);
      }
    }

    static long LongOf(JObj o, string key, long fallback)
    {
      // A null object or a missing key gives the fallback.
      long? v = o == null ? (long?)null : o.Long(key);
      return v.HasValue ? v.Value : fallback;
    }

    // Proves the voucher with no file yet, and reports the per-file limit
    // and the ticket it belongs to.
    public static PreCheckResult CheckVoucher(string voucher, UploadOptions o,
      ISupportSink sink, System.Threading.CancellationToken ct)
    {
      // A voucher that cannot be normalized throws; a normalized one is POSTed to the check
      // endpoint with an empty object as the body.
      PreCheckResult res = new PreCheckResult { Method = "Portal" };
      string norm, msg;
      if (!SupportVoucher.Normalize(voucher, out norm, out msg))
        throw new SupportException(SupportErrors.VoucherInvalid, msg);
      Portal p = NewPortal(norm, o, sink, ct);
      try
      {
        JObj body = Api(p, "/support/log-uploads/check", new JObj(), o.PreCheckTimeoutMs, o.Attempts);
        res.Status = PreCheckStatus.Ok;
        res.TicketKey = body.Str("ticketKey") ?? "";
        res.VoucherExpiresAt = body.Str("voucherExpiresAt") ?? "";
        // Missing limits fall back to the built-in 5 GiB file cap and 16 MiB part size.
        res.MaxBytes = LongOf(body, "maxBytes", PortalMaxBytes);
        res.PartBytes = LongOf(body, "partBytes", PortalPartBytes);
        res.Message = "The support portal accepted the voucher" +
          (res.TicketKey.Length > 0 ? " (ticket " + res.TicketKey + ")" : "") + ".";
      }
      catch (PortalException ex)
      {
        res.Error = ex.Error;
        res.Message = ex.Message;
        // A voucher error or a rate limit gives Rejected, an unreachable portal gives Unreachable
        // with the firewall hint, and anything else gives Failed. Exceptions other than
        // PortalException, such as cancellation, propagate.
        if (ex.Stops) res.Status = PreCheckStatus.Rejected;
        else if (ex.Status == UploadStatus.Unreachable)
        {
          res.Status  = PreCheckStatus.Unreachable;
          res.Message = "The support portal could not be reached (" + Clip(ex.Message, 200) +
            "). The logs are collected locally; upload the file later or send it to support.";
          res.Hint = PortalUnreachableHint(o);
        }
        else res.Status = PreCheckStatus.Failed;
      }
      return res;
    }

    public static string PortalUnreachableHint(UploadOptions o)
    {
      // The proxy advice is added only on Linux.
      return "The support portal could not be reached. Allow " + PortalHosts(o) +
        " in the firewall or proxy" + (Platform.IsLinux ? " (behind a proxy, set HTTPS_PROXY for this command)" : "") +
        ". The bundle is kept on this computer: send the file to support manually.";
    }

    // ---- storage: one raw PUT per part, links refreshed on expiry ----

    static void RefreshLinks(Portal p, string id, LinkSet links, System.Collections.Generic.ICollection<int> parts)
    {
      JObj body = new JObj();
      // A single-link upload asks for a fresh link with an empty body; a multipart upload lists
      // the part numbers it needs. The answer is read as a refresh, with parts at the top level.
      if (!links.Single)
      {
        System.Collections.Generic.List<object> pn = new System.Collections.Generic.List<object>();
        foreach (int n in parts) pn.Add((long)n);
        body["partNumbers"] = pn;
      }
      p.Say("Asking the support portal for fresh upload links...");
      JObj j = Api(p, "/support/log-uploads/" + Uri.EscapeDataString(id) + "/links",
                   body, p.O.ConnectTimeoutMs, p.O.Attempts);
      links.Read(j, false);
    }

    // One PUT (single, or one part): links near expiry or answered with 403
    // are refreshed, network failures retry with back-off. The file is
    // streamed from its offset, never buffered whole.
    static void PutPart(Portal p, string id, LinkSet links, int part, string path,
      long offset, long length, string label)
    {
      // failures counts tries, including the one about to start. A 403 refresh gives its try back,
      // so at most two refreshes per call do not count against Attempts.
      int attempts = Math.Max(1, p.O.Attempts);
      int failures = 0, refreshes = 0;
      string last = "";
      Kind kind = Kind.Server;
      for (;;)
      {
        p.Ct.ThrowIfCancellationRequested();
        // Pending still contains the current part, because SendParts removes a part only after its
        // PUT succeeds, so the refresh renews this part's link too.
        if (links.NearExpiry)
          RefreshLinks(p, id, links, links.Pending);
        failures++;
        try
        {
          System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headers =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
          foreach (System.Collections.Generic.KeyValuePair<string, string> kv in links.Headers) headers.Add(kv);
          // The factory opens a new SliceStream on every try, so each retry rereads the part from
          // its offset instead of continuing a half-read stream.
          Reply r = Exchange(p, "PUT", links.UrlFor(part), headers, null, null,
            () => new SliceStream(path, offset, length, p.DoneBase, p.Total, label, p.Sink),
            length, p.O.ConnectTimeoutMs);
          if (r.Status >= 200 && r.Status < 300) return;
          // Expired links answer 403: fresh ones up to twice, then it counts.
          if (r.Status == 403 && refreshes < 2)
          {
            refreshes++;
            failures--;
            RefreshLinks(p, id, links, links.Pending);
            continue;
          }
          last = "storage answered HTTP " + r.Status + (r.Reason.Length > 0 ? " " + r.Reason : "");
          // Statuses other than 5xx, 408 and 429 fail the part at once.
          if (r.Status < 500 && r.Status != 408 && r.Status != 429)
            throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
              "The upload of " + label + " failed (" + last + ").");
          kind = Kind.Server;
        }
        catch (PortalException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
          if (p.Ct.IsCancellationRequested) throw new OperationCanceledException(p.Ct);
          Failure f = Classify(ex);
          if (f.Kind == Kind.Fatal)
            throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
              "The upload of " + label + " failed (" + f.Text + ").");
          last = f.Text;
          kind = f.Kind;
          if (failures >= attempts) throw NetworkFailure(f, attempts, "upload storage (" + label + ")");
        }
        // Reached only after an HTTP status. With 3 attempts and three 503 answers, this throws
        // "failed after 3 attempt(s) (storage answered HTTP 503 ...)".
        if (failures >= attempts)
          throw kind == Kind.Unreachable
            ? new PortalException(SupportErrors.UploadUnreachable, UploadStatus.Unreachable,
                "The upload storage could not be reached after " + attempts + " attempt(s) (" + last + ").")
            : new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
                "The upload of " + label + " failed after " + attempts + " attempt(s) (" + last + ").");
        p.Say(label + ": attempt " + failures + " of " + attempts + " failed: " + last);
        // The back-off uses the try count, so the delay list advances the same way as in Api and
        // Upload.
        Sleep(DelayFor(p.O, failures), p.Ct);
      }
    }

    static long PartLength(long size, long partSize, int part)
    {
      // For a 40 MiB file with 16 MiB parts, parts 1 and 2 are 16 MiB and part 3 is 8 MiB. part
      // must lie between 1 and the part count.
      return Math.Min(partSize, size - (part - 1) * partSize);
    }

    // Send a set of parts (all of them, or only those the portal said are
    // missing) and leave the portal holding them.
    static void SendParts(Portal p, string id, LinkSet links, string path,
      long size, long partSize, int totalParts,
      System.Collections.Generic.IList<int> parts)
    {
      // Pending is reset to exactly the parts to send. DoneBase starts at the bytes not being
      // sent, so resending only part 3 of 40 MiB starts the bar at 32 MiB.
      links.Pending.Clear();
      foreach (int n in parts) links.Pending.Add(n);
      long remaining = 0;
      foreach (int n in parts) remaining += links.Single ? size : PartLength(size, partSize, n);
      p.DoneBase = Math.Max(0, size - remaining);
      foreach (int part in parts)
      {
        long offset = links.Single ? 0 : (part - 1) * partSize;
        long length = links.Single ? size : PartLength(size, partSize, part);
        string label = links.Single ? "the file" : "part " + part + " of " + totalParts;
        // Parts go one at a time in list order. After each success the part leaves Pending, its
        // length is added to DoneBase, and the whole-file progress is reported.
        PutPart(p, id, links, links.Single ? 1 : part, path, offset, length, label);
        links.Pending.Remove(part);
        p.DoneBase += length;
        p.Sink.Progress(SupportProgress.Bytes(SupportStep.Upload, p.DoneBase, size, 0, 0, label, true));
      }
    }

    // The hostname and OS sent to the portal are clipped to 128 characters.
    public static string HostName(UploadOptions o)
    {
      // Uses the configured hostname when one is set, and the machine name otherwise.
      return Clip(!string.IsNullOrEmpty(o.SourceHostname) ? o.SourceHostname : Environment.MachineName, 128);
    }

    public static string OsName(UploadOptions o)
    {
      // A configured OS name wins. On Linux, PRETTY_NAME from /etc/os-release is used with its
      // quotes removed, so 'PRETTY_NAME="Example OS 1"' gives "Example OS 1"; failing that, the
      // runtime's OS description is used. On other systems, the WMI caption is used without a
      // leading "Microsoft ".
      if (!string.IsNullOrEmpty(o.SourceOs)) return Clip(o.SourceOs, 128);
      string name = "";
      try
      {
        if (Platform.IsLinux)
        {
          foreach (string line in File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release") : new string[0])
            if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) { name = line.Substring(12).Trim().Trim('"', '\''); break; }
          if (name.Length == 0) name = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
        else
        {
          foreach (System.Management.ManagementBaseObject os in Wmi.Query("root\\cimv2",
            "SELECT Caption FROM Win32_OperatingSystem"))
          { name = Convert.ToString(os["Caption"]); break; }
          if (name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) name = name.Substring(10);
        }
      }
      catch {}
      // Errors above are ignored, and an empty result falls back to the catalog's host OS name
      // before clipping.
      return Clip(name.Length > 0 ? name : UpdateCatalog.HostOsName, 128);
    }

    sealed class SliceStream : Stream
    {
      /// <summary>
      /// Streams one byte range of the file through its own FileStream. Reads are capped at the
      /// remaining slice length, so part 3 of a 40 MiB file with 16 MiB parts reads from 32 MiB for
      /// 8 MiB and stops there.
      /// </summary>
      readonly FileStream _fs;
      readonly long _len, _base, _total;
      readonly string _label;
      readonly ISupportSink _sink;
      long _read;
      long _last = Environment.TickCount;
      public SliceStream(string path, long offset, long length, long doneBase, long total,
                         string label, ISupportSink sink)
      {
        _fs = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan);
        // If the seek fails, the file is closed before the exception propagates, so a failed
        // construction leaves no open handle.
        try { _fs.Seek(offset, SeekOrigin.Begin); }
        catch { _fs.Dispose(); throw; }
        _len = length; _base = doneBase; _total = total; _label = label; _sink = sink;
      }
      public override int Read(byte[] buffer, int offset, int count)
      {
        int want = (int)Math.Min(count, _len - _read);
        if (want <= 0) return 0;
        int k = _fs.Read(buffer, offset, want);
        _read += k;
        // Progress is reported as _base plus the bytes read, against the whole file, so a
        // multi-part upload shows one rising bar. It fires at the end of the slice or every 200
        // ms.
        if (k == 0 || _read >= _len || Environment.TickCount - _last >= 200)
        {
          _last = Environment.TickCount;
          _sink.Progress(SupportProgress.Bytes(SupportStep.Upload, _base + _read, _total, 0, 0, _label, true));
        }
        return k;
      }
      protected override void Dispose(bool disposing)
      {
        // Disposing the stream closes the file; Exchange disposes the stream after every try.
        if (disposing) _fs.Dispose();
        base.Dispose(disposing);
      }
      public override bool CanRead { get { return true; } }
      public override bool CanSeek { get { return false; } }
      public override bool CanWrite { get { return false; } }
      public override long Length { get { return _len; } }
      public override long Position { get { return _read; } set { throw new NotSupportedException(); } }
      public override void Flush() {}
      public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
      public override void SetLength(long value) { throw new NotSupportedException(); }
      public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }

    // The body of the POST that starts a portal upload.
    static JObj InitBody(string fileName, long size, UploadOptions o)
    {
      // Describes the sending client: its version without the '+' suffix, plus the hostname and OS
      // name, each clipped to 128 characters.
      JObj src = new JObj();
      src["client"] = "control"; src["version"] = ClientVersion(o); src["hostname"] = HostName(o); src["os"] = OsName(o);
      // The file name is cut to its last 200 characters.
      return new JObj
      {
        ["filename"] = fileName.Length > 200 ? fileName.Substring(fileName.Length - 200) : fileName,
        ["size"] = size, ["contentType"] = "application/zip", ["source"] = src
      };
    }

    // One HTTP round trip: a non-2xx answer is returned, not thrown, and the
    // body is built afresh for every call.
    static Reply Exchange(Portal p, string method, string url,
      System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> headers,
      string contentType, byte[] payload, System.Func<Stream> bodyFactory, long bodyLength, int timeoutMs)
    {
      // Proxy lookup is per URL host, so portal calls and storage PUTs can use different proxies.
      ProxyInfo pinfo = p.ProxyOf(url);
      IHttpTransport transport = HttpTransport.Current;
      if (transport != null)
      {
        HttpTransportRequest tr = new HttpTransportRequest();
        tr.Method = method;
        tr.Url    = url;
        tr.ProxyUrl = ProxyUrlOf(pinfo);
        tr.ConnectTimeoutMs = timeoutMs;
        tr.ReadWriteTimeoutMs = p.O.ReadWriteTimeoutMs;
        tr.FollowRedirects = false;
        tr.Cancel = p.Ct;
        tr.AddHeader("User-Agent", p.UserAgent);
        foreach (System.Collections.Generic.KeyValuePair<string, string> h in headers)
          tr.AddHeader(h.Key, h.Value);
        if (contentType != null) tr.AddHeader("Content-Type", contentType);
        // A byte payload is sent with its exact length, and a streamed body is sent with the
        // caller's length and Expect: 100-continue. With neither, no body is attached; the body
        // stream is disposed in every case.
        Stream requestBody = null;
        if (payload != null)
        {
          requestBody = new MemoryStream(payload);
          tr.BodyLength = payload.Length;
        }
        else if (bodyFactory != null)
        {
          requestBody = bodyFactory();
          tr.BodyLength = bodyLength;
          tr.Expect100Continue = true;
        }
        tr.Body = requestBody;
        try
        {
          using (HttpTransportResponse hr = transport.Send(tr))
            return ReadReply(hr.Status, hr.Reason, hr.Body, hr.Header("Retry-After"));
        }
        finally { if (requestBody != null) requestBody.Dispose(); }
      }

      // The framework path applies the same rules: no redirects, the portal agent, and the
      // caller's timeouts.
      HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = method;
      req.AllowAutoRedirect = false;
      req.UserAgent = p.UserAgent;
      req.Timeout = timeoutMs;
      req.ReadWriteTimeout = p.O.ReadWriteTimeoutMs;
      req.Proxy = ProxyFor(pinfo);
      // Restricted headers from a link set are skipped here, and ContentLength is set from
      // bodyLength instead.
      foreach (System.Collections.Generic.KeyValuePair<string, string> h in headers)
        ApplyHeader(req, h.Key, h.Value);
      if (contentType != null) req.ContentType = contentType;
      Stream source = null;
      try
      {
        using (p.Ct.Register(req.Abort))
        {
          if (payload != null)
          {
            req.ContentLength = payload.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(payload, 0, payload.Length);
          }
          else if (bodyFactory != null)
          {
            // With buffering off, the stream goes straight to the socket. bodyFactory is called
            // only once the request is configured, and CopyBody must write exactly bodyLength
            // bytes.
            req.AllowWriteStreamBuffering = false;
            req.ContentLength = bodyLength;
            try { req.ServicePoint.Expect100Continue = true; } catch {}
            source = bodyFactory();
            using (Stream rs = req.GetRequestStream()) CopyBody(source, rs);
          }
          else req.ContentLength = 0;
          using (HttpWebResponse hr = (HttpWebResponse)req.GetResponse())
          using (Stream rs = hr.GetResponseStream())
            return ReadReply((int)hr.StatusCode, hr.StatusDescription, rs, hr.Headers["Retry-After"]);
        }
      }
      catch (WebException we) when (we.Response is HttpWebResponse)
      {
        // A non-2xx answer is classified by the caller: return it like the
        // transport path does rather than throwing.
        using (HttpWebResponse hr = (HttpWebResponse)we.Response)
        using (Stream rs = hr.GetResponseStream())
          return ReadReply((int)hr.StatusCode, hr.StatusDescription, rs, hr.Headers["Retry-After"]);
      }
      finally { if (source != null) source.Dispose(); }
    }

    // Content-Type, Accept and Referer are properties of HttpWebRequest;
    // restricted headers are left to the framework.
    internal static void ApplyHeader(HttpWebRequest req, string name, string value)
    {
      // Names are compared in lowercase. The three headers that HttpWebRequest exposes as
      // properties are set through those properties, and all others go through GoesInHeaders.
      switch ((name ?? "").ToLowerInvariant())
      {
        case "content-type": req.ContentType = value; return;
        case "accept":       req.Accept = value; return;
        case "referer":      req.Referer = value; return;
        default:
          if (!GoesInHeaders(name)) return;
          break;
      }
      req.Headers[name] = value;
    }

    internal static bool GoesInHeaders(string name)
    {
      // Returns false for the three property headers, for an empty name and for headers the
      // framework restricts, such as Host or Content-Length.
      string n = (name ?? "").ToLowerInvariant();
      if (n == "content-type" || n == "accept" || n == "referer") return false;
      return !string.IsNullOrEmpty(name) && !WebHeaderCollection.IsRestricted(name);
    }

    static void CopyBody(Stream from, Stream to)
    {
      // A plain copy with no progress reporting, since SliceStream reports its own progress as it
      // is read.
      byte[] buf = new byte[64 << 10];
      int k;
      while ((k = from.Read(buf, 0, buf.Length)) > 0) to.Write(buf, 0, k);
      to.Flush();
    }

    static Reply ReadReply(int status, string reason, Stream body, string retryAfter)
    {
      // The loop checks the size before each read, so the text stops at the first 8 KiB chunk that
      // reaches MaxReplyBytes. A read error keeps whatever arrived and never fails the exchange.
      Reply r = new Reply { Status = status, Reason = reason ?? "", RetryAfter = retryAfter ?? "" };
      try
      {
        if (body != null)
        {
          MemoryStream ms = new MemoryStream();
          byte[] buf = new byte[8192];
          int k;
          while (ms.Length < MaxReplyBytes && (k = body.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, k);
          r.Text = Encoding.UTF8.GetString(ms.ToArray());
        }
      }
      catch {}
      return r;
    }

    static Portal NewPortal(string voucher, UploadOptions o, ISupportSink sink,
      System.Threading.CancellationToken ct)
    {
      // The user agent is PortalUserAgent when set, and otherwise is built from the client version
      // and the host OS name.
      Portal p = new Portal();
      p.O = o;
      p.Voucher = voucher;
      p.Sink = sink ?? NullSupportSink.Instance;
      p.Ct = ct;
      p.UserAgent = !string.IsNullOrEmpty(o.PortalUserAgent) ? o.PortalUserAgent
        : "GarsaniaControl/" + ClientVersion(o) + " (" + UpdateCatalog.HostOsName + ")";
      return p;
    }

    // The whole portal flow: size check, init, send (single PUT or one PUT
    // per part), complete. Missing parts (409) are resent up to three times;
    // on failure the upload is aborted and the bundle stays local.
    public static UploadResult UploadWithVoucher(string zipPath, string voucher,
      UploadOptions o, PreCheckResult check, ISupportSink sink, System.Threading.CancellationToken ct)
    {
      // Validation errors and a missing bundle throw, like in Upload. Network outcomes come back
      // in the result.
      sink = sink ?? NullSupportSink.Instance;
      string norm, msg;
      if (!SupportVoucher.Normalize(voucher, out norm, out msg))
        throw new SupportException(SupportErrors.VoucherInvalid, msg);
      FileInfo fi = new FileInfo(zipPath);
      if (!fi.Exists)
        throw new SupportException(SupportErrors.UploadFailed,
          "The bundle '" + zipPath + "' does not exist.");

      string name = RemoteFileName(zipPath);   // no path component ever
      long size = fi.Length;
      UploadResult res = new UploadResult();
      res.Bytes = size;
      res.Method = "Portal";
      res.TicketKey = check != null ? check.TicketKey : "";
      // A positive MaxBytes from an earlier voucher check overrides the built-in cap.
      long maxBytes = check != null && check.MaxBytes > 0 ? check.MaxBytes : PortalMaxBytes;
      // Pre-flight size test: never start what the portal would refuse at 413.
      if (size > maxBytes)
      {
        // An oversize file returns Failed without any contact with the portal, and the step is
        // marked Skipped rather than Failed.
        res.Status  = UploadStatus.Failed;
        res.Error   = SupportErrors.UploadTooLarge;
        res.Message = TooLargeText(size, maxBytes);
        res.Hint    = res.Error.PlatformHint + " The bundle is at: " + zipPath;
        sink.StepChanged(SupportStep.Upload, StepState.Skipped, "too large");
        return res;
      }

      Portal p = NewPortal(norm, o, sink, ct);
      p.Total = size;
      // Resolving the portal's proxy here fills the Portal cache, so Exchange reuses it for the
      // API calls.
      ProxyInfo pinfo = o.UseSystemProxy ? p.ProxyOf(o.PortalBaseUrl) : null;
      if (pinfo != null && !string.IsNullOrEmpty(pinfo.Uri))
        res.Proxy = Redactor.Line(pinfo.Uri) + " (" + pinfo.Source + ")";

      sink.StepChanged(SupportStep.Upload, StepState.Running, "");
      // id stays null until init returns one; the catches below call Abort only when there is a
      // transaction to discard.
      string id = null;
      try
      {
        JObj init = Api(p, "/support/log-uploads", InitBody(name, size, o), o.ConnectTimeoutMs, o.Attempts);
        id = init.Str("id") ?? "";
        // An empty id is a failure, and id is reset so no abort is sent.
        if (id.Length == 0) { id = null; throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed, "The support portal did not return an upload id."); }
        if (!string.IsNullOrEmpty(init.Str("ticketKey"))) res.TicketKey = init.Str("ticketKey");
        LinkSet links = new LinkSet();
        links.Read(init, true);

        // Part geometry.
        long partSize = PortalPartBytes;
        int totalParts = 1;
        System.Collections.Generic.List<int> parts = new System.Collections.Generic.List<int>();
        if (links.Single) parts.Add(1);
        else
        {
          JObj multi = init.Obj("multipart");
          if (multi == null) throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed, "The support portal gave neither a single link nor parts.");
          partSize = LongOf(multi, "partSize", PortalPartBytes);
          if (partSize <= 0) throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed, "The support portal gave an invalid part size.");
          // The part count rounds up: 40 MiB with 16 MiB parts gives 3. Every part from 1 to the
          // count needs a link before anything is sent, and a zero-byte file gives zero parts, so
          // nothing is PUT before complete.
          totalParts = (int)((size + partSize - 1) / partSize);
          for (int i = 1; i <= totalParts; i++)
          {
            if (!links.PartUrls.ContainsKey(i))
              throw new PortalException(SupportErrors.UploadFailed, UploadStatus.Failed,
                "The support portal gave no link for part " + i + " of " + totalParts + ".");
            parts.Add(i);
          }
        }
        p.Say((links.Single ? "Uploading " + name + " in one piece" :
                "Uploading " + name + " in " + totalParts + " parts of " + ByteFormat.Size(partSize)) +
              (res.TicketKey.Length > 0 ? " to ticket " + res.TicketKey : "") + "...");
        SendParts(p, id, links, zipPath, size, partSize, totalParts, parts);

        // Complete, resending up to three times what the portal says is
        // missing; the complete step gets its own timeout.
        JObj done = null;
        // Complete runs with its own timeout. A 409 in rounds 1 to 3 resends the missing parts and
        // loops, and a 409 in round 4, or any other error, leaves the loop through the outer
        // catch.
        for (int round = 1; done == null; round++)
        {
          try { done = Api(p, "/support/log-uploads/" + Uri.EscapeDataString(id) + "/complete",
                    new JObj(), o.CompleteTimeoutMs, o.Attempts); }
          catch (PortalException pe) when (pe.Http == 409 && round <= 3)
          {
            System.Collections.Generic.List<int> miss = new System.Collections.Generic.List<int>(pe.Missing);
            // A single-link upload with no missing list resends the whole file as part 1. A
            // multipart 409 without part numbers is rethrown.
            if (miss.Count == 0 && links.Single) miss.Add(1);
            if (miss.Count == 0) throw;
            miss.Sort();
            p.Say("The support portal is missing " + (links.Single ? "the file" : miss.Count + " part(s)") +
                  "; sending " + (links.Single ? "it" : "them") + " again...");
            // The missing parts get fresh links before they are resent, since their old links may
            // have expired.
            RefreshLinks(p, id, links, miss);
            SendParts(p, id, links, zipPath, size, partSize, totalParts, miss);
          }
        }
        res.Status    = UploadStatus.Uploaded;
        res.TicketKey = done.Str("ticketKey") ?? res.TicketKey;
        // ServerBytes is -1 when the portal gives no size. Verified needs the portal's verified
        // flag and, when a size is given, an equal size: a flag of true with size 120 against 100
        // local bytes is not verified.
        res.ServerBytes = LongOf(done, "size", -1);
        res.Verified  = done.Bool("verified") && (res.ServerBytes < 0 || res.ServerBytes == size);
        res.Message   = "Uploaded " + name + " (" + ByteFormat.Size(size) + ") to support" +
          (res.TicketKey.Length > 0 ? " ticket " + res.TicketKey : "") +
          (res.Verified ? "; the portal reports the same size."
                        : "; the portal could not confirm the size" +
                          (res.ServerBytes >= 0 ? " (it holds " + ByteFormat.Size(res.ServerBytes) + ")" : "") +
                          ", so the file may be incomplete.");
        sink.Progress(SupportProgress.Bytes(SupportStep.Upload, size, size, 1, 1, name, true));
        sink.StepChanged(SupportStep.Upload, StepState.Done, "support portal");
        return res;
      }
      catch (OperationCanceledException)
      {
        // A cancel still asks the portal to drop the transaction before rethrowing; Abort runs
        // with its own token.
        if (id != null) Abort(o, norm, id);
        throw;
      }
      catch (PortalException pe)
      {
        // The transaction is discarded and the failure becomes the result. The unreachable case
        // gets the firewall hint, and every hint ends with the bundle path.
        if (id != null) Abort(o, norm, id);
        res.Status = pe.Status;
        res.Error  = pe.Error;
        res.Message = pe.Message;
        res.Hint = pe.Error == SupportErrors.UploadUnreachable
          ? PortalUnreachableHint(o) + " The bundle is at: " + zipPath
          : pe.Error.PlatformHint + " The bundle is at: " + zipPath;
        sink.StepChanged(SupportStep.Upload, StepState.Failed, res.Message);
        return res;
      }
    }

    public static string TooLargeText(long size, long max)
    {
      // Names both sizes in human units and states that nothing was uploaded.
      return "The bundle is " + ByteFormat.Size(size) + ", more than the " +
        ByteFormat.Size(max) + " the support portal accepts for one upload; it was not uploaded.";
    }

    // Best effort: ask the portal to discard an unfinished transaction;
    // whatever the answer, nothing the caller reports depends on it.
    static void Abort(UploadOptions o, string voucher, string id)
    {
      // Uses a fresh Portal with a no-op sink and no cancellation, so it still runs after a
      // cancel. Each try is limited to 10 s with two attempts, and every exception is swallowed.
      try { Api(NewPortal(voucher, o, NullSupportSink.Instance, System.Threading.CancellationToken.None),
                "/support/log-uploads/" + Uri.EscapeDataString(id) + "/abort", new JObj(),
                Math.Min(o.ConnectTimeoutMs, 10000), 2); }
      catch {}
    }
  }
}
