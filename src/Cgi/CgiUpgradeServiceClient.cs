/*
 * Talks to an upgrade server over HTTP and streams update files to the caller.
 * GetUpdateVersionInfoAsync makes three requests in a fixed order. First it posts a file-list
 * request that names the available version. Next it posts a request for a fixed link file whose
 * base64 content decodes to a URL. Last it GETs the versions XML from that URL and picks the entry
 * matching the available version. Every POST goes to the single server URL set in the constructor
 * and passes through ThrowOnErrorAnswer before deserialization. DownloadUpdateAsync copies a
 * response body into a caller-owned stream in BufferSize chunks, with throttled progress reports.
 */
using AlmeVio.NET.Cgi.XML;
using AlmeVio.NET.Cgi.XML.FileList;
using AlmeVio.NET.Cgi.XML.GetFile;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;

namespace AlmeVio.NET.Cgi;

/// <summary>
/// Carries the server's error code next to the message; ThrowOnErrorAnswer passes "-1" when the
/// response has no code.
/// </summary>
public class CgiUpgradeClientException : AlmeVioException
{
    public CgiUpgradeClientException(string message, string code) : base(message, code)
    {
    }

    public CgiUpgradeClientException(string message, Exception innerException, string code) : base(message, innerException, code)
    {
    }
}

public sealed class CgiUpgradeServiceClient : IUpgradeServiceClient
{
    /// <summary>
    /// Length of the read buffer in DownloadUpdateAsync; with 0 the first Read returns 0, so the
    /// copy loop writes nothing.
    /// </summary>
    public required int BufferSize { get; init; }

    /// <summary>
    /// Compared with a strict greater-than, so at 1000 a report fires on the first chunk read after
    /// more than 1000 ms. A negative value makes every chunk report, and 0 disables all reports,
    /// including the final one.
    /// </summary>
    public long DownloadProgressReportInterval { get; set; } = 1000; // ms

    // "._DORTELOR_UPGRADE_url" - contains a URL to the versions file
    private const string VERSION_LINK_FILE = "._DORTELOR_UPGRADE_url";
    private readonly ILogger<CgiUpgradeServiceClient> _logger;
    private readonly HttpClient _httpClient;
    private readonly string _upgradeServerUrl;

    public CgiUpgradeServiceClient(ILogger<CgiUpgradeServiceClient> logger, HttpClient httpClient, Uri upgradeServerUrl)
    {
        _logger = logger;
        _httpClient = httpClient;
        // Stored as AbsoluteUri text; PostAsync sends every request to this exact string.
        _upgradeServerUrl = upgradeServerUrl.AbsoluteUri;
    }

    /// <summary>
    /// Returns null in two cases: no file-list answer, or no versions entry for the announced
    /// version. HTTP failures, server error answers and malformed XML propagate as exceptions
    /// instead.
    /// </summary>
    public async Task<UpdateVersionInfo?> GetUpdateVersionInfoAsync(string appName, string distributionId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Downloading update file list");
        GetFileListResponse? fileListResponse = await PostAsync<GetFileListResponse>(
            new GetFileListRequest()
            {
                Request = new()
                {
                    Header = new()
                    {
                        ClientApp = appName,
                        DistroID = distributionId
                    }
                }
            }.ToXml(), cancellationToken);

        if (fileListResponse is null)
        {
            _logger.LogError("Could not download upgrade file list");
            return null;
        }
        _logger.LogDebug("Downloaded file list for product {ProductName} version {ProductVersion}",
            fileListResponse.Answer.product_name, fileListResponse.Answer.product_version);

        // Get Version File URL
        _logger.LogInformation("Downloading version link file");
        // Sends the same client header as the file-list request; only the body differs, asking for
        // VERSION_LINK_FILE.
        GetFileResponse versionLinkFileResponse = await PostAsync<GetFileResponse>(
            new GetFileRequest()
            {
                Request = new()
                {
                    Header = new()
                    {
                        ClientApp = appName,
                        DistroID = distributionId
                    },
                    Body = new()
                    {
                        DownloadRequest = new()
                        {
                            File = new()
                            {
                                Path = VERSION_LINK_FILE
                            }
                        }
                    }
                }
            }.ToXml(), cancellationToken);

        _logger.LogDebug("Downloaded version file link for product {ProductName} version {ProductVersion}",
            versionLinkFileResponse.Answer.product_name, versionLinkFileResponse.Answer.product_version);

        // `versions` file is an XML file that contains version updates, with a link, msi params etc.
        string versionsFileLink = Encoding.UTF8.GetString(versionLinkFileResponse.Answer.Body.OK.File.FromBase64String());

        _logger.LogDebug("Version file link: {VersionsFileLink}", versionsFileLink);

        // This GET targets the decoded link rather than the server URL, and its answer is not
        // scanned for an error Body.
        _logger.LogInformation("Downloading versions file info");

        // Get Versions XML
        Versions versionsFile = await GetXmlAsync<Versions>(versionsFileLink, cancellationToken);

        _logger.LogDebug("Downloaded versions file with {VersionCount} versions", versionsFile.Version.Count);

        // Might not be the newest version if client version is higher than the newest non-skipped version
        // Therefore the need to find the version by the reported new version
        var availableVersion = fileListResponse.Answer.Body.OK.Version;
        // Equality match on the version text; if the versions file lists it twice, List.Find
        // returns the first entry.
        var availableVersionInfo = versionsFile.Version.Find(v => v.NewVersion == availableVersion);

        if (availableVersionInfo is null)
        {
            _logger.LogError("No version info found for available version {AvailableVersion}", availableVersion);
            return null;
        }

        _logger.LogInformation("Found update version info for version {AvailableVersion}", availableVersion);

        return availableVersionInfo.FromXmlVersion();
    }

