using System.Diagnostics;
using AlmeVio.NET.Builders;
using Microsoft.Extensions.DependencyInjection;

namespace AlmeVio.NET.Tests;

[Collection("server")]
public class UpgradeManagerTests(UpgradeServerFixture server)
{
    [Fact]
    public async Task IsUpdateAvailable_NewerVersion_TrueAndSetsAvailableVersion()
    {
        UpgradeManager manager = server.Manager("DEFAULT").Build();

        Assert.True(await manager.IsUpdateAvailableAsync());
        Assert.Equal(new Version(2, 0, 0), manager.AvailableVersion?.NewVersion);
    }

    [Fact]
    public async Task IsUpdateAvailable_EqualVersionOrServerError_False()
    {
        Assert.False(await server.Manager("CURRENT").Build().IsUpdateAvailableAsync());
        Assert.False(await server.Manager("NOPE").Build().IsUpdateAvailableAsync());
    }

    [Fact]
    public async Task DownloadMsiFile_WritesNamedFile_ReplacingOldOne()
    {
        UpgradeManager manager = server.Manager("DEFAULT").Build();
        string target = Path.Combine(server.DownloadFolder.FullName, $"{UpgradeServerFixture.App}_update_2.0.0.msi");
        // The old file is 10 bytes longer than the MSI, so an exact match afterwards shows the
        // file was truncated, not only overwritten from the start.
        File.WriteAllBytes(target, new byte[server.Msi.Length + 10]);

        FileInfo msi = await manager.DownloadMsiFileAsync(new ProgressRecorder());

        Assert.Equal(target, msi.FullName);
        Assert.Equal(server.Msi, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task DownloadMsiFile_NoUpdate_RaisesCode5()
    {
        // The manager here is fresh, so the download does its own version check and does not need
        // IsUpdateAvailableAsync to be called first.
        var error = await Assert.ThrowsAsync<AlmeVioException>(() => server.Manager("CURRENT").Build().DownloadMsiFileAsync());

        Assert.Equal(ErrorCodes.NO_UPDATE_AVAILABLE, error.Code);
    }

    [Fact]
    public async Task CloseAndUpdate_StartInfoHasEscapedArgumentsInCustomFormat()
    {
        UpgradeManager manager = server.Manager("DEFAULT").WithUpgradeProcessArguments("/msi {0} /par {1} /pid {2}").Build();
        FileInfo msi = await manager.DownloadMsiFileAsync();
        ProcessStartInfo? startInfo = null;
        bool exited = false;

        // Throwing OperationCanceledException from the first callback makes the call return
        // normally and skips the exit callback.
        await manager.CloseAndUpdateAppAsync(process =>
        {
            startInfo = process.StartInfo;
            throw new OperationCanceledException();
        }, () => Task.FromResult(exited = true));

        Assert.Equal(UpgradeServerFixture.MaintenancePath, startInfo?.FileName);
        // The MSI path is quoted because the fixture's folders contain spaces. Inside the
        // parameters, the inner quotes become \" and the trailing backslash is doubled before the
        // closing quote. The process id stays unquoted.
        Assert.Equal($@"/msi ""{msi.FullName}"" /par ""TRANSFORMS=\""de DE.mst\"" TARGETDIR=C:\My App\\"" /pid {Environment.ProcessId}",
            startInfo?.Arguments);
        Assert.False(exited);
    }

    [Fact]
    public async Task CloseAndUpdate_BeforeDownloadOrWithMissingMaintenance_Raises()
    {
        UpgradeManager manager = server.Manager("DEFAULT").Build();

        var error = await Assert.ThrowsAsync<AlmeVioException>(() => manager.CloseAndUpdateAppAsync(_ => { }, () => Task.CompletedTask));
        Assert.Equal(ErrorCodes.UPDATE_NOT_DOWNLOADED, error.Code);
        // The setter checks the path as soon as it is set, so this throws synchronously.
        error = Assert.Throws<AlmeVioException>(() => manager.DortelorMaintenanceExePath = Path.Combine(server.DataFolder, "missing"));
        Assert.Equal(ErrorCodes.DORTELOR_MAINTENANCE_NOT_FOUND, error.Code);
    }

    [Fact]
    public async Task CloseAndUpdate_StartsStandIn_ThenRunsExitCallback()
    {
        UpgradeManager manager = server.Manager("DEFAULT").Build();
        await manager.DownloadMsiFileAsync();
        Process[] started = [];
        // A single null argument selects the one-callback overload, and that call must not throw.
        await manager.CloseAndUpdateAppAsync(null);

        await manager.CloseAndUpdateAppAsync(() =>
        {
            started = Process.GetProcessesByName("DORTELORMaintenance");
            return Task.CompletedTask;
        });

        Assert.NotEmpty(started);
        // GetProcessesByName matches every process with that name on the machine, including any
        // still running from the first call, so all of them are killed.
        foreach (Process process in started)
        {
            process.Kill();
        }
    }

    [Fact]
    public async Task AddAlmeVioWithCgiClient_ResolvesManagerOverContainersClient()
    {
        await using ServiceProvider services = new ServiceCollection()
            .AddLogging()
            .AddAlmeVioWithCgiClient(
                (_, builder) => builder
                    .WithUpdatedAssembly(typeof(UpgradeManagerTests).Assembly)
                    .WithDORTELORMaintenance(UpgradeServerFixture.MaintenancePath)
                    .WithAppName(UpgradeServerFixture.App),
                (_, builder) => builder.WithUpgradeServerUrl(server.Url).WithBufferSize(4096))
            .BuildServiceProvider();

        Assert.Equal(4096, services.GetRequiredService<IUpgradeServiceClient>().BufferSize);
        UpgradeManager manager = services.GetRequiredService<UpgradeManager>();
        Assert.Equal(UpgradeServerFixture.App, manager.AppName);
        // No distribution or download folder was set, so this relies on the default distribution
        // resolving to DEFAULT, the only one with a newer version that the client accepts.
        Assert.True(await manager.IsUpdateAvailableAsync());
    }
}
