/*
 * Schedules recurring reminders for the workflows of one well and run, and relays reminder
 * notification records between the machines taking part in those workflows. At construction the
 * engine connects to the server, maps each role-service workflow to its machines, arms one timer
 * per enabled reminder activity, and only then opens a real-time listener on the notification
 * record. Each timer tick queues a record that a separate one-second timer writes out, one per
 * tick. Records heard back update a list of unacknowledged reminders, which is saved as XML
 * private data, and raise ReminderBroadcast and NextRunTimeChangedBroadcast on machines listed for
 * that workflow. _adiLock guards the database handle and the reminder list, and is taken after
 * _workflowComputers wherever both are held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Quabetro.INSITE.ClassAdi;
using Quabetro.Elneto.MessageLogServer.CommonLibrary;
using Elneto.InsiteStudio;
using Elneto.InsiteStudio.InsiteStudioControls;

namespace Elneto.WorkflowManager
{
	public class ReminderEngine : IDisposable
	{
		#region Fields

		private string _server;
		private string _well;
		private string _runAlias;
		/// <summary>
		/// Only when true does the engine arm reminder timers, answer rescan notices with a reply
		/// record, and save the unacknowledged list.
		/// </summary>
		private bool _broadcastReminders;
		/// <summary>
		/// The single database handle; the reading and writing methods all use it inside _adiLock,
		/// so private-data and record access are serialized.
		/// </summary>
		private AdiDB _adi;
		/// <summary>
		/// Held in a field so the delegate object registered with the listener stays reachable for
		/// as long as the engine does.
		/// </summary>
		private AdiRtRecord.OnRecordFunction _rtRecordDelegate;
		/// <summary>
		/// Static, so TriggerWfNotify calls from every engine in the process, and from every timer,
		/// run one at a time.
		/// </summary>
		private static object _lockTriggerWFNotify = new object();
		/// <summary>
		/// Each instance's own listener, closed by its Dispose.
		/// </summary>
		private AdiRtRecord _wfNotifyListener;
		/// <summary>
		/// Guards _adi and _unacknowledgedReminders; wherever _workflowComputers is also held, that
		/// lock is taken first.
		/// </summary>
		private object _adiLock = new object();
		/// <summary>
		/// Every timer armed by FindActiveWorkflowsAndSetUpReminders, kept so CleanUpTimers can
		/// stop and dispose them before a rescan or on Dispose.
		/// </summary>
		private List<ReminderNotification> _reminderNotificationsForTimerMaintenance = new List<ReminderNotification>();
		/// <summary>
		/// Maps a "Role-Service" key to the machine names listed for it; rebuilt from scratch on
		/// each rescan and read to decide whether a record concerns this machine.
		/// </summary>
		private Dictionary<string, List<string>> _workflowComputers = new Dictionary<string, List<string>>();
		/// <summary>
		/// Reminders whose latest record had UserAck 0 and no later record with UserAck 1 or 2 for
		/// the same component GUID; loaded from and saved to private data under
		/// UnAckRemindersLabel.
		/// </summary>
		private List<ReminderNotification> _unacknowledgedReminders = new List<ReminderNotification>();

		#region Standard Data Set++ Writing

		/// <summary>
		/// The write timer is created stopped and started by WriteWfNotify, so writes of queued
		/// notifications happen on a timer thread, not on the caller's.
		/// </summary>
		private TimerCallback _writeWfNotifyCallback;
		private Timer _writeWfNotifyTimer;
		private object _writeWfNotifyLock = new object();
		/// <summary>
		/// Notifications waiting to be written, drained one per timer tick under
		/// _writeWfNotifyLock.
		/// </summary>
		private Queue<ReminderNotification> _wfNotifyPendingWrites = new Queue<ReminderNotification>();
		#endregion

		#endregion Fields 

		#region Properties

        public string Server
        {
            get { return _server; }
        }

        public string Well
        {
            get { return _well; }
        }

        public string RunAlias
        {
            get { return _runAlias; }
        }

        public List<ReminderNotification> UnacknowledgedReminders
        {
            get { return _unacknowledgedReminders; }
            // Replaces the list reference without taking _adiLock, so readers that already hold
            // the old list keep using it.
            set { _unacknowledgedReminders = value; }
        }

        /// <summary>
        /// Fetches the list of UnackedReminders but only for workflows that this ReminderEngine is participating in.
        /// </summary>
        public List<ReminderNotification> UnacknowledgedRemindersInParticipatingWorkflows
        {
            get
            {
                // A new list each call, so callers may change the result without touching the
                // engine's own list.
                List<ReminderNotification> myUnacknowledgedReminders = new List<ReminderNotification>();

                lock (_workflowComputers)
                {
                    if (_workflowComputers != null)
                    {
                        // Lock order here is _workflowComputers, then _adiLock, matching
                        // FindActiveWorkflowsAndSetUpReminders.
                        lock (_adiLock)
                        foreach (ReminderNotification r in _unacknowledgedReminders)
                        {
                            // A reminder whose WorkflowName is "A-B" is kept only if the map has
                            // key "A-B" and its machine list holds this computer's name.
                            if (_workflowComputers.ContainsKey(r.WorkflowName) && _workflowComputers[r.WorkflowName].Contains(Environment.MachineName))
                                myUnacknowledgedReminders.Add(r);
                        }
                    }
                }

                return myUnacknowledgedReminders;
            }
        }

		#endregion Properties 

		#region Event Delegates and Event Declarations

		#region Reminders

		public delegate void ReminderHandler(ReminderNotification reminderNotification);

		/// <summary>
		/// Raised from OnRtData for records whose UserAck is neither 65535 nor 65534, and only on
		/// machines listed for the record's workflow.
		/// </summary>
		public event ReminderHandler ReminderBroadcast;

		#endregion

		#region NextRunTimes

		public delegate void NextRunTimeChangedHandler(NextRunTimeProperties nextRunTimeProperties);

		/// <summary>
		/// Raised when a heard record carries a NextRunTime value, and again when a 65534 reply
		/// arrives, using the time read back from private data.
		/// </summary>
		public event NextRunTimeChangedHandler NextRunTimeChangedBroadcast;

		#endregion

		#endregion Event Delegates and Event Declarations 

		#region Constructors

		/// <summary>
		/// If the server fails to initialize, the engine is still returned but has no reminder
		/// timers, no workflow map and no listeners.
		/// </summary>
		public ReminderEngine(string server, string well, string runAlias, bool broadcastReminders)
		{
			_server = server;
			_well = well;
			_runAlias = runAlias;
			_broadcastReminders = broadcastReminders;

			try
			{
				#region Standard Data Set++ Setup

				_writeWfNotifyCallback = new TimerCallback(WriteWfNotifyOnCallbackThread);
				// Due time and period both Infinite, so the timer stays idle until the first
				// WriteWfNotify call.
				_writeWfNotifyTimer = new Timer(_writeWfNotifyCallback, null, Timeout.Infinite, Timeout.Infinite);

				#endregion

				bool initialized = false;
				lock (_adiLock)
				{
					_adi = new AdiDB(true);
					_adi.SilentMode = true;
					// The flag carries the result out of the lock so the later setup does not run
					// while _adiLock is held.
					if (_adi.Initialize(server))
						initialized = true;
				}

				if (initialized)
				{
					// Runs before the listeners are hooked up, so the workflow-to-machine map is
					// already filled when OnRtData first tests a record's relevance.
					FindActiveWorkflowsAndSetUpReminders();
					HookUpDatabaseListeners();
				}
			}
			catch (Exception e)
			{
				// Any failure is only logged; the constructor does not rethrow, so callers cannot
				// tell a partly set-up engine from a complete one.
				ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager",
					"ReminderEngine", string.Format("{0} {1}", e.Message, e.StackTrace));
			}
		}

		#endregion Constructors 

		#region Methods

        /// <summary>
        /// Reads the XML list of next run times stored as private data on the notification data set
        /// for one workflow, or returns null when the set does not open, a read fails or anything
        /// throws.
        /// </summary>
        private List<NextRunTimeProperties> GetAllNextRunTimes(string workflowName)
        {
            List<NextRunTimeProperties> allNextRunTimes = null;

            try
            {
                lock (_adiLock)
                {
                    using (var ds = new AdiDataSet(_adi, ReminderNotification.NotificationRecord, workflowName, AdiDataSet.OpenMode.READ_ONLY))
                    {
                        ds.Well = _well;
                        ds.Run = _runAlias;
                        // Well, run and bag mode are set before Open so the set opens against this
                        // engine's well and run.
                        ds.BagDataMode = true;


                        if (ds.Open())
                        {
                            using (AdiPrivateData privateData = new AdiPrivateData(ds))
                            {
                                // The first read uses a one-byte buffer only to learn the stored
                                // length through size; the second read fetches the whole blob into
                                // a buffer of that length.
                                byte[] buffer = new byte[1];
                                uint size = 0;
                                uint time = 0;

                                if (privateData.Read(NextRunTimeLabel, ref buffer, (uint)buffer.Length, 0, ref size, ref time))
                                {
                                    buffer = new byte[size];
                                    if (privateData.Read(NextRunTimeLabel, ref buffer, Convert.ToUInt32(buffer.Length), 0, ref size, ref time))
                                    {
                                        var list = new MemoryStream(buffer);
                                        XmlSerializer serializer = new XmlSerializer(typeof(List<NextRunTimeProperties>));

                                        // The blob must be an XML-serialized
                                        // List<NextRunTimeProperties>, the same form
                                        // WriteNextRunTimesToPrivateData stores.
                                        allNextRunTimes = (List<NextRunTimeProperties>)serializer.Deserialize(list);
                                    }
                                    else
                                        ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "GetAllNextRunTimes", "privateData.Read failed.");
                                }
                                else
                                    ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "GetAllNextRunTimes", "outer privateData.Read failed.");
                            }

                            ds.Close();
                        }
                        else
                            ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "GetAllNextRunTimes", "No NextRunTimes to get.", MLSMessageTypes.Diag);
                    }
                }
            }
            catch (Exception ex)
            {
                ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", 
                    "GetAllNextRunTimes", ex.Message);
            }

            return allNextRunTimes;
        }

        /// <summary>
        /// Returns the first stored next run time whose ActivityName matches, or DateTime.MinValue
        /// when none matches or nothing could be read.
        /// </summary>
        public DateTime GetNextRunTime(string workflowName, string activityName)
        {
            var nextRunTime = DateTime.MinValue;

            try
            {
                var allNextRunTimes = GetAllNextRunTimes(workflowName);

                if (allNextRunTimes != null)
                {
                    foreach (var times in allNextRunTimes)
                    {
                        if (times.ActivityName == activityName)
                        {
                            nextRunTime = times.NextRunTime;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager",
                    "GetNextRunTime", string.Format("{0} {1}", ex.Message, ex.StackTrace));
            }

            return nextRunTime;
        } 

		/// <summary>
		/// Reloads the unacknowledged list from private data and returns the engine's own list
		/// instance, not a copy, so callers see later changes made by OnRtData.
		/// </summary>
		public List<ReminderNotification> LoadUnacknowledgedReminders()
		{
			try
			{
				lock (_adiLock)
				{
					// Cleared before reading, so any failure below leaves the list empty, not
					// stale.
					_unacknowledgedReminders.Clear();

					using (var ds = new AdiDataSet(_adi, ReminderNotification.NotificationRecord, "", AdiDataSet.OpenMode.READ_ONLY))
					{
						ds.Well = _well;
						ds.Run = _runAlias;
						ds.BagDataMode = true;

						if (ds.Open())
						{
							using (AdiPrivateData privateData = new AdiPrivateData(ds))
							{
								byte[] buffer = new byte[1];
								uint size = 0;
								uint time = 0;

								// Same two-pass read as GetAllNextRunTimes: probe for the size,
								// then read that many bytes.
								if (privateData.Read(UnAckRemindersLabel, ref buffer, (uint)buffer.Length, 0, ref size, ref time))
								{
									buffer = new byte[size];
									if (privateData.Read(UnAckRemindersLabel, ref buffer, Convert.ToUInt32(buffer.Length), 0, ref size, ref time))
									{
                                        using (var unAckRemindersList = new MemoryStream(buffer))
                                        {
                                            XmlSerializer serializer = new XmlSerializer(typeof(List<ReminderNotification>));
                                            List<ReminderNotification> list = (List<ReminderNotification>)serializer.Deserialize(unAckRemindersList);

                                            unAckRemindersList.Close();
                                            unAckRemindersList.Dispose();

                                            // Entries are appended to the existing list object so
                                            // references already handed out stay current.
                                            foreach (ReminderNotification r in list)
                                                _unacknowledgedReminders.Add(r);
                                        }
									}
									else
										ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "LoadUnacknowledgedReminders", "privateData.Read failed.");
								}
								else
									ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "LoadUnacknowledgedReminders", "outer privateData.Read failed.");
							}

							ds.Close();
						}
						else
							ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "LoadUnacknowledgedReminders", "No UnAcked Reminders to load.", MLSMessageTypes.Diag);
					}
				}
			}
			catch (Exception e)
			{
				ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "LoadUnacknowledgedReminders", e.Message);
			}

			return _unacknowledgedReminders;
		}

		/// <summary>
		/// Writes the whole unacknowledged list as XML private data, creating the data set if
		/// needed; returns false on any failure, which is also logged.
		/// </summary>
		private bool SaveUnacknowledgedReminders()
		{
			bool success = false;

			try
			{
				MemoryStream list = new MemoryStream();

				XmlSerializer serializer = new XmlSerializer(typeof(List<ReminderNotification>));

				lock (_adiLock)
				{
					// Serialized inside _adiLock so the snapshot cannot interleave with OnRtData
					// changing the list.
					serializer.Serialize(list, _unacknowledgedReminders);

					using (var ds = new AdiDataSet(_adi, ReminderNotification.NotificationRecord, "", AdiDataSet.OpenMode.READ_WRITE_EXISTING_OR_NEW))
					{
						ds.Well = _well;
						ds.Run = _runAlias;
						ds.BagDataMode = true;

						if (ds.Open())
						{
							using (AdiPrivateData privateData = new AdiPrivateData(ds))
							{
								success = privateData.Write(UnAckRemindersLabel, list.ToArray(), Convert.ToUInt32(list.Length), 0, true);

								if (!success)
									ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "SaveUnacknowledgedReminders", "privateData.Write failed.");
							}

							ds.Close();
						}
						else
							ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "SaveUnacknowledgedReminders", "ds.Open failed. UNable to save UnAcked Reminders");
					}
				}
			}
			catch (Exception e)
			{
				ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "SaveUnacknowledgedReminders", e.Message);
			}

			return success;
		}

        private const string UnAckRemindersLabel = "UnAckReminders";

        private const string NextRunTimeLabel = "NextRunTime";

		/// <summary>
		/// Rebuilds the workflow-to-machine map and, on broadcasting engines, replaces all reminder
		/// timers and rewrites each workflow's stored next run times.
		/// </summary>
		private void FindActiveWorkflowsAndSetUpReminders()
		{
			// In case anything changes in the RoleServices table - get rid of any current timers
			// I can't cleanup all timers in there because they're multi-purpose - but I can cleanup my own related to reminders
			lock (_workflowComputers)
			{
				// Only broadcasting engines ever arm reminder timers, so only they have any to
				// dispose before rearming.
				if (_broadcastReminders)
					CleanUpTimers();

				_workflowComputers.Clear();

                // Gathers entries for every workflow visited in this pass; each write call below
                // keeps only those of its own workflow.
                List<NextRunTimeProperties> allNextRunTimes = new List<NextRunTimeProperties>();

				// Add any workflows to list that this machine is responsible for lising
				List<MachineRoleService> machineRoleServices;
				bool hasError;
				// Fills machineRoleServices with each machine and the role-service pairs assigned
				// to it; a null result leaves the map empty.
				RoleWorkflowTreeViewFunctionality.RetrieveListOfMachineRoleServiceFromDatabase(_server, _well, _runAlias, out machineRoleServices, out hasError, new object());
				if (machineRoleServices != null)
				{
                    List<string> workflowNames = new List<string>();

					foreach (MachineRoleService mrs in machineRoleServices)
					{
						foreach (RoleService rs in mrs.ListOfMachineRolesServices)
						{
							if (!String.IsNullOrEmpty(rs.Service))
							{
								// Role "A" with service "B" gives key "A-B", the same string used
								// as WorkflowName on reminders and records.
								string key = rs.Role + "-" + rs.Service;
								if (_workflowComputers.ContainsKey(key) == false)
									_workflowComputers.Add(key, new List<string>());
								// A machine name is appended once per listing, so one workflow key
								// collects every machine that lists it.
								_workflowComputers[key].Add(mrs.MachineName);

								// Load the workflow here for Reminders
								// Do timer stuff if the ReminderTask is in there
                                InsiteWorkflow iw = new InsiteWorkflow();

                                // workflowNames makes each workflow load once per pass even when
                                // several machines list it.
                                if (_broadcastReminders && !workflowNames.Contains(key))
								{
									bool initialized = false;
									lock (_adiLock)
										initialized = iw.Initialize(_adi, _well, _runAlias, rs.Role, rs.Service);

									if (initialized)
									{
										foreach (var wa in iw.ReminderTask.Activities)
										{
											int dueMilliseconds = -1;
											// These stay -1 unless the activity passes the checks
											// below.
											int reoccurrenceMilliseconds = -1;

											// Set up timers for computers that are meant to receive a cyclical broadcast
											// (an unset start hour or a frequency below one hour arms nothing)
											if (wa.ReminderEnabled && wa.ReminderStartTimeMilitary != int.MaxValue && wa.ReminderStartTimeMilitary >= 0 && wa.ReminderFrequencyHours > 0)
											{
                                                TimeSpan remainingTime = new TimeSpan();
											    DateTime now = DateTime.Now;
                                                DateTime nextRun = DateTime.Now;
											    // Starts from today at the start hour and steps
											    // forward by the frequency until it is no longer in
											    // the past.
											    nextRun = new DateTime(nextRun.Year, nextRun.Month, nextRun.Day, wa.ReminderStartTimeMilitary, 0, 0);

											    // Adjust nextRun to account for frequency during clock hours if needed
											    while (nextRun < now)
											        nextRun = nextRun.AddHours(wa.ReminderFrequencyHours);

                                                // The stored time comes from CalculateNextRunTime,
                                                // which also skips a slot less than a minute away.
                                                // With start 6, frequency 4 and now 13:59:30, the
                                                // timer below aims at 14:00 while 18:00 is stored.
                                                allNextRunTimes.Add(new NextRunTimeProperties(key, wa.ActivityName, CalculateNextRunTime(wa.ReminderStartTimeMilitary, wa.ReminderFrequencyHours)));

												// time values are in milliseconds (because that's what Timer.Change expects...lame)
												remainingTime = nextRun - now;
												// With start hour 6, frequency 4 and now 14:20,
												// nextRun steps 6:00, 10:00, 14:00, 18:00, so the
												// wait is 3 h 40 min, 13200 s, giving 13,200,000 ms.
												dueMilliseconds = Convert.ToInt32(Math.Abs(remainingTime.TotalSeconds)) * 1000;
												// Frequency 4 gives a period of 14,400,000 ms.
												reoccurrenceMilliseconds = wa.ReminderFrequencyHours * 60 * 60 * 1000;

												ReminderNotification rn = new ReminderNotification();
												rn.ActivityId = wa.ActivityId;
												rn.ReminderName = wa.ActivityName;
												rn.WorkflowName = key;
											    rn.ReminderStartTimeMilitary = wa.ReminderStartTimeMilitary;
                                                rn.ReminderFrequencyHours = wa.ReminderFrequencyHours;
												// The reminder itself is the timer's state, so
												// TriggerWfNotify receives and updates this same
												// object on every tick.
												rn.ReminderCallback = new TimerCallback(TriggerWfNotify);
												rn.ReminderTimer = new Timer(rn.ReminderCallback, rn, dueMilliseconds, reoccurrenceMilliseconds);

												// creating a new reminder - so update the list
												_reminderNotificationsForTimerMaintenance.Add(rn);
											}
										}

                                        workflowNames.Add(key);

                                        // Write out all next run times and their respective workflows
                                        WriteNextRunTimesToPrivateData(allNextRunTimes, key);
									}
								}

							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Stores the next run times belonging to one workflow as XML private data on that
        /// workflow's notification data set. A null list throws inside the try and is only logged,
        /// so nothing is written.
        /// </summary>
        private void WriteNextRunTimesToPrivateData(List<NextRunTimeProperties> allNextRunTimes, string workflowName)
        {
            try
            {
                List<NextRunTimeProperties> nextRunTimesForWorkflow = new List<NextRunTimeProperties>();

                // Remove duplicates from allNextRunTimes
                foreach (var rtprops in allNextRunTimes)
                {
                    // Entries of other workflows are dropped; Contains uses the Equals of
                    // NextRunTimeProperties to skip repeats.
                    if (rtprops.WorkflowName == workflowName && !nextRunTimesForWorkflow.Contains(rtprops))
                        nextRunTimesForWorkflow.Add(rtprops);
                }

                MemoryStream list = new MemoryStream();

                XmlSerializer serializer = new XmlSerializer(typeof(List<NextRunTimeProperties>));
                // Serialized before taking _adiLock, so the lock covers only the database work.
                serializer.Serialize(list, nextRunTimesForWorkflow);

                lock (_adiLock)
                {
                    using (var ds = new AdiDataSet(_adi, ReminderNotification.NotificationRecord, workflowName, AdiDataSet.OpenMode.READ_WRITE_EXISTING_OR_NEW))
                    {
                        ds.Well = _well;
                        ds.Run = _runAlias;
                        ds.BagDataMode = true;

                        if (ds.Open())
                        {
                            using (AdiPrivateData privateData = new AdiPrivateData(ds))
                            {
                                if (!privateData.Write(NextRunTimeLabel, list.ToArray(), Convert.ToUInt32(list.Length), 0, true))
                                    ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "WriteNextRuntimesToPrivateData", "Failed private data write in WriteNextRunTimesToPrivateData");
                            }

                            ds.Close();
                        }
                        else
                            ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "WriteNextRunTimesToPrivateData", "ds.Open failed. Unable to write NextRunTimes");
                    }
                }
            }
            catch (Exception e)
            {
                ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "WriteNextRunTimesToPrivateData", e.Message);
            }
        }

        /// <summary>
        /// Calculates the next run time from today's start hour, stepping by the reminder frequency
        /// until it lies at least a minute in the future.
        /// </summary>
        private DateTime CalculateNextRunTime(int reminderStartTimeMilitary, int reminderFrequencyHours)
        {
            DateTime nextRunTime;

            DateTime now = DateTime.Now;

            DateTime nextRun = DateTime.Now;
            bool nextRunFound = false;

            if (reminderStartTimeMilitary != int.MaxValue && reminderStartTimeMilitary >= 0)
            {
                // Example: start 6, frequency 4, now 13:59:30. 6:00 and 10:00 are past and 14:00
                // is only 30 s away, so the result is 18:00. An unset start hour yields
                // DateTime.MinValue.
                nextRun = new DateTime(nextRun.Year, nextRun.Month, nextRun.Day, reminderStartTimeMilitary, 0, 0);

                // Adjust nextRun to account for frequency during clock hours if needed
                while (nextRun <= now || (nextRun - now).TotalMinutes < 1.0)
                    nextRun = nextRun.AddHours(reminderFrequencyHours);

                nextRunFound = true;
            }

            if (nextRunFound)
                nextRunTime = nextRun;
            else
                nextRunTime = DateTime.MinValue;

            return nextRunTime;
        }

		/// <summary>
		/// Fires off when the ReminderEngine determines that it's time to notify everyone and their mother
		/// that we need some acknowledgements
		/// </summary>
		/// <param name="objectState"></param>
		private void TriggerWfNotify(object objectState)
		{
			lock (_lockTriggerWFNotify)
			{
                try
                {
                    if (objectState is ReminderNotification)
                    {
                        // A fresh ComponentGuid per firing lets OnRtData tell this round's
                        // acknowledgements and duplicates apart from those of earlier rounds.
                        ReminderNotification r = objectState as ReminderNotification;

                        // Create new GUID for the component each time this method is triggered at the next reminder interval
                        r.ComponentGuid = Guid.NewGuid().ToString();

                        // Recalculate the next run time and set it (skip for unset, zero or out-of-range frequency hours)
                        if (r.ReminderFrequencyHours != int.MaxValue && r.ReminderFrequencyHours > 0 && r.ReminderFrequencyHours < 169)
                            r.NextRunTime = CalculateNextRunTime(r.ReminderStartTimeMilitary, r.ReminderFrequencyHours);

                        // Updates the stored entry for this reminder so other machines reading
                        // private data see the new time.
                        WriteNewNextRunTime(r.WorkflowName, r.ReminderName, r.NextRunTime);

                        // Passing false leaves UserAck as the reminder already holds it.
                        WriteWfNotify(r, false);
                    }
                }
                catch (Exception e)
                {
                    ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "TriggerWfNotify", e.Message);
                }
			}
		}

        /// <summary>
        /// Read-modify-write of one workflow's stored list: every entry matching both names gets
        /// the new time, and the whole list is written back.
        /// </summary>
        private void WriteNewNextRunTime(string workflowName, string reminderActivityName, DateTime nextRunTime)
        {
            var allNextRunTimes = GetAllNextRunTimes(workflowName);
            if (allNextRunTimes != null)
            {
                foreach (var nrTimes in allNextRunTimes)
                {
                    if (nrTimes.WorkflowName == workflowName && nrTimes.ActivityName == reminderActivityName)
                    {
                        nrTimes.NextRunTime = nextRunTime;
                    }
                }
            }

            WriteNextRunTimesToPrivateData(allNextRunTimes, workflowName);
        }

		#region Standard Data Set++ Write Code

		/// <summary>
		/// Write timer callback. It writes one queued notification as a real-time record, then
		/// rearms itself while more remain, so five queued notifications go out over about five
		/// seconds.
		/// </summary>
		private void WriteWfNotifyOnCallbackThread(object obj)
		{
			lock (_writeWfNotifyLock)
			{
				try
				{
					if (_wfNotifyPendingWrites.Count > 0)
					{
						// Stopped before the slow write so a second tick cannot start while this
						// one is still working.
						_writeWfNotifyTimer.Change(Timeout.Infinite, Timeout.Infinite);

						ReminderNotification currentValuesToWrite = _wfNotifyPendingWrites.Dequeue();

						lock (_adiLock)
						{
							using (AdiDataSet ds = new AdiDataSet(_adi, ReminderNotification.NotificationRecord, currentValuesToWrite.WorkflowName,
								AdiDataSet.OpenMode.READ_WRITE_EXISTING_OR_NEW | AdiDataSet.OpenMode.REALTIME_ONLY, false, false, false))
							{
								ds.Well = _well;
								ds.Run = _runAlias;
								ds.WriteMode = AdiDataSet.DataSetWriteMode.BAG | AdiDataSet.DataSetWriteMode.SPLIT | AdiDataSet.DataSetWriteMode.RT;
								ds.RealTimeMode = true;	// force WITS style ADI++ writing (std ADI writes non-RT in different format from RT)
								// The order of this list fixes the column indexes used by SetValue
								// below: 0 is the time and 11 is NextRunTime.
								List<string> identifiers = new List<string>()
								{
									"Time & Date",  
									"Depth",  
									"T/D Activity",
									"Activity ID", 
									"ReminderName", 
									"UserAck",
									"UserName",
									"AckTime",
									"ComputerName",
									"Component GUID",
									"WorkflowName",
                                    NextRunTimeLabel
								};

								// Indexes 1 and 2, Depth and T/D Activity, are declared but never
								// given a value here.
								ds.AddVariables(identifiers);

								if (ds.Open())
								{
									ds.SetValue(0, 0, DateTime.Now);
									ds.SetValue(3, 0, currentValuesToWrite.ActivityId);
									ds.SetValue(4, 0, currentValuesToWrite.ReminderName);
									ds.SetValue(5, 0, currentValuesToWrite.UserAck);

                                    // NextRunTime is written only on records with UserAck 0.
                                    if (currentValuesToWrite.UserAck == 0)
                                        ds.SetValue(11, 0, currentValuesToWrite.NextRunTime);

									ds.SetValue(6, 0, currentValuesToWrite.UserName);
									ds.SetValue(7, 0, currentValuesToWrite.AckTime);
									ds.SetValue(8, 0, currentValuesToWrite.ComputerName);
									ds.SetValue(9, 0, currentValuesToWrite.ComponentGuid);
									ds.SetValue(10, 0, currentValuesToWrite.WorkflowName);

									if (!ds.Write())
										ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager",
											"WriteWfNotifyOnCallbackThread", "ds.Write failed.");

									ds.Close();
								}
								else
									ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager",
										"WriteWfNotifyOnCallbackThread", "ds.Open failed. Cannot notify registered apps regarding WfNotify");
							}
						}

						// Rearmed only while work remains; otherwise the timer stays stopped until
						// the next WriteWfNotify.
						if (_wfNotifyPendingWrites.Count > 0)
							_writeWfNotifyTimer.Change(1000, 1000);
					}
				}
				catch (Exception e)
				{
					ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "WriteWfNotifyOnCallbackThread", e.Message);
				}
			}
		}

		/// <summary>
		/// Queues a notification for the write timer; with updateReminderMessage true it sets
		/// UserAck to 65535, which makes every listening engine rescan its workflows.
		/// </summary>
		public void WriteWfNotify(ReminderNotification notification, bool updateReminderMessage)
		{
			if (updateReminderMessage)
				notification.UserAck = 65535;

			lock (_writeWfNotifyLock)
			{
				_wfNotifyPendingWrites.Enqueue(notification);
				// Enqueue and restart share the callback's lock, so they cannot interleave with a
				// dequeue. Each call resets the countdown, so calls less than a second apart push
				// back the first write.
				_writeWfNotifyTimer.Change(1000, 1000);
			}
		}

		#endregion

		private void HookUpDatabaseListeners()
		{
			lock (_adiLock)
			{
				// RunInfo updates
				var runInfoUpdatedDelegate = new AdiDataSetNotification.NotificationDelegate(RunInfoUpdated);
				// Any run-info notification, including the Roles Services change requested below,
				// leads to RunInfoUpdated and a full rescan.
				_adi.RegisterDataSetNotificationDelegate(runInfoUpdatedDelegate, this);

				// Listen for any and all updates to the Role Services Info
				AdiBasePrimaryKey key = new AdiBasePrimaryKey();
				key.Well = _well;
				key.Run = _runAlias;
				key.RecordName = "Roles Services";
				key.Description = "RoleServices";
				// Asks for a notification when the Roles Services record's description changes.
				_adi.RequestDataSetNotification(key, AdiDataSetNotification.NotifyType.DESCRIPTION_CHANGE, 0);

				// Notifies when the wfNotify record occurs
				_rtRecordDelegate = new AdiRtRecord.OnRecordFunction(OnRtData);

				#region Standard Data Set++ Setup

				// Listens only for real-time records on the notification record, the same record
				// WriteWfNotifyOnCallbackThread writes.
				_wfNotifyListener = new AdiRtRecord(_adi, ReminderNotification.NotificationRecord, AdiDataSet.OpenMode.READ_ONLY_EXISTING,
					false, false, realTimeOnly: true);
				// The listener takes every variable the database reports for the record; if none
				// come back, it is left unopened and Dispose skips closing it.
				List<String> identifiers = _adi.QueryRecordVariableNames(ReminderNotification.NotificationRecord);

				if (identifiers != null)
				{
					_wfNotifyListener.AddVariables(identifiers);
					_wfNotifyListener.RegisterOnRecordFunction(_rtRecordDelegate, _wfNotifyListener);
					_wfNotifyListener.Open();
				}

				#endregion
			}
		}

		/// <summary>
		/// Handles each heard notification record. 65535 triggers a rescan and a reply, and 65534
		/// re-reads and announces the next run time. Other values update the unacknowledged list
		/// and raise ReminderBroadcast.
		/// </summary>
		internal void OnRtData(object obj)
		{
			if (obj is AdiRtRecord)
			{
				AdiRtRecord thisRecord = obj as AdiRtRecord;

				#region Standard Data Set++ View

				// Nothing is processed unless some handler is subscribed to ReminderBroadcast.
				if (thisRecord.Name == ReminderNotification.NotificationRecord)
				{
					if (ReminderBroadcast != null)
					{
                        // Each field is read by name; a failed read leaves that property at its
                        // default.
                        int workflowNameVariableIndex = thisRecord.GetVariableIndex("WorkflowName");
                        string workflowNameValue = string.Empty;
                        if (!thisRecord.GetValue(workflowNameVariableIndex, 0, ref workflowNameValue))
                            workflowNameValue = string.Empty;

                        ReminderNotification reminderNotification = new ReminderNotification();
                        reminderNotification.WorkflowName = workflowNameValue;

						int timeVariableIndex = thisRecord.GetVariableIndex("Time & Date");
						DateTime timeValue = DateTime.MinValue;
						if (thisRecord.GetValue(timeVariableIndex, 0, ref timeValue))
							reminderNotification.Time = timeValue;

						int depthVariableIndex = thisRecord.GetVariableIndex("Depth");
						double depthValue = Double.NaN;
						if (thisRecord.GetValue(depthVariableIndex, 0, ref depthValue))
							reminderNotification.Depth = depthValue;

						int tdActivityVariableIndex = thisRecord.GetVariableIndex("T/D Activity");
						UInt16 tdActivityValue = 0;
						if (thisRecord.GetValue(tdActivityVariableIndex, 0, ref tdActivityValue))
							reminderNotification.Activity = tdActivityValue;

						int activityIdVariableIndex = thisRecord.GetVariableIndex("Activity ID");
						int activityIdValue = -1;
						if (thisRecord.GetValue(activityIdVariableIndex, 0, ref activityIdValue))
							reminderNotification.ActivityId = activityIdValue;

						int reminderNameVariableIndex = thisRecord.GetVariableIndex("ReminderName");
						string reminderNameValue = String.Empty;
						if (thisRecord.GetValue(reminderNameVariableIndex, 0, ref reminderNameValue))
							reminderNotification.ReminderName = reminderNameValue;

						int userAckVariableIndex = thisRecord.GetVariableIndex("UserAck");
						UInt16 userAckValue = 0;
						if (thisRecord.GetValue(userAckVariableIndex, 0, ref userAckValue))
							reminderNotification.UserAck = userAckValue;

						int userNameVariableIndex = thisRecord.GetVariableIndex("UserName");
						string userNameValue = String.Empty;
						if (thisRecord.GetValue(userNameVariableIndex, 0, ref userNameValue))
							reminderNotification.UserName = userNameValue;

						int ackTimeVariableIndex = thisRecord.GetVariableIndex("AckTime");
						DateTime ackTimeValue = DateTime.MinValue;
						if (thisRecord.GetValue(ackTimeVariableIndex, 0, ref ackTimeValue))
							reminderNotification.AckTime = ackTimeValue;

						int computerNameVariableIndex = thisRecord.GetVariableIndex("ComputerName");
						string computerNameValue = String.Empty;
						if (thisRecord.GetValue(computerNameVariableIndex, 0, ref computerNameValue))
							reminderNotification.ComputerName = computerNameValue;

						int componentGuidVariableIndex = thisRecord.GetVariableIndex("Component GUID");
						string componentGuidValue = String.Empty;
						if (thisRecord.GetValue(componentGuidVariableIndex, 0, ref componentGuidValue))
							reminderNotification.ComponentGuid = componentGuidValue;

                        // Only broadcast if this is a reminder that pertains to this computer
                        bool isRelevantToAppInstance = false;
                        lock (_workflowComputers)
                        {
                            // True only when this computer's name is among the machines listed for
                            // the record's workflow.
                            isRelevantToAppInstance = _workflowComputers.ContainsKey(workflowNameValue) &&
                                _workflowComputers[workflowNameValue].Contains(Environment.MachineName);
                        }

                        // Notify if necessary
                        int nextRunTimeVariableIndex = thisRecord.GetVariableIndex(NextRunTimeLabel);
                        DateTime nextRunTimeValue = DateTime.MinValue;
                        if (thisRecord.GetValue(nextRunTimeVariableIndex, 0, ref nextRunTimeValue))
                        {
                            reminderNotification.NextRunTime = nextRunTimeValue;

                            // Raised as soon as the record carries a next run time, before the
                            // UserAck branches below.
                            if (isRelevantToAppInstance && NextRunTimeChangedBroadcast != null)
                            {
                                NextRunTimeChangedBroadcast(new NextRunTimeProperties(workflowNameValue, reminderNameValue, nextRunTimeValue));
                            }
                        }

						// 65535 is set by WriteWfNotify when updateReminderMessage is true.
						if (userAckValue == 65535)
						{
							// Rebuilds the map and, on broadcasting engines, all timers and stored
							// next run times before the reply is queued.
							FindActiveWorkflowsAndSetUpReminders();

                            if (_broadcastReminders)
                            {
                                ReminderNotification notification = new ReminderNotification();
                                // The reply with 65534 tells listening engines to re-read the now
                                // rewritten next run time.
                                notification.UserAck = 65534;
                                notification.WorkflowName = workflowNameValue;
                                notification.ReminderName = reminderNameValue;

                                WriteWfNotify(notification, false);
                            }
						}
                        else if (reminderNotification.UserAck == 65534)
                        {
                            // Only broadcast if is relevant to this computer
                            if (isRelevantToAppInstance)
                            {
                                // Read from private data because the 65534 reply itself carries no
                                // NextRunTime value.
                                var nextRunTime = GetNextRunTime(workflowNameValue, reminderNameValue);
                                if (NextRunTimeChangedBroadcast != null)
                                {
                                    NextRunTimeChangedBroadcast(new NextRunTimeProperties(workflowNameValue, reminderNameValue, nextRunTime));
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // True only when the list actually changed, so an unchanged list
                                // is not written back.
                                bool savedOutUnAckedReminders = false;

                                // Track the fact that we acknowledged the reminder (including any change in message)
                                // The list is changed under _adiLock, which loading and reading it also take.
                                lock (_adiLock)
                                if (reminderNotification.UserAck == 1 || reminderNotification.UserAck == 2)
                                {
                                    List<ReminderNotification> acknowledgedReminders = new List<ReminderNotification>();

                                    // Matching is by ComponentGuid, so an acknowledgement clears
                                    // every stored copy from that firing.
                                    foreach (ReminderNotification r in _unacknowledgedReminders)
                                    {
                                        if (r.ComponentGuid == reminderNotification.ComponentGuid)
                                            acknowledgedReminders.Add(r);
                                    }

                                    // Removal happens after the scan because the list cannot be
                                    // changed while it is being enumerated.
                                    foreach (ReminderNotification r in acknowledgedReminders)
                                    {
                                        _unacknowledgedReminders.Remove(r);
                                        savedOutUnAckedReminders = true;
                                    }
                                }
                                else if (reminderNotification.UserAck == 0)
                                {
                                    // Handle tracking all unack'ed reminders (so far) on this computer
                                    // Don't want just the reminders relative to this app instance (in case another app instance launches and wants to see reminders that were unacked before it launched)
                                    bool duplicateUnackedReminder = false;
                                    // A record already stored with the same GUID is not added
                                    // again, so repeated deliveries of one firing leave a single
                                    // entry.
                                    foreach (ReminderNotification r in _unacknowledgedReminders)
                                    {
                                        if (r.ComponentGuid == reminderNotification.ComponentGuid)
                                            duplicateUnackedReminder = true;
                                    }

                                    if (!duplicateUnackedReminder)
                                    {
                                        _unacknowledgedReminders.Add(reminderNotification);
                                        savedOutUnAckedReminders = true;
                                    }
                                }

                                var reminderDueTime = new DateTime(reminderNotification.Time.Ticks);
                                // Rounds the record time to an hour: 14:55:20 becomes 15:00:00 and
                                // 14:10:05 becomes 14:00:00, as the minutes and seconds subtracted
                                // below come from the record time read above.
                                if (reminderDueTime.Minute > 50)
                                    reminderDueTime = reminderDueTime.AddHours(1);

                                reminderDueTime = reminderDueTime.AddMinutes(-1 * timeValue.Minute);
                                reminderDueTime = reminderDueTime.AddSeconds(-1 * timeValue.Second);

                                reminderNotification.DescriptiveTextForPresentation = reminderNotification.ReminderName + " was due at " + reminderDueTime.ToString("dd-MMM-yy HH:mm:ss");

                                // Only broadcasting engines save the list, and only after it
                                // changed.
                                if (_broadcastReminders && savedOutUnAckedReminders)
                                    SaveUnacknowledgedReminders();

                                // Only broadcast if this is a reminder that pertains to this computer
                                if (isRelevantToAppInstance)
                                {
                                    // ReminderBroadcast was checked for subscribers before any of
                                    // this processing.
                                    ReminderBroadcast(reminderNotification);
                                }
                            }
                            catch (Exception e)
                            {
                                ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager", "OnRtData", e.Message);
                            }
                        }
					}
				}

				#endregion
			}
		}

		/// <summary>
		/// Whatever the notification type, the whole map and every timer are rebuilt.
		/// </summary>
		private void RunInfoUpdated(AdiDataSetNotification.NotifyType notificationType, int id, object obj)
		{
			FindActiveWorkflowsAndSetUpReminders();
		}

		/// <summary>
		/// Stops reminder timers first so no new notifications are queued, then the write timer,
		/// the listener and the database handle. Notifications still queued are not written.
		/// </summary>
		public void Dispose()
		{
			try
			{
				CleanUpTimers();

				if (_writeWfNotifyTimer != null)
					_writeWfNotifyTimer.Dispose();

				if (_wfNotifyListener != null && _wfNotifyListener.IsOpen)
				{
					_wfNotifyListener.UnregisterOnRecordFunction();
					_wfNotifyListener.Close();
					_wfNotifyListener.Dispose();
				}

				if (_adi != null)
				{
					_adi.Dispose();
					_adi = null;
				}
			}
			catch (Exception e)
			{
				ManageAndExecute.WriteDebugTextToMlsAndToTrace("WorkflowManager",
					"ReminderEngine.Dispose", string.Format("{0} {1}", e.Message, e.StackTrace));
			}
		}

		/// <summary>
		/// Disposing a timer does not wait for a callback already running, so one last
		/// TriggerWfNotify may still be in progress after this returns.
		/// </summary>
		private void CleanUpTimers()
		{
			foreach (ReminderNotification rn in _reminderNotificationsForTimerMaintenance)
			{
				if (rn.ReminderTimer != null)
				{
					rn.ReminderTimer.Change(Timeout.Infinite, Timeout.Infinite);
					rn.ReminderTimer.Dispose();
				}
			}
			// Cleared so the next rescan or Dispose does not dispose the same timers again.
			_reminderNotificationsForTimerMaintenance.Clear();
		}


		#endregion Methods 
	}
}
