// Stand-in for Mono.Android: Android.Views, Android.Widget and Android.Graphics.Color. Views keep their
// layout parameters, visibility and z-order among their parent's children; nothing is drawn and no layout
// pass runs, so a view is as large as its layout parameters ask (its parent's or the display's size for
// MatchParent).
using System;
using System.Collections.Generic;
using Android.Content;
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

	public class View : Java.Lang.Object
	{
		public View(Context context)
		{
		}

		protected View(IntPtr javaReference, JniHandleOwnership transfer)
		{
		}

		internal ViewGroup Parent { get; set; }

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
