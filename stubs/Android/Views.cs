// Stand-in for the Android host's API (Android.Views, Android.Widget): only what FenrovoNexus calls; views keep their state and raise their events.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        internal View()
        {
        }

        internal string ClassName;   // the layout element it came from
        internal string IdName;      // the name of its android:id

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Every view starts with parameters here, whereas on Android a view has none until it is
        /// added to a parent or given some.
        /// </summary>
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams();

        internal int[] Padding = new int[4];

        public void SetPadding(int left, int top, int right, int bottom)
        {
            Padding = new[] { left, top, right, bottom };
        }

        internal IEnumerable<View> Descendants()
        {
            yield return this;
            if (this is ViewGroup group)
                foreach (var child in group.Children)
                    foreach (var v in child.Descendants())
                        yield return v;
        }
    }

    public class ViewGroup : View
    {
        internal ViewGroup()
        {
        }

        internal readonly List<View> Children = new List<View>();

        public class LayoutParams : Java.Lang.Object
        {
            internal LayoutParams()
            {
            }

            /// <summary>
            /// Copies nothing, whereas Android's copy constructor takes the source's width and
            /// height, which this stub does not have.
            /// </summary>
            internal LayoutParams(LayoutParams source)
            {
            }
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        string Title { get; }
        bool IsEnabled { get; }
        IMenuItem SetTitle(int titleRes);
        IMenuItem SetEnabled(bool enabled);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    internal sealed class MenuItem : IMenuItem
    {
        readonly Resources _resources;

        public MenuItem(int id, string idName, string title, Resources resources)
        {
            ItemId = id;
            IdName = idName;
            Title = title;
            _resources = resources;
        }

        public string IdName { get; }
        public int ItemId { get; }
        public string Title { get; private set; }
        public bool IsEnabled { get; set; }

        public IMenuItem SetTitle(int titleRes)
        {
            Title = _resources.GetString(titleRes);
            return this;
        }

        public IMenuItem SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
            return this;
        }
    }

    internal sealed class Menu : IMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();

        public IMenuItem FindItem(int id)
        {
            return Items.FirstOrDefault(i => i.ItemId == id);
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context _context;

        public MenuInflater(Context context)
        {
            _context = context;
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            // Only a Menu made by this stub can be filled, because any other IMenu fails the cast;
            // Android inflates into any Menu.
            _context.Resources.InflateMenu(menuRes, (Menu)menu);
        }
    }

    public enum Keycode
    {
        Back = 4,
    }

    public class KeyEvent : Java.Lang.Object
    {
        internal KeyEvent(Keycode keyCode)
        {
            KeyCode = keyCode;
        }

        internal Keycode KeyCode { get; }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Outside = 4,
    }

    public class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action)
        {
            Action = action;
        }

        public MotionEventActions Action { get; }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        WatchOutsideTouch = 0x40000,
        KeepScreenOn = 0x80,
    }

    public class Window : Java.Lang.Object
    {
        internal Window()
        {
        }

        internal WindowManagerFlags Flags;

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        internal TextView()
        {
        }

        public string Text { get; set; } = "";
    }

    public class EditText : TextView
    {
        internal EditText()
        {
        }
    }

    public class Button : TextView
    {
        internal Button()
        {
        }

        public event EventHandler Click;

        /// <summary>
        /// Only raises Click, whereas on Android a CheckBox's click also toggles it; here the
        /// caller toggles it before clicking.
        /// </summary>
        internal void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CheckBox : Button
    {
        internal CheckBox()
        {
        }

        public bool Checked { get; set; }
    }

    public class ProgressBar : View
    {
        internal ProgressBar()
        {
        }
    }

    public class ImageView : View
    {
        internal ImageView()
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        internal LinearLayout()
        {
        }
    }

    public enum LayoutRules
    {
        AlignParentTop = 10,
    }

    public class RelativeLayout : ViewGroup
    {
        internal RelativeLayout()
        {
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            internal readonly int[] Margins = new int[4];
            internal readonly Dictionary<LayoutRules, int> Rules = new Dictionary<LayoutRules, int>();

            /// <summary>
            /// Margins and rules are copied from a RelativeLayout source even through this
            /// overload, whereas Android's ViewGroup.LayoutParams overload keeps only width and
            /// height.
            /// </summary>
            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
                if (source is LayoutParams rel)
                {
                    Margins = (int[])rel.Margins.Clone();
                    Rules = new Dictionary<LayoutRules, int>(rel.Rules);
                }
            }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                Margins[0] = left; Margins[1] = top; Margins[2] = right; Margins[3] = bottom;
            }

            public void AddRule(LayoutRules verb, int anchor)
            {
                Rules[verb] = anchor;
            }
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        internal AdapterView()
        {
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            internal ItemSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; }
        }
    }

    /// <summary>
    /// Keeps the selected position and, as Android does on its next layout pass, tells ItemSelected
    /// when the selection differs from the one last told (a new adapter starts afresh).
    /// </summary>
    public class Spinner : AdapterView
    {
        internal Spinner()
        {
        }

        ArrayAdapter _adapter;
        int _told = -1;
        bool _posted;

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public ArrayAdapter Adapter
        {
            get { return _adapter; }
            set
            {
                _adapter = value;
                _told = -1;
                SelectedItemPosition = value != null && value.Count > 0 ? 0 : -1;
                Changed();
            }
        }

        public int SelectedItemPosition { get; private set; } = -1;

        public void SetSelection(int position)
        {
            if (_adapter == null || position < 0 || position >= _adapter.Count) return;
            SelectedItemPosition = position;
            Changed();
        }

        void Changed()
        {
            if (_posted) return;
            _posted = true;
            Host.Post(() =>
            {
                _posted = false;
                if (SelectedItemPosition == _told || SelectedItemPosition < 0) return;
                _told = SelectedItemPosition;
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(_told));
            });
        }
    }

    public class ArrayAdapter : Java.Lang.Object
    {
        internal readonly List<string> Items;

        /// <summary>
        /// The context and the item layout id are ignored, whereas Android uses them to build a
        /// view for each item.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, string[] objects)
        {
            Items = new List<string>(objects ?? new string[0]);
        }

        public int Count => Items.Count;

        public object GetItem(int position)
        {
            return Items[position];
        }

        /// <summary>
        /// Nothing is notified, so a Spinner holding this adapter keeps its selected position;
        /// Android's Clear also notifies the adapter's observers by default.
        /// </summary>
        public void Clear()
        {
            Items.Clear();
        }

        /// <summary>
        /// Does nothing because no views are drawn here, whereas Android keeps the id for building
        /// the drop-down views.
        /// </summary>
        public void SetDropDownViewResource(int resource)
        {
        }
    }
}
