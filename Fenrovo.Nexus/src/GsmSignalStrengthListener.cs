/*
 * Forwards the GSM signal strength from Android phone-state callbacks to subscribers of
 * SignalStrengthChanged, and ignores readings that are not GSM.
 */
using Android.Content;
using Android.Telephony;
using Android.Net.Wifi;
using Java.Lang;

namespace Fenrovo.Nexus
{
    public class GsmSignalStrengthListener : PhoneStateListener
    {
        #region Fields
        public delegate void SignalStrengthChangedDelegate (int strength);
        public event SignalStrengthChangedDelegate SignalStrengthChanged;
        #endregion

        public override void OnSignalStrengthsChanged (SignalStrength newSignalStrength)
        {
                // The null check skips raising the event when nothing has subscribed.
                if (newSignalStrength.IsGsm && SignalStrengthChanged != null) {
                    SignalStrengthChanged (newSignalStrength.GsmSignalStrength);
                }
        }
    }
}
