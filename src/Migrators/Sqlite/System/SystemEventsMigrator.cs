/*
 * Copies system events from the source event database into the target database in batches, along
 * with the localized message texts they refer to. StartMigrationInternal takes one timestamp and
 * calls MoveEvents, and it turns cancellation or any other exception into a failed
 * MigrationResult. MoveEvents pulls rows lazily from GetEvents. It writes an event's message texts
 * the first time that event's MessageTextId appears, then inserts the event through InsertEvent,
 * committing and reporting progress every 2000 events. The SystemEvents table of message-type
 * GUIDs is passed to the base constructor, and the SystemTables constants name the target table
 * and columns used to build the insert.
 */
using System.Data;
using System.Runtime.CompilerServices;
using EventsMigrator.Utils;
using Serilog;

namespace EventsMigrator.Migrators.Sqlite.System;

/// <summary>
///     Represents a migrator of system events.
/// </summary>
internal class SystemEventsMigrator : BaseSqliteMigrator
{
	/// <summary>
	/// Identifies this migrator as the one handling EventType.SystemEvents.
	/// </summary>
	public override EventType EventType => EventType.SystemEvents;

	/// <summary>
	/// Display name read from text resources once, when the instance is created; MoveEvents also
	/// puts it into each progress message.
	/// </summary>
	public override string Name { get; } = TextResourcesHelper.GetString(TextResources.SystemEventsMigratorName);

	/// <summary>
	/// Passes the fixed SystemEvents name-to-GUID table to the base class together with the
	/// caller's connector factory and directory paths; this class adds no other construction logic.
	/// </summary>
	public SystemEventsMigrator(IDbConnectorFactory connectorFactory,
		string destinationDirPath,
		string tempDbDirPath,
		string templatesDirPath)
		: base(SystemEvents, connectorFactory, destinationDirPath, tempDbDirPath, templatesDirPath)
	{ }

	/// <inheritdoc />
	protected override MigrationResult StartMigrationInternal(IDbConnector sourceConnector,
		IDbConnector targetConnector,
		CancellationToken ct)
	{
		// Taken once per run, so every message text row written in this run gets the same tick
		// value, whichever batch it lands in.
		var currentTicks = DateTime.UtcNow.Ticks;

		// Any exception from MoveEvents is turned into a failed result rather than rethrown, so
		// callers only ever see a MigrationResult from this method.
		try
		{
			// Batches already committed inside MoveEvents stay in the target when a later batch
			// throws; the failure result does not undo them.
			MoveEvents(sourceConnector, targetConnector, currentTicks, ct);
		}
		catch (Exception e) when (e is OperationCanceledException or TaskCanceledException)
		{
			// Covers both a token cancellation from ThrowIfCancellationRequested and a cancelled
			// task; the exception filter sends these here before the general catch below can take
			// them.
			return MigrationResult.CreateFailure(this, TextResourcesHelper.GetString(TextResources.MigrationCanceled));
		}
		catch (Exception e)
		{
			// The whole exception, including its stack trace, goes through string interpolation
			// into the failure message after the localized error prefix.
			return MigrationResult.CreateFailure(this,
				$"{TextResourcesHelper.GetString(TextResources.MigrationError)}: {e}");
		}

		// Reached only when MoveEvents finished without throwing; the result points at
		// TempDbFilePath as the produced database file.
		return MigrationResult.CreateSuccess(this, TempDbFilePath);
	}

	/// <inheritdoc />
	protected override IEnumerable<Event> GetEvents(IDbConnector sourceConnector, CancellationToken ct)
	{
		// Reads only the columns this migrator needs from the source event table and filters rows
		// by message type through the IN list. The placeholders in EventGuidParametersString are
		// bound to actual GUIDs on the next statement, so no GUID text is spliced into the SQL.
		var sql = $@"SELECT 
                    [DateTime],
                    [SubjectID],
                    [SubjectTypeID],
                    [SubjectName],
                    [MessageTypeID],
                    [MessageCategoryID],
                    [MessageTextID],
                    [SubSubjectID],                    
                    [UserID],
                    [UserName]                 
                FROM 
                    [VNEvent].[dbo].[Event]
                WHERE 
                    [MessageTypeID] IN ({EventGuidParametersString})";

		// Binds the placeholder names in EventGuidParameters to the GUIDs in _eventTypes.Values,
		// so the placeholder list and the values must stay in the same order and be the same
		// length.
		var cmd = sourceConnector.CreateCommand(sql)
			.AddParameters(EventGuidParameters, _eventTypes.Values);

		// Because this is an iterator method, the command runs only when the caller starts
		// enumerating, not when GetEvents is called. The reader is disposed when the enumeration
		// ends or the caller's foreach disposes the enumerator.
		using var reader = cmd.ExecuteReader(ct);
		// Rows are yielded one at a time, so the full result set is never held in memory.
		while (reader.Read())
		{
			// Checked once per row, so a cancellation stops the migration between rows and
			// surfaces as an OperationCanceledException in StartMigrationInternal.
			ct.ThrowIfCancellationRequested();

			// The ordinals 0 to 9 follow the column order of the SELECT above; reordering the
			// SELECT without updating these indices would read the wrong columns.
			var dateTime = reader.GetDateTime(0);
			var subjectId = reader.GetGuid(1);
			var subjectTypeId = reader.GetGuid(2);
			var subjectName = reader.GetString(3);
			var messageTypeId = reader.GetGuid(4);
			var messageCategoryId = reader.GetGuid(5);
			var messageTextId = reader.GetGuid(6);
			// Only SubSubjectID is read through the OrEmpty helper; every other column is read
			// with a plain getter.
			var subSubjectId = reader.GetGuidOrEmpty(7);
			var userId = reader.GetGuid(8);
			var userName = reader.GetString(9);

			// Positions in the Event constructor that this query does not supply are filled with
			// Guid.Empty or string.Empty.
			yield return new Event(dateTime, 
				subjectId,
				subjectTypeId,
				subjectName,
				messageTypeId,
				messageCategoryId,
				messageTextId,
				subSubjectId,
				Guid.Empty,
				userId,
				userName,
				Guid.Empty,
				Guid.Empty,
				Guid.Empty,
				Guid.Empty,
				string.Empty,
				Guid.Empty,
				string.Empty,
				Guid.Empty,
				string.Empty);
		}
	}

