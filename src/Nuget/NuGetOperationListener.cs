/*
 * Forwards NuGet client log calls to the updater's TrackingService, prefixing each line with the
 * text of the current NuGet action and passing the name of the method that set that action. A
 * caller invokes CurrentAction before starting a NuGet operation, and every later log call reuses
 * that action and method name until the next CurrentAction call. NuGet levels are mapped to
 * Microsoft.Extensions.Logging levels. Structured messages at Error level are also recorded a
 * second time as errors with their code and project.
 */
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Tracking;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace OBRIVIA.Updater.Nuget;

internal class NuGetOperationListener : NuGet.Common.ILogger
{
    private readonly TrackingService _tracker;
    /// <summary>
    /// Holds the action set by CurrentAction; its LogMessage() text becomes the bracketed prefix of
    /// every forwarded line.
    /// </summary>
    private NuGetAction _currentAction;
    /// <summary>
    /// Passed to the tracker as the originating method; it stays empty until CurrentAction is first
    /// called.
    /// </summary>
    private string? _methodName = "";

    //Constructor
    public NuGetOperationListener(TrackingService tracker)
    {
        _tracker = tracker;
    }

    //Public methods
    public void CurrentAction(NuGetAction action, [CallerMemberName] string callerMethod = "")
    {
        // CallerMemberName fills callerMethod at compile time, so a call made from a method named
        // Restore tags all later lines with "Restore".
        _methodName = callerMethod;
        _currentAction = action;
    }

    //Implements NuGet.Common.ILogger interface
    public void LogDebug(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Debug, _methodName);

    /// <summary>
    /// Verbose has no direct counterpart and maps to Trace, the same as in ConvertNuGetLogLevel.
    /// </summary>
    public void LogVerbose(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Trace, _methodName);

    public void LogInformation(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Information, _methodName);

    /// <summary>
    /// Minimal, like InformationSummary below, is logged at Information level.
    /// </summary>
    public void LogMinimal(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Information, _methodName);

    public void LogWarning(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Warning, _methodName);

    public void LogError(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Error, _methodName);

    public void LogInformationSummary(string data) => 
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", LogLevel.Information, _methodName);

    public void Log(NuGet.Common.LogLevel level, string data) =>
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", ConvertNuGetLogLevel(level), _methodName);

    /// <summary>
    /// Logging happens synchronously, and an already completed task is returned.
    /// </summary>
    public Task LogAsync(NuGet.Common.LogLevel level, string data)
    {
        _tracker.Log($"[{_currentAction.LogMessage()}] {data}", ConvertNuGetLogLevel(level), _methodName);
        return Task.CompletedTask;
    }

    public void Log(NuGet.Common.ILogMessage message)
    {
        string action = _currentAction.LogMessage();
        // The project part is added only when ProjectPath has non-whitespace text.
        string project = string.IsNullOrWhiteSpace(message.ProjectPath)
               ? ""
               : $"Project: {message.ProjectPath} - ";

        // For example, action text "Restore", project "app.csproj", message "failed" and code X
        // give "[Restore] Project: app.csproj - failed (Code: X)".
        string msg = $"[{action}] {project}{message.Message} (Code: {message.Code})";
        LogLevel level = ConvertNuGetLogLevel(message.Level);

        _tracker.Log(msg, level, _methodName);

        // Errors are logged twice: once as a plain line, then through LogError with an Exception
        // built from the message, plus the code, warning level and project, or "N/A" when
        // ProjectPath is null.
        if (level == LogLevel.Error)
            _tracker.LogError(new Exception(message.Message), _methodName, action, $"NuGet Code: {message.Code}, WarningLevel: {message.WarningLevel}", $"Project: {message.ProjectPath ?? "N/A"}");
    }

    public Task LogAsync(NuGet.Common.ILogMessage message)
    {
        Log(message);
        return Task.CompletedTask;
    }

    //Private Methods
    private LogLevel ConvertNuGetLogLevel(NuGet.Common.LogLevel nugetLevel)
    {
        // Any level not listed becomes None.
        return nugetLevel switch
        {
            NuGet.Common.LogLevel.Debug => LogLevel.Debug,
            NuGet.Common.LogLevel.Verbose => LogLevel.Trace,
            NuGet.Common.LogLevel.Information => LogLevel.Information,
            NuGet.Common.LogLevel.Minimal => LogLevel.Information,
            NuGet.Common.LogLevel.Warning => LogLevel.Warning,
            NuGet.Common.LogLevel.Error => LogLevel.Error,
            _ => LogLevel.None
        };
    }
}
