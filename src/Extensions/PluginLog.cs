/*
 * Formats each log line as the calling member's name, a marker and the message, at info, warn or
 * error level. CallerMemberName supplies that name unless a caller passes one.
 */
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.FirstDataPlugin.Extensions
{
    /// <summary>
    /// Writes the plugin's log lines to the given log, each prefixed with the calling method's name.
    /// </summary>
    internal static class PluginLog
    {
        public static void StartMethod(ILog log, string message = null, [CallerMemberName] string method = "")
        {
            log.Info(method + ": start " + message);
        }

        public static void FinishMethod(ILog log, string message = null, [CallerMemberName] string method = "")
        {
            log.Info(method + ": finish " + message);
        }

        public static void DebugInfo(ILog log, string message, [CallerMemberName] string method = "")
        {
            log.Info(method + ": " + message);
        }

        public static void DebugWarn(ILog log, string message, [CallerMemberName] string method = "")
        {
            log.Warn(method + ": " + message);
        }

        /// <summary>
        /// A given exception is appended through its ToString, so its type, message and stack trace
        /// end up in the line.
        /// </summary>
        public static void DebugError(ILog log, string message, Exception exception = null, [CallerMemberName] string method = "")
        {
            log.Error(method + ": " + message + (exception == null ? "" : " " + exception));
        }
    }
}
