/*
 * Tests the CGI client's parts. CgiMessageTests round-trips a request through ToXml and FromXml
 * with no network. CgiUpgradeServiceClientTests calls the client directly against the server
 * process shared through UpgradeServerFixture, and each test picks its outcome by distribution:
 * DEFAULT succeeds, the unknown NOPE gets an error answer, and STALE reports a version that its
 * linked versions file lacks.
 */
using AlmeVio.NET.Cgi;
using AlmeVio.NET.Cgi.XML.FileList;

namespace AlmeVio.NET.Tests;

public class CgiMessageTests
{
    [Fact]
    public void FileListRequestXml_HasNoNamespacesOrBom_EndsWithNewLine_AndReadsBack()
    {
        string xml = new GetFileListRequest
        {
            Request = new() { Header = new() { ClientApp = "TestApp", DistroID = "DEFAULT" } }
        }.ToXml();

        Assert.StartsWith("<?xml", xml);
        Assert.DoesNotContain("xmlns", xml);
        // This requires a bare LF at the end, because a CRLF ending would put \r before the
        // newline and fail the check.
        Assert.EndsWith(">\n", xml);
        GetFileListRequest read = xml.FromXml<GetFileListRequest>()!;
        Assert.Equal("TestApp", read.Request.Header.ClientApp);
        Assert.Equal("DEFAULT", read.Request.Header.DistroID);
    }
}

[Collection("server")]
public class CgiUpgradeServiceClientTests(UpgradeServerFixture server)
{
    [Fact]
    public async Task GetUpdateVersionInfo_ReturnsReportedVersionFromLinkedVersionsFile()
    {
        UpdateVersionInfo? info = await server.Client().GetUpdateVersionInfoAsync(UpgradeServerFixture.App, "DEFAULT");

        // 2.0.0 is the newest of DEFAULT's 1.5.0 and 2.0.0. The URL, the method "i" and the
        // parameters come from that version's entry in versions.xml.
        Assert.Equal(new UpdateVersionInfo(new Version(2, 0, 0), server.MsiUrl("2.0.0"), "i", UpgradeServerFixture.MsiParameters), info);
    }

    [Fact]
    public async Task GetUpdateVersionInfo_ErrorAnswerRaisesServerCode_AndVersionMissingFromVersionsFileGivesNull()
    {
        var error = await Assert.ThrowsAsync<CgiUpgradeClientException>(
            () => server.Client().GetUpdateVersionInfoAsync(UpgradeServerFixture.App, "NOPE"));
        Assert.Equal("1", error.Code);
        Assert.Contains("NOPE", error.Message);

        // STALE's own versions.xml makes the server answer 3.0.0. Its link file points at
        // DEFAULT's versions file, which has no 3.0.0 entry, so the client returns null instead of
        // throwing.
        Assert.Null(await server.Client().GetUpdateVersionInfoAsync(UpgradeServerFixture.App, "STALE"));
    }

    [Fact]
    public async Task DownloadUpdate_WritesServedBytes_LastReportIsTotal()
    {
        using var destination = new MemoryStream();
        var progress = new ProgressRecorder();

        await server.Client().DownloadUpdateAsync(destination, server.MsiUrl("2.0.0"), progress);

        Assert.Equal(server.Msi, destination.ToArray());
        // Only the last report is pinned, and both of its counts equal the 300,000-byte file.
        Assert.Equal(new DownloadProgress(server.Msi.Length, server.Msi.Length), progress.Reports[^1]);
    }

    [Fact]
    public async Task DownloadUpdate_IntervalZero_ReportsNothing()
    {
        var progress = new ProgressRecorder();

        await server.Client(interval: 0).DownloadUpdateAsync(new MemoryStream(), server.MsiUrl("2.0.0"), progress);

        Assert.Empty(progress.Reports);
    }

    [Fact]
    public async Task DownloadUpdate_UnwritableStreamOrMissingFile_Throws()
    {
        await Assert.ThrowsAsync<ArgumentException>(
            () => server.Client().DownloadUpdateAsync(new MemoryStream([], writable: false), server.MsiUrl("2.0.0")));
        // No 9.9.9 MSI exists, so the server answers 404 and the client surfaces that as an
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(
            () => server.Client().DownloadUpdateAsync(new MemoryStream(), server.MsiUrl("9.9.9")));
    }
}
