/*
 * Command-line entry point that decodes an action, an operation and a Base64 JSON request from its
 * arguments, stores action-specific settings through Settings.Initialize, then runs the start,
 * commit or rollback step through Settings.Cnf.Actions. The first switch must run before the
 * second, which reads Settings.Cnf. Any failure ends with a message on standard error and exit
 * code 1.
 */
using System.Text;
using System.Text.Json;
using OBRIVIA.Updater.Configuration;
using OBRIVIA.Updater.Models;

namespace OBRIVIA.Updater;

public class Program
{
	public static async Task Main(string[] args)
	{
		try
		{
			// All five positional arguments are parsed up front, ignoring case, so args[3] and
			// args[4] must be present even for Start or Commit.
			UpdaterAction action = Enum.Parse<UpdaterAction>(args[0], true);
			UpdaterOperation operation = Enum.Parse<UpdaterOperation>(args[1], true);
			UpdaterOperation invocationOperation = Enum.Parse<UpdaterOperation>(args[3], true);
			UpdaterErrorCode invocationErrorCode = Enum.Parse<UpdaterErrorCode>(args[4], true);
			// args[2] holds Base64-encoded UTF-8 JSON, which is deserialized below into the
			// request type matching the action.
			string requestText = Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));

			switch (action)
			{
				case UpdaterAction.UpdateVersion:
					// A JSON literal null deserializes to null and is turned into an exception
					// here.
					UpdaterUpdateRequest updateRequest = JsonSerializer.Deserialize<UpdaterUpdateRequest>(requestText) ?? throw new Exception("Invalid update request");
					Settings.Initialize(new UpdateSettings(updateRequest, operation));
					break;
				case UpdaterAction.SwitchVersion:
					UpdaterSwitchRequest switchRequest = JsonSerializer.Deserialize<UpdaterSwitchRequest>(requestText) ?? throw new Exception($"Invalid {action} request");
					Settings.Initialize(new SwitchSettings(switchRequest, operation));
					break;
				case UpdaterAction.DeleteVersion:
					UpdaterDeleteRequest deleteRequest = JsonSerializer.Deserialize<UpdaterDeleteRequest>(requestText) ?? throw new Exception($"Invalid {action} request");
					Settings.Initialize(new DeleteSettings(deleteRequest, operation));
					break;
			}

			switch (operation)
			{
				case UpdaterOperation.Start:
					await Settings.Cnf.Actions.StartOperation();
					break;
				case UpdaterOperation.Commit:
					await Settings.Cnf.Actions.CommitOperation();
					break;
				case UpdaterOperation.Rollback:
					await Settings.Cnf.Actions.RollbackOperation(invocationOperation, invocationErrorCode);
					break;
			}
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"[ERROR] Unexpected error: {ex.Message}");
			// Setting ExitCode instead of rethrowing lets Main return normally while still
			// reporting failure to the caller.
			Environment.ExitCode = 1;
		}
	}
}
