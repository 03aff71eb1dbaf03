// Stand-in for the Android host's API (Android.Content, Android.Content.PM): only what FenrovoNexus calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";
        public const string TelephonyService = "phone";
        public const string ActivityService = "activity";

        /// <summary>The assembly whose Resource class and Resources folder this context reads.</summary>
        internal virtual Assembly ResourceAssembly => GetType().Assembly;

        public Resources Resources => Resources.For(ResourceAssembly);
        public PackageManager PackageManager => new PackageManager();
        public string PackageName => Host.PackageName;
        public ContentResolver ContentResolver => new ContentResolver();
        public Context ApplicationContext => Host.App;

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case ConnectivityService: return new Android.Net.ConnectivityManager();
                case WifiService: return new Android.Net.Wifi.WifiManager();
                case TelephonyService: return new Android.Telephony.TelephonyManager();
                case ActivityService: return new Android.App.ActivityManager();
                // Only these four names give a manager here, and every other name gives null.
                // Android also returns managers for its other system service names, such as
                // location or audio.
                default: return null;
            }
        }

        /// <summary>&lt;storage&gt;/Android/data/&lt;package&gt;/files, created on first use.</summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var dir = Path.Combine(Host.StorageRoot, "Android", "data", PackageName, "files");
            if (!string.IsNullOrEmpty(type)) dir = Path.Combine(dir, type);
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionDelete = "android.intent.action.DELETE";

        internal readonly Dictionary<string, string> Extras = new Dictionary<string, string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }

        public string GetStringExtra(string name)
        {
            return Extras.TryGetValue(name, out var value) ? value : null;
        }

        public bool HasExtra(string name)
        {
            return Extras.ContainsKey(name);
        }

        public void RemoveExtra(string name)
        {
            Extras.Remove(name);
        }

        public Intent PutExtra(string name, string value)
        {
            Extras[name] = value;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        internal string Describe()
        {
            var sb = new StringBuilder("Intent");
            if (Action != null) sb.Append(" action=").Append(Action);
            if (Data != null) sb.Append(" data=").Append(Data);
            if (Type != null) sb.Append(" type=").Append(Type);
            foreach (var e in Extras) sb.Append(' ').Append(e.Key).Append('=').Append(e.Value);
            return sb.ToString();
        }
    }

    public class ContentValues : Java.Lang.Object
    {
        internal readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        public void Put(string key, string value)
        {
            Values.RemoveAll(v => v.Key == key);
            Values.Add(new KeyValuePair<string, string>(key, value));
        }

        public string GetAsString(string key)
        {
            return Values.FirstOrDefault(v => v.Key == key).Value;
        }
    }

    /// <summary>Sends content:// URIs to the provider registered for their authority.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        static ContentProvider Find(Android.Net.Uri uri, bool required)
        {
            if (uri != null && uri.Scheme == "content" && uri.Authority != null
                && Host.Providers.TryGetValue(uri.Authority, out var provider))
                return provider;
            if (required)
                throw new ArgumentException("Unknown URL " + uri);
            return null;
        }

        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            return Find(uri, false)?.Query(uri, projection, selection, selectionArgs, sortOrder);
        }

        public Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
        {
            return Find(uri, true).Insert(uri, values);
        }

        public int Update(Android.Net.Uri uri, ContentValues values, string where, string[] selectionArgs)
        {
            return Find(uri, true).Update(uri, values, where, selectionArgs);
        }

        public int Delete(Android.Net.Uri uri, string where, string[] selectionArgs)
        {
            return Find(uri, true).Delete(uri, where, selectionArgs);
        }

        /// <summary>Tells the observers registered for the URI; nobody on this device registers any.</summary>
        public void NotifyChange(Android.Net.Uri uri, object observer)
        {
        }
    }

    public abstract class ContentProvider : Java.Lang.Object
    {
        public Context Context { get; internal set; }

        public abstract bool OnCreate();
        public abstract ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
        public abstract Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values);
        public abstract int Update(Android.Net.Uri uri, ContentValues values, string selection, string[] selectionArgs);
        public abstract int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs);
        public abstract string GetType(Android.Net.Uri uri);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] authorities)
        {
            Authorities = authorities;
        }

        public string[] Authorities { get; }
    }

    /// <summary>Matches authority/path patterns, '#' standing for a number and '*' for any segment.</summary>
    public class UriMatcher : Java.Lang.Object
    {
        public const int NoMatch = -1;

        readonly int _rootCode;
        readonly List<KeyValuePair<string[], int>> _patterns = new List<KeyValuePair<string[], int>>();

        public UriMatcher(int code)
        {
            _rootCode = code;
        }

        public void AddURI(string authority, string path, int code)
        {
            var segments = new[] { authority }.Concat((path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            lock (_patterns) _patterns.Add(new KeyValuePair<string[], int>(segments, code));
        }

        public int Match(Android.Net.Uri uri)
        {
            var segments = new[] { uri.Authority }.Concat(uri.PathSegments).ToArray();
            lock (_patterns)
                foreach (var pattern in _patterns)
                    if (pattern.Key.Length == segments.Length && pattern.Key.Zip(segments, Fits).All(b => b))
                        return pattern.Value;
            return segments.Length == 1 && uri.Authority == null ? _rootCode : NoMatch;
        }

        static bool Fits(string pattern, string segment)
        {
            if (pattern == "#") return segment.Length > 0 && segment.All(char.IsDigit);
            return pattern == "*" || pattern == segment;
        }
    }

    public static class ContentUris
    {
        public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id)
        {
            return Android.Net.Uri.Parse(contentUri.ToString().TrimEnd('/') + "/" + id);
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        internal DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
    }

    public class ComponentName : Java.Lang.Object
    {
        internal ComponentName(string packageName)
        {
            PackageName = packageName;
        }

        public string PackageName { get; }
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        public class NameNotFoundException : Exception
        {
            internal NameNotFoundException(string name) : base(name)
            {
            }
        }

        public IList<ApplicationInfo> GetInstalledApplications(int flags)
        {
            return Host.InstalledPackages().Select(p => new ApplicationInfo(p.PackageName)).ToList();
        }

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            var info = Host.InstalledPackages().FirstOrDefault(p => p.PackageName == packageName);
            if (info == null)
                throw new NameNotFoundException(packageName);
            return info;
        }

        /// <summary>Reads the AndroidManifest.xml of a package archive; null when it cannot be read.</summary>
        public PackageInfo GetPackageArchiveInfo(string archiveFilePath, int flags)
        {
            return Host.ReadArchive(archiveFilePath);
        }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        internal ApplicationInfo(string packageName)
        {
            PackageName = packageName;
        }

        public string PackageName { get; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(string packageName, int versionCode, string versionName)
        {
            PackageName = packageName;
            VersionCode = versionCode;
            VersionName = versionName;
        }

        /// <summary>
        /// PackageName is internal here, so app code cannot read it. Android's PackageInfo exposes
        /// packageName publicly.
        /// </summary>
        internal string PackageName { get; }
        public int VersionCode { get; }
        public string VersionName { get; }
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        SensorLandscape = 6,
        SensorPortrait = 7,
    }
}
