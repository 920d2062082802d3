using AlmeVio.NET.Cgi;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace AlmeVio.NET;

/// <summary>
/// Checks for, downloads and starts installation of updates for one application. The steps must run
/// in order: check, download, then close and update.
/// </summary>
public sealed class UpgradeManager
{
    private const string DEFAULT_DISTRIBUTION_ID = "DEFAULT";

    private readonly IUpgradeServiceClient _upgradeServiceClient;
    private readonly Assembly _updatedAssembly;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<UpgradeManager> _logger;

    /// <summary>
    /// Compared with the server's NewVersion; an update counts only when the server's version is
    /// strictly higher.
    /// </summary>
    private readonly System.Version _currentVersion;

    private string _appName;
    private string _dortelorMaintenanceExePath;
    private string _distributionId = DEFAULT_DISTRIBUTION_ID;
    private DirectoryInfo _downloadFolder = new(System.IO.Path.GetTempPath());

    public UpgradeManager(
        IUpgradeServiceClient upgradeServiceClient,
        ILoggerFactory? loggerFactory = null,
        Assembly? updatedAssembly = null,
        string? dortelorMaintenanceExePath = null)
    {
        // Ensure dependencies are initialized
        _upgradeServiceClient = upgradeServiceClient;
        _updatedAssembly = updatedAssembly ?? Assembly.GetEntryAssembly()!;

        FileVersionInfo assemblyInfo = FileVersionInfo.GetVersionInfo(_updatedAssembly.Location);
        // application name is not necessarily the same as the assembly name or file name.
        AppName = assemblyInfo.ProductName ?? System.IO.Path.GetFileName(assemblyInfo.FileName);
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<UpgradeManager>();

        // try given path first, if not found, try to find DORTELOR Maintenance executable in Windows registry
        string exePath = dortelorMaintenanceExePath;
        if (File.Exists(exePath))
        {
            _logger.LogInformation("Using provided DORTELOR Maintenance executable path: {DortelorPath}", exePath);
        }
        else
        {
            _logger.LogDebug("Using Windows registry to find DORTELOR Maintenance executable path");
            // The registry value is joined with no separator, so this finds the file only when the
            // stored path ends with one. A null result leaves just the bare file name.
            exePath = TryFindDORTELORMaintenanceFromRegistry() + "DORTELORMaintenance.exe";
            _logger.LogDebug("Windows registry DORTELOR Maintenance executable path: {DortelorPath}", exePath);
        }
        if (!File.Exists(exePath))
        {
            _logger.LogWarning("DORTELOR Maintenance executable not found at {DortelorPath}, trying expected installation path",
                exePath);

            // last attempt to find DORTELOR Maintenance executable in expected installation path, set-up by the installer
            exePath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "DORTELOR", "DORTELOR Maintenance2", "DORTELORMaintenance.exe");
            if (File.Exists(exePath))
            {
                _logger.LogWarning("Found DORTELOR Maintenance executable at expected installation path: {DortelorPath}", exePath);
            }
            else
            {
                _logger.LogCritical("DORTELOR Maintenance 2 executable not found at {DortelorPath} and not found in Windows registry.", exePath);
                throw new AlmeVioException($"DORTELOR Maintenance 2 executable not found at \"{exePath}\" and not found in Windows registry.", ErrorCodes.DORTELOR_MAINTENANCE_NOT_FOUND);
            }
        }
        // The setter checks the file again and throws if it is missing.
        DortelorMaintenanceExePath = exePath;

