// Stand-in for the Android system side (looper, activity manager, package manager, device state): internal, driven by stubs/Device.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Telephony;
using Android.Widget;

namespace Android
{
    /// <summary>An exception that escaped the app's code on the UI thread: Android kills the app.</summary>
    internal sealed class AppCrashException : Exception
    {
        public AppCrashException(Exception inner) : base(inner.GetType().FullName + ": " + inner.Message, inner)
        {
        }
    }

    internal enum NetworkKind { None, Wifi, Mobile }

    /// <summary>An activity of another app (the package installer) that the app started.</summary>
    internal sealed class ExternalRequest
    {
        public Intent Intent;
        public Activity From;
        public int RequestCode;
    }

    /// <summary>Runs tasks on pool threads and counts those queued or running.</summary>
    internal sealed class CountingScheduler : TaskScheduler
    {
        protected override void QueueTask(Task task)
        {
            Host.TaskStarted();
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                Host.TaskRunning();
                try { TryExecuteTask(task); }
                finally { Host.TaskEnded(); }
            }, null);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return Enumerable.Empty<Task>();
        }
    }

    internal static class Host
    {
        // ---- device folders and the app ----
        public static string DeviceDir, StorageRoot, DataDir, PackagesDir;
        public static Assembly AppAssembly;
        public static string AppDir;
        public static string PackageName;
        public static Application App;
        public static string Serial;

        public static void Init(string deviceDir, Assembly app)
        {
            DeviceDir = Path.GetFullPath(deviceDir);
            StorageRoot = Path.Combine(DeviceDir, "sdcard");
            DataDir = Path.Combine(DeviceDir, "data");
            PackagesDir = Path.Combine(DeviceDir, "packages");
            foreach (var dir in new[] { StorageRoot, DataDir, PackagesDir })
                Directory.CreateDirectory(dir);

            var serialFile = Path.Combine(DeviceDir, "serial");
            if (!File.Exists(serialFile))
                File.WriteAllText(serialFile, Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant());
            Serial = File.ReadAllText(serialFile).Trim();

            AppAssembly = app;
            AppDir = Path.GetDirectoryName(app.Location);
            var manifest = File.ReadAllText(Path.Combine(AppDir, "Properties", "AndroidManifest.xml"));
            PackageName = Install(manifest);

            UiThread = Thread.CurrentThread;
            App = new Application();
            Application.Context = App;
        }

        // ---- the UI thread, its queue and the task count ----
        static readonly object Gate = new object();
        static readonly Queue<Action> UiQueue = new Queue<Action>();
        static int _tasks, _queued, _fresh;
        static Thread UiThread;
        public static readonly CountingScheduler Scheduler = new CountingScheduler();

        public static bool OnUiThread => Thread.CurrentThread == UiThread;

        public static void TaskStarted()
        {
            lock (Gate) { _tasks++; _queued++; _fresh++; }
        }

        public static void TaskRunning()
        {
            lock (Gate) { _queued--; Monitor.PulseAll(Gate); }
        }

        public static void TaskEnded()
        {
            lock (Gate) { _tasks--; Monitor.PulseAll(Gate); }
        }

        public static void Post(Action action)
        {
            lock (Gate) { UiQueue.Enqueue(action); Monitor.PulseAll(Gate); }
        }

        public static void RunOnUiThread(Action action)
        {
            if (OnUiThread)
                action();
            else
                Post(action);
        }

        /// <summary>Runs a UI action inside a task of the counting scheduler, on this (the UI) thread.</summary>
        public static void RunUi(Action action)
        {
            var task = new Task(action);
            task.RunSynchronously(Scheduler);
            if (task.IsFaulted)
                throw new AppCrashException(task.Exception.InnerException);
        }

        /// <summary>Lets the tasks queued so far start, then runs the queued UI actions until the queue is empty.</summary>
        public static void Drain()
        {
            lock (Gate)
            {
                while (_queued > 0)
                    Monitor.Wait(Gate, 100);
                // a task just started runs until its first post to the UI thread (or its end) before the next action
                if (_fresh > 0 && _tasks > 0 && UiQueue.Count == 0)
                    Monitor.Wait(Gate, 500);
                _fresh = 0;
            }
            while (true)
            {
                Action next;
                lock (Gate)
                {
                    if (UiQueue.Count == 0) return;
                    next = UiQueue.Dequeue();
                }
                RunUi(next);
            }
        }

        /// <summary>Runs the UI queue until no task is queued or running and the queue is empty.</summary>
        public static void WaitIdle()
        {
            while (true)
            {
                Drain();
                lock (Gate)
                {
                    if (UiQueue.Count > 0) continue;
                    if (_tasks == 0) return;
                    Monitor.Wait(Gate, 1000);
                }
            }
        }

        // ---- packages ----
        /// <summary>Reads package, versionCode and versionName from a manifest (with or without the android: prefix).</summary>
        public static PackageInfo ReadManifest(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "manifest") return null;
            string Attr(string name) => root.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == name)?.Value;
            var package = Attr("package");
            if (string.IsNullOrEmpty(package)) return null;
            int.TryParse(Attr("versionCode"), out var code);
            return new PackageInfo(package, code, Attr("versionName") ?? "");
        }

        /// <summary>The text of the AndroidManifest.xml in a package archive (a zip); null when unreadable.</summary>
        public static string ArchiveManifest(string apkPath)
        {
            try
            {
                using (var zip = new ZipArchive(File.OpenRead(apkPath), ZipArchiveMode.Read))
                {
                    var entry = zip.GetEntry("AndroidManifest.xml");
                    if (entry == null) return null;
                    using (var reader = new StreamReader(entry.Open()))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static PackageInfo ReadArchive(string apkPath)
        {
            var manifest = ArchiveManifest(apkPath);
            try { return manifest == null ? null : ReadManifest(manifest); }
            catch (XmlException) { return null; }
        }

        /// <summary>Keeps the manifest in the packages folder; returns the package name.</summary>
        public static string Install(string manifestXml)
        {
            var info = ReadManifest(manifestXml);
            File.WriteAllText(Path.Combine(PackagesDir, info.PackageName + ".xml"), manifestXml);
            return info.PackageName;
        }

        public static bool Uninstall(string package)
        {
            var file = Path.Combine(PackagesDir, package + ".xml");
            if (!File.Exists(file)) return false;
            File.Delete(file);
            return true;
        }

        public static List<PackageInfo> InstalledPackages()
        {
            return Directory.GetFiles(PackagesDir, "*.xml").OrderBy(f => f)
                .Select(f => ReadManifest(File.ReadAllText(f))).Where(p => p != null).ToList();
        }

        // ---- content providers ----
        public static readonly Dictionary<string, ContentProvider> Providers = new Dictionary<string, ContentProvider>();

        public static void RegisterProviders()
        {
            foreach (var type in AppAssembly.GetTypes())
            {
                var attr = type.GetCustomAttribute<ContentProviderAttribute>();
                if (attr == null || type.IsAbstract) continue;
                var provider = (ContentProvider)Activator.CreateInstance(type);
                provider.Context = App;
                provider.OnCreate();
                foreach (var authority in attr.Authorities)
                    Providers[authority] = provider;
            }
        }

        // ---- configuration and network ----
        public static readonly Configuration Config = new Configuration { Orientation = Orientation.Portrait, Locale = new Java.Util.Locale("en") };
        public static Orientation Physical = Orientation.Portrait;
        public static NetworkKind Network = NetworkKind.Wifi;
        public static int Rssi = -50;
        public static int GsmLevel = 20;
        public static readonly List<PhoneStateListener> SignalListeners = new List<PhoneStateListener>();

        public static void DeliverSignal(PhoneStateListener listener)
        {
            var strength = new SignalStrength(true, GsmLevel);
            Post(() =>
            {
                lock (SignalListeners)
                    if (!SignalListeners.Contains(listener)) return;
                listener.OnSignalStrengthsChanged(strength);
            });
        }

        public static void SetNetwork(NetworkKind kind, int level)
        {
            Network = kind;
            if (kind == NetworkKind.Wifi) Rssi = level;
            if (kind == NetworkKind.Mobile)
            {
                GsmLevel = level;
                lock (SignalListeners)
                    foreach (var l in SignalListeners) DeliverSignal(l);
            }
        }

        // ---- activities ----
        public static readonly List<Activity> Stack = new List<Activity>();
        public static Activity Root;
        public static ExternalRequest Pending;
        public static readonly List<string> Finished = new List<string>();   // for the screen: activities that finished, with their result

        public static Activity Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;

        public static Activity Create(Type type, Intent intent)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            return activity;
        }

        /// <summary>Pauses the top activity, then creates and resumes the new one.</summary>
        public static void Launch(Activity activity, Activity from, int requestCode)
        {
            PauseTop();
            activity.Caller = from;
            activity.RequestCode = requestCode;
            activity.SeenOrientation = Config.Orientation;
            Stack.Add(activity);
            if (Root == null) Root = activity;
            activity.OnCreate(null);
            if (!activity.Finishing && Top == activity && Pending == null)
                Resume(activity);
        }

        static void PauseTop()
        {
            var top = Top;
            if (top != null && top.Resumed)
            {
                top.Resumed = false;
                top.MenuOpen = false;
                top.OnPause();
            }
        }

        static void Resume(Activity activity)
        {
            foreach (var r in activity.TakeResults())
                activity.OnActivityResult(r.Item1, r.Item2, r.Item3);
            activity.Resumed = true;
            activity.OnResume();
            Config.Orientation = Effective(activity);
            if (activity.SeenOrientation != Config.Orientation)
                ChangeConfiguration(activity);
        }

        public static void ResumeTop()
        {
            var top = Top;
            if (top != null && !top.Resumed && Pending == null)
                Resume(top);
        }

        /// <summary>Removes a finishing activity; its result goes to the one that started it.</summary>
        public static void Destroy(Activity activity)
        {
            if (!Stack.Contains(activity)) return;
            if (activity.Resumed)
            {
                activity.Resumed = false;
                activity.MenuOpen = false;
                activity.OnPause();
            }
            // Only OnPause runs before a finishing activity leaves the stack. Android also calls
            // onStop and onDestroy on it.
            Stack.Remove(activity);
            lock (Dialogs) Dialogs.RemoveAll(d => d.Owner == activity);
            if (activity.Caller != null && activity.RequestCode >= 0)
                activity.Caller.AddResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
            Finished.Add(activity.GetType().Name + " finished" + (activity == Root ? " (the launched activity)" : "") + ": result "
                + activity.ResultCode + (activity.ResultData == null ? "" : ", " + activity.ResultData.Describe()));
            ResumeTop();
        }

        public static void StartExternal(Activity from, Intent intent, int requestCode)
        {
            PauseTop();
            Pending = new ExternalRequest { Intent = intent, From = from, RequestCode = requestCode };
        }

        /// <summary>The package installer's answer: installs or removes the package, then returns to the app.</summary>
        public static string Answer(bool yes)
        {
            var request = Pending;
            string message;
            var result = Result.Canceled;
            if (request.Intent.Action == Intent.ActionView)
            {
                var path = request.Intent.Data?.SchemeSpecificPath;
                var info = path == null ? null : ReadArchive(path);
                if (!yes) message = "install cancelled";
                else if (info == null) message = "install failed: cannot parse the package " + path;
                else
                {
                    Install(ArchiveManifest(path));
                    message = "installed " + info.PackageName + " " + info.VersionName + " (" + info.VersionCode + ")";
                    result = Result.Ok;
                }
            }
            else
            {
                var package = request.Intent.Data?.SchemeSpecificPath;
                if (!yes) message = "uninstall cancelled";
                else if (package != null && Uninstall(package)) { message = "uninstalled " + package; result = Result.Ok; }
                else message = "uninstall failed: " + package + " is not installed";
            }
            Pending = null;
            if (request.RequestCode >= 0 && request.From != null && Stack.Contains(request.From))
                request.From.AddResult(request.RequestCode, result, null);
            ResumeTop();
            return message;
        }

        // ---- orientation ----
        public static Orientation Effective(Activity activity)
        {
            // Only the two sensor requests lock the orientation here. On Android, fixed portrait
            // and landscape requests lock it too.
            switch (activity?.RequestedOrientation)
            {
                case ScreenOrientation.SensorPortrait: return Orientation.Portrait;
                case ScreenOrientation.SensorLandscape: return Orientation.Landscape;
                default: return Physical;
            }
        }

        /// <summary>Brings the configuration in line with the device and the top activity's request.</summary>
        public static void UpdateOrientation()
        {
            var top = Top;
            var wanted = Effective(top);
            if (wanted == Config.Orientation) return;
            Config.Orientation = wanted;
            if (top != null && top.Resumed)
                ChangeConfiguration(top);
        }

        /// <summary>Hands the new configuration to the activity, or recreates it if it does not handle it.</summary>
        static void ChangeConfiguration(Activity activity)
        {
            activity.SeenOrientation = Config.Orientation;
            var attr = activity.GetType().GetCustomAttribute<ActivityAttribute>();
            if (attr != null && (attr.ConfigurationChanges & ConfigChanges.Orientation) != 0)
            {
                activity.OnConfigurationChanged(Config.Copy());
                return;
            }
            // The restart calls only OnPause and OnRetainNonConfigurationInstance on the old
            // instance. Android also calls onSaveInstanceState, onStop and onDestroy on it. Here
            // only the view states gathered by SaveViews reach the new instance.
            activity.Resumed = false;
            activity.OnPause();
            var retained = activity.OnRetainNonConfigurationInstance();
            var fresh = Create(activity.GetType(), activity.Intent);
            fresh.Caller = activity.Caller;
            fresh.RequestCode = activity.RequestCode;
            fresh.LastNonConfigurationInstance = retained;
            fresh.SeenOrientation = Config.Orientation;
            Stack[Stack.IndexOf(activity)] = fresh;
            lock (Dialogs) Dialogs.RemoveAll(d => d.Owner == activity);
            if (Root == activity) Root = fresh;
            var saved = new Android.OS.Bundle();
            SaveViews(activity, saved);
            fresh.OnCreate(saved);
            RestoreViews(fresh, saved);
            if (!fresh.Finishing && Top == fresh)
                Resume(fresh);
        }

        /// <summary>As Android keeps the state of views with an id across a restart: EditText text, CheckBox, Spinner selection.</summary>
        static void SaveViews(Activity activity, Android.OS.Bundle bundle)
        {
            foreach (var view in activity.ContentView?.Descendants() ?? Enumerable.Empty<Android.Views.View>())
            {
                if (view.Id == 0) continue;
                if (view is EditText edit) bundle.Views[view.Id] = edit.Text;
                else if (view is CheckBox box) bundle.Views[view.Id] = box.Checked;
                else if (view is Spinner spinner) bundle.Views[view.Id] = spinner.SelectedItemPosition;
            }
        }

        static void RestoreViews(Activity activity, Android.OS.Bundle bundle)
        {
            foreach (var view in activity.ContentView?.Descendants() ?? Enumerable.Empty<Android.Views.View>())
            {
                if (!bundle.Views.TryGetValue(view.Id, out var state)) continue;
                if (view is EditText edit && state is string text) edit.Text = text;
                else if (view is CheckBox box && state is bool on) box.Checked = on;
                else if (view is Spinner spinner && state is int position) spinner.SetSelection(position);
            }
        }

        // ---- dialogs ----
        public static readonly List<AlertDialog> Dialogs = new List<AlertDialog>();

        public static AlertDialog TopDialog(Activity activity)
        {
            lock (Dialogs) return Dialogs.LastOrDefault(d => d.Owner == activity);
        }
    }
}
