/*
 * Drives the Elsenova NPC, either as a passive figure or as a scripted boss sequence. Create picks
 * the variant from the map object and the save, and the combat variant then runs a state machine
 * in UpdateInternal. The internal state methods (Emerge1, Idle1, Attack1, Return1, Emerge2,
 * KillingBlow) set mState and start an animation, and the switch advances when that animation
 * finishes, a countdown expires or a cutscene ends. OnRoomActivate must run first so the breach
 * attractor, Athetos and end-cap references used by the later states are filled in. The head and
 * cannon layers are animated alongside the body, and drawing is split across three passes by
 * variant and state.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THElsenova))]
	class THElsenova : THNPC
	{
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("Elsenova", new THNPCCreationDelegate(Create));
		}

		/// <summary>
		/// Returns null, so no NPC is built, when the map object has a NonCombat property but the
		/// save lacks the RedCoat item. A NonCombat map object with the item gives the passive
		/// variant, and any other map object gives the combat variant. flipH and flipV are not
		/// used.
		/// </summary>
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			if(mapObject.GetProperty("NonCombat") != null)
			{
				if(DalviLin.mGame.GetCurrentSave().IsItemAcquired("RedCoat"))
				{
					return new THElsenova(content, npcData, position, true);
				}
				else
				{
					return null;
				}
			}
			else
			{
				return new THElsenova(content, npcData, position, false);
			}
		}

		#region Constants
		/// <summary>
		/// Passed as the blend argument when switching into idle, attack or killing-blow
		/// animations, while the emerge and return animations start with 0.
		/// </summary>
		private const float ANIMATION_BLEND_FRAMES = 15;
		private const float IDLE_1_FRAMES = 60;
		private const float BOSS_EXPLODE_DURATION = 120;
		private const float LASER_ATTACK_FRAMES = 240;
		private const float MANDIBLE_ROF = 90;
		private const float EMBLEM_ROF = 10;

		private const float COOLDOWN_FRAMES = 180;

		/// <summary>
		/// Attack1 increments mNumAttacks. Once a Return1 finishes with mNumAttacks at 3 or more,
		/// the sequence moves on to Emerge2 instead of going offscreen again.
		/// </summary>
		private const int TOTAL_ATTACKS = 3;

		/// <summary>
		/// Frames of the killing-blow animation at which the head opens, fires and closes. They are
		/// compared against the main multi-sprite's frame, not the head layer's.
		/// </summary>
		private const float OPEN_MOUTH_FRAME = 42;
		private const float CLOSE_MOUTN_FRAME = 150;

		private const float LASER_START_FRAME = 50;
		private const float LASER_END_FRAME = 142;

		private const float ATHETOS_EXPLODE_FRAME = 80;
		#endregion

		#region State
		/// <summary>
		/// OFFSCREEN has no case in the update switch, so nothing advances until another object
		/// calls one of the internal state methods.
		/// </summary>
		private THElsenovaState mState = THElsenovaState.OFFSCREEN;
		public float mElapsedFrames;
		/// <summary>
		/// Countdown in frames, shared by IDLE_1 and WAIT_FOR_BREACH_ATTRACTOR_TO_EXPLODE. Each of
		/// those states sets it on entry and subtracts elapsedFrames on every update.
		/// </summary>
		private float mStateTicks;
		private int mNumAttacks;
		#endregion

		#region Attack Timing Scalar
		private const float ATTACK_TIME_STRETCH = 1.5f;
		#endregion

		#region Elsenova Specific Resources
		private THSoundEffect mCannonSound;

		private THNPCFatBeam mHeadWeapon;

		private List<THMSHierarchyLayer> mCannons = new List<THMSHierarchyLayer>();
		#endregion

		#region Room Dependencies
		private THBreachAttractor mBreachAttractor;
		/// <summary>
		/// Bounding rectangle of the breach attractor, taken once when the room activates. Cannon
		/// range checks and explosion placement both read this copy.
		/// </summary>
		private RectangleF mBreachAttractorBounds;

		private THAthetos mAthetos;

		private THGenericProp mElevatorEndCap;
		#endregion

		#region Art Objects
		private THMultiSprite mMultiSprite;
		private THMSHierarchyLayer mHeadLayer;
		#endregion

		private THCutsceneState mCutscene;

		private bool mIsNonCombat;

		/// <summary>
		/// The combat variant starts hidden and paused on the emerge animation so that Emerge1 can
		/// later reveal it. The passive variant shows at once and turns toward the hero.
		/// </summary>
		public THElsenova(ContentManager content, THNPCData npcData, Vector2 position, bool isNonCombat) : base(content, npcData, position)
		{
			mIsNonCombat = isNonCombat;
			//build art
			mMultiSprite = (THMultiSprite)mSprite;

			mMultiSprite.SetPosition(position);

			mMultiSprite.EnableScaleRandomization(false);

			if(isNonCombat)
			{
				mMultiSprite.SetVisible(true);
				mMultiSprite.SetTimeStretch(2);
				mMultiSprite.PlayAnimation("NonCombatIdle", true, 0);

				// If the hero is left of Elsenova she faces Left with no flip; otherwise the
				// sprite is flipped horizontally to face Right.
				if(DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
				{
					mFacing = THFacingDirs.Left;
					mMultiSprite.SetFlip(SpriteEffects.None);
				}
				else
				{
					mFacing = THFacingDirs.Right;
					mMultiSprite.SetFlip(SpriteEffects.FlipHorizontally);
				}
			}
			else
			{
				mMultiSprite.SetVisible(false);
				mMultiSprite.PlayAnimation("ElsenovaEmerge1", true, 0);
				SetPaused(true);
				mFacing = THFacingDirs.Left;
			}

			mHeadLayer = mMultiSprite.GetProxyLayer("HeadIdle");
			// The head sprite keeps its own animation, separate from the body, which KILLING_BLOW
			// later switches to HeadFire.
			mHeadLayer.SetManualSpriteControl(true);
			mHeadLayer.mSprite.PlayAnimation("HeadIdle", true);

			//build cannons
			mMultiSprite.GetProxiesByName("Cannon", mCannons);
			for(int i = 0; i < mCannons.Count; i++)
			{
				mCannons[i].SetManualSpriteControl(true);
				mCannons[i].mSprite.PlayAnimation("Cannon", true);
				// 0.6666667 is the reciprocal of ATTACK_TIME_STRETCH (1 / 1.5).
				mCannons[i].mSprite.SetTimeStretch(0.6666667f);
			}

			mCannonSound = GetAdditionalSound("CannonFire");
		}

		public override void OnRoomEnter(THRoom room)
		{
			if(mIsNonCombat)
			{
				// The facing is worked out again on each room entry, because the hero's position
				// can differ from when the NPC was built.
				if(DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
				{
					mFacing = THFacingDirs.Left;
					mMultiSprite.SetFlip(SpriteEffects.None);
				}
				else
				{
					mFacing = THFacingDirs.Right;
					mMultiSprite.SetFlip(SpriteEffects.FlipHorizontally);
				}
			}

			// The beam weapon is fetched before base.OnRoomEnter registers updates, so it is set
			// before UpdateInternal or DrawInternal call it.
			mHeadWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ElsenovaFatBeam") as THNPCFatBeam;
			base.OnRoomEnter(room);//this registers updates

			
		}

		public override void OnRoomActivate()
		{
			base.OnRoomActivate();

			if(!mIsNonCombat)
			{
				//room dependencies
				DalviLin.GetGameplay().GetCurrentRoom().SetElsenova(this);
				// Scans the room's NPCs, and if several of one type exist, the last one found is
				// kept. Only the combat variant does this, so these references stay null for the
				// passive one.
				foreach (DalviLinObject possible in DalviLin.GetGameplay().GetCurrentRoom().GetNPCs())
				{
					if (possible is THBreachAttractor)
					{
						mBreachAttractor = (THBreachAttractor)possible;
						mBreachAttractorBounds = mBreachAttractor.GetWorldCollisionBounds().CreateBoundingRect();
					}
					else if (possible is THAthetos)
					{
						mAthetos = (THAthetos)possible;
					}
					else if (possible is THGenericProp)
					{
						mElevatorEndCap = (THGenericProp)possible;
					}
				}
			}
		}

		public THElsenovaState GetState()
		{
			return mState;
		}

		#region States
		/// <summary>
		/// Emerge1 and Emerge2 play the same animation from the start. They differ only in the
		/// state they set, and so in what happens when the animation finishes.
		/// </summary>
		internal void Emerge1()
		{
			//show art
			mMultiSprite.SetVisible(true);
			SetPaused(false);
			mState = THElsenovaState.EMERGE_1;
			mMultiSprite.SetTimeStretch(1);
			mMultiSprite.PlayAnimation("ElsenovaEmerge1", true, 0);
			mMultiSprite.SetLooping(false);
		}

		internal void Idle1()
		{
			mState = THElsenovaState.IDLE_1;
			mMultiSprite.PlayAnimation("ElsenovaIdle", true, ANIMATION_BLEND_FRAMES);
			mMultiSprite.SetLooping(true);
			mStateTicks = IDLE_1_FRAMES;
		}

		internal void Attack1()
		{
			mState = THElsenovaState.ATTACK_1;

			mMultiSprite.SetTimeStretch(ATTACK_TIME_STRETCH);
			mMultiSprite.PlayAnimation("ElsenovaAttack1", true, ANIMATION_BLEND_FRAMES);
			mMultiSprite.SetLooping(false);
			mNumAttacks++;
		}

		/// <summary>
		/// Makes the sprite visible again, because ATTACK_1 hides it before it may call this.
		/// </summary>
		internal void Return1()
		{
			mMultiSprite.SetVisible(true);
			mState = THElsenovaState.RETURN_1;

			mMultiSprite.SetTimeStretch(ATTACK_TIME_STRETCH);
			mMultiSprite.PlayAnimation("ElsenovaReturn1", true, 0);
			mMultiSprite.SetLooping(false);
		}

		internal void Emerge2()
		{
			//show art
			mMultiSprite.SetVisible(true);
			SetPaused(false);
			mState = THElsenovaState.EMERGE_2;
			mMultiSprite.SetTimeStretch(1);
			mMultiSprite.PlayAnimation("ElsenovaEmerge1", true, 0);
			mMultiSprite.SetLooping(false);
		}

		/// <summary>
		/// Locks player input and plays the killing-blow animation. The head, laser, end-cap and
		/// Athetos triggers in UpdateInternal are all read from this animation's frames.
		/// </summary>
		internal void KillingBlow()
		{
			mState = THElsenovaState.KILLING_BLOW;
			DalviLin.GetGameplay().GetIndra().SetInputPaused(true);
			mMultiSprite.SetTimeStretch(2);
			mMultiSprite.PlayAnimation("ElsenovaKillingBlow", true, ANIMATION_BLEND_FRAMES);
			mMultiSprite.SetLooping(false);
		}

		/// <summary>
		/// A cannon fires only when its current animation has finished, so each cannon shoots at
		/// most once per completed animation, and only while its sprite's Y lies within 96 pixels
		/// above or below the breach attractor bounds.
		/// </summary>
		private void UpdateCannons()
		{
			//cannons
			foreach(THMSHierarchyLayer layer in mCannons)
			{
				if(layer.mSprite.IsFinished())
				{
					//are we near the BA?
					Vector2 origin = layer.mSprite.GetPosition();
					if(origin.Y > mBreachAttractorBounds.Top - 96 && origin.Y < mBreachAttractorBounds.Bottom + 96)
					{
						//random explosion effect
						mCannonSound.Play();
						layer.mSprite.PlayAnimation("CannonFire", true);
						layer.mSprite.RestartAnimation();

						//random position
						Rectangle spawnRect = (Rectangle)mBreachAttractorBounds;
						// Negative inflation shrinks the rectangle by 64 on the left and right and
						// by 16 on the top and bottom. Bounds of 400 by 200 at (100, 50) become
						// 272 by 168 at (164, 66), and since Random.Next excludes its upper bound,
						// x falls in [164, 436).
						spawnRect.Inflate(-64, -16);

						float x = DalviLin.mGame.GetDateTimeRandom().Next(spawnRect.Left, spawnRect.Right);
						float y = DalviLin.mGame.GetDateTimeRandom().Next(spawnRect.Top, spawnRect.Bottom);
						Vector2 center = new Vector2(x, y);

						// The blast reuses this NPC's death explosion data at the random point.
						DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mNPCData.mDeathExplosion, center);
					}
				}
			}
		}
		#endregion

		protected override void UpdateInternal(float elapsedFrames)
		{
			// Once Elsenova is dead or dying, neither the state machine nor the head weapon
			// updates, but base.UpdateInternal still runs.
			if(mIsAlive && !mIsDying)
			{
				//head laser
				bool headFiring = false;

				// headFiring stays false unless the KILLING_BLOW case sets it, so the beam updated
				// below fires only during the laser window.
				switch(mState)
				{
					#region Emerge1
					case THElsenovaState.EMERGE_1:
					{
						//advance to next state...no cutscene
						if(mMultiSprite.IsFinished())
						{
							Idle1();
						}
						break;
					}
					#endregion
					#region Idle 1
					case THElsenovaState.IDLE_1:
					{
						mStateTicks -= elapsedFrames;
						if(mStateTicks <= 0)
						{
							Attack1();
						}
						break;
					}
					#endregion
					#region Attack 1
					case THElsenovaState.ATTACK_1:
					{
						UpdateCannons();

						if(mMultiSprite.IsFinished())
						{
							// The sprite is hidden and the state parked in OFFSCREEN. While the
							// breach attractor still stands it spawns a power cell and Elsenova
							// waits for an outside call, but if the attractor is already dying or
							// dead, Return1 starts at once.
							mState = THElsenovaState.OFFSCREEN;

							mMultiSprite.SetVisible(false);
							if(!mBreachAttractor.IsDyingOrDead())
							{
								mBreachAttractor.SpawnPowerCell();
							}
							else
							{
								Return1();
							}
						}
						break;
					}
					#endregion
					#region Return 1
					// Frame 102 of the return animation triggers OnElsenovaHit once. The test
					// needs the current frame at or past 102 and the previous frame before it, for
					// example 101.4 then 102.6, so later updates don't repeat it. The same
					// crossing test gates each trigger in KILLING_BLOW.
					case THElsenovaState.RETURN_1:
					{
						//quake
						if(mMultiSprite.GetCurrentFrame() >= 102 && mMultiSprite.GetPreviousFrame() < 102)
						{
							if(mBreachAttractor.IsAlive() && !mBreachAttractor.IsDying())
							{
								mBreachAttractor.OnElsenovaHit();
							}
						}

						UpdateCannons();
						if(mMultiSprite.IsFinished())
						{
							// With fewer than 3 attacks she goes offscreen again and the camera
							// screen scale returns to 1. At 3, the final emerge begins.
							if(mNumAttacks < TOTAL_ATTACKS)
							{
								//not done yet...

								//reset zoom
								DalviLin.GetGameplay().mCamera.SetScreenScale(1, IDLE_1_FRAMES);

								mState = THElsenovaState.OFFSCREEN;
								mMultiSprite.SetVisible(false);
							}
							else
							{
								//done attacking
								Emerge2();
							}
						}
						break;
					}
					#endregion
					#region Emerge 2
					case THElsenovaState.EMERGE_2:
					{
						if(mMultiSprite.IsFinished())
						{
							mMultiSprite.PlayAnimation("ElsenovaIdle", true, ANIMATION_BLEND_FRAMES);
							mMultiSprite.SetLooping(true);

							//stop the player from mucking this up
							DalviLin.GetGameplay().GetIndra().SetInputPaused(true);

							// Input is paused here, and the wait then lasts BOSS_EXPLODE_DURATION
							// (120) frames before the first cutscene.
							mState = THElsenovaState.WAIT_FOR_BREACH_ATTRACTOR_TO_EXPLODE;
							mStateTicks = BOSS_EXPLODE_DURATION;
						}
						break;
					}
					#endregion
					#region WAIT_FOR_BREACH_ATTRACTOR_TO_EXPLODE
					case THElsenovaState.WAIT_FOR_BREACH_ATTRACTOR_TO_EXPLODE:
					{
						mStateTicks -= elapsedFrames;
						if(mStateTicks <= 0)
						{
							// mStateTicks stays at or below zero after the countdown, so this
							// branch runs on every update. The first pass creates and pushes the
							// cutscene, later passes poll it, and once it finishes the reference
							// is cleared before KillingBlow reuses the field.
							if(mCutscene == null)
							{
								mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_ElsenovaKillsAthetos", DalviLin.GetGameplay().GetContent());
								DalviLin.mGame.AddUIState(mCutscene);
							}
							else if(mCutscene.IsFinished())
							{
								mCutscene = null;
								KillingBlow();
							}
						}
						break;
					}
					#endregion
					#region Killing Blow
					case THElsenovaState.KILLING_BLOW:
					{
						// The mouth opens at frame 42 and closes at frame 150 by playing HeadFire
						// in reverse.
						if(mMultiSprite.GetCurrentFrame() >= OPEN_MOUTH_FRAME && mMultiSprite.GetPreviousFrame() < OPEN_MOUTH_FRAME)
						{
							mHeadLayer.mSprite.PlayAnimation("HeadFire", true);
						}
						else if(mMultiSprite.GetCurrentFrame() >= CLOSE_MOUTN_FRAME && mMultiSprite.GetPreviousFrame() < CLOSE_MOUTN_FRAME)
						{
							mHeadLayer.mSprite.SetReverse(true);
							mHeadLayer.mSprite.PlayAnimation("HeadFire", true);
						}

						// From frame 50 up to but not including frame 142, the beam fires on every
						// update and HeadFire is replayed each time.
						if(mMultiSprite.GetCurrentFrame() >= LASER_START_FRAME && mMultiSprite.GetCurrentFrame() < LASER_END_FRAME)
						{
							headFiring = true;
							mHeadLayer.mSprite.PlayAnimation("HeadFire", true);
						}

						// The laser start also destroys the elevator end cap. At frame 80 Athetos
						// dies, after its sprite switches to a damageable animation chosen by the
						// save's mJustinBailey flag.
						if(mMultiSprite.GetCurrentFrame() >= LASER_START_FRAME && mMultiSprite.GetPreviousFrame() < LASER_START_FRAME)
						{
							mElevatorEndCap.BeginDeath();
						}

						if(mMultiSprite.GetCurrentFrame() >= ATHETOS_EXPLODE_FRAME && mMultiSprite.GetPreviousFrame() < ATHETOS_EXPLODE_FRAME)
						{
							if(DalviLin.mGame.GetCurrentSave().mJustinBailey)
							{
								mAthetos.GetSprite().PlayAnimation("AthetosDamageableLeotard", true);
							}
							else
							{
								mAthetos.GetSprite().PlayAnimation("AthetosDamageable", true);
							}
							mAthetos.BeginDeath();
						}

						if(mMultiSprite.IsFinished())
						{
							mMultiSprite.PlayAnimation("ElsenovaIdle", true, ANIMATION_BLEND_FRAMES);
							mMultiSprite.SetLooping(true);

							//cutscene

							mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_ElsenovaKillsIndra", DalviLin.GetGameplay().GetContent());
							DalviLin.mGame.AddUIState(mCutscene);

							// After the finishing animation the second cutscene is pushed, and
							// KILL_TRACE polls it.
							mState = THElsenovaState.KILL_TRACE;
						}
						break;
					}
					#endregion
					#region Kill Trace
					case THElsenovaState.KILL_TRACE:
						{
						if(mCutscene.IsFinished())
							{
							// When that cutscene ends, input is paused again and the ending state
							// is pushed once; ENDING has no work, so nothing repeats.
							DalviLin.GetGameplay().GetIndra().SetInputPaused(true);
							mState = THElsenovaState.ENDING;
							DalviLinState endGame = new THEndingState();
							DalviLin.mGame.AddUIState(endGame);
							}
					break;
					}
					#endregion
					#region Ending
					case THElsenovaState.ENDING:
					{
						//during ending (cutscene), do not fire.
						break;
					}
					#endregion
				}

				//head attachment point
				Vector2 attachment = mHeadLayer.mSprite.GetAttachmentPoint(0);
				// The beam is updated on every live frame from the head's attachment point 0,
				// aimed at -π, and headFiring decides whether it fires.
				mHeadWeapon.Update(elapsedFrames, headFiring, this, attachment, attachment, Vector2.Zero, -MathHelper.Pi, -MathHelper.Pi, SpriteEffects.None);
			}

			base.UpdateInternal(elapsedFrames);
		}

		private void DrawInternal(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if(mIsAlive && mMultiSprite.GetVisible())
			{
				int beatCount = (int)DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
				// Dividing by 255 maps the pulse color's channels into the 0 to 1 range passed to
				// the shader.
				Vector4 pulseColor = mNPCData.mPulseColor / 255;
				float intensity = 0;
				if (mDamageFlashFrames > 0)
				{
					effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
				}
				else
				{
					effect.CurrentTechnique = effect.Techniques["ScaleTechnique"];
				}
				// Damage intensity scales with the remaining flash frames: 20 frames give 0.75 and
				// 10 give 0.375. At 0 it is off, matching the switch back to ScaleTechnique.
				float intensity_2 = mDamageFlashFrames * .75f / 20f;
				THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(intensity_2, intensity, 0, 0));

				THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);
				mMultiSprite.Draw(spriteBatch);
				mHeadWeapon.DrawFG(spriteBatch, camera);
			}
		}

		/// <summary>
		/// The passive variant draws in this pass. The combat variant draws in the pre-foreground
		/// pass, except during KILLING_BLOW when it moves to the post-foreground pass, so exactly
		/// one of the three methods draws for any variant and state.
		/// </summary>
		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if(mIsNonCombat)
			{
				DrawInternal(spriteBatch, camera, effect);
			}
		}

		public override void DrawPostFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if(!mIsNonCombat && mState == THElsenovaState.KILLING_BLOW)
			{
				DrawInternal(spriteBatch, camera, effect);
			}
		}

		public override void DrawPreFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if(!mIsNonCombat && mState != THElsenovaState.KILLING_BLOW)
			{
				DrawInternal(spriteBatch, camera, effect);
			}
		}
	}
}
