// Stand-in for the Android host's resources (Android.Content.Res, Android.Util): only what FenrovoNexus calls; reads the app's Resources folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Util
{
    /// <summary>
    /// Carries no measurements, unlike Android's DisplayMetrics, which gives the display's width,
    /// height and density.
    /// </summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        internal DisplayMetrics()
        {
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Portrait = 1,
        Landscape = 2,
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
        public Java.Util.Locale Locale { get; set; }

        internal Configuration Copy()
        {
            return new Configuration { Orientation = Orientation, Locale = Locale };
        }
    }

    /// <summary>
    /// The app's resources: the files under &lt;folder of the app assembly&gt;/Resources, names and ids
    /// matched through the app's own Resource class.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        static readonly Dictionary<Assembly, Resources> All = new Dictionary<Assembly, Resources>();

        readonly string _dir;
        readonly Dictionary<string, Dictionary<string, int>> _ids = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, string>> _strings = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, Dictionary<string, string[]>> _arrays = new Dictionary<string, Dictionary<string, string[]>>();

        internal static Resources For(Assembly assembly)
        {
            lock (All)
            {
                if (!All.TryGetValue(assembly, out var res))
                    All[assembly] = res = new Resources(assembly);
                return res;
            }
        }

        Resources(Assembly assembly)
        {
            _dir = Path.Combine(Path.GetDirectoryName(assembly.Location), "Resources");
            var resource = assembly.GetTypes().FirstOrDefault(t => t.Name == "Resource" && !t.IsNested);
            if (resource == null) return;
            foreach (var kind in resource.GetNestedTypes())
                _ids[kind.Name] = kind.GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Where(f => f.FieldType == typeof(int))
                    .ToDictionary(f => f.Name, f => (int)f.GetValue(null));
        }

        /// <summary>
        /// Each read gives a fresh copy, so changing it alters nothing until UpdateConfiguration;
        /// Android hands back its own live Configuration object.
        /// </summary>
        public Configuration Configuration => Host.Config.Copy();
        public DisplayMetrics DisplayMetrics => new DisplayMetrics();

        /// <summary>Takes the fields the given configuration sets.</summary>
        public void UpdateConfiguration(Configuration config, DisplayMetrics metrics)
        {
            // Only locale and orientation are taken, and the metrics argument is ignored; Android
            // applies the whole configuration and the given metrics.
            if (config.Locale != null) Host.Config.Locale = config.Locale;
            if (config.Orientation != 0) Host.Config.Orientation = config.Orientation;
        }

        public string GetString(int id)
        {
            var name = NameOf("String", id);
            var value = name == null ? null : StringNamed(name);
            // A string that is not found ends in InvalidOperationException here, where Android
            // throws Resources.NotFoundException; LoadXml below does the same for layouts and
            // menus.
            if (value == null)
                throw new InvalidOperationException("String resource ID #0x" + id.ToString("x") + " not found");
            return value;
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // defPackage is ignored and name must be a bare name, whereas Android also accepts a
            // full package:type/name in name; a kind or name that is not found gives 0, as on
            // Android.
            return IdOf(defType, name);
        }

        // ---- lookups used by the rest of the stand-in ----

        internal int IdOf(string kind, string name)
        {
            return _ids.TryGetValue(kind, out var names) && names.TryGetValue(name, out var id) ? id : 0;
        }

        internal string NameOf(string kind, int id)
        {
            return _ids.TryGetValue(kind, out var names) ? names.FirstOrDefault(n => n.Value == id).Key : null;
        }

        Dictionary<string, string> Strings(string folder)
        {
            lock (_strings)
            {
                if (!_strings.TryGetValue(folder, out var strings))
                {
                    strings = new Dictionary<string, string>();
                    var arrays = new Dictionary<string, string[]>();
                    var dir = Path.Combine(_dir, folder);
                    if (Directory.Exists(dir))
                        foreach (var file in Directory.GetFiles(dir, "*.xml").OrderBy(f => f))
                        {
                            var doc = new XmlDocument();
                            doc.Load(file);
                            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                            {
                                var name = e.GetAttribute("name");
                                if (e.Name == "string")
                                    strings[name] = Unescape(e.InnerText);
                                else if (e.Name == "string-array" || e.Name == "array")
                                    arrays[name] = e.ChildNodes.OfType<XmlElement>().Select(i => Resolve(Unescape(i.InnerText))).ToArray();
                            }
                        }
                    _strings[folder] = strings;
                    _arrays[folder] = arrays;
                }
                return strings;
            }
        }

        /// <summary>values-&lt;language&gt; first, then values.</summary>
        IEnumerable<string> Folders()
        {
            var language = Host.Config.Locale?.ToString();
            if (!string.IsNullOrEmpty(language)) yield return "values-" + language;
            yield return "values";
        }

        internal string StringNamed(string name)
        {
            foreach (var folder in Folders())
                if (Strings(folder).TryGetValue(name, out var value))
                    return value;
            return null;
        }

        internal string[] ArrayNamed(string name)
        {
            foreach (var folder in Folders())
            {
                Strings(folder);
                lock (_strings)
                    if (_arrays[folder].TryGetValue(name, out var value))
                        return value;
            }
            return null;
        }

        /// <summary>"@string/x" gives the string x; other text stays as it is.</summary>
        internal string Resolve(string text)
        {
            if (text != null && text.StartsWith("@string/"))
                return StringNamed(text.Substring(8)) ?? text;
            return text;
        }

        /// <summary>Android's string rules: backslash escapes, double quotes kept literal whitespace, else runs of whitespace become one space.</summary>
        static string Unescape(string raw)
        {
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char n = raw[++i];
                    if (n == 'n') sb.Append('\n');
                    else if (n == 't') sb.Append('\t');
                    else if (n == 'u' && i + 4 < raw.Length) { sb.Append((char)Convert.ToInt32(raw.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(n);
                }
                else if (c == '"') quoted = !quoted;
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                }
                else sb.Append(c);
            }
            return quoted ? sb.ToString() : sb.ToString().Trim();
        }

        /// <summary>The file of a layout or menu resource: &lt;folder&gt;/&lt;name&gt;.axml or .xml, name matched ignoring case.</summary>
        internal XmlElement LoadXml(int id, params string[] kinds)
        {
            foreach (var kind in kinds)
            {
                var name = NameOf(kind, id);
                if (name == null) continue;
                foreach (var folder in new[] { kind.ToLowerInvariant(), "layout", "menu" })
                {
                    var dir = Path.Combine(_dir, folder);
                    if (!Directory.Exists(dir)) continue;
                    var file = Directory.GetFiles(dir).FirstOrDefault(f =>
                        string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)
                        && (f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".axml", StringComparison.OrdinalIgnoreCase)));
                    if (file == null) continue;
                    var doc = new XmlDocument();
                    doc.Load(file);
                    return doc.DocumentElement;
                }
                throw new InvalidOperationException("No file for resource " + kind + "." + name + " in " + _dir);
            }
            throw new InvalidOperationException("Resource ID #0x" + id.ToString("x") + " not found");
        }

        static string Attr(XmlElement e, string name)
        {
            return e.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == name)?.Value;
        }

        /// <summary>Builds the view tree of a layout resource.</summary>
        internal View Inflate(int layoutId, Context context)
        {
            return Build(LoadXml(layoutId, "Layout"), context);
        }

        View Build(XmlElement e, Context context)
        {
            if (e.Name == "include")
            {
                var layout = Attr(e, "layout") ?? "";
                var included = Build(LoadXml(IdOf("Layout", layout.Substring(layout.IndexOf('/') + 1)), "Layout"), context);
                var id = Attr(e, "id");
                if (id != null) SetId(included, id);
                return included;
            }
            var children = e.ChildNodes.OfType<XmlElement>().ToList();
            View view;
            switch (e.Name)
            {
                case "TextView": view = new TextView(); break;
                case "Button": view = new Button(); break;
                case "EditText": view = new EditText(); break;
                case "CheckBox": view = new CheckBox(); break;
                case "ProgressBar": view = new ProgressBar(); break;
                case "Spinner": view = new Spinner(); break;
                case "ImageView": view = new ImageView(); break;
                case "LinearLayout": view = new LinearLayout(); break;
                case "RelativeLayout": view = new RelativeLayout(); break;
                // An element this stub does not know becomes a plain View, or a ViewGroup when it
                // has children, whereas Android's inflater creates the named class or throws
                // InflateException.
                default: view = children.Count > 0 ? new ViewGroup() : new View(); break;
            }
            view.ClassName = e.Name;
            // Only id, text, visibility, enabled, checked and entries are read, and every other
            // attribute, such as sizes, margins or onClick, is ignored; Android applies all
            // attributes the view class defines.
            var idText = Attr(e, "id");
            if (idText != null) SetId(view, idText);
            var text = Attr(e, "text");
            if (text != null && view is TextView tv) tv.Text = Resolve(text);
            switch (Attr(e, "visibility"))
            {
                case "invisible": view.Visibility = ViewStates.Invisible; break;
                case "gone": view.Visibility = ViewStates.Gone; break;
            }
            if (Attr(e, "enabled") == "false") view.Enabled = false;
            if (Attr(e, "checked") == "true" && view is CheckBox cb) cb.Checked = true;
            var entries = Attr(e, "entries");
            if (entries != null && view is Spinner spinner && entries.StartsWith("@array/"))
                spinner.Adapter = new ArrayAdapter(context, 0, ArrayNamed(entries.Substring(7)) ?? new string[0]);
            if (view is ViewGroup group)
                foreach (var child in children)
                    group.Children.Add(Build(child, context));
            return view;
        }

        void SetId(View view, string idText)
        {
            var name = idText.Substring(idText.IndexOf('/') + 1);
            view.IdName = name;
            view.Id = IdOf("Id", name);
        }

        /// <summary>Adds the items of a menu resource: &lt;item android:id android:title android:enabled/&gt;, also inside groups.</summary>
        internal void InflateMenu(int menuId, Menu menu)
        {
            foreach (XmlElement item in LoadXml(menuId, "Menu", "Layout").GetElementsByTagName("item"))
            {
                var idText = Attr(item, "id") ?? "";
                var name = idText.Substring(idText.IndexOf('/') + 1);
                menu.Items.Add(new MenuItem(IdOf("Id", name), name, Resolve(Attr(item, "title") ?? ""), this)
                {
                    // Only id, title and enabled are read, so an item marked
                    // android:visible="false" is still listed, unlike on Android.
                    IsEnabled = Attr(item, "enabled") != "false",
                });
            }
        }
    }
}
