/*
 * Holds the app's shared state as static members and drives two things: the Bluetooth LE
 * connection to a helmet device, and a Realm store of one user's settings plus per-session stats
 * rows. The constructor opens Realm, loads the first stored user or creates a default one, shows a
 * connection splash, and starts scanning. DeviceFound lists devices whose name contains "TOPSPIN"
 * and may auto-connect through ConnectNewDevice. ConnectNewDevice loads characteristics via
 * SetupServices, then starts a battery polling loop and a connection watchdog that hands a dropped
 * link to a reconnection path or to DisconnectEvent. The session paging methods group StatsData
 * rows by SessionNumber, up to 50 sessions per page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;
using System.Collections.ObjectModel;
using Plugin.BLE;
using Acr.UserDialogs;
using SimpleAudio;

using Realms;
using Realms.Exceptions;

namespace TopSpinApp
{
	public partial class App : Application
	{
		/// <summary>
		/// Set once from the constructor arguments and exposed through DeviceDPI and
		/// DeviceFontScale.
		/// </summary>
		private static float _deviceDPI = 0;
		private static float _fontScale = 0;

		/// <summary>
		/// Assigned in SetupBluetooth; scanning, connecting and disconnecting all go through it, so
		/// SetupBluetooth has to run before any of them.
		/// </summary>
		private static IAdapter _activeAdapter;
		private static bool _bleOn;
		private static bool _alreadyPaired;
		private static bool _connectionFailed;
		/// <summary>
		/// One entry per DisplayName, because DeviceFound skips names already present. Removing an
		/// entry is what lets a rediscovered device pass that duplicate check again.
		/// </summary>
		public static ObservableCollection<BTListData> _deviceList = new ObservableCollection<BTListData>();
		/// <summary>
		/// Replaced by the entry passed to ConnectNewDevice after a successful connect. The
		/// reconnection and disconnect paths set its Device to null instead of replacing the
		/// object.
		/// </summary>
		public static BTListData ConnectedDevice = new BTListData();
		/// <summary>
		/// Counts connect retries after GATT error 133; a successful SetupServices resets it to 0.
		/// </summary>
		private static int _newConnectAttemps = 0;

		/// <summary>
		/// Written to characteristic index 2 by BeginSession; the stop message below is written to
		/// the same characteristic by StopData.
		/// </summary>
		private static readonly byte[] RoutineStartMessage = new byte[] { 0x01 };
		private static readonly byte[] RoutineStopMessage = new byte[] { 0x02 };

		/// <summary>
		/// On Android this holds the characteristics of service index 2. On iOS each setup appends
		/// a list to iOSCharList, and iOSCharIdx points at the newest one.
		/// </summary>
		public static IList<ICharacteristic> _characteristics;
		public static List<IList<ICharacteristic>> iOSCharList = new List<IList<ICharacteristic>>();
		/// <summary>
		/// Starts at -1 so the first iOS SetupServices raises it to 0, the index of the first list
		/// it adds.
		/// </summary>
		public static int iOSCharIdx = -1;
		public static IList<ICharacteristic> _batteryChars;
		public static IList<IService> servicesT;

		/// <summary>
		/// False from the start of ConnectNewDevice or DisconnectDevices until SetupServices has
		/// loaded characteristics; FinishConnectSplash keeps polling while it is false.
		/// </summary>
		private static bool _btSetupFinished = false;

		private static bool _connected = false;
		private static bool _dataSubscribed = false;
		private static int _batteryLevel = 0;
		private static string _connectedDeviceName;
		public static string ConnectedDeviceString = "";

		private static UserData _activeUser;
		private static Realm _realm;

		/// <summary>
		/// While true, ConnectNewDevice skips the disconnect-and-wait step and shortens the scan
		/// timeout instead; the first successful connect clears it.
		/// </summary>
		public static bool FirstConnection = true;
		/// <summary>
		/// True while ConnectionSplash is the main page; SetMainApplication clears it.
		/// </summary>
		public static bool _connectSplashShown = true;
		/// <summary>
		/// Only the first named TopSpin device seen goes through the splash decision in
		/// DeviceFound; later ones are only auto-connected when they match the saved device name.
		/// </summary>
		private static bool _firstDeviceFound = false;
		private static bool _lastDeviceNotFound = false;

		private static string _initialNameKey;
		private static bool _noUserData;

		private static bool _savedDeviceNotFound;

		/// <summary>
		/// Measures time since the last activity reset; created in the constructor and polled by
		/// CheckIdleTimer.
		/// </summary>
		private static Stopwatch IdleTimer;
		private static List<UserData> userList = new List<UserData>();

		public static bool FirstRun = false;
		public static bool PerformAutoConnect = true;
		public static bool FirstBattLevel = true;

		/// <summary>
		/// Counts battery read attempts since the last connect. ReadBatteryLevel escalates a failed
		/// read to DisconnectEvent only once this exceeds 2.
		/// </summary>
		private static int BatteryReadCnt = 0;
		/// <summary>
		/// Number of pending LoadingTimer callbacks. LoadingTimer acts only when it is the last one
		/// pending, that is, when the count is 1.
		/// </summary>
		private static int ReconnectTimersRunning = 0;
		/// <summary>
		/// -1 means no session number has been derived yet; the constructor replaces it with the
		/// next free number, or 1.
		/// </summary>
		private static int _currentSessionNumber = -1;
		public static bool TrainPageShown = false;
		public static bool SkipClicked = false;

		private static bool _updateStatsTitle = false;
		private static string _newStatsTitle = "";

		private static bool noteBoolUpdate = false;

		private static bool AutoReconnectSet = true;

		/// <summary>
		/// Opening a database stored with a lower version runs the migration callback, which sets
		/// noteBoolUpdate.
		/// </summary>
		private static ulong CurrentSchemaVersion = 5;

		public static bool isCW = false;
		private static bool AppLoaded = false;

		/// <summary>
		/// Set at the start of a reconnection. LoadingTimer stops and resets ReconnectTimer when
		/// the reconnection window runs out.
		/// </summary>
		public static bool ReconnectionInProgress = false;
		public static Stopwatch ReconnectTimer = new Stopwatch();
		public static bool SubtractReconnectTimer = false;
		public static bool ReconnectTimerRunning = false;
		public static bool ReconnectSetupFinished = false;
		public static bool RedoSetupOnce = false;

		/// <summary>
		/// LastSessionIdx is the index, in the newest-first row list, where the last page stopped.
		/// LastSessionReturned is the SessionNumber of that page's last grouped entry, whose rows
		/// the next page skips.
		/// </summary>
		public static int LastSessionIdx = 0;
		public static int LastSessionReturned = 0;
		public static bool StatsPageShown = false;
		public static bool LastSessionDisplayed = false;
		public static bool FirstSessionDisplayed = false;

		public static int LastSessionIndexUsed = 0;
		/// <summary>
		/// SessionNumbers that ended pages fetched forward, without duplicates.
		/// </summary>
		public static List<int> LastSessionsReturned = new List<int>();

		public static bool SessionDeleted = false;

		/// <summary>
		/// ConnEvent is raised after an auto-connect from DeviceFound. BatteryLevelUpdate is raised
		/// on the first positive battery read and on disconnects. ReconnectUpdate is raised by
		/// ReconnectionDone on Android while the train page is shown.
		/// </summary>
		public delegate void ConnEventHandler(EventArgs e);
		public static event ConnEventHandler ConnEvent;
		public delegate void BatteryLevelHandler(EventArgs e);
		public static event BatteryLevelHandler BatteryLevelUpdate;
		public delegate void ReconnectHandler(EventArgs e);
		public static event ReconnectHandler ReconnectUpdate;

		public App(float dpiIn, float fontIn)
		{
			InitializeComponent();

			_deviceDPI = dpiIn;
			_fontScale = fontIn;

			try
			{
				// The migration callback copies no data. It only records that the stored version
				// was older, so UpdateNoteBool can backfill HasNotes once the Realm is open.
				var config = new RealmConfiguration
				{
					SchemaVersion = CurrentSchemaVersion,
					MigrationCallback = (migration, oldVersion) =>
					{
						if (oldVersion < CurrentSchemaVersion)
						{
							noteBoolUpdate = true;
						}
					}
				};

				// Entries and SessionEntries are Realm query results over all UserData and
				// StatsData objects.
				_realm = Realm.GetInstance(config);
				Entries = _realm.All<UserData>();
				SessionEntries = _realm.All<StatsData>();

				if(noteBoolUpdate)
				{
					UpdateNoteBool();
				}

				// The next session number is the highest stored one plus 1; stored sessions 3, 7
				// and 7 give 8. An empty store leaves -1, which the check below turns into 1.
				if (SessionEntries != null && SessionEntries.Count() > 0)
				{
					CurrentSessionNumber = SessionEntries.Max(x => x.SessionNumber);
					CurrentSessionNumber += 1;
				}
			}
			catch (RealmMigrationNeededException)
			{ }
			catch (Exception ex)
			{
			}
			
			if (CurrentSessionNumber == -1)
			{
				CurrentSessionNumber = 1;
			}

			if (Entries != null)
			{
				userList = Entries.ToList<UserData>();
			}

			// Only the first stored user is used; with none, a default user is created and saved.
			if (userList.Count > 0)
			{
				ActiveUser = userList[0];
			}
			else
			{
				NewUserData();
			}

			// userList is only needed during startup.
			userList = null;

			IdleTimer = new Stopwatch();
			// A default token until ConnectNewDevice creates a cancellable one.
			ConnectCancel = new CancellationToken();
			
			try
			{
				// SetupBluetooth contains no await, so ActiveAdapter is assigned before
				// ScanForDevices uses it.
				if (!AppLoaded)
				{
					SetMainPage();
					SetupBluetooth();
					ScanForDevices();
				}
				else
				{
					SetMainApplication();
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static IEnumerable<UserData> Entries { get; private set; }
		public static IEnumerable<StatsData> SessionEntries { get; private set; }

		/// <summary>
		/// Sets HasNotes on every row that shares a SessionNumber with any row carrying non-empty
		/// Notes, all in one transaction. For example, if only one of three session-4 rows has
		/// Notes, all three get HasNotes. An exception disposes the transaction without committing
		/// it.
		/// </summary>
		private static void UpdateNoteBool()
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					foreach (var s in SessionEntries)
					{
						if (!string.IsNullOrEmpty(s.Notes))
						{
							foreach (var item in SessionEntries.Where(f => f.SessionNumber == s.SessionNumber))
							{
								item.HasNotes = true;
							}
						}
					}

					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Scan timeout is 180000 ms, or 3 minutes, until the first connect lowers it. DeviceFound
		/// is attached here once, and IsBLEOn records the radio state at this moment.
		/// </summary>
		private static async void SetupBluetooth()
		{
			try
			{
				ActiveAdapter = CrossBluetoothLE.Current.Adapter;
				ActiveAdapter.ScanTimeout = 180000;
				ActiveAdapter.ScanMode = ScanMode.Balanced;

				ActiveAdapter.DeviceDiscovered += DeviceFound;

				IsBLEOn = CrossBluetoothLE.Current.IsOn;
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Runs every 15 seconds from StartIdleTimer. Returning true keeps the timer alive,
		/// including after a prompt. Elapsed.Minutes is the whole-minute component, so 9 minutes 59
		/// seconds reads as 9 and does not prompt. PromptUserIdle stops and resets the stopwatch,
		/// so later ticks read 0 until it is restarted.
		/// </summary>
		private static bool CheckIdleTimer()
		{
			try
			{
				if (IdleTimer.Elapsed.Minutes < 10)
				{
					return true;
				}
				else if (IdleTimer.Elapsed.Minutes >= 10)
				{
					PromptUserIdle();
				}

				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// The first call starts the stopwatch and the 15-second polling timer; nothing here clears
		/// IdleTimerStarted. Later calls only restart the stopwatch, so one polling timer runs for
		/// the app's lifetime.
		/// </summary>
		private static void StartIdleTimer()
		{
			try
			{
				if (!IdleTimerStarted)
				{
					IdleTimerStarted = true;
					IdleTimer.Stop();
					IdleTimer.Reset();
					IdleTimer.Start();

					Device.StartTimer(TimeSpan.FromSeconds(15), CheckIdleTimer);
				}
				else
				{
					ResetIdleTimer();
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Skipped while the idle prompt is up, so the stopwatch stays stopped during the 60-second
		/// answer window.
		/// </summary>
		public static void ResetIdleTimer()
		{
			if (!IdlePromptShown)
			{
				IdleTimer.Restart();
			}
		}

		private static bool IdlePromptShown = false;
		private static bool TimerPromptAnswered = false;
		/// <summary>
		/// Starts the 60-second IdleDisconnect timer before showing the alert. DisplayAlert returns
		/// true for its accept button, which here is "No", so isIdle is true when the user says
		/// they are not there.
		/// </summary>
		private static async void PromptUserIdle()
		{
			try
			{
				Device.StartTimer(TimeSpan.FromSeconds(60), IdleDisconnect);
			}
			catch (Exception ex)
			{
			}

			// Cleared for this round so IdleDisconnect, firing 60 seconds later, can tell whether
			// the prompt was answered.
			IdleDisconnectDone = false;
			TimerPromptAnswered = false;

			IdleTimer.Stop();
			IdleTimer.Reset();

			IdlePromptShown = true;

			bool isIdle = false;
			Device.BeginInvokeOnMainThread(async () =>
			{
				isIdle = await Current.MainPage.DisplayAlert("Idle", "Are you still there?", "No", "Yes");

				IdlePromptShown = false;
				TimerPromptAnswered = true;

				if (isIdle)
				{
					DisconnectDevices();
					DisconnectEvent();
				}
				else
				{
					// Answering "Yes" after IdleDisconnect has already dropped the link asks the
					// user to reconnect and starts a new scan.
					if (IdleDisconnectDone)
					{
						Current.MainPage.DisplayAlert("Reconnect", "Please turn helmet on and reconnect", "OK");
						ScanForDevices();
					}
				}
			});
		}

		private static bool IdleDisconnectDone = false;
		/// <summary>
		/// A one-shot timer callback, since it returns false. If the prompt was answered, nothing
		/// happens. Otherwise it disconnects, drops the device from the list, and closes the train
		/// page if shown. On iOS the TrainPage sits inside a NavigationPage on the modal stack; on
		/// Android it sits there directly. It then notifies battery subscribers and switches to the
		/// Settings tab.
		/// </summary>
		private static bool IdleDisconnect()
		{
			if (TimerPromptAnswered)
			{
				return false;
			}

			// DisconnectDevices is started without awaiting, so the steps below run while the
			// disconnect proceeds.
			DisconnectDevices();
			IdleDisconnectDone = true;

			try
			{
				try
				{
					RemoveListItem();

					if (TrainPageShown)
					{
						if (Device.RuntimePlatform == Device.iOS)
						{
							var nvPage = Current.MainPage.Navigation.ModalStack[0] as NavigationPage;
							(nvPage.CurrentPage as TrainPage).destroyTime = true;
							(nvPage.CurrentPage as TrainPage).canClose = true;
							(nvPage.CurrentPage as TrainPage).TerminateAndPop();
						}
						else if (Device.RuntimePlatform == Device.Android) {
							(Current.MainPage.Navigation.ModalStack[0] as TrainPage).destroyTime = true;
							(Current.MainPage.Navigation.ModalStack[0] as TrainPage).canClose = true;
							(Current.MainPage.Navigation.ModalStack[0] as TrainPage).TerminateAndPop();
						}
					}
				}
				catch (Exception ex)
				{
				}

				BatteryLevelUpdate(new EventArgs());

				NavigateToSettings();
			}
			catch (Exception ex)
			{
			}

			return false;
		}

		/// <summary>
		/// Matches by DisplayName rather than by reference. It copies the list first because the
		/// original is cleared and then refilled with every other entry.
		/// </summary>
		private static void RemoveListItem()
		{
			try
			{
				ObservableCollection<BTListData> tempCol = new ObservableCollection<BTListData>(_deviceList);
				_deviceList.Clear();

				foreach (BTListData item in tempCol)
				{
					if (item.DisplayName != ConnectedDevice.DisplayName)
					{
						_deviceList.Add(item);
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static bool CheckBTState()
		{
			try
			{
                // Refreshes the cached IsBLEOn as a side effect of the check.
                IsBLEOn = CrossBluetoothLE.Current.IsOn;
                return CrossBluetoothLE.Current.IsOn;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Non-numeric text makes Convert.ToInt32 throw, which leaves the stored value unchanged; a
		/// null string converts to 0. The same holds for the CCW and revs setters below.
		/// </summary>
		public static void UpdatePreferredCW(string cw)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					ActiveUser.PreferredCW = Convert.ToInt32(cw);
					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void UpdatePreferredCCW(string ccw)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					ActiveUser.PreferredCCW = Convert.ToInt32(ccw);
					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void UpdatePreferredRevs(string revs)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					ActiveUser.PreferredRevs = Convert.ToInt32(revs);
					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void UpdateStartDirection(bool cw)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					ActiveUser.StartCW = cw;
					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// DeviceFound compares this stored name with each device's DisplayName to decide on
		/// auto-connect.
		/// </summary>
		public static void UpdatePairedDevice(string d)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					ActiveUser.PairedDeviceName = d;
					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// The title is written to every stats row of the session.
		/// </summary>
		public static void UpdateSessionTitle(string newTitle, int seshNum)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					foreach (var item in SessionEntries.Where(f => f.SessionNumber == seshNum))
					{
						item.SessionTitle = newTitle;
					}

					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// HasNotes is set on every row of the session, but the note text goes only on the first
		/// matching row. If the session has no rows, First throws and the transaction is disposed
		/// uncommitted.
		/// </summary>
		public static void UpdateSessionNotes(string notes, int seshNum)
		{
			try
			{
				using (var trans = _realm.BeginWrite())
				{
					var objs = SessionEntries.Where(s => s.SessionNumber == seshNum);

					if (!string.IsNullOrEmpty(notes))
					{
						foreach (var item in objs)
						{
							item.HasNotes = true;
						}
					}
					else
					{
						foreach (var item in objs)
						{
							item.HasNotes = false;
						}
					}
					
					var sn = SessionEntries.First(f => f.SessionNumber == seshNum);
					sn.Notes = notes;

					trans.Commit();
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void SaveSessionData(StatsData d)
		{
			try
			{
				_realm.Write(() =>
				{
					_realm.Add(d);
				});
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Removes the current user first, so the store keeps a single user record. The defaults
		/// match the fallbacks in SetMainApplication. The name "None" is what DeviceFound treats as
		/// no saved device.
		/// </summary>
		public static void NewUserData()
		{
			try
			{
				DeleteUser();
				FirstRun = true;

				ActiveUser = new UserData();
				ActiveUser.Name = "0";
				ActiveUser.PairedDeviceName = "None";
				ActiveUser.DeviceGUID = "";

				ActiveUser.PreferredCCW = 5;ActiveUser.PreferredCW = 5;
				ActiveUser.PreferredRevs = 50;

				if (ActiveUser != null)
				{
					_realm.Write(() =>
					{
						_realm.Add(ActiveUser);
					});
				}
			}
			catch (Exception ex)
			{
			}
		}

		public static void DeleteUser()
		{
			try
			{
				if (ActiveUser != null)
				{
					using (var trans = _realm.BeginWrite())
					{
						_realm.Remove(ActiveUser);
						trans.Commit();
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Materializes the matching rows before the transaction, then re-queries SessionEntries
		/// once they are removed.
		/// </summary>
		public static void DeleteSessions(int seshNum)
		{
			try
			{
				var fullSess = SessionEntries.Where(s => s.SessionNumber == seshNum).ToList();

				using (var trans = _realm.BeginWrite())
				{
					for (int i = 0; i < fullSess.Count; i++)
					{
						_realm.Remove(fullSess[i]);
					}

					trans.Commit();
				}

				SessionEntries = _realm.All<StatsData>();
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// A name is built from hex text of one advertisement record. BitConverter.ToString yields
		/// three characters per byte, as in "01-02-03-04-05", so Substring(9) drops the first three
		/// bytes and leaves "04-05". The record index depends on the platform, and on iOS on the
		/// record count. With any other iOS count, tempDevice keeps its default value.
		/// </summary>
		private static async void DeviceFound(object s, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs a)
		{
			try
			{
				if (a.Device.Name == null)
				{
					return;
				}

				if (a.Device.Name.ToUpper().Contains("TOPSPIN"))
				{
					BTListData tempDevice = new BTListData();

					if (Device.RuntimePlatform == Device.iOS)
					{
						if (a.Device.AdvertisementRecords.Count == 3)
						{
							tempDevice = new BTListData(a.Device,
							"TopSpin - " + BitConverter.ToString(a.Device.AdvertisementRecords[2].Data).Substring(9));
						}
						else if (a.Device.AdvertisementRecords.Count == 2)
						{
							tempDevice = new BTListData(a.Device, 
							"TopSpin - " + BitConverter.ToString(a.Device.AdvertisementRecords[0].Data).Substring(9));
						}
					}
					else if (Device.RuntimePlatform == Device.Android)
					{
                        tempDevice = new BTListData(a.Device, 
						"TopSpin - " + BitConverter.ToString(a.Device.AdvertisementRecords[1].Data).Substring(9));
					}

					try
					{
						if (!(_deviceList.Any(r => r.DisplayName == tempDevice.DisplayName)))
						{
							await Device.InvokeOnMainThreadAsync(() => _deviceList.Add(tempDevice));
						}
						else
						{
							return;
						}
						
						// On the first device found the list held no entries, so _deviceList[0] is
						// the device just added. A saved-name match connects. "None" connects
						// without awaiting and marks a first run. Any other name leaves the splash
						// on a 4-second timer that sends the user to Settings.
						if (!_firstDeviceFound)
						{
							_firstDeviceFound = true;

							if (tempDevice.DisplayName == ActiveUser.PairedDeviceName)
							{
								if (PerformAutoConnect)
								{
									await ConnectNewDevice(_deviceList[0], true);

									if (!_connectSplashShown)
									{
										ConnEvent(new EventArgs());
									}
								}
							}
							else if (ActiveUser.PairedDeviceName == "None")
							{
								if (PerformAutoConnect)
								{
									FirstRun = true;
									ConnectNewDevice(_deviceList[0], true);
								}
							}
							else
							{
								Device.StartTimer(TimeSpan.FromSeconds(4), FinishConnectSplash);
								_lastDeviceNotFound = true;
							}
						}
						else if (tempDevice.DisplayName == ActiveUser.PairedDeviceName)
						{
							_lastDeviceNotFound = false;

							if (ConnectedDevice.Device == null && PerformAutoConnect)
							{
								await ConnectNewDevice(tempDevice, true);
								ConnEvent(new EventArgs());
							}
						}
					}
					catch (Exception ex)
					{
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Repeats every 4 seconds while the saved device was found but setup is unfinished. Tab 1
		/// is Train and tab 2 is Settings, following the child order in SetMainApplication.
		/// </summary>
		private static bool FinishConnectSplash()
		{
			try
			{
				if (!_lastDeviceNotFound)
				{
					if (!BTSetupFinished)
					{
						return true;
					}
					
					SetMainApplication();
					SetTabPage(1);

					return false;
				}
				else
				{
					SetMainApplication();
					SetTabPage(2);

					return false;
				}
			}
			catch (Exception ex)
			{
				return false;
			}

		}

				
		/// <summary>
		/// Stops any running scan and pauses 150 ms before starting again. As async void, callers
		/// do not wait for it, and errors are only written to the console.
		/// </summary>
		public static async void ScanForDevices()
		{
			try
			{
				await StopScanning();
				await Task.Delay(150);
				await ActiveAdapter.StartScanningForDevicesAsync();
			}
			catch (Exception ex)
			{
              Console.WriteLine(ex.Message);
			}
		}
				
		private static async Task<bool> StopScanning()
		{
			try
			{
				await App.ActiveAdapter.StopScanningForDevicesAsync();
				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Resets paging state, then walks rows newest-first and keeps one row per SessionNumber,
		/// the first met, until 50 sessions are counted. Rows of one session must be contiguous,
		/// because grouping compares only with the last kept row. For example, numbers 9, 9, 8, 8,
		/// 7 keep one row each for 9, 8 and 7. With 50 or fewer sessions, LastSessionIdx stays 0.
		/// The page is returned sorted newest completion first.
		/// </summary>
		public static List<StatsData> GetLatestSessions()
		{
			try
			{
				SessionIndexPairs.Clear();
				LastSessionIndexUsed = 0;
				LastSessionIdx = 0;
				int sessionCount = 0;
				int lastSessionNumFound = 0;

				List<StatsData> fullList = SessionEntries.ToList();
				fullList.Reverse();
				List<StatsData> pageSessions = new List<StatsData>();

				foreach (StatsData s in fullList)
				{
					if (s.SessionNumber != lastSessionNumFound)
					{
						sessionCount++;
						lastSessionNumFound = s.SessionNumber;
					}

					if (pageSessions.Count > 0)
					{
						if (lastSessionNumFound == pageSessions[pageSessions.Count - 1].SessionNumber)
						{
							continue;
						}
						else
						{
							pageSessions.Add(s);

							if (sessionCount == 50)
							{
								LastSessionIdx = fullList.IndexOf(s);
								break;
							}
						}
					}
					else
					{
						pageSessions.Add(s);

						if (sessionCount == 50)
						{
							LastSessionIdx = fullList.IndexOf(s);
							break;
						}
					}
				}

				if (pageSessions.Count > 0)
				{
					LastSessionReturned = pageSessions[pageSessions.Count - 1].SessionNumber;
					pageSessions = pageSessions.OrderBy(s => s.DateAndTimeCompleted).ToList();
					pageSessions.Reverse();
				}

				return pageSessions;
			}
			catch (Exception ex)
			{
				return new List<StatsData>();
			}
		}

		public static List<Tuple<int, int>> SessionIndexPairs = new List<Tuple<int, int>>();
		/// <summary>
		/// Direction 0 pages forward from LastSessionIdx and records the start index and boundary
		/// session as a pair. Direction 1 steps back one recorded pair, and direction 2 reloads the
		/// current pair. Rows of LastSessionReturned are skipped, so a boundary session is not
		/// repeated. For example, with 120 one-row sessions, page one ends at index 49, and forward
		/// then starts at 49, skips it, and stops at 99.
		/// </summary>
		public static List<StatsData> GetNextSessions(int dir)
		{
			try
			{
				int sessionCount = 0;
				int lastSessionNumFound = 0;

				List<StatsData> fullList = SessionEntries.ToList();
				fullList.Reverse();
				List<StatsData> pageSessions = new List<StatsData>();
				int idxStart = 0;
				
				if (dir == 1 && LastSessionIndexUsed > 0)
				{
					LastSessionIndexUsed--;
					idxStart = SessionIndexPairs[LastSessionIndexUsed].Item1;
					LastSessionReturned = SessionIndexPairs[LastSessionIndexUsed].Item2;
				}
				else if (dir == 0)
				{
					idxStart = LastSessionIdx;

					if (SessionIndexPairs.Count > 0)
					{
						LastSessionIndexUsed++;
					}

					var newPair = new Tuple<int, int>(idxStart, LastSessionReturned);

					if (!SessionIndexPairs.Contains(newPair))
					{
						SessionIndexPairs.Add(newPair);
					}
				}
				else if (dir == 2 && SessionIndexPairs.Count > 0)
				{
					if (LastSessionIndexUsed == SessionIndexPairs.Count)
					{
						LastSessionIndexUsed--;
					}

					idxStart = SessionIndexPairs[LastSessionIndexUsed].Item1;
					LastSessionReturned = SessionIndexPairs[LastSessionIndexUsed].Item2;
				}

				// A start index of 0 means the first page, so the recorded pairs and the boundary
				// are cleared.
				if (idxStart == 0)
				{
					SessionIndexPairs.Clear();
					LastSessionReturned = 0;
					FirstSessionDisplayed = true;
				}
				else
				{
					FirstSessionDisplayed = false;
				}

				for (int i = idxStart; i < fullList.Count; i++)
				{
					if (fullList[i].SessionNumber != LastSessionReturned)
					{
						if (fullList[i].SessionNumber != lastSessionNumFound)
						{
							sessionCount++;
							lastSessionNumFound = fullList[i].SessionNumber;
						}

						if (pageSessions.Count > 0)
						{
							if (lastSessionNumFound == pageSessions[pageSessions.Count - 1].SessionNumber) 
							{
								continue;
							}
							else
							{
								pageSessions.Add(fullList[i]);

								if (sessionCount == 50)
								{
									LastSessionIdx = i;
									break;
								}
							}
						}
						else
						{
							pageSessions.Add(fullList[i]);

							if (sessionCount == 50)
							{
								LastSessionIdx = i;
								break;
							}
						}
					}
				}
				// An empty page makes this index -1 and throws, so the catch returns an empty
				// list.
				LastSessionReturned = pageSessions[pageSessions.Count - 1].SessionNumber;

				if (dir == 0)
				{
					if (!LastSessionsReturned.Contains(LastSessionReturned))
					{
						LastSessionsReturned.Add(LastSessionReturned);
					}
				}

				// Marks that the page reaches the session of the oldest row in the list.
				if (LastSessionReturned == fullList.Last().SessionNumber)
				{
					LastSessionDisplayed = true;
				}

				pageSessions = pageSessions.OrderBy(s => s.DateAndTimeCompleted).ToList();
				pageSessions.Reverse();

				return pageSessions;
			}
			catch (Exception ex)
			{
				return new List<StatsData>();
			}
		}

		/// <summary>
		/// Same grouping as the paging methods, without the 50-session cap. This one returns null
		/// on failure rather than an empty list.
		/// </summary>
		public static List<StatsData> GetSessionDateRange(DateTime sDate, DateTime eDate)
		{
			try
			{
				int sessionCount = 0;
				int lastSessionNumFound = 0;
				List<StatsData> StatsDateFilt = new List<StatsData>();

				 // Extends the end date to its last tick. An end of midnight on a day becomes
				 // 23:59:59.9999999 of that same day, so sessions completed any time that day are
				 // included.
				 eDate = eDate.AddHours(24);
				 eDate = eDate.Subtract(TimeSpan.FromTicks(1));

				foreach (StatsData s in SessionEntries.ToList().Where(p => p.DateAndTimeCompleted >= sDate && p.DateAndTimeCompleted <= eDate))
				{
					if (s.SessionNumber != lastSessionNumFound)
					{
						sessionCount++;
						lastSessionNumFound = s.SessionNumber;
					}

					if (StatsDateFilt.Count > 0)
					{
						if (lastSessionNumFound == StatsDateFilt[StatsDateFilt.Count - 1].SessionNumber)
						{
							continue;
						}
						else
						{
							StatsDateFilt.Add(s);
						}
					}
					else
					{
						StatsDateFilt.Add(s);
					}
				}

				StatsDateFilt = StatsDateFilt.OrderBy(s => s.DateAndTimeCompleted).ToList();
				StatsDateFilt.Reverse();

				return StatsDateFilt;
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns every row of one session, or null on failure.
		/// </summary>
		public static List<StatsData> GetSessionsByNumber(int num)
		{
			try
			{
				return SessionEntries.ToList().Where(p => p.SessionNumber == num).ToList<StatsData>();
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		/// <summary>
		/// Re-runs the query so SessionEntries reflects newly saved rows.
		/// </summary>
		public static void UpdateSessionList()
		{
			try
			{
				SessionEntries = _realm.All<StatsData>();
			}
			catch (Exception ex)
			{
			}
		}

		private static bool IdleTimerStarted = false;
		public static async void SetMainPage()
		{
			try
			{
				if (Device.RuntimePlatform == Device.Android)
				{
					Current.MainPage = new NavigationPage(new ConnectionSplash());
				}

				if (Device.RuntimePlatform == Device.iOS)
				{
					Current.MainPage = new NavigationPage(new ConnectionSplash());
				}		
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Stored preferences of 0 or less fall back to 5, 5 and 50. Tabs are built in the order
		/// Stats (0), Train (1), Settings (2). Android tabs have no icons, while iOS tabs use image
		/// files. SkipClicked opens Settings instead of Train.
		/// </summary>
		private static void SetMainApplication()
		{
			int iCW = 5;
			int iCCW = 5;
			int iRevs = 50;

			if (ActiveUser != null)
			{
				iCW = ActiveUser.PreferredCW > 0 ? ActiveUser.PreferredCW : 5;
				iCCW = ActiveUser.PreferredCCW > 0 ? ActiveUser.PreferredCCW : 5;
				iRevs = ActiveUser.PreferredRevs > 0 ? ActiveUser.PreferredRevs : 50;
			}

			_connectSplashShown = false;

			if (Device.RuntimePlatform == Device.Android)
			{
				NavigationPage navSetup = new NavigationPage(new SetupPage(iCW, iRevs, iCCW)) { Title = "Train", Icon = null };

				NavigationPage navStats = new NavigationPage(new StatsPage(GetLatestSessions())) { Title = "Stats", Icon = null };
				NavigationPage navSettings = new NavigationPage(new SettingsPage()) { Title = "Settings", Icon = null };

				Application.Current.MainPage = new TabbedPage()
				{
					Children =
					{
						navStats,
						navSetup,
						navSettings
					}
				};

				TabbedPage tabs = Application.Current.MainPage as TabbedPage;
				tabs.CurrentPage = tabs.Children[1];
			}

			if (Device.RuntimePlatform == Device.iOS)
			{
				NavigationPage navSetup = new NavigationPage(new SetupPage(iCW, iRevs, iCCW)) { Title = "Train", Icon = "tab_setup.png" };
				NavigationPage navStats = new NavigationPage(new StatsPage(GetLatestSessions())) { Title = "Stats", Icon = "tab_stats.png" };
				NavigationPage navSettings = new NavigationPage(new SettingsPage()) { Title = "Settings", Icon = "tab_settings.png" };

				Application.Current.MainPage = new TabbedPage()
				{
					Children =
					{
						navStats,
						navSetup,
						navSettings
					}
				};
			}

			TabbedPage t = Application.Current.MainPage as TabbedPage;

			if (SkipClicked)
			{
				t.CurrentPage = t.Children[2];
			}
			else
			{
				t.CurrentPage = t.Children[1];
			}
		}

		public static void LaunchMainApplication()
		{
			try
			{
				SetMainApplication();
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Posted to the main thread; i indexes the tab order built in SetMainApplication.
		/// </summary>
		public static void SetTabPage(int i)
		{
			try
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					TabbedPage t = Application.Current.MainPage as TabbedPage;
					t.CurrentPage = t.Children[i];
				});
			}
			catch (Exception ex)
			{
			}
		}

		public static void NavigateToSettings()
		{
			try
			{
				Device.BeginInvokeOnMainThread(() =>
				{

					TabbedPage t = Application.Current.MainPage as TabbedPage;
					t.CurrentPage = t.Children[2];
				});
			}
			catch (Exception ex)
			{
			}
		}

		protected override void OnStart()
		{
			// Handle when your app starts
		}

		protected override void OnSleep()
		{
			// Handle when your app sleeps

			base.OnSleep();
		}

		protected override void OnResume()
		{
		}
		
		public static IAdapter ActiveAdapter
		{
			get { return _activeAdapter; }
			private set { _activeAdapter = value; }
		}
		public static bool IsBLEOn
		{
			get { return _bleOn; }
			private set { _bleOn = value; }
		}
        
		public static bool AlreadyPaired
		{
			get { return _alreadyPaired; }
			private set { _alreadyPaired = value; }
		}

		public static bool ConnectionFailed
		{
			get { return _connectionFailed; }
			private set { _connectionFailed = value; }
		}

		public static ObservableCollection<BTListData> DeviceList
		{
			get { return _deviceList; }
		}

		public static UserData ActiveUser
		{
			get { return _activeUser; }
			set { _activeUser = value; }
		}

		public static string InitialNameKey
		{
			get { return _initialNameKey; }
			private set { _initialNameKey = value; }
		}

		/// <summary>
		/// Reading this property creates an unsaved UserData when no user is active.
		/// </summary>
		public static bool NoUserData
		{
			get
			{
				if (ActiveUser == null)
				{
					ActiveUser = new UserData();
				}
				return _noUserData;
			}
            
			private set { _noUserData = value; }
		}

		public static bool SavedDeviceNotFound
		{
			get
			{
				return _savedDeviceNotFound;
			}
			set
			{
				_savedDeviceNotFound = value;
			}
		}

		/// <summary>
		/// On iOS this returns the newest setup's list. Before the first iOS setup iOSCharIdx is
		/// -1, and the indexer throws.
		/// </summary>
		public static IList<ICharacteristic> Characteristics
		{
			get
			{
				if (Device.RuntimePlatform == Device.iOS)
				{
					return iOSCharList[iOSCharIdx];
				}
				else
				{
					return _characteristics;
				}
			}
			private set { _characteristics = value; }
		}

		public static bool BTSetupFinished
		{
			get
			{
				return _btSetupFinished;
			}
			private set
			{
				_btSetupFinished = value;
			}
		}

		public static bool DataSubscribed
		{
			get
			{
				return _dataSubscribed;
			}
			set
			{
				_dataSubscribed = value;
			}
		}

		public static bool Connected
		{
			get
			{
				return _connected;
			}
			set
			{
				_connected = value;
			}
		}

		public static string ConnectedDeviceName
		{
			get
			{
				return _connectedDeviceName;
			}
			set
			{
				_connectedDeviceName = value;
			}
		}

		public static int CurrentSessionNumber
		{
			get
			{
				return _currentSessionNumber;
			}
			set
			{
				_currentSessionNumber = value;
			}
		}

		public static int BatteryLevel
		{
			get
			{
				return _batteryLevel;
			}
			set
			{
				_batteryLevel = value;
			}
		}

		public static float DeviceDPI
		{
			get { return _deviceDPI; }
			set { _deviceDPI = value; }
		}

		public static float DeviceFontScale
		{
			get { return _fontScale; }
			set { _fontScale = value; }
		}

		public static bool LastDeviceNotFound
		{
			get { return _lastDeviceNotFound; }
			set { _lastDeviceNotFound = value; }
		}

		public static bool UpdateStatsTitle
		{
			get { return _updateStatsTitle; }
			set { _updateStatsTitle = value; }
		}

		public static string NewStatsTitle
		{
			get { return _newStatsTitle; }
			set { _newStatsTitle = value; }
		}

		/// <summary>
		/// Audio player factory; null until assigned.
		/// </summary>
		public static Func<SimpleAudio.ISimpleAudioPlayer> CreateAudioPlayer { get; set; }

		public static CancellationToken ConnectCancel;
		public static CancellationTokenSource ConnectCancelSource;
		/// <summary>
		/// Stops scanning and, after the first connection, disconnects the old and target devices
		/// and waits 4 s. It then connects, records the device, saves its name, starts idle
		/// tracking, loads services, and only then sets Connected. Only a DeviceConnectionException
		/// mentioning GATT error 133 with retry true is retried. Attempts 1 and 2 recurse, and the
		/// third sets ConnectionFailed and returns false.
		/// </summary>
		public static async Task<bool> ConnectNewDevice(BTListData n, bool retry)
		{
			try
			{
				BTSetupFinished = false;

				await StopScanning();

				if (!FirstConnection)
				{
					try
					{
						await ActiveAdapter.DisconnectDeviceAsync(ConnectedDevice.Device);
						await ActiveAdapter.DisconnectDeviceAsync(n.Device);
					}
					catch (Exception ex)
					{ }

					await Task.Delay(4000);
				}
				else
				{
					// The first connect shortens later scans from 180 s to 45 s.
					ActiveAdapter.ScanTimeout = 45000;
				}

				Connected = false;

				ConnectCancelSource = new CancellationTokenSource();
				ConnectCancel = ConnectCancelSource.Token;

				// handle case where connection doesn't finish
				if (Device.RuntimePlatform == Device.iOS)
				{
					// After 11 s, CheckConnectionSuccess cancels the attempt through ConnectCancel
					// if Connected is still false, then rescans.
					Device.StartTimer(TimeSpan.FromSeconds(11), CheckConnectionSuccess);
				}

				await ActiveAdapter.ConnectToDeviceAsync(n.Device, default(ConnectParameters), ConnectCancel);

				ConnectedDevice = n;
				FirstConnection = false;
				// Auto-connect is off until a reconnection path turns it back on.
				PerformAutoConnect = false;
				BatteryReadCnt = 0;

				Device.BeginInvokeOnMainThread(() =>
				{
					UpdatePairedDevice(n.DisplayName);
				});
						
				StartIdleTimer();

				await SetupServices();
				// Set only after services load, so the two loops started next see it true; both
				// stop once it turns false.
				Connected = true;

				Task.Run(async () =>
				{
					StartBatteryTask();
				});

				Task.Run(async () =>
				{
					ConnectionTask();
				});

				// An auto-connect that finishes while the splash is still shown replaces it with
				// the tabbed main page.
				if (_connectSplashShown)
				{
					SetMainApplication();
					_connectSplashShown = false;
				}
					
				return true;
			}
			catch (DeviceConnectionException ex)
			{
				if (ex.Message.ToUpper().Contains("GATTCALLBACK ERROR: 133") && retry)
				{
					_newConnectAttemps++;

					if (_newConnectAttemps <= 2)
					{
						return await ConnectNewDevice(n, true);
					}
					else if (_newConnectAttemps > 2)
					{
						ConnectionFailed = true;
						return false;
					}
				}
			}
			catch (Exception ex)
			{
			}

			return false;
		}

		/// <summary>
		/// One-shot; it acts only when the connect had not completed when the 11-second timer
		/// fired.
		/// </summary>
		private static bool CheckConnectionSuccess()
		{
			try
			{
				if (!Connected)
				{
					ConnectCancelSource.Cancel();

					ScanForDevices();
				}

				return false;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Checks the link every 5 s and ends on the first failed check or when Connected is
		/// cleared.
		/// </summary>
		private static async void ConnectionTask()
		{
			try
			{
				while (Connected)
				{
					bool connected = await CheckConnection();
					if (!connected)
					{
						break;
					}
					else
					{
						await Task.Delay(5000);
					}
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Returns false when the device is no longer connected. If the app still believed it was
		/// connected, the loss is routed to platform reconnection when the train page is shown, to
		/// a prompt otherwise, and to DisconnectEvent when auto-reconnect is off.
		/// </summary>
		private static async Task<bool> CheckConnection()
		{
			try
			{
				if (ConnectedDevice.Device.State != DeviceState.Connected)
				{
					if (Connected)
					{
						if ((TrainPageShown && AutoReconnectSet))
						{
							try
							{
								if (Device.RuntimePlatform == Device.iOS)
								{
									DoReconnectionStuffIOS();
								}
								else
								{
									DoReconnectionStuff();
								}
								return false;
							}
							catch (Exception ex)
							{
							}
						}
						else if (AutoReconnectSet)
						{
							ShowReconnectPrompt();
							return false;
						}

						DisconnectEvent();
					}

					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Shows a loading overlay with a 43-second LoadingTimer and switches to low-latency
		/// scanning. It re-enables auto-connect, removes the list entry and clears
		/// ConnectedDevice.Device, so DeviceFound reconnects when the saved name is advertised
		/// again.
		/// </summary>
		private static void DoReconnectionStuff()
		{
			try
			{
				ReconnectionInProgress = true;
				ReconnectTimer.Reset();
				ReconnectTimer.Start();

				UserDialogs.Instance.ShowLoading("Reconnection in progress. . .");

				Device.StartTimer(TimeSpan.FromSeconds(43), LoadingTimer);

				ReconnectTimersRunning++;

				RedoSetupOnce = true;
				ReconnectSetupFinished = false;

				ActiveAdapter.ScanMode = ScanMode.LowLatency;
				
				PerformAutoConnect = true;
				Connected = false;

				try
				{
					if (Device.RuntimePlatform == Device.iOS)
					{
						RemoveListItem();
					}
					else
					{
						_deviceList.Remove(ConnectedDevice);
					}
				}
				catch (Exception ex)
				{
				}

				ConnectedDevice.Device = null;
				ScanForDevices();
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Same as the Android path, but it first closes the iOS train page, which sits inside a
		/// NavigationPage; ReconnectionDone pushes a fresh one.
		/// </summary>
		private static void DoReconnectionStuffIOS()
		{
			try
			{
				ReconnectionInProgress = true;
				ReconnectTimer.Reset();
				ReconnectTimer.Start();

				UserDialogs.Instance.ShowLoading("Reconnection in progress. . .");

				Device.StartTimer(TimeSpan.FromSeconds(43), LoadingTimer);

				NavigationPage nvPage = Current.MainPage.Navigation.ModalStack[0] as NavigationPage;
				(nvPage.CurrentPage as TrainPage).destroyTime = true;
				(nvPage.CurrentPage as TrainPage).canClose = true;
				(nvPage.CurrentPage as TrainPage).TerminateAndPop();

				ReconnectTimersRunning++;
				RedoSetupOnce = true;
				ReconnectSetupFinished = false;

				ActiveAdapter.ScanMode = ScanMode.LowLatency;

				PerformAutoConnect = true;
				Connected = false;

				try
				{
					RemoveListItem();
				}
				catch (Exception ex)
				{
				}

				ConnectedDevice.Device = null;
				ScanForDevices();
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// On Android the open train page is notified through ReconnectUpdate. On iOS a new
		/// TrainPage is pushed with saved preferences, and after 200 ms the overlay is hidden.
		/// Otherwise the overlay is hidden and the reconnect marked finished.
		/// </summary>
		public static async void ReconnectionDone()
		{
			try
			{
				if (TrainPageShown && Device.RuntimePlatform == Device.Android)
				{
					ReconnectUpdate(new EventArgs());
				}
				else if (TrainPageShown && Device.RuntimePlatform == Device.iOS)
				{
					TrainPage nTrain = new TrainPage(ActiveUser.PreferredRevs, ActiveUser.PreferredCW, ActiveUser.PreferredCCW, true);
					await Current.MainPage.Navigation.PushModalAsync(new NavigationPage(nTrain));

					await Task.Delay(200);

					UserDialogs.Instance.HideLoading();
				}
				else
				{
					UserDialogs.Instance.HideLoading();
					ReconnectSetupFinished = true;
				}
			}
			catch (Exception ex)
			{
			}
		}

		private static void ShowReconnectPrompt()
		{
			string outRes = "";
			try
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					// DisplayActionSheet returns the text of the button pressed; anything other
					// than "Yes" disconnects.
					outRes = await Current.MainPage.DisplayActionSheet("Connection lost. Would you like to reconnect to the device?", 
					"Yes", 
					"No");

					if (outRes == "Yes")
					{
						ReconnectionInProgress = true;
						UserDialogs.Instance.ShowLoading("Reconnection in progress. . .");

						// The timeout here is 40 s, against 43 s in the automatic reconnection
						// paths.
						Device.StartTimer(TimeSpan.FromSeconds(40), LoadingTimer);

						ReconnectTimersRunning++;
						RedoSetupOnce = true;

						ActiveAdapter.ScanMode = ScanMode.LowLatency;
						ReconnectSetupFinished = false;
						PerformAutoConnect = true;
						Connected = false;
						try
						{
							_deviceList.Remove(ConnectedDevice);
						}
						catch (Exception ex)
						{
						}
						ConnectedDevice.Device = null;
						ScanForDevices();
					}
					else
					{
						DisconnectEvent();
					}
				});
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// One-shot; each call decrements the pending count. Only the last pending timer acts if
		/// reconnect setup is unfinished: it hides the overlay, resets the timer, and disconnects
		/// when the train page is shown. With two reconnects started 10 s apart, the first timer
		/// sees 2 and only decrements.
		/// </summary>
		private static bool LoadingTimer()
		{
			try
			{
				if (!ReconnectSetupFinished && ReconnectTimersRunning == 1)
				{
					UserDialogs.Instance.HideLoading();

					ReconnectTimer.Stop();
					ReconnectTimer.Reset();
					SubtractReconnectTimer = false;

					if (TrainPageShown)
					{
						try
						{
							DisconnectEvent();
						}
						catch (Exception ex)
						{
						}
					}
				}

				ReconnectTimersRunning--;
			}
			catch (Exception ex)
			{
				return false;
			}
			
			return false;
		}
		
		/// <summary>
		/// Android reads characteristics from service index 2 and iOS from service index 0.
		/// Characteristic index 2 takes the routine messages and index 3 gives the battery level.
		/// iOS appends a new list each time and nulls the previous one. Success resets the retry
		/// counter.
		/// </summary>
		public static async Task<bool> SetupServices()
		{
			bool servicesSetup = false;
			try
			{
				if (Device.RuntimePlatform == Device.Android)
				{
					await ActiveAdapter.StopScanningForDevicesAsync();

					IList<IService> services = await ConnectedDevice.Device.GetServicesAsync();
					_characteristics = null;
					_characteristics = await services[2].GetCharacteristicsAsync();

					servicesSetup = true;
					BTSetupFinished = true;

					_newConnectAttemps = 0;

					return true;
				}
                
				else if (Device.RuntimePlatform == Device.iOS)
				{
					await ActiveAdapter.StopScanningForDevicesAsync();

					IList<IService> services = await ConnectedDevice.Device.GetServicesAsync();
					_characteristics = null;

					IList<ICharacteristic> el = await services[0].GetCharacteristicsAsync();
					iOSCharIdx++;
					iOSCharList.Add(el);

					if (iOSCharIdx > 0)
					{
						iOSCharList[iOSCharIdx - 1] = null;
					}

					servicesSetup = true;
					BTSetupFinished = true;

					_newConnectAttemps = 0;

					return true;
				}
			}
			catch (Exception ex)
			{
				if (servicesSetup)
				{
					return true;
				}
				else
				{
					return false;
				}
			}

			return false;
		}
		
		public static void BeginSession()
		{
			try
			{
				if (Device.RuntimePlatform == Device.iOS)
				{
					// The write is started without awaiting, so this returns before it completes.
					iOSCharList[iOSCharIdx][2].WriteAsync(RoutineStartMessage);
				}
				else
				{
					_characteristics[2].WriteAsync(RoutineStartMessage);
				}	
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Waits 5 s and discards the first read's result, then reads every 100 s while Connected;
		/// a -1 result ends the loop.
		/// </summary>
		private static async void StartBatteryTask()
		{
			try
			{
				await Task.Delay(5000);
				await ReadBatteryLevel();

				while (Connected)
				{
					if (await ReadBatteryLevel() == -1)
					{
						break;
					}

					await Task.Delay(100000);
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// True unless the battery read reports -1.
		/// </summary>
		public static async Task<bool> TimerTicker()
		{
			try
			{
				if (await ReadBatteryLevel() == -1)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				return false;
			}
		}
        
		/// <summary>
		/// Returns the first byte of the battery characteristic, 0 to 255, or -1 when disconnected
		/// or on error. Only positive values are stored, and the first positive one raises
		/// BatteryLevelUpdate while FirstBattLevel is set. A read error after more than two
		/// attempts while connected triggers DisconnectEvent.
		/// </summary>
		public static async Task<int> ReadBatteryLevel()
		{
			try
			{
				if (ConnectedDevice.Device.State == DeviceState.Disconnected)
				{
					return -1;
				}

				BatteryReadCnt++;


				byte[] value;
				if (Device.RuntimePlatform == Device.iOS)
				{
					value = await iOSCharList[iOSCharIdx][3].ReadAsync();
				}
				else
				{
					value = await _characteristics[3].ReadAsync();
				}

				int val = value[0];

				if (val > 0)
				{
					BatteryLevel = val;

					if (FirstBattLevel && BatteryLevelUpdate != null)
					{
						BatteryLevelUpdate(new EventArgs());
						FirstBattLevel = false;
					}
				}

				return val;
			}
			catch (Exception ex)
			{
				if(BatteryReadCnt > 2 && Connected)
				{
					DisconnectEvent();
				}

				return -1;
			}
		}

		public static void DoBatteryEvent()
		{
			try
			{
				BatteryLevelUpdate(new EventArgs());
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Awaits the disconnect, removes the list entry, and closes any open train page. It then
		/// clears Connected, notifies battery subscribers, alerts the user and moves to Settings.
		/// </summary>
		private static async void DisconnectEvent()
		{
			try
			{
				try
				{
					try
					{
						await DisconnectDevices();

						if (Device.RuntimePlatform == Device.iOS)
						{
							RemoveListItem();
						}
						else
						{
							_deviceList.Remove(ConnectedDevice);
						}
					}
					catch (Exception ex)
					{
					}

					if (TrainPageShown)
					{
						TrainPage trainPage;
						if (Device.RuntimePlatform == Device.Android)
						{
							trainPage = Application.Current.MainPage.Navigation.ModalStack[0] as TrainPage;
						}
						else
						{
							trainPage = (Application.Current.MainPage.Navigation.ModalStack[0] as NavigationPage).CurrentPage as TrainPage;
						}

						trainPage.canClose = true;
						trainPage.TerminateAndPop();
					}
				}
				catch (Exception ex)
				{
				}

				Connected = false;

				BatteryLevelUpdate(new EventArgs());


				Device.BeginInvokeOnMainThread(() => {
					Current.MainPage.DisplayAlert("Disconnected", "Application has lost connection to the helmet.\n\nPlease ensure the helmet is turned on and reconnect", "OK");
				});


				NavigateToSettings();
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Returns the write result, or false if the write throws.
		/// </summary>
		public static async Task<bool> StopData()
		{
			try
			{
				bool value;
				if (Device.RuntimePlatform == Device.iOS)
				{
					value = await iOSCharList[iOSCharIdx][2].WriteAsync(RoutineStopMessage);
				}
				else
				{
					value = await _characteristics[2].WriteAsync(RoutineStopMessage);
				}

				return value;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// The flags are cleared first so the polling loops stop on their next check. Device is set
		/// to null after a completed disconnect, or when nothing was connected.
		/// </summary>
		public static async Task DisconnectDevices()
		{
			try
			{
				BTSetupFinished = false;
				Connected = false;

				if (ConnectedDevice != null)
				{
					if(ConnectedDevice.Device != null)
					{
						await ActiveAdapter.DisconnectDeviceAsync(ConnectedDevice.Device);
					}
				}

				ConnectedDevice.Device = null;
			}

			catch (Exception ex)
			{
			}
		}		
	}
}