    /// <summary>
    /// Shared no-op sink, so the copy loop can call Report without null checks.
    /// </summary>
    private static readonly IProgress<DownloadProgress> _noProgress = new Progress<DownloadProgress>(_ => { });
    /// <summary>
    /// Neither disposes nor rewinds destination; bytes go in at its current position, and the
    /// caller owns closing it.
    /// </summary>
    public async Task DownloadUpdateAsync(
        Stream destination,
        string url,
        IProgress<DownloadProgress>? progressReport = null,
        CancellationToken cancellationToken = default)
    {
        if (!destination.CanWrite)
        {
            _logger.LogError("Destination stream must be writable for download");
            throw new ArgumentException("Destination stream must be writable.", nameof(destination));
        }

        _logger.LogInformation("Downloading update from {Url}", url);
        // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed below
        // instead of being buffered whole in memory.
        using var response = await _httpClient.SendAsync(
            new(HttpMethod.Get, url),
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Failed to download update file, status: {StatusCode}, response body: {Body}",
                response.StatusCode, await response.Content.ReadAsStringAsync());
            // Throws HttpRequestException after the body has been logged, so a failed status never
            // reaches the copy loop.
            response.EnsureSuccessStatusCode();
        }

        // An interval of 0 turns progress reports off.
        progressReport = DownloadProgressReportInterval == 0 ? _noProgress : progressReport ?? _noProgress;
        // A total of -1 means the server sent no Content-Length, so consumers cannot compute a
        // percentage.
        DownloadProgress progress = new(0, response.Content.Headers.ContentLength ?? -1);

        using Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

        var stopwatch = new Stopwatch();
        var buffer = new byte[BufferSize];
        int read = 0;
        long bytesRead = 0;
        var reportInterval = DownloadProgressReportInterval;

        stopwatch.Start();
        // Cancellation is checked after each read but before its write, so a cancelled download
        // drops the chunk just read and leaves only earlier chunks in destination.
        while ((read = responseStream.Read(buffer)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bytesRead += read;
            // Non thread safe write
            destination.Write(buffer.AsSpan(0, read));

            // Reporting every DownloadProgressReportInterval milliseconds
            if (stopwatch.ElapsedMilliseconds > reportInterval)
            {
                // Return new instance as async await causes races for mutatable object
                progress = progress with { BytesReceived = bytesRead };
                progressReport.Report(progress);
                // Restarting after each report measures the interval from the last report, not
                // from the start of the download.
                stopwatch.Restart();
            }
        }
        progress = progress with { BytesReceived = bytesRead };
        // Always sends one last report with the full byte count, even when the interval has not
        // elapsed since the previous one.
        progressReport.Report(progress);
    }

    /// <summary>
    /// Order matters: HTTP status first, then the error-Body check, then deserialization, so an
    /// error answer surfaces as CgiUpgradeClientException rather than as a partly filled T.
    /// </summary>
    private async Task<T> PostAsync<T>(string requestXml, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Sending request: {RequestXml}", requestXml);

        StringContent content = new(requestXml);
        // Replacing the header drops the charset that StringContent sets, though the body is still
        // encoded as UTF-8.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

        using var response = await _httpClient.PostAsync(_upgradeServerUrl, content, cancellationToken);
        response.EnsureSuccessStatusCode();

        string xml = await response.Content.ReadAsStringAsync(cancellationToken);

        _logger.LogDebug("Received response: {ResponseXml}", xml);

        ThrowOnErrorAnswer(xml);
        return xml.FromXml<T>();
    }

    private async Task<T> GetXmlAsync<T>(string url, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Sending GET request to {Url}", url);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        string xml = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger.LogDebug("Received response: {ResponseXml}", xml);
        return xml.FromXml<T>();
    }

    /// <summary>
    /// "//Body" selects the first Body element at any depth. Only a status attribute exactly equal
    /// to "error" counts as failure. For example, with Code 42 and Message "Denied" it throws
    /// "Denied" with code "42". Missing Code or Message fall back to "-1" and a generic message,
    /// and malformed XML throws XmlException from LoadXml.
    /// </summary>
    private void ThrowOnErrorAnswer(string xml)
    {
        XmlDocument doc = new();
        doc.LoadXml(xml);
        XmlNode? body = doc.SelectSingleNode("//Body");
        if (body is null)
        {
            _logger.LogError("Could not find Body node in response XML, {ResponseXml}", xml);
            throw new CgiUpgradeClientException("Invalid response from upgrade server: missing Body node.", "-1");
        }
        if (body.Attributes?["status"]?.Value == "error")
        {
            string? code = body.SelectSingleNode("Error/Code")?.InnerText;
            string? message = body.SelectSingleNode("Error/Message")?.InnerText;

            _logger.LogError("Upgrade server returned error. Code: {Code}, Message: {Message}", code, message);
            throw new CgiUpgradeClientException(message ?? "Unknown error from upgrade server.", code ?? "-1");
        }
    }
}
