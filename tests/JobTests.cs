using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>
    /// What the app does, as its users do it: the device stand-in launches Main (one device
    /// folder, and so one HOME, a run) and talks to the sync server stand-in on 127.0.0.1.
    /// </summary>
    public class JobTests : IClassFixture<JobTests.Server>
    {
        /// <summary>
        /// Content URI that the script's insert, update, query and delete lines address. A row ID
        /// and a setting name can follow it as path segments.
        /// </summary>
        const string Provider = "content://fenrovo.nexus.providers.NexusSettingsContentProvider/settings";
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        /// <summary>
        /// The one server instance xUnit shares across all tests of this class.
        /// </summary>
        readonly Server _server;

        public JobTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// A sync server stand-in on a free port, serving a copy of the sample data folder.
        /// </summary>
        public class Server : IDisposable
        {
            /// <summary>
            /// Url is the server's base address. Data is the private copy of the sample data folder
            /// the server runs on; the tests open its server.db and uploads folder directly.
            /// </summary>
            public readonly string Url, Data;
            readonly Process _process;

            public Server() : this(null) { }

            /// <summary>
            /// When clientVersion is given, it is appended to the copied server.config as a
            /// ClientVersion line, for this server only.
            /// </summary>
            internal Server(string clientVersion)
            {
                string exe = Path.Combine(Root, "stubs/NexusServer/bin", Configuration, "net48/NexusServer.exe");
                Data = NewFolder();
                foreach (string file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(exe), "data"), "*", SearchOption.AllDirectories))
                {
                    // Each target keeps the file's path relative to the sample data folder, so
                    // subfolders are recreated under Data.
                    string target = Data + file.Substring(Path.Combine(Path.GetDirectoryName(exe), "data").Length);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                if (clientVersion != null)
                    File.AppendAllText(Path.Combine(Data, "server.config"), "\nClientVersion=" + clientVersion + "\n");
                int port = ClientTests.FreePort();
                Url = "http://127.0.0.1:" + port + "/";
                _process = Process.Start(new ProcessStartInfo("mono", Quote(exe) + " " + port + " " + Quote(Data)) { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the server prints a line containing "listening", so no test
                // connects before it accepts requests.
                while (!_process.StandardOutput.ReadLine().Contains("listening")) { }
                // Drains the rest of standard output on a background thread so a full pipe never
                // stalls the server. Because the thread is background, it does not keep the test
                // process alive.
                new Thread(() => _process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Kills the process without waiting for it; the copied data folder is left on
                // disk.
                _process.Kill();
            }
        }

        static string Quote(string s)
        {
            // Wraps a command-line argument in double quotes; quotes inside it are not escaped.
            return "\"" + s + "\"";
        }

        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A device folder whose Nexus.config points at the server.
        /// </summary>
        static string NewDevice(string url, string user = "demo", string connections = null, int retryInterval = 0)
        {
            string dev = NewFolder();
            // Retries is fixed at 1 and RetryInterval comes from the caller. connections defaults
            // to a single Local entry for url, and passing "" writes an empty ServerConnections
            // value.
            File.WriteAllText(Path.Combine(dev, "Nexus.config"), string.Format(@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<configuration><appSettings>
<add key=""ClientLocation"" value="""" /><add key=""Username"" value=""{0}"" /><add key=""Password"" value=""demo"" />
<add key=""ServerLocation"" value=""{1}"" /><add key=""Compression"" value=""True"" /><add key=""ServerConnections"" value=""{2}"" />
<add key=""Language"" value=""en"" /><add key=""MobileApp"" value="""" /><add key=""NexusApk"" value=""Nexus.apk"" />
<add key=""NexusPackage"" value=""fenrovo.nexus"" /><add key=""Retries"" value=""1"" /><add key=""RetryInterval"" value=""{3}"" />
</appSettings></configuration>", user, url, connections ?? "Local," + url, retryInterval));
            return dev;
        }

        /// <summary>
        /// Starts the device on the folder (its HOME), types the script and gives back the screens.
        /// </summary>
        static string Run(string dev, string script, params string[] extras)
        {
            string exe = Path.Combine(Root, "stubs/Device/bin", Configuration, "net48/Device.exe");
            // Extras follow the device folder on the command line, as launch arguments such as
            // Command=Refresh or LanguageCode=en.
            var info = new ProcessStartInfo("mono", Quote(exe) + " " + Quote(dev) + " " + string.Join(" ", extras))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // HOME is the device folder, so config, sdcard and logs live there and separate runs
            // on one folder see each other's files.
            info.EnvironmentVariables["HOME"] = dev;
            using (var p = Process.Start(info))
            {
                p.StandardInput.Write(script);
                // Closing stdin after the whole script ends the input the device reads.
                p.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read to the end.
                // Reading them one after the other could stall if the unread pipe filled.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // The device gets two minutes. A non-zero exit fails the test with everything it
                // printed on both streams.
                Assert.True(p.WaitForExit(120000));
                Assert.True(p.ExitCode == 0, output + error.Result);
                return output;
            }
        }

        /// <summary>
        /// The device's application database, in the sdcard folder under its HOME.
        /// </summary>
        static string Db(string dev)
        {
            return Path.Combine(dev, "sdcard/Data.db");
        }

        /// <summary>
        /// Runs one statement on a fresh connection and returns the first column of the first row.
        /// The tests also use it for UPDATE statements and ignore the result. count(*) comes back
        /// as a long, hence the 3L in the asserts.
        /// </summary>
        static object Scalar(string db, string sql)
        {
            using (var c = new SqliteConnection("Data Source=" + db))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// A device that has done a first sync and installed the application that came with it.
        /// </summary>
        string SyncedDevice()
        {
            string dev = NewDevice(_server.Url);
            // The script taps Synchronise, waits for the task, answers yes to the install request
            // and presses the positive button of the closing dialog.
            string screens = Run(dev, "tap syncButton\nwait\ninstall yes\npress positive\n");
            Assert.Contains("installed fenrovo.hermes", screens);
            return dev;
        }

        [Fact]
        public void StartListsTheConnectionsWithStatusHidden()
        {
            // A folder without a config: the device shows an empty connection list and writes a
            // Nexus.config of its own.
            string fresh = NewFolder();
            Assert.Contains("Spinner serverConnections {}", Run(fresh, ""));
            Assert.True(File.Exists(Path.Combine(fresh, "Nexus.config")));

            // Connections are name,location pairs separated by ";". The expected spinner text
            // shows both, in order, with the first one marked.
            string screen = Run(NewDevice(_server.Url, connections: "Local," + _server.Url + ";Other,http://127.0.0.1:1/"), "");
            Assert.Contains("Spinner serverConnections {*0:Local, 1:Other}", screen);
            Assert.Contains("Button syncButton \"Synchronise\"\n", screen);
            // Before any sync, the status line is empty and hidden.
            Assert.Contains("TextView status \"\" (invisible)", screen);
        }

        [Fact]
        public void FirstSyncInstallsThenLaterSyncExchangesChanges()
        {
            string dev = NewDevice(_server.Url);
            string screens = Run(dev, "tap syncButton\nwait\ninstall yes\npress positive\n");
            Assert.Contains("dialog: \"Synchronisation succeeded\"", screens);
            Assert.Contains("install file://" + dev + "/sdcard/hermes.apk (fenrovo.hermes 3.2", screens);
            // Only the screens from the first wait on are checked, so the status and byte counts
            // are those after the sync.
            string synced = screens.Substring(screens.IndexOf("> wait"));
            Assert.Contains("TextView status \"Complete\"", synced);
            Assert.DoesNotContain("TextView sent \"0 Bytes\"", synced);
            Assert.Equal(3L, Scalar(Db(dev), "SELECT count(*) FROM Customers"));

            Scalar(Db(dev), "UPDATE Customers SET City = 'Oslo' WHERE Name = 'Alpha Traders'");
            // The server-side edit goes straight into server.db, so the server's own triggers
            // record it as a change for the next sync to fetch.
            Scalar(Path.Combine(_server.Data, "server.db"), "UPDATE Customers SET City = 'Rome' WHERE Name = 'Cedar & Sons'");
            // A single sync both sends the device's edit and fetches the server's.
            Assert.Contains("dialog: \"Synchronisation succeeded\"", Run(dev, "tap syncButton\nwait\n"));
            Assert.Equal("Oslo", Scalar(Path.Combine(_server.Data, "server.db"), "SELECT City FROM Customers WHERE Name = 'Alpha Traders'"));
            Assert.Equal("Rome", Scalar(Db(dev), "SELECT City FROM Customers WHERE Name = 'Cedar & Sons'"));

            // the row that came from the server is not Put back: no change on the server follows
            object seq = Scalar(Path.Combine(_server.Data, "server.db"), "SELECT N FROM __Nexus_Seq");
            Assert.Contains("dialog: \"Synchronisation succeeded\"", Run(dev, "tap syncButton\nwait\n"));
            // N rises with every insert, update or delete on a server table, so an unchanged value
            // means this sync wrote nothing there.
            Assert.Equal(seq, Scalar(Path.Combine(_server.Data, "server.db"), "SELECT N FROM __Nexus_Seq"));
        }

        [Fact]
        public void SyncErrorsAreShownAndLogged()
        {
            // A free port that nothing listens on, so every connection is refused.
            string dev = NewDevice("http://127.0.0.1:" + ClientTests.FreePort() + "/");
            Assert.Contains("dialog: \"No server answered.", Run(dev, "tap syncButton\nwait\n"));
            Assert.Contains("No server answered.", File.ReadAllText(Path.Combine(dev, "sdcard/NexusErrors.txt")));

            // an error log that cannot be written still lets the error show
            dev = NewDevice("http://127.0.0.1:" + ClientTests.FreePort() + "/");
            // A directory at the log file's path makes writing the log fail.
            Directory.CreateDirectory(Path.Combine(dev, "sdcard/NexusErrors.txt"));
            Assert.Contains("dialog: \"No server answered.", Run(dev, "tap syncButton\nwait\n"));

            // The sample server refuses this user name.
            Assert.Contains("dialog: \"The server refused the user.", Run(NewDevice(_server.Url, user: "intruder"), "tap syncButton\nwait\n"));

            // With an empty connection list, a tap starts nothing: no dialog appears, and the last
            // rendering of Main still shows the idle button.
            string screen = Run(NewDevice(_server.Url, connections: ""), "tap syncButton\nwait\n");
            Assert.DoesNotContain("dialog:", screen);
            Assert.Contains("Button syncButton \"Synchronise\"\n", screen.Substring(screen.LastIndexOf("[Main")));
        }

        [Fact]
        public void CommandFromAnotherAppHandsBackItsResult()
        {
            // Launched with Command=Refresh, the device syncs at once. The menu line of the script
            // brings up no menu items, and the activity finishes with a result for its caller.
            string screens = Run(NewDevice(_server.Url), "menu\nwait\npress positive\n", "Command=Refresh", "LanguageCode=en");
            Assert.DoesNotContain("  menu ", screens);
            Assert.Contains("Main finished (the launched activity): result Ok", screens);
            Assert.DoesNotContain("Error", screens);

            screens = Run(NewDevice("http://127.0.0.1:" + ClientTests.FreePort() + "/"), "wait\npress positive\n", "Command=Refresh");
            // When the sync fails, the result is still Ok, and the error text goes back as an
            // Error extra of the intent.
            Assert.Contains("Main finished (the launched activity): result Ok, Intent Error=No server answered.", screens);
        }

        [Fact]
        public void ImportReadsNexusConfigFromTheStorageRoot()
        {
            string dev = NewDevice(_server.Url);
            // Import looks only for Nexus.config directly under sdcard. Before one is copied
            // there, it reports the path it checked.
            Assert.Contains("The settings file was not found: " + dev + "/sdcard/Nexus.config", Run(dev, "menu\nchoose menu_importCfg\npress positive\n"));

            string other = NewDevice("http://127.0.0.1:1/", connections: "Imported,http://127.0.0.1:1/");
            Directory.CreateDirectory(Path.Combine(dev, "sdcard"));
            // Copies another device's config, whose only connection is Imported, into the storage
            // root.
            File.Copy(Path.Combine(other, "Nexus.config"), Path.Combine(dev, "sdcard/Nexus.config"));
            Assert.Contains("The settings were imported.", Run(dev, "menu\nchoose menu_importCfg\npress positive\n"));
            // The import replaced the connections in the device's own config.
            Assert.Contains("Imported,http://127.0.0.1:1/", File.ReadAllText(Path.Combine(dev, "Nexus.config")));
        }

        [Fact]
        public void DeleteApplicationAndDataUninstallsIt()
        {
            string dev = SyncedDevice();
            // Two confirmations and a yes to the uninstall request remove the app, its database
            // and the downloaded package, and clear MobileApp.
            string screens = Run(dev, "menu\nchoose menu_settings\npress positive\npress positive\nuninstall yes\n");
            Assert.Contains("menu menu_settings \"Delete Hermes and data\"\n", screens);
            Assert.Contains("uninstalled fenrovo.hermes", screens);
            Assert.False(File.Exists(Db(dev)));
            Assert.False(File.Exists(Path.Combine(dev, "sdcard/hermes.apk")));
            Assert.Contains("key=\"MobileApp\" value=\"\"", File.ReadAllText(Path.Combine(dev, "Nexus.config")));
        }

        [Fact]
        public void DeleteDatabaseAfterOneConfirmation()
        {
            string dev = SyncedDevice();
            // Deleting the database takes a single positive answer.
            Run(dev, "menu\nchoose menu_log\npress positive\n");
            Assert.False(File.Exists(Db(dev)));
        }

        [Fact]
        public void SendDatabaseLeavesTheFileOnTheServer()
        {
            string dev = SyncedDevice();
            Assert.Contains("dialog: \"Synchronisation succeeded\"", Run(dev, "menu\nchoose menu_db\npress positive\nwait\n"));
            // The upload lands in uploads under the server's data folder and still holds the three
            // customers.
            Assert.Equal(3L, Scalar(Path.Combine(_server.Data, "uploads/Data.db"), "SELECT count(*) FROM Customers"));
        }

        [Fact]
        public void UpdateClientInstallsANewVersionOnly()
        {
            string dev = NewDevice(_server.Url);
            // The sample server offers a client package, which is downloaded to sdcard and handed
            // to the installer; the device activity then finishes.
            string screens = Run(dev, "menu\nchoose menu_update\nwait\n");
            Assert.Contains("install file://" + dev + "/sdcard/Nexus.apk (fenrovo.nexus 1.0.0.1", screens);
            Assert.Contains("Main finished (the launched activity)", screens);

            using (var same = new Server("1.0.0.0"))
            {
                dev = NewDevice(same.Url);
                Assert.Contains("dialog: \"Nexus is up to date.\"", Run(dev, "menu\nchoose menu_update\nwait\n"));
                Assert.False(File.Exists(Path.Combine(dev, "sdcard/Nexus.apk")));
            }
        }

        [Fact]
        public void SettingsEditsAndChecksConnections()
        {
            string dev = NewDevice(_server.Url);
            // The script adds a connection with empty fields, then Local at the server's own
            // location, then Other, and finally Second at a new location. It then sets a user,
            // saves and goes back. The rejected adds produce the three messages checked below.
            string screens = Run(dev, "menu\nchoose menu_help\ntap add\npress positive\n"
                + "type name Local\ntype location " + _server.Url + "\ntap add\npress positive\n"
                + "type name Other\ntap add\npress positive\n"
                + "type name Second\ntype location http://127.0.0.1:1/\ntap add\ntype user bob\ntap save\npress positive\nback\n");
            Assert.Contains("Please fill in both the name and the location", screens);
            Assert.Contains("This server connection already exists.", screens);
            Assert.Contains("Another server connection already uses this location.", screens);
            // Only the existing Local and the accepted Second remain in the final rendering of
            // Main.
            Assert.Contains("Spinner serverConnections {*0:Local, 1:Second}", screens.Substring(screens.LastIndexOf("[Main")));
            string config = File.ReadAllText(Path.Combine(dev, "Nexus.config"));
            Assert.Contains("Second,http://127.0.0.1:1/", config);
            Assert.Contains("key=\"Username\" value=\"bob\"", config);
        }

        [Fact]
        public void AboutShowsCompanyProductVersionCopyright()
        {
            Assert.Contains("TextView AboutLabel \"Fenrovo\\nFenrovoNexus\\nVersion 1.0\\n\\nCopyright (c) Fenrovo\"", Run(NewDevice(_server.Url), "menu\nchoose menu_about\n"));
        }

        [Fact]
        public void BackKeyAsksToExitUnlessATaskRuns()
        {
            string dev = NewDevice("http://127.0.0.1:" + ClientTests.FreePort() + "/", retryInterval: 2);
            string screens = Run(dev, "tap syncButton\nback\nwait\npress positive\nback\npress positive\n");
            // Split gives one more part than there are matches, so 2 parts mean the exit question
            // appeared exactly once. The back pressed while the sync was still retrying asked
            // nothing.
            Assert.Equal(2, screens.Split(new[] { "Do you want to exit Nexus?" }, StringSplitOptions.None).Length);
            Assert.Contains("Main finished (the launched activity): result Ok", screens);
        }

        [Fact]
        public void RotationDuringATaskKeepsTheOrientation()
        {
            string dev = NewDevice("http://127.0.0.1:" + ClientTests.FreePort() + "/", retryInterval: 2);
            // A sync to a silent port with RetryInterval 2 is still running when rotate comes, so
            // the screen stays portrait and the status stays visible. Without a task, the same
            // rotate switches to landscape.
            string screens = Run(dev, "tap syncButton\nrotate\n");
            string rotated = screens.Substring(screens.LastIndexOf("> rotate"));
            Assert.Contains("[Main \"Nexus\"] portrait", rotated);
            Assert.Contains("TextView status", rotated);
            Assert.DoesNotContain("TextView status \"\" (invisible)", rotated);
            Assert.Contains("[Main \"Nexus\"] landscape", Run(NewDevice(_server.Url), "rotate\n"));
        }

        [Fact]
        public void SettingsProviderAnswersOtherAppsAndHoldsBackASync()
        {
            string dev = NewDevice(_server.Url);
            // Color gets row ID 3, after the two rows the provider starts with. The name-based
            // update matches red and the AppUseDB update sets that row to 1. The delete then
            // matches blue, leaving two rows.
            string screens = Run(dev, "insert " + Provider + " SettingName=Color SettingValue=red\n"
                + "update " + Provider + "/Color SettingValue=blue where SettingValue='0' OR SettingValue='red'\n"
                + "update " + Provider + " SettingValue=1 where SettingName='AppUseDB'\nquery " + Provider + "/3/Color\n"
                + "delete " + Provider + "/Color where SettingValue='0' OR SettingValue='blue'\nquery " + Provider + "\n");
            Assert.Contains("inserted " + Provider + "/3/Color", screens);
            Assert.Contains("1 row(s) updated", screens);
            Assert.Contains("3 | Color | blue", screens);
            Assert.Contains("1 row(s) deleted", screens);
            Assert.Contains("2 row(s): _ID | SettingName | SettingValue\n    1 | AppUseDB | 1\n    2 | NexusUseDB | 0\n", screens);

            dev = SyncedDevice();
            // On a synced device with AppUseDB set to 1, a tap on Synchronise is refused with a
            // message.
            Assert.Contains("The mobile application is using the database.", Run(dev, "update " + Provider + "/AppUseDB SettingValue=1\ntap syncButton\n"));
        }

        [Fact]
        public void MenuFollowsTheState()
        {
            string screen = Run(NewDevice(_server.Url), "menu\n");
            // Before any sync, the delete and send items are disabled and the settings item shows
            // its generic caption; after a sync, it names the installed app.
            Assert.Contains("menu menu_settings \"Delete application and data\" (disabled)", screen);
            Assert.Contains("menu menu_log \"Delete database\" (disabled)", screen);
            Assert.Contains("menu menu_db \"Send database\" (disabled)", screen);

            screen = Run(SyncedDevice(), "menu\n");
            Assert.Contains("menu menu_settings \"Delete Hermes and data\"\n", screen);
            Assert.Contains("menu menu_log \"Delete database\"\n", screen);
        }

        [Fact]
        public void SignalIsLoggedOnMobileAndShownOnWifi()
        {
            string dev = NewDevice(_server.Url);
            Run(dev, "network mobile 20\ntap syncButton\nwait\n");
            // On a mobile network at 20 ASU, the signal level is written to the log file. On Wi-Fi
            // at -61, the value is shown on screen instead.
            Assert.Contains("signal level: -73 dBm 20 ASU; Great", File.ReadAllText(Path.Combine(dev, "sdcard/NexusLog.txt")));

            Assert.Contains("TextView textRssi \"-61\"", Run(NewDevice(_server.Url), "network wifi -61\ntap syncButton\nwait\n"));
        }
    }
}
