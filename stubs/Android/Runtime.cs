// Stand-in for the Android host's runtime glue (Android.Runtime, Android.Resource): only what FenrovoNexus calls.
using System;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Device")]

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Android rewrites the resource ids of library assemblies to the app's values here; the app is
        /// the only assembly with resources, so its ids are already the final ones.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android
{
    /// <summary>The platform's own resources that the app names.</summary>
    public static class Resource
    {
        public static class Style
        {
            public const int ThemeHoloLight = 0x01030001;
        }

        public static class Layout
        {
            public const int SimpleSpinnerItem = 0x01090001;
            public const int SimpleSpinnerDropDownItem = 0x01090002;
        }

        public static class Drawable
        {
            public const int IcDialogAlert = 0x01080001;
        }
    }
}