	/// <summary>
	/// Streams source events into the target in transactions of at most 2000 events. Each distinct
	/// MessageTextId's localized texts are written once, ahead of the first event that uses it.
	/// Progress is raised at every commit. For example, 4500 events give commits and progress
	/// reports at 2000, 4000 and 4500. Zero events open no transaction and raise no progress.
	/// </summary>
	private void MoveEvents(IDbConnector sourceConnector, IDbConnector targetConnector, long currentTicks, CancellationToken ct)
	{
		// Nothing is read from the source yet; the query behind GetEvents starts only at the
		// foreach below, after the count has been taken.
		var events = GetEvents(sourceConnector, ct);

		// Used only as the total in progress reports; it is fetched separately from the row
		// stream.
		var totalEvents = GetEventsCount(sourceConnector, ct);

		var eventCounter = 0;

		// Lives for the whole run rather than one batch, so a MessageTextId whose texts went into
		// an earlier committed batch is not written again later.
		var writtenMessageTextIds = new HashSet<Guid>();

		// Null means no batch is open. A transaction is started on the first event after each
		// commit, so an empty source never opens one.
		IDbTransaction? transaction = null;

		foreach (var vnEvent in events)
		{
			if (transaction is null)
			{
				transaction = targetConnector.StartTransaction();
			}

			// First sighting of this message text: all of its localized messages are fetched from
			// the source and inserted in the same transaction as the event, before the event
			// itself.
			if (!writtenMessageTextIds.Contains(vnEvent.MessageTextId))
			{
				var messages = GetLocalizedMessages(sourceConnector, vnEvent.MessageTextId, ct);
				foreach (var message in messages)
				{
					InsertMessageText(targetConnector, vnEvent.MessageTextId, message, currentTicks, transaction, ct);
				}

				// Marked only after all localized messages were inserted, so an exception part way
				// through leaves the ID unmarked.
				writtenMessageTextIds.Add(vnEvent.MessageTextId);
			}

			InsertEvent(targetConnector, vnEvent, transaction, ct);

			eventCounter++;

			// Batch boundary: with 2000 per batch, events 1 to 2000 share one transaction and
			// event 2001 starts a new one.
			if (eventCounter % 2000 == 0)
			{
				// Progress is raised before the commit, so it reports the events sent in this
				// batch before they are committed.
				RaiseMigrationProgressChanged(new Progress(eventCounter,
					totalEvents,
					TextResourcesHelper.GetString(TextResources.TransferringEventsProgressMessage, Name, eventCounter, totalEvents)));

				transaction.Commit();
				transaction.Dispose();

				// Cleared so the next event opens a fresh transaction; if the stream ends right
				// here, for example at exactly 4000 events, the final block below is skipped.
				transaction = null;
			}
		}

		// Handles the last partial batch, such as events 4001 to 4500, which the modulo check
		// never reached.
		if (transaction is not null)
		{
			RaiseMigrationProgressChanged(new Progress(eventCounter,
				totalEvents,
				TextResourcesHelper.GetString(TextResources.TransferringEventsProgressMessage, Name, eventCounter, totalEvents)));

			transaction.Commit();
			transaction.Dispose();
		}
	}

