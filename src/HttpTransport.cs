using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Garsania.Setup {
public sealed class HttpTransportException : IOException {
    /// <summary>
    /// Tells the caller what kind of HTTP failure this was without parsing the message.
    /// </summary>
    public readonly HttpFailureKind Kind;
    public HttpTransportException(HttpFailureKind kind, string message) : base(message) { Kind = kind; }
    public HttpTransportException(HttpFailureKind kind, string message, Exception inner) : base(message, inner) { Kind = kind; }
}

/// <summary>One request to be executed. Body may be a stream to copy, or null.</summary>
public sealed class HttpTransportRequest {
    public string Method = "GET";
    public string Url = "";
    public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
    public Stream Body;
    /// <summary>
    /// -1 means the length is unknown.
    /// </summary>
    public long BodyLength = -1;
    public bool FollowRedirects;
    public int MaxRedirects = 10;
    public bool Expect100Continue;
    public int ConnectTimeoutMs = 30000;
    public int ReadWriteTimeoutMs = 120000;
    public string ProxyUrl;
    /// <summary>
    /// The default token can never be cancelled.
    /// </summary>
    public CancellationToken Cancel;          // default none

    public void AddHeader(string name, string value) {
        Headers.Add(new KeyValuePair<string, string>(name, value));
    }
}

/// <summary>One response, with the object that owns the connection.</summary>
public sealed class HttpTransportResponse : IDisposable {
    public int Status;
    public string Reason = "";
    public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string FinalUrl = "";
    /// <summary>
    /// -1 means the server gave no length.
    /// </summary>
    public long ContentLength = -1;
    /// <summary>
    /// Stream.Null stands in when there is no body, so readers never get null.
    /// </summary>
    public Stream Body = Stream.Null;
    public IDisposable Owner;                 // the response / client to close

    public string Header(string name) {
        string v;
        return Headers.TryGetValue(name, out v) ? v : null;
    }

    /// <summary>
    /// The body is disposed before its owner; each step swallows its own error so that the second
    /// one still runs.
    /// </summary>
    public void Dispose() {
        try { if (Body != null) Body.Dispose(); } catch { }
        try { if (Owner != null) Owner.Dispose(); } catch { }
    }
}
public sealed class FtpTransportException : IOException {
    public readonly int Code;
    public FtpTransportException(int code, string message) : base(message) { Code = code; }
    /// <summary>
    /// Code 0 means no FTP reply code was received, as with a wrapped transport failure.
    /// </summary>
    public FtpTransportException(string message, Exception inner) : base(message, inner) { Code = 0; }
}
}
namespace Garsania.Setup {
/// <summary>Tls is fatal, Protocol counts as a server error, anything else as unreachable.</summary>
public enum HttpFailureKind { Network, Tls, Protocol }

/// <summary>A pluggable HTTP stack; when HttpTransport.Current is null, HttpWebRequest is used.</summary>
public interface IHttpTransport {
    HttpTransportResponse Send(HttpTransportRequest request);
}

/// <summary>The FTP fallback of the support upload; it throws FtpTransportException.</summary>
public interface IFtpTransport {
    void List(string host, int port, string user, string password, string path, int timeoutMs, CancellationToken ct);
    void Store(string host, int port, string user, string password, string path, Stream data, long length, int timeoutMs, CancellationToken ct);
    long Size(string host, int port, string user, string password, string path, int timeoutMs, CancellationToken ct);
}

/// <summary>Settable globals; null means the built-in .NET classes.</summary>
public static class HttpTransport {
    public static IHttpTransport Current;
    public static IFtpTransport Ftp;
}
}
