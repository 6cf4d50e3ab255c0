/*
 * An NPC that takes over a rectangle of foreground tiles. The constructor reads the tile under the
 * map object's top-left corner, hides the covered tiles and makes them solid, and the NPC is then
 * drawn as its own quad through BuildQuad. Bounds are kept local to the position, in world pixels
 * and in 16-pixel tiles; UpdateBounds rebuilds the last two from mPosition, so collision queries
 * follow a move only after it runs. SetCollision and ClearCollision switch passability and NPC
 * damage routing over the tile rectangle, and each grows mTotalChangeBounds to cover every region
 * touched.
 */
namespace WelveRex
{
	using System;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	/// <summary>
	/// Base class for an NPC built from a tile region of a room, with collision bounds, that can be destroyed.
	/// </summary>
	[THFactory(typeof(THTileNPC))]
	internal class THTileNPC : THNPC, ITHShakeable
	{
		public THTileNPC(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, bool flipH, bool flipV, THMapObject mapObject)
			: base(content, npcData, position, mapObject)
		{
			mStartingBounds = mapObject.GetBounds();
			mCurrentBounds = mStartingBounds;
			mLocalBounds = mStartingBounds;
			// Local bounds are relative to the position, e.g. bounds (64, 32, 32, 16) at position
			// (64, 40) give (0, -8, 32, 16).
			mLocalBounds.Offset(-position);
			mFlipH = flipH;
			mFlipV = flipV;

			THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			THTileLayer tileLayer = currentTileMapGroup.GetTileLayer(THRenderLayer.FG);
			int tileIndexAtPixel = currentTileMapGroup.GetTileIndexAtPixel(mStartingBounds.X, mStartingBounds.Y);
			uint tileValue = tileLayer.mTiles[tileIndexAtPixel];
			if (tileValue == uint.MaxValue)
			{
				// An empty tile ends the constructor early, leaving source, tile and collision
				// bounds unset and no tiles hidden.
				return;
			}

			// Keeps the low 30 bits as the tile set index and drops the top two.
			uint tileSetIndex = tileValue & 1073741823U;
			mSourceBounds = currentTileMapGroup.ComputeSourceRect(tileSetIndex);
			// The source rect is widened to the whole NPC, so a block of several tiles reads one
			// region of the tile set starting at its top-left tile.
			mSourceBounds.Width = mStartingBounds.Width;
			mSourceBounds.Height = mStartingBounds.Height;
			// Must run before the loop, because it fills mTileBounds.
			UpdateBounds();
			for (int i = mTileBounds.Y; i < mTileBounds.Bottom; i++)
			{
				for (int j = mTileBounds.X; j < mTileBounds.Right; j++)
				{
					int tileIndex = currentTileMapGroup.GetTileIndex(j, i);
					currentTileMapGroup.SetHidden(tileIndex, true);
				}
			}

			SetCollision();
		}

		public virtual bool CanShakeLoose()
		{
			// Never shakes loose here; subclasses may override.
			return false;
		}

		public override THCollidable GetWorldCollisionBounds()
		{
			return mWorldCollisionBounds;
		}

		public override THCollidable GetLocalCollisionBounds()
		{
			// Builds a new collidable from the local bounds on each call.
			return new THCollidable(mLocalBounds);
		}

		public override THCollidable GetWorldHurtBounds()
		{
			// Hurt bounds are the same as the collision bounds.
			return GetWorldCollisionBounds();
		}

		public override THCollidable GetLocalHurtBounds()
		{
			return GetLocalCollisionBounds();
		}

		internal Rectangle GetTileBounds()
		{
			return mTileBounds;
		}

		public void SetShakeOffset(Vector2 offset)
		{
			mShakeOffset = offset;
		}

		//sets collision and damage of tiles to false
		internal void ClearCollision()
		{
			THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			{
				for (int i = mTileBounds.Y; i < mTileBounds.Bottom; i++)
				{
					for (int j = mTileBounds.X; j < mTileBounds.Right; j++)
					{
						int tileIndex = currentTileMapGroup.GetTileIndex(j, i);
						currentTileMapGroup.SetPassable(tileIndex, true);
						// Besides opening the tile, damage on it is no longer routed to this NPC.
						currentTileMapGroup.SetHandlesDamageAsNPC(tileIndex, false);
					}
				}
			}

			Rectangle rectangle = mTileBounds;
			// Empty marks that nothing has been touched yet; later calls take the union, e.g. (2,
			// 3, 1, 2) and (4, 3, 2, 1) give (2, 3, 4, 2).
			if (mTotalChangeBounds == Rectangle.Empty)
			{
				mTotalChangeBounds = rectangle;
			}
			else
			{
				mTotalChangeBounds = Rectangle.Union(mTotalChangeBounds, rectangle);
			}
		}

