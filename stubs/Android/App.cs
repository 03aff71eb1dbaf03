// Stand-in for the Android host's API (Android.App): only what FenrovoNexus calls; the lifecycle is run by Host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    public class Application : Context
    {
        internal Application()
        {
        }

        internal override System.Reflection.Assembly ResourceAssembly => Host.AppAssembly;

        public static Context Context { get; internal set; }
    }

    public class Activity : Context
    {
        // ---- state kept for the host ----
        internal bool Resumed, Finishing;
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal View ContentView;
        internal Menu Menu;
        internal bool MenuOpen, MenuStale = true;
        internal Orientation SeenOrientation;
        internal int Theme;
        readonly List<Tuple<int, Result, Intent>> _results = new List<Tuple<int, Result, Intent>>();
        ScreenOrientation _requested = ScreenOrientation.Unspecified;

        internal void AddResult(int requestCode, Result resultCode, Intent data)
        {
            _results.Add(Tuple.Create(requestCode, resultCode, data));
        }

        internal List<Tuple<int, Result, Intent>> TakeResults()
        {
            var taken = _results.ToList();
            _results.Clear();
            return taken;
        }

        /// <summary>Opens the options menu: OnCreateOptionsMenu when it is new or invalidated, then OnPrepareOptionsMenu.</summary>
        internal bool OpenMenu()
        {
            if (MenuStale || Menu == null)
            {
                var menu = new Menu();
                Menu = OnCreateOptionsMenu(menu) ? menu : null;
                MenuStale = false;
            }
            MenuOpen = Menu != null && OnPrepareOptionsMenu(Menu);
            return MenuOpen;
        }

        // ---- the API ----
        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public Java.Lang.Object LastNonConfigurationInstance { get; internal set; }

        public ScreenOrientation RequestedOrientation
        {
            get { return _requested; }
            set
            {
                _requested = value;
                Host.Post(() => { if (Host.Top == this && Resumed) Host.UpdateOrientation(); });
            }
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Back calls OnBackPressed on key down in this stub. Android's Activity, for apps
            // targeting any recent SDK, only starts tracking the Back key here and calls
            // OnBackPressed from OnKeyUp when the key is released.
            if (keyCode == Keycode.Back)
            {
                OnBackPressed();
                return true;
            }
            return false;
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnPrepareOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        public virtual Java.Lang.Object OnRetainNonConfigurationInstance()
        {
            return null;
        }

        public void SetTheme(int resid)
        {
            Theme = resid;
        }

        public void SetContentView(int layoutResID)
        {
            ContentView = Resources.Inflate(layoutResID, this);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView?.Descendants().FirstOrDefault(v => v.Id == id) as T;
        }

        public void RunOnUiThread(Action action)
        {
            Host.RunOnUiThread(action);
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish()
        {
            Finishing = true;
            Host.Post(() => Host.Destroy(this));
        }

        public void StartActivity(Type type)
        {
            var intent = new Intent();
            Host.Post(() => Host.Launch(Host.Create(type, intent), this, -1));
        }

        public void StartActivity(Intent intent)
        {
            StartActivityForResult(intent, -1);
        }

        /// <summary>Install (ActionView of a package archive) and uninstall (ActionDelete of package:x) go to the package installer.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            // Any action other than view or delete throws InvalidOperationException in this stub.
            // Android resolves the intent against installed activities and throws
            // ActivityNotFoundException only when none matches.
            if (intent.Action != Intent.ActionView && intent.Action != Intent.ActionDelete)
                throw new InvalidOperationException("No Activity found to handle " + intent.Describe());
            Host.Post(() => Host.StartExternal(this, intent, requestCode));
        }

        public void CloseOptionsMenu()
        {
            MenuOpen = false;
        }

        public void InvalidateOptionsMenu()
        {
            MenuStale = true;
            Host.Post(() => { if (MenuOpen) OpenMenu(); });
        }
    }

    public class AlertDialog : Java.Lang.Object
    {
        internal readonly Context Owner;
        internal string Title = "", Message = "";
        internal int Icon;
        internal bool Cancelable = true, CanceledOnTouchOutside = true;
        internal readonly SortedDictionary<int, Tuple<string, EventHandler<DialogClickEventArgs>>> Buttons
            = new SortedDictionary<int, Tuple<string, EventHandler<DialogClickEventArgs>>>();
        bool _showing;

        internal AlertDialog(Context owner)
        {
            Owner = owner;
        }

        public bool IsShowing => _showing;

        public void SetTitle(string title) { Title = title ?? ""; }
        public void SetMessage(string message) { Message = message ?? ""; }
        public void SetIcon(int resId) { Icon = resId; }
        public void SetCancelable(bool flag) { Cancelable = flag; }
        public void SetCanceledOnTouchOutside(bool cancel) { CanceledOnTouchOutside = cancel; }

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons[(int)DialogButtonType.Positive] = Tuple.Create(text, handler);
        }

        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons[(int)DialogButtonType.Negative] = Tuple.Create(text, handler);
        }

        public void Show()
        {
            lock (Host.Dialogs)
            {
                if (_showing) return;
                _showing = true;
                Host.Dialogs.Add(this);
            }
        }

        public void Dismiss()
        {
            lock (Host.Dialogs)
            {
                _showing = false;
                Host.Dialogs.Remove(this);
            }
        }

        /// <summary>A button press: its handler runs, then the dialog goes away.</summary>
        internal void Press(int which)
        {
            Buttons[which].Item2?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing dismisses the dialog in this stub. In Xamarin.Android, disposing the
            // managed wrapper only releases its Java reference and leaves a showing dialog on
            // screen.
            if (disposing) Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog;

            public Builder(Context context)
            {
                _dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title) { _dialog.SetTitle(title); return this; }
            public Builder SetTitle(int titleId) { _dialog.SetTitle(_dialog.Owner.GetString(titleId)); return this; }
            public Builder SetMessage(string message) { _dialog.SetMessage(message); return this; }
            public Builder SetMessage(int messageId) { _dialog.SetMessage(_dialog.Owner.GetString(messageId)); return this; }
            public Builder SetIcon(int iconId) { _dialog.SetIcon(iconId); return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.SetCancelable(cancelable); return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton(text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton2(text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                // Every call returns the same dialog in this stub. Android's AlertDialog.Builder
                // builds a new AlertDialog on each create call.
                return _dialog;
            }

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }

    public class ActivityManager : Java.Lang.Object
    {
        internal ActivityManager()
        {
        }

        public class RunningTaskInfo : Java.Lang.Object
        {
            internal RunningTaskInfo(ComponentName top)
            {
                TopActivity = top;
            }

            public ComponentName TopActivity { get; }
        }

        /// <summary>Only the caller's own task is visible: the app's, while it has activities.</summary>
        public IList<RunningTaskInfo> GetRunningTasks(int maxNum)
        {
            var tasks = new List<RunningTaskInfo>();
            if (Host.Stack.Count > 0 && maxNum > 0)
                tasks.Add(new RunningTaskInfo(new ComponentName(Host.PackageName)));
            return tasks;
        }
    }
}
