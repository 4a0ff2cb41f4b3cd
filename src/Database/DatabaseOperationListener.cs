/*
 * Sends progress events from SMO backup and restore and from DacServices deployments to the
 * tracking service. Each message is prefixed with the name of the current database action. Call
 * CurrentAction before an operation starts; its action and caller name then label every event
 * until the next call.
 */
using OBRIVIA.Updater.Models;
using OBRIVIA.Updater.Tracking;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Runtime.CompilerServices;

namespace OBRIVIA.Updater.Database;

public class DatabaseOperationListener
{
    private readonly TrackingService _tracker;
    private DatabaseAction _currentAction;
    private string _methodName = "";

    //Constructor
    public DatabaseOperationListener(TrackingService tracker)
    {
        _tracker = tracker;
    }

    //Public methods
    public void CurrentAction(DatabaseAction action, [CallerMemberName] string callerMethod = "")
    {
        // When callerMethod is omitted, CallerMemberName fills it with the calling method's name,
        // so log entries point to the method that set the action.
        _methodName = callerMethod;
        _currentAction = action;
    }

    //Handlers of the SMO backup and restore events
    public void OnPercentComplete(object sender, PercentCompleteEventArgs e) =>
        _tracker.Log($"[{_currentAction.Name()}] {e.Percent}% completed.", LogLevel.Information, _methodName);

    /// <summary>
    /// A successful operation has a null e.Error, so the logged text ends right after "Completed:
    /// ".
    /// </summary>
    public void OnComplete(object sender, ServerMessageEventArgs e) =>
        _tracker.Log($"[{_currentAction.Name()}] Completed: {e.Error?.Message}", LogLevel.Information, _methodName);

    //Handlers of the DacServices events
    public void OnMessage(object? sender, DacMessageEventArgs e) =>
        _tracker.Log($"[{_currentAction.Name()}] {e.Message}", LogLevel.Information, _methodName);

    public void OnProcessChanged(object? sender, DacProgressEventArgs e) =>
        _tracker.Log($"[{_currentAction.Name()}] {e.Message} ({e.Status})", LogLevel.Information, _methodName);
}
