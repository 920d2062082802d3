/*
 * Exception type carrying an optional error code string alongside the message and any inner
 * exception.
 */
namespace AlmeVio.NET;

public class AlmeVioException : Exception
{
    public string? Code { get; private set; }

    public AlmeVioException(string message, string? code) : base(message) => Code = code;

    public AlmeVioException(string message, Exception innerException, string? code) : base(message, innerException) => Code = code;
}
