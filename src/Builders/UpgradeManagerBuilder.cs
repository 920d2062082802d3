/*
 * Gathers settings for an UpgradeManager and builds it. The service client comes either as a ready
 * IUpgradeServiceClient or as a CgiUpgradeServiceClientBuilder. Build finishes that builder by
 * giving it a logger from the configured factory, and a ready client takes precedence when both
 * are set. Optional values reach the manager only when they were set, so otherwise the manager
 * keeps its own defaults.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using AlmeVio.NET.Cgi;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlmeVio.NET.Builders;

public sealed class UpgradeManagerBuilder
{
	/// <summary>
	/// If this and _clientBuilder are both set, Build uses this client and ignores the builder.
	/// </summary>
	private IUpgradeServiceClient? _client;

	private CgiUpgradeServiceClientBuilder? _clientBuilder;

	private Assembly? _updatedAssembly;

	private string? _maintenanceExePath;

	private string? _distId;

	private DirectoryInfo? _downloadDir;

	private string? _upgradeProcessArgs;

	private string? _appName;

	private ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;

	public UpgradeManagerBuilder WithUpgradeServiceClient(IUpgradeServiceClient client)
	{
		// A null client throws, with the parameter name as the message.
		_client = client ?? throw new UpgradeManagerBuilderException(nameof(client));
		return this;
	}

	public UpgradeManagerBuilder WithUpgradeServiceClient(Uri upgradeServerUrl)
	{
		// The URL is checked here, so a relative URI throws
		// CgiUpgradeServiceClientBuilderException at this call rather than in Build; any earlier
		// builder is replaced.
		_clientBuilder = new CgiUpgradeServiceClientBuilder()
			.WithUpgradeServerUrl(upgradeServerUrl)
			.WithHttpClient(new HttpClient());
		return this;
	}

	public UpgradeManagerBuilder WithUpgradeServiceClient(Action<CgiUpgradeServiceClientBuilder> configure)
	{
		CgiUpgradeServiceClientBuilder clientBuilder = new CgiUpgradeServiceClientBuilder();
		// The callback runs at once on an empty builder, so it must set the server URL itself, or
		// Build will throw.
		configure(clientBuilder);

		_clientBuilder = clientBuilder;
		return this;
	}

	public UpgradeManagerBuilder WithCgiClient(Uri upgradeServerUrl, Action<CgiUpgradeServiceClientBuilder>? configure = null)
	{
		// Same as with the overload WithUpgradeServiceClient(Uri)
		CgiUpgradeServiceClientBuilder clientBuilder = new CgiUpgradeServiceClientBuilder()
			.WithUpgradeServerUrl(upgradeServerUrl)
			.WithHttpClient(new HttpClient());

		// The callback runs after the URL and HttpClient are set, so it can override either of
		// them.
		configure?.Invoke(clientBuilder);

		_clientBuilder = clientBuilder;
		return this;
	}

	public UpgradeManagerBuilder WithLoggerFactory(ILoggerFactory loggerFactory)
	{
		// A null factory falls back to a factory whose loggers discard output.
		_loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
		return this;
	}

	public UpgradeManagerBuilder WithUpdatedAssembly(Assembly? assembly)
	{
		_updatedAssembly = assembly;
		return this;
	}

    public UpgradeManagerBuilder WithDORTELORMaintenance(string maintenanceExePath)
    {
        _maintenanceExePath = maintenanceExePath;
        return this;
    }

	public UpgradeManagerBuilder WithDistributionId(string distributionId)
	{
		if (distributionId.IsNullOrEmpty())
		{
			throw new UpgradeManagerBuilderException("Distribution ID cannot be null or empty");
		}

		_distId = distributionId;
		return this;
	}

	public UpgradeManagerBuilder WithDownloadFolder(DirectoryInfo directory)
	{
		_downloadDir = directory;
		return this;
	}

	public UpgradeManagerBuilder WithUpgradeProcessArguments(string args)
	{
		// Double-check formatting upfront
		_ = string.Format(args, 1, 2, 3);
		_upgradeProcessArgs = args;
		return this;
	}

	public UpgradeManagerBuilder WithAppName(string appName)
	{
		if (appName.IsNullOrEmpty())
		{
			throw new UpgradeManagerBuilderException("Application name cannot be null or empty");
		}

		_appName = appName;
		return this;
	}

	public UpgradeManager Build()
	{
		// At least one of the two client variants must be set
		if (_client is null && _clientBuilder is null)
		{
			throw new UpgradeManagerBuilderException("Upgrade service client must be provided");
		}

		// The logger is attached only now, so a factory set after WithUpgradeServiceClient still
		// reaches the CGI client.
		UpgradeManager manager = new UpgradeManager(_client ?? (_clientBuilder?.WithLogger(_loggerFactory.CreateLogger<CgiUpgradeServiceClient>()).Build()
			?? throw new UpgradeManagerBuilderException("Upgrade service client must be provided.")), _loggerFactory, _updatedAssembly, _maintenanceExePath);

		if (_distId is not null)
		{
			manager.DistributionId = _distId;
		}

		if (_downloadDir is not null)
		{
			manager.DownloadFolder = _downloadDir;
		}

		if (_upgradeProcessArgs is not null)
		{
			manager.UpgradeProcessArguments = _upgradeProcessArgs;
		}

		if (_appName is not null)
		{
			manager.AppName = _appName;
		}

		return manager;
	}
}

public class UpgradeManagerBuilderException : Exception
{
	public UpgradeManagerBuilderException()
	{
	}

	public UpgradeManagerBuilderException(string message) : base(message)
	{
	}

	public UpgradeManagerBuilderException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
