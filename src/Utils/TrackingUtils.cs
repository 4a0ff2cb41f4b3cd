using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Tracking;
using OBRIVIA.Updater.Configuration;
using Microsoft.Extensions.Logging;

namespace OBRIVIA.Updater.Utils
{
    /// <summary>
    /// Provides utility methods for creating and managing logging and tracking in the OBRIVIA self updater process.
    /// </summary>
    public static class TrackingUtils
    {
        /// <summary>
        /// Creates and returns a logger for the given log target and event source name.
        /// </summary>
        /// <param name="logName">The Windows event log name.</param>
        /// <param name="logSourceName">The Windows event source name used in the event viewer.</param>
        /// <param name="target">The source of the log (used as logger category name).</param>
        /// <returns>An ILogger instance configured with a Windows Event Log provider, or a console provider on other systems.</returns>
        public static ILogger GetLogger(string logName, string logSourceName, UpdaterRequestContext target)
        {
            using ILoggerFactory logFactory = LoggerFactory.Create(builder =>
            {
                // The Event Log provider is only added on Windows. Other systems log to the
                // console.
                if (OperatingSystem.IsWindows())
                {
                    _ = builder.AddEventLog(new Microsoft.Extensions.Logging.EventLog.EventLogSettings
                    {
                        SourceName = logSourceName,
                        LogName = logName
                    });
                }
                else
                {
                    _ = builder.AddConsole();
                }
            });

            // The category is the upper-cased name of the request context.
            return logFactory.CreateLogger(target.ToString().ToUpper());
        }

        /// <summary>
        /// Logs a message using the settings tracker that writes to both a local file and event log source.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="level">The log level.</param>
        /// <param name="callerMethod">Automatically injected caller method name.</param>
        public static void Log(string message, LogLevel level = LogLevel.Information, TrackingService? tracker = null, [CallerMemberName] string callerMethod = "")
        {
            // Without an explicit tracker, the one from the global settings is used.
            tracker ??= Settings.Cnf.Tracker;

            tracker.Log(message, level, callerMethod);
        }

        /// <summary>
        /// Starts an asynchronous notifier task to send tracking information.
        /// </summary>
        /// <param name="tracker">The tracking service instance managing session data.</param>
        /// <param name="token">A cancellation token to stop the notifier loop.</param>
        public static void StartNotifier(TrackingService tracker, CancellationToken token)
        {
            // The task is not returned or awaited. The first message is sent at once, then one
            // every 5 seconds until the token is cancelled.
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    await tracker.SendMessageAsync();

                    // Passing the token makes the delay end as soon as cancellation is requested,
                    // instead of waiting out the full 5 seconds.
                    await Task.Delay(5000, token);
                }
            }, token);
        }

        /// <summary>
        /// Monitors for the existence of a cancel signal file to trigger cancellation in a background thread.
        /// </summary>
        public static void StartCancellationVerifier()
        {
            // The signal path is resolved once, before polling starts.
            string cancelFilePath = PathUtils.BuildCancellationSignalPath();

            _ = Task.Run(() =>
            {
                // This polls every 500 ms and stops once cancellation has been requested, whatever
                // its source.
                while (!Settings.Cnf!.CancellationToken.IsCancellationRequested)
                {
                    if (File.Exists(cancelFilePath))
                    {
                        // Cancelling comes before deleting, so the operation stops even if the
                        // delete throws. Deleting keeps a leftover file from cancelling a later
                        // run.
                        Settings.Cnf.CancelOperation();
                        File.Delete(cancelFilePath);
                    }
                    Thread.Sleep(500);
                }
            });
        }       
    }
}
