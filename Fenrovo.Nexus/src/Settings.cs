/*
 * Lets the user edit the shared ClientSettings.CurrentSettings object and add server connections
 * on one screen. OnCreate binds the widgets, hooks the three buttons and copies the current
 * settings into them. FillConnections renders the connection list and runs again after each add.
 * Save copies every field back into the shared object before writing it, while Add changes only
 * the in-memory connection list.
 */
using System;
using System.Text;
using Android.App;
using Android.OS;
using Android.Widget;

namespace Fenrovo.Nexus
{
    /// <summary>
    /// Edits what Main and ClientLogic read from ClientSettings.CurrentSettings and adds server
    /// connections. Save writes Nexus.config, export copies it to the storage root, back returns
    /// to Main.
    /// </summary>
    [Activity(Label = "@string/settingsLabel")]
    public class Settings : Activity
    {
        #region Fields

        /// <summary>
        /// These widgets are looked up in OnCreate after SetContentView, and every handler reads
        /// them from there.
        /// </summary>
        private EditText _user;
        private EditText _password;
        private EditText _serverLocation;
        private EditText _clientLocation;
        private EditText _language;
        private EditText _mobileApp;
        private CheckBox _compression;
        private EditText _retries;
        private EditText _retryInterval;
        private TextView _connections;
        private EditText _name;
        private EditText _location;

        #endregion

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Settings);

            _user = FindViewById<EditText>(Resource.Id.user);
            _password = FindViewById<EditText>(Resource.Id.password);
            _serverLocation = FindViewById<EditText>(Resource.Id.serverLocation);
            _clientLocation = FindViewById<EditText>(Resource.Id.clientLocation);
            _language = FindViewById<EditText>(Resource.Id.language);
            _mobileApp = FindViewById<EditText>(Resource.Id.mobileApp);
            _compression = FindViewById<CheckBox>(Resource.Id.compression);
            _retries = FindViewById<EditText>(Resource.Id.retries);
            _retryInterval = FindViewById<EditText>(Resource.Id.retryInterval);
            _connections = FindViewById<TextView>(Resource.Id.connections);
            _name = FindViewById<EditText>(Resource.Id.name);
            _location = FindViewById<EditText>(Resource.Id.location);

            FindViewById<Button>(Resource.Id.save).Click += SaveClick;
            FindViewById<Button>(Resource.Id.export).Click += ExportClick;
            FindViewById<Button>(Resource.Id.add).Click += AddClick;

            var settings = ClientSettings.CurrentSettings;
            _user.Text = settings.Username;
            _password.Text = settings.Password;
            _serverLocation.Text = settings.ServerLocation;
            _clientLocation.Text = settings.ClientLocation;
            _language.Text = settings.LanguageCode;
            _mobileApp.Text = settings.MobileApp;
            _compression.Checked = settings.Compression;
            _retries.Text = settings.RetryParams.Retries.ToString();
            _retryInterval.Text = settings.RetryParams.RetryInterval.ToString();
            FillConnections();
        }

        public override void OnBackPressed()
        {
            // Starts Main as a new activity and closes this one, instead of using the default back
            // handling.
            StartActivity(typeof(Main));
            Finish();
        }

        private void FillConnections()
        {
            var text = new StringBuilder();
            foreach (var connection in ClientSettings.CurrentSettings.ServerConnections)
                text.AppendLine(connection.Name + " - " + connection.ServerLocation);
            // Each connection gives one line, such as "Office - server1". TrimEnd drops the
            // newline that AppendLine leaves after the last entry, and an empty list shows empty
            // text.
            _connections.Text = text.ToString().TrimEnd();
        }

        private void SaveClick(object sender, EventArgs e)
        {
            int retries, retryInterval;
            // Both numbers must parse and be zero or more, or nothing is copied into the settings.
            // For example, "3" and "10" pass, while "-1" or "abc" shows the InvalidNumber message.
            if (!int.TryParse(_retries.Text.Trim(), out retries) || retries < 0
                || !int.TryParse(_retryInterval.Text.Trim(), out retryInterval) || retryInterval < 0)
            {
                ShowMessage(GetString(Resource.String.InvalidNumber));
                return;
            }

            var settings = ClientSettings.CurrentSettings;
            // This comparison runs before ClientLocation is overwritten below and uses the trimmed
            // text. Only a real change of location calls UpdateConnectionString, so trailing
            // spaces alone do not.
            bool clientLocationChanged = settings.ClientLocation != _clientLocation.Text.Trim();
            // The other text fields are stored exactly as typed, without trimming.
            settings.Username = _user.Text;
            settings.Password = _password.Text;
            settings.ServerLocation = _serverLocation.Text;
            settings.ClientLocation = _clientLocation.Text.Trim();
            settings.LanguageCode = _language.Text;
            settings.MobileApp = _mobileApp.Text;
            settings.Compression = _compression.Checked;
            settings.RetryParams = new RetryParams(retries, retryInterval);
            if (clientLocationChanged)
                ClientSettings.UpdateConnectionString();

            try
            {
                // The shared settings already hold the new values here, even when Save throws and
                // only the exception message is shown.
                ClientSettings.Save();
                ShowMessage(GetString(Resource.String.settingsSaved));
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        private void ExportClick(object sender, EventArgs e)
        {
            try
            {
                ClientSettings.ExportConfig();
                ShowMessage(GetString(Resource.String.settingsExported));
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        private void AddClick(object sender, EventArgs e)
        {
            string name = _name.Text.Trim();
            string location = _location.Text.Trim();

            if (name.Length == 0 || location.Length == 0)
            {
                ShowMessage(GetString(Resource.String.ServerConnectionForm_FillConnection));
                return;
            }
            // This is the second of three checks: first both fields must be filled, then this same
            // name and location pair must not already exist, and finally the location must not
            // already belong to another named connection.
            if (ClientSettings.IndexOfServerConnection(new ServerConnection(name, location)) != -1)
            {
                ShowMessage(GetString(Resource.String.ServerConnectionForm_DuplicateConnection));
                return;
            }
            if (ClientSettings.NameOfConnection(location) != "")
            {
                ShowMessage(GetString(Resource.String.ServerConnectionForm_DuplicateUrl));
                return;
            }

            // The connection is added only to the in-memory list, so it reaches Nexus.config on a
            // later Save.
            ClientSettings.CurrentSettings.ServerConnections.Add(new ServerConnection(name, location));
            _name.Text = string.Empty;
            _location.Text = string.Empty;
            FillConnections();
        }

        private void ShowMessage(string message)
        {
            // Shows a modal alert whose OK button only closes it; all feedback in this activity
            // goes through here.
            new AlertDialog.Builder(this)
                .SetMessage(message)
                .SetPositiveButton(GetString(Resource.String.Ok), delegate { })
                .Show();
        }
    }
}
