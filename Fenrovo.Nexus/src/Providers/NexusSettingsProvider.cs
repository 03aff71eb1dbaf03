/*
 * Exposes one SQLite table of setting name and value rows to other apps through an Android content
 * provider. The bare settings path addresses the whole table, while a path ending in a setting
 * name limits the operation to rows with that name, read from the last path segment.
 * NexusSettingsDatabase creates and seeds the table on first open and hands the provider a
 * readable or writable database on each call. Insert, Update and Delete notify the content
 * resolver so cursors from Query, which watch their request URI, can refresh.
 */
using System;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using Android.Net;
using IllegalArgumentException = Java.Lang.IllegalArgumentException;

namespace Fenrovo.Nexus.Providers
{
	[ContentProvider (new [] { "fenrovo.nexus.providers.NexusSettingsContentProvider" })]
	public class NexusSettingsContentProvider : ContentProvider
	{
		private const String Authority = "fenrovo.nexus.providers.NexusSettingsContentProvider";
		private const string SettingsBasePath = "settings";
		private NexusSettingsDatabase _nexusSettingsDb;

		// Uri Matcher codes
		public const int Settings = 1;
		public const int SettingName = 2;

		public const string ColId = "_ID";
		public const string ColSettingName = "SettingName";
		public const string ColSettingValue = "SettingValue";
		public const string TableName = "Settings";

		public static Android.Net.Uri ContentUri =
				Android.Net.Uri.Parse("content://" + Authority + "/" + SettingsBasePath);
		public static string ContentItemType = "vnd.android.cursor.item/vnd.fenrovo.nexus.settings";
		public static string ContentType = "vnd.android.cursor.dir/vnd.fenrovo.nexus.settings";

		// URI Matcher object to match a context URI to a Settings (1) or SettingsName(2) constant
		private static readonly UriMatcher SUriMatcher = new UriMatcher(UriMatcher.NoMatch);

		// Setup URI matcher
		public override bool OnCreate()
		{
			// Construct DB instance
			_nexusSettingsDb = new NexusSettingsDatabase(Context);

			// Add all URI we can handle
			SUriMatcher.AddURI(Authority, SettingsBasePath, Settings);
			// Both patterns map to SettingName and the handlers read only the last segment, so
			// settings/7/Language and settings/Language filter by the same name; the numeric part
			// never filters. The id form matches the URIs Insert returns.
			SUriMatcher.AddURI(Authority, SettingsBasePath + "/#/*", SettingName);
			SUriMatcher.AddURI(Authority, SettingsBasePath + "/*", SettingName);
			return true;
		}

		// Delete a settings item or items based on the whereClause and selectionArgs
		public override int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs)
		{
			// Unknown URIs give NoMatch, which falls to the default branch and throws.
			int uriType = SUriMatcher.Match(uri);
			SQLiteDatabase sqlDb = _nexusSettingsDb.WritableDatabase;

			int rowsDeleted;

			switch (uriType)
			{
				case Settings:
					rowsDeleted = sqlDb.Delete(NexusSettingsDatabase.TableSettings, selection, selectionArgs);
					break;
				case SettingName:
					string settingName = uri.LastPathSegment;
					// A caller's selection is wrapped in parentheses and ANDed with the escaped
					// name, so an OR inside it can't widen the delete past that name; for example
					// selection SettingValue = ? on settings/Language becomes (SettingValue = ?)
					// and SettingName='Language'.
					rowsDeleted = string.IsNullOrEmpty(selection) ?
							sqlDb.Delete(NexusSettingsDatabase.TableSettings,
							NexusSettingsDatabase.ColSetting + "=" + DatabaseUtils.SqlEscapeString(settingName), null) :
							sqlDb.Delete(NexusSettingsDatabase.TableSettings,
							"(" + selection + ") and " + NexusSettingsDatabase.ColSetting + "=" + DatabaseUtils.SqlEscapeString(settingName),
							selectionArgs);
					break;
				default:
					throw new IllegalArgumentException("Unknown or Invalid URI " + uri);
			}

			Context.ContentResolver.NotifyChange(uri, null);
			return rowsDeleted;
		}

		// Returns a string to describe the type of the uri.
		// Used by content providers to return MIME types.
		public override string GetType(Android.Net.Uri uri)
		{
			switch (SUriMatcher.Match(uri))
			{
				case Settings:
					return ContentType;
				case SettingName:
					return ContentItemType;
				default:
					throw new IllegalArgumentException("Unknown or Invalid URI " + uri);
			}
		}

		// insert a record into the settings database
		public override Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
		{
			SQLiteDatabase sqlDb = _nexusSettingsDb.WritableDatabase;

			// Inserts the values whatever URI was passed; both columns are NOT NULL, so values
			// must carry SettingName and SettingValue. SQLite returns -1 on failure, hence the id
			// > 0 test.
			long id = sqlDb.Insert(NexusSettingsDatabase.TableSettings, "", values);

			if (id > 0)
			{
				Android.Net.Uri newUri = Android.Net.Uri.WithAppendedPath(ContentUris.WithAppendedId(ContentUri, id), values.GetAsString(ColSettingName));
				Context.ContentResolver.NotifyChange(newUri, null);
				return newUri;
			}
			throw new IllegalArgumentException("Unknown or Invalid URI. Failed to insert row into " + uri);
		}

