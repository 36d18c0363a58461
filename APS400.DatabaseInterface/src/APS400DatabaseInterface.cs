/*
 * Connects the access control server to its SQL Server system database and turns database content
 * into binary device commands raised through OnCommand. LoadConfiguration reads the connection
 * string and event service plug-ins, and Open then opens the shared connection, the plug-ins and
 * the camera server before starting a worker thread that runs Loop. Loop archives queued events
 * one at a time, feeds the illegal-access counter, and on timers runs card expiration, licence
 * checks and guard tour processing on that shared connection. The release, update and upload
 * methods open their own short-lived connections and rebuild Counter objects from RidiciModuly on
 * every call. AddEvent and GetIllegalAccessStatus share the _events queue and
 * _illegalAccessCounter with Loop under locks, and Close stops the loop and writes any unarchived
 * events to a daily CSV file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Globalization;
using System.IO;

using System.Xml;
using System.Reflection;


using APS400.BaseTypes;
using APS400.DeviceInterface;
using APS400.LogFile;
using APS400.IEventServices;

using CameraServer;

namespace APS400.DatabaseInterface
{
	/// <summary>
	/// Keeps one shared connection with its cached commands for the worker loop, plus the
	/// illegal-access settings that the host sets through the properties below; the
	/// command-building methods use separate connections built from the same connection string.
	/// </summary>
	public class APS400DatabaseInterface
	{
		/// <summary>
		/// Per access group data: the Usr byte and 64 access bytes, one per reader address.
		/// </summary>
		private class GroupData
		{
			/// <summary>
			/// Read from the EZSKod column and sent as the fourth byte of the 0x06 group command
			/// for plain controllers.
			/// </summary>
			public byte Usr;			
			/// <summary>
			/// Filled from the Prava column; for plain controllers bit 7 of each byte is split off
			/// and sent as its own 0/1 flag byte, and for readers it is masked away by
			/// GetAccessToAddress.
			/// </summary>
			public byte[] AccessData;

			public GroupData()
			{
				AccessData = new byte[64];
			}
		}

		/// <summary>
		/// Per controller working data for one upload; Flags 0 is a controller, Flags 1 a
		/// controller whose readers are addressed individually through 0xBB commands.
		/// </summary>
		private class Counter
		{
			/// <summary>
			/// Next card slot number per reader, indexed by reader address minus 1; it is
			/// incremented after each 0x03 card command, so its final value is the one sent in the
			/// 0x54 end command.
			/// </summary>
			public int[] ReaderCounters;
			/// <summary>
			/// Booking object id per reader, indexed by reader address minus 1 and taken from
			/// column 0 of boGetObjekty; 0 means the reader has no shared item and is skipped in
			/// booking-only uploads.
			/// </summary>
			public int[] SharedItemId;
			/// <summary>
			/// Card code and PIN pairs of persons booked for the current or preload slot, per
			/// reader index; they are sent with full access after the regular card list and
			/// suppress the regular command for the same card.
			/// </summary>
			public List<KeyValuePair<UInt64, UInt16>>[] SharedItemUploadCards;
			/// <summary>
			/// Reader addresses from SitoveModuly; only filled for controllers with Flags 1, so it
			/// stays empty for plain controllers.
			/// </summary>
			public List<int> Readers;

			/// <summary>
			/// Controller address from HWRidiciModul, cast to a byte; it is the first byte of a
			/// controller command and the third byte of a 0xBB wrapped reader command.
			/// </summary>
			public byte SystemID;
			/// <summary>
			/// Counts card rows matched to this controller; in GetUploadCommands its value before
			/// the increment is also the running index of standard-method card commands and the
			/// final total sent in the 0x12 command.
			/// </summary>
			public int CardsCount;
			/// <summary>
			/// Number of group rows found for this controller; it is only used in the upload log
			/// line.
			/// </summary>
			public byte GroupsCount;
			/// <summary>
			/// Values other than 0 and 1 match neither branch in the command builders, so such a
			/// controller receives no commands.
			/// </summary>
			public int Flags;
			
			/// <summary>
			/// Used only in log messages; placeholder controllers created during upload get a
			/// generated name.
			/// </summary>
			public string Name;
			/// <summary>
			/// Indexed by group number minus 1, so a database group number outside 1..128 throws
			/// when the group rows are loaded.
			/// </summary>
			public GroupData[] Groups;

			public Counter()
			{
				// All reader-indexed arrays have 64 entries, one per reader address 1..64.
				ReaderCounters = new int[64];
				SharedItemId = new int[64];
				SharedItemUploadCards = new List<KeyValuePair<UInt64, UInt16>>[64];
				Readers = new List<int>();
				// Group numbers in the database are 1-based and stored here at number minus 1, so
				// valid numbers are 1..128.
				Groups = new GroupData[128];

				Name = string.Empty;
				for (int i = 0; i < Groups.Length; i++)
				{
					Groups[i] = new GroupData();
				}

				for (int i = 0; i < ReaderCounters.Length; i++)
				{
					// Reader card counters start at 2, and the upload log reports the count as
					// counter minus 2.
					ReaderCounters[i] = 2;
				}

				for (int i = 0; i < SharedItemUploadCards.Length; i++)
				{
					SharedItemUploadCards[i] = new List<KeyValuePair<UInt64, UInt16>>();
				}
			}

			/// <summary>
			/// Returns -1 when group is outside 0..127, which callers treat as no command for that
			/// reader; otherwise the low 7 bits of the Prava byte. Example: a stored 0xFF gives
			/// 0x7F, which callers then send as 0xFF.
			/// </summary>
			public int GetAccessToAddress(int group, int hwAddress)
			{
				// Only the group index is range checked; hwAddress must be 0..63.
				if (group < 0 || group > 127)
				{
					return -1;
				}

				// The low 7 bits are the access value; bit 7 is sent separately as a flag in the
				// group upload.
				return Groups[group].AccessData[hwAddress] & 0x7F;
			}
		}

		/// <summary>
		/// Raised once per built command byte array; when nothing is subscribed the commands are
		/// built and discarded, while the database changes in the release methods still happen.
		/// </summary>
		public event ClientCommandEvent OnCommand;

		/// <summary>
		/// Raised during the licence step in Loop with a fresh LicenceRequestEventArgs per device;
		/// the handler sets RequestResult, and any Deny makes Loop write Moduly = 0.
		/// </summary>
		public event LicenceRequestEvent OnLicenceRequest;

		/// <summary>
		/// Set by Close to ask Loop to return once a pass ends with an empty event queue.
		/// </summary>
		bool _stop;
		/// <summary>
		/// Set by Loop just before it returns on request; Close polls it for up to 5 seconds.
		/// </summary>
		bool _stopped;
		APS400LogFile _logFile;

		/// <summary>
		/// Static, so the version given to the most recently constructed instance is the one
		/// written as APSServerVersion.
		/// </summary>
		static Version _serverVersion;

		/// <summary>
		/// Shared connection used by Loop, first opened in Open or lazily by Loop itself; after a
		/// failed pass Loop sets it to null so the next pass reconnects.
		/// </summary>
		SqlConnection _connection;

		/// <summary>
		/// Cached commands bound to _connection; each is created on first use and all are set back
		/// to null whenever the shared connection is dropped, so they never outlive it.
		/// </summary>
		SqlCommand _cmdSPInsertArchiv;
		SqlCommand _cmdSPGetExpCards_N;
		SqlCommand _cmdSPAccessExpired;
		SqlCommand _cmdSelect;

		/// <summary>
		/// When true, invalid and unknown card events feed the per-device counter in Loop, and
		/// event 250 coming from a device is not archived.
		/// </summary>
		public bool EvaluateIllegalAccess
		{
			get { return _evaluateIllegalAccess; }
			set { _evaluateIllegalAccess = value; }
		}

		/// <summary>
		/// Length in seconds of the sliding window in which invalid or unknown card events are
		/// counted.
		/// </summary>
		public int IllegalAccessAttemptDuration
		{
			get { return _illegalAccessAttemptDuration; }
			set { _illegalAccessAttemptDuration = value; }
		}

		/// <summary>
		/// Alarm threshold; the alarm fires only when the count inside the window is strictly
		/// greater than this value.
		/// </summary>
		public int IllegalAccessAttempts
		{
			get { return _illegalAccessAttempts; }
			set { _illegalAccessAttempts = value; }
		}

		/// <summary>
		/// When true, event 2 from a device 1..64 counts as an illegal attempt.
		/// </summary>
		public bool IllegalAccessInvalidCard
		{
			get { return _illegalAccessInvalidCard; }
			set { _illegalAccessInvalidCard = value; }
		}

		/// <summary>
		/// When true, event 3 from a device 1..64 counts as an illegal attempt.
		/// </summary>
		public bool IllegalAccessUnknownCard
		{
			get { return _illegalAccessUnknownCard; }
			set { _illegalAccessUnknownCard = value; }
		}

		/// <summary>
		/// Worker running Loop; Loop reads _thread.IsAlive as its loop condition, which is why Open
		/// assigns the field before calling Start.
		/// </summary>
		Thread _thread;

		/// <summary>
		/// Created in Open after the event services; Loop passes each archived event to it when the
		/// database version is above 23.
		/// </summary>
		CameraServer.CameraServer _cameraServer;

		/// <summary>
		/// Defaults used until the host sets the matching properties: evaluation on, 7 attempts in
		/// a 60 second window, both invalid and unknown cards counted.
		/// </summary>
		bool _evaluateIllegalAccess = true;
		int _illegalAccessAttemptDuration = 60;
		int _illegalAccessAttempts = 7;
		bool _illegalAccessInvalidCard = true;
		bool _illegalAccessUnknownCard = true;

		/// <summary>
		/// Timestamps of recent invalid or unknown card events per systemId * 256 + deviceId key;
		/// always accessed under lock.
		/// </summary>
		Dictionary<int, List<DateTime>> _illegalAccessCounter = new Dictionary<int, List<DateTime>>();

		/// <summary>
		/// A different database version only produces a warning in Open; the server still runs.
		/// </summary>
		int _supportedDatabaseVersion = 41;

		/// <summary>
		/// Minutes ahead of now used to choose the preload half-hour slot in booking uploads.
		/// </summary>
		int _bookingPreloadOffset = 15;
		/// <summary>
		/// Last half-hour slot in which a booking upload ran; -1 until the first one, which lets
		/// the first automatic upload run even without a preload slot.
		/// </summary>
		int _bookingLastInterval = -1;

		public int BookingPreloadOffset
		{
			get { return _bookingPreloadOffset; }
		}

		/// <summary>
		/// Plug-ins loaded from EventService nodes; each receives Open, Close and one EventRead
		/// call per archived event.
		/// </summary>
		public List<IEventServices.IEventServices> _eventServices = new List<IEventServices.IEventServices>();
		/// <summary>
		/// Queue of events waiting to be archived, oldest first; AddEvent appends, Loop peeks at
		/// index 0 and removes it only after it was handled.
		/// </summary>
		List<Event> _events = new List<Event>();

		string _connectionString = string.Empty;

		public string ConnectionString
		{
			get { return _connectionString; }
		}

		/// <summary>
		/// Delays the first licence check by 10 seconds after construction and after Open.
		/// </summary>
		DateTime _lastLicenceRequestDateTime = DateTime.Now.AddSeconds(10);

		/// <summary>
		/// Next time the server and database versions may be written; starting at now lets the
		/// first eligible pass write them.
		/// </summary>
		DateTime _versionWriteDateTime = DateTime.Now;
		/// <summary>
		/// Milliseconds between version writes.
		/// </summary>
		int _versionWritePeriod = 5000;

		/// <summary>
		/// Next time the expiration step may run; starting at now makes it eligible on the first
		/// pass.
		/// </summary>
		DateTime _expirationAndMarkDateTime = DateTime.Now;
		int _expirationAndMarkPeriod = 750;		

		/// <summary>
		/// Only stores the log and version; nothing connects before Open.
		/// </summary>
		public APS400DatabaseInterface(APS400LogFile logFile, Version serverVersion)
		{
			_serverVersion = serverVersion;
			_logFile = logFile;
		}

		public string GetDescription()
		{
			return string.Format("System Database ({0})", _connectionString);
		}

		/// <summary>
		/// Reads the SystemDatabase connection string and loads EventService plug-ins; a plug-in
		/// that fails to load is only logged, while a missing connection string throws.
		/// </summary>
		public void LoadConfiguration(XmlNode cfg)
		{
			string path;
			string className;

			// Each child node is tested against both names: SystemDatabase is matched
			// case-insensitively, EventService case-sensitively.
			foreach (XmlNode node in cfg.ChildNodes)
			{
				try
				{
					if (string.Compare(node.Name, "SystemDatabase", true) == 0)
					{
						if (node.Attributes["ConnectionString"] != null)
						{
							_connectionString = node.Attributes["ConnectionString"].Value;
						}
						else
						{
							// The catch below only rethrows, so this leaves LoadConfiguration at
							// once and later nodes, including plug-ins after it, are not read.
							throw new Exception("Connection string not found");
						}
					}
				}
				catch
				{
					throw;
				}

				// Reset for every node so the error log below reports the values of the node that
				// failed.
				path = string.Empty;
				className = string.Empty;

				try
				{
					if (string.Compare(node.Name, "EventService") == 0)
					{
						if (node.Attributes["ClassName"] != null)
						{
							className = node.Attributes["ClassName"].Value;
						}

						if (node.Attributes["FileName"] != null)
						{
							path = node.Attributes["FileName"].Value;
						}

						// Plug-in paths are relative to the directory of this assembly.
						path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + path;

						Assembly assembly = null;
						// LoadFile throws for a missing or invalid file; the catch below logs it
						// and the loop continues with the next node.
						assembly = System.Reflection.Assembly.LoadFile(path);

						if (assembly != null)
						{
							// GetTypes throws when some types of the assembly cannot be loaded,
							// which also ends this plug-in in the catch below.
							Type[] types = assembly.GetTypes();

							foreach (Type t in types)
							{
								// Only the type named ClassName is instantiated, so it alone
								// needs a public parameterless constructor.
								if (t.Name == className)
								{
									// Exceptions thrown by the plug-in constructor arrive wrapped
									// by Activator, which is why the catch also logs
									// InnerException.Message.
									object obj = Activator.CreateInstance(t);

									if (obj is IEventServices.IEventServices)
									{
										_eventServices.Add((IEventServices.IEventServices)obj);
										_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("PlugIn \"{0}\", Class \"{1}\" successfully loaded", path, className)));

										// Stops at the first matching type, so further types with
										// the same name are not looked at.
										break;
									}
									else
									{
										// A class with the right name but without the interface is
										// reported through the catch below like any other load
										// failure.
										throw new Exception(string.Format("Class {0} does not not implement interface IEventServices", t.Name));
									}
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					if (e.InnerException != null)
					{
						_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("An exception occured while loading PlugIn \"{0},  ClassName: {1}\": {2}: {3}", path, className, e.Message, e.InnerException.Message)));
					}
					else
					{
						_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("An exception occured while loading PlugIn \"{0},  ClassName: {1}\": {2}", path, className, e.Message)));
					}
				}
			}
		}

		/// <summary>
		/// Opening failures are logged, not thrown; the worker thread always starts and reconnects
		/// on its own.
		/// </summary>
		public void Open()
		{
			// Cleared first so a Loop started after an earlier Close does not stop at once.
			_stop = false;
			_stopped = false;
			
			try
			{
				// Stays 0 when the Promenne row is missing, which then triggers the version
				// warning below.
				int version = 0;
				string sqlVersion = string.Empty;

				if (_connectionString != string.Empty)
				{
					// This connection becomes the shared _connection that Loop keeps using; it
					// stays open after Open returns.
					_connection = new SqlConnection(_connectionString);
					_connection.Open();

					SqlCommand cmd = new SqlCommand();
					cmd.Connection = _connection;
					
					cmd.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
					SqlDataReader r = cmd.ExecuteReader();

					if (r.Read())
					{
						// GetInt32 requires Hodnota to be an int column value; anything else
						// throws and the rest of Open falls into the catch.
						version = r.GetInt32(0);
					}

					r.Close();

					cmd.CommandText = "select @@version";
					// @@version returns several lines of text; newlines become commas and tabs
					// spaces so it fits on one log line.
					object scalar = cmd.ExecuteScalar();

					if (scalar is string)
					{
						sqlVersion = ((string)scalar).Replace("\n", ",").Replace("\t", " ");
					}

					cmd.CommandText = "SELECT SERVERPROPERTY('IsIntegratedSecurityOnly')";
					scalar = cmd.ExecuteScalar();

					// SERVERPROPERTY returns a sql_variant, so the value is tested for int before
					// use; any other type or value adds no authentication text.
					if (scalar is int)
					{
						if ((int)scalar == 0)
						{
							sqlVersion += " authentication: Windows and SQL server.";
						}
						else if ((int)scalar == 1)
						{
							sqlVersion += " authentication: Windows only.";
						}
					}
				}
				else
				{
					// An empty connection string skips straight to the fatal log entry, and no
					// plug-in or camera server is opened.
					throw new Exception("Invalid connection string");
				}

				// The password is removed before the connection string is logged.
				SqlConnectionStringBuilder safeConnectionString = new SqlConnectionStringBuilder(_connectionString);
				safeConnectionString.Remove("Password");

				_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("System database - opened ({0}), database version: {1}", safeConnectionString.ConnectionString, version)));

				if (sqlVersion != string.Empty)
				{
					_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("SQL Server  - {0}", sqlVersion)));
				}

				if (version != _supportedDatabaseVersion)
				{
					_logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("System database - current database version ({0}) is different than the supported ({1})", version, _supportedDatabaseVersion)));
				}

				// Event services are opened only after all database steps succeeded; a failure in
				// any earlier step skips them and the camera server.
				foreach (IEventServices.IEventServices es in _eventServices)
				{
					// An exception from one service skips the remaining services and the camera
					// server, and is logged as fatal.
					es.Open();
					_logFile.Add(new APS400LogItem(EventLevel.Information, es, string.Format("Service {0} opened.", es.GetType().Name)));
				}

				_cameraServer = new CameraServer.CameraServer(_connectionString, _logFile);
				_cameraServer.Open();
			}
			catch (Exception e)
			{
				_logFile.Add(new APS400LogItem(EventLevel.FatalError, this, string.Format("System Database - exception while opening connection: {0}", e.Message)));
				// Dropping pooled connections makes the next connect attempt in Loop start from a
				// fresh physical connection.
				SqlConnection.ClearAllPools();				
			}

			// Gives the controllers 10 seconds after start before the first licence check.
			_lastLicenceRequestDateTime = DateTime.Now.AddSeconds(10);

			// The thread is started even after a failed open; Loop then creates the connection
			// itself when it has an event to archive or an expiration check to run.
			_thread = new Thread(Loop);
			_thread.Name = "APS 400 Database thread";
			_thread.Start();
		}

		/// <summary>
		/// Events still queued after the 5 s wait are appended to a daily lost.events CSV file
		/// instead of being archived.
		/// </summary>
		public void Close()
		{
			try
			{
				// Loop honours this only at the end of a pass whose queue is empty, so a backlog
				// can keep it running past the wait below.
				_stop = true;
				// Polls every 10 ms for at most 5 seconds.
				DateTime end = DateTime.Now.AddMilliseconds(5000);

				while (_stopped == false && DateTime.Now < end)
				{
					Thread.Sleep(10);
				}

				// Reset so that a later Open starts with clean flags.
				_stop = false;
				_stopped = false;

				if (_thread != null)
				{
					lock (_thread)
					{
						// Abort raises ThreadAbortException inside Loop, whose catch blocks return
						// or reset the abort.
						_thread.Abort();
						_thread = null;
					}
				}

				// Throws if Open never created a connection; the exception is logged and the rest
				// of Close still runs.
				_connection.Close();
				_logFile.Add(new APS400LogItem(EventLevel.Information, this, "System database - closed"));
			}
			catch (Exception e)
			{
				_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception while closing connection: {0}", e.Message)));
			}

			try
			{
				// Services are closed in list order; an exception from one skips the rest and is
				// logged.
				foreach (IEventServices.IEventServices es in _eventServices)
				{
					es.Close();
					_logFile.Add(new APS400LogItem(EventLevel.Information, es, string.Format("Service {0} closed.", es.GetType().Name)));
				}
			}
			catch (Exception e)
			{
				_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception while closing connection: {0}", e.Message)));
			}

			if (_events.Count > 0)
			{
				_logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("System database - events count = {0}", _events.Count)));
			}

			try
			{
				if (_events.Count > 0)
				{
					DateTime now = DateTime.Now;

					string fileName = string.Format("{0}\\TECHFASS\\APS400nServer.Net\\Log Files\\lost.events.{1}{2}{3}.csv", 
						Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),  
						now.Year.ToString("0000"),
						now.Month.ToString("00"),
						now.Day.ToString("00"));
					
					// Opened in append mode with UTF-16 encoding, so several closes on the same
					// day add to one file.
					StreamWriter writer = new StreamWriter(fileName, true, System.Text.UnicodeEncoding.Unicode, 8192);

					while (_events.Count > 0)
					{
						// Null entries are only logged as NULL and dropped.
						if (_events[0] != null)
						{
							writer.WriteLine(_events[0].ToString());
						}
						else
						{
							_logFile.Add(new APS400LogItem(EventLevel.Information, this, "NULL"));
						}

						_events.RemoveAt(0);
					}

					writer.Close();
				}
			}
			catch (Exception e)
			{
				_logFile.Add(new APS400LogItem(EventLevel.Error, this, e.Message));
			}

			try
			{
				// If Open failed before creating the camera server the field is null; the
				// resulting exception is logged like any other close failure.
				_cameraServer.Close();
				_cameraServer = null;
			}
			catch (Exception e)
			{
				_logFile.Add(new APS400LogItem(EventLevel.Error, this, e.Message));
			}
		}

		/// <summary>
		/// Converts a hex card string of up to 16 digits into 8 bytes, least significant byte
		/// first. Example: "1A2B" gives 2B 1A 00 00 00 00 00 00. Empty, too long or non-hex input
		/// leaves zeros in the remaining bytes.
		/// </summary>
		public static byte[] ParseCode(string s)
		{
			byte[] code = new byte[8];

			for (int i = 0; i < code.Length; i++)
			{
				code[i] = 0;
			}

			// s must not be null, since Length is read directly.
			if (s.Length == 0)
			{
				return code;
			}

			if (s.Length > 16)
			{
				return code;
			}

			int digitCount = 0;
			int byteIndex = 7;

			string digits = string.Empty;

			// Digits are collected from the end into pairs. Example: "ABC" first gives "BC",
			// stored in code[0] as 0xBC, then the lone "A" at i == 0, stored in code[1] as 0x0A.
			for (int i = s.Length - 1; i >= 0; i--)
			{
				digitCount++;
				digits = s[i] + digits;

				// digitCount toggles 1,0,1,0 so a byte is parsed every two digits, and a leading
				// odd digit is parsed alone at i == 0.
				digitCount %= 2;

				if (digitCount == 0 || i == 0)
				{
					byte value;

					// A pair that is not hex stops parsing and keeps the bytes already set.
					// Example: "1G23" stores 0x23 in code[0], then "1G" fails and the method
					// returns.
					if (Byte.TryParse(digits, NumberStyles.HexNumber, null, out value))
					{
						// byteIndex counts down from 7, so bytes fill from index 0 upward.
						code[7 - byteIndex] = value;
					}
					else
					{
						return code;
					}

					digits = string.Empty;

					byteIndex--;
				}
			}

			return code;
		}

		/// <summary>
		/// Computes Easter Sunday with the Gregorian formula, then returns the following day, which
		/// is the date sent as a holiday. Example: 2024 gives 31 March, returned as 1 April.
		/// </summary>
		public static DateTime EasterMonday(int year)
		{
			// g is the year within the 19-year cycle and c the century; every division is integer
			// division and truncates.
			int g = year % 19;
			int c = year / 100;
			int h = (c - c / 4 - (8 * c + 13) / 25 + 19 * g + 15) % 30;
			int i = h - h / 28 * (1 - h / 28 * (29 / (h + 1)) * ((21 - g) / 11));
			int j = (year + year / 4 + i + 2 - c + c / 4) % 7;
			// For 2024 the steps give g 10, c 20, h 4, i 4, j 1, so l is 3, m is 3 and d is 31.
			int l = i - j;
			int m = 3 + (l + 40) / 44;
			int d = l + 28 - 31 * (m / 4);

			DateTime dt = new DateTime(year, m, d);

			// The loop advances to Sunday only if the formula result is not one already.
			while (dt.DayOfWeek != DayOfWeek.Sunday)
			{
				dt = dt.AddDays(1);
			}

			// Moves from the Sunday to the Monday.
			dt = dt.AddDays(1);

			return dt.Date;
		}

		/// <summary>
		/// Unassigns the card from its person, archives a release event (code 5) for each plain
		/// controller, and sends remove card command 0x81 to every controller and reader.
		/// </summary>
		public void GetReleaseCardCommands(int id)
		{
			// Uses its own connection, not the shared one; exceptions are not caught here and
			// propagate to the caller, such as the expiration step in Loop.
			SqlConnection connection = new SqlConnection(_connectionString);
			SqlCommand command = new SqlCommand();
			command.Connection = connection;

			connection.Open();

			int version = 0;

			command.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
			SqlDataReader r = command.ExecuteReader();

			if (r.Read())
			{
				version = r.GetInt32(0);
			}

			r.Close();


			List<Counter> counters = new List<Counter>();

			// Database versions up to 13 have no Priznaky column, so every controller is treated
			// as Flags 0.
			if (version > 13)
			{
				command.CommandText = "select HWRidiciModul, Nazev, Priznaky from RidiciModuly";
			}
			else
			{
				command.CommandText = "select HWRidiciModul, Nazev, 0 from RidiciModuly";
			}				

			r = command.ExecuteReader();

			while (r.Read())
			{
				Counter c = new Counter();

				// The cast keeps only the low byte of HWRidiciModul.
				c.SystemID = (byte)r.GetInt32(0);
				c.Name = r.GetString(1);
				c.Flags = r.GetInt32(2);

				counters.Add(c);
			}

			r.Close();

			foreach (Counter c in counters)
			{
				// Only controllers with Flags 1 need their reader list; the command object is
				// reused with its parameters cleared for each controller.
				if (c.Flags == 1)
				{
					command.Parameters.Clear();
					command.CommandText = "select HWSitovyModul from SitoveModuly where HW_RidiciModul = @HWRidiciModul";
					command.Parameters.AddWithValue("@HWRidiciModul", c.SystemID);

					r = command.ExecuteReader();

					while (r.Read())
					{
						c.Readers.Add(r.GetInt32(0));
					}

					r.Close();
				}
			}

			int idPerson = 0;
			string card = string.Empty;

			// IsNull turns an unassigned card into person 0; if IDKarta matches no row, idPerson
			// stays 0 and card keeps its initial value.
			command.CommandText = "select IsNull(ID_Osoba, 0), Kod, Priznaky from Karty where IDKarta = @IDKarta";
			command.Parameters.AddWithValue("@IDKarta", id);

			r = command.ExecuteReader();

			if (r.Read())
			{
				idPerson = r.GetInt32(0);
				card = r.GetString(1);
			}

			r.Close();

			// An unassigned card is still removed from the devices, but no archive entry is
			// written.
			if (idPerson > 0)
			{
				command.Parameters.Clear();

				command.Parameters.AddWithValue("@IDKarta", id);
				command.Parameters.AddWithValue("@IDOsoba", idPerson);
				command.Parameters.AddWithValue("@HWRidiciModul", 0);
				command.Parameters.AddWithValue("@Karta", card);

				foreach (Counter c in counters)
				{
					if (c.Flags == 0)
					{
						command.Parameters["@HWRidiciModul"].Value = c.SystemID;
						// One archive row per plain controller, with fixed HWSitovyModul 252,
						// event code 5 and the database server time from GetDate.
						command.CommandText = "insert into Archiv (ID_Osoba, ID_Karta, HWRidiciModul, HWSitovyModul, KodKarty, KodUdalosti, Duvod, DatumACas) values (@IDOsoba, @IDKarta, @HWRidiciModul, 252 , @Karta, 5, 0, GetDate())";
						command.ExecuteNonQuery();
					}
				}
			}

			command.Parameters.Clear();
			command.Parameters.AddWithValue("@IDKarta", id);
			// The unassignment runs after the archive rows and before any command is sent, so a
			// failure while sending leaves the database already changed.
			command.CommandText = "update Karty set ID_Osoba = null where IDKarta = @IDKarta";
			command.ExecuteNonQuery();

			if (OnCommand != null)
			{
				foreach (Counter c in counters)
				{
					byte[] cardCode = ParseCode(card);

					if (c.Flags == 0)
					{
						// Controller command layout: address, opcode 0x81, then the 8 card code
						// bytes, least significant first.
						byte[] cmd = { c.SystemID, 0x81, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7] };
						OnCommand(this, cmd);
					}
					else if (c.Flags == 1)
					{
						foreach (int readerId in c.Readers)
						{
							// Reader command layout: 0, 0xBB, controller address, reader address,
							// then the same 0x81 command and code bytes.
							byte[] cmd = { 0, 0xBB, c.SystemID, (byte)readerId, 0x81, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7] };
							OnCommand(this, cmd);
						}
					}
				}
			}

			connection.Close();
		}

		/// <summary>
		/// Unassigns all cards of the person, removes the group memberships, archives code 2 per
		/// card per plain controller, and sends 0x81 to every device.
		/// </summary>
		public void GetReleasePersonCommands(int id)
		{
			// Own connection again; unlike GetReleaseCardCommands, it is closed before any command
			// is raised.
			SqlConnection connection = new SqlConnection(_connectionString);
			SqlCommand command = new SqlCommand();
			command.Connection = connection;

			connection.Open();

			int version = 0;

			command.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
			SqlDataReader r = command.ExecuteReader();
			
			if (r.Read())
			{
				version = r.GetInt32(0);
			}
			
			r.Close();

			
			List<Counter> counters = new List<Counter>();

			if (version > 13)
			{
				command.CommandText = "select HWRidiciModul, Nazev, Priznaky from RidiciModuly";
			}
			else
			{
				command.CommandText = "select HWRidiciModul, Nazev, 0 from RidiciModuly";					
			}
			
			r = command.ExecuteReader();
			
			while (r.Read())
			{
				Counter c = new Counter();

				c.SystemID = (byte)r.GetInt32(0);
				c.Name = r.GetString(1);
				c.Flags = r.GetInt32(2);

				counters.Add(c);
			}
			
			r.Close();

			foreach (Counter c in counters)
			{
				if (c.Flags == 1)
				{
					command.Parameters.Clear();
					command.CommandText = "select HWSitovyModul from SitoveModuly where HW_RidiciModul = @HWRidiciModul";
					command.Parameters.AddWithValue("@HWRidiciModul", c.SystemID);

					r = command.ExecuteReader();

					while (r.Read())
					{
						int value = r.GetInt32(0);

						// Only reader addresses 1..32 are kept here.
						if (value >= 1 && value <= 32)
						{
							c.Readers.Add(value);
						}
					}

					r.Close();
				}
			}

			command.Parameters.Clear();
			// Card codes are read before unassigning, because afterwards a query by ID_Osoba would
			// return nothing.
			command.CommandText = "select Karty.Kod from Karty where Karty.ID_Osoba = @IDOsoba";
			command.Parameters.AddWithValue("@IDOsoba", id);

			List<string> cards = new List<string>();

			r = command.ExecuteReader();

			while (r.Read())
			{
				cards.Add(r.GetString(0));
			}

			r.Close();

			// Unassignment, membership removal and the archive inserts are separate statements
			// without a transaction; a failure midway leaves the earlier statements applied.
			command.CommandText = "update Karty set ID_Osoba = null where ID_Osoba = @IDOsoba";
			command.ExecuteNonQuery();

			command.CommandText = "delete from Osoby_PristSkupiny where ID_Osoba = @IDOsoba";
			command.ExecuteNonQuery();

			
			// @IDOsoba is still on the command from the card query, so the archive insert below
			// reuses it.
			command.Parameters.AddWithValue("@HWRidiciModul", 0);
			command.Parameters.AddWithValue("@Karta", "");

			foreach (Counter c in counters)
			{
				if (c.Flags == 0)
				{
					foreach (string card in cards)
					{
						command.Parameters["@HWRidiciModul"].Value = c.SystemID;
						command.Parameters["@Karta"].Value = card;

						// Unlike the card release, ID_Karta is stored as null and the event code
						// is 2; one row is written per card and per plain controller.
						command.CommandText = "insert into Archiv (ID_Osoba, ID_Karta, HWRidiciModul, HWSitovyModul, KodKarty, KodUdalosti, Duvod, DatumACas) values (@IDOsoba, null, @HWRidiciModul, 252 , @Karta, 2, 0, GetDate())";
						command.ExecuteNonQuery();
					}
				}
			}

			// Closed before sending, so the database work is complete when the OnCommand handlers
			// run.
			connection.Close();

			if (OnCommand != null)
			{
				// Commands go out controller by controller, each controller receiving all of the
				// person's cards.
				foreach (Counter c in counters)
				{
					foreach (string card in cards)
					{
						byte[] cardCode = ParseCode(card);

						if (c.Flags == 0)
						{
							byte[] cmd = { c.SystemID, 0x81, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7] };
							OnCommand(this, cmd);
						}
						else if (c.Flags == 1)
						{
							// This reader list only holds addresses 1..32, as filtered when it was
							// loaded.
							foreach (int readerId in c.Readers)
							{
								byte[] cmd = { 0, 0xBB, c.SystemID, (byte)readerId, 0x81, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7] };
								OnCommand(this, cmd);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Re-sends the person's cards to all devices; controllers where the person ends up with no
		/// card after filtering get remove commands for all the person's cards.
		/// </summary>
		public void GetUpdateAccessCommandsForIDPerson(int id)
		{
			SqlConnection connection = new SqlConnection(_connectionString);
			SqlCommand command = new SqlCommand();
			command.Connection = connection;

			List<Counter> counters = new List<Counter>();
			List<string> cards = new List<string>();

			// Controller commands are collected here: first the add commands per row, then the
			// removal commands per controller.
			List<byte[]> buffer = new List<byte[]>();

			connection.Open();

			int version = 0;

			command.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
			SqlDataReader r = command.ExecuteReader();

			if (r.Read())
			{
				version = r.GetInt32(0);
			}

			r.Close();
			
			if (version > 13)
			{
				command.CommandText = "select HWRidiciModul, Nazev, Priznaky from RidiciModuly";
			}
			else
			{
				command.CommandText = "select HWRidiciModul, Nazev, 0 from RidiciModuly";
			}
			
			r = command.ExecuteReader();

			while (r.Read())
			{
				Counter c = new Counter();

				c.SystemID = (byte)r.GetInt32(0);
				c.Name = r.GetString(1);
				c.Flags = r.GetInt32(2);

				counters.Add(c);
			}

			r.Close();

			// Group rows are loaded so that reader commands can carry the per-address access value
			// from Prava.
			command.CommandText = "select HW_RidiciModul, Cislo, EZSKod, Prava from PristSkupiny";
			r = command.ExecuteReader();

			while (r.Read())
			{
				Counter c = null;

				foreach (Counter cc in counters)
				{
					// Group rows whose controller is not in RidiciModuly are skipped.
					if (cc.SystemID == r.GetInt32(0))
					{
						c = cc;
						break;
					}
				}

				if (c != null)
				{
					c.GroupsCount++;
					// Group numbers must be 1..128, otherwise the index is out of range.
					c.Groups[r.GetInt32(1) - 1].Usr = (byte)r.GetInt32(2);
					// GetBytes copies at most 64 bytes of Prava; a shorter value leaves the
					// remaining access bytes at 0.
					r.GetBytes(3, 0, c.Groups[r.GetInt32(1) - 1].AccessData, 0, 64);	
				}
			}

			r.Close();

			foreach (Counter c in counters)
			{
				if (c.Flags == 1)
				{
					command.Parameters.Clear();
					command.CommandText = "select HWSitovyModul from SitoveModuly where HW_RidiciModul = @HWRidiciModul";
					command.Parameters.AddWithValue("@HWRidiciModul", c.SystemID);

					r = command.ExecuteReader();

					while (r.Read())
					{
						c.Readers.Add(r.GetInt32(0));
					}

					r.Close();
				}
			}

			// Starts with every card of the person, so the removal commands below cover cards even
			// when no group row matches them.
			command.CommandText = "select Karty.Kod from Karty where Karty.ID_Osoba = @IDOsoba";
			command.Parameters.AddWithValue("@IDOsoba", id);

			r = command.ExecuteReader();

			while (r.Read())
			{
				cards.Add(r.GetString(0));
			}

			r.Close();

			command.Parameters.Clear();

			bool cardBytesUpload = false;

			// The CardBytesUpload setting is read only from database version 31 on; before that it
			// stays off.
			if (version > 30)
			{
				command.CommandText = "select Hodnota from Promenne where Nazev = 'CardBytesUpload'";

				r = command.ExecuteReader();
				if (r.Read())
				{
					cardBytesUpload = (r.GetInt32(0) == 1);
				}

				r.Close();
			}

			// Both query variants return one row per card and group membership, leave out persons
			// with Priznaky bit 0x4, and use the PouzivatExpiraci value to decide whether
			// Osoby.Expirace must lie in the future.
			if (cardBytesUpload)
			{
				command.CommandText = " " +
					"declare @PouzivatExpiraci int " +
					"select @PouzivatExpiraci=Hodnota from Promenne where Nazev='PouzivatExpiraci' " +
					"if (@PouzivatExpiraci=0) " +
					"begin " +
					"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul,  IsNull(Osoby.PIN,''), Osoby.CardByte1, Osoby.CardByte2 from Karty " +
					"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
					"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
					"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
					"    where " +
					"PristSkupiny.Cislo is not null and " +
					"Karty.Kod is not null and " +
					"(Osoby.Priznaky & 0x4) = 0x0 and " +
					"Osoby.IDOsoba = @IDOsoba " +
					"end else begin " +
					"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul, IsNull(Osoby.PIN,''), Osoby.CardByte1, Osoby.CardByte2 from Karty " +
					"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
					"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
					"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
					"    where " +
					"PristSkupiny.Cislo is not null and " +
					"Karty.Kod is not null and " +
					"Osoby.Expirace > GetDate() and " +
					"(Osoby.Priznaky & 0x4) = 0x0 and " +
					"Osoby.IDOsoba = @IDOsoba " +
					"end";
			}
			else
			{
				command.CommandText = " " +
					"declare @PouzivatExpiraci int " +
					"select @PouzivatExpiraci=Hodnota from Promenne where Nazev='PouzivatExpiraci' " +
					"if (@PouzivatExpiraci=0) " +
					"begin " +
					"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul,  IsNull(Osoby.PIN,'') from Karty " +
					"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
					"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
					"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
					"    where " +
					"PristSkupiny.Cislo is not null and " +
					"Karty.Kod is not null and " +
					"(Osoby.Priznaky & 0x4) = 0x0 and " +
					"Osoby.IDOsoba = @IDOsoba " +
					"end else begin " +
					"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul, IsNull(Osoby.PIN,'') from Karty " +
					"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
					"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
					"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
					"    where " +
					"PristSkupiny.Cislo is not null and " +
					"Karty.Kod is not null and " +
					"Osoby.Expirace > GetDate() and " +
					"(Osoby.Priznaky & 0x4) = 0x0 and " +
					"Osoby.IDOsoba = @IDOsoba " +
					"end";
			}

			command.Parameters.AddWithValue("@IDOsoba", id);

			r = command.ExecuteReader();

			while (r.Read())
			{
				// Cards found here but not in the first list are added, so they too receive
				// removal commands on controllers without rows.
				string card = r.GetString(0);

				if (!cards.Contains(card))
				{
					cards.Add(card);
				}

				// Group number is sent 0-based.
				byte group = (byte)(r.GetInt32(1) - 1);
				byte systemID = (byte)r.GetInt32(2);

				Counter c = null;

				foreach (Counter cc in counters)
				{
					if (cc.SystemID == systemID)
					{
						c = cc;
						break;
					}
				}

				if (c != null)
				{
					// Counts rows rather than distinct cards; any row marks the controller as
					// still holding access for the person.
					c.CardsCount++;

					// IsNull in the query turns a missing PIN into an empty string, which TryParse
					// turns into 0.
					string pin = r.GetString(3);
					int pinValue = 0;
					Int32.TryParse(pin, out pinValue);

					byte[] cardCode = ParseCode(card);

					if (c.Flags == 0)
					{
						// PIN goes as two bytes, low byte first; a non-numeric PIN becomes 0 and
						// values above 65535 are truncated.
						byte[] cmd = { systemID, 0x7E, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7], group, (byte)(pinValue & 0xFF), (byte)((pinValue >> 8) & 0xFF) };
						// Example: PIN 1234 is 0x04D2 and goes as 0xD2, 0x04 after the 0-based
						// group byte.
						buffer.Add(cmd);

						if (cardBytesUpload)
						{
							// GetInt32 throws on a NULL CardByte column, which ends the method
							// with that exception.
							int cardByte1 = r.GetInt32(4);
							int cardByte2 = r.GetInt32(5);


							// 0x86 command: address, opcode, 8 code bytes, 0xFF, card byte 1,
							// 0xFF, card byte 2, then two zero bytes; each card byte is cut to its
							// low 8 bits.
							buffer.Add(new byte[] { systemID, 0x86, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7], 0xFF, (byte)cardByte1, 0xFF, (byte)cardByte2, 0x00, 0x00 });
						}
					}
					else if (c.Flags == 1)
					{
						foreach (int readerId in c.Readers)
						{
							// Reader address maps to access index address minus 1, so readers
							// 1..32 use Prava bytes 0..31.
							if (readerId > 0 && readerId < 33)
							{
								int accessData = c.GetAccessToAddress(group, readerId - 1);

								// Access value 0x7F means all access and is sent as 0xFF.
								if (accessData == 0x7F)
								{
									accessData = 0xFF;
								}

								// -1 from an out-of-range group means no command for this reader.
								if (accessData > -1)
								{
									// Reader 0x7E layout: 0, 0xBB, controller, reader, 0x7E, 8
									// code bytes, access value, PIN low, PIN high; the last of the
									// 18 bytes stays 0.
									byte[] cmd = new byte[18];

									cmd[0] = 0;
									cmd[1] = 0xBB;
									cmd[2] = c.SystemID;
									cmd[3] = (byte)readerId;
									cmd[4] = 0x7E;

									for (int i = 0; i < cardCode.Length; i++)
									{
										cmd[i + 5] = cardCode[i];
									}

									cmd[13] = (byte)accessData;
									cmd[14] = (byte)(pinValue & 0xFF);
									cmd[15] = (byte)((pinValue >> 8) & 0xFF);

									// Reader commands are raised while the data reader is still
									// open on this connection, before the buffered controller
									// commands.
									if (OnCommand != null)
									{
										OnCommand(this, cmd);
									}
								}
							}
						}
					}
				}
			}
						
			r.Close();

			connection.Close();

			foreach (Counter c in counters)
			{
				// CardsCount counts matching rows per controller, so a controller without any row
				// gets the removal commands.
				if (c.CardsCount == 0)
				{
					foreach (string card in cards)
					{
						byte[] cardCode = ParseCode(card);

						if (c.Flags == 0)
						{
							byte[] cmd = { c.SystemID, 0x81, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7] };
							buffer.Add(cmd);
						}
						else if (c.Flags == 1)
						{
							foreach (int readerId in c.Readers)
							{
								byte[] cmd = { 0, 0xBB, c.SystemID, (byte)readerId, 0x81, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7] };
								buffer.Add(cmd);
							}
						}
					}
				}
			}

			// Controller commands are buffered and sent after the connection is closed; reader
			// commands above go out immediately.
			if (OnCommand != null)
			{
				foreach (byte[] cmd in buffer)
				{
					OnCommand(this, cmd);
				}
			}
		}

		/// <summary>
		/// Sends groups, holidays, Easter, schedules and all valid cards to every device; with
		/// bookingUpload only reader addresses with a shared item get data. Errors are logged, not
		/// thrown.
		/// </summary>
		public void GetUploadCommands(bool bookingUpload, bool bookingAutoUpload)
		{
			// Any exception ends the upload wherever it happens and is only logged; commands
			// already raised stay sent.
			try
			{			
				// One timestamp fixes the booking day and slots for the whole upload.
				DateTime now = DateTime.Now;

				SqlConnection connection = new SqlConnection(_connectionString);
				SqlCommand command = new SqlCommand();
				command.Connection = connection;

				connection.Open();

				int version = 0;

				command.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
				SqlDataReader r = command.ExecuteReader();

				if (r.Read())
				{
					version = r.GetInt32(0);
				}

				r.Close();

				if (version > 13)
				{
					command.CommandText = "select HWRidiciModul, Nazev, Priznaky from RidiciModuly";
				}
				else
				{
					command.CommandText = "select HWRidiciModul, Nazev, 0 from RidiciModuly";
				}

				List<Counter> counters = new List<Counter>();

				r = command.ExecuteReader();

				while (r.Read())
				{
					Counter c = new Counter();

					c.SystemID = (byte)r.GetInt32(0);
					c.Name = r.GetString(1);
					c.Flags = r.GetInt32(2);

					counters.Add(c);
				}

				r.Close();

				// Booking data exists from database version 29; with older databases a
				// booking-only upload does nothing.
				if (version > 28)
				{
					// CommandType stays StoredProcedure until it is reset for the booking person
					// query or after the booking block.
					command.Parameters.Clear();
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "boGetObjekty";

					// Columns used: 0 the object id, 2 the controller address, 3 the 1-based
					// reader address, 5 the object flags.
					r = command.ExecuteReader();

					while (r.Read())
					{
						// Objects with bit 0 set are skipped; column 3 is a 1-based reader
						// address, so it must be 1..64.
						if ((r.GetInt32(5) & 0x01) == 0)
						{
							foreach (Counter c in counters)
							{
								// Objects on controllers not in RidiciModuly are ignored; a later
								// object for the same reader overwrites the earlier id.
								if (c.SystemID == r.GetInt32(2))
								{
									c.SharedItemId[r.GetInt32(3) - 1] = r.GetInt32(0);

									break;
								}
							}
						}
					}

					r.Close();


					// Day split into 48 half-hour slots, e.g. 14:40 is slot 29.
					int currentInterval = now.Hour * 2 + (now.Minute < 30 ? 0 : 1);

					// Example with the 15 minute offset: at 14:20 the current slot is 28 and the
					// preload time 14:35 falls in slot 29.
					DateTime preloadDateTime = now.AddMinutes(_bookingPreloadOffset);

					int preloadInterval = preloadDateTime.Hour * 2 + (preloadDateTime.Minute < 30 ? 0 : 1);

					// Preload slot is the slot 15 minutes ahead; -1 when it is still the current
					// slot.
					if (preloadInterval == currentInterval)
					{
						preloadInterval = -1;
					}

					if (bookingAutoUpload)
					{
						// Automatic booking upload runs once per slot and only when a preload slot
						// is near or nothing was uploaded yet.
						if (_bookingLastInterval == currentInterval)
						{
							connection.Close();
							return;
						}

						if (preloadInterval > -1 || _bookingLastInterval == -1)
						{
							_logFile.Add(new APS400LogItem(EventLevel.Debug, this, "Booking automatic upload"));
						}
						else
						{
							connection.Close();
							return;
						}
					}

					// Set before any booking query runs, so after a failure in this slot automatic
					// uploads wait for the next slot.
					_bookingLastInterval = currentInterval;

					foreach (Counter c in counters)
					{
						// Each reader with a booking object gets its own person list and its own
						// boGetRezervace calls.
						for (int i = 0; i < c.SharedItemId.Length; i++)
						{
							if (c.SharedItemId[i] > 0)
							{
								List<int> idPersons = new List<int>();

								command.Parameters.Clear();
								command.CommandType = CommandType.StoredProcedure;
								// Booking rows are requested per object for the calendar day of
								// now.
								command.CommandText = "boGetRezervace";

								command.Parameters.AddWithValue("@Rok", now.Year);
								command.Parameters.AddWithValue("@Mesic", now.Month);
								command.Parameters.AddWithValue("@Den", now.Day);
								command.Parameters.AddWithValue("@Id_Objekt", c.SharedItemId[i]);

								r = command.ExecuteReader();

								// Only the first returned row is read.
								if (r.Read())
								{
									// Booking rows hold one person id per slot starting at column
									// 5.
									int id = r.GetInt32(5 + currentInterval);

									if (id > 0 && !(idPersons.Contains(id)))
									{
										idPersons.Add(id);
									}

									// A preload slot of 0 is skipped here and read from the next
									// day's row below.
									if (preloadInterval > 0)
									{
										id = r.GetInt32(5 + preloadInterval);

										if (id > 0 && !(idPersons.Contains(id)))
										{
											idPersons.Add(id);
										}
									}
								}

								r.Close();

								// Preload slot 0 means the preload time is after midnight, so the
								// next day's bookings are read.
								if (preloadInterval == 0)
								{
									command.Parameters["@Rok"].Value = preloadDateTime.Year;
									command.Parameters["@Mesic"].Value = preloadDateTime.Month;
									command.Parameters["@Den"].Value = preloadDateTime.Day;

									r = command.ExecuteReader();

									if (r.Read())
									{
										// preloadInterval is 0 here, so column 5 holds the first
										// slot of the next day and the check below is always
										// false.
										int id = r.GetInt32(5 + preloadInterval);

										if (id > 0 && !(idPersons.Contains(id)))
										{
											idPersons.Add(id);
										}

										if (preloadInterval > 0)
										{
											id = r.GetInt32(5 + preloadInterval);

											if (id > 0 && !(idPersons.Contains(id)))
											{
												idPersons.Add(id);
											}
										}
									}

									r.Close();
								}

								if (idPersons.Count > 0)
								{
									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									// The person must have Priznaky bit 0x4 clear and at least one
									// of the Opravneni bits 0x6001 set; each of their cards yields
									// one row.
									command.CommandText = @"select
                                                O.PIN,
                                                K.Kod
                                            from
                                                Osoby O
                                                left join Karty K on (K.ID_Osoba = O.IDOsoba)
                                            where 
                                                O.IDOsoba = @IDOsoba and
                                                (O.Priznaky & 0x4) = 0x0 and
                                                (O.Opravneni & 0x6001) > 0 and
                                                K.Kod is not null 
                                           ";
									command.Parameters.AddWithValue("@IDOsoba", 0);

									foreach (int id in idPersons)
									{
										command.Parameters["@IDOsoba"].Value = id;

										r = command.ExecuteReader();

										while (r.Read())
										{
											UInt64 cardCode = 0;

											// Codes that are not hex are skipped. Example: "1A2B"
											// becomes the 64-bit value 0x1A2B.
											if (UInt64.TryParse(r.GetString(1), NumberStyles.HexNumber, null, out cardCode))
											{
												UInt16 pin = 0;
												// A PIN that is not a number or does not fit
												// 0..65535 becomes 0.
												UInt16.TryParse(r.GetString(0), out pin);

												c.SharedItemUploadCards[i].Add(new KeyValuePair<UInt64, UInt16>(cardCode, pin));
											}
										}

										r.Close();
									}
								}
							}
						}
					}
				}
				else
				{
					// A booking-only upload against a database older than version 29 ends here
					// without sending anything.
					if(bookingUpload)
					{
						connection.Close();
						return;
					}
				}

				// Reset to Text, since the booking branch left the command on StoredProcedure.
				command.Parameters.Clear();
				command.CommandType = CommandType.Text;

				command.CommandText = "select HW_RidiciModul, Cislo, EZSKod, Prava from PristSkupiny";
				r = command.ExecuteReader();

				while (r.Read())
				{
					Counter c = null;

					foreach (Counter cc in counters)
					{
						if (cc.SystemID == r.GetInt32(0))
						{
							c = cc;
							break;
						}
					}

					if (c != null)
					{
						c.GroupsCount++;
						c.Groups[r.GetInt32(1) - 1].Usr = (byte)r.GetInt32(2);
						r.GetBytes(3, 0, c.Groups[r.GetInt32(1) - 1].AccessData, 0, 64);					
					}
				}

				r.Close();

				foreach (Counter c in counters)
				{
					// Plain controllers receive all 128 groups, including empty ones, which go out
					// with zero access data.
					if (c.Flags == 0)
					{
						if (bookingUpload == false)
						{
							// Each group is sent as 64 pairs: access value and a 0/1 flag from bit
							// 7.
							for (int i = 0; i < c.Groups.Length; i++)
							{
								// Group command: address, 0x06, 0-based group index, Usr, then 64
								// access and flag pairs, 132 bytes in all. Example: an access byte
								// 0x85 is sent as 0x05, 0x01.
								byte[] cmd = new byte[132];

								for (int ii = 0; ii < 64; ii++)
								{
									cmd[(ii * 2) + 4] = (byte)(c.Groups[i].AccessData[ii] & 0x7F);
									cmd[(ii * 2) + 5] = (byte)(((c.Groups[i].AccessData[ii] & 0x80) == 0x80) ? 0x01 : 0x00);
								}

								cmd[0] = c.SystemID;
								cmd[1] = 0x06;
								cmd[2] = (byte)i;
								cmd[3] = c.Groups[i].Usr;

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
					}
					else if (c.Flags == 1)
					{
						// Readers of Flags 1 controllers are loaded here, and every later step of
						// the upload relies on this list.
						command.Parameters.Clear();
						command.Parameters.AddWithValue("@HWRidiciModul", c.SystemID);
						command.CommandText = "select HWSitovyModul from SitoveModuly where HW_RidiciModul = @HWRidiciModul";

						r = command.ExecuteReader();

						while (r.Read())
						{
							c.Readers.Add(r.GetInt32(0));
						}

						r.Close();
					}
				}

									
				command.Parameters.Clear();
				// Ordered by month, then day, so holiday slots follow the calendar order.
				command.CommandText = "select Den, Mesic from Svatky order by Mesic asc, Den asc";
				r = command.ExecuteReader();

				// Holiday slots count up in date order, 0-based for controllers and 1-based for
				// readers; Easter takes the next slot and all remaining slots up to 63 are cleared
				// with zeros.
				byte holidayCounter = 0;

				while (r.Read())
				{
					byte d = (byte)r.GetInt32(0);
					byte m = (byte)r.GetInt32(1);

					foreach (Counter c in counters)
					{
						if (c.Flags == 0)
						{
							if (bookingUpload == false)
							{
								// Controller holiday command: address, 0x0C, slot, day, month.
								byte[] cmd = { c.SystemID, 0x0C, holidayCounter, d, m };

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
						else if (c.Flags == 1)
						{
							foreach (int hwAddress in c.Readers)
							{
								// Reader addresses outside 1..64 throw here, as this loop has no
								// range check.
								if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
								{
									// Reader holiday command wraps the same data with the slot
									// number plus 1.
									byte[] cmd = { 0x00, 0xBB, c.SystemID, (byte)hwAddress, 0x0C, (byte)(holidayCounter + 1), d, m };

									if (OnCommand != null)
									{
										OnCommand(this, cmd);
									}
								}
							}
						}
					}

					holidayCounter++;
				}
				
				r.Close();

				// Easter is computed for the current year only.
				DateTime date = DateTime.Now;

				DateTime easterMonday = EasterMonday(date.Year);

				byte day = (byte)easterMonday.Day;
				byte month = (byte)easterMonday.Month;

				foreach (Counter c in counters)
				{
					if (c.Flags == 0)
					{
						if (bookingUpload == false)
						{
							byte[] cmd = { c.SystemID, 0x0C, holidayCounter, day, month };

							if (OnCommand != null)
							{
								OnCommand(this, cmd);
							}
						}
					}
					else if (c.Flags == 1)
					{
						foreach (int hwAddress in c.Readers)
						{
							// Readers outside 0..32 receive no Easter entry; the same range test
							// guards the clearing, schedule and card steps below.
							if (hwAddress >= 0 && hwAddress <= 32)
							{
								if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
								{
									byte[] cmd = { 0x00, 0xBB, c.SystemID, (byte)hwAddress, 0x0C, (byte)(holidayCounter + 1), day, month };

									if (OnCommand != null)
									{
										OnCommand(this, cmd);
									}
								}
							}
						}
					}
				}

				// Now includes Easter, so it is the number of Svatky rows plus one and is logged
				// as the holiday count.
				holidayCounter++;

				// When Svatky already fills 63 or more slots, no clearing commands are sent.
				for (int i = holidayCounter; i < 64; i++)
				{
					foreach (Counter c in counters)
					{
						if (c.Flags == 0)
						{
							if (bookingUpload == false)
							{
								byte[] cmd = { c.SystemID, 0x0C, (byte)i, 0x00, 0x00 };

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
						else if (c.Flags == 1)
						{
							foreach (int hwAddress in c.Readers)
							{
								if (hwAddress >= 0 && hwAddress <= 32)
								{
									if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
									{
										byte[] cmd = { 0x00, 0xBB, c.SystemID, (byte)hwAddress, 0x0C, (byte)(i + 1), 0x00, 0x00 };

										if (OnCommand != null)
										{
											OnCommand(this, cmd);
										}
									}
								}
							}
						}
					}
				}

				//Schedules
				int schedulesCount = 0;
				List<int> schedulesGaps = new List<int>();

				// Schedule numbers 1..64 not found in the database are later sent as empty
				// schedules.
				for (int i = 0; i < 64; i++)
				{
					schedulesGaps.Add(i +  1);
				}

				command.Parameters.Clear();
				command.CommandText = "select Cislo, Definice from CasovePlany order by Cislo";
				r = command.ExecuteReader();

				while (r.Read())
				{
					// Cislo is cast to a byte; a number outside 1..64 is still sent but does not
					// remove any gap.
					byte number = (byte)r.GetInt32(0);

					byte[] scheduleData = new byte[64];
					// Copies at most 64 bytes of Definice; a shorter value leaves zeros.
					r.GetBytes(1, 0, scheduleData, 0, 64);

					if (schedulesGaps.Contains(number))
					{
						schedulesGaps.Remove(number);
						// Counts distinct schedule numbers 1..64 that were found; it is only used
						// in the log.
						schedulesCount++;
					}

					foreach (Counter c in counters)
					{
						if (c.Flags == 0)
						{
							if (bookingUpload == false)
							{
								// Controller schedule command: address, 0x07, 0-based number, 64
								// definition bytes.
								byte[] cmd = new byte[67];
								cmd[0] = c.SystemID;
								cmd[1] = 0x07;
								// Schedule numbers are 0-based for controllers and 1-based for
								// readers.
								cmd[2] = (byte)(number - 1);

								for (int i = 0; i < scheduleData.Length; i++)
								{
									cmd[i + 3] = scheduleData[i];
								}

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
						else if (c.Flags == 1)
						{
							foreach (int hwAddress in c.Readers)
							{
								if (hwAddress >= 0 && hwAddress <= 32)
								{
									if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
									{
										// Reader schedule command: 0, 0xBB, controller, reader,
										// 0x07, 1-based number, 64 definition bytes.
										byte[] cmd = new byte[70];
										cmd[0] = 0x00;
										cmd[1] = 0xBB;
										cmd[2] = c.SystemID;
										cmd[3] = (byte)hwAddress;
										cmd[4] = 0x07;
										cmd[5] = number;

										for (int i = 0; i < scheduleData.Length; i++)
										{
											cmd[i + 6] = scheduleData[i];
										}

										if (OnCommand != null)
										{
											OnCommand(this, cmd);
										}
									}
								}
							}
						}
					}
				}

				r.Close();

				// Every schedule number 1..64 absent from CasovePlany is sent as an all-zero
				// schedule with the same layouts.
				foreach (int number in schedulesGaps)
				{
					byte n = (byte)number;					

					byte[] scheduleData = new byte[64];

					for (int i = 0; i < scheduleData.Length; i++)
					{
						scheduleData[i] = 0x00;
					}

					foreach (Counter c in counters)
					{
						if (c.Flags == 0)
						{
							if (bookingUpload == false)
							{
								byte[] cmd = new byte[67];
								cmd[0] = c.SystemID;
								cmd[1] = 0x07;
								cmd[2] = (byte)(n - 1);

								for (int i = 0; i < scheduleData.Length; i++)
								{
									cmd[i + 3] = scheduleData[i];
								}

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
						else if (c.Flags == 1)
						{
							foreach (int hwAddress in c.Readers)
							{
								if (hwAddress >= 0 && hwAddress <= 32)
								{
									if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
									{
										byte[] cmd = new byte[70];
										cmd[0] = 0x00;
										cmd[1] = 0xBB;
										cmd[2] = c.SystemID;
										cmd[3] = (byte)hwAddress;
										cmd[4] = 0x07;
										cmd[5] = n;

										for (int i = 0; i < scheduleData.Length; i++)
										{
											cmd[i + 6] = scheduleData[i];
										}

										if (OnCommand != null)
										{
											OnCommand(this, cmd);
										}
									}
								}
							}
						}
					}
				}


				// Bit 0 of SmartCardsUpload selects the smart method; a missing row leaves 0,
				// which means the standard method unless CardBytesUpload is on.
				int smartCardsUpload = 0;

				command.CommandText = "select Hodnota from Promenne where Nazev = 'SmartCardsUpload'";
				r = command.ExecuteReader();
				if (r.Read())
				{
					smartCardsUpload = r.GetInt32(0);
				}

				r.Close();

				bool cardBytesUpload = false;

				if (version > 30)
				{
					command.CommandText = "select Hodnota from Promenne where Nazev = 'CardBytesUpload'";

					r = command.ExecuteReader();
					if (r.Read())
					{
						cardBytesUpload = (r.GetInt32(0) == 1);
					}

					r.Close();
				}



				// Smart method: the controller receives 0x7F before and 0x80 after the card list;
				// otherwise cards go with a running index and 0x12/0x13 close the list.
				if ((smartCardsUpload & 0x01) == 0x01 || cardBytesUpload)
				{
					foreach (Counter c in counters)
					{
						if (c.Flags == 0)
						{
							if (bookingUpload == false)
							{
								// Begin command: address, 0x7F, 0x01, 0x02.
								byte[] cmd = { 0x00, 0x7F, 0x01, 0x02 };

								cmd[0] = c.SystemID;

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
					}
				}

				if (cardBytesUpload)
				{
					// Same row shape as in GetUpdateAccessCommandsForIDPerson, but for all persons
					// instead of one.
					command.CommandText = " " +
						"declare @PouzivatExpiraci int " +
						"select @PouzivatExpiraci=Hodnota from Promenne where Nazev='PouzivatExpiraci' " +
						"if (@PouzivatExpiraci=0) " +
						"begin " +
						"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul, IsNull(Osoby.PIN,''), Osoby.CardByte1, Osoby.CardByte2 from Karty " +
						"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
						"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
						"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
						"    where " +
						"PristSkupiny.Cislo is not null and " +
						"Karty.Kod is not null and " +
						"(Osoby.Priznaky & 0x4) = 0x0 " +
						"end else begin " +
						"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul, IsNull(Osoby.PIN,''), Osoby.CardByte1, Osoby.CardByte2 from Karty " +
						"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
						"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
						"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
						"    where " +
						"PristSkupiny.Cislo is not null and " +
						"Karty.Kod is not null and " +
						"Osoby.Expirace > GetDate() and " +
						"(Osoby.Priznaky & 0x4) = 0x0 " +
						"end";
				}
				else
				{
					command.CommandText = " " +
						"declare @PouzivatExpiraci int " +
						"select @PouzivatExpiraci=Hodnota from Promenne where Nazev='PouzivatExpiraci' " +
						"if (@PouzivatExpiraci=0) " +
						"begin " +
						"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul,  IsNull(Osoby.PIN,'') from Karty " +
						"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
						"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
						"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
						"    where " +
						"PristSkupiny.Cislo is not null and " +
						"Karty.Kod is not null and " +
						"(Osoby.Priznaky & 0x4) = 0x0 " +
						"end else begin " +
						"    select Karty.Kod, PristSkupiny.Cislo, PristSkupiny.HW_RidiciModul, IsNull(Osoby.PIN,'') from Karty " +
						"left join Osoby on (Karty.ID_Osoba = Osoby.IDOsoba) " +
						"left join Osoby_PristSkupiny on (Osoby_PristSkupiny.ID_Osoba = Osoby.IDOsoba) " +
						"left join PristSkupiny on (PristSkupiny.IDPristSkupina = Osoby_PristSkupiny.ID_PristSkupina) " +
						"    where " +
						"PristSkupiny.Cislo is not null and " +
						"Karty.Kod is not null and " +
						"Osoby.Expirace > GetDate() and " +
						"(Osoby.Priznaky & 0x4) = 0x0 " +
						"end";
				}


				r = command.ExecuteReader();

				while (r.Read())
				{
					// The group's HW_RidiciModul selects the controller, so a card in groups on
					// several controllers gives a row for each.
					byte systemId = (byte)r.GetInt32(2);

					Counter c = null;

					foreach (Counter cc in counters)
					{
						if (cc.SystemID == systemId)
						{
							c = cc;
							break;
						}
					}

					// A card on an unknown controller gets a placeholder entry with Flags 0.
					if (c == null)
					{
						c = new Counter();
						c.SystemID = systemId;
						c.Name = String.Format("Unknown controller {0}!", systemId.ToString());

						// The placeholder then takes part in every later step, including the end
						// commands and the upload log line, like any plain controller.
						counters.Add(c);
					}

					string card = r.GetString(0);
					byte group = (byte)(r.GetInt32(1) - 1);					

					string pin = r.GetString(3);
					int pinValue = 0;
					Int32.TryParse(pin, out pinValue);

					byte[] cardCode = ParseCode(card);

					if (c.Flags == 0)
					{
						if (bookingUpload == false)
						{
							byte[] cmd;

							if ((smartCardsUpload & 0x01) == 0x01 || cardBytesUpload)
							{
								// Smart method card command: no running index, same layout as the
								// single-person update.
								cmd = new byte[] { c.SystemID, 0x7E, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7], group, (byte)(pinValue & 0xFF), (byte)((pinValue >> 8) & 0xFF) };
							}
							else
							{
								// Standard card command: address, byte 1 left 0, 16-bit running
								// index, 8 code bytes, group, byte 13 left 0, PIN low and high.
								// Example: the 300th card has index 299, sent as 0x2B, 0x01.
								cmd = new byte[16];

								cmd[0] = systemId;
								cmd[2] = (byte)c.CardsCount;
								cmd[3] = (byte)((c.CardsCount) >> 8);

								cmd[4] = cardCode[0];
								cmd[5] = cardCode[1];
								cmd[6] = cardCode[2];
								cmd[7] = cardCode[3];
								cmd[8] = cardCode[4];
								cmd[9] = cardCode[5];
								cmd[10] = cardCode[6];
								cmd[11] = cardCode[7];

								cmd[12] = group;
								cmd[14] = (byte)(pinValue & 0xFF);
								cmd[15] = (byte)((pinValue >> 8) & 0xFF);
							}

							
							if (OnCommand != null)
							{
								OnCommand(this, cmd);

								// The 0x86 card bytes follow each card only when CardBytesUpload
								// is on, and in that case the smart layout above is always used.
								if (cardBytesUpload)
								{
									int cardByte1 = r.GetInt32(4);
									int cardByte2 = r.GetInt32(5);


									OnCommand(this, new byte[] { systemId, 0x86, cardCode[0], cardCode[1], cardCode[2], cardCode[3], cardCode[4], cardCode[5], cardCode[6], cardCode[7], 0xFF, (byte)cardByte1, 0xFF, (byte)cardByte2, 0x00, 0x00 });
								}
							}
						}
					}
					else if (c.Flags == 1)
					{
						foreach (int hwAddress in c.Readers)
						{
							if (hwAddress >= 0 && hwAddress <= 32)
							{
								if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
								{
									UInt64 cardCodeValue = 0;
									bool uploadedCard = false;

									// Codes that are not hex are not sent to readers, even though
									// ParseCode still produces bytes for controller commands.
									if (UInt64.TryParse(card, NumberStyles.HexNumber, null, out cardCodeValue))
									{
										// Cards already in the booking list for this reader are
										// skipped here and sent once below with full access.
										foreach (KeyValuePair<UInt64, UInt16> kvp in c.SharedItemUploadCards[hwAddress - 1])
										{
											if (kvp.Key == cardCodeValue)
											{
												uploadedCard = true;
												break;
											}
										}

										if (!uploadedCard)
										{

											int accessData = c.GetAccessToAddress(group, hwAddress - 1);

											if (accessData == 0x7F)
											{
												accessData = 0xFF;
											}

											if (accessData > -1)
											{
												byte[] cmd = new byte[18];

												cmd[0] = 0;
												cmd[1] = 0xBB;
												cmd[2] = c.SystemID;
												cmd[3] = (byte)hwAddress;
												// Reader card command 0x03: 0, 0xBB, controller,
												// reader, 0x03, 16-bit slot counter, 8 code bytes,
												// access value, PIN low and high; the first slot
												// sent to a reader is 2.
												cmd[4] = 0x03;
												cmd[5] = (byte)(c.ReaderCounters[hwAddress - 1] & 0xFF);
												cmd[6] = (byte)((c.ReaderCounters[hwAddress - 1] >> 8) & 0xFF);

												for (int i = 0; i < cardCode.Length; i++)
												{
													cmd[i + 7] = cardCode[i];
												}
												
												cmd[15] = (byte)accessData;
												cmd[16] = (byte)(pinValue & 0xFF);
												cmd[17] = (byte)((pinValue >> 8) & 0xFF);

												if (OnCommand != null)
												{
													OnCommand(this, cmd);
												}

												// Reader card counter numbers each card slot and
												// ends as the total in the 0x54 command.
												c.ReaderCounters[hwAddress - 1]++;
											}
										}
									}
								}
							}
						}
					}

					// Counted for every row, including rows for Flags 1 controllers and rows in
					// booking-only uploads.
					c.CardsCount++;
				}
						
				r.Close();

				connection.Close();

				// Booking cards are sent after the regular card list and continue each reader's
				// slot counter; plain controllers are skipped here only in booking-only uploads.
				foreach (Counter c in counters)
				{
					if (bookingUpload == false || c.Flags != 0)
					{
						for (int i = 0; i < c.SharedItemId.Length; i++)
						{
							if (c.SharedItemId[i] > 0)
							{
								if (bookingUpload == false || c.SharedItemId[i] != 0)
								{
									foreach (KeyValuePair<UInt64, UInt16> kvp in c.SharedItemUploadCards[i])
									{
										byte[] cmd = new byte[18];

										cmd[0] = 0;
										cmd[1] = 0xBB;
										cmd[2] = c.SystemID;
										// Reader address is the array index plus 1.
										cmd[3] = (byte)(i + 1);
										cmd[4] = 0x03;
										cmd[5] = (byte)(c.ReaderCounters[i] & 0xFF);
										cmd[6] = (byte)((c.ReaderCounters[i] >> 8) & 0xFF);

										// Card code bytes come from BitConverter, least
										// significant first on little-endian platforms, matching
										// ParseCode.
										byte[] cardCode = BitConverter.GetBytes(kvp.Key);

										for (int cI = 0; cI < cardCode.Length; cI++)
										{
											cmd[cI + 7] = cardCode[cI];
										}

										//Vse je opravneno
										cmd[15] = 0xFF;
										cmd[16] = (byte)(kvp.Value & 0xFF);
										cmd[17] = (byte)((kvp.Value >> 8) & 0xFF);

										if (OnCommand != null)
										{
											OnCommand(this, cmd);
										}

										c.ReaderCounters[i]++;
									}
								}
							}
						}
					}
				}

				if ((smartCardsUpload & 0x01) == 0x01 || cardBytesUpload)
				{
					foreach (Counter c in counters)
					{
						if (c.Flags == 0)
						{
							if (bookingUpload == false)
							{
								// End command, mirroring the begin command: address, 0x80, 0x01,
								// 0x02.
								byte[] cmd = { 0x00, 0x80, 0x01, 0x02 };

								cmd[0] = c.SystemID;

								if (OnCommand != null)
								{
									OnCommand(this, cmd);
								}
							}
						}
					}
				}

				foreach (Counter c in counters)
				{
					if (c.Flags == 0)
					{
						// Smart-method controllers only get a log entry here, since the 0x80
						// command above has already closed their list.
						if ((smartCardsUpload & 0x01) == 0x01 || cardBytesUpload)
						{
							if (bookingUpload == false)
							{
								_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("User data upload requested: APS 400 Controller (HW Address {0} - \"{1}\", ID's count: {2}, Groups count: {3}, Holidays count: {4}, SchedulesCount {5}, Method: Smart)", c.SystemID.ToString(), c.Name, c.CardsCount, c.GroupsCount, holidayCounter, schedulesCount)));
							}
						}
						else
						{
							if (bookingUpload == false)
							{
								// 0x12 carries the card total as 16 bits low then high; for
								// example 300 cards give 0x2C, 0x01. The 0x13 command follows
								// immediately.
								byte[] cmdClearIds = { c.SystemID, 0x12, 0x02, (byte)(c.CardsCount), (byte)((c.CardsCount) >> 8), 0x00, 0x00, 0x00, 0x00 };

								if (OnCommand != null)
								{
									OnCommand(this, cmdClearIds);
								}

								byte[] cmdSetIds = { c.SystemID, 0x13, 0x03 };

								if (OnCommand != null)
								{
									OnCommand(this, cmdSetIds);
								}

								_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("User data upload requested: APS 400 Controller (HW Address {0} - \"{1}\", ID's count: {2}, Groups count: {3}, Holidays count: {4}, Schedules count: {5}, Method: Standard)", c.SystemID.ToString(), c.Name, c.CardsCount, c.GroupsCount, holidayCounter, schedulesCount)));
							}
						}
					}
					else if (c.Flags == 1)
					{
						foreach (int hwAddress in c.Readers)
						{
							if (hwAddress >= 0 && hwAddress <= 32)
							{
								if (bookingUpload == false || c.SharedItemId[hwAddress - 1] != 0)
								{
									// The counter started at 2, so a reader that received 5 cards
									// shows 7 here and is logged with 5.
									int readerCounter = c.ReaderCounters[hwAddress - 1];


									// Ends the reader upload with the final counter; a second 0x54
									// command follows.
									byte[] cmdDone = new byte[8];
									cmdDone[0] = 0;
									cmdDone[1] = 0xBB;
									cmdDone[2] = c.SystemID;
									cmdDone[3] = (byte)hwAddress;
									cmdDone[4] = 0x54;
									cmdDone[5] = 0x01;
									cmdDone[6] = (byte)(readerCounter & 0xFF);
									cmdDone[7] = (byte)((readerCounter >> 8) & 0xFF);

									if (OnCommand != null)
									{
										OnCommand(this, cmdDone);
									}

									_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("User data upload requested: APS mini Reader (System ID {0} - \"{1}\", Reader address {2}, ID's count: {3}, Holidays count: {4}, Schedules count: {5})", c.SystemID.ToString(), c.Name, hwAddress, readerCounter - 2, holidayCounter, schedulesCount)));

									cmdDone = new byte[8];
									cmdDone[0] = 0;
									cmdDone[1] = 0xBB;
									cmdDone[2] = c.SystemID;
									cmdDone[3] = (byte)hwAddress;
									cmdDone[4] = 0x54;
									cmdDone[5] = 0x04;
									cmdDone[6] = 0xF1;
									cmdDone[7] = 0x00;

									if (OnCommand != null)
									{
										OnCommand(this, cmdDone);
									}
								}
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				// Only the message is logged; the inner exception is not.
				_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
			}
		}

		/// <summary>
		/// Queues an event for the worker thread; safe to call from any thread under the queue
		/// lock.
		/// </summary>
		public void AddEvent(Event e)
		{
			// Locks the list itself, the same object Loop locks when peeking and removing.
			lock (_events)
			{
				_events.Add(e);
			}
		}

		/// <summary>
		/// Returns whether more than IllegalAccessAttempts invalid or unknown card events were seen
		/// within the last IllegalAccessAttemptDuration seconds for the device; old entries are
		/// pruned as a side effect.
		/// </summary>
		public bool GetIllegalAccessStatus(int systemId, int moduleId)
		{
			bool result = false;

			// Same key scheme as the counter update in Loop: systemId * 256 + moduleId.
			int id = systemId * 256 + moduleId;

			// Example with a 60 s window: when called at 12:00:30, entries older than 11:59:30 are
			// removed before counting.
			DateTime start = DateTime.Now.AddSeconds(-_illegalAccessAttemptDuration);

			lock (_illegalAccessCounter)
			{
				if (_illegalAccessCounter.ContainsKey(id))
				{
					for (int i = 0; i < _illegalAccessCounter[id].Count; i++)
					{
						if (_illegalAccessCounter[id][i] < start)
						{
							_illegalAccessCounter[id].RemoveAt(i);
							i--;
						}
					}

					// A key never seen returns false and creates no entry.
					result = _illegalAccessCounter[id].Count > _illegalAccessAttempts;
				}
			}

			return result;
		}

		private void Loop()
		{
			// Head of the queue for this pass; it is only peeked here and removed after it has
			// been handled.
			Event eventToDelete = null;
			// Set when the archived event is a checkpoint scan, and consumed by the tour step
			// later in the same pass.
			Event checkpointScanEvent = null;
			// Any failed step sets this; it skips the expiration and licence steps and drops the
			// shared connection at the end of the pass.
			bool handleException = false;

			// Queue length at the start of the pass, used only to choose the sleep time.
			int eventsCount = 0;

			// The loop runs until Close sets _stop and the event queue has drained, or until the
			// thread is aborted; _thread.IsAlive is always true while this method runs on it.
			while (_thread.IsAlive)
			{
				eventToDelete = null;
				checkpointScanEvent = null;

				handleException = false;

				// Read events
				try
				{
					lock (_events)
					{
						eventsCount = _events.Count;

						if (_events.Count > 0)
						{
							eventToDelete = _events[0];
						}
					}

				}
				catch (ThreadAbortException)
				{
					return;
				}
				catch (Exception e)
				{
					_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
				}

				if (eventToDelete != null)
				{
					try
					{
						// Reconnects lazily after a failed pass has set the connection to null.
						if (_connection == null)
						{
							_connection = new SqlConnection(_connectionString);
							_connection.Open();
						}

						SqlCommand command = new SqlCommand();
						command.Connection = _connection;

						int version = 0;						

						command.CommandText = "select Hodnota from Promenne where Nazev = 'verze'";
						// version stays 0 when no row comes back; a non-int value throws on the
						// cast below.
						object o = command.ExecuteScalar();

						if (o != null)
						{
							version = (int)o;
						}

						// Built once per connection, and its parameter set depends on the version
						// seen at that time.
						if (_cmdSPInsertArchiv == null)
						{
							_cmdSPInsertArchiv = new SqlCommand("InsertArchiv", _connection);
							_cmdSPInsertArchiv.CommandType = CommandType.StoredProcedure;

							// Before database version 24 InsertArchiv is called for its return
							// value; from 24 on it returns a row whose second column is read as
							// the new archive id.
							if (version < 24)
							{
								_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int)).Direction = ParameterDirection.ReturnValue;
							}

							_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@HWRidiciModul", SqlDbType.Int));
							_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@HWSitovyModul", SqlDbType.Int));
							_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@KodKarty", SqlDbType.VarChar));
							_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@KodUdalosti", SqlDbType.Int));
							_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@Duvod", SqlDbType.Int)); 
							_cmdSPInsertArchiv.Parameters.Add(new SqlParameter("@DatumACas", SqlDbType.DateTime));
						}

						// An event with EventID 250 from a device 1..64 is the illegal-access
						// alarm; when illegal-access evaluation is on and the event has a Device,
						// such events are not archived, and only the server-generated copy (Device
						// null) is written.
						bool illegalAccessAlarm = eventToDelete.DeviceID > 0 && eventToDelete.DeviceID < 65 && eventToDelete.EventID == 250;
						bool addEventToDatabase = !illegalAccessAlarm || _evaluateIllegalAccess == false || eventToDelete.Device == null;

						Event illegalAccessAlarmEvent = null;

						if (_evaluateIllegalAccess)
						{
							bool illegalAccessEvent = false;

							// Events 2 and 3 from devices 1..64 are the possible attempt sources,
							// each switched by its own property.
							if (eventToDelete.DeviceID > 0 && eventToDelete.DeviceID < 65 && eventToDelete.EventID == 2 && _illegalAccessInvalidCard)
							{
								illegalAccessEvent = true;
							}

							if (eventToDelete.DeviceID > 0 && eventToDelete.DeviceID < 65 && eventToDelete.EventID == 3 && _illegalAccessUnknownCard)
							{
								illegalAccessEvent = true;
							}
						
							if (illegalAccessEvent)
							{
								lock (_illegalAccessCounter)
								{
									// Key packs system and device into one int, e.g. system 3,
									// device 5 gives 3 * 256 + 5 = 773; device IDs above 255 would
									// collide with the next system.
									int id = eventToDelete.SystemID * 256 + eventToDelete.DeviceID;

									if (_illegalAccessCounter.ContainsKey(id))
									{
										// The event's own time is stored, while the window below
										// uses the current time, so an event already older than
										// the window is removed at once and does not count.
										_illegalAccessCounter[id].Add(eventToDelete.EventDateTime);
									}
									else
									{
										_illegalAccessCounter.Add(id, new List<DateTime>());
										_illegalAccessCounter[id].Add(eventToDelete.EventDateTime);
									}

									DateTime windowStart = DateTime.Now.AddSeconds(-_illegalAccessAttemptDuration);

									// Timestamps older than the window are dropped; the index
									// steps back after RemoveAt so the element shifted into slot i
									// is not skipped.
									for (int i = 0; i < _illegalAccessCounter[id].Count; i++)
									{
										if (_illegalAccessCounter[id][i] < windowStart)
										{
											_illegalAccessCounter[id].RemoveAt(i);
											i--;
										}
									}

									// The alarm fires when the count in the window exceeds the
									// limit, so with the defaults (7 attempts, 60 s) the 8th bad
									// card within 60 seconds raises it.
									if (_illegalAccessCounter[id].Count > _illegalAccessAttempts)
									{
										// The generated alarm has no Device, so on its own pass it
										// is archived with its CardString and it does not feed the
										// illegal-access counter again.
										illegalAccessAlarmEvent = new Event(null, eventToDelete.SystemID, eventToDelete.DeviceID, 250, eventToDelete.CardCode, eventToDelete.EventDateTime, 0);
									}
								}
							}
						}						

						if (addEventToDatabase)
						{
							_cmdSPInsertArchiv.Parameters["@HWRidiciModul"].Value = eventToDelete.SystemID;
							_cmdSPInsertArchiv.Parameters["@HWSitovyModul"].Value = eventToDelete.DeviceID;

							if (eventToDelete.Device != null)
							{
								// For device events IsCardEvent decides whether the card code is
								// archived; events without a Device always carry CardString.
								if (eventToDelete.Device.IsCardEvent(eventToDelete))
								{
									_cmdSPInsertArchiv.Parameters["@KodKarty"].Value = eventToDelete.CardString;
								}
								else
								{
									_cmdSPInsertArchiv.Parameters["@KodKarty"].Value = string.Empty;
								}
							}
							else
							{
								_cmdSPInsertArchiv.Parameters["@KodKarty"].Value = eventToDelete.CardString;
							}

							_cmdSPInsertArchiv.Parameters["@KodUdalosti"].Value = eventToDelete.EventID;
							// KeyCode goes into the Duvod column.
							_cmdSPInsertArchiv.Parameters["@Duvod"].Value = eventToDelete.KeyCode;
							_cmdSPInsertArchiv.Parameters["@DatumACas"].Value = eventToDelete.EventDateTime;

							if (version < 24)
							{
								// Before version 24 the event's Id is not set.
								_cmdSPInsertArchiv.ExecuteNonQuery();
							}
							else
							{
								// Column 1 is read with GetInt64, so the procedure must return a
								// bigint there.
								SqlDataReader r = _cmdSPInsertArchiv.ExecuteReader();

								if (r.Read())
								{
									eventToDelete.Id = r.GetInt64(1);
								}

								r.Close();
							}
						}

						// The event is removed only after the database insert succeeded; if the
						// insert throws, it stays at index 0 and is retried on the next pass.
						lock (_events)
						{
							// Index 0 is still this event, since this loop is the only place that
							// removes entries while it runs; AddEvent only appends.
							_events.RemoveAt(0);

							if (illegalAccessAlarmEvent != null)
							{
								// The generated alarm is inserted at the head so it is processed
								// before later queued events.
								_events.Insert(0, illegalAccessAlarmEvent);
							}
						}

						// Services, the camera server and the tour step only see events that were
						// archived.
						if (addEventToDatabase)
						{
							foreach (IEventServices.IEventServices es in _eventServices)
							{
								if (eventToDelete.Device != null)
								{
									if (eventToDelete.Device.IsCardEvent(eventToDelete))
									{
										es.EventRead(eventToDelete.SystemID, eventToDelete.DeviceID, eventToDelete.CardString, eventToDelete.EventID, eventToDelete.KeyCode, eventToDelete.EventDateTime);
									}
									else
									{
										es.EventRead(eventToDelete.SystemID, eventToDelete.DeviceID, string.Empty, eventToDelete.EventID, eventToDelete.KeyCode, eventToDelete.EventDateTime);
									}
								}
								else
								{
									es.EventRead(eventToDelete.SystemID, eventToDelete.DeviceID, eventToDelete.CardString, eventToDelete.EventID, eventToDelete.KeyCode, eventToDelete.EventDateTime);
								}
							}

							if (version > 23)
							{
								if (_cameraServer != null)
								{
									_cameraServer.InsertEvent(eventToDelete);
								}
							}

							if (version > 25)
							{
								// Events 1 and 2 with database version above 25 are treated as
								// checkpoint scans for the guard tour step later in this pass.
								if (eventToDelete.EventID == 1 || eventToDelete.EventID == 2)
								{
									checkpointScanEvent = eventToDelete;
								}
							}
						}
					}
					catch (ThreadAbortException)
					{
						// ResetAbort cancels the abort so the method can return normally.
						Thread.ResetAbort();
						return;
					}
					catch (Exception e)
					{
						// Setting handleException makes the expiration, licence and tour steps
						// skip this pass and drops the shared connection and cached commands at
						// the end of the pass, so the next pass reconnects from scratch.
						handleException = true; //Prazdna smycka, neodstranuj "handleException = true"

						if (e.InnerException != null)
						{
							_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0} : {1}", e.Message, e.InnerException.Message)));
						}
						else
						{
							_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
						}
					}
				}

				if (handleException == false)
				{
					//CHECK USER EXPIRATION
					try
					{
						// The expiration check runs at most every _expirationAndMarkPeriod ms
						// (750), regardless of how fast the loop spins.
						if (_expirationAndMarkDateTime < DateTime.Now)
						{
							_expirationAndMarkDateTime = DateTime.Now.AddMilliseconds(_expirationAndMarkPeriod);

							// Lazily reconnects, as in the archive step.
							if (_connection == null)
							{
								_connection = new SqlConnection(_connectionString);
								_connection.Open();
							}

							SqlCommand command = new SqlCommand();
							command.Connection = _connection;

							command.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
							// This cast throws when the Verze row is missing, which sends the pass
							// into the catch below.
							int version = (int)command.ExecuteScalar();
							// Verziu 38 zaviedli skor, nez APSServerMark :)
							// preto testujeme na verziu 39 namiesto 38
							if (version > 38)
							{
								// APSServerMark runs on every expiration pass, so at most about
								// every 750 ms.
								command.CommandText = "APSServerMark";
								command.CommandType = CommandType.StoredProcedure;

								command.ExecuteNonQuery();

								// The server and supported database versions are written at most
								// every _versionWritePeriod ms (5000).
								if (_versionWriteDateTime < DateTime.Now)
								{
									_versionWriteDateTime = DateTime.Now.AddMilliseconds(_versionWritePeriod);
									command.CommandType = CommandType.StoredProcedure;
									command.CommandText = "SavePromenna";

									// SavePromenna is called twice: first with the server version
									// in @Description, then with the supported database version in
									// @Value and an empty description.
									command.Parameters.AddWithValue("@Name", "APSServerVersion");
									command.Parameters.AddWithValue("@Value", 0);
									command.Parameters.AddWithValue("@Description", _serverVersion.ToString());

									command.ExecuteNonQuery();

									command.Parameters["@Name"].Value = "APSServerDBVersion";
									command.Parameters["@Value"].Value = _supportedDatabaseVersion.ToString();
									command.Parameters["@Description"].Value = "";

									command.ExecuteNonQuery();
								}
							}

							if (_cmdSPGetExpCards_N == null)
							{
								_cmdSPGetExpCards_N = new SqlCommand("GetExpCards_N", _connection);
								_cmdSPGetExpCards_N.CommandType = CommandType.StoredProcedure;
							}

							if (_cmdSPAccessExpired == null)
							{
								_cmdSPAccessExpired = new SqlCommand("AccessExpired", _connection);
								_cmdSPAccessExpired.CommandType = CommandType.StoredProcedure;
								_cmdSPAccessExpired.Parameters.Add("@IDKarta", SqlDbType.Int);
							}

							if (_cmdSelect == null)
							{
								_cmdSelect = new SqlCommand();
								_cmdSelect.Connection = _connection;
								_cmdSelect.CommandType = CommandType.Text;
							}
	
							string card = string.Empty;
							int idCard = 0;

							// Only the first row is read: column 0 is the card code and column 1
							// the card id.
							SqlDataReader r = _cmdSPGetExpCards_N.ExecuteReader();

							if (r.Read())
							{
								card = r.GetString(0);
								idCard = r.GetInt32(1);
							}

							r.Close();

							// Only one expired card is handled per pass; GetExpCards_N returning
							// more rows leaves the rest for later passes.
							if (idCard > 0)
							{
								// AccessExpired runs first, then the release unassigns the card,
								// writes its archive rows and sends remove commands to every
								// device.
								_cmdSPAccessExpired.Parameters["@IDKarta"].Value = idCard;
								_cmdSPAccessExpired.ExecuteNonQuery();
								_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("System Database - card expired ({0})", card)));

								// Releasing the card opens its own connection and sends remove
								// commands to every controller and reader.
								GetReleaseCardCommands(idCard);
							}
						}
					}
					catch (Exception e)
					{
						handleException = true; //Prazdna smycka, neodstranuj "handleException = true"
						_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
					}
				}

				if (handleException == false)
				{
					try
					{
						//CHECK LICENCE
						if (_lastLicenceRequestDateTime < DateTime.Now)
						{
							// The licence check runs once a minute; the first run is 10 seconds
							// after Open.
							_lastLicenceRequestDateTime = DateTime.Now.AddMinutes(1);

							if (_connection == null)
							{
								_connection = new SqlConnection(_connectionString);
								_connection.Open();
							}

							if (_cmdSelect == null)
							{
								_cmdSelect = new SqlCommand();
								_cmdSelect.Connection = _connection;
								_cmdSelect.CommandType = CommandType.Text;
							}

							// Starts true; any Deny below, or Trasy rows while no controller is
							// allowed for VIS, turns it false.
							bool allowModule = true;

							if (OnLicenceRequest != null)
							{
								int version = 0;
								SqlDataReader r;
								bool cfgTableExist = false;

								_cmdSelect.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";

								r = _cmdSelect.ExecuteReader();

								if (r.Read())
								{
									version = r.GetInt32(0);
								}

								r.Close();

								// The time and attendance licence check runs only when the
								// Dochazka_Cfg user table exists.
								_cmdSelect.CommandText = "select name from sysobjects where name = 'Dochazka_Cfg' and type = 'U'";

								r = _cmdSelect.ExecuteReader();

								if (r.Read())
								{
									cfgTableExist = true;
								}

								r.Close();

								if (cfgTableExist)
								{
									// Before version 14 RidiciModuly has no Priznaky column, so
									// every controller with Dochazka_Cfg rows is asked.
									if (version < 14)
									{
										_cmdSelect.CommandText = "select distinct HWRidiciModul, Pocet = count(HWSitovyModul) from Dochazka_Cfg group by HWRidiciModul";
									}
									else
									{
										_cmdSelect.CommandText = @"select distinct D.HWRidiciModul, Pocet = count(D.HWSitovyModul)
 from
  Dochazka_Cfg D
  left join RidiciModuly R on (R.HWRidiciModul = D.HWRidiciModul)
 where
  R.Priznaky = 0
 group by
  D.HWRidiciModul";
									}

									r = _cmdSelect.ExecuteReader();

									while (r.Read())
									{
										// DeviceID 0 asks for the licence of the whole controller.
										LicenceRequestEventArgs args = new LicenceRequestEventArgs(r.GetInt32(0), 0, LicenceRequestType.TA);
										OnLicenceRequest(this, args);

										if (args.RequestResult == LicenceRequestResult.Deny)
										{
											allowModule = false;
											_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - licence violation: Use of the Time & Attendance module is not allowed on the device with ID = {0}.", args.SystemID)));
										}
									}

									r.Close();
								}

								// Per-reader checks for Flags 1 controllers need version 22 or
								// later.
								if (cfgTableExist && version > 21)
								{
									_cmdSelect.CommandText = @"select D.HWRidiciModul, D.HWSitovyModul
 from
  Dochazka_Cfg D
  left join RidiciModuly R on (R.HWRidiciModul = D.HWRidiciModul)
 where
  R.Priznaky = 1
";
									r = _cmdSelect.ExecuteReader();

									while (r.Read())
									{
										LicenceRequestEventArgs args = new LicenceRequestEventArgs(r.GetInt32(0), r.GetInt32(1), LicenceRequestType.TA);
										OnLicenceRequest(this, args);

										if (args.RequestResult == LicenceRequestResult.Deny)
										{
											allowModule = false;
											_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - licence violation: Use of the Time & Attendance module is not allowed on the device with System ID = {0} and Device ID = {1}.", args.SystemID, args.DeviceID)));
										}
									}

									r.Close();
								}

								bool cfgTableExist2 = false;
								bool deviceFound = false;

								// Visitors licence: if Trasy has any row, at least one controller
								// must be licensed for Gprc, otherwise the module flag is cleared.
								_cmdSelect.CommandText = "select top(1) IDTrasa from Trasy";

								// ExecuteScalar returns null for an empty Trasy, so cfgTableExist2
								// is true only when at least one row exists.
								object co = _cmdSelect.ExecuteScalar();

								if (co is int)
								{
									cfgTableExist2 = true;
								}

								_cmdSelect.CommandText = "select HWRidiciModul from RidiciModuly";

								r = _cmdSelect.ExecuteReader();

								while (r.Read())
								{
									LicenceRequestEventArgs args = new LicenceRequestEventArgs(r.GetInt32(0), 0, LicenceRequestType.VIS);
									OnLicenceRequest(this, args);

									// One allowed controller is enough; the loop stops at the
									// first one.
									if (args.RequestResult == LicenceRequestResult.Allow)
									{
										deviceFound = true;
										break;
									}
								}

								r.Close();

								if (!deviceFound)
								{
									if (cfgTableExist2)
									{
										allowModule = false;
										_logFile.Add(new APS400LogItem(EventLevel.Error, this, "System database - licence violation: Use of the Visitors module is not allowed on any device."));
									}
								}
							}

							// Moduly is set to 1 only when no licence request was denied; with no
							// OnLicenceRequest handler it is always 1.
							if (allowModule)
							{
								// Updates Moduly when the row exists and inserts it otherwise; the
								// value is 1 here.
								_cmdSelect.CommandText = "if (exists(select Hodnota from Promenne where Nazev='Moduly'))\r\nbegin\r\nupdate Promenne set Hodnota=1 where Nazev='Moduly'\r\nend\r\nelse\r\nbegin\r\ninsert into Promenne (Nazev, Hodnota) values ('Moduly',1)\r\nend";
								_cmdSelect.ExecuteNonQuery();
							}
							else
							{
								_cmdSelect.CommandText = "if (exists(select Hodnota from Promenne where Nazev='Moduly'))\r\nbegin\r\nupdate Promenne set Hodnota=0 where Nazev='Moduly'\r\nend\r\nelse\r\nbegin\r\ninsert into Promenne (Nazev, Hodnota) values ('Moduly',0)\r\nend";
								_cmdSelect.ExecuteNonQuery();
							}
						}
					}
					catch (Exception e)
					{
						handleException = true;
						// Pools are cleared in addition to the shared connection being dropped at
						// the end of the pass.
						SqlConnection.ClearAllPools();
						_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
					}
				}

				// The tour step runs on every pass, even after an earlier step failed and even if
				// _connection is null, in which case it throws and is logged.
				try
				{
					int version = 0;

					SqlCommand command = new SqlCommand();
					// Runs on the shared connection, which may be null here after a failure
					// earlier in the pass.
					command.Connection = _connection;
					command.CommandType = CommandType.Text;

					command.CommandText = "select Hodnota from Promenne where Nazev = 'Verze'";
					object o = command.ExecuteScalar();

					if (o != null)
					{
						version = (int)o;
					}

					// The guard tour tables are used from version 26 on.
					if (version > 25)
					{
						DateTime now = DateTime.Now;

						// Tour deadlines use the database server clock, falling back to the local
						// clock when the procedure returns nothing.
						command.CommandText = "gtServerDateTime";
						command.CommandType = CommandType.StoredProcedure;

						object serverDateTime = command.ExecuteScalar();

						if (serverDateTime != null)
						{
							now = (DateTime)serverDateTime;
						}

						// Tour id and start time pairs are collected first, so the data reader is
						// closed before the updates run on the same connection.
						List<KeyValuePair<int, DateTime>> startTourChangeState = new List<KeyValuePair<int, DateTime>>();

						command.CommandType = CommandType.Text;
						// Tours in state 0 whose warning time has passed but whose start is still
						// ahead move to state 1 (start alert).
						command.CommandText = "select IdObchuzka, Zacatek from gtObchuzka where Stav = 0 and Upozorneni < GETDATE() and Zacatek > GETDATE() and (Priznaky & 0x01) = 0x00";

						SqlDataReader r = command.ExecuteReader();

						while (r.Read())
						{
							startTourChangeState.Add(new KeyValuePair<int, DateTime>(r.GetInt32(0), r.GetDateTime(1)));
						}

						r.Close();

						// Each changed tour gets its state update and a log line, then one
						// gtSaveAkce call below.
						if (startTourChangeState.Count > 0)
						{
							command.CommandType = CommandType.Text;
							command.CommandText = "update gtObchuzka set Stav = 1 where IdObchuzka = @IdObchuzka";

							command.Parameters.AddWithValue("@IdObchuzka", 0);

							foreach (KeyValuePair<int, DateTime> kvp in startTourChangeState)
							{
								command.Parameters["@IdObchuzka"].Value = kvp.Key;
								command.ExecuteNonQuery();

								_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}) status changed to \"Start alert\".", kvp.Key)));
							}

							command.Parameters.Clear();
							
							command.CommandType = CommandType.StoredProcedure;
							command.CommandText = "gtSaveAkce";

							// gtSaveAkce is called with IdAkce 0 for each tour, with Stav 2, Typ
							// 1, MinCas the server time and MaxCas the tour start.
							command.Parameters.AddWithValue("@IdAkce", 0); 
							command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
							command.Parameters.AddWithValue("@Id_Obchuzka", 0);
							command.Parameters.AddWithValue("@Id_KontrolniBod", DBNull.Value);
							command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
							command.Parameters.AddWithValue("@MinCas", DBNull.Value);
							command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
							command.Parameters.AddWithValue("@Stav", 2);
							command.Parameters.AddWithValue("@Typ", 1);
							command.Parameters.AddWithValue("@Poznamka", string.Empty);
							command.Parameters.AddWithValue("@Priznaky", 0);
							command.Parameters.AddWithValue("@Poradi", DBNull.Value);
							command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);							

							foreach (KeyValuePair<int, DateTime> kvp in startTourChangeState)
							{
								command.Parameters["@Id_Obchuzka"].Value = kvp.Key;
								command.Parameters["@MinCas"].Value = now;
								command.Parameters["@MaxCas"].Value = kvp.Value;

								command.ExecuteNonQuery();
							}

							command.Parameters.Clear();							
						}

						//STOP TOUR IF NOT STARTED IN TIME
						List<int> stopTourChangeState = new List<int>();

						command.Parameters.Clear();
						command.CommandType = CommandType.Text;
						// Tours in state 0 or 1 whose start time has passed without starting move
						// to state 2 (not started in time).
						command.CommandText = "select IdObchuzka from gtObchuzka where (Stav = 0 or Stav = 1) and Zacatek < GETDATE() and (Priznaky & 0x01) = 0x00";

						r = command.ExecuteReader();

						while (r.Read())
						{
							stopTourChangeState.Add(r.GetInt32(0));
						}

						r.Close();

						if (stopTourChangeState.Count > 0)
						{
							command.Parameters.Clear();
							command.CommandType = CommandType.Text;
							command.CommandText = "update gtObchuzka set Stav = 2 where IdObchuzka = @IdObchuzka";
							command.Parameters.AddWithValue("@IdObchuzka", 0);

							foreach (int value in stopTourChangeState)
							{
								command.Parameters["@IdObchuzka"].Value = value;
								command.ExecuteNonQuery();

								_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}) status changed to \"Not started in time\".", value)));
							}

							command.Parameters.Clear();							
							
							command.CommandType = CommandType.StoredProcedure;
							command.CommandText = "gtSaveAkce";

							// Tours not started in time get an action with Stav 3, Typ 7 and
							// MinCas the server time.
							command.Parameters.AddWithValue("@IdAkce", 0);
							command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
							command.Parameters.AddWithValue("@Id_Obchuzka", 0);
							command.Parameters.AddWithValue("@Id_KontrolniBod", DBNull.Value);
							command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
							command.Parameters.AddWithValue("@MinCas", DBNull.Value);
							command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
							command.Parameters.AddWithValue("@Stav", 3);
							command.Parameters.AddWithValue("@Typ", 7);
							command.Parameters.AddWithValue("@Poznamka", string.Empty);
							command.Parameters.AddWithValue("@Priznaky", 0);
							command.Parameters.AddWithValue("@Poradi", DBNull.Value);
							command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);							

							foreach (int value in stopTourChangeState)
							{
								command.Parameters["@Id_Obchuzka"].Value = value;
								command.Parameters["@MinCas"].Value = now;
								command.ExecuteNonQuery();
							}

							command.Parameters.Clear();							
						}

						//TOURS PROCESSING
						List<List<object>> tours = new List<List<object>>();

						command.Parameters.Clear();
						command.CommandType = CommandType.Text;
						// States 3 and 5 are running tours; state 5 is set below when a running
						// tour has at least one missed checkpoint.
						command.CommandText = "select IdObchuzka, Typ, Id_Trasa, MaxCas, Priznaky from gtObchuzka where (Stav = 3 or Stav = 5) and (Priznaky & 0x01) = 0x00";

						r = command.ExecuteReader();

						// Each tour is kept as an object list with id, type, route id, MaxCas in
						// seconds and flags, used below as indexes 0..4.
						while (r.Read())
						{
							List<object> data = new List<object>();
							data.Add(r.GetInt32(0)); //IdObchuzka
							data.Add(r.GetInt32(1)); //Typ
							data.Add(r.GetInt32(2)); //IdTrasa
							data.Add(r.GetInt32(3)); //MaxCas
							data.Add(r.GetInt32(4)); //Priznaky

							tours.Add(data);
						}

						r.Close();

						// Tour id and missed action id pairs, added for tours where no pending
						// action has a time window.
						List<KeyValuePair<int, int>> stopPoint = new List<KeyValuePair<int, int>>();

						foreach (List<object> tour in tours)
						{
							//CHECKPOINT ACTIONS
							List<List<object>> checkpoints = new List<List<object>>();

							command.Parameters.Clear();
							command.CommandType = CommandType.Text;
							// Typ 3 actions are the checkpoint actions of the tour.
							command.CommandText = "select IdAkce, Id_KontrolniBod, MaxCas, Stav, IsNull(Id_Osoba, 0) from gtAkce where Typ = 3 and Id_Obchuzka = @Id_Obchuzka";
							command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);

							r = command.ExecuteReader();

							while (r.Read())
							{
								List<object> data = new List<object>();
								data.Add(r.GetInt32(0)); //IdAkce
								data.Add(r.GetInt32(1)); //Id_KontrolniBod

								// A NULL MaxCas is stored as DateTime.MaxValue.
								if (r.IsDBNull(2))
								{
									data.Add(DateTime.MaxValue);
								}
								else
								{
									data.Add(r.GetDateTime(2)); //MaxCas
								}
								
								data.Add(r.GetInt32(3)); //Stav
								data.Add(r.GetInt32(4)); //Id_Osoba

								checkpoints.Add(data);
							}

							r.Close();

							// A running tour with no checkpoint actions yet gets them created here
							// from its route; later passes take the active-tour branch.
							if (checkpoints.Count == 0)
							{
								// The route's checkpoints are read in the order returned by
								// gtGetKontrolniBody_Trasa, which sets the Poradi order below.
								List<List<object>> routeCheckpoints = new List<List<object>>();

								command.Parameters.Clear();
								command.CommandType = CommandType.StoredProcedure;
								command.CommandText = "gtGetKontrolniBody_Trasa";

								command.Parameters.AddWithValue("@IdTrasa", (int)tour[2]);

								r = command.ExecuteReader();

								while (r.Read())
								{
									List<object> data = new List<object>();

									// Columns used: 0 the checkpoint id and 4 the text stored as
									// Poznamka.
									data.Add(r.GetInt32(0));
									data.Add(r.GetString(4));

									routeCheckpoints.Add(data);
								}

								r.Close();

								if (routeCheckpoints.Count == 0)
								{
									// A route with no checkpoints finishes the tour at once (state
									// 4).
									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									command.CommandText = "update gtObchuzka set Stav = 4 where IdObchuzka = @IdObchuzka";
									command.Parameters.AddWithValue("@IdObchuzka", (int)tour[0]);
									command.ExecuteNonQuery();

									command.Parameters.Clear();
									command.CommandType = CommandType.StoredProcedure;
									command.CommandText = "gtSaveAkce";

									command.Parameters.AddWithValue("@IdAkce", 0);
									command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
									command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);
									command.Parameters.AddWithValue("@Id_KontrolniBod", DBNull.Value);
									command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
									command.Parameters.AddWithValue("@MinCas", DBNull.Value);
									command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
									command.Parameters.AddWithValue("@Stav", 2);
									command.Parameters.AddWithValue("@Typ", 4);
									command.Parameters.AddWithValue("@Poznamka", string.Empty);
									command.Parameters.AddWithValue("@Priznaky", 0);
									command.Parameters.AddWithValue("@Poradi", DBNull.Value);
									command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);	

									command.ExecuteNonQuery();

									_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}) status changed to \"Finished\" (no checkpoints assigned).", (int)tour[0])));
								}
								else
								{
									// Timing values in seconds from gtGetTrasa columns 3..6; they
									// stay 0 when no route row comes back.
									int delayMinCas = 0;
									int delayMaxCas = 0;

									int startDelayMinCas = 0;
									int startDelayMaxCas = 0;

									command.Parameters.Clear();
									command.CommandType = CommandType.StoredProcedure;
									command.CommandText = "gtGetTrasa";

									command.Parameters.AddWithValue("@IdTrasa", (int)tour[2]);

									r = command.ExecuteReader();

									if (r.Read())
									{
										delayMinCas = r.GetInt32(3);
										delayMaxCas = r.GetInt32(4);
										startDelayMinCas = r.GetInt32(5);
										startDelayMaxCas = r.GetInt32(6);
									}

									r.Close();

									// Guards assigned to the tour; with flag 0x02 each gets their
									// own copy of every checkpoint action.
									List<int> tourPerson = new List<int>();

									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									command.CommandText = "select Id_Osoba from gtObchuzkaUzivatel where Id_Obchuzka = @Id_Obchuzka";
									command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);

									r = command.ExecuteReader();

									while (r.Read())
									{
										tourPerson.Add(r.GetInt32(0));
									}

									r.Close();

									// A tour without assigned guards is finished the same way as a
									// route without checkpoints.
									if (tourPerson.Count == 0)
									{
										command.Parameters.Clear();
										command.CommandType = CommandType.Text;
										command.CommandText = "update gtObchuzka set Stav = 4 where IdObchuzka = @IdObchuzka";
										command.Parameters.AddWithValue("@IdObchuzka", (int)tour[0]);
										command.ExecuteNonQuery();

										command.Parameters.Clear();
										command.CommandType = CommandType.StoredProcedure;
										command.CommandText = "gtSaveAkce";

										command.Parameters.AddWithValue("@IdAkce", 0);
										command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
										command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);
										command.Parameters.AddWithValue("@Id_KontrolniBod", DBNull.Value);
										command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
										command.Parameters.AddWithValue("@MinCas", DBNull.Value);
										command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
										command.Parameters.AddWithValue("@Stav", 2);
										command.Parameters.AddWithValue("@Typ", 4);
										command.Parameters.AddWithValue("@Poznamka", string.Empty);
										command.Parameters.AddWithValue("@Priznaky", 0);
										command.Parameters.AddWithValue("@Poradi", DBNull.Value);
										command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);	

										command.ExecuteNonQuery();

										_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}) status changed to \"Finished\" (no guards assigned).", (int)tour[0])));
									}
									else
									{
										command.Parameters.Clear();
										command.CommandType = CommandType.StoredProcedure;
										command.CommandText = "gtSaveAkce";

										// Template for the checkpoint actions: Stav 1 for pending
										// and Typ 3; the branches below fill in checkpoint, order,
										// guard and times.
										command.Parameters.AddWithValue("@IdAkce", 0);
										command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
										command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);
										command.Parameters.AddWithValue("@Id_KontrolniBod", 0);
										command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
										command.Parameters.AddWithValue("@MinCas", DBNull.Value);
										command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
										command.Parameters.AddWithValue("@Stav", 1);
										command.Parameters.AddWithValue("@Typ", 3);
										command.Parameters.AddWithValue("@Poznamka", string.Empty);
										command.Parameters.AddWithValue("@Priznaky", 0);
										command.Parameters.AddWithValue("@Poradi", DBNull.Value);
										command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);	

										// Tour type 2 (random) gives every checkpoint the same
										// window from now to now plus MaxCas seconds; duplicate
										// checkpoint ids on the route are skipped.
										if ((int)tour[1] == 2)
										{
											//Random
											command.Parameters["@MinCas"].Value = now;
											// Example: a MaxCas of 1800 gives every checkpoint the
											// window from now to now plus 30 minutes.
											command.Parameters["@MaxCas"].Value = now.AddSeconds((int)tour[3]);

											List<int> checkpointsIds = new List<int>();

											for (int i = 0; i < routeCheckpoints.Count; i++)
											{
												if (!(checkpointsIds.Contains((int)routeCheckpoints[i][0])))
												{
													checkpointsIds.Add((int)routeCheckpoints[i][0]);
													command.Parameters["@Id_KontrolniBod"].Value = (int)routeCheckpoints[i][0];
													command.Parameters["@Poznamka"].Value = (string)routeCheckpoints[i][1];
													// Poradi is the route position, so a skipped
													// duplicate leaves a gap in the Poradi values.
													command.Parameters["@Poradi"].Value = i;

													// Flag 0x02 creates one action per assigned guard;
													// otherwise one shared action without a guard.
													if (((int)tour[4] & 0x02) == 0x02)
													{
														foreach (int personId in tourPerson)
														{
															command.Parameters["@Id_Osoba"].Value = personId;
															command.ExecuteNonQuery();
														}
													}
													else
													{
														command.ExecuteNonQuery();
													}
												}
											}

											_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}, Type = Random), checkpoints added.", (int)tour[0])));
										}
										else if ((int)tour[1] == 1)
										{
											//Reverse
											for (int i = (routeCheckpoints.Count - 1); i > -1; i--)
											{
												if (i == (routeCheckpoints.Count - 1))
												{
													command.Parameters["@MinCas"].Value = now.AddSeconds(startDelayMinCas);
													// Only the first action gets a time window; the rest
													// get MinCas and MaxCas when the previous checkpoint
													// is scanned. Example: start delays 60 and 300 give
													// MinCas now+60 s and MaxCas now+360 s.
													command.Parameters["@MaxCas"].Value = now.AddSeconds(startDelayMaxCas).AddSeconds(startDelayMinCas);
												}
												else
												{
													command.Parameters["@MinCas"].Value = DBNull.Value;
													command.Parameters["@MaxCas"].Value = DBNull.Value;
												}

												command.Parameters["@Id_KontrolniBod"].Value = (int)routeCheckpoints[i][0];
												command.Parameters["@Poznamka"].Value = (string)routeCheckpoints[i][1];
												// In reverse order Poradi still counts up from 0, so
												// the last route checkpoint gets Poradi 0.
												command.Parameters["@Poradi"].Value = (routeCheckpoints.Count - i - 1);

												if (((int)tour[4] & 0x02) == 0x02)
												{
													foreach (int personId in tourPerson)
													{
														command.Parameters["@Id_Osoba"].Value = personId;
														command.ExecuteNonQuery();
													}
												}
												else
												{
													command.ExecuteNonQuery(); 
												}
											}

											_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}, Type = Reverse), checkpoints added.", (int)tour[0])));
										}
										else
										{
											// Direct
											for (int i = 0; i < routeCheckpoints.Count; i++)
											{
												// Direct tours use the route delays for the first
												// checkpoint. Example: delays 30 and 600 give MinCas
												// now+30 s and MaxCas now+630 s.
												if (i == 0)
												{
													command.Parameters["@MinCas"].Value = now.AddSeconds(delayMinCas);
													command.Parameters["@MaxCas"].Value = now.AddSeconds(delayMaxCas).AddSeconds(delayMinCas);
												}
												else
												{
													command.Parameters["@MinCas"].Value = DBNull.Value;
													command.Parameters["@MaxCas"].Value = DBNull.Value;
												}

												command.Parameters["@Id_KontrolniBod"].Value = (int)routeCheckpoints[i][0];
												command.Parameters["@Poznamka"].Value = (string)routeCheckpoints[i][1];
												command.Parameters["@Poradi"].Value = i;

												if (((int)tour[4] & 0x02) == 0x02)
												{
													foreach (int personId in tourPerson)
													{
														command.Parameters["@Id_Osoba"].Value = personId;
														command.ExecuteNonQuery();
													}
												}
												else
												{
													command.ExecuteNonQuery();
												}
											}

											_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}, Type = Direct), checkpoints added.", (int)tour[0])));
										}
									}
								}
							}
							else
							{
								//ACTIVE TOUR (DETECT MISSED CHECKPOINTS)
								List<List<object>> missedCheckpoints = new List<List<object>>();

								// Pending actions whose MaxCas has passed become missed; the Stav
								// = 1 condition in the update leaves an action confirmed in the
								// meantime unchanged.
								command.Parameters.Clear();
								command.CommandType = CommandType.Text;
								command.CommandText = "update gtAkce set Stav = 3 where IdAkce = @IdAkce and Stav = 1";
								command.Parameters.AddWithValue("@IdAkce", 0);                                

								foreach (List<object> checkpoint in checkpoints)
								{
									// Checkpoints without a MaxCas were stored as
									// DateTime.MaxValue, so they are never marked missed.
									if ((DateTime)checkpoint[2] < now && (int)checkpoint[3] == 1)
									{
										missedCheckpoints.Add(checkpoint);
										command.Parameters["@IdAkce"].Value = (int)checkpoint[0];
										command.ExecuteNonQuery();
									}
								}

								if (missedCheckpoints.Count > 0)
								{
									command.Parameters.Clear();
									
									command.CommandType = CommandType.StoredProcedure;
									command.CommandText = "gtSaveAkce";

									// Missed checkpoint action: Stav 3, Typ 6, linked to the
									// missed action through @Id_Akce.
									command.Parameters.AddWithValue("@IdAkce", 0);
									command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
									command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);
									command.Parameters.AddWithValue("@Id_KontrolniBod", DBNull.Value);
									command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
									command.Parameters.AddWithValue("@MinCas", DBNull.Value);
									command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
									command.Parameters.AddWithValue("@Stav", 3);
									command.Parameters.AddWithValue("@Typ", 6);
									command.Parameters.AddWithValue("@Poznamka", string.Empty);
									command.Parameters.AddWithValue("@Priznaky", 0);
									command.Parameters.AddWithValue("@Poradi", DBNull.Value);
									command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);

									foreach (List<object> akce in missedCheckpoints)
									{
										command.Parameters["@Id_Akce"].Value = (int)akce[0];
										command.Parameters["@Id_KontrolniBod"].Value = (int)akce[1];			

										// Id_Osoba 0 comes from IsNull, so shared actions are
										// saved and logged without a user.
										if ((int)akce[4] == 0)
										{
											command.Parameters["@Id_Osoba"].Value = DBNull.Value;
											_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}), checkpoint missing (CheckpointId = {1}).", (int)tour[0], (int)akce[1])));
										}
										else
										{
											command.Parameters["@Id_Osoba"].Value = (int)akce[4];
											_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}), checkpoint missing (CheckpointId = {1}, UserId = {2}).", (int)tour[0], (int)akce[1], (int)akce[4])));
										}

										command.ExecuteNonQuery();
									}

									_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}) \"Alarm\" (checkpoint missing).", (int)tour[0])));
								}

								
								//CHECK IF TOUR IS ENDED
								bool tourIsEnded = false;								

								command.Parameters.Clear();
								command.CommandType = CommandType.Text;
								command.CommandText = "select Count(IdAkce) from gtAkce where Id_Obchuzka = @Id_Obchuzka and (Stav = 1 or Stav = 3)";
								command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);

								o = command.ExecuteScalar();

								// A tour ends when no action is left pending (1) or missed (3).
								if (o != null && (int)o == 0)
								{
									tourIsEnded = true;
									
									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									command.CommandText = "update gtObchuzka set Stav = 4 where IdObchuzka = @IdObchuzka";
									command.Parameters.AddWithValue("@IdObchuzka", (int)tour[0]);
									command.ExecuteNonQuery();

									command.Parameters.Clear();
									command.CommandType = CommandType.StoredProcedure;
									command.CommandText = "gtSaveAkce";

									command.Parameters.AddWithValue("@IdAkce", 0);
									command.Parameters.AddWithValue("@Id_Akce", DBNull.Value);
									command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);
									command.Parameters.AddWithValue("@Id_KontrolniBod", DBNull.Value);
									command.Parameters.AddWithValue("@Id_Osoba", DBNull.Value);
									command.Parameters.AddWithValue("@MinCas", DBNull.Value);
									command.Parameters.AddWithValue("@MaxCas", DBNull.Value);
									command.Parameters.AddWithValue("@Stav", 2);
									command.Parameters.AddWithValue("@Typ", 4);
									command.Parameters.AddWithValue("@Poznamka", string.Empty);
									command.Parameters.AddWithValue("@Priznaky", 0);
									command.Parameters.AddWithValue("@Poradi", DBNull.Value);
									command.Parameters.AddWithValue("@CasPotvrzeni", DBNull.Value);									

									command.ExecuteNonQuery();

									_logFile.Add(new APS400LogItem(EventLevel.Information, this, string.Format("Tour (Id = {0}) status changed to \"Finished\".", (int)tour[0])));
								}

								//UPDATE ALARM STATE OF TOUR (IF IT IS NOT ENDED AND ALL CHEKPOINTS ARE NOT "ALARM" ALREADY)
								if(!tourIsEnded)
								{
									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									// The tour state becomes 3 while no action is missed and 5 as
									// soon as at least one is.
									command.CommandText = "select Count(IdAkce) from gtAkce where Id_Obchuzka = @Id_Obchuzka and (Stav = 3)";
									command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);

									o = command.ExecuteScalar();

									if (o != null)
									{
										if ((int)o == 0)
										{
											command.Parameters.Clear();
											command.CommandType = CommandType.Text;
											command.CommandText = "update gtObchuzka set Stav = 3 where IdObchuzka = @IdObchuzka";
											command.Parameters.AddWithValue("@IdObchuzka", (int)tour[0]);
											command.ExecuteNonQuery();
										}
										else
										{
											command.Parameters.Clear();
											command.CommandType = CommandType.Text;
											command.CommandText = "update gtObchuzka set Stav = 5 where IdObchuzka = @IdObchuzka";
											command.Parameters.AddWithValue("@IdObchuzka", (int)tour[0]);
											command.ExecuteNonQuery(); 
										}
									}
								}

								command.Parameters.Clear();
								command.CommandType = CommandType.Text;
								// ExecuteScalar returns null only when no pending action has a
								// MaxCas.
								command.CommandText = "select IdAkce from gtAkce where Id_Obchuzka = @Id_Obchuzka and (Stav = 1) and MaxCas is not null";
								command.Parameters.AddWithValue("@Id_Obchuzka", (int)tour[0]);

								o = command.ExecuteScalar();

								// When no pending action has a time window, the missed action with
								// the highest Poradi becomes the stop point from which the next
								// window is computed.
								if (o == null)
								{
									int maxPoradi = -1;
									KeyValuePair<int, int> kvp = new KeyValuePair<int, int>(0, 0);

									// Reuses the @Id_Obchuzka parameter set just above.
									command.CommandText = "select IdAkce, Poradi from gtAkce where Id_Obchuzka = @Id_Obchuzka and (Stav = 3) and MaxCas is not null";
									r = command.ExecuteReader();

									while (r.Read())
									{
										if (maxPoradi < r.GetInt32(1))
										{
											maxPoradi = r.GetInt32(1);

											kvp = new KeyValuePair<int,int>((int)tour[0], r.GetInt32(0));
										}
									}

									r.Close();

									// kvp keeps Key 0 when no timed missed action exists, and
									// nothing is added then.
									if(kvp.Key > 0)
									{
										stopPoint.Add(kvp);
									}
								}
							}
						}

						//NEXT CHECKPOINT
						//CIRCLE CHECKPOINTS
						if (checkpointScanEvent != null)
						{
							// The scanned checkpoint is looked up by the controller and device
							// address of the event.
							int checkpointId = 0;

							command.Parameters.Clear();
							command.CommandType = CommandType.Text;
							command.CommandText = "select IdKontrolniBod from gtKontrolniBod where HW_RidiciModul = @HW_RidiciModul and HW_SitovyModul = @HW_SitovyModul";

							command.Parameters.AddWithValue("@HW_RidiciModul", checkpointScanEvent.SystemID);
							command.Parameters.AddWithValue("@HW_SitovyModul", checkpointScanEvent.DeviceID);

							o = command.ExecuteScalar();

							if (o != null)
							{
								checkpointId = (int)o;
							}

							if (checkpointId > 0)
							{
								List<List<object>> checkpoints = new List<List<object>>();

								command.Parameters.Clear();
								command.CommandType = CommandType.Text;
								// Actions are taken in IdAkce order, which matches the order in
								// which they were created for the tour.
								command.CommandText = @"select IdAkce, Id_Obchuzka, IsNull(Id_Osoba, 0), MinCas, Poradi from gtAkce where (Stav = 1 or Stav = 3) and Typ = 3 and Id_KontrolniBod = @Id_KontrolniBod and (MaxCas is not null) order by IdAkce asc";

								command.Parameters.AddWithValue("@Id_KontrolniBod", checkpointId);
								r = command.ExecuteReader();

								while (r.Read())
								{
									List<object> data = new List<object>();
									{
										data.Add(r.GetInt32(0)); //Id Akce
										data.Add(r.GetInt32(1)); //Id Obchuzka
										data.Add(r.GetInt32(2)); //Id osoba
										data.Add(r.GetDateTime(3)); //Cas
										data.Add(r.GetInt32(4)); //Poradi
									}

									checkpoints.Add(data);
								}

								r.Close();

								if (checkpoints.Count > 0)
								{
									int idPerson = 0;

									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									// The card must have Priznaky bit 0x01 clear; an unknown or
									// flagged card gives person 0 and nothing is confirmed.
									command.CommandText = "select IsNull(ID_Osoba, 0) from Karty where Kod = @Kod and (Priznaky & 0x01) = 0x00";

									command.Parameters.AddWithValue("@Kod", checkpointScanEvent.CardString);

									o = command.ExecuteScalar();

									if (o != null)
									{
										idPerson = (int)o;
									}

									if (idPerson > 0)
									{
										foreach (List<object> akce in checkpoints)
										{
											// Guards are read per action, so one scan can confirm
											// actions in several tours that include this guard.
											List<int> personIds = new List<int>();

											command.Parameters.Clear();
											command.CommandType = CommandType.Text;
											command.CommandText = "select Id_Osoba from gtObchuzkaUzivatel where Id_Obchuzka = @Id_Obchuzka";

											command.Parameters.AddWithValue("@Id_Obchuzka", (int)akce[1]);
											r = command.ExecuteReader();

											while (r.Read())
											{
												personIds.Add(r.GetInt32(0));
											}

											r.Close();

											if(personIds.Contains(idPerson))
											{
												bool updateAkce = false;

												// An action is confirmed if it has no guard or
												// belongs to the scanning guard; a guard-bound
												// action advances the schedule only when no pending
												// or missed action with the same Poradi is left for
												// another guard.
												if ((int)akce[2] == 0 || (int)akce[2] == idPerson)
												{
													command.Parameters.Clear();
													command.CommandType = CommandType.Text;
													// Confirmation sets Stav 2, the scanning guard and
													// the database server time.
													command.CommandText = "update gtAkce set Stav = 2, Id_Osoba = @Id_Osoba, Cas = GETDATE() where IdAkce = @IdAkce";

													command.Parameters.AddWithValue("@IdAkce", (int)akce[0]);
													command.Parameters.AddWithValue("@Id_Osoba", idPerson);
													command.ExecuteNonQuery();

													if ((int)akce[2] == 0)
													{
														updateAkce = true;
													}
													else
													{
														command.Parameters.Clear();
														command.CommandType = CommandType.Text;
														command.CommandText = "select IdAkce from gtAkce where Id_Obchuzka = @Id_Obchuzka and Poradi = @Poradi and (Stav = 1 or Stav = 3)";

														command.Parameters.AddWithValue("@Id_Obchuzka", (int)akce[1]);
														command.Parameters.AddWithValue("@Poradi", (int)akce[4]);

														r = command.ExecuteReader();

														if(!r.Read())
														{
															updateAkce = true;
														}

														r.Close();
													}
												}

												if (updateAkce)
												{

													bool checkpointNext = false;

													command.Parameters.Clear();
													command.CommandType = CommandType.Text;
													// The next action is the next pending or missed Typ
													// 3 action of the same tour by IdAkce.
													command.CommandText = "select top(1) IdAkce, MinCas, Id_KontrolniBod, Poradi from gtAkce where IdAkce > @IdAkce and Typ = 3 and (Stav = 1 or Stav = 3) and Id_Obchuzka = @Id_Obchuzka order by IdAkce asc";

													command.Parameters.AddWithValue("@IdAkce", (int)akce[0]);
													command.Parameters.AddWithValue("@Id_Obchuzka", (int)akce[1]);

													r = command.ExecuteReader();

													int nextIdAkce = 0;
													int nextIdKontrolniBod = 0;
													int nextPoradi = 0;

													if (r.Read())
													{
														// Only a next action that still has no time window
														// gets one; if it already has one nothing changes.
														if (r.IsDBNull(1)) //cas neni nastaven
														{
															nextIdAkce = r.GetInt32(0);
															nextIdKontrolniBod = r.GetInt32(2);
															nextPoradi = r.GetInt32(3);
														}
														
														checkpointNext = true;
													}

													r.Close();

													// A next action that already has a time window keeps
													// it; only one without MinCas gets a new window.
													if (checkpointNext && nextIdAkce > 0)
													{
														//Aktualizace casu akce
														int minCas = -1;
														int maxCas = 0;

														command.Parameters.Clear();
														command.CommandType = CommandType.StoredProcedure;
														// gtGetCasPresunu gives the timing between the
														// scanned and the next checkpoint in columns 5 and
														// 6; when it returns no row, minCas stays -1 and
														// nothing is updated.
														command.CommandText = "gtGetCasPresunu";

														command.Parameters.AddWithValue("@Id_KontrolniBodOd", checkpointId);
														command.Parameters.AddWithValue("@Id_KontrolniBodDo", nextIdKontrolniBod);

														r = command.ExecuteReader();

														if (r.Read())
														{
															minCas = r.GetInt32(5);
															maxCas = r.GetInt32(6);
														}
														else
														{
															_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Distance not found, start checkpoint Id = {0}, stop checkpoint Id = {1}.", checkpointId, nextIdKontrolniBod)));
														}

														r.Close();

														if (minCas > -1)
														{
															// Window for the next checkpoint starts after the
															// travel time minCas and lasts maxCas more seconds,
															// e.g. 120 and 60 give now+120 s to now+180 s.
															DateTime minCasDT = now.AddSeconds(minCas);
															DateTime maxCasDT = minCasDT.AddSeconds(maxCas);

															command.Parameters.Clear();
															command.CommandType = CommandType.Text;
															// Every action of the tour with the next Poradi is
															// updated, so per-guard copies of that checkpoint
															// share the new window.
															command.CommandText = "update gtAkce set Cas = GETDATE(), MinCas = @MinCas, MaxCas = @MaxCas where Id_Obchuzka = @IdObchuzka and Poradi = @Poradi";

															command.Parameters.AddWithValue("@IdObchuzka", (int)akce[1]);
															command.Parameters.AddWithValue("@Poradi", nextPoradi);
															command.Parameters.AddWithValue("@MinCas", minCasDT);
															command.Parameters.AddWithValue("@MaxCas", maxCasDT);

															command.ExecuteNonQuery();
														}
													}
												}
											}
										}
									}
								}
							}
						}			
						
						// Only the first stop point found in this pass is processed.
						if (stopPoint.Count > 0)
						{
							// Same next-action lookup as for a scan, but starting from the missed
							// action chosen as stop point.
							bool checkpointNext = false;

							command.Parameters.Clear();
							command.CommandType = CommandType.Text;
							command.CommandText = "select top(1) IdAkce, MinCas, Id_KontrolniBod, Poradi from gtAkce where IdAkce > @IdAkce and Typ = 3 and (Stav = 1 or Stav = 3) and Id_Obchuzka = @Id_Obchuzka order by IdAkce asc";

							command.Parameters.AddWithValue("@IdAkce", stopPoint[0].Value);
							command.Parameters.AddWithValue("@Id_Obchuzka", stopPoint[0].Key);

							r = command.ExecuteReader();

							int nextIdAkce = 0;
							int nextIdKontrolniBod = 0;
							int nextPoradi = 0;

							if (r.Read())
							{
								if (r.IsDBNull(1)) //cas neni nastaven
								{
									nextIdAkce = r.GetInt32(0);
									nextIdKontrolniBod = r.GetInt32(2);
									nextPoradi = r.GetInt32(3);
								}

								checkpointNext = true;
							}

							r.Close();

							if (checkpointNext && nextIdAkce > 0)
							{
								//Aktualizace casu akce
								int checkPointId = 0;

								command.Parameters.Clear();
								// The starting checkpoint for the timing lookup is the missed
								// action's checkpoint.
								command.CommandText = "select Id_KontrolniBod from gtAkce where IdAkce = @IdAkce";
								command.Parameters.AddWithValue("@IdAkce", stopPoint[0].Value);

								o = command.ExecuteScalar();

								if (o != null)
								{
									checkPointId = (int)o;
								}

								int minCas = -1;
								int maxCas = 0;

								command.Parameters.Clear();
								command.CommandType = CommandType.StoredProcedure;
								command.CommandText = "gtGetCasPresunu";

								command.Parameters.AddWithValue("@Id_KontrolniBodOd", checkPointId);
								command.Parameters.AddWithValue("@Id_KontrolniBodDo", nextIdKontrolniBod);

								r = command.ExecuteReader();

								if (r.Read())
								{
									minCas = r.GetInt32(5);
									maxCas = r.GetInt32(6);
								}
								else
								{
									_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Distance not found, start checkpoint Id = {0}, stop checkpoint Id = {1}.", checkPointId, nextIdKontrolniBod)));
								}

								r.Close();

								// The window starts from the server time of this pass, not from
								// the time of the miss.
								if (minCas > -1)
								{
									DateTime minCasDT = now.AddSeconds(minCas);
									DateTime maxCasDT = minCasDT.AddSeconds(maxCas);

									command.Parameters.Clear();
									command.CommandType = CommandType.Text;
									command.CommandText = "update gtAkce set Cas = GETDATE(), MinCas = @MinCas, MaxCas = @MaxCas where Id_Obchuzka = @IdObchuzka and Poradi = @Poradi";

									command.Parameters.AddWithValue("@IdObchuzka", stopPoint[0].Key);
									command.Parameters.AddWithValue("@Poradi", nextPoradi);
									command.Parameters.AddWithValue("@MinCas", minCasDT);
									command.Parameters.AddWithValue("@MaxCas", maxCasDT);

									command.ExecuteNonQuery();
								}
							}		
						}
					}
				}
				catch (Exception e)
				{
					handleException = true;
					_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
				}

				if (handleException)
				{
					try
					{
						// Closes the shared connection only when it is not already closed.
						if (_connection != null)
						{
							if (_connection.State != ConnectionState.Closed)
							{
								_connection.Close();
							}
						}
					}
					catch (ThreadAbortException)
					{
						return;
					}
					finally
					{
						// The finally block also runs on abort, so the connection and every cached
						// command are cleared together.
						_connection = null;
						_cmdSPInsertArchiv = null;
						_cmdSPGetExpCards_N = null;
						_cmdSPAccessExpired = null;
						_cmdSelect = null;
					}
				}

				// With no connection the loop waits a second and clears pools before retrying;
				// with queued events it spins fast (10 ms), otherwise 150 ms.
				if (_connection == null)
				{
					// Also waits here when Open never connected and no event or expiration check
					// has created a connection yet.
					Thread.Sleep(1000);
					SqlConnection.ClearAllPools();
				}
				else if (eventsCount > 0)
				{
					Thread.Sleep(10);
				}
				else
				{
					Thread.Sleep(150);
				}

				// Stop completes only when the queue is empty; Close waits up to 5 s for that and
				// then aborts the thread.
				if (_stop)
				{
					if (_events.Count == 0)
					{
						_stopped = true;
						return;
					}
				}
			}
		}

		public void ReloadCameraServerConfiguration()
		{
			// Close and Open are tried separately, so a failed close still allows a reopen;
			// nothing happens before Open created the camera server or after Close cleared it.
			if (_cameraServer != null)
			{
				try
				{
					_cameraServer.Close();
				}
				catch (Exception e)
				{
					_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
				}

				try
				{
					_cameraServer.Open();
				}
				catch (Exception e)
				{
					_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
				}
			}
		}

		/// <summary>
		/// Stores a module configuration; a return value 0 means the module was not found and is
		/// only logged.
		/// </summary>
		public void SaveDeviceConfiguration(int systemId, int moduleId, byte[] data)
		{
			try
			{
				SqlConnection connection = new SqlConnection(_connectionString);
				SqlCommand command = new SqlCommand();
				command.Connection = connection;

				command.CommandText = "SaveSitovyModulKonfigurace";
				command.CommandType = CommandType.StoredProcedure;

				// The return value parameter is declared first and read back after execution to
				// detect an unknown module.
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int)).Direction = ParameterDirection.ReturnValue;
				command.Parameters.AddWithValue("@HWRidiciModul", systemId);
				command.Parameters.AddWithValue("@HWSitovyModul", moduleId);
				command.Parameters.AddWithValue("@Konfigurace", data);

				connection.Open();
				command.ExecuteNonQuery();

				if ((int)command.Parameters["@RETURN_VALUE"].Value == 0)
				{
					_logFile.Add(new APS400LogItem(EventLevel.Warning, this, string.Format("Connected module (SystemId = {0}, HWAddress = {1}) was not found in the database.", systemId, moduleId)));
				}

				connection.Close();
			}
			catch (Exception e)
			{
				_logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("System database - exception: {0}", e.Message)));
			}
		}
	}
}
