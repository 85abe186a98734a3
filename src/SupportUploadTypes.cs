/*
 * Plain data types for the support upload: results of the pre-check and the upload, options that
 * take their defaults from environment variables, and an exception carrying an HTTP status code.
 * Options fields are read from the environment each time UploadOptions is constructed.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Garsania.Setup
{
    public sealed class PreCheckResult
    {
        public PreCheckStatus Status;
        public SupportError Error;
        public long MaxBytes;
        public long PartBytes;
        public string Method = "";
        public string Message = "";
        public string Hint = "";
        public string TicketKey = "";
        public string VoucherExpiresAt = "";
    }

    public sealed class UploadResult
    {
        public UploadStatus Status;
        public string Method = "";
        public string TicketKey = "";
        public bool Verified;
        /// <summary>
        /// Set to -1 by default, so a real size of 0 can be told apart from no value.
        /// </summary>
        public long ServerBytes = -1;
        public int Attempts;
        public long Bytes;
        public string RemoteUrl = "";
        public SupportError Error;
        public string Message = "";
        public string Hint = "";
        public string Proxy = "direct";

        /// <summary>
        /// Only the Uploaded status counts as success; every other status is reported as failure.
        /// </summary>
        public bool Success { get { return Status == UploadStatus.Uploaded; } }
    }

    public sealed class UploadOptions
    {
        public const string DefaultPortalUrl = "https://api.support.example";
        public string WebDavBaseUrl = Env("WEBDAV_BASE_URL", "https://webdav.files.example");
        public string WebDavRemotePath = Environment.GetEnvironmentVariable("WEBDAV_REMOTE_PATH") ?? "";
        public string FtpBaseUrl = Env("FTP_BASE_URL", "ftp://ftp.files.example/");
        public const string PortalUrlVariable = "GARSANIA_SUPPORT_API_URL";
        /// <summary>
        /// Trailing slashes are trimmed so paths can be appended with a single "/".
        /// </summary>
        public string PortalBaseUrl =
            Env(PortalUrlVariable, DefaultPortalUrl).TrimEnd('/');
        public string PortalUserAgent;
        public string SourceVersion;
        public string SourceHostname;
        public string SourceOs;
        public int CompleteTimeoutMs = 300000;
        public int MaxRateLimitWaitSeconds = 60;
        public bool UseSystemProxy = true;
        public bool EnableFtpFallback = true;
        public int Attempts = 3;
        /// <summary>
        /// Three delays match the default of three Attempts.
        /// </summary>
        public int[] RetryDelaysMs = new[] { 2000, 5000, 15000 };
        public int PreCheckTimeoutMs = 15000;
        public int ConnectTimeoutMs = 30000;
        public int ReadWriteTimeoutMs = 120000;
        public string UserAgent = "Garsania-Support-Bundle/1.0";
        public bool SendChunked;
        /// <summary>
        /// An unset, empty or whitespace-only variable yields the fallback; a set value is trimmed.
        /// </summary>
        static string Env(string name, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
        }
    }

    // An HTTP failure with its status code.
    internal sealed class UploadHttpException : Exception
    {
        /// <summary>
        /// Keeps the numeric code so callers can branch on it without parsing the message.
        /// </summary>
        public readonly int Code;
        /// <summary>
        /// The message reads "HTTP 503 Service Unavailable", or just "HTTP 503" when the text is
        /// empty.
        /// </summary>
        public UploadHttpException(int code, string text)
            : base("HTTP " + code + (string.IsNullOrEmpty(text) ? "" : " " + text)) { Code = code; }
    }
}
