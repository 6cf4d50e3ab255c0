/*
 * Keeps a static list of preallocated tile arrays. Alloc removes the first array large enough, and
 * Free clears an array and returns it to the list.
 */
namespace WelveRex
{
	using System;
	using System.Collections.Generic;

	internal class THTileMapPool
	{
		private static List<WelveRex.THCollisionTile[]> _pool;
		
		public static void Initialize(int maxMaps, int maxWidth, int maxHeight)
		{
			if (THTileMapPool._pool == null)
			{
				THTileMapPool._pool = new List<WelveRex.THCollisionTile[]>(maxMaps);
				
				int size = maxHeight * maxWidth;
				
				while (maxMaps-- > 0)
				{
					// Every array gets maxWidth times maxHeight elements; later Initialize calls
					// do nothing.
					THTileMapPool._pool.Add(new WelveRex.THCollisionTile[size]);
				}
			}
		}
		
		public static WelveRex.THCollisionTile[] Alloc(int width, int height)
		{
			int size = height * width;
			for (int i = 0; i < THTileMapPool._pool.Count; i++)
			{
				WelveRex.THCollisionTile[] tileMap = THTileMapPool._pool[i];
				
				// First fit: the array returned can be longer than width times height.
				if (tileMap.Length >= size)
				{
					THTileMapPool._pool.RemoveAt(i);
					return tileMap;
				}
			}
			
			throw new NotSupportedException("We ran out of tile maps in the pool!");
		}
		
		public static void Free(ref WelveRex.THCollisionTile[] tiles)
		{
			if (tiles != null)
			{
				Array.Clear(tiles, 0, tiles.Length);
				
				THTileMapPool._pool.Add(tiles);
				
				// The caller's reference is nulled once the array is back in the pool.
				tiles = null;
			}
		}
	}
}