		internal void SetCollision()
		{
			THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			{
				for (int i = mTileBounds.Y; i < mTileBounds.Bottom; i++)
				{
					for (int j = mTileBounds.X; j < mTileBounds.Right; j++)
					{
						int tileIndex = currentTileMapGroup.GetTileIndex(j, i);
						currentTileMapGroup.SetPassable(tileIndex, false);
						currentTileMapGroup.SetHandlesDamageAsNPC(tileIndex, mHandlesDamageAsNPC);
						// Tile shadows are always turned off, whatever mCastShadows holds.
						currentTileMapGroup.SetCastsShadows(tileIndex, false);
					}
				}
			}

			Rectangle rectangle = mTileBounds;
			if (mTotalChangeBounds == Rectangle.Empty)
			{
				mTotalChangeBounds = rectangle;
			}
			else
			{
				mTotalChangeBounds = Rectangle.Union(mTotalChangeBounds, rectangle);
			}
		}

		internal void UpdateBounds()
		{
			mCurrentBounds = mLocalBounds;
			mCurrentBounds.Offset(mPosition);
			mWorldCollisionBounds = new THCollidable(mCurrentBounds);
			// Truncating division drops partial tiles, e.g. an X of 40 and a width of 24 give tile
			// column 2 and a width of 1.
			mTileBounds = new Rectangle((int)mCurrentBounds.X / 16, (int)mCurrentBounds.Y / 16, (int)mCurrentBounds.Width / 16, (int)mCurrentBounds.Height / 16);
		}

		internal virtual bool OnStoodUpon()
		{
			return false;
		}

		internal override THSoundEffect GetInvulnerableSound()
		{
			return null;
		}

		internal bool CastsShadows()
		{
			return mCastShadows;
		}

		/// <summary>
		/// Empty on purpose; the quad is built through BuildQuadLayer.
		/// </summary>
		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
		}

		internal int BuildQuadLayer(THDamageableTileVertex[] vertices, int vertIndex, THCamera camera, Texture2D tileSetTexture, THRenderLayer renderLayer)
		{
			switch (renderLayer)
			{
				case THRenderLayer.FG:
					return BuildQuadFG(vertices, vertIndex, camera, tileSetTexture);
				case THRenderLayer.PostFG:
					return BuildQuadPostFG(vertices, vertIndex, camera, tileSetTexture);
			}
			// Layers other than FG and PostFG add no vertices and return the index unchanged.
			return vertIndex;
		}

		internal virtual int BuildQuadPostFG(THDamageableTileVertex[] vertices, int vertIndex, THCamera camera, Texture2D tileSetTexture)
		{
			// If we're not casting shadows, then draw in PostFG
			if (!mCastShadows)
			{
				vertIndex = BuildQuad(vertices, vertIndex, camera, tileSetTexture);
			}

			return vertIndex;
		}

		internal virtual int BuildQuadFG(THDamageableTileVertex[] vertices, int vertIndex, THCamera camera, Texture2D tileSetTexture)
		{
			// If we ARE casting shadows, then draw in FG
			if (mCastShadows)
			{
				vertIndex = BuildQuad(vertices, vertIndex, camera, tileSetTexture);
			}
			return vertIndex;
		}

