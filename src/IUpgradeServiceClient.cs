using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlmeVio.NET.Cgi.XML;

namespace AlmeVio.NET;

/// <summary>
/// Defines the functionality required to retrieve update version information
/// from an upgrade server and download updates.
/// </summary>
public interface IUpgradeServiceClient
{
	/// <summary>
	/// Gets a value indicating the default buffer size for downloading updates.
	/// </summary>
	public const int DEFAULT_BUFFER_SIZE = 524288;

	/// <summary>
	/// Gets a value indicating the size of the buffer used for downloading updates.
	/// </summary>
	int BufferSize { get; init; }

	/// <summary>
	/// Gets or sets the interval, in milliseconds, at which download progress is reported.
	/// </summary>
	/// <remarks>
	/// A value of 0 indicates that no reports are generated.
	/// </remarks>
	long DownloadProgressReportInterval { get; set; }

	/// <summary>
	/// Retrieves update version information for the specified application and distribution ID.
	/// </summary>
	/// <param name="appName">The name of the application for which update version information is requested.</param>
	/// <param name="distributionId">The distribution ID associated with the application.</param>
	/// <param name="cancellationToken">A token to cancel the operation if needed.</param>
	/// <returns>A task that represents the asynchronous operation. The task result contains the update version information,
	/// or null if no update is available.</returns>
	public Task<UpdateVersionInfo?> GetUpdateVersionInfoAsync(string appName, string distributionId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Downloads an update to the specified destination stream.
	/// </summary>
	/// <param name="destination">The stream where the downloaded update will be written to.</param>
	/// <param name="url">The URL of the update to be downloaded.</param>
	/// <param name="progressReport">An optional progress reporter to report download progress.</param>
	/// <param name="cancellationToken">A cancellation token to cancel the operation if needed.</param>
	/// <returns>A task representing the asynchronous download operation.</returns>
	public Task DownloadUpdateAsync(Stream destination, string url, IProgress<DownloadProgress>? progressReport = null, CancellationToken cancellationToken = default);
}
