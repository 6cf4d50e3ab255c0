/*
 * One-time scripted scene run by an invulnerable NPC. After a delay it sends a nano-swarm
 * coalescing onto a sleeping character, flashes white, fades back, plays that character's death,
 * shows a dialogue, and then walks off along the nearest room path. UpdateInternal runs the
 * sequence as a state machine: most states count frames in mFrameCount, while the swarm and
 * dialogue states wait on UI states pushed onto the game. Hero input is paused from room entry
 * until the walk ends. At that point the NPC dies and records a key point and a switch in the
 * save, so Create will not spawn it again.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THLostMeridian))]
	class THLostMeridian : THNPC
	{
		#region Type Declarations

		/// <summary>
		/// States advance strictly in declared order, each once; LEAVE ends with the NPC dead.
		/// </summary>
		internal enum THLostMeridianState
		{
			PAUSE1,
			WAIT_FOR_SWARM,
			SPRITE_FLASH_PLAYS,
			FADE_FROM_WHITE,
			PAUSE2,
			PAUSE3,
			DIALOGUE,
			LEAVE,
		}

		#endregion

		/// <summary>
		/// Frame counts for the timed waits; PAUSE3_TICKS also sets the length of both camera
		/// transitions.
		/// </summary>
		const float PAUSE1_TICKS = 150.0f;
		const float PAUSE2_TICKS = 60.0f;
		const float PAUSE3_TICKS = 30.0f;
		const float WHITE_FADE_TICKS = 120.0f;

		/// <summary>
		/// The three durations are passed to the swarm coalesce state. SPAWN_WIDTH and SPAWN_HEIGHT
		/// size the box the swarm spawns from, and SWARM_TOP sets how far above the sleeper's top
		/// the swarm gathers.
		/// </summary>
		const float RISE_DURATION = 90.0f;
		const float SPIN_DURATION = 90.0f;
		const float COALESCE_DURATION = 90.0f;
		const float SPAWN_WIDTH = 1.0f;
		const float SPAWN_HEIGHT = 1.0f;
		const float SWARM_WIDTH = 64.0f;
		const float SWARM_TOP = 96.0f;

		float mFrameCount;
		/// <summary>
		/// mFrameTotal is the acquire-burst length set by DisplayAcquireBurst; SPRITE_FLASH_PLAYS
		/// waits that long.
		/// </summary>
		float mFrameTotal;

		THMapObject mPathObject;
		/// <summary>
		/// mNextIndex is the path vertex being walked to during LEAVE, and mCurrentDirection is the
		/// last heading, moved along at SPEED per frame.
		/// </summary>
		int mNextIndex;
		const float SPEED = 2.0f;
		Vector2 mCurrentDirection;

		THNanoSwarm mSwarm;

		THLostMeridianState mState;
		THIndraSleeping mIndraSleeping;

		THSwarmCoalesceState mSwarmCoalesceState;

		THCutsceneState mDialogue;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THLostMeridian", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			// Returns an NPC only when the avatar state is past NORMAL and the LostMeridian key
			// point is not yet completed; otherwise it returns null.
			if (DalviLin.mGame.GetCurrentSave().GetAvatarState() > THAvatarState.NORMAL)
			{
				if (!DalviLin.mGame.GetCurrentSave().IsCompleted("LostMeridian"))
				{
					return new THLostMeridian(content, npcData, position, mapObject);
				}
				else
				{
					return null;
				}

			}
			else
			{
				return null;
			}
		}

		public THLostMeridian(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
			: base(content, npcData, position, mapObject)
		{
			// The NPC is placed at the center of the map object's bounds, not at the passed
			// position, and a horizontal flip makes it face left.
			mPosition = mapObject.GetBounds().Center;

			mSprite.PlayAnimation("BodyIdle", true);

			if (mapObject.mFlipH)
			{
				mFacing = THFacingDirs.Left;
			}
			else
			{
				mFacing = THFacingDirs.Right;
			}

			mSprite.SetFacing(mFacing);
			mSprite.SetPosition(mPosition);

			THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
			Effect vortexEffect = DalviLin.GetGameplay().GetIndraEffect();
			mSwarm = new THNanoSwarm(particleManager, (THSprite)mSprite, vortexEffect, 98, 156, 1);
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			// The sleeping NPC is looked up by name and cast to THIndraSleeping; every later state
			// uses it. Hero input paused here is released only at the end of LEAVE.
			mIndraSleeping = (THIndraSleeping)DalviLin.GetGameplay().GetCurrentRoom().GetNPC("IndraSleeping");

			mIndraSleeping.GetSprite().SetPaused(false);
			mIndraSleeping.GetSprite().PlayAnimation("Idle", true);

			DalviLin.GetGameplay().GetHero().SetInputPaused(true);
		}

		internal override void OnAddedToRoom(THRoom room)
		{
			base.OnAddedToRoom(room);
		}

		public override void Shutdown()
		{
			// Shuts down the swarm before the base shutdown.
			mSwarm.Shutdown();
			base.Shutdown();
		}

		internal override void SetFacing(THFacingDirs facing)
		{
			base.SetFacing(facing);
		}

		public override RectangleF GetVisualBounds()
		{
			return base.GetVisualBounds();
		}

		void FocusOnLostMeridian()
		{
			DalviLin.GetGameplay().GetCamera().TransitionTo(mSprite, PAUSE3_TICKS);
		}

		void FocusOnHero()
		{
			DalviLin.GetGameplay().GetCamera().TransitionTo(DalviLin.GetGameplay().GetHero().GetSprite(), PAUSE3_TICKS);
		}

		internal THLostMeridianState GetState()
		{
			return mState;
		}

		void DisplayAcquireBurst()
		{
			// Sets mFrameTotal to the longer of the two burst animation durations; the distortion
			// burst runs only when graphics detail is above 0. If neither burst starts,
			// mFrameTotal keeps its old value (0 at first), so SPRITE_FLASH_PLAYS ends at once.
			Vector2 center = GetWorldCollisionBounds().mCenter;

			THSpriteExplosion spriteExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("AcquireItem", center, null, null, THAllegiance.NONE);
			if (spriteExplosion != null)
			{
				mFrameTotal = spriteExplosion.mSprite.mCurrentAnimation.GetDuration();
			}

			if (DalviLin.mGame.GetSettingsData().mGraphicsDetail > 0)
			{
				THSpriteExplosion spriteExplosion2 = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("AcquireItemDistortion", center, null, null, THAllegiance.NONE);
				if (spriteExplosion2 != null)
				{
					mFrameTotal = MathHelper.Max(mFrameTotal, spriteExplosion2.mSprite.mCurrentAnimation.GetDuration());
				}
			}
		}

		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			// Ignores all damage, so the NPC cannot be hurt during the scene.
			return THDamageResult.NONE;
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && !mIsDying)
			{
				switch (mState)
				{
					case THLostMeridianState.PAUSE1:
						{
							mFrameCount += elapsedFrames;
							if (mFrameCount >= PAUSE1_TICKS)
							{
								FocusOnLostMeridian();

								Vector2 center = mIndraSleeping.GetWorldHurtBounds().GetCenter();
								// The spawner is a 1×1 box whose bottom edge sits at the sleeper's
								// hurt-bounds center. For example, a center of (100, 200) gives x
								// 99.5, y 199, width 1, height 1.
								RectangleF spawnerBounds = new RectangleF(center.X - SPAWN_WIDTH / 2, center.Y - SPAWN_HEIGHT, SPAWN_WIDTH, SPAWN_HEIGHT);

								Vector2 indraTop = mIndraSleeping.GetWorldHurtBounds().GetTopCenter();
								Vector2 swarmCenter = new Vector2(indraTop.X, indraTop.Y - SWARM_TOP);
								float swarmWidth = 32.0f;
								float birthRadius = 0.5f;
								Color swarmTopColor = new Color(255, 56, 103, 255);
								Color swarmBottomColor = Color.White;

								// Start spawning.
								mSprite.SetPaused(true);

								// The coalesce UI state runs while this sprite stays frozen;
								// WAIT_FOR_SWARM unpauses it once the swarm finishes.
								mSwarmCoalesceState = new THSwarmCoalesceState(this, mSwarm, true, spawnerBounds, swarmCenter, indraTop, swarmWidth, birthRadius, RISE_DURATION, SPIN_DURATION, COALESCE_DURATION,
									swarmTopColor, 0.75f, swarmBottomColor, 1.0f, 0.0f, DalviLin.mGame.GetItemFactory().GetWhiteOutSound());

								mSwarmCoalesceState.SetBuzzSound(DalviLin.mGame.mAudio.mInsectBuzzSound);
								DalviLin.mGame.AddUIState(mSwarmCoalesceState);

								mState = THLostMeridianState.WAIT_FOR_SWARM;
							}
						}
						break;

					case THLostMeridianState.WAIT_FOR_SWARM:
						{
							if (mSwarmCoalesceState.IsFinished())
							{
								mSprite.SetPaused(false);
								// Starts fully white; FADE_FROM_WHITE later brings the fade back
								// down to zero.
								SetWhiteFade(1.0f);

								DisplayAcquireBurst();

								mFrameCount = 0.0f;
								mState = THLostMeridianState.SPRITE_FLASH_PLAYS;
							}
						}
						break;

					case THLostMeridianState.SPRITE_FLASH_PLAYS:
						{
							mFrameCount += elapsedFrames;
							if (mFrameCount >= mFrameTotal)
							{
								DalviLin.mGame.GetItemFactory().GetItemPickupSound().Play(mPosition);
								mFrameCount = 0.0f;
								mState = THLostMeridianState.FADE_FROM_WHITE;
							}

						}
						break;

					case THLostMeridianState.FADE_FROM_WHITE:
						{
							mFrameCount += elapsedFrames;
							float normalized = mFrameCount / WHITE_FADE_TICKS;
							// Fade is 1 minus frames over 120, clamped, so 30 frames gives 0.75
							// and 120 frames gives 0.
							float fade = 1.0f - MathHelper.Clamp(normalized, 0.0f, 1.0f);
							SetWhiteFade(fade);

							if (mFrameCount >= WHITE_FADE_TICKS)
							{
								mFrameCount = 0.0f;
								mState = THLostMeridianState.PAUSE2;
							}
						}
						break;

					case THLostMeridianState.PAUSE2:
						{
							mFrameCount += elapsedFrames;
							if (mFrameCount >= PAUSE2_TICKS)
							{
								DalviLin.GetGameplay().GetIndra().GetDeathSound().Play(mIndraSleeping.GetPosition());
								mIndraSleeping.GetSprite().PlayAnimation("Death", true);

								mFrameCount = 0.0f;
								mState = THLostMeridianState.PAUSE3;
							}
						}
						break;

					case THLostMeridianState.PAUSE3:
						{
							mFrameCount += elapsedFrames;
							if (mFrameCount >= PAUSE3_TICKS)
							{
								mState = THLostMeridianState.DIALOGUE;
								mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_LostMeridianFound", DalviLin.GetGameplay().GetContent(), null);
								if (mDialogue != null)
								{
									DalviLin.mGame.AddUIState(mDialogue);
								}
							}
						}
						break;

					case THLostMeridianState.DIALOGUE:
						{
							// A dialogue that failed to be created counts as already finished, so
							// the walk starts immediately.
							if (mDialogue == null || mDialogue.IsFinished() == true)
							{
								mCurrentDirection = Vector2.UnitX;
								mVelocity = Vector2.Zero;

								// Picks the nearest room path and its next vertex. Detaching the
								// camera means it stops following while the NPC walks away.
								DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(mPosition, out mPathObject, out mNextIndex);

								mState = THLostMeridianState.LEAVE;

								DalviLin.GetGameplay().GetCamera().Detach();
							}
						}
						break;

					case THLostMeridianState.LEAVE:
						{
							Vector2 point = mPathObject.mVertices[mNextIndex];
							Vector2 diff = point - mPosition;
							float distance = diff.Length();

							// Within one step, the NPC snaps to the vertex and targets the next
							// one; on that frame it still moves one step along the previous
							// heading.
							if (distance <= SPEED)
							{
								mPosition = point;

								mNextIndex++;

								// After the last vertex the NPC is marked dead, and the key point
								// and the MeridianAnsiblePower switch are saved. The camera
								// returns to the hero over 30 frames, input resumes, and the break
								// skips the movement step.
								if (mNextIndex >= mPathObject.mVertices.Length)
								{
									SetDead();
									DalviLin.mGame.GetCurrentSave().AddKeyPoint("LostMeridian");

									THSwitchSaveData data = new THSwitchSaveData();
									data.mName = "MeridianAnsiblePower";
									data.mOnOff = true;
									DalviLin.mGame.GetCurrentSave().SaveSwitchData(data);

									FocusOnHero();
									DalviLin.GetGameplay().GetHero().SetInputPaused(false);

									break;
								}
							}
							else
							{
								mCurrentDirection = diff / distance;
							}

							mVelocity = mCurrentDirection * SPEED;
							mPosition += mVelocity * elapsedFrames;

						}
						break;

				}

				// Keeps the sprite at mPosition every frame the scene runs.
				mSprite.SetPosition(mPosition);
			}

			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			BeginNPCDraw(effect);

			// Draws in its own immediate batch so that the white-fade technique and its WhiteFade
			// value apply to this sprite's draw.
			effect.CurrentTechnique = effect.Techniques["WhiteFadeTechnique"];
			THGraphics.SetEffectParameter(effect, "WhiteFade", mWhiteFade);

			spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
			mSprite.Draw(spriteBatch);
			spriteBatch.End();

			EndNPCDraw();
		}
	}
}