        _currentVersion = _updatedAssembly.GetName().Version ?? new(1, 0, 0, 0);
        _logger.LogDebug("Current application version: {CurrentVersion}", _currentVersion);
    }

    /// <summary>
    /// Gets or sets the process arguments format. <br/>
    /// The format is formatted by order of arguments for <see cref=" string.Format"/>. <br/>
    /// <ul>
    ///     <li><b>{0}</b> - Downloaded MSI file path supplied to DORTELOR Maintenance 2 "-msi" argument.</li>
    ///     <li><b>{1}</b> - MSI parameters supplied returned by the update server.</li>
    ///     <li><b>{2}</b> - Process ID of the updated application, supplied to DORTELOR Maintenance 2 "-hpid" argument.</li>
    /// </ul>
    /// <br/>
    /// <b>Template</b>: -op msiupdate -mode loader -msi <b>{0}</b> -msimethod i -msipar <b>{1}</b> -msitimeout 42 -lang 0 -env 0 -hpid <b>{2}</b>
    /// <br/>
    /// <b>Default</b>: -op msiupdate -mode loader -msi {0} -msimethod i -msipar {1} -msitimeout 42 -lang 0 -env 0 -hpid {2}
    /// </summary>
    public string UpgradeProcessArguments
    {
        get;
        set;
    } = "-op msiupdate -mode loader -msi {0} -msimethod i -msipar {1} -msitimeout 42 -lang 0 -env 0 -hpid {2}";

    public string AppName
    {
        get => _appName;
        set
        {
            _appName = value.NotNullOrEmpty(nameof(value));
        }
    }

    public string DistributionId
    {
        get => _distributionId;
        set
        {
            _distributionId = value.NotNullOrEmpty(nameof(value));
        }
    }

    public UpdateVersionInfo? AvailableVersion
    {
        get;
        set;
    }

    public FileInfo? DownloadedMsiFile
    {
        get;
        set;
    }

    public DirectoryInfo DownloadFolder
    {
        get => _downloadFolder;
        set
        {
            // The folder is created on assignment so the later File.Create doesn't fail on a
            // missing directory. The default temp folder does not go through this setter.
            if (!value.Exists)
            {
                value.Create();
            }
            _downloadFolder = value;
        }
    }


    /// <summary>
    /// Every assignment, including the one in the constructor, throws when the file does not exist.
    /// </summary>
    public string DortelorMaintenanceExePath
    {
        get => _dortelorMaintenanceExePath;
        set
        {
            if (!File.Exists(value))
            {
                _logger.LogError("DORTELOR Maintenance executable not found at {DortelorPath}", value);
                throw new AlmeVioException($"DORTELOR Maintenance executable not found at \"{value}\".", ErrorCodes.DORTELOR_MAINTENANCE_NOT_FOUND);
            }
            _dortelorMaintenanceExePath = value;
        }
    }

    /// <summary>
    /// Checks if there is an update available from the update server.
    /// If update is available, sets the <see cref="AvailableVersion"/>.
    /// Returns <see langword="true"/> if update is available, <see langword="false"/> otherwise or if error occurs.
    /// </summary>
    public async Task<bool> IsUpdateAvailableAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Checking for updates from server with distribution ID {DistributionId}", DistributionId);

        // Every failure is logged and reported as false, so callers cannot tell an error from
        // having no update.
        try
        {
            UpdateVersionInfo? response = await _upgradeServiceClient.GetUpdateVersionInfoAsync(AppName, DistributionId, cancellationToken);

            if (response is null || _currentVersion >= response.NewVersion)
            {
                _logger.LogInformation("No updates available, current version: {CurrentVersion}", _currentVersion);
                return false;
            }

            _logger.LogInformation("Update for version {CurrentVersion} available: {NewVersion}",
                _currentVersion, response.NewVersion);
            AvailableVersion = response;
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while checking for updates");
            return false;
        }
    }

    /// <summary>
    /// Downloads the MSI file of the available version from the update server.
    /// If <see cref="AvailableVersion"/> is not set, it will call <see cref="IsUpdateAvailableAsync"/>
    /// to check for updates and if update is available, it will set <see cref="AvailableVersion"/>.
    /// If no update is available, it will throw an <see cref="AlmeVioException"/>.
    /// </summary>
    public async Task<FileInfo> DownloadMsiFileAsync(IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (AvailableVersion is null)
        {
            _logger.LogWarning("AvailableVersion is not set, checking for updates first");
            bool updateAvailable = await IsUpdateAvailableAsync(cancellationToken);
            if (!updateAvailable)
            {
                throw new AlmeVioException("No update available to download.", ErrorCodes.NO_UPDATE_AVAILABLE);
            }
        }

        // Past the check above, AvailableVersion is set, because IsUpdateAvailableAsync sets it
        // before returning true.
        _logger.LogInformation("Downloading MSI file from {MsiUrl} to file ", AvailableVersion.MsiUrl);

        // File name pattern: AppName "_update_" NewVersion ".msi" inside DownloadFolder. A later
        // download of the same version reuses this path.
        string targetFilePath = System.IO.Path.Combine(DownloadFolder.FullName,
            $"{AppName}_update_{AvailableVersion.NewVersion}.msi");
        if (File.Exists(targetFilePath))
        {
            _logger.LogDebug("MSI file already exists at {FilePath}, deleting it", targetFilePath);
            File.Delete(targetFilePath);
        }

        using var fileStream = File.Create(targetFilePath, _upgradeServiceClient.BufferSize, FileOptions.SequentialScan);

        // If this throws, the partly written file stays on disk and DownloadedMsiFile keeps its
        // previous value.
        await _upgradeServiceClient.DownloadUpdateAsync(fileStream, AvailableVersion.MsiUrl, progress, cancellationToken);

        _logger.LogInformation("Downloaded MSI file to {FilePath}", targetFilePath);
        DownloadedMsiFile = new FileInfo(targetFilePath);
        return DownloadedMsiFile;
    }

    /// <summary>
    /// Close the current application and install the update.<br/>
    /// <important>Make sure to handle other exit logic before calling.</important>
    /// <list type="bullet">
    /// <item>This calls <see cref="Exit"/>/<see cref="Environment.Exit(int)"/> which is not ideal for graceful shutdowns. Consider using the non-violent exit methods.</item>
    /// </list>
    /// </summary>
    public void CloseAndUpdateApp()
    {
        _logger.LogInformation("Starting update installation and closing current application");
        // The process must be started and confirmed running before Exit; otherwise the app would
        // close with no installer running.
        Process upgradeProcess = CreateUpdateProcess();
        upgradeProcess.Start();
        VerifyUpdateStarted(upgradeProcess);
        Exit();
    }

    /// <summary>
    /// Close the current application and install the update.<br/>
    /// <important>Make sure to handle other exit logic before calling.</important>
    /// <list type="bullet">
    /// <item>This calls <see cref="Exit"/>/<see cref="Environment.Exit(int)"/> which is not ideal for graceful shutdowns. Consider using the non-violent exit methods.</item>
    /// </list>
    /// </summary>
    public void CloseAndUpdateApp(Action<Process> startUpdateProcess)
    {
        _logger.LogInformation("Starting update installation and closing current application");
        Process upgradeProcess = CreateUpdateProcess();
        try
        {
            // The handler is expected to start the process. An unstarted process makes the
            // HasExited check throw.
            startUpdateProcess.Invoke(upgradeProcess);

        }
        catch (OperationCanceledException)
        {
            // Cancellation from the handler ends the flow quietly and leaves the app running.
            return;
        }
        VerifyUpdateStarted(upgradeProcess);
        Exit();
    }

    /// <inheritdoc cref="CloseAndUpdateAppAsync(Func{Task}?)"/>
    /// <param name="startUpdateProcess">
    /// (Aka UAC elevation) Passes the update <see cref="Process"/>, after starting it verifies it has not exited.<br/>
    /// <br/>
    /// Handlers for starting the process might throw <see cref="OperationCanceledException"/>,
    /// this is a signal to stop the update process flow without reporting errors.
    /// </param>
    public async Task CloseAndUpdateAppAsync(Action<Process> startUpdateProcess, Func<Task> exitAppAsync)
    {
        _logger.LogInformation("Starting update installation and closing current application");
        Process upgradeProcess = CreateUpdateProcess();
        try
        {
            startUpdateProcess.Invoke(upgradeProcess);

        }
        catch (OperationCanceledException)
        {
            return;
        }
        VerifyUpdateStarted(upgradeProcess);
        await exitAppAsync.Invoke();
    }

    /// <summary>
    /// Close the current application and install the update.<br/>
    /// <important>Make sure to handle other exit logic before calling. Use this method on how to properly exit the running application.</important>
    /// </summary>
    /// <param name="exitAppAsync">Code called before exiting the application.</param>
    public async Task CloseAndUpdateAppAsync(Func<Task>? exitAppAsync)
    {
        _logger.LogInformation("Starting update installation and closing current application");
        Process upgradeProcess = CreateUpdateProcess();
        upgradeProcess.Start();
        VerifyUpdateStarted(upgradeProcess);
        // With null, nothing runs after the start and the caller must end the process itself.
        if (exitAppAsync is not null)
        {
            await exitAppAsync.Invoke();
        }
    }

    /// <summary>
    /// Terminates the process with code 0 at once, whatever other threads are doing.
    /// </summary>
    private void Exit()
    {
        _logger.LogWarning("Closing current application for update installation via Environment.Exit(0)! Consider using non-violent exit method.");
        Environment.Exit(0);
    }

    private void VerifyUpdateStarted(Process process)
    {
        // Checked immediately after start, so this only catches a process that has already exited.
        // A later failure goes unnoticed. The exit code becomes the exception code.
        if (process.HasExited)
        {
            _logger.LogError("Failed to start DORTELOR Maintenance process for update installation, process exit code: {ExitCode}", process.ExitCode);
            throw new AlmeVioException("Failed to start DORTELOR Maintenance process for update installation.", process.ExitCode.ToString());
        }
        _logger.LogInformation("Started DORTELOR Maintenance process with PID {Pid} for update installation", process.Id);
        _logger.LogInformation("Exiting current application to allow update installation");
    }

    /// <summary>
    /// Needs both a chosen version and a downloaded MSI. Both missing cases use
    /// UPDATE_NOT_DOWNLOADED. The process is only built here, not started.
    /// </summary>
    private Process CreateUpdateProcess()
    {
        if (AvailableVersion is null)
        {
            _logger.LogError("No available version to install.");
            throw new AlmeVioException("No available version to install.", ErrorCodes.UPDATE_NOT_DOWNLOADED);
        }
        if (DownloadedMsiFile is null)
        {
            _logger.LogError("No downloaded MSI file to install.");
            throw new AlmeVioException("No downloaded MSI file to install.", ErrorCodes.UPDATE_NOT_DOWNLOADED);
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = DortelorMaintenanceExePath,
            // {1} MSIParameters - aka transforms. Comes preformatted from server.
            Arguments = string.Format(UpgradeProcessArguments, ProcessArgument.Escape(DownloadedMsiFile.FullName), ProcessArgument.Escape(AvailableVersion.MsiParameters), Environment.ProcessId),
            UseShellExecute = false
        };
        _logger.LogInformation("Starting DORTELOR Maintenance to install update: {FileName} {Arguments}", startInfo.FileName, startInfo.Arguments);
        return new()
        {
            StartInfo = startInfo
        };
    }

    private string? TryFindDORTELORMaintenanceFromRegistry()
    {
        _logger.LogInformation("Default DORTELOR Maintenance path not found, trying to find it in registry");

        const string subKey = @"SOFTWARE\WOW6432Node\Sydalia, a.s.\DORTELOR Maintenance2";
        const string pathValueName = "Path";

        // Opens the 32-bit registry view, matching the Program Files (x86) fallback path.
        using var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var maintenanceKey = localKey.OpenSubKey(subKey);

        // Returns null when the key or value is absent. A value that isn't a string makes this
        // cast throw.
        string? installPath = (string?)maintenanceKey?.GetValue(pathValueName);
        _logger.LogInformation("Found DORTELOR Maintenance path in registry: {InstallPath}", installPath ?? "<not found>");

        return installPath;
    }

}
