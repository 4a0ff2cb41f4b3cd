/*
 * Records the updater's progress and reports it through three channels: a per-step state map fed
 * by UpdateTrace, structured log output through a logger built for the request target, and HTTP
 * POST notifications to the callback endpoint for completion and failure. Log and LogError never
 * throw; when the logger fails, they append a plain-text entry to the fallback file instead. The
 * completion and failure senders retry using attempt and delay settings from Settings.Cnf, and
 * they log their final failure rather than rethrowing it. SendFailedAsync needs UpdateTrace to
 * have marked at least one step Failed, because it reports the last such step.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Utils;
using OBRIVIA.Updater.Configuration;

namespace OBRIVIA.Updater.Tracking
{
    public class TrackingService
    {
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly StatusCallback _callback;
        private readonly string _fallbackFilePath;

        /// <summary>
        /// Latest known state of each step; UpdateTrace writes it and FailedSteps reads it.
        /// </summary>
        private Dictionary<UpdaterStep, StepState> _trace;
        private string _logSourceName;

        private readonly string _logName = "Application";
        /// <summary>
        /// Placeholders are filled by position from the arguments Log passes: time, upper-case
        /// level name, caller, then message.
        /// </summary>
        private readonly string _logTemplate = @"[{RunTime:yyyy-MM-dd HH:mm:ss}] [{LogLevel}] [{MethodName}]: {Message}";
        /// <summary>
        /// LogError fills these placeholders by position, while its fallback path replaces each
        /// placeholder text literally, so any change here must be matched in LogError's Replace
        /// calls, including the format suffix in {RunTime:MMMM dd, yyyy}.
        /// </summary>
        private readonly string _errorLogTemplate =
            "--- 🚨 UPDATE ERROR ---" + Environment.NewLine +
            Environment.NewLine +
            "🗨 Message: {Message}" + Environment.NewLine +
            Environment.NewLine +
            "🔹 Method: {MethodName}" + Environment.NewLine +
            "🔢 Step: {Step}" + Environment.NewLine +
            Environment.NewLine +
            "📅 Date: {RunTime:MMMM dd, yyyy}" + Environment.NewLine +
            Environment.NewLine +
            "⚠\uFE0F Inner Exception: {InnerException}" + Environment.NewLine +
            Environment.NewLine +
            "🛠\uFE0F Method Parameters: {Parameters}" + Environment.NewLine +
            "🛠\uFE0F Update Settings: {ConfParameters}" + Environment.NewLine +
            Environment.NewLine +
            "📌 StackTrace: {StackTrace}" + Environment.NewLine +
            "--------------------------------";

        public TrackingService(StatusCallback callback, string fallbackFilePath, UpdaterRequestContext target)
        {
            _callback = callback;
            _fallbackFilePath = fallbackFilePath;
            this._trace = new Dictionary<UpdaterStep, StepState>();
            this._logSourceName = PathUtils.BuildLogSourceName(target);
            this._logger = TrackingUtils.GetLogger(_logName, _logSourceName, target);
            // One client with a two-minute timeout is reused for every completion and failure
            // notification.
            this._httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromMinutes(2)
            };

            // The reported log type comes only from the operating-system check, not from the
            // logger that was actually built.
            _logger.LogInformation(
                "Logger initialized. Target: {Target}, Log Source: {LogSource}, Log Name: {LogName}, Log Type: {Type}",
                target,
                _logSourceName,
                _logName,
                OperatingSystem.IsWindows() ? "Event Log" : "Console Log"
            );
        }

        public void Log(string message, LogLevel level, string callerMethod)
        {
            try
            {
                // Information entries are raised to Warning during a rollback, or when
                // cancellation is ignored for any action other than DeleteVersion; other levels
                // pass through unchanged.
                if (Settings.Cnf.Operation == UpdaterOperation.Rollback ||
                   (Settings.Cnf.Action != UpdaterAction.DeleteVersion && Settings.Cnf.IgnoreCancellationToken))
                {
                    if (level == LogLevel.Information)
                    {
                        level = LogLevel.Warning;
                    }
                }

                _logger.Log(level, _logTemplate,
                    DateTime.Now,
                    level.ToString().ToUpper(),
                    callerMethod,
                    message);
            }
            catch (Exception ex)
            {
                // Reached only when the logger itself throws; the entry keeps the original message
                // and adds the logger's error text.
                var fallback = $"[FALLBACK LOG]\nDate: {DateTime.Now}\nLevel: {level}\nMethod: {callerMethod}\nMessage: {message}\nLoggerException: {ex.Message}";
                LogFallbackToFile(fallback, "log");
            }
        }

        public void LogError(Exception ex, string callerMethod, string step, string parameters, string updateSettings)
        {
            try
            {
                _logger.Log(LogLevel.Error, _errorLogTemplate,
                    ex.Message,
                    callerMethod,
                    step,
                    DateTime.Now,
                    ex.InnerException?.ToString() ?? "N/A",
                    parameters,
                    updateSettings,
                    ex.StackTrace ?? "No stack trace available"
                );
            }
            catch (Exception loggerEx)
            {
                // Rebuilds the error report by plain text substitution, appending the logger's own
                // error after the stack trace.
                var fallback = _errorLogTemplate
                    .Replace("{Message}", ex.Message)
                    .Replace("{MethodName}", callerMethod)
                    .Replace("{Step}", step)
                    .Replace("{RunTime:MMMM dd, yyyy}", DateTime.Now.ToString("MMMM dd, yyyy"))
                    .Replace("{InnerException}", ex.InnerException?.ToString() ?? "N/A")
                    .Replace("{Parameters}", parameters)
                    .Replace("{ConfParameters}", updateSettings)
                    .Replace("{StackTrace}", (ex.StackTrace ?? "No stack trace available") + Environment.NewLine + "[LoggerException]: " + loggerEx.Message);

                LogFallbackToFile(fallback, "error");
            }
        }

        /// <summary>
        /// Creates the directory first, then appends the entry followed by a 60-dash separator
        /// line; any file error is swallowed so that logging never throws to its caller.
        /// </summary>
        private void LogFallbackToFile(string content, string? filenameHint = null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_fallbackFilePath)!);
                File.AppendAllText(_fallbackFilePath, content + Environment.NewLine + new string('-', 60) + Environment.NewLine);
            }
            catch
            {
                // truly nothing left to do
            }
        }

        public async Task WarmUpApplicationAsync(string endpoint, UpdaterRequestContext context)
        {
            var warmupUrl = endpoint.TrimEnd('/') + "/" + context.EndpointRequest();

            try
            {
                Log("Application deployed. Warming up using: " + warmupUrl, LogLevel.Warning, nameof(WarmUpApplicationAsync));
                // A separate client with default settings is used here, so the two-minute timeout
                // of _httpClient does not apply.
                using var client = new HttpClient();
                var response = await client.GetAsync(warmupUrl);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // A failed warm-up, including a non-success status code, is only logged and never
                // fails the update.
                Log("Warm-up request failed: " + ex.Message, LogLevel.Warning, nameof(WarmUpApplicationAsync));
            }
        }

        public Task SendMessageAsync()
        {
            return Task.CompletedTask;
        }

        public async Task SendCompletedAsync(string endpoint, string projectName, UpdaterRequestContext context, UpdaterAction action, UpdaterOperation operation, string version, DateTime startAt)
        {
            // With IOOperationAttempts set to 3, a send that keeps failing is tried four times:
            // the filter admits retries at counts 0, 1 and 2, each raising the count, and at count
            // 3 the final handler logs an error and returns.
            int retryAttempt = 0;

            while (true)
            {
                try
                {
                    // The message carries a status URL derived from endpoint, while the request
                    // itself goes to the callback endpoint with /completed appended.
                    var status = new ActionCompletedMessage
                    {
                        StatusEndpoint = endpoint.TrimEnd('/') + "/api/sys/deployment-status",
                        ProjectName = projectName,
                        Context = context,
                        Version = version,
                        Action = action,
                        Operation = operation,
                        CompletedAt = DateTime.Now,
                        StartedAt = startAt
                    };

                    Log($"Sending {action} completion notification...", LogLevel.Information, nameof(SendCompletedAsync));
                    var request = new HttpRequestMessage(HttpMethod.Post, $"{_callback.Endpoint.TrimEnd('/')}/completed")
                    {
                        Content = JsonContent.Create(status)
                    };

                    // Callback headers are sent together as one Cookie header, and only when at
                    // least one exists.
                    if (_callback.Headers.Count > 0)
                    {
                        request.Headers.Add("Cookie", PathUtils.BuildCookieHeader(_callback.Headers));
                    }

                    var response = await _httpClient.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    Log($"{action} completed notification sent successfully.", LogLevel.Information, nameof(SendCompletedAsync));
                    return;
                }
                catch (Exception ex) when (retryAttempt < Settings.Cnf.IOOperationAttempts)
                {
                    retryAttempt++;
                    Log($"[Retry {retryAttempt}/{Settings.Cnf.IOOperationAttempts}] Failed to {action} update completion notification: {ex.Message}", LogLevel.Warning, nameof(SendCompletedAsync));
                    // Blocks the thread for IOOperationDelay between attempts.
                    Thread.Sleep(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while sending {action} completion notification to '{_callback.Endpoint}': {ex.Message}",
                        LogLevel.Error, nameof(SendCompletedAsync));
                    // Exhausted retries end quietly; the returned task completes without an
                    // exception.
                    return;
                }
            }
        }

        public Task SendFailedAsync(string projectName, UpdaterRequestContext context, UpdaterAction action, UpdaterOperation operation, Exception exception, DateTime startAt)
        {
            // UpdateVersion with Start gives UPDATE_FAILED, and SwitchVersion with Start gives
            // SWITCH_FAILED ORed into UNKNOWN. Otherwise, Commit gives COMMIT_FAILED ORed into
            // UNKNOWN and Rollback gives ROLLBACK_FAILED, and anything else stays UNKNOWN.
            // Branches are checked in that order, so UpdateVersion with Commit takes the Commit
            // branch.
            var errorCode = UpdaterErrorCode.UNKNOWN;
            if (action == UpdaterAction.UpdateVersion &&
                operation == UpdaterOperation.Start)
            {
                errorCode = UpdaterErrorCode.UPDATE_FAILED;
            }
            else if (action == UpdaterAction.SwitchVersion &&
                     operation == UpdaterOperation.Start)
            {
                errorCode |= UpdaterErrorCode.SWITCH_FAILED;
            }
            else if (operation == UpdaterOperation.Commit)
            {
                errorCode |= UpdaterErrorCode.COMMIT_FAILED;
            }
            else if (operation == UpdaterOperation.Rollback)
            {
                errorCode = UpdaterErrorCode.ROLLBACK_FAILED;
            }

            var failed = new ActionFailedMessage
            {
                ProjectName = projectName,
                Context = context,
                FailedAction = action,
                FailedOperation = operation,
                ErrorCode = errorCode,
                ErrorMessage = exception.Message,
                StackTrace = exception.StackTrace,
                InnerException = GetInnerException(exception),
                FailedStep = FailedSteps.Last(),
                FailedAt = DateTime.Now,
                StartedAt = startAt
            };

            return SendFailureNotificationAsync(failed);
        }

        /// <summary>
        /// For failures the caller has already handled: the caller supplies the error code and
        /// message, and no stack trace, inner exception chain or failed step is sent.
        /// </summary>
        public Task SendHandledFailedAsync(string projectName, UpdaterRequestContext context, UpdaterAction action, UpdaterOperation operation, UpdaterErrorCode errorCode, string message, DateTime startAt)
        {
            var failed = new ActionFailedMessage
            {
                ProjectName = projectName,
                Context = context,
                FailedAction = action,
                FailedOperation = operation,
                ErrorCode = errorCode,
                ErrorMessage = message,
                InnerException = string.Empty,
                FailedAt = DateTime.Now,
                StartedAt = startAt
            };

            return SendFailureNotificationAsync(failed);
        }

        /// <summary>
        /// Returns true once the server accepts the notification and false after retries run out,
        /// so HTTP and network errors never reach the caller. Retry counting works as in
        /// SendCompletedAsync.
        /// </summary>
        private async Task<bool> SendFailureNotificationAsync(ActionFailedMessage failed)
        {
            int retryAttempt = 0;

            while (true)
            {
                try
                {
                    Log($"Sending {failed.FailedAction} failure notification...", LogLevel.Warning, nameof(SendFailureNotificationAsync));
                    var request = new HttpRequestMessage(HttpMethod.Post, $"{_callback.Endpoint.TrimEnd('/')}/failed")
                    {
                        Content = JsonContent.Create(failed)
                    };

                    if (_callback.Headers.Count > 0)
                    {
                        request.Headers.Add("Cookie", PathUtils.BuildCookieHeader(_callback.Headers));
                    }

                    var response = await _httpClient.SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    Log($"{failed.FailedAction} failure notification sent successfully.", LogLevel.Warning, nameof(SendFailureNotificationAsync));

                    return true;
                }
                catch (Exception ex) when (retryAttempt < Settings.Cnf.IOOperationAttempts)
                {
                    retryAttempt++;
                    Log($"[Retry {retryAttempt}/{Settings.Cnf.IOOperationAttempts}] Failed to send {failed.FailedAction} failure notification: {ex.Message}", LogLevel.Warning, nameof(SendFailureNotificationAsync));
                    Thread.Sleep(Settings.Cnf.IOOperationDelay);
                }
                catch (Exception ex)
                {
                    Log($"Maximum retry attempts reached ({Settings.Cnf.IOOperationAttempts}) while sending {failed.FailedAction} failure notification to '{_callback.Endpoint}': {ex.Message}",
                        LogLevel.Error, nameof(SendFailureNotificationAsync));
                    return false;
                }
            }
        }

        /// <summary>
        /// Walks the chain from the first inner exception, so the outer message is excluded: an
        /// exception wrapping B, which wraps C, yields "B message --&gt; C message", or with
        /// includeTypes "BType: B message --&gt; CType: C message".
        /// </summary>
        private static string GetInnerException(Exception ex, bool includeTypes = false, string separator = " --> ")
        {
            if (ex?.InnerException == null)
                return string.Empty;

            var sb = new StringBuilder();

            Exception current = ex.InnerException;

            while (current != null)
            {
                if (sb.Length > 0)
                    sb.Append(separator);

                if (includeTypes)
                    sb.Append(current.GetType().Name).Append(": ");

                sb.Append(current.Message);

                current = current.InnerException;
            }

            return sb.ToString();
        }

        public List<UpdaterStep> FailedSteps
        {
            // Builds a new list on every read, so a caller that keeps it does not see later trace
            // changes.
            get => _trace.Where(s => s.Value == StepState.Failed).Select(s => s.Key).ToList();
        }


        /// <summary>
        /// UpdaterStep.None is ignored; for any other step the newest state replaces the previous
        /// one, so a step that failed and is later marked Finished no longer counts as failed.
        /// </summary>
        public void UpdateTrace(UpdaterStep step, StepState status)
        {
            if (step == UpdaterStep.None)
            {
                return;
            }

            if (_trace.ContainsKey(step))
            {
                _trace[step] = status;
            }
            else
            {
                _trace.Add(step, status);
            }
        }
    }
}
