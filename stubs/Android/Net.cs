// Stand-in for the Android host's API (Android.Net, Android.Net.Wifi, Android.Telephony, Android.OS): only what FenrovoNexus calls; the network state is the host's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Net
{
    /// <summary>scheme:[//authority]/path, or an opaque scheme:part such as package:name.</summary>
    public class Uri : Java.Lang.Object
    {
        readonly string _text;

        Uri(string text)
        {
            _text = text;
            int colon = text.IndexOf(':');
            Scheme = colon > 0 ? text.Substring(0, colon) : null;
            var rest = colon > 0 ? text.Substring(colon + 1) : text;
            SchemeSpecificPath = rest;
            int cut = rest.IndexOfAny(new[] { '?', '#' });
            var path = cut >= 0 ? rest.Substring(0, cut) : rest;
            if (path.StartsWith("//"))
            {
                int slash = path.IndexOf('/', 2);
                Authority = slash < 0 ? path.Substring(2) : path.Substring(2, slash - 2);
                path = slash < 0 ? "" : path.Substring(slash);
                SchemeSpecificPath = System.Uri.UnescapeDataString(path);
            }
            else if (colon > 0 && !path.StartsWith("/"))
            {
                path = "";   // opaque
            }
            PathSegments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();
        }

        /// <summary>The file path of a file: URI, the part after the colon of an opaque one.</summary>
        internal string SchemeSpecificPath { get; }

        public string Scheme { get; }
        public string Authority { get; }
        public IList<string> PathSegments { get; }
        public string LastPathSegment => PathSegments.Count > 0 ? PathSegments[PathSegments.Count - 1] : null;

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri WithAppendedPath(Uri baseUri, string pathSegment)
        {
            return new Uri(baseUri._text.TrimEnd('/') + "/" + pathSegment);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.AbsolutePath);
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public enum State
        {
            Connected,
            Disconnected,
        }

        readonly State _state;

        internal NetworkInfo(ConnectivityType type, State state)
        {
            Type = type;
            _state = state;
        }

        public ConnectivityType Type { get; }

        public State GetState()
        {
            return _state;
        }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        internal ConnectivityManager()
        {
        }

        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                switch (Host.Network)
                {
                    case NetworkKind.Wifi: return GetNetworkInfo(ConnectivityType.Wifi);
                    case NetworkKind.Mobile: return GetNetworkInfo(ConnectivityType.Mobile);
                    default: return null;
                }
            }
        }

        public NetworkInfo GetNetworkInfo(ConnectivityType networkType)
        {
            bool up = networkType == ConnectivityType.Wifi ? Host.Network == NetworkKind.Wifi : Host.Network == NetworkKind.Mobile;
            return new NetworkInfo(networkType, up ? NetworkInfo.State.Connected : NetworkInfo.State.Disconnected);
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo : Java.Lang.Object
    {
        internal WifiInfo(int rssi)
        {
            Rssi = rssi;
        }

        public int Rssi { get; }
    }

    public class WifiManager : Java.Lang.Object
    {
        internal WifiManager()
        {
        }

        /// <summary>Without a Wi-Fi connection Android reports the lowest RSSI, -127.</summary>
        public WifiInfo ConnectionInfo => new WifiInfo(Host.Network == NetworkKind.Wifi ? Host.Rssi : -127);
    }
}

namespace Android.Telephony
{
    [Flags]
    public enum PhoneStateListenerFlags
    {
        None = 0,
        SignalStrengths = 0x100,
    }

    public enum NetworkType
    {
        Unknown = 0,
        Lte = 13,
    }

    public class SignalStrength : Java.Lang.Object
    {
        internal SignalStrength(bool isGsm, int gsmSignalStrength)
        {
            IsGsm = isGsm;
            GsmSignalStrength = gsmSignalStrength;
        }

        public bool IsGsm { get; }
        public int GsmSignalStrength { get; }
    }

    public class PhoneStateListener : Java.Lang.Object
    {
        public virtual void OnSignalStrengthsChanged(SignalStrength signalStrength)
        {
        }
    }

    public class TelephonyManager : Java.Lang.Object
    {
        internal TelephonyManager()
        {
        }

        /// <summary>
        /// On the mobile network this stub always reports LTE, and Unknown otherwise; Android
        /// reports the radio technology actually in use.
        /// </summary>
        public NetworkType NetworkType => Host.Network == NetworkKind.Mobile ? NetworkType.Lte : NetworkType.Unknown;

        /// <summary>With SignalStrengths the listener gets the current level at once (on the UI thread) and on each change; None stops it.</summary>
        public void Listen(PhoneStateListener listener, PhoneStateListenerFlags events)
        {
            lock (Host.SignalListeners)
            {
                Host.SignalListeners.Remove(listener);
                if ((events & PhoneStateListenerFlags.SignalStrengths) == 0) return;
                Host.SignalListeners.Add(listener);
            }
            Host.DeliverSignal(listener);
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal Bundle()
        {
        }

        /// <summary>
        /// Android's Bundle stores whatever keyed values the app puts into it; this one only keeps
        /// saved view state keyed by view id, and the app cannot create one.
        /// </summary>
        internal readonly Dictionary<int, object> Views = new Dictionary<int, object>();   // view id -> saved state
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";

        /// <summary>
        /// Always reports mounted, whereas Android reports the current state of the external
        /// storage, which can also be unmounted, removed or read-only.
        /// </summary>
        public static string ExternalStorageState => MediaMounted;

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Host.StorageRoot);
    }

    public static class Build
    {
        /// <summary>
        /// A fixed name, whereas Android gives the model name of the actual device.
        /// </summary>
        public static string Model => "Nexus Device";

        /// <summary>Made once per device folder and kept there.</summary>
        public static string Serial => Host.Serial;
    }
}
