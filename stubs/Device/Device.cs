// Stand-in for the Android device that hosts FenrovoNexus: launches its MainLauncher activity, prints the screen and takes one action a line from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Database;
using Android.Views;
using Android.Widget;

static class Device
{
    const string Help = @"actions, one a line:
  tap <viewId>                       click a button (a check box toggles)
  pick <spinnerId> <index>           select a spinner item
  type <viewId> <text>               set an EditText's text
  check <viewId> on|off              set a CheckBox
  menu                               open the options menu
  choose <menuItemId>                choose a menu item
  press <buttonText|positive|negative>  press a button of the dialog on top
  back                               the back key
  rotate                             turn the device (portrait <-> landscape)
  wait                               wait until the app's tasks have ended
  install yes|no                     answer the pending install request
  uninstall yes|no                   answer the pending uninstall request
  network wifi <rssi> | network mobile <gsmLevel 0-31> | network none
  query <uri> [where <selection>]    as another app: rows of a content URI
  insert <uri> Name=Value...         as another app: insert values
  update <uri> Name=Value... [where <selection>]  as another app: update values
  delete <uri> [where <selection>]   as another app: delete rows
  help | quit";

    static int Main(string[] args)
    {
        if (args.Length < 1 || args[0].Contains("="))
        {
            Console.Error.WriteLine("usage: mono Device.exe <deviceFolder> [Name=Value ...]   (with HOME=<deviceFolder>)");
            return 2;
        }
        var deviceDir = Path.GetFullPath(args[0]).TrimEnd('/');
        var home = System.Environment.GetEnvironmentVariable("HOME");
        if (string.IsNullOrEmpty(home) || Path.GetFullPath(home).TrimEnd('/') != deviceDir)
        {
            Console.Error.WriteLine("error: HOME must be the device folder (HOME=" + home + ", device folder " + deviceDir
                + "): the app keeps Nexus.config in HOME. Run: HOME=" + deviceDir + " mono Device.exe " + deviceDir);
            return 2;
        }
        Directory.CreateDirectory(deviceDir);

        var intent = new Intent();
        foreach (var extra in args.Skip(1))
        {
            int eq = extra.IndexOf('=');
            if (eq <= 0)
            {
                Console.Error.WriteLine("error: extras are Name=Value, not " + extra);
                return 2;
            }
            intent.PutExtra(extra.Substring(0, eq), extra.Substring(eq + 1));
        }

        var app = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenrovoNexus.dll"));
        Host.Init(deviceDir, app);
        var launcher = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        if (launcher == null)
        {
            Console.Error.WriteLine("error: the app has no [Activity(MainLauncher = true)]");
            return 2;
        }

        try
        {
            Host.RunUi(Host.RegisterProviders);
            Host.RunUi(() => Host.Launch(Host.Create(launcher, intent), null, -1));
            Host.Drain();
            Print("started " + launcher.Name + " (" + Host.PackageName + ")" + (intent.Extras.Count > 0 ? " with " + intent.Describe() : ""));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                if (line == "help")
                {
                    Console.WriteLine(Help);
                    continue;
                }
                Host.Drain();
                string note;
                if (line == "wait")
                {
                    Host.WaitIdle();
                    note = "the app's tasks have ended";
                }
                else
                {
                    note = null;
                    Host.RunUi(() => note = Do(line));
                    Host.Drain();
                }
                Print(note);
            }
            Host.WaitIdle();
            Print("end of input: the app's tasks have ended");
            return 0;
        }
        catch (AppCrashException crash)
        {
            Console.WriteLine("FATAL EXCEPTION: the app was killed: " + crash.InnerException);
            return 1;
        }
    }

    // ---- actions ----

    static string Do(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < words.Length ? words[i] : null;
        string Rest(int i) => string.Join(" ", words.Skip(i));
        var top = Host.Top;

        switch (words[0])
        {
            case "network":
                switch (Arg(1))
                {
                    case "wifi" when int.TryParse(Arg(2), out var rssi): Host.SetNetwork(NetworkKind.Wifi, rssi); return "on Wi-Fi, RSSI " + rssi;
                    // Only levels 0 to 31 are accepted, so 99, which Android's GsmSignalStrength
                    // uses for an unknown level, is refused.
                    case "mobile" when int.TryParse(Arg(2), out var level) && level >= 0 && level <= 31:
                        Host.SetNetwork(NetworkKind.Mobile, level); return "on the mobile network, GSM level " + level;
                    case "none": Host.SetNetwork(NetworkKind.None, 0); return "no network";
                    default: return "usage: network wifi <rssi> | network mobile <0-31> | network none";
                }
            case "query": case "insert": case "update": case "delete":
                return Provider(words[0], Arg(1), words.Skip(2));
            case "install": case "uninstall":
                if (Arg(1) != "yes" && Arg(1) != "no") return "usage: " + words[0] + " yes|no";
                var wanted = words[0] == "install" ? Intent.ActionView : Intent.ActionDelete;
                if (Host.Pending == null || Host.Pending.Intent.Action != wanted) return "no " + words[0] + " request is pending";
                return Host.Answer(Arg(1) == "yes");
            case "rotate":
                Host.Physical = Host.Physical == Orientation.Portrait ? Orientation.Landscape : Orientation.Portrait;
                Host.UpdateOrientation();
                return "device turned to " + Host.Physical.ToString().ToLowerInvariant();
        }

        if (Host.Pending != null)
        {
            if (words[0] == "back") return Host.Answer(false);
            return "the package installer is on top: answer " + (Host.Pending.Intent.Action == Intent.ActionView ? "install" : "uninstall") + " yes|no";
        }
        if (top == null) return "no activity is running";

        var dialog = Host.TopDialog(top);
        switch (words[0])
        {
            case "press":
                if (dialog == null) return "no dialog is showing";
                var which = Arg(1) == "positive" ? -1 : Arg(1) == "negative" ? -2
                    : dialog.Buttons.Where(b => string.Equals(b.Value.Item1, Rest(1), StringComparison.OrdinalIgnoreCase)).Select(b => b.Key).DefaultIfEmpty(0).First();
                if (!dialog.Buttons.ContainsKey(which)) return "the dialog has no button " + Rest(1);
                dialog.Press(which);
                return null;
            case "back":
                if (dialog != null)
                {
                    if (!dialog.Cancelable) return "the dialog cannot be cancelled";
                    dialog.Dismiss();
                    return "dialog cancelled";
                }
                if (top.MenuOpen)
                {
                    top.MenuOpen = false;
                    return "menu closed";
                }
                // Only the key-down is delivered, whereas Android also sends the key-up, from
                // which its Activity calls OnBackPressed.
                top.OnKeyDown(Keycode.Back, new KeyEvent(Keycode.Back));
                return null;
        }
        if (dialog != null) return "a dialog is showing: press one of its buttons or back";

        switch (words[0])
        {
            case "menu":
                return top.OpenMenu() ? null : "the activity shows no options menu";
            case "choose":
                // Unlike on a real screen, choose works with the menu closed, opening the menu and
                // selecting the item in one step.
                if (!top.MenuOpen && !top.OpenMenu()) return "the activity shows no options menu";
                var item = top.Menu.Items.FirstOrDefault(i => i.IdName == Arg(1));
                if (item == null) return "no menu item " + Arg(1);
                if (!item.IsEnabled) return "menu item " + Arg(1) + " is disabled";
                top.MenuOpen = false;
                top.OnOptionsItemSelected(item);
                return null;
        }

        if (Arg(1) == null || !new[] { "tap", "pick", "type", "check" }.Contains(words[0]))
            return "unknown action: " + line + " (help lists them)";
        if (top.MenuOpen)
        {
            top.MenuOpen = false;
            return "the options menu was open: touching the screen closed it";
        }
        var view = FindView(top, Arg(1));
        if (view == null) return "no view " + Arg(1) + " on the screen";
        if (!Shown(top, view)) return Arg(1) + " is not visible";
        if (!view.Enabled) return Arg(1) + " is disabled";
        switch (words[0])
        {
            case "tap":
                if (view is CheckBox box) box.Checked = !box.Checked;
                // Only a Button, which includes a CheckBox, reacts to a tap here, whereas on
                // Android any clickable view with a click listener does.
                if (view is Button button) button.PerformClick();
                else return "tapping " + Arg(1) + " does nothing";
                return null;
            case "pick":
                if (!(view is Spinner spinner)) return Arg(1) + " is not a spinner";
                if (!int.TryParse(Arg(2), out var index) || spinner.Adapter == null || index < 0 || index >= spinner.Adapter.Count)
                    return "no item " + Arg(2) + " in " + Arg(1);
                spinner.SetSelection(index);
                return null;
            case "type":
                if (!(view is EditText edit)) return Arg(1) + " is not an EditText";
                // The whole text is replaced at once, and the split above turns runs of spaces
                // into single spaces; typing on Android arrives keystroke by keystroke.
                edit.Text = Rest(2);
                return null;
            default:
                if (!(view is CheckBox check) || (Arg(2) != "on" && Arg(2) != "off")) return "usage: check <checkBoxId> on|off";
                check.Checked = Arg(2) == "on";
                return null;
        }
    }

    static string IdName(Activity activity, View view)
    {
        return activity.Resources.NameOf("Id", view.Id) ?? view.IdName;
    }

    static View FindView(Activity activity, string idName)
    {
        return activity.ContentView?.Descendants().FirstOrDefault(v => idName != null && IdName(activity, v) == idName);
    }

    /// <summary>Visible, and so are all the views that hold it.</summary>
    static bool Shown(Activity activity, View view)
    {
        var path = new List<View>();
        bool Find(View at)
        {
            path.Add(at);
            if (at == view) return true;
            if (at is ViewGroup g && g.Children.Any(Find)) return true;
            path.RemoveAt(path.Count - 1);
            return false;
        }
        return Find(activity.ContentView) && path.All(v => v.Visibility == ViewStates.Visible);
    }

    /// <summary>Calls the app's content providers as another app would, through a ContentResolver.</summary>
    static string Provider(string action, string uriText, IEnumerable<string> pairs)
    {
        if (uriText == null) return "usage: " + action + " <content uri>" + (action == "insert" || action == "update" ? " Name=Value..." : "");
        var uri = Android.Net.Uri.Parse(uriText);
        var values = new ContentValues();
        var where = pairs.SkipWhile(p => p != "where").ToList();
        string selection = where.Count > 0 ? string.Join(" ", where.Skip(1)) : null;
        foreach (var pair in pairs.TakeWhile(p => p != "where"))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) return "values are Name=Value, not " + pair;
            values.Put(pair.Substring(0, eq), pair.Substring(eq + 1));
        }
        var resolver = Application.Context.ContentResolver;
        try
        {
            switch (action)
            {
                case "query":
                    // The provider is called in this same process, not across processes as when
                    // another Android app queries it.
                    using (var cursor = resolver.Query(uri, null, selection, null, null))
                    {
                        if (cursor == null) return "no provider for " + uri;
                        var rows = (RowCursor)cursor;
                        var sb = new StringBuilder(rows.Count + " row(s): " + string.Join(" | ", rows.Columns));
                        foreach (var row in rows.Rows)
                            sb.Append("\n    ").Append(string.Join(" | ", row.Select(v => v is DBNull ? "NULL" : Convert.ToString(v))));
                        return sb.ToString();
                    }
                case "insert":
                    return "inserted " + resolver.Insert(uri, values);
                case "update":
                    return resolver.Update(uri, values, selection, null) + " row(s) updated";
                default:
                    return resolver.Delete(uri, selection, null) + " row(s) deleted";
            }
        }
        catch (Exception ex)
        {
            return "the provider refused: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    // ---- the screen ----

    static void Print(string note)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(note)) sb.AppendLine("-- " + note);
        var top = Host.Top;
        var network = Host.Network == NetworkKind.Wifi ? "wifi, RSSI " + Host.Rssi
            : Host.Network == NetworkKind.Mobile ? "mobile, GSM level " + Host.GsmLevel : "no network";
        if (top == null)
            sb.AppendLine("[no activity] " + network);
        else
        {
            var label = top.GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? "";
            sb.AppendLine("[" + top.GetType().Name + " \"" + top.Resources.Resolve(label) + "\"] "
                + Host.Config.Orientation.ToString().ToLowerInvariant() + ", " + network + (top.Resumed ? "" : " (paused)"));
            if (top.ContentView != null)
                foreach (var view in top.ContentView.Descendants())
                    PrintView(sb, top, view);
            lock (Host.Dialogs)
                foreach (var d in Host.Dialogs.Where(d => d.Owner == top))
                    sb.AppendLine("  dialog" + (d.Title.Length > 0 ? " \"" + d.Title + "\"" : "") + ": \"" + d.Message + "\" "
                        + string.Join(" ", d.Buttons.Select(b => "[" + (b.Key == -1 ? "positive" : "negative") + ": " + b.Value.Item1 + "]")));
            if (top.MenuOpen && top.Menu != null)
                foreach (var item in top.Menu.Items)
                    sb.AppendLine("  menu " + item.IdName + " \"" + item.Title + "\"" + (item.IsEnabled ? "" : " (disabled)"));
        }
        if (Host.Pending != null)
        {
            var intent = Host.Pending.Intent;
            if (intent.Action == Intent.ActionView)
            {
                var info = Host.ReadArchive(intent.Data?.SchemeSpecificPath ?? "");
                sb.AppendLine("  package installer: install " + intent.Data
                    + (info == null ? " (unreadable package)" : " (" + info.PackageName + " " + info.VersionName + ", code " + info.VersionCode + ")")
                    + " -- answer: install yes|no");
            }
            else
                sb.AppendLine("  package installer: uninstall " + intent.Data?.SchemeSpecificPath + " -- answer: uninstall yes|no");
        }
        foreach (var finished in Host.Finished)
            sb.AppendLine("  " + finished);
        Host.Finished.Clear();
        Console.Write(sb.ToString());
        Console.Out.Flush();
    }

    static void PrintView(StringBuilder sb, Activity activity, View view)
    {
        var id = IdName(activity, view);
        if (view is ViewGroup && !(view is Spinner) && id == null) return;
        sb.Append("  ").Append(view.ClassName ?? view.GetType().Name);
        if (id != null) sb.Append(' ').Append(id);
        if (view is CheckBox box) sb.Append(box.Checked ? " [x]" : " [ ]");
        if (view is TextView text) sb.Append(" \"").Append(text.Text.Replace("\n", "\\n")).Append('"');
        if (view is Spinner spinner)
        {
            var items = spinner.Adapter?.Items ?? new List<string>();
            sb.Append(" {").Append(string.Join(", ", items.Select((s, i) => (i == spinner.SelectedItemPosition ? "*" : "") + i + ":" + s))).Append('}');
        }
        if (view.Visibility != ViewStates.Visible) sb.Append(" (").Append(view.Visibility.ToString().ToLowerInvariant()).Append(')');
        if (!view.Enabled) sb.Append(" (disabled)");
        sb.AppendLine();
    }
}
