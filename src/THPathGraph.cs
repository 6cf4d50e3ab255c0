/*
 * Holds one room's movement graph as a dictionary from each origin tile to the list of links
 * leaving it, and caches the room's tile bounds, tile map group and collision tiles at
 * construction. The path finder reads it only through GetNeighbors, so a tile with no entry has no
 * outgoing moves and ends that branch of a search. FindAdjacentFlyableTile and Contains query the
 * same keys, and Draw renders every link whose origin lies in the part of the room the camera
 * shows.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	//============================================================================
	//============================================================================
	//============================================================================
	class THPathGraph
	{
		private THPathParams mPathParams;
		protected THRoom mRoom;
		protected Rectangle mRoomBounds;
		protected THTileMapGroup mTileMapGroup;
		protected THCollisionTile[] mCollisionTiles;
		protected int mMapWidthTiles;
		protected Rectangle mCharTileBounds;
		/// <summary>
		/// Keys are origin tiles and each list holds the links that start there, so a link needs no
		/// stored source point.
		/// </summary>
		protected Dictionary<Point, List<THPathLink>> mOriginToNeighbors = new Dictionary<Point, List<THPathLink>>();

		//============================================================================
		//============================================================================
		//============================================================================
		internal THPathGraph(THPathParams pathParams, THRoom room)
		{
			mPathParams = pathParams;
			mRoom = room;
			mRoomBounds = room.GetTileBounds();
			mTileMapGroup = room.GetTileMapGroup();
			// These values are read from the tile map group once, when the graph is built.
			mMapWidthTiles = mTileMapGroup.mWidthTiles;
			mCollisionTiles = mTileMapGroup.GetCollisionTiles();
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal THPathParams GetParams()
		{
			return mPathParams;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal List<THPathLink> GetNeighbors(Point point)
		{
			// Returns the stored list itself and null for a tile with no entry, so callers must
			// check for null before iterating, as the path finder does.
			if (mOriginToNeighbors.ContainsKey(point))
				return mOriginToNeighbors[point];
			return null;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal bool Contains(Point point)
		{
			return mOriginToNeighbors.ContainsKey(point);
		}
		//============================================================================
		//============================================================================
		internal Point FindAdjacentFlyableTile(Point sourceTile)
		{
			// Check to make sure the sourceTile is flyable (doesn't have a source link into it)
			// if not, search neighboring tiles.
			Point leftTile = new Point(sourceTile.X - 1, sourceTile.Y);
			// Tries the eight surrounding tiles in a fixed order, left, right, up, down, then
			// top-left, top-right, bottom-left, bottom-right, and takes the first that is an
			// origin in the graph. For source (5,5) with no entry at (4,5) but one at (6,5), the
			// result is (6,5) even if a diagonal also qualifies.
			if (mOriginToNeighbors.ContainsKey(leftTile))
				sourceTile = leftTile;
			else
			{
				Point rightTile = new Point(sourceTile.X + 1, sourceTile.Y);
				if (mOriginToNeighbors.ContainsKey(rightTile))
					sourceTile = rightTile;
				else
				{
					Point topTile = new Point(sourceTile.X, sourceTile.Y - 1);
					if (mOriginToNeighbors.ContainsKey(topTile))
						sourceTile = topTile;
					else
					{
						Point bottomTile = new Point(sourceTile.X, sourceTile.Y + 1);
						if (mOriginToNeighbors.ContainsKey(bottomTile))
							sourceTile = bottomTile;
						else
						{
							Point topLeftTile = new Point(sourceTile.X - 1, sourceTile.Y - 1);
							if (mOriginToNeighbors.ContainsKey(topLeftTile))
								sourceTile = topLeftTile;
							else
							{
								Point topRightTile = new Point(sourceTile.X + 1, sourceTile.Y - 1);
								if (mOriginToNeighbors.ContainsKey(topRightTile))
									sourceTile = topRightTile;
								else
								{
									Point bottomLeftTile = new Point(sourceTile.X - 1, sourceTile.Y + 1);
									if (mOriginToNeighbors.ContainsKey(bottomLeftTile))
										sourceTile = bottomLeftTile;
									else
									{
										Point bottomRightTile = new Point(sourceTile.X + 1, sourceTile.Y + 1);
										if (mOriginToNeighbors.ContainsKey(bottomRightTile))
											sourceTile = bottomRightTile;
									}
								}
							}
						}
					}
				}
			}
			// If none of the eight qualify, the input tile is returned unchanged; Contains tells
			// whether the result is in the graph.
			return sourceTile; // last resort.
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal virtual Rectangle OnCollisionChanged(Rectangle roomBounds, Rectangle changedBounds)
		{
			// The base graph ignores both rectangles and returns Rectangle.Empty.
			return Rectangle.Empty;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal Rectangle GetCharTileBounds()
		{
			return mCharTileBounds;
		}
		//============================================================================
		//============================================================================
		//============================================================================
		internal virtual void Draw(SpriteBatch spriteBatch, THCamera camera)
		{
			Effect effect = DalviLin.mGame.GetSpriteEffect();
			effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
			const int TILE_SIZE = 16;
			Texture2D blankTexture = DalviLin.mGraphics.GetBlankTexture();
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, 
				DepthStencilState.None, RasterizerState.CullNone, effect, null);

			Rectangle cameraTileBounds = camera.GetTileBounds();
			Rectangle visibleRoomBounds;
			// Only tiles in both the room and the camera's tile bounds are walked, so drawing cost
			// follows the visible area rather than the room size.
			Rectangle.Intersect(ref mRoomBounds, ref cameraTileBounds, out visibleRoomBounds);

			for (int y = visibleRoomBounds.Y; y < visibleRoomBounds.Bottom; y++)
			{
				for (int x = visibleRoomBounds.X; x < visibleRoomBounds.Right; x++)
				{
					Point point = new Point(x, y);
					if (mOriginToNeighbors.ContainsKey(point))
					{
						foreach (THPathLink link in mOriginToNeighbors[point])
						{
							Point destPoint = link.mDestPoint;
							// Tile coordinates become pixels at 16 per tile, and the half-tile X
							// offset puts each end at the horizontal middle of its tile's top
							// edge; a link from (2,3) to (4,3) runs from (40,48) to (72,48).
							Vector2 point2 = destPoint.ToVector2() * (float)TILE_SIZE;
							point2.X += (float)(TILE_SIZE / 2);
							Vector2 point1 = point.ToVector2() * (float)TILE_SIZE;
							point1.X += (float)(TILE_SIZE / 2);
							Vector2 delta = point2 - point1;
							Vector2 center = point1 + (delta * 0.5f);
							float length = delta.Length();
							// The line is the blank texture rotated to the angle of delta, scaled
							// in X to the link length and in Y to one pixel, and centered on the
							// midpoint, which is (56,48) with length 32 in the example above.
							float rotation = THUtil.GetAngleFromVector(delta / length);
							Vector2 origin = blankTexture.Bounds.Center.ToVector2();
							Vector2 scale = new Vector2(length / (float)(blankTexture.Bounds.Width), 1.0f / (float)(blankTexture.Bounds.Height));
							spriteBatch.Draw(blankTexture, center, null, Color.Gray, rotation, origin, scale, SpriteEffects.None, 0.0f);
							// A 4 by 4 square marks the origin; it is drawn once per link, so an
							// origin with several links is drawn over several times.
							Rectangle pointRect = new Rectangle(((int)point1.X - 2), ((int)point1.Y - 2), 4, 4);
							spriteBatch.Draw(blankTexture, pointRect, null, Color.DarkGray);
						}
					}
				}
			}
			// Pairs with the Begin above; the sprite batch cannot begin again until this End.
			spriteBatch.End();
		}
	}
}
