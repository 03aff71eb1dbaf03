namespace Nexus.Client
{
    /// <summary>
    /// What the header tells the server about this device.
    /// </summary>
    public static class Device
    {
        public static string ID { get; private set; }
        public static string Model { get; private set; }
        public static string SerialNumber { get; private set; }

        public static void Discovery()
        {
            ID = global::Android.OS.Build.Serial;
            Model = global::Android.OS.Build.Model;
            SerialNumber = global::Android.OS.Build.Serial;
        }
    }
}
