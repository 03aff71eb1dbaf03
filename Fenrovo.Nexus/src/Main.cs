/*
 * Drives a synchronization client through one dialog-style activity in two modes. Launched without
 * a "Command" extra, the user picks a server connection and starts a sync. Launched by another app
 * with a "Command" extra, it runs that command at once, hides the selection controls and returns a
 * result intent. Either way the work runs on a background Task against ClientLogic, and
 * OnSuccessfulFinish runs on the UI thread afterwards. Progress and status methods store values in
 * fields and post UI refreshes. Shared state lives in the static IsTaskRunning flag, a retained
 * SavedStates dictionary and the AppUseDB/NexusUseDB settings rows kept through
 * NexusSettingsContentProvider.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Runtime;
using Android.Telephony;
using Android.Views;
using Android.Widget;
using Java.IO;
using Java.Util;
using Nexus.Client;
using Fenrovo.Nexus.Providers;

namespace Fenrovo.Nexus
{
    [Activity(Label = "@string/ApplicationName",
        MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation
        , Icon = "@drawable/nexus", Theme = "@android:style/Theme.Holo.Light.Dialog"
        )]
    public class Main : Activity
    {
        #region Fields

        /// <summary>
        /// Parameters passed to ClientLogic.Exec with _commandName. In the shown code they are
        /// filled only by the send-database flow, which clears them first.
        /// </summary>
        readonly NameValueCollection _commandParams = new NameValueCollection();
        /// <summary>
        /// Returned to the caller through SetResult when the activity finishes. ShowError stores
        /// the latest message under the "Error" extra. OnSuccessfulFinish and ConfirmClick read
        /// that extra to tell a failed run from a good one, and each new run removes it before
        /// starting.
        /// </summary>
        readonly Intent _resultIntent = new Intent();
        /// <summary>
        /// Latest Wi-Fi signal reading. int.MinValue means unknown, and UpdateControls then shows
        /// "Unknown Rssi" instead of a number.
        /// </summary>
        int _rssi = int.MinValue;
        private ClientLogic _logic;
        private TelephonyManager _telephonyManager;
        private GsmSignalStrengthListener _signalStrengthListener;
        private TextView _status;
        private TextView _sent;
        private TextView _received;
        private TextView _textRssi;
        private TextView _availableConnections;
        private TextView _lblsent;
        private TextView _lblreceived;
        private TextView _lblRssi;
        private AlertDialog _deleteAppAlert;
        private AlertDialog _sendAlert;
        private AlertDialog _messageAlert;
        private AlertDialog _deleteAppConfirmAlert;
        private AlertDialog _deleteDbAlert;
        private Button _syncButton;
        private ProgressBar _pBar;
        private Spinner _cmbServerConnections;
        /// <summary>
        /// A non-empty value from the launching intent switches the activity into the
        /// called-by-another-app mode. The send-database flow sets it to "SendDb", which ExecEnd
        /// checks.
        /// </summary>
        string _commandName = string.Empty;
        long _bytesRecv;
        long _bytesSent;
        /// <summary>
        /// Server used by the interactive sync. It is set when a spinner item is selected, and
        /// otherwise taken from the selected spinner item when a sync starts.
        /// </summary>
        string _serverLocation = string.Empty;
        /// <summary>
        /// Text shown in the status view. Background callbacks write it, and UpdateControls copies
        /// it to the screen on the UI thread.
        /// </summary>
        string _statusText = string.Empty;
        string _langCode = string.Empty;
        /// <summary>
        /// True when the intent carried a "Command". It hides the interactive controls and the
        /// options menu, makes Back finish at once and lets the OK button close the activity with a
        /// result.
        /// </summary>
        bool _fromApp;
        /// <summary>
        /// Set by ShowInfo from its complete argument. ConfirmClick reads it to decide whether the
        /// OK button should finish a called-by-app session.
        /// </summary>
        bool _completed;
        /// <summary>
        /// Set in OnPause so that the next OnResume refreshes the server list. A first resume right
        /// after OnCreate skips the refresh.
        /// </summary>
        bool _fromBackground;
        /// <summary>
        /// Orientation locked while a task runs: SensorPortrait or SensorLandscape, matching the
        /// orientation when the task started. OnConfigurationChanged reapplies it, and null means
        /// Unspecified. Every end-of-task path resets it to null.
        /// </summary>
        ScreenOrientation? _screenOrientation;

        /// <summary>
        /// Request codes for StartActivityForResult. OnActivityResult switches on them to tell an
        /// install prompt from an uninstall prompt.
        /// </summary>
        const int InstallIntentCode = 101;
        const int UninstallIntentCode = 102;

        #endregion

        #region Protected properties

        /// <summary>
        /// Static, so it outlives a single activity instance. A recreated activity uses it to avoid
        /// starting a second command run. It also disables menu items, Back and new syncs while
        /// work is in progress.
        /// </summary>
        static bool IsTaskRunning { get; set; }

        #endregion

        #region Public properties

        /// <summary>
        /// When true at the end of a task, OnSuccessfulFinish appends a note to the status text
        /// pointing to the error file.
        /// </summary>
        public bool WithErrors { get; set; }
        /// <summary>
        /// Static backing store for SavedStates, shared by every instance in the process.
        /// </summary>
        private static DictionaryWrapper _savedStates;
        /// <summary>
        /// Created on first use. It first takes the object handed over through
        /// LastNonConfigurationInstance, which is what OnRetainNonConfigurationInstance returned,
        /// and falls back to an empty dictionary when nothing was retained.
        /// </summary>
        private DictionaryWrapper SavedStates
        {
            get
            {
                if (_savedStates == null)
                {
                    _savedStates = (DictionaryWrapper)LastNonConfigurationInstance;
                    if (_savedStates == null)
                    {
                        var savedStates = new Dictionary<string, object>();
                        _savedStates = new DictionaryWrapper(savedStates);
                    }
                }
                return _savedStates;
            }
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// The manifest lists orientation and screen-size changes in ConfigurationChanges, so a
        /// rotation calls this method instead of recreating the activity. Both branches reapply the
        /// orientation locked for a running task, or release the lock with Unspecified when no task
        /// is running.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            if (newConfig.Orientation == Android.Content.Res.Orientation.Landscape)//Portrait == 1, Landscape == 2
            {
                // Device is rotated to landscape
                this.RequestedOrientation = _screenOrientation.HasValue
                    ? _screenOrientation.Value
                    : ScreenOrientation.Unspecified;
            }
            else if (newConfig.Orientation == Android.Content.Res.Orientation.Portrait)
            {
                //Device is rotated to portrait
                this.RequestedOrientation = _screenOrientation.HasValue
                     ? _screenOrientation.Value
                    : ScreenOrientation.Unspecified;
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Restores the running flag handed over from a previous instance and removes the key,
            // so the same entry is not read twice. When the key is absent, it starts at false and
            // records that value.
            if (SavedStates != null)
            {
                if (SavedStates.ContainsKey("IsTaskRunning"))
                {
                    IsTaskRunning = (bool)SavedStates.Get("IsTaskRunning");
                    SavedStates.Remove("IsTaskRunning");
                }
                else
                {
                    IsTaskRunning = false;
                    SavedStates.Add("IsTaskRunning", IsTaskRunning);
                }
            }
            else
            {
                IsTaskRunning = false;
            }

            // Built with the current connection string. The null-coalescing keeps an existing
            // instance, although a newly created activity starts with _logic unset.
            _logic = (_logic ?? new ClientLogic(new ClientApplication(this, this.ApplicationContext)) { m_oClientApp = { ConnectionString = ClientSettings.CurrentSettings.ConnectionString } });

            // A non-empty Command means another app launched this activity. That caller's
            // LanguageCode, or "en" when it is missing or empty, becomes the stored language.
            // Without a command, the stored language is used, or "en" when none is stored.
            _commandName = Intent.GetStringExtra("Command");
            if (!string.IsNullOrEmpty(_commandName))
            {
                _fromApp = true;
                _langCode = Intent.GetStringExtra("LanguageCode") != null && Intent.GetStringExtra("LanguageCode").Length > 0 ? Intent.GetStringExtra("LanguageCode") : "en";
                ClientSettings.CurrentSettings.LanguageCode = _langCode;
            }
            else if (ClientSettings.CurrentSettings.LanguageCode.Length > 0)
            {
                _langCode = ClientSettings.CurrentSettings.LanguageCode;
            }
            else
            {
                _langCode = ClientSettings.CurrentSettings.LanguageCode = "en";
            }

            // The light theme is set before base.OnCreate and before the layout is inflated, so it
            // takes effect. Called-by-app sessions keep the dialog theme from the attribute and
            // also receive touches outside the window.
            if (!_fromApp)
            {
                SetTheme(Android.Resource.Style.ThemeHoloLight);
            }
            else
            {
                Window?.SetFlags(WindowManagerFlags.WatchOutsideTouch, WindowManagerFlags.WatchOutsideTouch);
            }

            if (Window != null)
                Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            base.OnCreate(bundle);

            // Applies the chosen locale before SetContentView, so the layout and every later
            // GetString call resolve in that language.
            SetDefaultUICulture();

            SetContentView(Resource.Layout.Main);

            _status = FindViewById<TextView>(Resource.Id.status);
            _received = FindViewById<TextView>(Resource.Id.received);
            _sent = FindViewById<TextView>(Resource.Id.sent);
            _textRssi = FindViewById<TextView>(Resource.Id.textRssi);
            _availableConnections = FindViewById<TextView>(Resource.Id.availableConnections);
            _lblreceived = FindViewById<TextView>(Resource.Id.lblreceived);
            _lblsent = FindViewById<TextView>(Resource.Id.lblsent);
            _lblRssi = FindViewById<TextView>(Resource.Id.lblRssi);

            // Status, byte counters and RSSI stay hidden until a run starts and makes them
            // visible.
            _status.Visibility = _received.Visibility = _sent.Visibility = _textRssi.Visibility = ViewStates.Invisible;
            _lblreceived.Visibility = _lblsent.Visibility = _lblRssi.Visibility = ViewStates.Invisible;

            _syncButton = FindViewById<Button>(Resource.Id.syncButton);
            _syncButton.Enabled = true;
            _syncButton.Click += SyncButtonClick;

            _pBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            _pBar.Visibility = ViewStates.Invisible;

            _cmbServerConnections = FindViewById<Spinner>(Resource.Id.serverConnections);
            _cmbServerConnections.ItemSelected += CmbServerConnectionsItemSelected;

            // The spinner is filled before the alerts are built and the first UpdateControls is
            // posted. Its ItemSelected handler is already attached, so the initial selection also
            // sets _serverLocation.
            FillServerConnections();

            ConfigureAlerts();

            UpdateControls();

            // An interactive session stops here and waits for the sync button. The rest of this
            // method applies only when another app launched the activity.
            if (!_fromApp)
                return;

            // Collapses the spinner, sync button and connections label: padding and margins go to
            // zero and the views become Gone, so only the status area and progress bar remain.
            _cmbServerConnections.SetPadding(0, 0, 0, 0);
            var layoutParams = new RelativeLayout.LayoutParams(_cmbServerConnections.LayoutParameters);
            layoutParams.SetMargins(0, 0, 0, 0);
            _cmbServerConnections.LayoutParameters = layoutParams;
            _cmbServerConnections.Visibility = ViewStates.Gone;

            _syncButton.SetPadding(0, 0, 0, 0);
            layoutParams = new RelativeLayout.LayoutParams(_syncButton.LayoutParameters);
            layoutParams.SetMargins(0, 0, 0, 0);
            _syncButton.LayoutParameters = layoutParams;
            _syncButton.Visibility = ViewStates.Gone;

            _availableConnections.SetPadding(0, 0, 0, 0);
            layoutParams = new RelativeLayout.LayoutParams(_availableConnections.LayoutParameters);
            layoutParams.SetMargins(0, 0, 0, 0);
            _availableConnections.LayoutParameters = layoutParams;
            _availableConnections.Visibility = ViewStates.Gone;

            // Moves the progress bar to the top of the parent now that the views above it are
            // gone.
            layoutParams = new RelativeLayout.LayoutParams(_pBar.LayoutParameters);
            layoutParams.AddRule(LayoutRules.AlignParentTop, _pBar.Id);
            _pBar.LayoutParameters = layoutParams;

            // When this instance replaces one whose command is still running, no second Exec
            // starts.
            if (IsTaskRunning)
                return;

            // Locks orientation for the run, following the sensor in the current portrait or
            // landscape orientation, then starts the command in the background.
            _screenOrientation = Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait
                ? ScreenOrientation.SensorPortrait
                : ScreenOrientation.SensorLandscape;
            ExecMainWithTaskLibrary();
        }

        /// <summary>
        /// Down, Up and Outside touches return false without calling the base handler. Outside
        /// touches arrive because of the WatchOutsideTouch flag. Skipping the base handler means a
        /// dialog-style activity does not react to taps outside it.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down
                || e.Action == MotionEventActions.Up
                || e.Action == MotionEventActions.Outside)
            {
                return false;
            }

            return base.OnTouchEvent(e);
        }

        /// <summary>
        /// Packs the running flag, byte counters, server location, RSSI and status text into the
        /// shared dictionary. The same object becomes LastNonConfigurationInstance for the next
        /// instance, where the SavedStates getter picks it up.
        /// </summary>
        public override Java.Lang.Object OnRetainNonConfigurationInstance()
        {
            SavedStates.Add("IsTaskRunning", IsTaskRunning);
            SavedStates.Add("_bytesSent", _bytesSent);
            SavedStates.Add("_bytesRecv", _bytesRecv);
            SavedStates.Add("_serverLocation", _serverLocation);
            SavedStates.Add("_rssi", _rssi);
            SavedStates.Add("_statusText", _statusText);

            return SavedStates;
        }

        /// <summary>
        /// Records the same progress values as OnRetainNonConfigurationInstance and marks that the
        /// activity went to the background, so that OnResume rebuilds the server list.
        /// </summary>
        protected override void OnPause()
        {

            base.OnPause();

            _fromBackground = true;

            SavedStates.Add("IsTaskRunning", IsTaskRunning);
            SavedStates.Add("_bytesSent", _bytesSent);
            SavedStates.Add("_bytesRecv", _bytesRecv);
            SavedStates.Add("_serverLocation", _serverLocation);
            SavedStates.Add("_rssi", _rssi);
            SavedStates.Add("_statusText", _statusText);
        }

        /// <summary>
        /// Only resumes that follow a pause refresh the server connections, which may have changed
        /// while the activity was paused.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!_fromBackground)
                return;

            FillServerConnections();
            _fromBackground = false;
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            
            switch (requestCode)
            {
                // Deletes the downloaded APK when the installed version now matches it. If the
                // configured package is still not installed, clears the client application's name
                // and version and calls Initialize(false) and Uninstall on it.
                case InstallIntentCode://Install runs Async - can't use the return code to make assumptions
                    if(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk.Length > 4 
                        && ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk.Contains(".apk"))
                    {
                        VerifyInstallationAndDeleteApkIfNecessary();
                    }

                    if (!IsAppInstalled(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package))
                    {
                        _logic.m_oClientApp.ApplicationName = "";
                        _logic.m_oClientApp.ApplicationVersion = "";
                        _logic.m_oClientApp.Initialize(false);
                        _logic.m_oClientApp.Uninstall();
                    }

                    break;
                // After the uninstall prompt returns, clears the stored application name and
                // version only when the package is really gone.
                case UninstallIntentCode:
                    if (!IsAppInstalled(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package))
                    {
                        _logic.m_oClientApp.ApplicationName = "";
                        _logic.m_oClientApp.ApplicationVersion = "";
                    }
                    break;
            }
        }

        /// <summary>
        /// Ignored while a task runs. In an interactive session a Yes/No dialog asks first. Yes
        /// dismisses any shared alerts still showing, deletes the APK without uninstalling, returns
        /// Ok with the result intent and finishes. A called-by-app session does the same without
        /// asking.
        /// </summary>
        public override void OnBackPressed()
        {
            if (IsTaskRunning)
                return;

            if (!_fromApp)
            {
                var alert = new AlertDialog.Builder(this);

                alert.SetTitle(Resource.String.ApplicationName);
                alert.SetMessage(Resource.String.ExitNexus);
                alert.SetIcon(Android.Resource.Drawable.IcDialogAlert);

                var message = Resources.GetString(Resource.String.Yes);
                alert.SetPositiveButton(message,
                delegate (object sender, DialogClickEventArgs args)
                {//Positive button clicked

                    if (_sendAlert != null && _sendAlert.IsShowing)
                        _sendAlert.Dismiss();
                    if (_deleteAppAlert != null && _deleteAppAlert.IsShowing)
                        _deleteAppAlert.Dismiss();
                    if (_deleteAppConfirmAlert != null && _deleteAppConfirmAlert.IsShowing)
                        _deleteAppConfirmAlert.Dismiss();
                    if (_deleteDbAlert != null && _deleteDbAlert.IsShowing)
                        _deleteDbAlert.Dismiss();
                    if (_messageAlert != null && _messageAlert.IsShowing)
                        _messageAlert.Dismiss();

                    DeleteApk(false);
                    SetResult(Result.Ok, _resultIntent);

                    Finish();
                });
                alert.SetNegativeButton(Resources.GetString(Resource.String.No),
                    delegate
                    {//Negative button clicked
                    }).Show();
            }
            else
            {
                DeleteApk(false);
                SetResult(Result.Ok, _resultIntent);
                Finish();
            }
        }

        /// <summary>
        /// Back is sent to OnBackPressed and reported as handled, so the framework never applies
        /// its own Back behaviour here.
        /// </summary>
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                OnBackPressed();

                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Runs each time the menu opens, so item states follow the current task and app state. In
        /// an interactive session the delete-application item is enabled only when the configured
        /// app is installed and neither this task nor that app is running.
        /// </summary>
        public override bool OnPrepareOptionsMenu(IMenu menu)
        {
            var settings = menu.FindItem(Resource.Id.menu_settings);
            //if null if run from Receiver
            bool isAppInstalled = false;
            
            if (!string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp))
            {
                isAppInstalled = IsAppInstalled(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package);
            }

            bool appIsRunning = IsAppRunning();
            // An AppUseDB flag of "1" with the app no longer installed is treated as stale: the
            // flag is reset to "0" and the app counts as not running.
            if (appIsRunning && !isAppInstalled)
            {
                UpdateNexusSetting("AppUseDB", "0");
                appIsRunning = false;
            }

            if (settings != null)
            {
                if (isAppInstalled)
                {
                    // The title names the configured app when its name matches one of the two
                    // known values, compared after ToUpper. Any other installed app keeps the
                    // title from the menu resource.
                    if (ClientSettings.CurrentSettings.MobileApp.ToUpper() == "HERMES")
                    {
                        settings.SetTitle(Resource.String.DeleteHermesAndData);
                    }
                    if (ClientSettings.CurrentSettings.MobileApp.ToUpper() == "RTM")
                    {
                        settings.SetTitle(Resource.String.DeleteRtmAndData);
                    }
                }
                else
                {
                    settings.SetTitle(Resource.String.DeleteApplicationAndData);
                }

                if (!isAppInstalled || IsTaskRunning || appIsRunning)
                {
                    settings.SetEnabled(false);
                }
                else
                {
                    settings.SetEnabled(true);
                }
            }

            var log = menu.FindItem(Resource.Id.menu_log);
            var db = menu.FindItem(Resource.Id.menu_db);
            // The log and database items require an existing local database, no running task and
            // the configured app not running.
            bool enabled = _logic.m_oClientApp.ExistsDatabase() && !IsTaskRunning && !appIsRunning;
            if (log != null)
                log.SetEnabled(enabled);
            if (db != null)
                db.SetEnabled(enabled);

            var update = menu.FindItem(Resource.Id.menu_update);
            if (update != null)
                update.SetEnabled(!IsTaskRunning);
            
            var help = menu.FindItem(Resource.Id.menu_help);
            if (help != null)
                help.SetEnabled(!IsTaskRunning);
           
            var importCfg = menu.FindItem(Resource.Id.menu_importCfg);
            if (importCfg != null)
                importCfg.SetEnabled(!IsTaskRunning);
            
            return base.OnPrepareOptionsMenu(menu);
        }

        /// <summary>
        /// A called-by-app session gets no options menu at all.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (_fromApp)
            {
                return false;
            }
            var inflater = new MenuInflater(this);
            inflater.Inflate(Resource.Layout.Menu, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Dispatches menu commands. The handlers only start dialogs or flows. Destructive work
        /// waits for the Yes buttons of the matching alerts, except for config import, which runs
        /// from the ShowConfirm Yes action.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            CloseOptionsMenu();

            switch (item.ItemId)
            {
                // Asks first. On Yes, imports the configuration and reports either success or the
                // failure. A missing file gets its own message that includes the exception text.
                case Resource.Id.menu_importCfg:
                    var confirmMsg = Resources.GetString(Resource.String.ConfigConfirmationMsg);
                    ShowConfirm(confirmMsg, () =>
                    {
                        if (ClientSettings.ImportConfig(out var exc))
                        {
                            ShowInfo(Resource.String.ConfigImportMsg, false);
                        }
                        else
                        {
                            if (exc is System.IO.FileNotFoundException)
                            {
                                ShowInfo(string.Format(Resources.GetString(Resource.String.ConfigImportErrorMsgFile), exc.Message), null, false);
                            }
                            else
                            {
                                ShowInfo(Resources.GetString(Resource.String.ConfigImportErrorMsg) + System.Environment.NewLine + exc.Message, null, false);
                            }
                        }
                    },
                    () =>
                    {
                        return;
                    });

                    return true;
                // Does nothing when no mobile app is configured. Otherwise it opens the two-step
                // delete confirmation.
                case Resource.Id.menu_settings:
                    if (!string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp))
                        DeleteApp();
                    return true;
                // This item opens the delete-database confirmation.
                case Resource.Id.menu_log:

                    DeleteDb();

                    return true;
                case Resource.Id.menu_db:
                    SendDb();
                    return true;
                // Opens the settings screen and closes this activity.
                case Resource.Id.menu_help:
                    StartActivity(typeof(Settings));
                    Finish();

                    return true;
                case Resource.Id.menu_about:
                    StartActivity(typeof(About));

                    return true;
                // Flags the logic to update the client, then starts a normal sync. SyncEnd sees
                // the flag and validates or launches the downloaded installer.
                case Resource.Id.menu_update:

                    _logic.UpdateClient = true;
                    SyncButtonClick(null, null);

                    return true;
            }

            return false;
        }

        /// <summary>
        /// Detaches event handlers and releases the spinner adapter and the five shared alert
        /// dialogs, so the Java-side objects no longer reference this activity.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_cmbServerConnections != null)
                {
                    _cmbServerConnections.ItemSelected -= CmbServerConnectionsItemSelected;
                    if (_cmbServerConnections.Adapter != null)
                    {
                        using (var arrayAdapter = _cmbServerConnections.Adapter as ArrayAdapter)
                        {
                            if (arrayAdapter != null)
                            {
                                arrayAdapter.Clear();
                            }
                        }
                        _cmbServerConnections.Adapter.Dispose();
                        _cmbServerConnections.Adapter = null;
                    }
                }

                if (_syncButton != null)
                {
                    _syncButton.Click -= SyncButtonClick;
                }

                if (_deleteAppAlert != null)
                {
                    _deleteAppAlert.Dispose();
                    _deleteAppAlert = null;
                }
                if (_deleteAppConfirmAlert != null)
                {
                    _deleteAppConfirmAlert.Dispose();
                    _deleteAppConfirmAlert = null;
                }
                if (_deleteDbAlert != null)
                {
                    _deleteDbAlert.Dispose();
                    _deleteDbAlert = null;
                }
                if (_sendAlert != null)
                {
                    _sendAlert.Dispose();
                    _sendAlert = null;
                }
                if (_messageAlert != null)
                {
                    _messageAlert.Dispose();
                    _messageAlert = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// A sync is allowed when no mobile app is configured or the configured app is not
        /// installed. Otherwise a called-by-app session only needs no running task, and an
        /// interactive session also requires that the configured app is not running.
        /// </summary>
        private bool CanProceedWithSync()
        {
            if (string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp))
            {
                return true;
            }

            if (!IsAppInstalled(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package))
            {
                return true;
            }

            if (_fromApp)
            {
                return !IsTaskRunning;
            }
            else
            {
                return !IsAppRunning() && !IsTaskRunning;
            }
        }

        /// <summary>
        /// Builds the locale from the lowercased language code, then sets it as the Java default
        /// and in the resource configuration, which is what the later GetString calls read.
        /// </summary>
        private void SetDefaultUICulture()
        {
            var locale = new Locale(ClientSettings.CurrentSettings.LanguageCode.ToLower());
            Locale.Default = locale;
            var config = new Configuration { Locale = locale };
            Resources.UpdateConfiguration(config, Resources.DisplayMetrics);
        }

        /// <summary>
        /// Acts as a one-shot handler. It unsubscribes and stops listening on the first reading,
        /// then logs the network type, the reading in dBm and ASU, and its rating.
        /// </summary>
        private void HandleSignalStrengthChanged(int strength)
        {
            _signalStrengthListener.SignalStrengthChanged -= HandleSignalStrengthChanged;
            _telephonyManager.Listen(_signalStrengthListener, PhoneStateListenerFlags.None);
            // Converts the ASU reading into dBm. For example, 10 gives -113 + 20 = -93 dBm, which
            // GetDbmStatus rates "Good". 31 gives -51, rated "Great".
            var dBm = -113 + (2 * strength);
            AppendLogToFile($"Network type: {_telephonyManager.NetworkType}; signal level: {dBm} dBm {strength} ASU; {GetDbmStatus(dBm)}");
        }

        /// <summary>
        /// The bands are: above -87 is Great, -96 to -87 is Good, -106 to -97 is Fair, and -107 or
        /// lower is Bad. For example, -97 fails the Good test and is rated Fair.
        /// </summary>
        private string GetDbmStatus(int dBm)
        {
            if (dBm > -87)
            {
                return "Great";
            }
            if ((dBm <= -87) && (dBm > -97))
            {
                return "Good";
            }
            return dBm > -107 ? "Fair" : "Bad";
        }

        /// <summary>
        /// Starts the interactive sync on a background task. The continuation posts
        /// OnSuccessfulFinish to the UI thread after SyncMain returns. SyncMain catches its own
        /// exceptions, so that cleanup runs after both success and failure.
        /// </summary>
        private void SyncMainWithTaskLibrary()
        {
            // With no server connections there is nothing to sync, so the controls that
            // SyncButtonClick disabled are turned back on.
            if (_cmbServerConnections != null && ((ArrayAdapter)_cmbServerConnections.Adapter).Count == 0)
            {
                _cmbServerConnections.Enabled = _syncButton.Enabled = true;
                return;
            }

            _bytesRecv = _bytesSent = 0;

            _status.Visibility = _received.Visibility = _sent.Visibility = _textRssi.Visibility = ViewStates.Visible;
            _lblreceived.Visibility = _lblsent.Visibility = _lblRssi.Visibility = ViewStates.Visible;
            _pBar.Visibility = ViewStates.Visible;

            // Without a spinner selection event, the server comes from the selected spinner item,
            // or the first item when the position is negative.
            if (string.IsNullOrEmpty(_serverLocation) && _cmbServerConnections != null)
                _serverLocation = (string)((ArrayAdapter)_cmbServerConnections.Adapter).GetItem((_cmbServerConnections.SelectedItemPosition >= 0 ? _cmbServerConnections.SelectedItemPosition : 0));

            System.Threading.Tasks.Task.Factory.StartNew(SyncMain)
                .ContinueWith(task => RunOnUiThread(OnSuccessfulFinish));
        }

        /// <summary>
        /// Runs on a worker thread. UI work goes through RunOnUiThread. The settings are copied
        /// into ClientLogic just before Run, so edits made since the last sync take effect.
        /// </summary>
        private void SyncMain()
        {
            try
            {
                IsTaskRunning = true;
                // Sets NexusUseDB to "1" and resets AppUseDB to "0" before the run, so other
                // readers of these settings see that this client holds the database.
                UpdateNexusUseDB(true);//mark that nexus is using the database
                RunOnUiThread(InvalidateOptionsMenu);
                VerifyApplicationFolder();

                // Clears the error from an earlier run so that OnSuccessfulFinish judges only this
                // run.
                if (_resultIntent.HasExtra("Error"))
                    _resultIntent.RemoveExtra("Error");

                _logic.m_oClientApp.Username = _logic.Username = ClientSettings.CurrentSettings.Username;
                _logic.Password = ClientSettings.CurrentSettings.Password;
                _logic.UseCompression = ClientSettings.CurrentSettings.Compression;
                _logic.m_oClientApp.ConnectionString = ClientSettings.CurrentSettings.ConnectionString;
                _logic.m_oClientApp.ApplicationFolder = ClientSettings.CurrentSettings.ClientLocation;
                _logic.RetriesNumber = ClientSettings.CurrentSettings.RetryParams.Retries;
                _logic.RetryInterval = ClientSettings.CurrentSettings.RetryParams.RetryInterval;

                _logic.Run(_serverLocation);
            }
            catch (Exception ex)
            {
                // On failure the controls are re-enabled and ShowError records the message in the
                // result intent. The cleanup below still runs.
                RunOnUiThread(() => _syncButton.Enabled = _cmbServerConnections.Enabled = true);

                ShowError(ex.Message);
            }

            // Clears the running flag here and in the saved state, and sets NexusUseDB back to "0"
            // before SyncEnd runs.
            SavedStates.Remove("IsTaskRunning");
            IsTaskRunning = false;
            UpdateNexusUseDB(false);//mark that nexus is not using the database
            RunOnUiThread(SyncEnd);
        }

        /// <summary>
        /// Ends a sync or a send-database run on the UI thread. It unlocks orientation and
        /// refreshes the menu. Called-by-app sessions stop here. Interactive sessions re-enable
        /// controls and then continue any pending client update.
        /// </summary>
        private void SyncEnd()
        {
            _screenOrientation = null;

            InvalidateOptionsMenu();

            if (_fromApp)
                return;

            try
            {
                _cmbServerConnections.Enabled = _syncButton.Enabled = true;

                if (!_logic.UpdateClient)
                    return;

                // When an installer file is known, the update flag is cleared and
                // ValidateInstallation decides whether to launch it. Without an installer, another
                // sync starts with the flag still set.
                if (_logic.InstallerFullFileName != null)
                {
                    _logic.UpdateClient = false;
                    _pBar.Visibility = ViewStates.Visible;
                    ValidateInstallation();
                }
                else
                    SyncButtonClick(null, null);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Starts a command run in the background. Controls stay disabled until OnSuccessfulFinish
        /// runs after ExecMain returns. It is used for called-by-app sessions and for the
        /// send-database flow.
        /// </summary>
        private void ExecMainWithTaskLibrary()
        {
            _pBar.Visibility = ViewStates.Visible;

            _bytesRecv = _bytesSent = 0;

            _status.Visibility = _received.Visibility = _sent.Visibility = _textRssi.Visibility = ViewStates.Visible;
            _lblreceived.Visibility = _lblsent.Visibility = _lblRssi.Visibility = ViewStates.Visible;
            _syncButton.Enabled = false;
            _cmbServerConnections.Enabled = false;

            System.Threading.Tasks.Task.Factory.StartNew(ExecMain)
                .ContinueWith(task => RunOnUiThread(OnSuccessfulFinish));
        }

        /// <summary>
        /// Runs on a worker thread. It prepares the folder, removes any leftover APK and clears the
        /// previous error. Then it copies the settings into ClientLogic and executes the command
        /// against the server location stored in settings, not the spinner choice.
        /// </summary>
        private void ExecMain()
        {
            try
            {
                IsTaskRunning = true;

                RunOnUiThread(InvalidateOptionsMenu);

                VerifyApplicationFolder();
                DeleteApk(false);

                if (_resultIntent.HasExtra("Error"))
                    _resultIntent.RemoveExtra("Error");

                // When the configured app name matches this value case-insensitively, AppUseDB is
                // set to "1" before the command runs.
                if (_fromApp && string.Compare(ClientSettings.CurrentSettings.MobileApp, "Hermes", true, CultureInfo.InvariantCulture) == 0)
                {
                    UpdateNexusSetting("AppUseDB", "1");
                }
                _logic.m_oClientApp.Username = _logic.Username = ClientSettings.CurrentSettings.Username;
                _logic.Password = ClientSettings.CurrentSettings.Password;
                _logic.UseCompression = ClientSettings.CurrentSettings.Compression;
                _logic.m_oClientApp.ConnectionString = ClientSettings.CurrentSettings.ConnectionString;
                _logic.m_oClientApp.ApplicationFolder = ClientSettings.CurrentSettings.ClientLocation;
                _logic.RetriesNumber = ClientSettings.CurrentSettings.RetryParams.Retries;
                _logic.RetryInterval = ClientSettings.CurrentSettings.RetryParams.RetryInterval;

                _logic.Exec(ClientSettings.CurrentSettings.ServerLocation, _commandName, _commandParams);
            }
            catch (Exception ex)
            {
                RunOnUiThread(() => _syncButton.Enabled = _cmbServerConnections.Enabled = true);

                ShowError(ex.Message);
            }

            RunOnUiThread(ExecEnd);
        }

        /// <summary>
        /// For "SendDb" it goes through SyncEnd, which re-enables the interactive controls. Other
        /// commands only close the options menu. Either way the running flag and orientation lock
        /// are cleared.
        /// </summary>
        private void ExecEnd()
        {
            InvalidateOptionsMenu();

            if (_commandName == "SendDb")
            {
                SyncEnd();
            }
            else
                CloseOptionsMenu();

            IsTaskRunning = false;
            _screenOrientation = null;
        }

        /// <summary>
        /// The shared UI-thread end step for both task kinds. It resets run state and controls and
        /// appends the error note when WithErrors is set. Unless an error was recorded, it moves on
        /// to installing the configured app.
        /// </summary>
        private void OnSuccessfulFinish()
        {
            IsTaskRunning = false;
            _screenOrientation = null;

            InvalidateOptionsMenu();

            _pBar.Visibility = ViewStates.Invisible;
            _syncButton.Enabled = true;
            _cmbServerConnections.Enabled = true;

            if (WithErrors)
            {
                _status.Text += " With errors! Check file NexusErrors.txt for details";
            }

            if (_resultIntent.HasExtra("Error"))
                return;

            // The APK name must be longer than four characters and contain ".apk". For example,
            // "a.apk" (5 characters) passes, while ".apk" alone does not.
            if (!string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp) 
                && ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk.Length > 4 
                && ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk.Contains(".apk"))
            {
                try
                {
                    // An APK whose version already matches the installed package is deleted first,
                    // so the install prompt below opens only for a different version that is still
                    // on disk.
                    VerifyInstallationAndDeleteApkIfNecessary();

                    //Install
                    Java.IO.File apkFile = new Java.IO.File(System.IO.Path.Combine(ClientSettings.CurrentSettings.ClientLocation, ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk).Replace("\\", "/"));
                    if (apkFile.Exists())
                    {
                        // The installer is offered only when the local database exists. Otherwise
                        // the user sees a verification message and the APK stays on disk.
                        if (SqlHelper.ExistsDatabase(ClientSettings.CurrentSettings.ConnectionString))
                        {
                            var intent = new Intent(Intent.ActionView);
                            var contentUri = Android.Net.Uri.FromFile(apkFile);
                            intent.SetDataAndType(contentUri, "application/vnd.android.package-archive");
                            StartActivityForResult(intent, InstallIntentCode);
                        }
                        else
                        {
                            ShowInfo(Resource.String.ExistingDatabaseVerificationMessage);
                        }
                    }
                    apkFile.Dispose();
                }
                catch (Exception ex)
                {
                    ShowInfo(ex.Message, null, false);
                }
            }
        }

        /// <summary>
        /// Makes sure ClientSettings.ClientLocation names an existing folder. An empty setting
        /// becomes the root directory. A folder that cannot be created is replaced by a sibling
        /// under the root directory. The resolved location is then written back to settings.
        /// </summary>
        private void VerifyApplicationFolder()
        {
            string appFolder = ClientSettings.CurrentSettings.ClientLocation;

            if (appFolder.Length == 0 || (appFolder.Length > 0 && !Directory.Exists(appFolder)))
            {
                if (appFolder.Length > 0)
                {
                    try
                    {
                        //Crash if no permission or external media not available
                        if (!Directory.Exists(appFolder))
                        {
                            Directory.CreateDirectory(appFolder);
                        }
                    }
                    catch (Exception createFailEx)
                    {
                        AppendErrorToFile(string.Format("Error creating folder '{0}' : {1}", appFolder, createFailEx.Message));
                        //apparently can't create at that location, so use a custom folder
                        if (appFolder.LastIndexOf("/", StringComparison.Ordinal) == appFolder.Length - 1)
                            appFolder = appFolder.Substring(0, appFolder.Length - 1);
                        appFolder = appFolder.Substring(appFolder.LastIndexOf("/", StringComparison.Ordinal));
                        appFolder = FileHelper.RootDirectory + appFolder + "_00";
                        if (!Directory.Exists(appFolder))
                        {
                            Directory.CreateDirectory(appFolder);
                        }
                        AppendErrorToFile(string.Format("Created folder '{0}' instead. ", appFolder));
                        ShowError(string.Format(Resources.GetString(Resource.String.FolderCreationNotificationMessage), appFolder));
                    }
                }
                else
                {
                    appFolder = FileHelper.RootDirectory;
                }

                ClientSettings.CurrentSettings.ClientLocation = appFolder;

                try
                {
                    var cv = new ContentValues();
                    cv.Put("SettingValue", ClientSettings.CurrentSettings.ClientLocation);
                    // An update-then-insert upsert of the ClientLocation setting. When the update
                    // changes no rows, a row with the setting name is inserted. The connection
                    // string and client location are then refreshed from settings.
                    int rows = ContentResolver.Update(Android.Net.Uri.Parse(NexusSettingsContentProvider.ContentUri + "/2" + "/ClientLocation"), cv, null, null);
                    if (rows <= 0)
                    {
                        cv.Put("SettingName", "ClientLocation");
                        ContentResolver.Insert(NexusSettingsContentProvider.ContentUri, cv);
                    }

                    ClientSettings.UpdateConnectionString();
                    ClientSettings.UpdateClientLocation();
                }
                catch (Exception ex)
                {
                    AppendErrorToFile(ex.Message);
                }
            }
        }

        /// <summary>
        /// Counts the configured app as running when it tops one of up to 100 running tasks.
        /// Failing that, it reads the AppUseDB setting, where "1" also counts as running.
        /// </summary>
        private bool IsAppRunning()
        {
            bool isAppRunning = false;

            if (!string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp))
            {
                ActivityManager manager = (ActivityManager)GetSystemService(ActivityService);
                ActivityManager.RunningTaskInfo info = manager.GetRunningTasks(100).FirstOrDefault(task =>
                {
                    return task.TopActivity.PackageName == ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package;
                });
                isAppRunning = info != null;
            }

            if (!isAppRunning)
            {
                isAppRunning = "1" == QueryNexusSetting("AppUseDB");
            }

            return isAppRunning;
        }


        /// <summary>
        /// Claiming the database also resets AppUseDB to "0". Releasing it only sets NexusUseDB to
        /// "0".
        /// </summary>
        public void UpdateNexusUseDB(bool useDB)
        {
            if (useDB)
            {
                UpdateNexusSetting("AppUseDB", "0");
            }

            UpdateNexusSetting("NexusUseDB", useDB ? "1" : "0");
        }

        /// <summary>
        /// Makes up to 10 provider queries and stops at the first non-null SettingValue. It returns
        /// null when the row never appears or the cursor is null every time.
        /// </summary>
        internal static string QueryNexusSetting(string settingName)
        {
            string value = null;
            int retries = 10;
            var uri = Android.Net.Uri.Parse(NexusSettingsContentProvider.ContentUri + "/" + settingName);
            while (retries-- > 0 && value == null)
            {
                using (ICursor cursor = Application.Context.ContentResolver.Query(uri, null, null, null, null))
                {
                    if (cursor != null)
                    {
                        if (cursor.MoveToFirst())
                        {
                            value = cursor.GetString(cursor.GetColumnIndex("SettingValue"));
                        }
                        cursor.Close();
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Updates the named setting's SettingValue. When no row changes, it inserts a new row that
        /// carries both SettingName and SettingValue.
        /// </summary>
        internal static void UpdateNexusSetting(string setting, string value)
        {
            ContentValues cv = new ContentValues();
            cv.Put("SettingValue", value);
            int rows = Application.Context.ContentResolver.Update(Android.Net.Uri.Parse(NexusSettingsContentProvider.ContentUri + "/2" + "/" + setting), cv, null, null);
            if (rows <= 0)
            {
                cv.Put("SettingName", setting);
                Application.Context.ContentResolver.Insert(NexusSettingsContentProvider.ContentUri, cv);
            }
        }

        /// <summary>
        /// Checks the installed application list for an exact package-name match. A failure is
        /// shown to the user and treated as not installed.
        /// </summary>
        private bool IsAppInstalled(string packageName)
        {
            try
            {
                IList<ApplicationInfo> appInfoList = PackageManager.GetInstalledApplications(0);
                return appInfoList.Any(ai => ai.PackageName == packageName);
            }
            catch (Exception ex)
            {
                ShowInfo(ex.Message, null, false);
                return false;
            }
        }

        /// <summary>
        /// Deletes the configured app's APK from the client folder, if present. With
        /// alsoUninstallApp it also opens the system uninstall screen for an installed package.
        /// OnActivityResult handles the result under UninstallIntentCode.
        /// </summary>
        private void DeleteApk(bool alsoUninstallApp)
        {
            if (string.IsNullOrEmpty(ClientSettings.CurrentSettings.MobileApp))
                return;

            try
            {
                string apkFullPath = System.IO.Path.Combine(ClientSettings.CurrentSettings.ClientLocation, ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk).Replace("\\", "/");
                Java.IO.File apkFile = new Java.IO.File(apkFullPath);
                if (apkFile.Exists())
                {
                    apkFile.Delete();
                }
                apkFile.Dispose();
                if (alsoUninstallApp && IsAppInstalled(ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package))
                {
                    var packageURI = Android.Net.Uri.Parse("package:" + ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package);
                    if (packageURI != null)
                    {
                        Intent intent = new Intent(Intent.ActionDelete, packageURI);
                        StartActivityForResult(intent, UninstallIntentCode);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowInfo(ex.Message, null, false);
            }
        }

        /// <summary>
        /// Deletes the APK only when the archive's version code and version name both equal those
        /// of the installed package. A package that is not installed, an unreadable archive or any
        /// exception leaves the file in place.
        /// </summary>
        private void VerifyAndDeleteApk(string apkFullPath, string packageName)
        {
            //if same version, delete apk
            bool canDelete = false;
            try
            {
                var packageInfo = PackageManager.GetPackageArchiveInfo(apkFullPath, 0);
                if (packageInfo != null)
                {
                    int newVersionCode = packageInfo.VersionCode;
                    string newVersionName = packageInfo.VersionName;
                    PackageInfo curPackageInfo;
                    try
                    {
                        curPackageInfo = PackageManager.GetPackageInfo(packageName, 0);
                    }
                    catch
                    {
                        curPackageInfo = null;
                    }
                    
                    if (curPackageInfo != null)
                    {
                        if (newVersionCode == curPackageInfo.VersionCode
                            && newVersionName == curPackageInfo.VersionName)
                        {
                            canDelete = true;
                        }
                    }
                    
                }
            }
            catch
            {
                canDelete = false;
            }

            if (canDelete)
            {
                try
                {
                    Java.IO.File apkFile = new Java.IO.File(apkFullPath);
                    if (apkFile.Exists())
                    {
                        apkFile.Delete();
                    }
                    apkFile.Dispose();
                }
                catch (Exception ex)
                {
                    ShowInfo(ex.Message, null, false);
                }
            }
        }

        /// <summary>
        /// Checks both the configured app's APK and this client's own APK in the client folder,
        /// deleting each one whose version is already installed.
        /// </summary>
        private void VerifyInstallationAndDeleteApkIfNecessary()
        {

            string apkFullPath = System.IO.Path.Combine(ClientSettings.CurrentSettings.ClientLocation, ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Apk).Replace("\\", "/");
            string packageName = ClientSettings.AppWithName(ClientSettings.CurrentSettings.MobileApp).Package;
            VerifyAndDeleteApk(apkFullPath, packageName);

            apkFullPath = System.IO.Path.Combine(ClientSettings.CurrentSettings.ClientLocation, ClientSettings.CurrentSettings.NexusApk).Replace("\\", "/");
            packageName = ClientSettings.CurrentSettings.NexusPackage;
            VerifyAndDeleteApk(apkFullPath, packageName);
        }

        /// <summary>
        /// Reads the installer config XML. The "name" element gives the installer file inside the
        /// client folder. The "version" element is compared with this assembly's version. "name"
        /// must come before "version", because a missing installer path makes UpdateClient return
        /// without action.
        /// </summary>
        private void ValidateInstallation()
        {
            if (!System.IO.File.Exists(_logic.InstallerConfigFullFileName))
                return;

            using (var reader = new XmlTextReader(_logic.InstallerConfigFullFileName))
            {
                string installerFullFileName = null;
                while (reader.Read())
                {
                    switch (reader.Name)
                    {
                        case "name":

                            installerFullFileName = System.IO.Path.Combine(ClientSettings.CurrentSettings.ClientLocation, reader.ReadString());
                            break;
                        case "version":

                            // A different version launches the installer. An equal version means
                            // the update is already installed, so the config file and installer
                            // are deleted and "updated" is reported.
                            if (reader.ReadString() != Assembly.GetExecutingAssembly().GetName().Version.ToString())
                                UpdateClient(installerFullFileName);
                            else
                            {
                                reader.Close();
                                System.IO.File.Delete(_logic.InstallerConfigFullFileName);
                                if (installerFullFileName != null && System.IO.File.Exists(installerFullFileName))
                                {
                                    System.IO.File.Delete(installerFullFileName);
                                    ShowInfo(Resource.String.UpdatedMsg);
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the system package installer for the file and finishes this activity. A null,
        /// empty or missing path does nothing.
        /// </summary>
        private void UpdateClient(string installerFullFileName)
        {
            if (string.IsNullOrEmpty(installerFullFileName))
                return;

            if (!System.IO.File.Exists(installerFullFileName))
                return;

            try
            {
                var intent = new Intent(Intent.ActionView);
                var contentUri = Android.Net.Uri.FromFile(new Java.IO.File(installerFullFileName));

                intent.SetDataAndType(contentUri, "application/vnd.android.package-archive");
                StartActivity(intent);

                Finish();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Builds the shared alerts once per activity. None can be cancelled by Back or an outside
        /// tap, so every path ends in a button handler. Deleting the app takes two confirmations:
        /// the first alert's Yes opens the second.
        /// </summary>
        private void ConfigureAlerts()
        {
            _deleteAppAlert = new AlertDialog.Builder(this).Create();
            _deleteAppAlert.SetTitle("");
            _deleteAppAlert.SetMessage(Resources.GetString(Resource.String.DeleteConfirmationMessage));
            _deleteAppAlert.SetButton(Resources.GetString(Resource.String.Yes), DeleteAppClick);
            _deleteAppAlert.SetButton2(Resources.GetString(Resource.String.No), DeleteAppClick);
            _deleteAppAlert.SetCancelable(false);
            _deleteAppAlert.SetCanceledOnTouchOutside(false);

            _deleteAppConfirmAlert = new AlertDialog.Builder(this).Create();
            _deleteAppConfirmAlert.SetTitle("");
            _deleteAppConfirmAlert.SetMessage(Resources.GetString(Resource.String.DeleteConfirmationMessage2));
            _deleteAppConfirmAlert.SetButton(Resources.GetString(Resource.String.Yes), DeleteAppConfirmClick);
            _deleteAppConfirmAlert.SetButton2(Resources.GetString(Resource.String.No), DeleteAppConfirmClick);
            _deleteAppConfirmAlert.SetCancelable(false);
            _deleteAppConfirmAlert.SetCanceledOnTouchOutside(false);

            _deleteDbAlert = new AlertDialog.Builder(this).Create();
            _deleteDbAlert.SetTitle("");
            // The database delete uses the same second-step message text as the app delete.
            _deleteDbAlert.SetMessage(Resources.GetString(Resource.String.DeleteConfirmationMessage2));
            _deleteDbAlert.SetButton(Resources.GetString(Resource.String.Yes), DeleteDbClick);
            _deleteDbAlert.SetButton2(Resources.GetString(Resource.String.No), DeleteDbClick);
            _deleteDbAlert.SetCancelable(false);
            _deleteDbAlert.SetCanceledOnTouchOutside(false);

            _sendAlert = new AlertDialog.Builder(this).Create();
            _sendAlert.SetTitle("");
            _sendAlert.SetMessage(Resources.GetString(Resource.String.SendConfirmationMessage));
            _sendAlert.SetButton(Resources.GetString(Resource.String.Yes), SendDbConfirmationClick);
            _sendAlert.SetButton2(Resources.GetString(Resource.String.No), SendDbConfirmationClick);
            _sendAlert.SetCancelable(false);
            _sendAlert.SetCanceledOnTouchOutside(false);

            // The general message box. Its message is replaced on each ShowError or ShowInfo call,
            // and its OK button goes to ConfirmClick unless ShowInfo installs another action.
            _messageAlert = new AlertDialog.Builder(this).Create();
            _messageAlert.SetTitle("");
            _messageAlert.SetMessage("");
            _messageAlert.SetIcon(Resource.Drawable.icon);
            _messageAlert.SetButton(Resources.GetString(Resource.String.Ok), ConfirmClick);
            _messageAlert.SetCancelable(false);
            _messageAlert.SetCanceledOnTouchOutside(false);
        }

        /// <summary>
        /// Fills the spinner with connection names in settings order, so a spinner position equals
        /// an index into ServerConnections. It selects the connection whose location equals the
        /// current ServerLocation. With duplicates the last match wins, and the default is index 0.
        /// </summary>
        private void FillServerConnections()
        {
            int selIndex = 0;
            try
            {
                string[] names = new string[ClientSettings.CurrentSettings.ServerConnections.Count];
                int i = 0;
                foreach (var scn in ClientSettings.CurrentSettings.ServerConnections)
                {
                    names[i] = scn.Name;
                    if (scn.ServerLocation == ClientSettings.CurrentSettings.ServerLocation)
                        selIndex = i;
                    i++;
                }
                var spinnerArrayAdapter = new ArrayAdapter(this, Android.Resource.Layout.SimpleSpinnerItem, names);
                spinnerArrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
                _cmbServerConnections.Adapter = spinnerArrayAdapter;
                if (selIndex != -1)
                    _cmbServerConnections.SetSelection(selIndex);
            }
            catch (Exception ex)
            {
                ShowInfo(ex.Message, null, false);
            }
        }

        /// <summary>
        /// The sync button stays disabled while the confirmation is open. Both buttons of the alert
        /// re-enable it.
        /// </summary>
        private void DeleteApp()
        {
            _syncButton.Enabled = false;
            _deleteAppAlert.Show();
        }

        private void DeleteDb()
        {
            _syncButton.Enabled = false;
            _deleteDbAlert.Show();
        }

        /// <summary>
        /// Disables the spinner and sync button until the user answers. No re-enables them. Yes
        /// keeps them disabled through the run.
        /// </summary>
        private void SendDb()
        {
            _cmbServerConnections.Enabled = _syncButton.Enabled = false;
            _sendAlert.Show();
        }

        /// <summary>
        /// Starts an interactive sync. Orientation is locked and the controls are disabled first.
        /// If CanProceedWithSync refuses or anything throws, all three are restored and an error is
        /// shown.
        /// </summary>
        private void SyncButtonClick(object sender, EventArgs e)
        {
            try
            {
                _screenOrientation = Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait
                    ? ScreenOrientation.SensorPortrait
                    : ScreenOrientation.SensorLandscape;

                _syncButton.Enabled = false;
                if (_cmbServerConnections != null)
                {
                    _cmbServerConnections.Enabled = false;
                }
                if (CanProceedWithSync())
                {
                    SyncMainWithTaskLibrary();
                }
                else
                {
                    _syncButton.Enabled = true;
                    _screenOrientation = null;
                    if (_cmbServerConnections != null)
                    {
                        _cmbServerConnections.Enabled = true;
                    }

                    ShowError(Resource.String.TryLater);
                }
            }
            catch (Exception ex)
            {
                _screenOrientation = null;
                _syncButton.Enabled = true;
                if (_cmbServerConnections != null)
                {
                    _cmbServerConnections.Enabled = true;
                }

                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Yes moves to the second confirmation. No re-enables the sync button.
        /// </summary>
        private void DeleteAppClick(object sender, DialogClickEventArgs args)
        {
            if (args.Which == (int)DialogButtonType.Positive)//Yes
            {
                _deleteAppConfirmAlert.Show();
            }
            else
            {
                _syncButton.Enabled = true;
            }
        }

        /// <summary>
        /// Finishes with the result intent only in a called-by-app session, and only after a
        /// completed info message or a recorded error. Otherwise OK just closes the dialog.
        /// </summary>
        private void ConfirmClick(object sender, DialogClickEventArgs args)
        {
            if (_completed || _resultIntent.HasExtra("Error"))
            {
                if (_fromApp)
                {
                    if (_messageAlert.IsShowing) _messageAlert.Dismiss();
                    SetResult(Result.Ok, _resultIntent);
                    Finish();
                }
            }
        }

        /// <summary>
        /// On Yes, calls Initialize(false) and Uninstall on the client application, then deletes
        /// the APK and opens the system uninstall screen for the app.
        /// </summary>
        private void DeleteAppConfirmClick(object sender, DialogClickEventArgs args)
        {
            _syncButton.Enabled = true;

            if (args.Which != (int)DialogButtonType.Positive)//Yes
            {
                return;
            }

            _logic.m_oClientApp.Initialize(false);
            _logic.m_oClientApp.Uninstall();

            DeleteApk(true);
        }

        /// <summary>
        /// On Yes, calls Initialize(false) and Uninstall on the client application. The APK and the
        /// installed app are left alone.
        /// </summary>
        private void DeleteDbClick(object sender, DialogClickEventArgs args)
        {
            _syncButton.Enabled = true;

            if (args.Which != (int)DialogButtonType.Positive)//Yes
            {
                return;
            }

            _logic.m_oClientApp.Initialize(false);
            _logic.m_oClientApp.Uninstall();
        }

        /// <summary>
        /// On Yes, starts the send-database command. It removes the context file, creates a fresh
        /// ClientLogic, backs up the database and passes the backup path as the "Database"
        /// parameter. Then it locks orientation and runs the command.
        /// </summary>
        private void SendDbConfirmationClick(object sender, DialogClickEventArgs args)
        {
            if (args.Which != (int)DialogButtonType.Positive) //yes
            {
                _cmbServerConnections.Enabled = _syncButton.Enabled = true;
                return;
            }

            var contextFile = new Java.IO.File(_logic.ContextFullFileName.Replace("\\", "/"));
            if (contextFile.Exists())
            {
                contextFile.Delete();
            }
            contextFile.Dispose();

            _logic = new ClientLogic(new ClientApplication(this, this.ApplicationContext));
            _logic.m_oClientApp.BackupDatabase();

            _commandName = "SendDb";
            _commandParams.Clear();
            ClientSettings.UpdateConnectionString();
            // The path is RootDirectory/Backup plus the file name taken from the connection
            // string. For example, a connection string ending in "/data/app.db" gives
            // "Backup/app.db" under the root.
            _commandParams.Add("Database", System.IO.Path.Combine(FileHelper.RootDirectory, "Backup", System.IO.Path.GetFileName(ClientSettings.CurrentSettings.ConnectionString) ?? string.Empty));

            _screenOrientation = Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait
                            ? ScreenOrientation.SensorPortrait
                            : ScreenOrientation.SensorLandscape;

            ExecMainWithTaskLibrary();
        }

        /// <summary>
        /// The position indexes ServerConnections directly, which relies on FillServerConnections
        /// keeping settings order.
        /// </summary>
        private void CmbServerConnectionsItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (e.Position >= 0)
            {
                _serverLocation = ClientSettings.CurrentSettings.ServerConnections[e.Position].ServerLocation;
            }
        }

        #region Implements
        /// <summary>
        /// Takes a signal reading for the active network. For mobile data it registers a one-shot
        /// listener that logs the strength when it arrives, and _rssi stays unknown. For Wi-Fi it
        /// stores the RSSI. For any other case _rssi is int.MinValue.
        /// </summary>
        public void CalculateNetworkStrength()
        {
            var connMan = (ConnectivityManager)GetSystemService(ConnectivityService);
            var wifiManager = (WifiManager)GetSystemService(WifiService);

            int strength = int.MinValue;
            if ((connMan.ActiveNetworkInfo != null && connMan.ActiveNetworkInfo.Type == ConnectivityType.Mobile))
            {
                if (connMan.GetNetworkInfo(ConnectivityType.Mobile) != null && connMan.GetNetworkInfo(ConnectivityType.Mobile).GetState() == NetworkInfo.State.Connected)
                {
                    _telephonyManager = (TelephonyManager)GetSystemService(TelephonyService);
                    // The listener is created and registered on the UI thread.
                    RunOnUiThread(() =>
                    {
                        _signalStrengthListener = new GsmSignalStrengthListener();
                        _telephonyManager.Listen(_signalStrengthListener, PhoneStateListenerFlags.SignalStrengths);
                        _signalStrengthListener.SignalStrengthChanged += HandleSignalStrengthChanged;
                    });
                }
            }
            else if ((connMan.ActiveNetworkInfo != null && connMan.ActiveNetworkInfo.Type == ConnectivityType.Wifi))
            {
                if (connMan.GetNetworkInfo(ConnectivityType.Wifi) != null && connMan.GetNetworkInfo(ConnectivityType.Wifi).GetState() == NetworkInfo.State.Connected)
                {
                    // A reading of 99 is stored as unknown (int.MinValue).
                    strength = wifiManager.ConnectionInfo.Rssi != 99 ? wifiManager.ConnectionInfo.Rssi : int.MinValue;
                }
            }

            _rssi = strength;
        }

        /// <summary>
        /// Appends a timestamped entry to NexusLog.txt, creating the file first if needed. If
        /// ClientLocation is an absolute path, Path.Combine ignores RootDirectory. Failures go to
        /// ShowError, which also writes to the error file.
        /// </summary>
        public void AppendLogToFile(string text)
        {
            try
            {
                string logFullFileName = System.IO.Path.Combine(FileHelper.RootDirectory, ClientSettings.CurrentSettings.ClientLocation, "NexusLog.txt");

                if (!System.IO.File.Exists(logFullFileName))
                {
                    System.IO.File.Create(logFullFileName).Close();
                }

                var buf = new BufferedWriter(new FileWriter(logFullFileName, true));
                buf.Append($"{DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}");
                buf.Append(" : ");
                buf.Append(text);
                // The newline and NewLine together leave a blank line between entries.
                buf.Append('\n');
                buf.NewLine();
                buf.Flush();
                buf.Close();

            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Appends a timestamped entry to NexusErrors.txt in the root directory. Failures go to
        /// ShowInfo rather than ShowError, because ShowError writes back to this file.
        /// </summary>
        public void AppendErrorToFile(string text)
        {
            try
            {
                string logFullFileName = System.IO.Path.Combine(FileHelper.RootDirectory, "NexusErrors.txt");


                if (!System.IO.File.Exists(logFullFileName))
                {
                    System.IO.File.Create(logFullFileName).Close();
                }

                var buf = new BufferedWriter(new FileWriter(logFullFileName, true));
                buf.Append($"{DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}");
                buf.Append(" : ");
                buf.Append(text); buf.Append('\n');
                buf.NewLine();
                buf.Flush(); buf.Close();
            }
            catch (Exception ex)
            {
                ShowInfo(ex.Message);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 and rounds to two decimals. For example,
        /// 1536 gives 1.5 Kb, and 5,242,880 gives 5 Mb. A value of 1024³ or more reaches order 3
        /// and gets "??" as its unit.
        /// </summary>
        public string BytesFormatted(long bytes)
        {
            double dbytes = bytes;
            int order = 0;
            while (dbytes >= 1024)
            {
                dbytes /= 1024;
                order++;
            }
            string format = Math.Round(dbytes, 2) + " {0}";
            string outbytes;
            switch (order)
            {
                case 2:
                    outbytes = "Mb";
                    break;
                case 1:
                    outbytes = "Kb";
                    break;
                case 0:
                    outbytes = "Bytes";
                    break;
                default:
                    outbytes = "??";
                    break;
            }
            return string.Format(format, outbytes);
        }

        /// <summary>
        /// The byte counters accumulate from zero, which each new run sets. UpdateControls shows
        /// them.
        /// </summary>
        public void BytesSent(long sent)
        {
            _bytesSent += sent;
        }

        public void BytesRecvd(long recvd)
        {
            _bytesRecv += recvd;
        }

        /// <summary>
        /// Stores the status, optionally writes it to the error file, then posts a UI refresh. It
        /// can be called from the worker thread.
        /// </summary>
        public void SetStatus(string s, bool logInErrorFile)
        {
            _statusText = s;
            if (logInErrorFile)
            {
                AppendErrorToFile(s);
            }

            UpdateControls();
        }

        public void SetStatus(string s)
        {
            SetStatus(s, false);
        }

        /// <summary>
        /// Posts one refresh to the UI thread, which reads the fields when it runs rather than when
        /// it is posted. Rapid updates can therefore show a later value.
        /// </summary>
        public void UpdateControls()
        {
            RunOnUiThread(() =>
            {
                _status.Text = _statusText;
                _received.Text = BytesFormatted(_bytesRecv);
                _sent.Text = BytesFormatted(_bytesSent);
                _textRssi.Text = _rssi == int.MinValue ? "Unknown Rssi" : _rssi.ToString(CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// Only the text is used. It is stored under a lock on this activity and then shown.
        /// </summary>
        public void UpdateProgress(string text, int total, int x)
        {
            lock (this)
                _statusText = text;
            UpdateControls();
        }

        /// <summary>
        /// Sets the status to the localized initialization message and posts the refresh while
        /// holding the lock.
        /// </summary>
        public void Initialize()
        {
            lock (this)
            {
                _statusText = Resources.GetString(Resource.String.InitializeLogMessage);
                UpdateControls();
            }
        }
        #endregion

        /// <summary>
        /// On the UI thread it clears the running flag and refreshes the menu. It logs the message,
        /// stores it as the result intent's "Error" extra and shows it in the shared message box.
        /// That extra stops the post-run install and allows OK to finish a called-by-app session.
        /// </summary>
        public void ShowError(string message)
        {
            RunOnUiThread(() =>
            {
                IsTaskRunning = false;
                InvalidateOptionsMenu();

                AppendErrorToFile(message);
                _resultIntent.PutExtra("Error", message);
                _messageAlert.SetMessage(message);
                _messageAlert.Show();
            });
        }

        /// <summary>
        /// Resource-id form of ShowError. It resolves the string and follows the same steps.
        /// </summary>
        public void ShowError(int resId)
        {
            RunOnUiThread(() =>
            {
                IsTaskRunning = false;
                InvalidateOptionsMenu();

                AppendErrorToFile(Resources.GetString(resId));
                _resultIntent.PutExtra("Error", GetString(resId));
                _messageAlert.SetMessage(GetString(resId));
                _messageAlert.Show();
            });
        }


        /// <summary>
        /// Sets _completed immediately, then shows the message on the UI thread. A completion
        /// action replaces the OK button handler on the shared dialog, and that handler stays for
        /// later messages that pass no action.
        /// </summary>
        public void ShowInfo(string message, Action completionAction = null, bool complete = false)
        {
            _completed = complete;

            RunOnUiThread(delegate
            {
                _messageAlert.SetMessage(message);
                if (completionAction != null)
                {
                    _messageAlert.SetButton(Resources.GetString(Resource.String.Ok),
                        delegate { completionAction(); });
                }
                _messageAlert.Show();
            });
        }

        /// <summary>
        /// Resource-id form that keeps the current OK button handler.
        /// </summary>
        public void ShowInfo(int resId, bool complete = false)
        {
            _completed = complete;

            RunOnUiThread(() =>
            {
                _messageAlert.SetMessage(GetString(resId));
                _messageAlert.Show();
            });
        }

        /// <summary>
        /// Builds a new, non-cancelable Yes/No dialog on the UI thread, so one of the two actions
        /// always runs and neither may be null.
        /// </summary>
        public void ShowConfirm(string message, Action actionOnYesAnswer, Action actionOnNoAnswer)
        {
            RunOnUiThread(delegate
            {
                var alert = new AlertDialog.Builder(this);

                alert.SetTitle("");
                alert.SetMessage(message);
                alert.SetIcon(Android.Resource.Drawable.IcDialogAlert);

                alert.SetPositiveButton(Resources.GetString(Resource.String.Yes),
                //Positive button clicked
                    delegate { actionOnYesAnswer(); });

                alert.SetNegativeButton(Resources.GetString(Resource.String.No),
                    delegate { actionOnNoAnswer(); }).SetCancelable(false).Show();
            });
        }
    }
}
