/*
 * Scripted boss-intro flyby. A hidden drone waits idle until OnTriggerHit, then flies in along one
 * of the room's paths, pauses, and plays a missile-firing animation. That animation's event and
 * finish callbacks fire two missiles and advance to the next path; after a wait the drone flies
 * out along that path. UpdateInternal drives the state machine every frame and shares mState,
 * mPathIndex and mPathVertices with those callbacks. While flying, speed ramps up and then brakes
 * to a stop on the final segment, and the looping engine sound follows speed in pitch and flight
 * time in volume. Near the end of a path the camera may pan to a look-at region with hero input
 * paused; both are released when the second pause ends, where story cutscenes can also start.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THHunterDroneIntro))]
	class THHunterDroneIntro : THBoss
	{
		/// <summary>
		/// States cycle IDLE, FLY_IN, PAUSE1, FIRE_MISSILES, PAUSE2, FLY_OUT, then back to IDLE.
		/// FIRE_MISSILES is left only through the animation finish callback, and IDLE only through
		/// OnTriggerHit.
		/// </summary>
		enum THHunterDroneIntroState
		{
			IDLE,
			FLY_IN,
			PAUSE1,
			FIRE_MISSILES,
			PAUSE2,
			FLY_OUT,
		}

		/// <summary>
		/// ACCELERATION is added to speed each frame on every segment but the last; at 0.1, the
		/// drone reaches the 5.0 cap after 50 frames.
		/// </summary>
		const float MAX_SPEED = 5.0f;
		const float ACCELERATION = 0.1f;
		const float PAUSE1_TICKS = 15.0f;
		const float PAUSE2_TICKS = 120.0f;

		float mCurrentSpeed;
		/// <summary>
		/// mPauseFrames counts frames spent in PAUSE1 or PAUSE2 and is reset to zero by
		/// SwitchToIdleState.
		/// </summary>
		float mPauseFrames;

		/// <summary>
		/// SOUND_FADE_TICKS is the number of flight frames for the loop volume to reach full;
		/// BASE_PITCH and MAX_PITCH bound the speed-driven pitch.
		/// </summary>
		const float SOUND_FADE_TICKS = 120.0f;
		const float MAX_PITCH = 0.25f;
		const float MIN_PITCH = -0.25f;
		const float BASE_PITCH = 0.0f;

		/// <summary>
		/// mSoundFadeFrames accumulates across flights, rising during FLY_IN and falling during
		/// FLY_OUT.
		/// </summary>
		float mSoundFadeFrames;

		THWeapon mMissileWeapon;
		THHunterDroneIntroState mState;
		THSpineSprite mSpineSprite;

		const int NUM_PATHS = 8;
		/// <summary>
		/// mPathVertices holds the vertices of the path currently flown, and mPathVertexIndex is
		/// the vertex the drone last passed.
		/// </summary>
		THMapObject[] mPaths;
		Vector2[] mPathVertices;
		int mPathVertexIndex;
		THSoundEffect mSoundLoop;

		/// <summary>
		/// mLookAt is non-null while the camera is held on a look-at region with hero input paused;
		/// PAUSE2 releases both and clears it.
		/// </summary>
		THGenericRegion mLookAt;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("HunterDroneIntro", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THHunterDroneIntro(content, npcData, position, flipH);
		}

		public THHunterDroneIntro(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
			: base(content, npcData, position, null)
		{
			THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

			// The base constructor builds mSprite, and this NPC requires it to be a THSpineSprite
			// so it can use bones, animation events and blending.
			mSpineSprite = (THSpineSprite)mSprite;

			mSpineSprite.SetPosition(position);
			// The loop starts paused and silent, so nothing is heard until OnTriggerHit plays it.
			mSoundLoop = GetAdditionalSound("SoundLoop");
			mSoundLoop.SetLooped(true);
			mSoundLoop.Pause();
			mSoundLoop.SetVolume(0.0f);

			if (flipH)
			{
				mFacing = THFacingDirs.Right;
				mSpineSprite.SetFlip(SpriteEffects.FlipHorizontally);
			}
			else
			{
				mFacing = THFacingDirs.Left;
				mSpineSprite.SetFlip(SpriteEffects.None);
			}

			mPaths = new THMapObject[NUM_PATHS];
			// Paths are looked up by the names HunterDronePath1 to HunterDronePath8, so mPaths[i]
			// holds the path named i + 1.
			for (int index = 0; index < 8; ++index)
			{
				string propertyName = "HunterDronePath" + (index + 1);
				mPaths[index] = room.GetPathObject(propertyName);
			}

			// The drone stays hidden until the first trigger, because Draw skips invisible
			// sprites.
			mSpineSprite.SetVisible(false);
			mSpineSprite.SetBlendFrames(PAUSE1_TICKS);

			SwitchToIdleState(THHunterDroneIntroState.IDLE);
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			// The missile weapon is fetched on room entry; OnFiredMissiles depends on it.
			mMissileWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("HunterDroneMissile");
		}

		public override void OnRoomExit(THRoom room)
		{
			// The loop is stopped before leaving the room so it does not keep playing.
			mSoundLoop.Stop();
			base.OnRoomExit(room);
		}

		int mPathIndex = -1;

		/// <summary>
		/// Each trigger advances to the next path and starts a fly-in from its first vertex.
		/// Example: the first trigger moves mPathIndex from -1 to 0 and plays Roar1. After the
		/// missiles on path 0 the index becomes 1, so the fly-out uses path 1, and the next trigger
		/// flies in on path 2.
		/// </summary>
		internal void OnTriggerHit()
		{
			mPathIndex++;
			mPathVertices = mPaths[mPathIndex].mVertices;
			mSpineSprite.SetVisible(true);

			mSoundLoop.Play(mPosition);

			SwitchToFlyState(THHunterDroneIntroState.FLY_IN);

			if (mPathIndex == 0)
			{
				GetAdditionalSound("Roar1").Play(mPosition);	
			}
		}

		void SwitchToIdleState(THHunterDroneIntroState state)
		{
			mCurrentSpeed = 0.0f;
			mState = state;
			mSpineSprite.PlayAnimation("idle", true);
			mSpineSprite.SetLooping(true);
			mPauseFrames = 0.0f;
		}

		void SwitchToFlyState(THHunterDroneIntroState state)
		{
			// Resets speed and snaps the drone to the path's first vertex, so mPathVertices must
			// already point at the new path.
			mCurrentSpeed = 0.0f;
			mPathVertexIndex = 0;
			SetPosition(mPathVertices[mPathVertexIndex]);

			mState = state;
			mSpineSprite.PlayAnimation("fly", true);
			mSpineSprite.SetLooping(true);
		}

		/// <summary>
		/// UpdateInternal does nothing in this state; the animation's event and finish callbacks
		/// drive everything that follows.
		/// </summary>
		void SwitchToFireMissilesState()
		{
			mCurrentSpeed = 0.0f;
			mState = THHunterDroneIntroState.FIRE_MISSILES;
			mSpineSprite.PlayAnimation("firemissiles", true);
			mSpineSprite.SetLooping(false);
			mSpineSprite.SetOnFinishDelegate(OnFinishedFiringMissiles);
			mSpineSprite.SetOnEventDelegate(OnFiredMissiles);

			GetAdditionalSound("MissilePowerUp").Play(mPosition);
		}

		internal void OnFinishedFiringMissiles(THBaseSprite sprite, string animationName)
		{
			if (animationName == "firemissiles")
			{
				// Clear the delegate before changing states.
				sprite.SetOnFinishDelegate(null);

				mPathIndex++;
				// Firing moves on to the next path, which is used for the fly-out. If no path
				// remains, the drone stays idle where it is.
				if (mPathIndex >= mPaths.Length)
				{
					SwitchToIdleState(THHunterDroneIntroState.IDLE);
				}
				else
				{
					mPathVertices = mPaths[mPathIndex].mVertices;
					SwitchToIdleState(THHunterDroneIntroState.PAUSE2);
				}
			}
		}

		/// <summary>
		/// Called for the firing animation's event. Fires one missile from each of the two bones,
		/// each aimed at that bone's current angle.
		/// </summary>
		internal void OnFiredMissiles(THBaseSprite sprite, string eventName)
		{
			Vector2 position;
			float angle;

			mSpineSprite.GetBonePositionAndAngle("missilefrontbone", out position, out angle);
			mMissileWeapon.Fire(this, "missilefrontbone", GetAllegiance(), angle);

			mSpineSprite.GetBonePositionAndAngle("missilerearbone", out position, out angle);
			mMissileWeapon.Fire(this, "missilerearbone", GetAllegiance(), angle);

			GetAdditionalSound("MissileFire").Play(mPosition);
		}

		public override float GetSpeedFactor()
		{
			// On HARD, the data speed factor is scaled by 1.05 instead of deferring to the base
			// result.
			if (DalviLin.mGame.GetCurrentSave().mDifficulty == THDifficultySetting.HARD)
			{
				return mNPCData.mSpeedFactor * 1.05f;
			}
			
			return base.GetSpeedFactor();
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mIsDying)
			{
				switch (mState)
				{
					case THHunterDroneIntroState.FLY_IN:
					case THHunterDroneIntroState.FLY_OUT:
						{
							int nextIndex = mPathVertexIndex + 1;
							// A next vertex exists, so a segment remains to fly; once the last
							// vertex is passed, the flight ends in the else branch.
							if (nextIndex < mPathVertices.Length)
							{
								Vector2 pointA = mPathVertices[mPathVertexIndex];
								Vector2 pointB = mPathVertices[nextIndex];

								float deltaAccel = 0.0f;

								// On the last segment the deceleration is v²/(2d), which brings
								// MAX_SPEED to zero over the segment's length. Example: a
								// 200-pixel segment gives -25/400 = -0.0625 per frame, so a drone
								// at 5 stops after 80 frames, having covered 200.
								if (mPathVertexIndex == (mPathVertices.Length - 2))
								{
									Vector2 diff2 = pointB - pointA;
									float totalDistToEnd = diff2.Length();
									deltaAccel = -(MAX_SPEED * MAX_SPEED) / (2 * totalDistToEnd);
								}
								else
								{
									deltaAccel = ACCELERATION;
								}

								// The direction is measured from the current position rather than
								// from pointA, so each frame re-aims at the target vertex.
								Vector2 diff = pointB - mPosition;
								float distance = diff.Length();

								Vector2 direction = diff / distance;

								mCurrentSpeed += deltaAccel * elapsedFrames;
								mCurrentSpeed = MathHelper.Clamp(mCurrentSpeed, 0.0f, MAX_SPEED);

								float normalizedSpeed = mCurrentSpeed / MAX_SPEED;
								// Pitch scales linearly with speed; for example, speed 2.5 gives a
								// normalized 0.5 and a pitch of 0.125.
								float newPitch = MathHelper.Lerp(BASE_PITCH, MAX_PITCH, normalizedSpeed);

								if (mState == THHunterDroneIntroState.FLY_IN)
								{
									mSoundFadeFrames += elapsedFrames;
								}
								else
								{
									mSoundFadeFrames -= elapsedFrames;
								}

								// Volume is fade frames divided by 120, clamped to the range from
								// MAX_PITCH's 0.25 up to 1. For example, 60 frames into the first
								// fly-in gives 0.5.
								float newVolume = MathHelper.Clamp(mSoundFadeFrames / SOUND_FADE_TICKS, MAX_PITCH, 1.0f);

								mSoundLoop.SetVolume(newVolume);
								mSoundLoop.SetPitch(newPitch);
								
								mVelocity = direction * mCurrentSpeed;
								mPosition += mVelocity * elapsedFrames;

								// A vertex counts as reached within one maximum step, or when
								// braking has stopped the drone. Stopping on the final segment
								// pushes the index to the last vertex, so the next update leaves
								// the flight state.
								if (distance <= MAX_SPEED || mCurrentSpeed == 0.0f)
								{
									mPathVertexIndex++;

									// Reaching the third-from-last vertex looks up a look-at
									// region by 1-based path number. If it exists, the camera
									// detaches and glides to the region's center, and the hero is
									// frozen and turned toward it.
									if (mPathVertexIndex == (mPathVertices.Length - 3))
									{
										mLookAt = DalviLin.GetGameplay().GetCurrentTileMapGroup().GetGenericRegion("HunterDroneIntroLookAt" + (mPathIndex + 1));
										if (mLookAt != null)
										{
											var camera = DalviLin.GetGameplay().GetCamera();
											camera.Detach();
											camera.SetPositionSmoothing(60.0f);
											THHero hero = DalviLin.GetGameplay().GetHero();
											hero.SetInputPaused(true);
											if (hero.GetPosition().X < mLookAt.GetBounds().GetCenter().X)
											{
												DalviLin.GetGameplay().GetHero().SetFacing(THFacingDirs.Right);
											}
											else if (hero.GetPosition().X > mLookAt.GetBounds().GetCenter().X)
											{
												DalviLin.GetGameplay().GetHero().SetFacing(THFacingDirs.Left);
											}
											camera.SetGradualDisablePositionSmooth(true);
											camera.SetPosition(mLookAt.GetBounds().GetCenter());
										}
									}
								}
							}
							else
							{
								// A fly-in ends in PAUSE1 before firing; a fly-out ends in IDLE,
								// waiting for the next trigger.
								if (mState == THHunterDroneIntroState.FLY_IN)
								{
									SwitchToIdleState(THHunterDroneIntroState.PAUSE1);
								}
								else
								{
									SwitchToIdleState(THHunterDroneIntroState.IDLE);
								}
							}
						}
						break;

					case THHunterDroneIntroState.PAUSE1:
						{
							mPauseFrames += elapsedFrames;
							if (mPauseFrames > PAUSE1_TICKS)
							{
								SwitchToFireMissilesState();
							}
						}
						break;

					case THHunterDroneIntroState.PAUSE2:
						{
							mPauseFrames += elapsedFrames;
							if (mPauseFrames > PAUSE2_TICKS)
							{
								// After the 120-frame pause, the look-at is undone: the camera
								// smoothly goes back to following the Indra sprite and hero input
								// resumes.
								if (mLookAt != null)
								{
									var camera = DalviLin.GetGameplay().GetCamera();
									camera.Detach();
									camera.SetPositionSmoothing(60.0f);
									camera.SetGradualDisablePositionSmooth(true);
									camera.Follow(DalviLin.GetGameplay().GetIndra().GetSprite());
									DalviLin.GetGameplay().GetHero().SetInputPaused(false);
									mLookAt = null;
								}

								// Path indexes 1 and 7 start their dialogue cutscenes only if the
								// save has not marked them completed.
								if (mPathIndex == 1)
								{
									if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_BuildingDemolished"))
									{
										var cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_BuildingDemolished", DalviLin.GetGameplay().GetContent(), null);
										DalviLin.mGame.AddUIState(cutscene);
									}
								}
								else if (mPathIndex == 7)
								{
									if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_LastBuildingDemolished"))
									{
										var cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_LastBuildingDemolished", DalviLin.GetGameplay().GetContent(), null);
										DalviLin.mGame.AddUIState(cutscene);
									}
								}

								SwitchToFlyState(THHunterDroneIntroState.FLY_OUT);
								
							}
						}
						break;

					case THHunterDroneIntroState.IDLE:
						{
						}
						break;

					case THHunterDroneIntroState.FIRE_MISSILES:
						{
						}
						break;

				}

				// Facing follows horizontal velocity and is left unchanged when it is zero. The
				// idle states do not clear mVelocity, so the drone keeps its last facing.
				if (mVelocity.X > 0.0f)
				{
					mSpineSprite.SetFacing(THFacingDirs.Right);
				}
				else if (mVelocity.X < 0.0f)
				{
					mSpineSprite.SetFacing(THFacingDirs.Left);
				}
			}

			base.UpdateInternal(elapsedFrames);
		}

		public override void BeginDeath()
		{
			base.BeginDeath();
		}

		public override void Die()
		{
			base.Die();
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (mIsAlive && mSprite.GetVisible())
			{
				// Draws with the Spine effect in place of the one passed in, and draws nothing
				// when dead or hidden.
				effect = DalviLin.mGame.GetSpineEffect();
				mSpineSprite.SetEffect(effect);
				mSpineSprite.Draw(spriteBatch);
			}
		}
	}
}