	/// <summary>
	/// Writes one event row with only the seven columns listed in SystemTables.Event; the user,
	/// sub-subject and other Event fields are not stored.
	/// </summary>
	private static void InsertEvent(IDbConnector targetConnector, Event vnEvent, IDbTransaction transaction, CancellationToken ct)
	{
		// The same list drives both the column names and the parameter placeholders, so the two
		// stay in the same order.
		var targetColumns = new List<string>
		{
			SystemTables.Event.EventTimeInt64,
			SystemTables.Event.SubjectId,
			SystemTables.Event.SubjectTypeId,
			SystemTables.Event.SubjectName,
			SystemTables.Event.MessageTypeId,
			SystemTables.Event.MessageCategoryId,
			SystemTables.Event.MessageTextId,
		};

		// For the columns above this produces SQL like INSERT INTO [Event] ([EventTimeInt64],
		// [SubjectId], ...) VALUES (@EventTimeInt64, @SubjectId, ...); table and column names come
		// from constants, and every value is passed as a parameter.
		var quotedColumns = targetColumns.Select(s => $"[{s}]");
		var parameters = targetColumns.Select(s => $"@{s}");

		var sql = $@"INSERT INTO [{SystemTables.Event.TableName}] 
                ({string.Join(", ", quotedColumns)}) 
                VALUES 
                ({string.Join(", ", parameters)})";

		// Each AddParameter name must match a placeholder built above. The time is converted to
		// UTC and stored as ticks (100-nanosecond units since 0001-01-01). The GUIDs pass through
		// ToUpper before binding, and the command runs inside the caller's transaction.
		targetConnector.CreateCommand(sql)
			.AddParameter(SystemTables.Event.EventTimeInt64, vnEvent.DateTime.ToUniversalTime().Ticks)
			.AddParameter(SystemTables.Event.SubjectId, vnEvent.SubjectId.ToUpper())
			.AddParameter(SystemTables.Event.SubjectTypeId, vnEvent.SubjectTypeId.ToUpper())
			.AddParameter(SystemTables.Event.SubjectName, vnEvent.SubjectName)
			.AddParameter(SystemTables.Event.MessageTypeId, vnEvent.MessageTypeId.ToUpper())
			.AddParameter(SystemTables.Event.MessageCategoryId, vnEvent.MessageCategoryId.ToUpper())
			.AddParameter(SystemTables.Event.MessageTextId, vnEvent.MessageTextId.ToUpper())
			.ExecuteNonQuery(ct, transaction);
	}

