// Updates this app, AlmeVioExample 1.0.0, from the upgrade server whose URL is the first argument, with the
// stand-in maintenance program of stubs/. Run it from the repository's root, as the README says.
using AlmeVio.NET;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

await using ServiceProvider services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddAlmeVioWithCgiClient(
        configureManager: (_, builder) => builder
            .WithDORTELORMaintenance(Path.GetFullPath("stubs/DORTELORMaintenance"))
            .WithDownloadFolder(new DirectoryInfo(Path.Combine(Path.GetTempPath(), "AlmeVioExample"))),
        configureClient: (_, builder) => builder.WithUpgradeServerUrl(new Uri(args[0])))
    .BuildServiceProvider();

UpgradeManager manager = services.GetRequiredService<UpgradeManager>();
if (!await manager.IsUpdateAvailableAsync())
{
    Console.WriteLine("No update available.");
    return;
}

Console.WriteLine($"Update {manager.AvailableVersion!.NewVersion} available, downloading it.");
FileInfo msi = await manager.DownloadMsiFileAsync(new ConsoleProgress());
Console.WriteLine($"Downloaded {msi.FullName}.");
await manager.CloseAndUpdateAppAsync(() =>
{
    Console.WriteLine("The maintenance program is started; exiting so that it can install the update.");
    return Task.CompletedTask;
});

sealed class ConsoleProgress : IProgress<DownloadProgress>
{
    public void Report(DownloadProgress value) =>
        Console.WriteLine($"Downloaded {value.BytesReceived} of {value.TotalBytes} bytes ({value.Percentage:F0} %)");
}
