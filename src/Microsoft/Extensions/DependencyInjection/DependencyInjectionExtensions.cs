using AlmeVio.NET;
using AlmeVio.NET.Builders;
using AlmeVio.NET.Cgi;

namespace Microsoft.Extensions.DependencyInjection;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// Adds:
    /// <br/>- <see cref="IUpgradeServiceClient" /> as CGI client,
    /// <br/>- <see cref="UpgradeManager" /> for the local machine.
    /// </summary>
    /// <param name="configureManager"><see cref="UpgradeManagerBuilder" /> configuration action for <see cref="UpgradeManager" />.</param>
    /// <param name="configureClient"><see cref="CgiUpgradeServiceClient" /> configuration action for <see cref="CgiUpgradeServiceClient" />.</param>
    /// <param name="lifetime">Service lifetime, default is <see cref="ServiceLifetime.Singleton" />.</param>
    /// <example>
    /// <code>
    /// using System.Xml;
    /// using Microsoft.Extensions.DependencyInjection;
    /// using AlmeVio.NET;
    /// using AlmeVio.NET.Builders;
    ///
    /// var services = new ServiceCollection();
    ///
    /// services.AddAlmeVioWithCgiClient(
    ///     configureManager: (serviceProvider, builder) =>
    ///         builder
    ///             .WithProductVersion("6.20.200"),
    ///     configureClient: (serviceProvider, builder) =>
    ///         builder
    ///             .WithBaseAddress(new Uri("https://enable.dortelor.citrix.com"))
    ///             .WithCgiVersion(3)
    ///             .WithLocale(new CultureInfo("en-US"))
    ///             .WithDortelorVersion(new Version(6, 20, 200, 54698))
    ///             .WithProductCode("{DF3A4B45-F275-4E05-BD66-5B8FBC24D655}")
    ///             .WithPackageSchemaVersion(new Version(2, 0, 0, 0))
    ///             .WithXmlReader(XmlReader.Create("SampleCgiResponse_30012021.xml"))
    /// );
    /// </code>
    /// </example>
    public static IServiceCollection AddAlmeVioWithCgiClient(
        this IServiceCollection services,
        Action<IServiceProvider, UpgradeManagerBuilder> configureManager,
        Action<IServiceProvider, CgiUpgradeServiceClientBuilder> configureClient,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        // The client is registered before the manager because the manager's factory resolves
        // IUpgradeServiceClient from the same provider, so both must be added together.
        services.Add(new ServiceDescriptor(
            typeof(IUpgradeServiceClient),
            serviceProvider =>
            {
                // The logger is set before the caller's action runs, so configureClient can still
                // replace it with WithLogger.
                var builder = new CgiUpgradeServiceClientBuilder()
                    .WithLogger(serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CgiUpgradeServiceClient>>());
                // The caller's action runs on every resolution, and how often depends on lifetime;
                // with Transient it runs for each request.
                configureClient(serviceProvider, builder);
                // Build runs inside the factory, so configuration errors surface on first
                // resolution, not at registration.
                return builder.Build();
            },
            lifetime));

        services.Add(new ServiceDescriptor(
            typeof(UpgradeManager),
            serviceProvider =>
            {
                // Logger factory and client come from the container first; configureManager runs
                // afterwards and may override either.
                var builder = new UpgradeManagerBuilder()
                    .WithLoggerFactory(serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>())
                    .WithUpgradeServiceClient(serviceProvider.GetRequiredService<IUpgradeServiceClient>());
                configureManager(serviceProvider, builder);
                return builder.Build();
            },
            lifetime));

        // Returning the collection allows chained registrations.
        return services;
    }
}
