namespace AlmeVio.NET;

/// <summary>
/// Contains information about where to get cumulative update
/// </summary>
public record UpdateVersionInfo(Version NewVersion, string MsiUrl, string MsiMethod, string MsiParameters);
