using System;
using System.Reflection;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;

using Fenrovo.Nexus;

namespace Fenrovo.Nexus
{
    [Activity(Label = "@string/aboutNexus", Theme = "@android:style/Theme.Holo.Light.NoActionBar")]
    public class About : Activity
	{
        private TextView _label;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

            SetContentView(Resource.Layout.About);

            _label = FindViewById<TextView>(Resource.Id.AboutLabel);
            _label.Text = string.Format("{0}\n{1}\n{2} {3}\n\n{4}",
                                        ((AssemblyCompanyAttribute)GetAttribute("Company")).Company,
                                        ((AssemblyProductAttribute)GetAttribute("Product")).Product,
                                        Resources.GetString(Resource.String.version),
                                        PackageManager.GetPackageInfo(PackageName, 0).VersionName,
                                        ((AssemblyCopyrightAttribute)GetAttribute("Copyright")).Copyright);
        }

        private static object GetAttribute(string name)
        {
            // Expands the short name into a full type name, so Company becomes
            // System.Reflection.AssemblyCompanyAttribute.
            return Assembly.GetExecutingAssembly().GetCustomAttributes(Type.GetType(string.Format("System.Reflection.Assembly{0}Attribute",
                                                                                                   name)),
                                                                       false)[0];
        }
    }
}
