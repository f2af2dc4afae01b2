/*
 * Defines a canvas pool and a tree of rectangular visual nodes that are laid out, painted,
 * hit-tested and given mouse messages. BitmapCache reuses canvases at least as large as asked for
 * and creates new ones when none fit. Visualet keeps its box in its parent's coordinates and keeps
 * its children sorted by an order key. Painting and binding go parent first; hit tests and mouse
 * messages go from the last child back to the first and reach the node itself only if no child
 * claims them. Children can be queued from other threads with EnqueueChild and are merged into the
 * tree by AcceptNewChildren.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Ixrodor.Gfx;

namespace Ixrodor.Visualite
{
	public class BitmapCache : DisposableImpl
	{
		#region CacheEntry

		/// <summary>
		/// Records the canvas size once so the suitability test reads plain fields; disposing the
		/// entry disposes the canvas.
		/// </summary>
		protected struct CacheEntry : IDisposable
		{
			public readonly Canvas Surface;
			public readonly int Width;
			public readonly int Height;
			
			public CacheEntry(Canvas surface)
			{
				this.Surface = surface;
				this.Width = surface.Width;
				this.Height = surface.Height;
			}

			#region IDisposable

			public void Dispose()
			{
				this.Surface.Dispose();
			}

			#endregion
		}

		#endregion

		// ---------------------------------------------------------------

		private readonly CacheList<CacheEntry> cache;
		private readonly Device refsurface;
		/// <summary>
		/// Changed only through Interlocked: raised on each lease and lowered on each return.
		/// </summary>
		private int leasing;

		public BitmapCache(Device device)
		{
			this.cache = new CacheList<CacheEntry>(TimeSpan.FromSeconds(300), 64, "CACHE:Bitmap");
			this.refsurface = device;
		}

		protected override void DisposeImpl()
		{
			this.cache.Dispose();
		}

		public Device ReferenceBitmap
		{
			get{ return this.refsurface; }
		}

		public void Clear()
		{
			this.cache.Clear();
		}

		public Canvas CreateCompatibleBitmap(int width, int height)
		{
			return this.refsurface.CreateCanvas(width, height);
		}

		/// <summary>
		/// Takes the latest pooled entry that passes IsSuitable; the default test accepts any
		/// canvas at least the requested size, so the result may be larger than asked. On a miss a
		/// new canvas of exactly the requested size is made.
		/// </summary>
		public Canvas LeaseBitmap(int minWidth, int minHeight)
		{
			System.Threading.Interlocked.Increment(ref this.leasing);

			CacheEntry hit;
			if(this.cache.PopLatest(entry => this.IsSuitable(entry, minWidth, minHeight), out hit))
			{
				return hit.Surface;
			}
			else
			{
				return this.CreateCompatibleBitmap(minWidth, minHeight);
			}
		}
		protected virtual bool IsSuitable(CacheEntry entry, int minWidth, int minHeight)
		{
			if(entry.Width < minWidth) return false;
			if(entry.Height < minHeight) return false;
			return true;
		}

		/// <summary>
		/// Once the pool is disposed, a returned canvas is disposed here instead of being added to
		/// the disposed pool.
		/// </summary>
		public void ReturnBitmap(Canvas surface)
		{
			System.Threading.Interlocked.Decrement(ref this.leasing);
			if(this.Disposed)
			{
				surface.Dispose();
				return;
			}

			this.cache.Add(new CacheEntry(surface));
		}
	}

	public class Visualet : DisposableImpl
	{
		private const int WM_LBUTTONDOWN = 0x0201;
		private const int WM_LBUTTONUP = 0x0202;
		private const int WM_LBUTTONDBLCLK = 0x0203;
		private const int WM_RBUTTONDOWN = 0x0204;
		private const int WM_RBUTTONUP = 0x0205;
		private const int WM_RBUTTONDBLCLK = 0x0206;
		private const int WM_MBUTTONDOWN = 0x0207;
		private const int WM_MBUTTONUP = 0x0208;
		private const int WM_MBUTTONDBLCLK = 0x0209;

		/// <summary>
		/// Sealed, so subclasses put their own cleanup in DisposeSelf, which runs after all
		/// children. Children are removed from the list before being disposed, last one first, and
		/// queued children that were never accepted are disposed too.
		/// </summary>
		protected sealed override void DisposeImpl()
		{
			while(this.children.Count > 0)
			{
				int lastindex = this.children.Count - 1;
				Visualet child = this.children[lastindex];
				this.children.RemoveAt(lastindex);

				child.Dispose();
			}

			if(this.newchildren != null)
			{

				while(this.newchildren.Count > 0)
				{
					int lastindex = this.newchildren.Count - 1;
					Visualet child = this.newchildren[lastindex];
					this.newchildren.RemoveAt(lastindex);

					child.Dispose();
				}
			}

			this.DisposeSelf();
		}
		protected virtual void DisposeSelf()
		{
		}

		/// <summary>
		/// Box corners in the parent's coordinates; the hit tests treat x1 and y1 as exclusive.
		/// </summary>
		private int x0;
		private int y0;
		private int x1;
		private int y1;

		public Visualet Parent{ get{ return this.parent; } }

		public int X{ get{ return this.x0; } }
		public int Y{ get{ return this.y0; } }
		public int X1{ get{ return this.x1; } }
		public int Y1{ get{ return this.y1; } }
		/// <summary>
		/// Setting Width or Height keeps the top-left corner and moves the far edge.
		/// </summary>
		public int Width{ get{ return this.x1 - this.x0; } set{ this.x1 = this.x0 + value; } }
		public int Height{ get{ return this.y1 - this.y0; } set{ this.y1 = this.y0 + value; } }
		/// <summary>
		/// Integer midpoint in parent coordinates: x0 = 10 and x1 = 21 give 10 + 11 / 2 = 15.
		/// </summary>
		public int Center{ get{ return this.x0 + (this.x1 - this.x0)/2; } }
		public int Middle{ get{ return this.y0 + (this.y1 - this.y0)/2; } }

		public Point Location{ get{ return new Point(this.x0, this.y0); } }
		public Size Size{ get{ return new Size(this.Width, this.Height); } }

		/// <summary>
		/// The same box with its corner at zero, i.e. in the node's own coordinates.
		/// </summary>
		public Rectangle ContentBox{ get{ return new Rectangle(0, 0, this.x1 - this.x0, this.y1 - this.y0); } }
		public Rectangle BoundingBox{ get{ return new Rectangle(this.x0, this.y0, this.x1 - this.x0, this.y1 - this.y0); }
			set{ this.x0 = value.X; this.y0 = value.Y; this.x1 = value.Right; this.y1 = value.Bottom;  } }

		private readonly List<Visualet> children = new List<Visualet>();
		/// <summary>
		/// Created on the first EnqueueChild; holds queued children until AcceptNewChildren merges
		/// them.
		/// </summary>
		private List<Visualet> newchildren;
		/// <summary>
		/// 1 when some descendant has queued children, which tells AcceptNewChildren to walk into
		/// the subtrees.
		/// </summary>
		private int hasQueuedChild;
		private Visualet parent;
		private int order;

		public int ChildCount{ get{ return this.children.Count; } }
		public Visualet GetChildAt(int index){ return this.children[index]; }
		public IEnumerable<Visualet> Children{ get{ return this.children; } }

		/// <summary>
		/// A disposed node disposes the new child instead of attaching it. Insertion keeps the
		/// children sorted by order and puts equal orders after the existing ones: orders 1, 2, 2,
		/// 5 plus a new 2 puts it at index 3, so it paints above the earlier 2s.
		/// </summary>
		public void AddChild(int order, Visualet visualet)
		{
			if(this.Disposed)
			{
				visualet.Dispose();
				return;
			}

			int i = 0;
			for(; i < this.children.Count; i++)
			{
				if(order >= this.children[i].order) continue;
				break;
			}
			visualet.order = order; // for re-sort
			this.children.Insert(i, visualet);
			visualet.parent = this;
		}
		/// <summary>
		/// Only unlinks; the child is neither disposed nor given a null parent.
		/// </summary>
		public void RemoveChild(Visualet visualet)
		{
			this.children.Remove(visualet);
		}

		// MT-SAFE
		public void EnqueueChild(int order, Visualet visualet)
		{
			if(this.Disposed)
			{
				visualet.Dispose();
				return;
			}
			visualet.order = order;

			// The list is created lazily; CompareExchange installs a new list only while none
			// exists, so racing callers end up sharing one list.
			if(this.newchildren == null)
			{
				lock(typeof(Visualet))
				{
					System.Threading.Interlocked.CompareExchange(ref this.newchildren, new List<Visualet>(), null);
				}
			}
			lock(this.newchildren)
			{
				this.newchildren.Add(visualet);
			}

			// enable dequeue
			for(Visualet it = this.parent; it != null; it = it.parent)
			{
				// The flag goes on the ancestors, not on this node: the parent's flag is what
				// leads AcceptNewChildren from the root down to this node's queue.
				it.hasQueuedChild = 1;
			}
		}
		public void AcceptNewChildren(Device device, Canvas canvas, Surface surface)
		{
			if(this.newchildren != null && this.newchildren.Count > 0)
			{
				lock(this.newchildren)
				{
					// Each merged child is inserted by its stored order, and then this node's
					// whole subtree, the new child included, is bound to the given device, canvas
					// and surface.
					for(int i = 0; i < this.newchildren.Count; i++)
					{
						Visualet child = this.newchildren[i];
						this.AddChild(child.order, child);
						this.Bind(device, canvas, surface);
					}

					this.newchildren.Clear();
				}
			}

			// traverse the tree
			bool skipsubtrees = System.Threading.Interlocked.Exchange(ref this.hasQueuedChild, 0) != 1;
			if(!skipsubtrees)
			{
				for(int i = 0; i < this.children.Count; i++)
				{
					Visualet child = this.children[i];
					child.AcceptNewChildren(device, canvas, surface);
				}
			}
		}

		public void Bind(Device device, Canvas canvas, Surface surface)
		{
			// Binding is pre-order: this node first, then each child's subtree.
			this.BindSurface(device, canvas, surface);

			for(int i = 0; i < this.children.Count; i++)
			{
				Visualet child = this.children[i];
				child.Bind(device, canvas, surface);
			}
		}
		protected virtual void BindSurface(Device device, Canvas canvas, Surface surface){}

		// ----------------------------------------------------------------

		public void MoveTo(Point pt)
		{
			this.MoveTo(pt.X, pt.Y);
		}
		public void MoveTo(int x, int y)
		{
			// Only the offset is applied, so the size stays the same; the children keep their
			// coordinates, which are relative to this node.
			this.MoveBy(x - this.x0, y - this.y0);
		}
		public void MoveBy(int dx, int dy)
		{
			if(dx == 0 && dy == 0) return;
			this.x0 += dx;
			this.x1 += dx;
			this.y0 += dy;
			this.y1 += dy;
		}

		public void MoveToCenterMiddle(bool horizontal, bool vertical)
		{
			int dx = 0, dy = 0;
			// Centers within the parent's own coordinates and needs a parent. Example: parent
			// width 200 and a box 10..50 with Center 30 give dx = 100 - 30 = 70, so the box
			// becomes 80..120.
			if(horizontal) dx = this.parent.Width/2 - this.Center;
			if(vertical) dy = this.parent.Height/2 - this.Middle;
			this.MoveBy(dx, dy);
		}

		public void SizeTo(Size sz)
		{
			this.SizeBy(sz.Width - this.Width, sz.Height - this.Height);
		}
		public void SizeTo(int w, int h)
		{
			this.SizeBy(w - this.Width, h - this.Height);
		}
		public void SizeBy(int dw, int dh)
		{
			// Only the far corner moves; the top-left corner stays put.
			if(dw == 0 && dh == 0) return;
			this.x1 += dw;
			this.y1 += dh;
		}

		// ----------------------------------------------------------------
		
		public int QueryInteractionTypeAt(int x, int y)
		{
			// Tests children from last to first because later children paint on top; the point is
			// passed on in the child's coordinates, and -1 from a child means keep looking.
			for(int i = this.children.Count - 1; i >= 0; i--)
			{
				Visualet child = this.children[i];
				if(child.x0 <= x && x < child.x1 && child.y0 <= y && y < child.y1)
				{
					int itype = this.children[i].QueryInteractionTypeAt(x - child.x0, y - child.y0);
					if(itype != -1) return itype;
				}
			}

			// Reached when no child covering the point answers; the default answer is -1.
			return GetInteractionTypeAt(x, y);
		}

		protected virtual int GetInteractionTypeAt(int x, int y)
		{
			return -1;
		}

		private static bool TestAndGetLocalPosition(Visualet child, ref int x, ref int y)
		{
			// Left and top edges count as inside, right and bottom do not; x and y are rewritten
			// only on a hit.
			if(x < child.x0 || child.x1 <= x) return false;
			if(y < child.y0 || child.y1 <= y) return false;
			x = x - child.x0;
			y = y - child.y0;
			return true;
		}

		public virtual bool ProcessMouseMessage(System.Windows.Forms.Form form, int x, int y, ref System.Windows.Forms.Message msg)
		{
			for(int i = this.children.Count - 1; i >= 0; i--)
			{
				Visualet child = this.children[i];
				// Copies keep the parent's coordinates intact for the next child if this one does
				// not handle the message.
				int cx = x, cy = y;
				if(TestAndGetLocalPosition(child, ref cx, ref cy) && child.ProcessMouseMessage(form, cx, cy, ref msg))
				{
					return true;
				}
			}

			bool handled;
			// Only button down, button up and double-click messages for the three buttons reach
			// the handlers; any other message is left unhandled at this node.
			switch(msg.Msg)
			{
			case WM_LBUTTONDOWN: handled = this.OnMouseButtonDown(form, x, y, System.Windows.Forms.MouseButtons.Left); break;
			case WM_RBUTTONDOWN: handled = this.OnMouseButtonDown(form, x, y, System.Windows.Forms.MouseButtons.Right); break;
			case WM_MBUTTONDOWN: handled = this.OnMouseButtonDown(form, x, y, System.Windows.Forms.MouseButtons.Middle); break;
			case WM_LBUTTONUP: handled = this.OnMouseButtonUp(form, x, y, System.Windows.Forms.MouseButtons.Left); break;
			case WM_RBUTTONUP: handled = this.OnMouseButtonUp(form, x, y, System.Windows.Forms.MouseButtons.Right); break;
			case WM_MBUTTONUP: handled = this.OnMouseButtonUp(form, x, y, System.Windows.Forms.MouseButtons.Middle); break;
			case WM_LBUTTONDBLCLK: handled = this.OnMouseDoubleClick(form, x, y, System.Windows.Forms.MouseButtons.Left); break;
			case WM_RBUTTONDBLCLK: handled = this.OnMouseDoubleClick(form, x, y, System.Windows.Forms.MouseButtons.Right); break;
			case WM_MBUTTONDBLCLK: handled = this.OnMouseDoubleClick(form, x, y, System.Windows.Forms.MouseButtons.Middle); break;
				
			default:
				handled = false;
				break;
			}

			if(handled)
			{
				// A handled message gets a zero result, and returning true stops the search in
				// siblings and ancestors.
				msg.Result = System.IntPtr.Zero;
				return true;
			}
			return false;
		}

		public virtual bool OnMouseButtonDown(System.Windows.Forms.Form form, int x, int y, System.Windows.Forms.MouseButtons button){ return false; }
		public virtual bool OnMouseButtonUp(System.Windows.Forms.Form form, int x, int y, System.Windows.Forms.MouseButtons button){ return false; }
		public virtual bool OnMouseDoubleClick(System.Windows.Forms.Form form, int x, int y, System.Windows.Forms.MouseButtons button){ return false; }

		/*----------------------------------------------------------------*/
		#region Paint

		public void Paint(Device device, Canvas canvas, Surface surface, PointF origin, Point cursorpos, long time, bool alpha)
		{
			// One drawing session covers the whole tree; the same DrawContext is reused, and its
			// Origin and CursorPos are rewritten for each node.
			using(Context g = surface.BeginDraw())
			{
				DrawContext pcx = new DrawContext(device, canvas, surface, g, time, alpha);
				pcx.Origin = origin;
				pcx.CursorPos = cursorpos;

				this.Paint(pcx);
			}
		}

		private bool Paint(DrawContext context)
		{
			// False means the node should go: nothing of it or its children is drawn, and for a
			// child the parent then removes and disposes it.
			bool layouted = this.LayoutSelf(context);
			if(!layouted) return false;

			context.Context.SetOrigin(context.Origin.X, context.Origin.Y);

			// The node draws before its children, so the children appear on top of it.
			this.Draw(context);

			if(children.Count > 0)
			{
				// The parent's values are kept so each child's origin and cursor come from them
				// rather than from a sibling's. Example: origin (0, 0), cursor (15, 5) and a child
				// at x0 = 10, y0 = 0 give the child origin (-10, 0) and cursor (5, 5).
				PointF origin = context.Origin;
				Point cursorpos = context.CursorPos;

				for(int i = 0; i < this.children.Count; i++)
				{
					Visualet child = this.children[i];
					context.Origin = new PointF(origin.X - child.x0, origin.Y - child.y0);
					context.CursorPos = new Point(cursorpos.X - child.x0, cursorpos.Y - child.y0);

					layouted = child.Paint(context);
					if(!layouted)
					{
						// Stepping the index back keeps the next child, which has moved into this
						// slot, from being skipped.
						this.children.RemoveAt(i--);
						child.Dispose();
					}
				}
			}

			return true;
		}

		public virtual bool LayoutSelf(DrawContext context)
		{
			// Passes the parent and the frame time to the simpler overload, whose default keeps
			// the node.
			return this.LayoutSelf(this.parent, context.Time);
		}
		protected virtual bool LayoutSelf(Visualet mother, long time)
		{
			return true;
		}

		protected virtual void Draw(DrawContext context)
		{
			this.Draw(context.Context, context.CursorPos, context.Time);
		}

		protected virtual void Draw(Context g, Point cursorpos, long time)
		{
		}
		/*----------------------------------------------------------------*/

		#endregion
	}

	public sealed class DrawContext
	{
		public readonly Device Device;
		public readonly Canvas Canvas;
		public readonly Surface Surface;
		public readonly Context Context;
		public readonly long Time;
		public readonly bool Alpha;

		/// <summary>
		/// Paint rewrites these for each node as it descends, so CursorPos is in the current node's
		/// coordinates.
		/// </summary>
		public PointF Origin;
		public Point CursorPos;

		public DrawContext(Device device, Canvas canvas, Surface surface, Context context, long time, bool alpha)
		{
			this.Device = device;
			this.Canvas = canvas;
			this.Surface = surface;
			this.Context = context;
			this.Time = time;
			this.Alpha = alpha;
		}
	}

	public delegate void VisibleChangedHandler(Visualet sender, bool value);

	public enum PositioningPoint{ Begin, Last, Center }
	public enum PositioningTarget{ Root, Mother, MouseCursor }

}
