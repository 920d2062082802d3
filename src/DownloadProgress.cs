/*
 * Download progress snapshot whose percentage is derived from the two byte counts.
 */
using System.Diagnostics;

namespace AlmeVio.NET;

[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
public readonly record struct DownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>
    /// 512 of 2048 bytes gives 25; a zero TotalBytes gives infinity or NaN.
    /// </summary>
    public float Percentage => (float)BytesReceived / TotalBytes * 100;

    private string GetDebuggerDisplay() => $"{BytesReceived} / {TotalBytes} bytes; {Percentage:F2} %";
}
