/*
 * Drives one integration and one live reporting client per configured interface. Construction
 * checks and patches the database. Start registers named commands with CommandDispatcher, whose
 * handlers log and invoke delegate fields wired to methods that query card data and queue wire
 * messages on the integration matching each row's InterfaceId. Comm status, comm responses,
 * transmitted data and live events flow back out through Msmq and into log files under one folder.
 * Two background tasks both poll the same cancellation source, which Stop cancels after every
 * integration and client has stopped: one holds a named machine-wide mutex, the other drains the
 * transmit log queue.
 */
using PrilaRio.Data;
using PrilaRio.DNAFusion;
using Jalvaro.Integration;
using Jalvaro.Integration.Commands;
using Jalvaro.LiveReporting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Topshelf;
using CardFormat = PrilaRio.DNAFusion.CardFormat;

namespace JalvaroService
{
    partial class JalvaroIntegrationService
    {
        /// <summary>
        /// Event indices sent by the comm-status handler in Start: 1920 when an interface reports
        /// CommStatus.Connected, 1921 for any other status.
        /// </summary>
        private const int CommStatusConnectedEvent = 1920;
        private const int CommStatusDisconnectedEvent = 1921;

        #region Events/Delegates
        /// <summary>
        /// These are public delegate fields rather than events, so any holder of the service can
        /// invoke or replace them. Start attaches this class's processing methods to each. The
        /// command handlers registered in RegisterCommands call them with ?.Invoke, so a command
        /// dispatched before those subscriptions exist is only logged.
        /// </summary>
        public HandleChangeInsertPerson OnHandleChangeInsertPerson;
        public HandleDeletePerson OnHandleDeletePerson;
        public HandleSyncDatabase OnHandleSyncDatabase;
        public HandleRenameMasterGroup OnHandleRenameMasterGroup;
        public HandleRenameProfile OnHandleRenameProfile;
        public HandleRemoveMasterGroup OnHandleRemoveMasterGroup;
        public HandleDeleteCards OnHandleDeleteCards;
        public HandleReloadSettings OnHandleReloadSettings;
        public HandleModifyUser OnHandleModifyUser;
        #endregion

        #region Private Members
        /// <summary>
        /// Keyed by InterfaceID and filled only in the constructor; all later code only reads it.
        /// TransmitMessage indexes it directly, so a message for an interface with no settings row
        /// throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, JalvaroIntegration> _integrations = new Dictionary<int, JalvaroIntegration>();
        /// <summary>
        /// Uses the same keys as _integrations. Each client's live events and log messages are
        /// routed to OnLiveEventReceived and OnLiveEventLogging, attached in the constructor rather
        /// than in Start.
        /// </summary>
        private readonly Dictionary<int, JalvaroLiveReportingClient> _liveClients = new Dictionary<int, JalvaroLiveReportingClient>();
        /// <summary>
        /// Filled by TransmitDataEventHandler on whatever thread raises it, and drained by the
        /// single task from StartLogWriter. This keeps writes to the xmit file on one writer
        /// without taking a lock.
        /// </summary>
        private readonly ConcurrentQueue<string> _logMessages = new ConcurrentQueue<string>();
        /// <summary>
        /// Created and released on the task started by CreateDriverMutex. Mutex ownership belongs
        /// to the thread that acquired it, so both calls have to run on that same thread.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Shared stop signal polled by both the mutex task and the log writer loop. It must exist
        /// before StartLogWriter's task first reads it.
        /// </summary>
        private CancellationTokenSource _cancelMutex;
        /// <summary>
        /// Kept so Stop can wait for the task to finish after cancelling.
        /// </summary>
        private Task _mutexTask;
        private Task _logWriterTask;
        /// <summary>
        /// Comm responses and live reports from different interfaces can arrive on different
        /// threads, so appends to the shared Error.log and events files are serialized through
        /// this lock.
        /// </summary>
        private readonly object _errorLogLock = new object();
        #endregion

        /// <summary>
        /// One integration and one live reporting client are built for each row in
        /// Jalvaro_Settings, both keyed by InterfaceID. With no rows the service still starts but
        /// does nothing.
        /// </summary>
        public JalvaroIntegrationService()
        {
            // The schema check runs first, so UpdateDatabase never alters a database that lacks
            // the version 2 card profile table. A version 1 database makes the constructor throw
            // before any integration or client is created.
            if (IsDatabaseVersion2())
            {
                UpdateDatabase();
                // Each operation in this class opens and disposes its own DNAFusionDB context
                // rather than sharing one.
                using (var db = Dna.DNAFusionDB())
                {
                    foreach (var intf in db.Jalvaro_Settings)
                    {
                        // Indexer assignment rather than Add, so a repeated InterfaceID replaces
                        // the earlier entry instead of throwing.
                        _integrations[intf.InterfaceID] = new JalvaroIntegration(intf.InterfaceID);
                        _liveClients[intf.InterfaceID] = new JalvaroLiveReportingClient(intf.InterfaceID);
                        _liveClients[intf.InterfaceID].OnLiveEventReceived += OnLiveEventReceived;
                        _liveClients[intf.InterfaceID].OnLiveEventLogging += OnLiveEventLogging;
                    }
                }
            }
            else
            {
                SmartInspectLogging.SiLogger.LogError("Jalvaro database is Version 1 - System will not start.");
                throw new Exception("Jalvaro database is Version 1 - System will not start.");
            }
        }