		// Query the database.
		public override ICursor Query(Android.Net.Uri uri, string[] projection, string selection,
				string[] selectionArgs, string sortOrder)
		{
			SQLiteQueryBuilder builder = new SQLiteQueryBuilder();
			builder.Tables = NexusSettingsDatabase.TableSettings;

			int uriType = SUriMatcher.Match(uri);
			switch (uriType)
			{
				// SqlEscapeString quotes the name, and the query builder ANDs this clause with any
				// caller selection.
				case SettingName:
					// Adding the setting name to the original query
					builder.AppendWhere(NexusSettingsDatabase.ColSetting + "=" + DatabaseUtils.SqlEscapeString(uri.LastPathSegment));
					break;
				case Settings:
					break;
				default:
					throw new IllegalArgumentException("Unknown URI");
			}

			SQLiteDatabase db = _nexusSettingsDb.ReadableDatabase;
			ICursor cursor = builder.Query(db, projection, selection, selectionArgs,
					null, null, sortOrder);
			// Lets the cursor observe later NotifyChange calls on this URI, such as those made by
			// Update and Delete.
			cursor.SetNotificationUri(Context.ContentResolver, uri);
			return cursor;
		}

		// Update a settings record or records in the database
		public override int Update(Android.Net.Uri uri, ContentValues values, string selection,
				string[] selectionArgs)
		{
			int uriType = SUriMatcher.Match(uri);
			SQLiteDatabase sqlDb = _nexusSettingsDb.WritableDatabase;

			int rowsUpdated;

			switch (uriType)
			{
				case Settings:
					rowsUpdated = sqlDb.Update(NexusSettingsDatabase.TableSettings, values, selection, selectionArgs);
					break;
				case SettingName:
					string settingName = uri.LastPathSegment;
					// Same name scoping as Delete: any caller selection is parenthesized and ANDed
					// with the escaped setting name.
					rowsUpdated = string.IsNullOrEmpty(selection) ?
							sqlDb.Update(NexusSettingsDatabase.TableSettings, values,
							NexusSettingsDatabase.ColSetting + "=" + DatabaseUtils.SqlEscapeString(settingName), null) :
							sqlDb.Update(NexusSettingsDatabase.TableSettings, values,
							"(" + selection + ") and " + NexusSettingsDatabase.ColSetting + "=" + DatabaseUtils.SqlEscapeString(settingName),
							selectionArgs);
					break;
				default:
					throw new IllegalArgumentException("Unknown or Invalid URI " + uri);
			}
			Context.ContentResolver.NotifyChange(uri, null);
			return rowsUpdated;
		}
	}

	/// <summary>
	/// SQLiteOpenHelper calls OnCreate the first time the database is opened and OnUpgrade when
	/// DbVersion exceeds the stored version.
	/// </summary>
	public class NexusSettingsDatabase : SQLiteOpenHelper
	{
		private const int DbVersion = 1;
		private const string DbName = "NexusSettings";
		public const string TableSettings = "Settings";
		public const string Id = "_ID";
		public const string ColSetting = "SettingName";
		public const string ColValue = "SettingValue";
		// Database creation SQL statement

		private const string DbSchema = @"CREATE TABLE " + TableSettings + " ("
			// Auto created row id
			+ Id + " INTEGER PRIMARY KEY AUTOINCREMENT, "
			// The name of the setting
			+ ColSetting + " TEXT NOT NULL, "
			// The value of the setting
			+ ColValue + " TEXT NOT NULL);";

		/// <summary>
		/// Seed rows added with the table, so a fresh database already holds AppUseDB and
		/// NexusUseDB with the text value '0'.
		/// </summary>
		private const string DefaultAppUseDB = "INSERT INTO " + TableSettings + " ( " + ColSetting + ", " +
				ColValue + " ) VALUES ('AppUseDB', '0')";
		private const string DefaultNexusUseDB = "INSERT INTO " + TableSettings + " ( " + ColSetting + ", " +
				ColValue + " ) VALUES ('NexusUseDB', '0')";


		public NexusSettingsDatabase(Context context) :
				base(context, DbName, null, DbVersion)
		{
		}

		public override void OnCreate(SQLiteDatabase db)
		{
			db.ExecSQL(DbSchema);
			db.ExecSQL(DefaultAppUseDB);
			db.ExecSQL(DefaultNexusUseDB);
		}

		public override void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion)
		{
			// Any version change drops the table with every stored value and rebuilds it, leaving
			// only the two seeded rows.
			db.ExecSQL("DROP TABLE IF EXISTS " + TableSettings);
			OnCreate(db);
		}
	}
}
