// Stand-in for the Spine runtime's ExposedList<T> (namespace Spine): a list whose backing array
// and count are open fields, as THSpineSprite reads them (.Items, .Count). Written from the
// callers; see Skeleton.cs for what the Spine stand-in does as a whole.
//
// Items is grown to exactly the largest Count so far, so a list filled once (Skeleton.DrawOrder)
// has Items.Length == Count, which THSpineSprite.DoSpriteShatter relies on.

using System;

namespace Spine
{
	public class ExposedList<T>
	{
		public T[] Items = new T[0];
		public int Count;

		internal void Add(T item)
		{
			if (Count == Items.Length)
			{
				Array.Resize(ref Items, Count + 1);
			}
			Items[Count++] = item;
		}

		internal void Clear()
		{
			Array.Clear(Items, 0, Count);
			Count = 0;
		}
	}
}
