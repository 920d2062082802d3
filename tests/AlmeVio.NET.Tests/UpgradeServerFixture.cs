/*
 * Runs the upgrade server as a child process on a free loopback port and builds its data folder
 * under a new temp root, once for all test classes in the "server" collection. The constructor
 * writes three distributions and the one MSI before starting the server, then waits for the
 * server's first output line. The Client and Manager helpers give tests builders aimed at that
 * server, and Dispose kills it and deletes the root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using AlmeVio.NET.Builders;
using AlmeVio.NET.Cgi;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeVio.NET.Tests;

/// <summary>
/// Starts the stand-in upgrade server of stubs/ on a free loopback port, over test data of the application
/// <see cref="App"/>: DEFAULT offers 1.5.0 and 2.0.0, CURRENT only this test assembly's 1.0.0.0, and STALE
/// reports 3.0.0 while its link file points at DEFAULT's versions file.
/// </summary>
public sealed class UpgradeServerFixture : IDisposable
{
    public const string App = "TestApp";
    public const string MsiParameters = @"TRANSFORMS=""de DE.mst"" TARGETDIR=C:\My App\";
    public static readonly string MaintenancePath = Path.Combine(AppContext.BaseDirectory, "DORTELORMaintenance");

    private readonly string _root = Directory.CreateTempSubdirectory("almevio ").FullName;
    private readonly Process _server;

    public Uri Url { get; }
    public string DataFolder => Path.Combine(_root, "data");
    public DirectoryInfo DownloadFolder => new(Path.Combine(_root, "download folder"));
    /// <summary>
    /// This is 300,000 bytes of i*7 truncated to a byte, a varying pattern in which a byte written
    /// to the wrong place fails the comparisons.
    /// </summary>
    public byte[] Msi { get; } = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();

    public UpgradeServerFixture()
    {
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        // Binding to port 0 makes the OS pick a free port. The port number is read and the port
        // released, so the server process can listen on it.
        Url = new Uri($"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/");
        port.Stop();

        WriteDistribution("DEFAULT", "DEFAULT", "1.5.0", "2.0.0");
        WriteDistribution("CURRENT", "CURRENT", "1.0.0.0");
        WriteDistribution("STALE", "DEFAULT", "3.0.0");
        // Only 2.0.0 gets an MSI, and only under DEFAULT, so the MsiUrl of every other version
        // answers 404.
        File.WriteAllBytes(Path.Combine(DataFolder, App, "DEFAULT", $"{App}-2.0.0.msi"), Msi);

        _server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "UpgradeServer.dll"), Url.AbsoluteUri, DataFolder])
        {
            RedirectStandardOutput = true
        })!;
        // The server prints its first line only after its listener has started, so this read
        // blocks until requests can be served. A null result means the server exited before
        // printing anything.
        if (_server.StandardOutput.ReadLine() is null)
        {
            throw new InvalidOperationException("The stand-in upgrade server did not start.");
        }
    }

    /// <summary>
    /// For "2.0.0" this appends TestApp/DEFAULT/TestApp-2.0.0.msi to Url, which already ends in a
    /// slash. Every version points into DEFAULT's folder.
    /// </summary>
    public string MsiUrl(string version) => $"{Url}{App}/DEFAULT/{App}-{version}.msi";

    public CgiUpgradeServiceClient Client(long? interval = null)
    {
        var builder = new CgiUpgradeServiceClientBuilder()
            .WithUpgradeServerUrl(Url)
            .WithLogger(NullLogger<CgiUpgradeServiceClient>.Instance);
        return (interval is null ? builder : builder.WithProgressUpdateInterval(interval.Value)).Build();
    }

    /// <summary>
    /// The builder is returned unbuilt so a test can add settings, such as an argument format,
    /// before calling Build. Each call makes a new client.
    /// </summary>
    public UpgradeManagerBuilder Manager(string distributionId) => new UpgradeManagerBuilder()
        .WithUpgradeServiceClient(Client())
        .WithUpdatedAssembly(typeof(UpgradeServerFixture).Assembly)
        .WithDORTELORMaintenance(MaintenancePath)
        .WithAppName(App)
        .WithDistributionId(distributionId)
        .WithDownloadFolder(DownloadFolder);

    private void WriteDistribution(string distributionId, string linkedDistributionId, params string[] versions)
    {
        string folder = Directory.CreateDirectory(Path.Combine(DataFolder, App, distributionId)).FullName;
        // The link file holds the URL of the linked distribution's versions.xml, which for STALE
        // is DEFAULT's file.
        File.WriteAllText(Path.Combine(folder, "._DORTELOR_UPGRADE_url"), $"{Url}{App}/{linkedDistributionId}/versions.xml");
        new XElement("Versions", versions.Select(version => new XElement("Version",
            new XElement("NewVersion", version),
            new XElement("MsiUrl", MsiUrl(version)),
            new XElement("MsiMethod", "i"),
            new XElement("MsiParameters", MsiParameters)))).Save(Path.Combine(folder, "versions.xml"));
    }

    public void Dispose()
    {
        // The server is killed before the root it serves from is deleted.
        _server.Kill();
        _server.Dispose();
        Directory.Delete(_root, true);
    }
}

/// <summary>
/// Binds the "server" collection name to one shared fixture instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class UpgradeServerCollection : ICollectionFixture<UpgradeServerFixture>
{
}

public sealed class ProgressRecorder : IProgress<DownloadProgress>
{
    public List<DownloadProgress> Reports { get; } = [];

    public void Report(DownloadProgress value) => Reports.Add(value);
}
