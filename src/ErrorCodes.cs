/*
 * Groups string constants that name error outcomes in one class.
 */
namespace AlmeVio.NET;

public static class ErrorCodes
{
	public const string NO_UPDATE_AVAILABLE = "5";

	public const string UPDATE_NOT_DOWNLOADED = "-1";

	public const string DORTELOR_MAINTENANCE_NOT_FOUND = "-2";
}
