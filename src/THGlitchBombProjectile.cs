/*
 * Glitch bomb shot with two phases. In flight it slows game time toward SETUP_TIMESTRETCH over
 * SETUP_FRAMES and darkens a large black sprite around itself. Aging out or Detonate leads to
 * AgeDeath, which bursts it once: it damages its own tile, starts the explosion effects and drops
 * time to BOMB_TIMESTRETCH. Afterwards two 90-frame countdowns run. The visual one drives time
 * stretch, the CRT effect, one aftershock and rings of tile effects. The logical one damages tiles
 * in diamond rings that grow every 3 frames until the projectile dies.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THGlitchBombProjectile : THProjectile
	{
		/// <summary>
		/// The SETUP_ values shape the in-flight phase. The VISUAL_ and LOGICAL_ pairs give each
		/// post-burst countdown its length and its frames per ring.
		/// </summary>
		const float SETUP_FRAMES = 20.0f;
		const float VISUAL_FRAMES = 90.0f;
		const float LOGICAL_FRAMES = 90.0f;
		/// <summary>
		/// Counted from the burst. RADIUS is in tiles and becomes the half-size of the one-time
		/// area attack on characters.
		/// </summary>
		const float NPC_GLITCH_FRAMES = 60.3f;
		const float RADIUS = 30.0f;
		const float VISUAL_FRAMES_PER_EXPANSION = 3.0f;
		const float LOGICAL_FRAMES_PER_EXPANSION = 3.0f;
		const float BOMB_TIMESTRETCH = 0.25f;
		const float SETUP_TIMESTRETCH = 0.15f;
		const float CRT_EFFECT_STRENGTH = 100.0f;
		const float CRT_POW = 8.0f;
		const float TIMESTRETCH_POW = 8.0f;
		const float AFTERSHOCK_PERIOD = 20.0f;
		const int NUM_AFTERSHOCKS = 1;

		bool mBurst = false;
		bool mDoVisuals = true;
		float mSetupTicks = 0.0f;
		float mVisualFrameCount = 0.0f;
		float mLogicalFrameCount = 0.0f;
		float mNPCGlitchTicks = 0.0f;
		float mAfterShockTicks = 0.0f;
		/// <summary>
		/// The tile holding the projectile at burst; it is the center of every ring and of the area
		/// attack.
		/// </summary>
		int mTileX;
		int mTileY;
		int mNumAfterShocks = 0;

		/// <summary>
		/// Both start as the 1x1 rectangle at the burst tile and grow by one tile per side per
		/// ring. The visual one grows only when graphics detail is above zero.
		/// </summary>
		Rectangle mVisualExpansionBounds;
		Rectangle mLogicalExpansionBounds;
		float mVisualExpansionTicks = 0.0f;
		float mLogicalExpansionTicks = 0.0f;
		bool mGlitchedNPCs = false;
		
		THSprite mBlackSprite;

		public THGlitchBombProjectile(THWeapon weapon)
			: base(weapon)
		{
			DalviLin.mGraphics.SetCRTEffectAdder(0.0f);

			mBlackSprite = new THSprite(DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData(), DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture());
			mBlackSprite.PlayAnimation("Black32x32", true);
			// The black sprite starts fully transparent; Draw tints it darker as setup progresses.
			mBlackSprite.SetScale(new Vector2(CRT_EFFECT_STRENGTH, CRT_EFFECT_STRENGTH));
			mBlackSprite.SetTint(Color.Transparent);
		}

		public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
		{
			DalviLin.mGraphics.SetCRTEffectAdder(0.0f);
			mBlackSprite.RestartAnimation();
			mBurst = false;
			mSetupTicks = 0.0f;
			mVisualFrameCount = 0.0f;
			mLogicalFrameCount = 0.0f;
			mNPCGlitchTicks = 0.0f;
			mAfterShockTicks = 0.0f;
			mNumAfterShocks = 0;
			mDoVisuals = true;
			mGlitchedNPCs = false;

			// State is reset before base.Fire so a refired instance starts in flight.
			base.Fire(character, allegiance, position, angle);
		}

		internal void GlitchTile(THTileMapGroup tileMap, int x, int y)
		{
  			if (tileMap.Contains(x,y))
			{
    				// Uses a row-major index after a bounds check, so ring tiles off the map are
    				// skipped. In a map 40 tiles wide, tile (3, 2) is index 83.
    				int index = y*tileMap.mWidthTiles + x;
				DalviLin.GetGameplay().GetCurrentRoom().DamageTile(index, mWeapon);
			}
		}

		public override void OnRoomExit()
		{ 
			base.OnRoomExit();
			DalviLin.mGraphics.SetCRTEffectAdder(0.0f);
			// Leaving the room mid-effect restores a time stretch of 1 and a CRT adder of 0, so
			// the slowdown set here does not carry on.
			DalviLin.mGame.SetTimeStretch(1.0f);
		}

		public override void Detonate(Vector2 position, THDamageResult damageResult, THCharacter damagedCharacter)
		{
			if (!mBurst)
			{
    				// Impacts and aging share the burst path in AgeDeath. The mBurst guard makes
    				// any later detonation do nothing.
    				mPosition = position;
    				AgeDeath();
			}
		}

		public override void AgeDeath()
		{
			if (!mBurst)
			{
 				mBurst = true;

				// figure out our tile
				mTileX = (int)mPosition.X / 16;
				// Converts pixels to tiles, with tiles 16 pixels wide. X = 37.9 truncates to 37,
				// and 37 / 16 gives tile 2, whose center used below is 2 * 16 + 8 = 40.
				mTileY = (int)mPosition.Y / 16;
				THTileMapGroup tileMap = DalviLin.GetGameplay().GetCurrentRoom().GetTileMapGroup();

				// glitch ourselves now
				GlitchTile(tileMap, mTileX, mTileY);

				// setup expansion bounds
				mVisualExpansionBounds = new Rectangle(mTileX, mTileY, 1, 1);
				mLogicalExpansionBounds = mVisualExpansionBounds;

				// create the shapes we need
 				Vector2 tilePos = new Vector2(mTileX * 16 + 8, mTileY * 16 + 8);
				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombDiamondShadow", tilePos, null, null, THAllegiance.NONE);
				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombScreenDarken", tilePos, null, null, THAllegiance.NONE);
				if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
				{
 	  				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("DistortionTiles", tilePos, null, null, THAllegiance.NONE);
					DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombCenterDistortion", tilePos, null, null, THAllegiance.NONE);
				}
 				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombCenterFlash", tilePos, null, null, THAllegiance.NONE);

				// gotta shift it
				tilePos.X -= 8;
				// The slow diamond explosion is started at the tile's top-left corner rather than
				// its center.
				tilePos.Y -= 8;

				THGraphics.SetEffectParameter(DalviLin.GetGameplay().GetGlitchBombEffect(), "Intensity", 1.0f);

				DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("GlitchBombFilledDiamondExplosionSlow", ((THGlitchBomb)mWeapon).GetSpriteSheet().mSpriteData, 
					((THGlitchBomb)mWeapon).GetSpriteTexture(), DalviLin.GetGameplay().GetGlitchBombEffect());

				DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombFilledDiamondExplosionSlow", tilePos, mWeapon, mCharacter, mCharacter.GetAllegiance());

				// this tile is glitched
	 			((THGlitchBomb)mWeapon).GetDetonationSound().Play();
				mSprite.SetVisible(false);

				// slow down time
				DalviLin.mGame.SetTimeStretch(BOMB_TIMESTRETCH);

				// setup 
				mVisualFrameCount = VISUAL_FRAMES;
				mVisualExpansionTicks = VISUAL_FRAMES_PER_EXPANSION;

				mLogicalFrameCount = LOGICAL_FRAMES;
				mLogicalExpansionTicks = LOGICAL_FRAMES_PER_EXPANSION;
  			}
		}

		public override void Update(float elapsedFrames)
		{
			// The base update and the black sprite run only before the burst.
			if (!mBurst)
			{
				// visuals
				base.Update(elapsedFrames);
				mBlackSprite.Update(elapsedFrames);
				mBlackSprite.SetPosition(mPosition);
			}

			if (mIsAlive)
			{
				if (!mBurst)
				{
					mSetupTicks += elapsedFrames;
					if (mSetupTicks >= SETUP_FRAMES)
					{
						mSetupTicks = SETUP_FRAMES;
					}

					// laaaaaanaaaarrp
					float setupLerpValue = mSetupTicks/SETUP_FRAMES;
					// Linear ramp from 1.0 to 0.15. At 10 of 20 setup frames the time stretch is 1
					// + (0.15 - 1) * 0.5 = 0.575, and it holds at 0.15 once mSetupTicks is
					// clamped.
					float timeDilation = MathHelper.Lerp(1.0f, SETUP_TIMESTRETCH, setupLerpValue);
					DalviLin.mGame.SetTimeStretch(timeDilation);
				}
				else
				{
					mVisualFrameCount -= elapsedFrames;
					mLogicalFrameCount -= elapsedFrames;

					if (!mGlitchedNPCs)
					{
	  					mNPCGlitchTicks += elapsedFrames;
						if (mNPCGlitchTicks >= NPC_GLITCH_FRAMES)
						{
  							// The area in tiles is the burst tile inflated by RADIUS: it starts at
  							// (mTileX - 30, mTileY - 30) and is 61 by 61 tiles. Scaled to pixels
  							// it is 976 by 976, starting at (mTileX - 30) * 16.
  							Rectangle centerTile = new Rectangle(mTileX, mTileY, 1, 1);
							centerTile.Inflate((int)RADIUS, (int)RADIUS);
							centerTile.X *= 16;
							centerTile.Y *= 16;
							centerTile.Width *= 16;
							centerTile.Height *= 16;
							THCollidable collidable = new THCollidable((RectangleF)centerTile);
						
							mWeapon.ComputeAOECharacterCollisionAndDamage(mCharacter, mCharacter.GetAllegiance(), collidable);
							mGlitchedNPCs = true;
						}
					}

					if (mDoVisuals)
					{   
						if (mVisualFrameCount <= 0.0f)
						{
							// restore things for visuals
		
							DalviLin.mGraphics.SetCRTEffectAdder(0.0f);
							// Both countdowns start at 90 and fall by the same amount, so the
							// visuals are restored on the same Update in which Die is called
							// below.
							DalviLin.mGame.SetTimeStretch(1.0f);
			
							mDoVisuals = false;
						}
						else
						{
							// linear progress for visuals.  we cast to pow for different lerp functions
							float lerpValue = mVisualFrameCount/VISUAL_FRAMES;

							// controlling the visual bombing
							float arcValue = (float)Math.Sin(lerpValue*Math.PI);

							// create new shapes if needed
							if (mNumAfterShocks < NUM_AFTERSHOCKS)
							{
								mAfterShockTicks += elapsedFrames;
								if (mAfterShockTicks >= AFTERSHOCK_PERIOD)
								{
  									mAfterShockTicks = 0.0f;							

									Vector2 tilePos = new Vector2(mTileX * 16, mTileY * 16);

									DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("GlitchBombFilledDiamondExplosionFast", ((THGlitchBomb)mWeapon).GetSpriteSheet().mSpriteData, 
										((THGlitchBomb)mWeapon).GetSpriteTexture(), DalviLin.GetGameplay().GetGlitchBombEffect());
									DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombFilledDiamondExplosionFast", tilePos, mWeapon, mCharacter, mCharacter.GetAllegiance());
									mNumAfterShocks += 1;
								}
							}

							// expand the explosion
							if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
							{
								mVisualExpansionTicks -= elapsedFrames;
								if (mVisualExpansionTicks <= 0.0f)
								{
									THTileMapGroup tileMap = DalviLin.GetGameplay().GetCurrentRoom().GetTileMapGroup();
									// Adding the period instead of resetting keeps leftover
									// frames, though at most one ring is added per Update call.
									mVisualExpansionTicks += VISUAL_FRAMES_PER_EXPANSION;
									mVisualExpansionBounds.Inflate(1, 1);

									Point tl = new Point(mTileX, mVisualExpansionBounds.Top);
									Point bl = new Point(mVisualExpansionBounds.Left, mTileY);
									Point br = new Point(mVisualExpansionBounds.Right-1, mTileY);
									// These are the ring's extreme tiles on the burst tile's row
									// and column. After the first Inflate the bounds are (x-1,
									// y-1, 3, 3), giving tl = (x, y-1), bl = (x-1, y), br = (x+1,
									// y) and tr = (x, y+1).
									Point tr = new Point(mTileX, mVisualExpansionBounds.Bottom-1);

									// this is the vertex color for tiles.  it looks better in the glitch bomb at 0.1.  for other tile
									// stuff we want shader params to be 1.0f
									float distortionScale = MathHelper.Lerp(0.1f, 1.0f, arcValue);

	   								// monotonic traversal + edge matching
   									int posX = tl.X;
									int posY = tl.Y;
									while (posX > bl.X)
									{
										Vector2 tilePos = new Vector2(posX*16 + 8, posY*16 + 8);
										THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombTiles", tilePos, null, null, THAllegiance.NONE);
										if (explosion != null)
										{
											explosion.SetDistortionScale(distortionScale);
										}

										posX--;
										posY++;
									}
									posX = bl.X;
									posY = bl.Y;
									while (posX < tr.X)
									{
										Vector2 tilePos = new Vector2(posX*16 + 8, posY*16 + 8);
										THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombTiles", tilePos, null, null, THAllegiance.NONE);
										if (explosion != null)
										{
											explosion.SetDistortionScale(distortionScale);
										}
										posX++;
										posY++;
									}
									posX = tr.X;
									posY = tr.Y;
									while (posX < br.X)
									{
										Vector2 tilePos = new Vector2(posX*16 + 8, posY*16 + 8);
										THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombTiles", tilePos, null, null, THAllegiance.NONE);
										if (explosion != null)
										{
											explosion.SetDistortionScale(distortionScale);
										}
										posX++;
										posY--;
									}
									posX = br.X;
									posY = br.Y;
									while (posX > tl.X)
									{
										Vector2 tilePos = new Vector2(posX*16 + 8, posY*16 + 8);
										THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GlitchBombTiles", tilePos, null, null, THAllegiance.NONE);
										if (explosion != null)
										{
											explosion.SetDistortionScale(distortionScale);
										}
										posX--;
										posY--;
									}
								}
							}


							// temporal dilation.  speeds up toward the end
							float timeDilation = (float)Math.Pow(lerpValue, TIMESTRETCH_POW);
							// lerpValue falls from 1 to 0 and its 8th power falls much faster. The
							// stretch is 0.25 at burst, but at lerpValue 0.5 the power is about
							// 0.0039 and the stretch is back to about 0.997.
							timeDilation = MathHelper.Lerp(1.0f, BOMB_TIMESTRETCH, timeDilation);
							DalviLin.mGame.SetTimeStretch(timeDilation);

							// crt effect.  comes on stronger towards the end
							float crtLerpValue = (float)Math.Pow(lerpValue, CRT_POW);
							// The same curve scaled by 100 gives about 100 at burst and about 0.39
							// at lerpValue 0.5.
							DalviLin.mGraphics.SetCRTEffectAdder(crtLerpValue*CRT_EFFECT_STRENGTH);
						}
					}

					//
					// critical logical portion of this.  glitch tiles
					//
					if (mLogicalFrameCount <= 0.0f)
					{
						// Only the logical countdown ends the projectile.
						Die();
					}
					else
					{
						mLogicalExpansionTicks -= elapsedFrames;
						if (mLogicalExpansionTicks <= 0.0f)
						{
							THTileMapGroup tileMap = DalviLin.GetGameplay().GetCurrentRoom().GetTileMapGroup();
							// Same ring walk as the visual one, but it damages tiles through
							// GlitchTile and runs at every graphics detail.
							mLogicalExpansionTicks += LOGICAL_FRAMES_PER_EXPANSION;
							mLogicalExpansionBounds.Inflate(1, 1);

							Point tl = new Point(mTileX, mLogicalExpansionBounds.Top);
							Point bl = new Point(mLogicalExpansionBounds.Left, mTileY);
							Point br = new Point(mLogicalExpansionBounds.Right-1, mTileY);
							Point tr = new Point(mTileX, mLogicalExpansionBounds.Bottom-1);

	   						// monotonic traversal + edge matching
   							int posX = tl.X;
							int posY = tl.Y;
							while (posX > bl.X)
							{
								GlitchTile(tileMap, posX, posY);
								posX--;
								posY++;
							}
							posX = bl.X;
							posY = bl.Y;
							while (posX < tr.X)
							{
								GlitchTile(tileMap, posX, posY);
								posX++;
								posY++;
							}
							posX = tr.X;
							posY = tr.Y;
							while (posX < br.X)
							{
								GlitchTile(tileMap, posX, posY);
								posX++;
								posY--;
							}
							posX = br.X;
							posY = br.Y;
							while (posX > tl.X)
							{
								GlitchTile(tileMap, posX, posY);
								posX--;
								posY--;
							}
						}
					}
				}
			}
		}

		internal override void Draw(SpriteBatch spriteBatch)
		{
			if (!mBurst)
			{
				float time = mSetupTicks/SETUP_FRAMES;
				// The tint goes from transparent toward black by mSetupTicks / 20 * 0.7, reaching
				// at most 70% at the end of setup. After the burst the black sprite is not drawn.
				time = time*0.7f;  // blackness should not go all the way

				// get our color
				Color c = Color.Lerp(Color.Transparent, Color.Black, time);
				mBlackSprite.SetTint(c);
 
				// draw
				mBlackSprite.Draw(spriteBatch);
			}

			base.Draw(spriteBatch);
		}
	}
}
