using System;
using System.Linq;
using System.Reflection;
using ArcGIS.Desktop.Core.Geoprocessing;

/// <summary>
/// Helpers shared by the whole add-in.
/// </summary>
internal static class Utility
{
    /// <summary>
    /// When the Personator service last answered without throttling; a throttled call waits out
    /// the rest of that second.
    /// </summary>
    public static DateTime throttleLastGood = DateTime.MinValue;

    /// <summary>
    /// Milliseconds a throttled call waits when the last good call is outside that second.
    /// </summary>
    public static int WhiteListThrottlingTimeout = 1000;

    /// <summary>
    /// The exception's message followed by those of its inner exceptions, one a line.
    /// </summary>
    public static string GetErrorMessage(Exception ex)
    {
        string message = ex.Message;
        for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            message += Environment.NewLine + inner.Message;
        return message;
    }

    /// <summary>
    /// The add-in's assembly version, e.g. 1.0.0.0.
    /// </summary>
    public static string GetVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    /// <summary>
    /// The error messages of a failed geoprocessing tool, one a line.
    /// </summary>
    public static string GetErrorMessageFromResult(IGPResult result)
    {
        return string.Join(Environment.NewLine, result.ErrorMessages.Select(m => m.Text));
    }
}
