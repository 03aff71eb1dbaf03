/*
 * Derives a storage root as deep as the primary external storage path, but takes its segments from
 * the app's external files directory when media is mounted; the result is cached after it is
 * derived.
 */
using Android.App;
using Android.OS;

using Java.IO;

namespace Fenrovo.Nexus
{
	public class FileHelper
	{
		private static string _finalRoot;

		public static string RootDirectory
		{
			get
			{
				if (_finalRoot == null)
				{
					var state = Environment.ExternalStorageState;
					string sdCardPath = null;

					if (state == Environment.MediaMounted)
					{
						sdCardPath = Application.Context.GetExternalFilesDir(null).ToString();
					}

					var primaryPath = Environment.ExternalStorageDirectory.AbsolutePath;

					if (string.IsNullOrEmpty(sdCardPath))
					{
						// This fallback is not cached, so it is recomputed on every access.
						return primaryPath;
					}

					var primaryDirs = primaryPath.Split(File.SeparatorChar);
					var sdCardDirs = sdCardPath.Split(File.SeparatorChar);

					_finalRoot = primaryPath;

					// Example: /mnt/sdcard has three segments, so /storage/sdcard0/Android/...
					// gives /storage/sdcard0.
					if (primaryDirs.Length > 0 && sdCardDirs.Length >= primaryDirs.Length)
					{
						for (var i = 0; i < primaryDirs.Length; i++)
						{
							primaryDirs[i] = sdCardDirs[i];
						}

						_finalRoot = string.Join(File.Separator, primaryDirs);
					}
				}

				return _finalRoot;
			}
		}
	}
}