	/// <summary>
	/// Names every system message type this migrator moves, each paired with its message-type GUID.
	/// The table is handed to the base constructor. The keys are kept as written, and adding an
	/// entry widens the set of source rows migrated.
	/// </summary>
	private static IReadOnlyDictionary<string, Guid> SystemEvents { get; } = new Dictionary<string, Guid>
	{
		{ "ErrorRecordTask", Guid.Parse("d06738f4-88d5-47c4-82a9-7ee4738e570c") },
		{ "RecordFunctionAccessDenied", Guid.Parse("e3c7ba10-bad6-4a48-b5dc-d292aaaa3e74") },
		{ "VideocardDoesNotExist", Guid.Parse("21a5ddea-8708-414d-be91-a55fd5b6efe0") },
		{ "VideoDetectorEventOccure", Guid.Parse("b01eb25d-53a5-4bf7-a54a-6db3ac79d530") },
		{ "NeuralAnalyzerObjectOccurs", Guid.Parse("a4237019-bcc9-4bb4-886a-850b86ce6016") },
		{ "InternalDetectorEventOccur", Guid.Parse("e91c1fd5-c6af-4998-bd6b-1f8e0a696532") },
		{ "AudioDetectorEventOccur", Guid.Parse("7dc614dc-e815-4920-8d13-b6c8c0cd803d") },
		{ "CoreStarted", Guid.Parse("8d5144c7-8329-429d-a001-18d624215100") },
		{ "ConfigurationFileRestored", Guid.Parse("974e7056-2514-478e-87e1-0e75d27638e3") },
		{ "ExportClipCompleted", Guid.Parse("37839bfd-bedb-4b24-9711-8af7646fe953") },
		{ "PosEventOccur", Guid.Parse("61ee1652-5db8-4e28-a58b-5c4495b9626d") },
		{ "AddEventToEventPanel", Guid.Parse("1bfa8284-92ec-4abe-a8f6-41dd237679e5") },
		{ "ComfirmEventToEventPanel", Guid.Parse("087e349e-e451-473c-8653-f608d692c807") },
		{ "JournalEventOccur", Guid.Parse("15fd805b-5797-483e-a978-5ded6f54016a") },
		{ "NoConnectionToPosDb", Guid.Parse("4666cebb-93db-45e7-bb35-82d01921ee07") },
		{ "ErrorSendData", Guid.Parse("a34676cb-d086-461e-8cf0-d5d007590dbe") },
		{ "ResumeSending", Guid.Parse("ba871cce-eae2-4266-9400-40788880e4ee") },
		{ "MissedMessages", Guid.Parse("114ef379-138f-4e64-bd14-b84ac62cd576") },
		{ "CoreStopped", Guid.Parse("d014623c-ec0f-4952-9703-ea9734461e37") },
		{ "EnvironmentStarted", Guid.Parse("2376b4ec-7661-4eef-89dc-e2f720425be8") },
		{ "EnvironmentStopped", Guid.Parse("85ac0c78-7854-4917-b535-462497c4b89e") },
		{ "VolumeIsDead", Guid.Parse("4e10d4f3-2a87-4f6e-a95a-a3d8a210ca41") },
		{ "VolumeWasResurrected", Guid.Parse("93cfa026-4f9e-41c3-ae0b-d99b66b638b7") },
		{ "ConfigurationChanged", Guid.Parse("9a6d5c2e-0c61-46b0-80e7-7df2a386c3ee") },
		{ "EmailSended", Guid.Parse("57bbd02a-6d83-4e42-895a-d4b30ba8f936") },
		{ "EmailError", Guid.Parse("3824cd61-b0ed-4bd3-9324-abc60a520ebf") },
		{ "EmailTimeout", Guid.Parse("aa7b9dcd-3eff-41f1-a6a4-df6883b7f554") },
		{ "ClipExportStarted", Guid.Parse("21c3dba5-3861-44b0-a9d2-816e2efeb3ad") },
		{ "ClipExportErrorDiskFull", Guid.Parse("a56ab6f3-3f25-4966-9410-88db0811a58e") },
		{ "RecordStarted", Guid.Parse("478e3044-ba4f-4011-b588-bb249009e2e1") },
		{ "RecordFinished", Guid.Parse("af71bb52-52e7-4109-91e8-8d9186402c84") },
		{ "AudioRecordStarted", Guid.Parse("9c037785-a84f-4481-ac75-4c6755faab43") },
		{ "AudioRecordFinished", Guid.Parse("ef36d816-81c5-4da2-b2f7-ab1caf6c240e") },
		{ "VolumeDataError", Guid.Parse("5849ef54-812a-4c8c-b19c-4e56d64fba34") },
		{ "VolumeDataErrorRestored", Guid.Parse("2d191041-464f-4e21-a260-4fb55f394c7f") },
		{ "TheTimeWasRollbacked", Guid.Parse("5242a73a-3c8c-4856-8c17-9ed89e9eab48") },
		{ "VolumeWillBeCustomized", Guid.Parse("bcd70d32-9585-4d1c-9563-40fa9ce514bd") },
		{ "PTZCaptured", Guid.Parse("044dbca5-480b-4a8a-bab9-a0e0c3ad4c85") },
		{ "PTZTraceStopped", Guid.Parse("63c9f008-4ef7-49b2-b0cc-664cfa9320d7") },
		{ "PTZReleased", Guid.Parse("d3450388-9ae7-490b-8b17-34eb3522fb72") },
		{ "PTZAccessDenied", Guid.Parse("0fd5597a-0e5c-4702-aaa7-57d93c117e72") },
		{ "PTZUnavailable", Guid.Parse("616679bf-f172-40b5-bb78-444998b31c40") },
		{ "PTZUnavailableForRMAction", Guid.Parse("41939210-ae0b-4841-9f98-243f12b54a6a") },
		{ "IntersectionDetectorPreEventOccur", Guid.Parse("226405eb-8c8d-4f6e-bada-a5b7bbe06255") },
		{ "CPUOverloadFacesWillLost", Guid.Parse("fd5c2a9a-6b8e-45f5-9112-b4ffe0e06c9e") },
		{ "DarkNetError", Guid.Parse("d66b1715-4ed5-47b3-b271-bf541dc01c7f") },
		{ "RMAnprNumberRecognition", Guid.Parse("df85e0d1-f730-4083-b358-efd2a0ce9715") },
		{ "RMAnprNumberBadRecognition", Guid.Parse("456d42eb-922a-480f-9a14-57c0c98738c4") },
		{ "RMAnprNumberManualRecognition", Guid.Parse("6a7f2e97-c386-4634-a56c-986b413c375f") },
		{ "RMAnprRecognizedNumberFoundInBase", Guid.Parse("69b2b4b6-ba33-4ba2-bd47-1f56dc9c4639") },
		{ "RMAnprRecognizedNumberNotFoundInBase", Guid.Parse("41389a62-6b17-4155-9dcd-4b4208f9bc83") },
		{ "RMAnprManualRecognizedNumberFoundInBase", Guid.Parse("767c91ba-66e7-474e-974a-a6ed757f9018") },
		{ "RMAnprManualRecognizedNumberNotFoundInBase", Guid.Parse("c8f1361f-e767-4e4d-9965-cc9d0c3d9396") },
		{ "FaceRecognized", Guid.Parse("2b949b00-683f-4cdf-8054-65d4149eb814") },
		{ "MatchesFound", Guid.Parse("bf7dd46b-bd70-45c5-8736-79db04ae57a7") },
		{ "MatchesNotFound", Guid.Parse("bea85c02-a6a6-4096-8bf2-96c0be561e1c") },
		{ "FaceReplacement", Guid.Parse("79bbaee5-57e5-4397-9460-79409dc42fb5") },
		{ "RecognizerSDKLicenseNotFound", Guid.Parse("91c64f6d-efdc-48f1-b044-a9fa804a67b7") },
		{ "RecognizerSDKGuardKeyNotFound", Guid.Parse("ef10786c-d601-4d79-994d-6368d4c40fc6") },
		{ "RecognizerSDKLicenseException", Guid.Parse("7d0f4c58-3814-454e-98a0-15c5df233eb9") },
		{ "RecognizerSDKNotInstalledException", Guid.Parse("1cb574f6-ebde-4a48-8db1-494d714e7f03") },
		{ "ETCIntegrationDataExchangeLicenseError", Guid.Parse("a679e061-f09c-48ab-a6ed-27074ba46870") },
		{ "RestApiIntegrationDataExchangeLicenseError", Guid.Parse("62761cc2-b22c-4892-8258-5a2e3fb42922") },
		{ "DetectorCounterDropped", Guid.Parse("c36e8e1b-fb77-47aa-b70a-4c093f5bd317") },
		{ "AnalyzerLicenseException", Guid.Parse("4be6812c-ab28-4849-804a-da383607f812") },
		{ "NotPossibleToWorkWithDetectors", Guid.Parse("39260689-d707-48de-8b40-9849189b0c58") },
		{ "ErrorEnablingRecognitionModule", Guid.Parse("f313e0e3-b4eb-482e-8a16-9edb3dec3435") },
		{ "RecognitionModulesCorrectImpossible", Guid.Parse("452a6f2a-7447-41bc-b100-7ab3520f769f") },
		{ "AtachVIM", Guid.Parse("f41867ed-58b2-4bad-b214-65cc50bc0a92") },
		{ "VIMLicenseFail", Guid.Parse("8d0bc0bc-e42d-4c95-b5e1-625a1cbbdf68") },
		{ "VIMLoginFail", Guid.Parse("9c01a633-3888-46cf-895c-e3d6344520ce") },
		{ "EventDenied", Guid.Parse("cae7218d-136b-4632-a44c-5d5b93915184") },
		{ "UserCommandSent", Guid.Parse("8a5a9167-7449-4ec1-b96c-b60428e5bd00") },
		{ "Error", Guid.Parse("a4eb4d35-4d16-4d5f-9494-1bf7fc35d202") },
		{ "MicrophoneUnsupportedCodec", Guid.Parse("247e4a1e-41d9-4dae-863d-ebc3545aed04") },
		{ "Volume4ReadingIsntFound", Guid.Parse("d1808431-6e0a-4664-a020-ccfd079afc1d") },
		{ "Volume4WritingIsntFound", Guid.Parse("c2e47dc7-54ac-4965-ada9-700001a9c70b") },
		{ "LicenseErrorStorageUsage", Guid.Parse("1519ceef-9ffb-43f1-80e2-61cb63076272") },
		{ "RestorationSignaturesMismatch", Guid.Parse("d78b81bb-22d3-407a-8d40-e5ada4311edd") },
		{ "PosDataError", Guid.Parse("adcd4f1f-66dc-4e4c-b47a-a1c872996ed9") },
		{ "Bpsc1NotInstalled", Guid.Parse("1ee5fdd8-31cb-4d83-b302-3a4f79ba97a8") },
		{ "VolumeOverflow", Guid.Parse("3b0f1e5a-d668-4539-bac2-5c6d9381d73b") },
		{ "FileNotFound", Guid.Parse("9b93c69e-029b-4084-b32b-523ae75be2cd") },
		{ "ExecutionAccessDenied", Guid.Parse("15543b7b-fd41-4129-800e-f2bc74d98e3d") },
		{ "ExecutionError", Guid.Parse("ff392b29-8954-43a6-8e45-41f75e461b9d") },
		{ "FrameSaveError", Guid.Parse("9568792b-3bcd-48a7-b6e2-8e655b64c8b2") },
		{ "FrameEmailError", Guid.Parse("1cc9298a-7433-4c66-a9cb-e195323a0d2e") },
		{ "CaptureDeviceTMSCrash", Guid.Parse("adb168b6-a3e6-4878-a797-571aebdb5e6b") },
		{ "CaptureDeviceRepairSuccess", Guid.Parse("68b8dd3d-9f0b-4ff6-b8da-d9dc4ed63f37") },
		{ "CaptureDeviceRepairFail", Guid.Parse("e80d3cad-d231-4f99-b540-b5f748fe255f") },
		{ "MBRioUSBDeviceRepairFail", Guid.Parse("192bd552-448c-439e-98d7-a6b08e8c6c9e") },
		{ "MultimediaDeviceRepairFail", Guid.Parse("9d94ff77-5bce-422a-b25b-321e76640f46") },
		{ "ConnectOPCFail", Guid.Parse("a5eb7fa2-49af-41fa-852c-7285d1c80e2b") },
		{ "ConnectOPCLost", Guid.Parse("2306aaf8-29a8-4493-8f8a-a5f59fee4108") },
		{ "ConnectOPCRepair", Guid.Parse("5eb6413a-783b-4bbe-b176-f0f448e6248e") },
		{ "OPCTagTypeMiss", Guid.Parse("7b3d82ea-283f-411e-824e-4432ae906132") },
		{ "OPCTagSubscribeError", Guid.Parse("6aef0982-8682-42da-8d17-c8d797d0b95a") },
		{ "NotEnoughDiskSpace", Guid.Parse("be098818-7689-4dec-82bb-4a1e6b759d13") },
		{ "StorageFileCreationError", Guid.Parse("254f1331-19d8-42b8-a6e2-6351c6eb1dac") },
		{ "IPPortConflict", Guid.Parse("c05b4ef2-ac56-46ba-9992-cf2c0e90082c") },
		{ "StorageFileNotFound", Guid.Parse("5f4e83ab-671c-4774-8fe3-39a5230067c2") },
		{ "VolumeMountError", Guid.Parse("b3a04414-6a39-49d1-96d6-8c5f79245c91") },
		{ "ErrorExportClipError", Guid.Parse("38804265-4e87-4a05-ba2e-2be40d109ef0") },
		{ "ExportFunctionDeletedBeforeCompletion", Guid.Parse("518d36fc-5c3e-4920-9878-c5739f122469") },
		{ "InsufficientMemory", Guid.Parse("0f16b515-f60c-428a-90e0-e4a772a96640") },
		{ "VideoOutputDisabled", Guid.Parse("18aa5993-c5b1-47d9-9427-44563f941ea9") },
		{ "NoMemoryAtAllForPreRecord", Guid.Parse("d112665f-455b-4bcc-ad31-f5e887cc7cc7") },
		{ "NotEnoughMemoryForPreRecord", Guid.Parse("dd1fcb95-8029-45da-b4f8-0f1499d8f273") },
		{ "ConnectionLimitExceeded", Guid.Parse("e5cadd1b-f330-400b-aef7-4143068f833d") },
		{ "SourceDisplayError", Guid.Parse("b64f4adf-dbe3-437b-b19f-4cc0eb74cf10") },
		{ "DDNSServerIsUnavailable", Guid.Parse("30fa8422-f54c-4e98-b6a3-8688c724c242") },
		{ "AccessDeniedForReportService", Guid.Parse("73b163bd-7b31-48fe-aa2e-fa78b8c889f2") },
		{ "FailedTrySaveFileForReportService", Guid.Parse("ed23b357-2000-48e8-8c84-bcf9a8de9dbc") },
		{ "NoTemplateForReportService", Guid.Parse("b21cc3da-7aff-4283-a77d-16047f0144b3") },
		{ "ReportGenerationError", Guid.Parse("13cb61e0-6cf7-4dee-a3d3-fa5818c17648") },
		{ "ArchiveError", Guid.Parse("c1d3fc2c-f6ba-4ec4-88f4-ec30fcccb3e0") },
		{ "AuthorizationCompleted", Guid.Parse("b4071325-32fe-45df-9227-e57766853cb5") },
		{ "AuthorizationFailed", Guid.Parse("26336076-0ef2-4f14-ab55-ffd2135972fb") },
		{ "Logout", Guid.Parse("7e4bcda0-38ba-4b8b-8643-4b087e40885b") },
		{ "HASPExchange", Guid.Parse("9858108a-4a78-4b0a-8524-cabbff39dc53") },
		{ "HASPNotFound", Guid.Parse("08084bab-b663-43b9-a0fd-ead1525964a4") },
		{ "AccessDenyToRunEnvironment", Guid.Parse("1963bdd0-3068-463c-84ec-5a7916ed79cf") },
		{ "AccessDenyToRunAnyEnvironment", Guid.Parse("f83baef9-6d2f-4e50-a222-662eec5c991a") },
		{ "ExternalEventOccur", Guid.Parse("aa5f4ab8-1662-4c14-8f00-9c307032d19f") },
		{ "ActionSendSMSSuccess", Guid.Parse("e0924f8b-cfc5-4c16-8bfa-7fb3730d0b1a") },
		{ "ActionSendSMSFailed", Guid.Parse("059e39c3-7a72-45fe-95f7-1bb2578bcf25") },
		{ "RestartAfterSQLDisconnect", Guid.Parse("8d3ff1fe-3852-457b-beda-1ca598c842cb") },
		{ "MbRioSensorActive", Guid.Parse("419ea724-e630-446a-b50c-1a647a16afab") },
		{ "MbRioSensorNormal", Guid.Parse("286757c9-ac24-475f-b633-5b142b1c41ff") },
		{ "DeviceAlarm", Guid.Parse("7a75579b-b648-4751-9b2c-2de7a9251528") },
		{ "CardMaxAuthenticateFail", Guid.Parse("3e100773-5d1b-49e2-90a5-1f127c477ca0") },
		{ "DeviceMalfunction", Guid.Parse("39d36a82-cc2d-4a72-aeff-5e8281ec4a72") },
		{ "DeviceResetAlarm", Guid.Parse("1051a7ff-f738-481b-882b-568da633aa03") },
		{ "DeviceGuardIsOn", Guid.Parse("554d251d-3b07-437a-9f26-4814b6f2e2ab") },
		{ "DeviceGuardFailed", Guid.Parse("bd59c824-9e41-4890-bba7-b72d484b0bc5") },
		{ "DeviceGuardIsOff", Guid.Parse("5e450f9d-2713-47f6-81b5-8072cd37cfdd") },
		{ "DeviceFire", Guid.Parse("b2b98e1c-4ae4-4535-93a9-7e928f689d53") },
		{ "DeviceFireAttention", Guid.Parse("3bf95caf-995b-4124-8a2d-9fe52bb6b557") },
		{ "DeviceResetFire", Guid.Parse("b4f388ee-aaf5-46c9-928c-12ddc049af95") },
		{ "RelayIsOn", Guid.Parse("fe67332a-655e-4ab4-94d5-b60488019494") },
		{ "RelayIsOff", Guid.Parse("bafdb616-130e-4fdf-b98a-7b974860e2de") },
		{ "CancelEmergencyOpen", Guid.Parse("903682f7-2fab-4e53-8823-0e3a5e8f19a4") },
		{ "DoorStayOpen", Guid.Parse("f06e9694-b78b-4ab4-82e2-262bd644b3b2") },
		{ "Open", Guid.Parse("5eef1998-c836-4ba0-ae36-970329362471") },
		{ "Close", Guid.Parse("7d31db92-af55-441a-84c0-ec68152f7da4") },
		{ "ApartmentCallStarted", Guid.Parse("14c676e1-e662-4274-88fd-b3fd3f879420") },
		{ "ApartmentCallAccepted", Guid.Parse("c9c57de0-a12f-4aa0-93d0-ed3c0a0e9141") },
		{ "ApartmentCallFinished", Guid.Parse("46d92368-b8d5-4eae-8536-3e1114adea4e") },
		{ "ApartmentCallRejected", Guid.Parse("01cf1b2d-ff7c-4dbe-995b-d08714f27118") },
		{ "EmergencyOpen", Guid.Parse("5b5e8a28-e31c-4997-bf3a-94e9e3d7fc9c") },
		{ "Blocked", Guid.Parse("3a9d1870-9d70-4064-8446-b7092f0efa7b") },
		{ "Unblocked", Guid.Parse("a55c311e-39a4-47d5-a236-af22eeb362ca") },
		{ "DeviceMalfunctionFixed", Guid.Parse("df2b3aa9-6c52-460a-b195-641f2a6a4540") },
		{ "UserSendCommandToDevice", Guid.Parse("3a084aea-b150-4c11-965e-0572d909e2ff") },
		{ "ExternalSystemError", Guid.Parse("d6ab7ed5-a64e-4dfc-864b-0eb37a737a42") },
		{ "FaceDataSubscribedEvent", Guid.Parse("72f9ef44-9eb8-4526-a235-571ecfe777a6") },
		{ "FaceDataUnsubscribedEvent", Guid.Parse("7d012eb2-1b34-485c-ad1c-e185d488e3f8") },
		{ "FaceDataSubscriptionDeniedEvent", Guid.Parse("e74fdb7f-07df-4c3d-8120-c7c27dfc002d") },
		{ "AccessPointCodeAlarm", Guid.Parse("94635927-d9d5-40c0-97e7-608c08a82a18") },
		{ "AccessPointBreakingAlarm", Guid.Parse("38c2f0a7-7255-4f4b-bcf4-df641fef88cb") },
		{ "AccessPointButtonAlarm", Guid.Parse("f1596b1d-cb6b-4de7-bb6b-d460dc9a3a5b") },
		{ "AccessPointFingerprintAlarm", Guid.Parse("398b180a-af47-4f50-abf0-27a2c7dff7bc") },
		{ "AccessPointAlcoTesterLicenseExeption", Guid.Parse("de0d4766-d355-4a54-b8af-47431b8e7f3c") },
		{ "NotEnoughDiskSpaceForWebServer", Guid.Parse("2d9e83e2-e068-4ce4-9a5b-e04230946062") },
		{ "ControllerDataDeleted", Guid.Parse("67b63784-a109-43b7-b2fd-fb3a07f442b2") },
		{ "ArchivationStarted", Guid.Parse("6d3fb142-be48-4661-863d-f8e475db4f47") },
		{ "ArchiveCompleted", Guid.Parse("efaa3b81-bbed-4608-9580-07a1d7730658") },
		{ "ArchivationError", Guid.Parse("421b6a8c-4219-431b-bcf0-3d0d13ab4ecd") },
		{ "CantArchiveNoSourceVolumes", Guid.Parse("272fdeb4-01ff-4536-a12a-8b278c1a85ab") },
		{ "CantArchiveAllDueToSize", Guid.Parse("30fb3139-35a5-443d-9c61-b37f39ee53ed") },
		{ "ConnectionFailed", Guid.Parse("24b08b30-9a2e-4d35-b9d2-f56fd6af8e7e") },
		{ "ArchivationFunctionDeletedBeforeCompletion", Guid.Parse("564bc0a0-e02a-42a9-8d6a-3ea4e5f58a75") },
		{ "JournalExportStarted", Guid.Parse("f7e9722f-96b7-40da-8564-ca7fd4444ca4") },
		{ "JournalExportFinished", Guid.Parse("e83cd88c-d4cd-445a-85b3-67c0fa6eae48") },
		{ "NewTimeLabelAdded", Guid.Parse("686c6e7f-b719-4ca7-a8f1-5308285eb5cb") },
		{ "TimeLabelRemoved", Guid.Parse("a90769c3-0746-4a1a-9a26-ce02f91cfa6c") },
		{ "TimeLabelEditing", Guid.Parse("1d47615d-260d-461e-b75d-db74b9285bb2") },
		{ "OpcServerEventOccur", Guid.Parse("c62be56c-f44e-4076-8678-ab5004cde974") },
		{ "BolidAdapterIsNotAvailable", Guid.Parse("8ae5294f-60f4-4c6f-9484-73ee148dab94") },
		{ "OnboardMemoryOperationStartFailed", Guid.Parse("02fba718-f4a4-4a8f-ac09-be8342339dfc") },
		{ "OnboardMemoryCopyStarted", Guid.Parse("a3e77ddc-4bab-4585-a20e-4b7538881221") },
		{ "OnboardMemoryCanceled", Guid.Parse("538ed264-9565-49fb-85a0-ea9d62b006ef") },
		{ "OnboardMemoryCompleted", Guid.Parse("3f7e0076-a1ee-4bb4-86f2-65a19c390e9c") },
		{ "OnboardMemoryAutomaticNoVolumeError", Guid.Parse("70512020-3c7d-4df8-91a6-3dfb89a2d439") },
		{ "OnboardMemoryFromReactionNoVolumeError", Guid.Parse("012bb36e-bb48-4d42-9904-cb348e8acf7e") },
		{ "OnboardMemoryNoRecordsError", Guid.Parse("31b3727c-5a38-450a-a7d5-30a37df60b29") },
		{ "DisableAllKeysAPB", Guid.Parse("55e51b7a-f6fb-4554-bdbc-32a500d0d991") },
		{ "MaxRecordAgeForciblyDisabled", Guid.Parse("b88d24ba-314b-4f9d-921b-c2ab2be02da6") },
		{ "StartBrokenFunction", Guid.Parse("c9eb8254-b370-44ae-bc66-6ba29062e7a1") },
		{ "FaceHashesRecalculationStarted", Guid.Parse("e57f12de-a86c-4b03-8ab7-e2294ae25172") },
		{ "FaceHashesRecalculationSuccessfullyFinished", Guid.Parse("1c138cb3-bfbe-4b96-9302-534949326c45") },
		{ "FaceHashesRecalculationCanceled", Guid.Parse("693bf152-20ad-4784-9b4e-1d255d838360") },
		{ "FaceHashesRecalculationAborted", Guid.Parse("1f610dc4-c4fc-42f2-9268-17d3f559257b") },
		{ "FaceDatabaseDescriptorsStarted", Guid.Parse("604d8862-1ff2-4acd-9ed8-28b20b2f306a") },
		{ "FaceDatabaseeDescriptorsFinished", Guid.Parse("ff5432a6-a73c-434d-899e-4878302d9d58") },
		{ "FaceDatabaseDescriptorsCanceled", Guid.Parse("6b98cefc-9eb1-4839-99af-bd6ef122c3f9") },
		{ "FaceDatabaseDescriptorsAborted", Guid.Parse("1af160bc-2394-4184-90d8-9b42abbe4d94") },
		{ "NotEnoughFreeSpaceOnVideoNetDrive", Guid.Parse("cbd815c7-c872-404f-b92b-4bd43d3a78c2") },
		{ "BatteryVoltageIsTooLow", Guid.Parse("c17c59a6-851b-496d-aef2-66b692483ba9") },
		{ "ReplaceBatteryImmediately", Guid.Parse("cb3abe8a-ee88-4864-8670-035a9e210de7") },
		{ "BatteryPowerFailure", Guid.Parse("f0379ffe-4eab-4519-800b-120deee1c145") },
		{ "MainsPowerFailure", Guid.Parse("07fb0bb9-7f68-4cbd-82f1-36baa84d3e5e") },
		{ "CallRequestAccess", Guid.Parse("7748a780-a0cc-4b69-b8d2-98741705b008") },
		{ "BeginVideoCall", Guid.Parse("6f1c3c17-5304-4c7c-bd66-12d621620ccc") },
		{ "EndVideoCall", Guid.Parse("bb567987-7b8b-4faa-b436-38646b1365c3") },
		{ "ECHDServerSourceLicenseException", Guid.Parse("a01e53e7-1729-456d-8ab4-ccfbeca4d028") },
		{ "ConnectionLost", Guid.Parse("4de2364a-5090-4cd6-982c-18e4badf170d") },
		{ "FreePassModeOn", Guid.Parse("7ef56388-1e00-458a-abd5-d6cff32f4d1f") },
		{ "FreePassModeOff", Guid.Parse("1b237ecd-c0c7-4447-a56a-1eb689746b40") },
		{ "UserEvent", Guid.Parse("0b05f0de-dda5-4d27-bdd7-4b7b5524e744") },
		{ "ConnectionRestored", Guid.Parse("cb54c2a3-a8ad-4feb-bc9f-59b4c3e01ff7") },
		{ "NotEnoughResources", Guid.Parse("ad55e2ba-7760-4827-958a-b1c38d84d41d") },
		{ "NoAvailablePort", Guid.Parse("828b19c6-2f29-4c5e-8b40-bac32beafa37") },
		{ "GeneralDeviceEvent", Guid.Parse("713f3eba-1f47-4130-beed-c7edec126f4b") },
		{ "DetachVIM", Guid.Parse("6dfafabb-b13a-4994-a89b-d66b63dc2a72") },
		{ "ChangeSystemVariable", Guid.Parse("1f5eb55d-0858-4654-b495-cf4e8c0a5953") },
		{ "ChangeUserVariable", Guid.Parse("1a9571b0-57ca-4d6f-a013-f025a7cd0bf3") },
		{ "ErrorVariableChange", Guid.Parse("5853a18b-355e-4159-aede-801994171d3b") },
		{ "ErrorGetVariableEvent", Guid.Parse("bcd4e6c0-daa9-4e98-89f9-be5521f18c64") },
		{ "ErrorGetVariableState", Guid.Parse("09e88857-ef3f-4a07-94b6-4d6485857f25") },
		{ "TelegramMessageSent", Guid.Parse("09a9c0b7-290c-4088-bbe0-5ee344f8d9d5") },
		{ "TelegramMessageDelivered", Guid.Parse("0b3cf347-f5f1-41d7-ab3a-ceceb9f4718f") },
		{ "TelegramMessageError", Guid.Parse("252a5765-87bb-434e-998b-ef138e3999ad") }
	};

	/// <summary>
	/// Target-side names, used both as SQL identifiers and as parameter names in InsertEvent, so
	/// renaming one changes both the column and its placeholder.
	/// </summary>
	private static class SystemTables
	{
		public static class Event
		{
			/// <summary>
			/// Table in the target database that receives the migrated event rows.
			/// </summary>
			public const string TableName = "Event";
			/// <summary>
			/// Receives the event time as UTC ticks rather than as a date value.
			/// </summary>
			public const string EventTimeInt64 = "EventTimeInt64";
			public const string SubjectId = "SubjectId";
			public const string SubjectTypeId = "SubjectTypeId";
			public const string SubjectName = "SubjectName";
			public const string MessageTypeId = "MessageTypeId";
			public const string MessageCategoryId = "MessageCategoryId";
			public const string MessageTextId = "MessageTextId";
		}
	}
}
