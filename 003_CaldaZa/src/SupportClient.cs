/*
 * Sends a support ticket to an HTTP endpoint with two Rebex requests limited to TLS 1.2. A GET
 * first fetches a challenge string. A multipart POST then sends a "packet" part and, optionally, a
 * ZIP file part. The packet is base64url-encoded JSON holding that challenge, the user's details,
 * application and OS information, and the ZIP's name and SHA-256 when a file is attached. Both
 * server replies are JSON objects with a "success" flag. Any failure, whether local validation,
 * transport or server refusal, is thrown as an exception instead of being returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Rebex;
using Rebex.Net;
using Utils;

public class SupportClient
{
    private const string DefaultServerUrl = "https://support.example/api/send-report.php";
    /// <summary>
    /// 15 * 1024 * 1024 = 15,728,640 bytes; a file of exactly this size still passes the check
    /// below.
    /// </summary>
    private const long MaxFileSize = 15 * 1024 * 1024;
    private const int Timeout = 60000;                  // 1 minute
    private readonly HttpRequestCreator _http;
    private readonly string ServerUrl;

    /// <summary>A blank serverUrl gives the default support server.</summary>
    public SupportClient(string serverUrl)
    {
        // A null, empty or whitespace-only URL selects the default server; any other value is used
        // as given, and query parameters are appended to it.
        ServerUrl = serverUrl.IsNullOrWhiteSpace() ? DefaultServerUrl : serverUrl;
        // The license key is set globally each time a client is constructed, before the request
        // creator is made.
        Licensing.Key = @"YOUR_REBEX_LICENSE_KEY";

        _http = new HttpRequestCreator();

        // Only TLS 1.2 is allowed for both the challenge and ticket requests.
        _http.Settings.SslAllowedVersions = Rebex.Net.TlsVersion.TLS12;
    }

    /// <summary>
    /// Validates the inputs, fetches a challenge, builds the JSON packet and multipart body, posts
    /// it and parses the reply. The out values give the caller the challenge, raw server response
    /// and unencoded JSON for logging. None of them is meaningful if the method throws.
    /// </summary>
    public SupportResult SendTicket(
        string subject,
        string message,
        string email,
        string userName,
        string zipFilePath,
        string applicationVersion,
        string build,
		out string challenge,
		out string responseText,
		out string json
	)
	{
        // Blank input is rejected before any network traffic.
        if (subject.IsNullOrWhiteSpace())
            throw new ArgumentException("Subject is required", nameof(subject));

        if (message.IsNullOrWhiteSpace())
            throw new ArgumentException("Message is required", nameof(message));

        // The challenge is fetched before the ZIP checks, so an invalid file still costs one GET
        // request.
        challenge = GetChallenge();

		string filename = null;
        string sha256 = null;

        if (!zipFilePath.IsNullOrWhiteSpace())
        {
            if (!LongFile.Exists(zipFilePath))
                throw new FileNotFoundException("ZIP file was not found", zipFilePath);

            var fileInfo = new FileInfo(zipFilePath);
            if (fileInfo.Length <= 0)
                throw new Exception("ZIP file is empty");

            if (fileInfo.Length > MaxFileSize)
                throw new Exception("ZIP file exceeds 15 MB");

            // Only the extension is checked, case-insensitively ("LOG.ZIP" passes); the file's
            // content is not inspected.
            if (!String.Equals(LongPath.GetExtension(zipFilePath), ".zip", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Only ZIP files are allowed");

            filename = Path.GetFileName(zipFilePath);
            // Produces 64 lowercase hex characters; the file is read once here and again when it
            // is copied into the form.
            sha256 = CalculateSha256(zipFilePath);
        }

        // Null email or user name becomes an empty string, and all text values are trimmed before
        // serialization.
        var clientInfo = new Dictionary<string, object>
        {
            ["v"] = 1,
            ["action"] = "create_support_ticket",
            ["challenge"] = challenge,
            ["email"] = (email ?? "").Trim(),
            ["userName"] = (userName ?? "").Trim(),
            ["subject"] = (subject ?? "").Trim(),
            ["message"] = (message ?? "").Trim()
        };

        Dictionary<string, object> application = new Dictionary<string, object>
        {
            ["version"] = applicationVersion ?? "",
            ["os"] = OSVersionInfo.DetailedDescription,
            ["build"] = build ?? ""
        };
        // The nested dictionary serializes as a nested JSON object under "application".
        clientInfo["application"] = application;

        // The attachment entry is present exactly when a file part is added to the form below, so
        // the server can match the name and hash to the upload.
        if (!zipFilePath.IsNullOrWhiteSpace())
        {
            var attachment = new Dictionary<string, object>
            {
                ["name"] = filename,
                ["sha256"] = sha256
            };
            clientInfo["attachment"] = attachment;
        }

        var serializer = new JavaScriptSerializer();
		json = serializer.Serialize(clientInfo);
        // Base64url keeps the packet free of '+', '/' and '=' characters.
        var encodedPacket = Base64UrlEncode(Encoding.UTF8.GetBytes(json));

        // The "N" format gives 32 hex digits without hyphens, making it unlikely that the boundary
        // also appears inside the ZIP bytes.
        string boundary = "----MyProgram" + Guid.NewGuid().ToString("N");

        var supportTicketUrl = $"{ServerUrl}?action=sendticket";
        var req = _http.Create(supportTicketUrl);
        req.Method = "POST";
        req.Timeout = Timeout;
        req.ContentType = "multipart/form-data; boundary=" + boundary;

        // The whole body is buffered so that ContentLength is known before sending; memory use is
        // about the ZIP size plus a few hundred bytes.
        using (var form = new MemoryStream())
        {
            WriteString(form, "--" + boundary + "\r\n");
            WriteString(form, "Content-Disposition: form-data; name=\"packet\"\r\n");
            WriteString(form, "Content-Type: text/plain; charset=utf-8\r\n");
            WriteString(form, "\r\n");
            WriteString(form, encodedPacket);
            WriteString(form, "\r\n");

            if (!zipFilePath.IsNullOrWhiteSpace())
            {
                WriteString(form, "--" + boundary + "\r\n");
                // The filename is quoted in the header, so EscapeFilename replaces characters that
                // would end the quote or the header line.
                WriteString(form, "Content-Disposition: form-data; name=\"file\"; filename=\"" + EscapeFilename(filename) + "\"\r\n");
                WriteString(form, "Content-Type: application/zip\r\n");
                WriteString(form, "Content-Transfer-Encoding: binary\r\n");
                WriteString(form, "\r\n");

                using (var source = new FileStream(
                    zipFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read
                ))
                {
                    // The ZIP bytes are copied unchanged, then followed by CRLF before the next
                    // boundary.
                    source.CopyTo(form);
                }

                WriteString(form, "\r\n");
            }

            // The trailing "--" after the boundary marks the end of the form.
            WriteString(form, "--" + boundary + "--\r\n");

            var bytes = form.ToArray();

            // The length must be set before GetRequestStream is opened.
            req.ContentLength = bytes.Length;

            using (var stream = req.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            using (var response = (HttpResponse)req.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                responseText = reader.ReadToEnd();
                // A reply without a true "success" value throws here.
                return ParseSupportResult(responseText);
            }
        }
    }

	/// <summary>
	/// Issues the GET with the same timeout as the ticket request and returns the validated
	/// challenge string.
	/// </summary>
	private string GetChallenge()
	{
        var supportTicketChallengeUrl = $"{ServerUrl}?action=getchallenge";
        var req = (System.Net.WebRequest)_http.Create(supportTicketChallengeUrl);
        req.Method = "GET";
        req.Timeout = Timeout;

        using (var response = (HttpResponse)req.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            var responseText = reader.ReadToEnd();
            return ParseChallenge(responseText);
        }
    }

    /// <summary>
    /// Succeeds only when "success" is present and converts to true and "challenge" is non-blank.
    /// For example, {"success":false,"error":"busy"} throws "Could not get challenge: busy". A
    /// reply with no "success" key fails the same way, with "Unknown server error." as its text.
    /// </summary>
    private string ParseChallenge(string json)
    {
        var serializer = new JavaScriptSerializer();
        var result = serializer.Deserialize<Dictionary<string, object>>(json);

        if (result == null)
            throw new Exception("Invalid challenge response.");

        bool ok = result.ContainsKey("success") && Convert.ToBoolean(result["success"]);
        if (!ok)
        {
            var error = result.ContainsKey("error") ? Convert.ToString(result["error"]) : "Unknown server error.";
            throw new Exception("Could not get challenge: " + error);
        }

        var challenge = result.ContainsKey("challenge") ? Convert.ToString(result["challenge"]) : "";
        if (challenge.IsNullOrWhiteSpace())
            throw new Exception("Server returned an empty challenge.");

        return challenge;
    }

    /// <summary>
    /// Never returns a failed result: a rejection throws with the server's "error" text or a
    /// generic message. A successful reply without "requestId" yields a null RequestId.
    /// </summary>
    private SupportResult ParseSupportResult(string json)
    {
        var serializer = new JavaScriptSerializer();
        var result = serializer.Deserialize<Dictionary<string, object>>(json);

        if (result == null)
            throw new Exception("Invalid response from support server.");

        bool ok = result.ContainsKey("success") && Convert.ToBoolean(result["success"]);
        string requestId = result.ContainsKey("requestId") ? Convert.ToString(result["requestId"]) : null;
        string error = result.ContainsKey("error") ? Convert.ToString(result["error"]) : null;

        if (!ok)
            throw new Exception(error != null ? error : "Support server rejected the request.");

        return new SupportResult
        {
            Success = true,
            RequestId = requestId,
            Error = null
        };
    }

    private static string CalculateSha256(string filePath)
    {
        using (var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read
        ))
        using (var sha = SHA256.Create())
        {
            var hash = sha.ComputeHash(stream);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));

            return sb.ToString();
        }
    }

    /// <summary>
    /// Standard Base64 with padding removed and '+' and '/' swapped for '-' and '_'. For example,
    /// bytes FB FF give "+/8=", which becomes "-_8".
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes writes no byte-order mark, so boundaries and headers reach the stream
    /// as plain bytes.
    /// </summary>
    private static void WriteString(Stream stream, string value)
    {
        var data = Encoding.UTF8.GetBytes(value);
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Replaces backslash, double quote, CR and LF with underscores; for example, a"b.zip becomes
    /// a_b.zip.
    /// </summary>
    private static string EscapeFilename(string filename)
    {
        return filename
            .Replace("\\", "_")
            .Replace("\"", "_")
            .Replace("\r", "_")
            .Replace("\n", "_");
    }
}

/// <summary>
/// ParseSupportResult only builds this for a successful reply; failures are thrown as exceptions.
/// </summary>
public class SupportResult
{
    public bool Success { get; set; }
    public string RequestId { get; set; }
    public string Error { get; set; }
}