        /// <summary>
        /// The database counts as version 2 only when the Jalvaro.Cards.Profiles user table
        /// exists. The query returns 1 in that case and 0 otherwise.
        /// </summary>
        private bool IsDatabaseVersion2()
        {
            var result = false;
            using (var db = Dna.DNAFusionDB())
            {
                // The bracketed name keeps the dots inside a single table name instead of
                // splitting it into schema and object parts.
                var sql = @"IF NOT EXISTS (SELECT * FROM  dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[Jalvaro.Cards.Profiles]') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)
                                  SELECT 0 [Exists]
                               ELSE
                                  SELECT 1 [Exists]
                                ";
                result = db.Database.SqlQuery<int>(sql).FirstOrDefault() == 1;
            }
            return result;
        }

        /// <summary>
        /// Each statement here is guarded by an existence check, so running this at every start
        /// only adds what is missing. Any failure is logged and swallowed, and the constructor then
        /// continues with the database as it is.
        /// </summary>
        private void UpdateDatabase()
        {
            try
            {
                using (var db = Dna.DNAFusionDB())
                {
                    // Adding ReportPort as NOT NULL with a default constraint fills every existing
                    // settings row with 6060. Rows created before the column existed therefore
                    // still get a value.
                    var sql = @"IF NOT EXISTS(SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Jalvaro.Settings' AND COLUMN_NAME='ReportPort')
                      BEGIN
                        ALTER TABLE [dbo].[Jalvaro.Settings] ADD [ReportPort] [int] NOT NULL CONSTRAINT [DF_JalvaroSettings.Report] DEFAULT(6060)
                     END";
                    db.Database.ExecuteSqlCommand(sql);
                    SmartInspectLogging.SiLogger.LogMessage("Updated Jalvaro settings as needed");

                    // Each block inserts one EventDescriptions row only when its EventTypeIndex is
                    // absent, and leaves existing rows unchanged even when their text differs.
                    // Indices run from 1930 to 1971; 1949, 1957, 1958 and 1964 to 1969 are not
                    // inserted. Every row shares the same remaining values, except 1970 and 1971,
                    // which carry 6 instead of 22 in the Group column.
                    sql = @"IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1930) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1930,N'Jalvaro Allocation', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1931) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1931,N'Jalvaro Access Granted', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1932) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1932,N'Jalvaro Access Denied - No id', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1933) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1933,N'Jalvaro Access Denied - No access', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1934) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1934,N'Jalvaro Access Denied - Id invalid', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1935) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1935,N'Jalvaro Access Denied - Id expired', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1936) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1936,N'Jalvaro Access Denied - Origin floor locked', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1937) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1937,N'Jalvaro Access Denied - Destination floor locked', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1938) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1938,N'Jalvaro Access Denied - Id not yet valid', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1939) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1939,N'Jalvaro Access Denied - Anti Passpack', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1940) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1940,N'Jalvaro Access Denied - Access interrupted', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1941) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1941,N'Jalvaro Access Denied - No lift', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1942) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1942,N'Jalvaro Access Denied - Destination not distinct', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1943) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1943,N'Jalvaro Access Denied - Refused', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1944) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1944,N'Jalvaro Access Denied - No SOM task', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1945) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1945,N'Jalvaro Access Denied - Try again (allocation to closing door)', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1946) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1946,N'Jalvaro Access Denied - Invalid key input', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1947) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1947,N'Jalvaro Access Denied - Destination not reachable by this group.', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1948) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1948,N'Jalvaro Access Denied - Generic', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1950) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1950,N'Jalvaro Failed Allocation - No access', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1951) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1951,N'Jalvaro Failed Allocation - User expired', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1952) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1952,N'Jalvaro Failed Allocation - No lift', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1953)
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1953,N'Jalvaro Failed Allocation - User not yet valid', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1954) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1954,N'Jalvaro Failed Allocation - Invalid card', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1955) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1955,N'Jalvaro Failed Allocation - Invalid SOM', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1956) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1956,N'Jalvaro Failed Allocation - Invalid Pin', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1959) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1959,N'Jalvaro Failed Allocation - Generaic', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1960) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1960,N'Jalvaro Car Available', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1961) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1961,N'Jalvaro Car Unavailable', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1962) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1962,N'Jalvaro SOM Availibility', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1963) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1963,N'Jalvaro Availability -Generic', 22, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1970) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1970,N'Jalvaro Live Reporting Offline', 6, 45, 1, 1, 0, 0, 1, 0, 14)

                            IF NOT EXISTS(SELECT [EventTypeIndex] FROM [EventDescriptions] WHERE [EventTypeINdex] = 1971) 
                                INSERT INTO [EventDescriptions] ([EventTypeIndex], [TransactionDescription], [Group], [SubGroup], [LOG], [Display], [RTN], [Alarm], [Priority], [EventFlags], [SrcSystem])
                                VALUES(1971,N'Jalvaro Live Reporting Online', 6, 45, 1, 1, 0, 0, 1, 0, 14)
                            ";
                    // Both batches share one try block, so an exception from the settings batch
                    // means this event description batch never runs.
                    db.Database.ExecuteSqlCommand(sql);
                    SmartInspectLogging.SiLogger.LogMessage("Updated Event Descriptions as needed");
                }
            }
            catch (Exception ex)
            {
                // Because the exception is swallowed here, the service starts even on an unpatched
                // database, and the constructor has no way to tell that the update failed.
                SmartInspectLogging.SiLogger.LogException("Updating Database", ex);
            }
        }

        /// <summary>
        /// Order matters here. Commands are registered before the delegate fields get their
        /// subscribers. CreateDriverMutex must precede StartLogWriter, because the writer loop
        /// reads _cancelMutex. Always returns true; failures surface only as exceptions.
        /// </summary>
        public bool Start()
        {
            RegisterCommands();
            CreateDriverMutex();
            StartLogWriter();
            OnHandleChangeInsertPerson += ProcessCard;
            OnHandleDeletePerson += ProcessDelete;
            OnHandleRenameMasterGroup += ProcessRenameMasterGroup;
            OnHandleRenameProfile += ProcessRenameProfile;
            OnHandleRemoveMasterGroup += ProcessRemoveMasterGroup;
            OnHandleDeleteCards += HandleDeleteCards;
            OnHandleSyncDatabase += HandleSyncDatabase;
            OnHandleModifyUser += ProcessUser;
            OnHandleReloadSettings += ProcessReloadSettings;
            Msmq.StartQueues();

            // Manager handlers are attached before each integration's Start, so callbacks raised
            // while it starts are already handled.
            foreach (var schIntegration in _integrations.Values)
            {
                schIntegration.Manager.TransmitDataEventHandler += TransmitDataEventHandler;
                schIntegration.Manager.ImportStatusEventHandler += ImportStatusEventHandler;
                schIntegration.Manager.CommResponseEventHandler += CommResponseEventHandler;
                // A lambda, so it can capture schIntegration. Since C# 5 the foreach variable is
                // fresh on each iteration, so each handler reports the interface it was attached
                // to.
                schIntegration.Manager.CommStatusEventHandler += (sender, args) =>
                {
                    SmartInspectLogging.SiLogger.LogMessage($"Comm Status: {args.IPAddress}:{args.Port} - {args.CommStatus.ToString()}");
                    // Any status other than Connected counts as disconnected, both for the event
                    // index and for IntegrationOnline.
                    var connected = args.CommStatus == CommStatus.Connected;
                    // Address carries the interface id with an ID prefix, so interface 3 appears
                    // as ID3.
                    Msmq.SendEvent(new DnaEvent
                    {
                        Address = $"ID{schIntegration.InterfaceId}",
                        EventIndex = connected ? CommStatusConnectedEvent : CommStatusDisconnectedEvent,
                        EventTime = DateTime.Now,
                        HardwareDescription = "Jalvaro Elevator Integration",
                        Source = SourceType.hosEXTERNAL,
                        SourceName = "JALVARO",
                        Description = "Jalvaro Integration COMM Status"
                    });
                    // Sends a status message holding one ParamClass, for this interface only, with
                    // the same fields HandleSendStatus reports for every interface. Online stays
                    // true while IntegrationOnline follows the connection.
                    Msmq.SendStatus(new DnaStatusMsg()
                    {
                        Params = {
                            new ParamClass() {
                                Site = 1,
                                Online = true,
                                IntegrationOnline = connected ? 1 : 0,
                                Id = schIntegration.InterfaceId,
                                cardAddChanges = schIntegration.CompletedAdds,
                                cardDeletes = schIntegration.CompletedDeletes,
                                commErrorCount = schIntegration.ComErrorCount,
                                errorCount = schIntegration.ErrorCount,
                                connectionTime = schIntegration.Manager.ConnectionDuration,
                                ipAddress = schIntegration.Manager.IpAddress,
                                ipPort = schIntegration.Manager.IpPort,
                                pendingAdds = schIntegration.PendingAddChange,
                                pendingDeletes = schIntegration.PendingDeletes
                            }
                        }
                    });
                };
                schIntegration.Start();
            }

            // Live clients start only after every integration has been started.
            foreach (var liveClient in _liveClients.Values)
            {
                liveClient.Start();
            }

            return true;
        }

        /// <summary>
        /// Forwards a client's log text to the service log; null and empty messages are dropped.
        /// </summary>
        private void OnLiveEventLogging(object sender, LoggingArgs e)
        {
            if (!string.IsNullOrEmpty(e.Message))
            {
                SmartInspectLogging.SiLogger.LogMessage(e.Message);
            }
        }

        /// <summary>
        /// Handles the raw XML and the converted event independently: either, both or neither may
        /// be present, and each is acted on only when set.
        /// </summary>
        private void OnLiveEventReceived(object sender, LiveEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Xml))
            {
                SmartInspectLogging.SiLogger.LogMessage($"LiveEventXML:{e.Xml}");
                lock (_errorLogLock)
                {
                    // The file is opened and closed per event, so its name follows the current
                    // day. An event just after midnight goes to the new day's file. MMdd has no
                    // year, so the same name recurs each year and is appended to.
                    using (StreamWriter sw = File.AppendText(Path.Combine(LogPath(), $"events{DateTime.Today:MMdd}.log")))
                    {
                        sw.WriteLine($"{DateTime.Now:MM-dd-yyyy HH:mm:ss} {e.Xml}");
                    }
                }
            }

            // dnaEvent is forwarded even when Xml was empty.
            if (e.dnaEvent != null)
            {
                Msmq.SendEvent(e.dnaEvent);
                SmartInspectLogging.SiLogger.LogMessage($"DnaEventXML: {e.dnaEvent.AsXml(null)}");
            }

        }

        /// <summary>
        /// Steps run in a fixed order: Msmq shutdown, then removal of the delegate subscriptions,
        /// then each integration and then each live client, awaited one after another. The shared
        /// cancellation that ends the mutex and log writer tasks comes last.
        /// </summary>
        public async Task<bool> Stop()
        {
            Msmq.Shutdown();

            // The null checks only skip fields that were never assigned; subtracting from a null
            // delegate would leave it null anyway.
            if (OnHandleChangeInsertPerson != null)
                OnHandleChangeInsertPerson -= ProcessCard;
            if (OnHandleDeletePerson != null)
                OnHandleDeletePerson -= ProcessDelete;
            if (OnHandleRenameMasterGroup != null)
                OnHandleRenameMasterGroup -= ProcessRenameMasterGroup;
            if (OnHandleRenameProfile != null)
                OnHandleRenameProfile -= ProcessRenameProfile;
            if (OnHandleRemoveMasterGroup != null)
                OnHandleRemoveMasterGroup -= ProcessRemoveMasterGroup;
            if (OnHandleDeleteCards != null)
                OnHandleDeleteCards -= HandleDeleteCards;
            if (OnHandleSyncDatabase != null)
                OnHandleSyncDatabase -= HandleSyncDatabase;
            if (OnHandleModifyUser != null)
                OnHandleModifyUser -= ProcessUser;
            if (OnHandleReloadSettings != null)
                OnHandleReloadSettings -= ProcessReloadSettings;

            // Integrations stop one at a time, and each await completes before the next interface
            // begins shutting down, so the total stop time is the sum of all of them.
            foreach (var schIntegration in _integrations.Values)
            {
                if (schIntegration.Manager.ImportStatusEventHandler != null)
                    schIntegration.Manager.ImportStatusEventHandler -= ImportStatusEventHandler;
                if (schIntegration.Manager.TransmitDataEventHandler != null)
                    schIntegration.Manager.TransmitDataEventHandler -= TransmitDataEventHandler;
                if (schIntegration.Manager.CommResponseEventHandler != null)
                    schIntegration.Manager.CommResponseEventHandler -= CommResponseEventHandler;

                SmartInspectLogging.SiLogger.LogMessage("Jalvaro Port Service shutting down");
                await schIntegration.Stop();
                SmartInspectLogging.SiLogger.LogMessage("Jalvaro Port Service successfully shutdown");
            }

            foreach (var liveClient in _liveClients.Values)
            {
                if (liveClient.OnLiveEventReceived != null)
                    liveClient.OnLiveEventReceived -= OnLiveEventReceived;

                SmartInspectLogging.SiLogger.LogMessage($"Jalvaro Live Reporting Service shutting down for interface: {liveClient.InterfaceID}");
                await liveClient.Stop();
                SmartInspectLogging.SiLogger.LogMessage($"Jalvaro Live Reporting Service successfully shutdown for interface: {liveClient.InterfaceID}");
            }

            // Cancelling ends the polling loops in both background tasks. The mutex task then
            // releases the mutex on its own thread before it completes.
            _cancelMutex?.Cancel();
            _mutexTask?.Wait();
            // Waits on both tasks, so Stop returns only after the xmit log writer has left its
            // using block and closed the file.
            Task.WaitAll(_logWriterTask, _mutexTask);

            return true;
        }

        /// <summary>
        /// Resolves a fixed folder under the all-users Documents folder and creates it, with any
        /// missing parents, on every call. Every writer calls this instead of caching the path, so
        /// a folder deleted while the service runs is recreated on the next write.
        /// </summary>
        private string LogPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"PrilaRio, Inc\Jalvaro\Log Files");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Writes straight to Error.log under the lock instead of going through _logMessages. Each
        /// line holds the timestamp, message id, interface id and response type, then the error
        /// code and message in parentheses, then the response text.
        /// </summary>
        private void CommResponseEventHandler(object sender, CommResponseArgs e)
        {
            lock (_errorLogLock)
            {
                using (StreamWriter sw = File.AppendText(Path.Combine(LogPath(), "Error.log")))
                {
                    sw.WriteLine($"{DateTime.Now:MM-dd-yyyy HH:mm:ss} {e.MessageId} {e.InterfaceId}:{e.ResponseType.ToString()} ({e.ErrCode}/{e.ErrMsg}) {e.Response}");
                }
            }
        }

        /// <summary>
        /// Only enqueues, so the thread raising the event never waits on file I/O. The timestamp is
        /// taken here at enqueue time, not when the writer task reaches the entry.
        /// </summary>
        private void TransmitDataEventHandler(object sender, TransmitDataArgs e)
        {
            // The 0000 format pads a numeric id to four digits, so message 7 is written as 0007.
            _logMessages.Enqueue($"{DateTime.Now:MM-dd-yyyy HH:mm:ss} {e.InterfaceId}:{e.MessageId:0000} {e.Message}");
        }

        /// <summary>
        /// Common exit for every outgoing person message: it logs, then hands WireMessage to the
        /// integration for the message's InterfaceId. It always returns true, so a caller's result
        /// turns true once any message is queued. An unknown InterfaceId throws before anything is
        /// queued.
        /// </summary>
        private bool TransmitMessage(SchBaseMessage msg)
        {
            SmartInspectLogging.SiLogger.LogMessage($"{msg.InterfaceId}:Queuing Message ({msg.FunctionType.ToString()}) for {msg.PersonKey}");
            _integrations[msg.InterfaceId].QueueMsg(msg.WireMessage);
            return true;
        }

        /// <summary>
        /// Sends one delete per profile row of the card, each queued on that row's interface. A
        /// card assigned on interfaces 1 and 2 produces two SchDeletePerson messages. With no
        /// profile rows nothing is sent and the method returns false.
        /// </summary>
        private bool ProcessDelete(int cardId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ProcessDelete for Card ID {cardId}");
            var result = false;
            using (var db = Dna.DNAFusionDB())
            {
                // The query is deferred and only runs when the foreach enumerates it, so the loop
                // has to stay inside the using block that owns the context.
                var deleteCards = from cp in db.Jalvaro_Cards_Profiles
                                  join c in db.Jalvaro_Cards on cp.KeyCardId equals c.KeyCardId
                                  where cp.KeyCardId == cardId
                                  select new { c.UserId, c.KeyCardId, cp.InterfaceId };

                foreach (var card in deleteCards)
                {
                    var msg = new SchDeletePerson
                    {
                        InterfaceId = card.InterfaceId,
                        UserId = card.UserId,
                        KeyCardId = card.KeyCardId
                    };
                    result = TransmitMessage(msg);
                }
            }
            return result;
        }

        /// <summary>
        /// Batch form of ProcessDelete, reached through the DeleteCards command; Contains becomes
        /// an IN list in the generated SQL. An empty list sends nothing and returns false. A null
        /// list throws at Count in the first log line.
        /// </summary>
        private bool HandleDeleteCards(List<int> cardids)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received DeleteCards. {cardids.Count} Cards.");
            var result = false;
            using (var db = Dna.DNAFusionDB())
            {
                var deleteCards = from cp in db.Jalvaro_Cards_Profiles
                                  join c in db.Jalvaro_Cards on cp.KeyCardId equals c.KeyCardId
                                  where cardids.Contains(cp.KeyCardId)
                                  select new { cp.InterfaceId, c.UserId, c.KeyCardId };

                foreach (var card in deleteCards)
                {
                    var msg = new SchDeletePerson
                    {
                        InterfaceId = card.InterfaceId,
                        UserId = card.UserId,
                        KeyCardId = card.KeyCardId
                    };

                    result = TransmitMessage(msg);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns query rows into wire messages. UpdateType 1 becomes a SchInsChgPerson built with
        /// the row's card format, and 2 becomes a SchDeletePerson. Any other value, including the 0
        /// that ProcessCard assigns, is skipped. Returns true once any message is queued.
        /// </summary>
        private bool ProcessCardQueryResults(dnaModel db, List<SchPersonQry> cards)
        {
            bool result = false;

            // Caches the last looked-up format, so consecutive cards with the same
            // CredentialFormat share one ExtCardFormats query; rows with formats 5, 5, 7 cost two
            // lookups. Starting at 0 lets a leading row with format 0 skip the lookup and keep
            // cardFormat null. ProcessCard's SQL only gives format 0 rows UpdateType 2 or 0, never
            // 1.
            int credFormat = 0;
            CardFormat cardFormat=null;
            foreach (var card in cards)
            {
                if (card.CredentialFormat != credFormat)
                {
                    var extCardFormat = db.ExtCardFormats.FirstOrDefault(f => f.CredentialType == card.CredentialFormat);
                    // A format with no ExtCardFormats row skips the card entirely, deletes
                    // included. The cache stays on the previous format, so the next card with that
                    // unknown format queries again.
                    if (extCardFormat is null)
                    {
                        continue;
                    }
                    cardFormat = new CardFormat(extCardFormat.CardMask, extCardFormat.ParityMask1, extCardFormat.ParityMask2, extCardFormat.ParityMask3);
                    credFormat = card.CredentialFormat;
                }
                switch (card.UpdateType)
                {
                    case 1:
                        {
                            var p = new SchInsChgPerson(card, cardFormat);
                            result = TransmitMessage(p);
                            break;
                        }

                    case 2:
                        {
                            // Deletes carry only ids, so cardFormat plays no part in them.
                            var p = new SchDeletePerson
                            {
                                InterfaceId = card.InterfaceId,
                                UserId = card.UserId,
                                KeyCardId = card.KeyCardId
                            };
                            result = TransmitMessage(p);
                            break;
                        }
                }
            }
            return result;
        }

        /// <summary>
        /// Works out what each interface should do for one card in a single query, then sends the
        /// resulting messages. Returns false when there are no rows or every row ends with
        /// UpdateType 0; otherwise it returns whatever ProcessCardQueryResults returns.
        /// </summary>
        private bool ProcessCard(int cardId)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Received ProcessCard for Card ID {cardId}");
            var result = false;
            using (var db = Dna.DNAFusionDB())
            {
                // UpdateType rules in the first branch: a row is a delete (2) when the master
                // group is 0, the credential format is 0, or the keycard is inactive. Otherwise
                // any difference between the stored Jalvaro card and the keycard, or a master
                // group change, makes it an insert or change (1). Because K.Active = 1 is one of
                // those conditions, every active card reaching that test is marked 1.
                var sql = $@"SELECT SC.[UserId]
	                                , SC.[KeyCardId]
	                                , K.[KeyNumber]
	                                , K.[FacilityCode]
	                                , P.[LastName]
	                                , P.[FirstName]
	                                , K.[CredentialFormat]
	                                , M.[GroupName]
	                                , P.[Department]
	                                , K.[StartDate]
	                                , K.[StopDate]
	                                , G.[GroupName] AS [ProfileName]
	                                , SP.[InterfaceId]
	                                , SCP.[Status]
	                                , CASE
	                                    WHEN 
	                                    (SCP.MasterGroup = 0) OR
	                                    (K.CredentialFormat = 0) OR
	                                    (K.Active = 0)
	                                THEN 2
	                                    WHEN (SC.[KeyNumber] != K.[KeyNumber]) OR 
	                                    ((SCP.[MasterGroup] != M.Id) AND SCP.[MasterGroup] IS NOT NULL) OR 
	                                    (SC.[FacilityCode] != K.[FacilityCode]) OR 
	                                    (K.[Active] = 1) OR 
	                                    (SC.[StartDate] IS NOT NULL AND DateDiff(dd, SC.[StartDate], K.[StartDate]) != 0) OR  
	                                    (SC.[StopDate] IS NOT NULL AND DateDiff(dd, SC.[Stopdate], K.[StopDate]) != 0) OR 
	                                    (SC.[CredentialFormat] != K.[CredentialFormat])  OR
	                                    (SCP.[MasterGroup] != SCP.LastMasterGroup AND SCP.[MasterGroup] > 0)
	                                THEN 1
	                                ELSE 0
	                                END [UpdateType]
                                FROM [Jalvaro.Cards.Profiles] AS SCP
                                INNER JOIN [Jalvaro.Cards] AS SC ON SCP.[KeycardId] = SC.[KeyCardId]
                                LEFT JOIN [Jalvaro.MasterGroup] AS M ON SCP.[MasterGroup] = M.[Id]
                                INNER JOIN [Keycards] AS K ON SC.[KeyCardId] = K.[KeycardID]
                                INNER JOIN [Personnel] AS P ON SC.[UserId] = P.[UserID]
                                INNER JOIN [PersonnelGroupAccessLevels] AS PGA ON SC.[KeyCardId] = PGA.[KeyCardID]
                                INNER JOIN [Groups] AS G ON PGA.[GroupID] = G.[GroupID]
                                INNER JOIN [Jalvaro.Profiles] AS SP ON G.[GroupID] = SP.[GroupId]
                                WHERE 
                                   (G.[External] = 14)
	                                AND (SC.[KeyCardId] = @p0)
	                                AND (SP.[InterfaceId] = SCP.[InterfaceId])
                                UNION ALL
                                SELECT SC.[UserId]
	                                , SC.[KeyCardId]
	                                , K.[KeyNumber]
	                                , K.[FacilityCode]
	                                , P.[LastName]
	                                , P.[FirstName]
	                                , K.[CredentialFormat]
	                                , '' [GroupName]
	                                , P.[Department]
	                                , K.[StartDate]
	                                , K.[StopDate]
	                                , '' [ProfileName]
	                                , SCP.[InterfaceId]
	                                , SCP.[Status]
	                                , 2
                                FROM [Jalvaro.Cards.Profiles] AS SCP
                                INNER JOIN [Jalvaro.Cards] AS SC ON SCP.[KeycardId] = SC.[KeyCardId]
                                INNER JOIN [Keycards] AS K ON SC.[KeyCardId] = K.[KeycardID]
                                INNER JOIN [Personnel] AS P ON SC.[UserId] = P.[UserID]
                                LEFT OUTER JOIN
                                (
	                                SELECT DISTINCT SP.InterfaceId FROM [PersonnelGroupAccessLevels] PGA
	                                INNER JOIN [Groups] G ON (PGA.GroupID = G.GroupID)
	                                INNER JOIN [Jalvaro.Profiles] SP ON (G.GroupID = SP.GroupId)
	                                WHERE PGA.KeyCardID = @p0
                                ) J ON SCP.InterfaceId = J.InterfaceId
                                WHERE K.KeycardID = @p0 AND J.InterfaceId IS NULL";

                // EF names the positional cardId argument @p0, which both branches reference. The
                // first branch yields one row per matching group and profile on the card's
                // interface, so two such groups on one interface give two rows and two messages.
                // The second branch adds a type 2 row for each interface where the card still has
                // a profile row but no current group maps there. Example: profile rows on
                // interfaces 1 and 2, with groups now mapping only to 1, give a delete for
                // interface 2.
                var cards = db.Database.SqlQuery<SchPersonQry>(sql, cardId).ToList();

                // check for all inactive cards that report a status 2 (dadmin) - will report update type of 0
                foreach (var card in cards)
                {
                    if (card.UpdateType == 2 && card.Status == 2)
                    {
                        card.UpdateType = 0;
                    }
                }

                // Check for zero updates, log a reason
                if (cards.All(r => r.UpdateType == 0))
                {
                    // All is true for an empty list, so a card with no profile rows at all also
                    // lands here and is logged as not meeting the requirements.
                    SmartInspectLogging.SiLogger.LogMessage($"ProcessCard: card {cardId} was not downloaded as it did not meet minimum requirements.");
                    return false;
                }

                // The same context is passed on so the format lookups reuse it before the using
                // block disposes it.
                result = ProcessCardQueryResults(db, cards);
            }

            return result;
        }

        /// <summary>
        /// Each registration pairs a command name with the type it is read as and the handler that
        /// receives it. Most handlers only log and forward to a delegate field; SendStatus,
        /// StartComm and StopComm are handled entirely in this class.
        /// </summary>
        private void RegisterCommands()
        {
            CommandDispatcher.RegisterType<AddChangeCard>("AddChangeCard", HandleAddChangeCard);
            CommandDispatcher.RegisterType<DeleteCard>("DeleteCard", HandleDeleteCard);
            CommandDispatcher.RegisterType<SendStatus>("SendStatus", HandleSendStatus);
            CommandDispatcher.RegisterType<StartComm>("StartComm", HandleStartComm);
            CommandDispatcher.RegisterType<StopComm>("StopComm", HandleStopComm);
            CommandDispatcher.RegisterType<SyncDatabase>("SyncDatabase", HandleSyncDatabase);
            CommandDispatcher.RegisterType<RenameMasterGroup>("RenameMasterGroup", HandleRenameMasterGroup);
            CommandDispatcher.RegisterType<RenameProfile>("RenameProfile", HandleRenameProfile);
            CommandDispatcher.RegisterType<RemoveMasterGroup>("RemoveMasterGroup", HandleRemoveMasterGroup);
            CommandDispatcher.RegisterType<DeleteCards>("DeleteCards", HandleDeleteCards);
            CommandDispatcher.RegisterType<ReloadSettings>("ReloadSettings", HandleReloadSettings);
            CommandDispatcher.RegisterType<ModifyUser>("ModifyUser", HandleModifyUser);
        }

        private void HandleReloadSettings(ReloadSettings cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled ReloadSettings({cmd.Key})");
            OnHandleReloadSettings?.Invoke(cmd.Key);
        }

        /// <summary>
        /// Key is cast to int before invoking, as in AddChangeCard and DeleteCard. ReloadSettings,
        /// RenameProfile and the master group commands pass Key through unchanged.
        /// </summary>
        private void HandleModifyUser(ModifyUser cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled ModifyUser: UserId {cmd.Key}");
            OnHandleModifyUser?.Invoke((int)cmd.Key);
        }

        /// <summary>
        /// cmd.Keys reaches the List&lt;int&gt; overload of HandleDeleteCards through the delegate.
        /// A null Keys throws here at Count, before any subscriber runs.
        /// </summary>
        private void HandleDeleteCards(DeleteCards cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled DeleteCards: Count {cmd.Keys.Count}");
            OnHandleDeleteCards?.Invoke(cmd.Keys);
        }

        private void HandleRemoveMasterGroup(RemoveMasterGroup cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled RemoveMasterGroup: GroupID {cmd.Key}");
            OnHandleRemoveMasterGroup?.Invoke(cmd.Key);
        }

        private void HandleRenameProfile(RenameProfile cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled RenameProfile: GroupID {cmd.Key}");
            OnHandleRenameProfile?.Invoke(cmd.Key);
        }

        private void HandleRenameMasterGroup(RenameMasterGroup cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled RenameMasterGroup: GroupID {cmd.Key}");
            OnHandleRenameMasterGroup?.Invoke(cmd.Key);
        }

        /// <summary>
        /// AsOf is only logged and never reaches the delegate, which takes no arguments.
        /// </summary>
        private void HandleSyncDatabase(SyncDatabase cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled SyncDatabase: AsOfDate {cmd.AsOf}");
            OnHandleSyncDatabase?.Invoke();
        }

        private void HandleAddChangeCard(AddChangeCard cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled AddChangeCard: {cmd.Key}");
            OnHandleChangeInsertPerson?.Invoke((int)cmd.Key);
        }

        private void HandleDeleteCard(DeleteCard cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled DeleteCard: {cmd.Key}");
            OnHandleDeletePerson?.Invoke((int)cmd.Key);
        }

        /// <summary>
        /// Answers a status request with one ParamClass per integration in a single message,
        /// reading IsConnected at this moment. With no integrations an empty message is still sent.
        /// </summary>
        private void HandleSendStatus(SendStatus cmd)
        {
            var msg = new DnaStatusMsg();
            foreach (var schIntegration in _integrations.Values)
            {
                msg.Params.Add(new ParamClass()
                {
                    Site = 1,
                    Online = true,
                    IntegrationOnline = schIntegration.Manager.IsConnected ? 1 : 0,
                    Id = schIntegration.InterfaceId,
                    cardAddChanges = schIntegration.CompletedAdds,
                    cardDeletes = schIntegration.CompletedDeletes,
                    commErrorCount = schIntegration.ComErrorCount,
                    errorCount = schIntegration.ErrorCount,
                    connectionTime = schIntegration.Manager.ConnectionDuration,
                    ipAddress = schIntegration.Manager.IpAddress,
                    ipPort = schIntegration.Manager.IpPort,
                    pendingAdds = schIntegration.PendingAddChange,
                    pendingDeletes = schIntegration.PendingDeletes
                });
            }
            Msmq.SendStatus(msg);
        }

        /// <summary>
        /// StartComm and StopComm only log the site; neither starts nor stops any integration.
        /// </summary>
        private void HandleStartComm(StartComm cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled StartComm: {cmd.Site}");
        }

        private void HandleStopComm(StopComm cmd)
        {
            SmartInspectLogging.SiLogger.LogMessage($"Handled StopComm: {cmd.Site}");
        }

        /// <summary>
        /// Holds the mutex for the whole run on one pool thread. A Mutex can only be released by
        /// the thread that owns it, so the task acquires it, polls the token every 50 ms, and
        /// releases it from that same thread once Stop cancels.
        /// </summary>
        private void CreateDriverMutex()
        {
            _cancelMutex = new CancellationTokenSource();
            _mutexTask = Task.Run(() =>
            {
                SmartInspectLogging.SiLogger.LogMessage("Creating Driver Mutex");
                CreateMutex();
                while (!_cancelMutex.IsCancellationRequested)
                {
                    Thread.Sleep(50);
                }

                SmartInspectLogging.SiLogger.LogMessage("Releasing Driver Mutex");
                ReleaseMutex();
            });
        }

        private void CreateMutex()
        {
            // The Global name makes the mutex machine-wide, and full control is granted to the
            // Everyone SID so processes under other accounts can open it. When the name already
            // exists, this thread does not become its owner, so the later ReleaseMutex throws and
            // the exception is logged.
            MutexAccessRule allowEveryoneRule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl,
                AccessControlType.Allow);
            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(allowEveryoneRule);
            bool mutexWasCreated;
            _mutex = new Mutex(true, @"Global\PrilaRio.Jalvaro.Driver", out mutexWasCreated, mSec);
        }

        /// <summary>
        /// _mutex is cleared only after a successful release; on failure the exception is logged
        /// and the reference is kept.
        /// </summary>
        private void ReleaseMutex()
        {
            if (_mutex != null)
            {
                try
                {
                    _mutex.ReleaseMutex();
                    _mutex = null;
                }
                catch (Exception ex)
                {
                    SmartInspectLogging.SiLogger.LogException("Shutting down - Releasing Mutex", ex);
                }
            }
        }
        /// <summary>
        /// Single consumer of _logMessages. It opens one xmit file named for the day the task
        /// starts and keeps it for the whole run, so entries written after midnight still go to
        /// that file. Each line is flushed as soon as it is written.
        /// </summary>
        private void StartLogWriter()
        {
            _logWriterTask = Task.Run(() =>
           {
               SmartInspectLogging.SiLogger.LogMessage("Starting Log Writer Thread");
               using (StreamWriter sw = File.AppendText(Path.Combine(LogPath(), $"xmit{DateTime.Today:MMdd}.log")))
               {
                   // Reads _cancelMutex on this task's thread, which is why CreateDriverMutex must
                   // already have assigned it when Start calls this method.
                   while (!_cancelMutex.IsCancellationRequested)
                   {
                       // Cancellation is also checked inside the drain loop, so a long backlog
                       // does not hold up shutdown.
                       while (_logMessages.Any() && !_cancelMutex.IsCancellationRequested)
                       {
                           string msg;
                           // A failed dequeue writes nothing and simply repeats the Any check.
                           if (_logMessages.TryDequeue(out msg))
                           {
                               sw.WriteLine(msg);
                               sw.Flush();
                           }
                       }
                       Thread.Sleep(50);
                   }
                   sw.Close();
               }

               SmartInspectLogging.SiLogger.LogMessage("Shutting down Log Writer Thread");
           });
        }
    }
}
