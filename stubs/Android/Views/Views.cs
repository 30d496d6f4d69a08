// Stand-in for Mono.Android: Android.Views, Android.Widget and Android.Graphics.Color. Views keep their
// layout parameters, visibility and z-order among their parent's children; nothing is drawn and no layout
// pass runs, so a view is as large as its layout parameters ask (its parent's or the display's size for
// MatchParent). A layout is inflated from the app's layout file; a view flipper logs the child it shows,
// and a toast its text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;

namespace Android.Graphics
{
	public struct Color
	{
		public static Color Black
		{
			get { return new Color(); }
		}
	}
}

namespace Android.Views
{
	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		Left = 3,
		Right = 5,
		Center = 17,
		Top = 48,
		Bottom = 80,
		FillVertical = 112
	}

	public enum ViewStates
	{
		Visible = 0,
		Gone = 8
	}

	public enum WindowFeatures
	{
		NoTitle = 1
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 128
	}

	public class Window : Java.Lang.Object
	{
		public WindowManagerFlags Flags { get; private set; }

		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
		{
			Flags = (Flags & ~mask) | (flags & mask);
		}
	}

	/// <summary>
	/// Builds the views of an app's layout file (Resources/layout/&lt;name&gt;.xml): each element is the
	/// view class of its name, with its id, size (match_parent or wrap_content) and text.
	/// </summary>
	internal static class LayoutInflater
	{
		internal static View Inflate(Context context, int layoutId)
		{
			return Create(context, Resources.Load("Resources/layout/" + Resources.Name("Layout", layoutId) + ".xml").Root);
		}

		private static View Create(Context context, XElement element)
		{
			var type = new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => typeof(View).Assembly.GetType(ns + element.Name.LocalName)).First(t => t != null);
			var view = (View)Activator.CreateInstance(type, context);
			var id = (string)element.Attribute(Resources.AndroidNamespace + "id");
			if (id != null)
			{
				view.IdName = id.Substring(id.IndexOf('/') + 1);
				view.Id = Resources.Id("Id", view.IdName);
			}
			view.LayoutParameters = new ViewGroup.MarginLayoutParams(Size(element, "layout_width"), Size(element, "layout_height"));
			if (view is Android.Widget.TextView textView)
			{
				textView.Text = (string)element.Attribute(Resources.AndroidNamespace + "text");
			}
			foreach (var child in element.Elements())
			{
				((ViewGroup)view).AddView(Create(context, child));
			}
			return view;
		}

		private static int Size(XElement element, string name)
		{
			return (string)element.Attribute(Resources.AndroidNamespace + name) == "wrap_content" ? ViewGroup.LayoutParams.WrapContent : ViewGroup.LayoutParams.MatchParent;
		}
	}

	public class View : Java.Lang.Object
	{
		public View(Context context)
		{
		}

		protected View(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		internal ViewGroup Parent { get; set; }

		public int Id { get; set; }

		/// <summary>
		/// The name of the id in the layout file.
		/// </summary>
		internal string IdName { get; set; }

		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		public ViewStates Visibility { get; set; }

		public int Left { get; set; }

		public int Top { get; set; }

		public int Width
		{
			get { return LayoutParameters == null || LayoutParameters.Width < 0 ? Parent?.Width ?? Android.App.Application.Context.Resources.DisplayMetrics.WidthPixels : LayoutParameters.Width; }
		}

		public int Height
		{
			get { return LayoutParameters == null || LayoutParameters.Height < 0 ? Parent?.Height ?? Android.App.Application.Context.Resources.DisplayMetrics.HeightPixels : LayoutParameters.Height; }
		}

		public bool VerticalScrollBarEnabled { get; set; }

		public bool HorizontalScrollBarEnabled { get; set; }

		public void SetScrollContainer(bool isScrollContainer)
		{
		}

		public void SetBackgroundColor(Android.Graphics.Color color)
		{
		}

		/// <summary>
		/// Nothing is drawn, so there is nothing to redraw.
		/// </summary>
		public void Invalidate()
		{
		}

		/// <summary>
		/// No layout pass runs, so there is nothing to schedule.
		/// </summary>
		public void RequestLayout()
		{
		}

		internal virtual View FindViewById(int id)
		{
			return Id == id ? this : null;
		}

		/// <summary>
		/// Moves this view to the end of its parent's children, where it is drawn over the others.
		/// </summary>
		public void BringToFront()
		{
			Parent?.MoveToEnd(this);
		}
	}

	public class ViewGroup : View
	{
		private readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context)
		{
		}

		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public int ChildCount
		{
			get { lock (children) return children.Count; }
		}

		public View GetChildAt(int index)
		{
			lock (children)
			{
				return index >= 0 && index < children.Count ? children[index] : null;
			}
		}

		public void AddView(View child)
		{
			lock (children)
			{
				children.Add(child);
			}
			child.Parent = this;
		}

		internal override View FindViewById(int id)
		{
			List<View> list;
			lock (children)
			{
				list = children.ToList();
			}
			return base.FindViewById(id) ?? list.Select(child => child.FindViewById(id)).FirstOrDefault(view => view != null);
		}

		internal void MoveToEnd(View child)
		{
			lock (children)
			{
				if (children.Remove(child))
				{
					children.Add(child);
				}
			}
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public LayoutParams(LayoutParams source) : this(source.Width, source.Height)
			{
			}

			public int Width { get; set; }

			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height)
			{
			}

			public MarginLayoutParams(LayoutParams source) : base(source)
			{
			}

			public int LeftMargin { get; set; }

			public int TopMargin { get; set; }
		}
	}
}

namespace Android.Widget
{
	using Android.Views;

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context)
		{
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			/// <summary>
			/// Takes the source's width and height, as Android does for plain layout parameters.
			/// </summary>
			public LayoutParams(ViewGroup.LayoutParams source) : base(source)
			{
			}

			public GravityFlags Gravity { get; set; }
		}
	}

	/// <summary>
	/// Shows one child at a time, and logs which.
	/// </summary>
	public class ViewFlipper : FrameLayout
	{
		private int displayedChild;

		public ViewFlipper(Context context) : base(context)
		{
		}

		public int DisplayedChild
		{
			get { return displayedChild; }
			set
			{
				displayedChild = value;
				var child = GetChildAt(value);
				Android.Util.Log.Debug("ViewFlipper", "shows child " + value + " (" + (child?.IdName ?? child?.GetType().Name) + ")");
			}
		}
	}

	public enum ToastLength
	{
		Short = 0,
		Long = 1
	}

	public class Toast : Java.Lang.Object
	{
		private string text;

		public static Toast MakeText(Context context, string text, ToastLength duration)
		{
			return new Toast { text = text };
		}

		public void Show()
		{
			Android.Util.Log.Debug("Toast", text);
		}
	}

	public class TextView : View
	{
		public TextView(Context context) : base(context)
		{
		}

		public string Text { get; set; }

		public GravityFlags Gravity { get; set; }

		public float TextSize { get; set; }
	}
}
