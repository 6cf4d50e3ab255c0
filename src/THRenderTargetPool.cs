/*
 * Pools RenderTarget2D objects in static free and active lists, plus a by-name table for targets
 * resized in place. Initialize must run first: it creates the collections and preallocates two 432
 * x 240 targets. Alloc hands out a free target of matching size and usage or creates one, Free
 * returns active targets to the free list, and Realloc keeps one target per name, recreating it
 * when its size or usage changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal static class THRenderTargetPool
	{
		////////////////////////////////////////////////////////
		// Internal
		////////////////////////////////////////////////////////
		private static List<RenderTarget2D> _free;
		/// <summary>
		/// Targets handed out by Alloc; Free uses membership here to tell pooled targets from
		/// persistent ones.
		/// </summary>
		private static List<RenderTarget2D> _active;
		/// <summary>
		/// Targets made by Realloc, keyed by name, so a caller passing null gets back the target
		/// already built under that name.
		/// </summary>
		private static Dictionary<string, RenderTarget2D> _realloc;

		public static void Initialize()
		{
			_free = new List<RenderTarget2D>(32);
			_active = new List<RenderTarget2D>(32);
			_realloc = new Dictionary<string, RenderTarget2D>(32);

			_free.Add(PreallocTarget(432, 240, "mDrawBuffer"));
			_free.Add(PreallocTarget(432, 240, "THGraphics.mUIBuffer"));
		}

		public static RenderTarget2D CreateTarget(int width, int height, string name)
		{
			return CreateTarget(width, height, name, false);
		}

		static RenderTarget2D PreallocTarget(int width, int height, string name)
		{
			return CreateTarget(width, height, name, true);
		}
		/// <summary>
		/// Targets are created without mipmaps, in Color format, with no depth buffer and no
		/// multisampling; creations outside preallocation are logged as a warning.
		/// </summary>
		static RenderTarget2D CreateTarget(int width, int height, string name, bool prealloc, RenderTargetUsage usage = RenderTargetUsage.DiscardContents)
		{
			if (prealloc)
			{
				THDebug.Print(THLogPriority.INFO, "THRenderTargetPool: Preallocating render target " + name + ", " + width + " x " + height);
			}
			else
			{
				THDebug.Print(THLogPriority.INFO, "THRenderTargetPool: WARNING! Creating render target " + name + ", " + width + " x " + height);
			}
			return new RenderTarget2D(
				DalviLin.mGraphics.GetDeviceManager().GraphicsDevice,
				width,
				height,
				false,
				SurfaceFormat.Color,
				DepthFormat.None,
				0,
				usage);
		}
		/// <summary>
		/// A null target is looked up by name; the || short-circuits, so a non-null target is used
		/// as passed. A target with the same width, height and usage is only renamed; otherwise it
		/// is disposed and replaced, and the new one is stored under the name. A failed lookup
		/// leaves target null and goes straight to creation.
		/// </summary>
		public static void Realloc(ref RenderTarget2D target, int width, int height, string name, RenderTargetUsage usage = RenderTargetUsage.DiscardContents)
		{
			if (target != null || _realloc.TryGetValue(name, out target))
			{
				target.Name = name;
				if (target.Width == width && target.Height == height && target.RenderTargetUsage == usage)
				{
					return;
				}
				target.Dispose();
			}
			target = CreateTarget(width, height, name, false, usage);
			_realloc[name] = target;
			target.Name = name;
		}
		/// <summary>
		/// Takes the first free target with the same width, height and usage, or creates one, then
		/// names it and records it as active. Example: after Initialize, two Alloc(432, 240, ...)
		/// calls reuse the preallocated targets and a third creates a new one.
		/// </summary>
		public static RenderTarget2D Alloc(int width, int height, string name, RenderTargetUsage usage = RenderTargetUsage.DiscardContents)
		{
			RenderTarget2D target = null;

			for (int i = 0; i < _free.Count; i++)
			{
				RenderTarget2D freeTarget = _free[i];
				if (freeTarget.Width == width && freeTarget.Height == height && freeTarget.RenderTargetUsage == usage)
				{
					THDebug.Print(THLogPriority.INFO, "THRenderTargetPool: Found render target " + name + ", " + width + " x " + height + " usage " + usage);
					target = freeTarget;
					_free.RemoveAt(i);
					break;
				}
			}
			if (target == null)
			{
				target = CreateTarget(width, height, name, false, usage);
			}
			else
			{
				target.Name = name;
			}

			_active.Add(target);

			return target;
		}
		/// <summary>
		/// Active targets move back to the free list for later Alloc calls; others, such as Realloc
		/// targets, are only renamed to empty and not disposed. Either way the caller's reference
		/// becomes null, and a null argument is ignored.
		/// </summary>
		public static void Free(ref RenderTarget2D target)
		{
			if (target == null)
			{
				return;
			}

			int activeIndex = _active.IndexOf(target);
			if (activeIndex == -1)
			{
				// Might be a persistent target, just clear the name.
				target.Name = string.Empty;
				target = null;
				return;
			}

			THDebug.Print(THLogPriority.INFO, "THRenderTargetPool: Free render target " + target.Name + ", " + target.Width + " x " + target.Height);
			_active.RemoveAt(activeIndex);
			_free.Add(target);

			target.Name = string.Empty;
			target = null;
		}
	}
}
