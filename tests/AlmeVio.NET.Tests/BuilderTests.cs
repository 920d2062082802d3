/*
 * Checks the two builders on their own, with no server process: the CGI client builder's refusals
 * and defaults, and the manager builder's refusals and how the values given to it reach the built
 * manager. Only the fixture's static MaintenancePath is used here, and reading it does not start
 * the server.
 */
using AlmeVio.NET.Builders;
using AlmeVio.NET.Cgi;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeVio.NET.Tests;

public class BuilderTests
{
    private static readonly Uri Url = new("http://localhost/upgrade");

    [Fact]
    public void CgiClientBuilder_RefusesBadValuesAndMissingUrlOrLogger_AndHasDefaults()
    {
        var builder = new CgiUpgradeServiceClientBuilder();

        // A relative URI is refused by the With call itself, not only later at Build.
        Assert.Throws<CgiUpgradeServiceClientBuilderException>(() => builder.WithUpgradeServerUrl(new Uri("upgrade", UriKind.Relative)));
        Assert.Throws<CgiUpgradeServiceClientBuilderException>(() => builder.WithBufferSize(0));
        Assert.Throws<CgiUpgradeServiceClientBuilderException>(() => builder.WithProgressUpdateInterval(-1));
        Assert.Throws<CgiUpgradeServiceClientBuilderException>(builder.Build);
        builder.WithUpgradeServerUrl(Url);
        // A URL alone is not enough, because Build also needs a logger.
        Assert.Throws<CgiUpgradeServiceClientBuilderException>(builder.Build);

        CgiUpgradeServiceClient client = builder.WithLogger(NullLogger<CgiUpgradeServiceClient>.Instance).Build();
        // These are the defaults when neither WithBufferSize nor WithProgressUpdateInterval has
        // been called.
        Assert.Equal(IUpgradeServiceClient.DEFAULT_BUFFER_SIZE, client.BufferSize);
        Assert.Equal(500, client.DownloadProgressReportInterval);
    }

    [Fact]
    public void ManagerBuilder_RefusesMissingClientEmptyNamesAndMalformedFormat()
    {
        var builder = new UpgradeManagerBuilder();

        Assert.Throws<UpgradeManagerBuilderException>(builder.Build);
        Assert.Throws<UpgradeManagerBuilderException>(() => builder.WithAppName(""));
        Assert.Throws<UpgradeManagerBuilderException>(() => builder.WithDistributionId(" "));
        // The format is checked when it is set, and {3} is refused because the manager fills only
        // {0} to {2}: the MSI path, its parameters and the process id, as the manager tests show.
        Assert.Throws<FormatException>(() => builder.WithUpgradeProcessArguments("-msi {3}"));
    }

    [Fact]
    public void ManagerBuilder_PrefersExplicitClient_AndHandsValuesToManager()
    {
        var download = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "almevio builder test"));

        // The configured builder has no URL, so building the manager through it would throw.
        UpgradeManager manager = new UpgradeManagerBuilder()
            .WithUpgradeServiceClient(_ => { })
            .WithUpgradeServiceClient(new CgiUpgradeServiceClientBuilder().WithUpgradeServerUrl(Url).WithLogger(NullLogger<CgiUpgradeServiceClient>.Instance).Build())
            .WithUpdatedAssembly(typeof(BuilderTests).Assembly)
            .WithDORTELORMaintenance(UpgradeServerFixture.MaintenancePath)
            .WithAppName("App")
            .WithDistributionId("BETA")
            .WithDownloadFolder(download)
            .WithUpgradeProcessArguments("{0} {1} {2}")
            .Build();

        Assert.Equal(("App", "BETA", download.FullName, "{0} {1} {2}", UpgradeServerFixture.MaintenancePath),
            (manager.AppName, manager.DistributionId, manager.DownloadFolder.FullName, manager.UpgradeProcessArguments, manager.DortelorMaintenanceExePath));
        // DirectoryInfo.Delete throws if the folder is absent, so this line also checks that
        // building the manager created the download folder.
        download.Delete();
    }
}
