/*
 * Collects settings for a CgiUpgradeServiceClient through chained calls and checks each value as
 * it is set. Build then turns those settings into a client. The server URL and the logger are
 * required, and Build throws CgiUpgradeServiceClientBuilderException if either is missing. If no
 * HttpClient, buffer size or progress interval was given, Build uses a new HttpClient,
 * IUpgradeServiceClient.DEFAULT_BUFFER_SIZE and 500.
 */
using System;
using System.Net.Http;
using AlmeVio.NET.Cgi;
using Microsoft.Extensions.Logging;

namespace AlmeVio.NET.Builders;

public sealed class CgiUpgradeServiceClientBuilder
{
	private Uri? _upgradeServerUrl;
	private HttpClient? _httpClient;
	private ILogger<CgiUpgradeServiceClient>? _logger;
	/// <summary>
	/// Zero means the size was never set, because WithBufferSize rejects zero and negative values;
	/// Build then uses the default size.
	/// </summary>
	private int _bufferSize;
	/// <summary>
	/// The client reads this as DownloadProgressReportInterval, which the interface documents in
	/// milliseconds.
	/// </summary>
	private long _updateInterval = 500L;

	public CgiUpgradeServiceClientBuilder WithUpgradeServerUrl(Uri upgradeServerUrl)
	{
		// Relative URIs such as "/upgrade" are rejected here, so Build can rely on an absolute
		// server URL.
		if (!upgradeServerUrl.IsAbsoluteUri)
		{
			throw new CgiUpgradeServiceClientBuilderException("The provided URL is not an absolute URI.");
		}

		_upgradeServerUrl = upgradeServerUrl;
		return this;
	}

	public CgiUpgradeServiceClientBuilder WithHttpClient(HttpClient client)
	{
		_httpClient = client;
		return this;
	}

	public CgiUpgradeServiceClientBuilder WithLogger(ILogger<CgiUpgradeServiceClient> logger)
	{
		_logger = logger;
		return this;
	}

	public CgiUpgradeServiceClientBuilder WithBufferSize(int bufferSize)
	{
		if (bufferSize <= 0)
		{
			throw new CgiUpgradeServiceClientBuilderException("Buffer size must be a positive integer.");
		}

		_bufferSize = bufferSize;
		return this;
	}

	public CgiUpgradeServiceClientBuilder WithProgressUpdateInterval(long interval)
	{
		// Zero passes this check, and the interface documents zero as turning progress reports
		// off.
		if (interval < 0)
		{
			throw new CgiUpgradeServiceClientBuilderException("Progress update interval must be a positive integer.");
		}

		_updateInterval = interval;
		return this;
	}

	public CgiUpgradeServiceClient Build()
	{
		if (_upgradeServerUrl is null)
		{
			throw new CgiUpgradeServiceClientBuilderException("Upgrade server URL must be provided.");
		}

		if (_logger is null)
		{
			throw new CgiUpgradeServiceClientBuilderException("Logger instance must be provided.");
		}

		// When no HttpClient was supplied, each Build call creates a new one for the client it
		// returns.
		CgiUpgradeServiceClient client = new CgiUpgradeServiceClient(_logger, _httpClient ?? new HttpClient(), _upgradeServerUrl)
		{
			BufferSize = _bufferSize > 0 ? _bufferSize : IUpgradeServiceClient.DEFAULT_BUFFER_SIZE
		};

		if (_updateInterval >= 0)
		{
			client.DownloadProgressReportInterval = _updateInterval;
		}

		return client;
	}
}

public class CgiUpgradeServiceClientBuilderException : Exception
{
	public CgiUpgradeServiceClientBuilderException()
	{
	}

	public CgiUpgradeServiceClientBuilderException(string message) : base(message)
	{
	}

	public CgiUpgradeServiceClientBuilderException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