		internal int BuildQuad(THDamageableTileVertex[] vertices, int vertIndex, THCamera camera, Texture2D tileSetTexture)
		{
			// A dead NPC writes no vertices.
			if (!mIsAlive)
			{
				return vertIndex;
			}
			Rectangle rectangle = (Rectangle)mSourceBounds;
			RectangleF currentBounds = mCurrentBounds;
			// The shake offset moves only the drawn quad, not the collision bounds.
			currentBounds.Offset(mShakeOffset);
			bool flipH = mFlipH;
			bool flipV = mFlipV;

			THDamageableTileVertex vertex = default(THDamageableTileVertex);

			// Pixel coordinates are divided by the texture size to get UVs, e.g. a source X of 48
			// in a 256-wide texture gives 0.1875.
			float widthPowerInverse = tileSetTexture.Width;
			float heightPowerInverse = tileSetTexture.Height;
			// Damage is 1 minus the health fraction, then square-rooted, e.g. 3 of 4 hit points
			// gives 0.25 and then 0.5; full health gives 0.
			float damageFloat = 1.0f - ((float)mHitPoints) / ((float)mMaxHitPoints);
			if (damageFloat > 0.0f)
			{
				damageFloat = (float)Math.Pow(damageFloat, 0.5f);
			}


			// 0 1
			// 2 3

			vertex.Position.X = currentBounds.X;
			vertex.Position.Y = currentBounds.Y;
			vertex.TextureCoordinate.X = rectangle.X / widthPowerInverse;
			vertex.TextureCoordinate.Y = rectangle.Y / heightPowerInverse;
			vertex.Color = Color.White;
			vertex.DamageWidthHeightUnused.X = damageFloat;
			vertex.DamageWidthHeightUnused.Y = currentBounds.Width;
			vertex.DamageWidthHeightUnused.Z = currentBounds.Height;
			vertex.CenterXCenterY = currentBounds.Center;
			vertices[vertIndex++] = vertex;

			vertex.Position.X = currentBounds.Right;
			vertex.Position.Y = currentBounds.Y;
			vertex.TextureCoordinate.X = rectangle.Right / widthPowerInverse;
			vertex.TextureCoordinate.Y = rectangle.Y / heightPowerInverse;
			vertex.Color = Color.White;
			vertex.DamageWidthHeightUnused.X = damageFloat;
			vertex.DamageWidthHeightUnused.Y = currentBounds.Width;
			vertex.DamageWidthHeightUnused.Z = currentBounds.Height;
			vertex.CenterXCenterY = currentBounds.Center;
			vertices[vertIndex++] = vertex;

			vertex.Position.X = currentBounds.X;
			vertex.Position.Y = currentBounds.Bottom;
			vertex.TextureCoordinate.X = rectangle.X / widthPowerInverse;
			vertex.TextureCoordinate.Y = rectangle.Bottom / heightPowerInverse;
			vertex.Color = Color.White;
			vertex.DamageWidthHeightUnused.X = damageFloat;
			vertex.DamageWidthHeightUnused.Y = currentBounds.Width;
			vertex.DamageWidthHeightUnused.Z = currentBounds.Height;
			vertex.CenterXCenterY = currentBounds.Center;
			vertices[vertIndex++] = vertex;

			vertex.Position.X = currentBounds.Right;
			vertex.Position.Y = currentBounds.Bottom;
			vertex.TextureCoordinate.X = rectangle.Right / widthPowerInverse;
			vertex.TextureCoordinate.Y = rectangle.Bottom / heightPowerInverse;
			vertex.Color = Color.White;
			vertex.DamageWidthHeightUnused.X = damageFloat;
			vertex.DamageWidthHeightUnused.Y = currentBounds.Width;
			vertex.DamageWidthHeightUnused.Z = currentBounds.Height;
			vertex.CenterXCenterY = currentBounds.Center;
			vertices[vertIndex++] = vertex;

			// A horizontal flip swaps U between vertices 0 and 1 and between 2 and 3.
			if (flipH)
			{
				float x = vertices[vertIndex - 4].TextureCoordinate.X;
				vertices[vertIndex - 4].TextureCoordinate.X = vertices[vertIndex - 3].TextureCoordinate.X;
				vertices[vertIndex - 3].TextureCoordinate.X = x;
				x = vertices[vertIndex - 2].TextureCoordinate.X;
				vertices[vertIndex - 2].TextureCoordinate.X = vertices[vertIndex - 1].TextureCoordinate.X;
				vertices[vertIndex - 1].TextureCoordinate.X = x;
			}

			// A vertical flip swaps V between vertices 0 and 2 and between 1 and 3.
			if (flipV)
			{
				float y = vertices[vertIndex - 4].TextureCoordinate.Y;
				vertices[vertIndex - 4].TextureCoordinate.Y = vertices[vertIndex - 2].TextureCoordinate.Y;
				vertices[vertIndex - 2].TextureCoordinate.Y = y;
				y = vertices[vertIndex - 3].TextureCoordinate.Y;
				vertices[vertIndex - 3].TextureCoordinate.Y = vertices[vertIndex - 1].TextureCoordinate.Y;
				vertices[vertIndex - 1].TextureCoordinate.Y = y;
			}

			// Returns the index just past the four vertices written, so the caller's array needs
			// room for four per NPC.
			return vertIndex;
		}

		protected RectangleF mStartingBounds;
		protected RectangleF mCurrentBounds;
		protected RectangleF mLocalBounds;
		/// <summary>
		/// Region of the tile set texture in pixels, the size of the whole NPC.
		/// </summary>
		protected RectangleF mSourceBounds;
		protected Rectangle mTileBounds;
		protected bool mFlipH;
		protected bool mFlipV;
		protected THCollidable mWorldCollisionBounds;
		/// <summary>
		/// Defaults to false, which puts the quad in the PostFG pass.
		/// </summary>
		protected bool mCastShadows;
		protected Vector2 mShakeOffset = Vector2.Zero;
		protected bool mHandlesDamageAsNPC = true;
		/// <summary>
		/// Union, in tiles, of every rectangle that SetCollision or ClearCollision has changed.
		/// </summary>
		protected Rectangle mTotalChangeBounds = Rectangle.Empty;
	}
}
