/*
 * Moves the hero to a save station by dissolving it into a swarm. The constructor freezes the hero
 * and all input. Initialize sizes a swarm rectangle around the hero, decides whether to stay in
 * the room or fade to black, and pulls an out-of-room destination back to the room edge. Update
 * then steps a sub-state machine (fade-out, emerge, swirl, leave, spawn), reusing mFrameCount as
 * the countdown for each stage. The last stage loads or reuses a room, places the hero at the
 * named save station, pushes a save-station load state and returns false.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THFastTravelState : DalviLinState
	{
		const float FADE_IN_DURATION = 90.0f;
		const float FADE_OUT_DURATION = 90.0f;
		const float SWARM_EMERGE_DURATION = 30.0f;
		const float SWARM_SWIRL_DURATION = 15.0f;
		const float SWARM_LEAVE_DURATION = 90.0f;

		const float TARGET_ACCELERATION = 0.5f;
		/// <summary>
		/// Works out to 8 units per frame; SWARM_LEAVES halves both this and the acceleration in
		/// apocalypse rooms, giving 0.25 per frame² and 4 per frame.
		/// </summary>
		const float TARGET_MAX_SPEED = 0.5f * 16.0f;

		const float NPC_KILL_RADIUS = 240.0f;

		/// <summary>
		/// The swarm rectangle is centred on the hero: 64x48 for THIndra and 48x32 for any other
		/// hero. DRONE_SWARM_HEIGHT is also the extra push used when clamping the destination in
		/// Initialize.
		/// </summary>
		internal const float HUMAN_SWARM_WIDTH = 64.0f;
		internal const float HUMAN_SWARM_HEIGHT = 48.0f;
		internal const float HUMAN_SWARM_TOP = 24.0f;
		internal const float DRONE_SWARM_WIDTH = 48.0f;
		internal const float DRONE_SWARM_HEIGHT = 32.0f;
		internal const float DRONE_SWARM_TOP = 16.0f;

		enum THFastTravelSubState
		{
			FADE_OUT,
			SWARM_EMERGES,
			SWARM_SWIRLS,
			SWARM_LEAVES,
			SPAWN_FROM_SAVESTATION,
		}

		enum THRoomChangeAction
		{
			FADE_TO_BLACK_BEFORE_SWARM_SWIRL,
			FADE_TO_BLACK_DURING_SWARM_LEAVE,
			STAY_IN_ROOM,
		}
		/// <summary>
		/// Decides three things: whether the camera is driven by the swarm, whether room brightness
		/// fades while leaving, and whether a new room is loaded at the end.
		/// </summary>
		THRoomChangeAction mRoomChangeAction;

		THHero mCharacter;
		RectangleF mSwarmBounds;
		THNanoSwarm mSwarm;
		THSphericalSwarmPlugin mSwarmPlugin;
		THRoom mSourceRoom;
		THFastTravelSubState mSubState;

		/// <summary>
		/// Shared per-stage timer. It counts up from zero in FADE_OUT and counts down in every
		/// other stage, and each stage reloads it before handing over.
		/// </summary>
		float mFrameCount;
		float mTotalElapsedFrames;

		/// <summary>
		/// Both start at zero and only change in SWARM_LEAVES. Speed ramps toward the cap, and
		/// distance is the accumulated travel along the centre-to-destination line, capped at the
		/// full length.
		/// </summary>
		float mSwarmTargetSpeed;
		float mSwarmDistanceCovered;

		/// <summary>
		/// False only for STAY_IN_ROOM, so the final stage forces brightness to zero only when the
		/// room is actually changing.
		/// </summary>
		bool mDoFade;

		string mCurrentRoomName;
		string mCurrentWorldName;
		THWorldLayerType mCurrentWorldType;

		string mDestRoomName;
		string mDestSavePoint;
		Vector2 mDestPos;
		THWorldLayerType mDestWorldType;

		/// <summary>
		/// Freezes the hero, clears its velocity and pauses and clears both the hero's input and
		/// the game's input. This happens before Initialize, so no input from this frame reaches
		/// the travel.
		/// </summary>
		public THFastTravelState(THRoom sourceRoom, THHero character, string destRoom, string destSavePoint, Vector2 destPos)
		{
			mDestRoomName = destRoom;
			mDestSavePoint = destSavePoint;
			mDestPos = destPos;

			mSourceRoom = sourceRoom;

			mCharacter = character;
			mCharacter.SetPaused(true);
			mCharacter.SetVelocity(new Vector2(0.0f, 0.0f));
			mCharacter.GetInput().SetPaused(true);
			mCharacter.GetInput().Clear();
			DalviLin.mGame.mInput.SetPaused(true);
			DalviLin.mGame.mInput.Clear();
			mCharacter.ForceNanoCloudExit();
		}

		public override void Initialize()
		{
			// The swarm is centred on the centre of the hero's hurt-bounds box, not on its
			// position. The position is only used as the swarm's spawn point.
			RectangleF heroBounds = mCharacter.GetWorldHurtBounds().CreateBoundingRect();
			if (mCharacter is THIndra)
				mSwarmBounds = new RectangleF(heroBounds.Center.X - HUMAN_SWARM_WIDTH / 2.0f, heroBounds.Center.Y - HUMAN_SWARM_HEIGHT / 2.0f, HUMAN_SWARM_WIDTH, HUMAN_SWARM_HEIGHT);
			else
				mSwarmBounds = new RectangleF(heroBounds.Center.X - DRONE_SWARM_WIDTH / 2.0f, heroBounds.Center.Y - DRONE_SWARM_HEIGHT / 2.0f, DRONE_SWARM_WIDTH, DRONE_SWARM_HEIGHT);

			// Decide room change action.
			mRoomChangeAction = THRoomChangeAction.FADE_TO_BLACK_DURING_SWARM_LEAVE;
			mDoFade = true;

			DalviLin.mGame.GetCurrentSave();
			mCurrentRoomName = mCharacter.GetCurrentRoomName();
			mCurrentWorldName = mCharacter.GetCurrentWorldName();
			mCurrentWorldType = mCharacter.GetCurrentWorldType();

			// Destination is usually Outside.
			if (mCurrentWorldType == THWorldLayerType.Inside)
				mDestWorldType = THWorldLayerType.Outside;
			else
				mDestWorldType = mCurrentWorldType;

			// If we are traveling to a save station within the same room (like Chapraal),
			// we should stay in the same room.
			if (mCurrentRoomName == mDestRoomName && mCurrentWorldType == mDestWorldType)
			{
				// Travelling to another save point in the same room and world keeps the room
				// loaded. The camera is detached so SWARM_LEAVES can move it with SetPosition, and
				// no fade is used.
				mRoomChangeAction = THRoomChangeAction.STAY_IN_ROOM;
				DalviLin.GetGameplay().GetCamera().Detach();
				mDoFade = false;
			}

			// So you can't gain nano bar by dying while swarming.
			mSourceRoom.OnHeroDied();

			// Pause everything in the room except:
			//   Swarm updates (obviously),
			//   Creature updates (to soothe them),
			//   Special stuff like Shadow Fist.
			mSourceRoom.SetFullyPaused(true);

			// Only FADE_TO_BLACK_BEFORE_SWARM_SWIRL starts with a brightness fade. The other
			// actions spawn the swarm at once and begin the 30-frame emerge.
			if (mRoomChangeAction == THRoomChangeAction.FADE_TO_BLACK_BEFORE_SWARM_SWIRL)
			{
				mSubState = THFastTravelSubState.FADE_OUT;
				mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1.0f);
			}
			else
			{
				BeginSwarmRise();
				mSubState = THFastTravelSubState.SWARM_EMERGES;
			}

			// Make sure destination is not in a TileMap without changing room.
			RectangleF roomBounds = mSourceRoom.GetPixelBoundsF();
			// An out-of-room destination is moved onto the line from the swarm centre to the point
			// where the ray from the destination meets the room bounds, then pushed 32 units past
			// that point. For example, a swarm centre at (100,100) with that point at (500,100)
			// gives a destination of (532,100). If the ray misses, the destination is left
			// unchanged.
			if (!roomBounds.Contains(mDestPos))
			{
				THRay primaryRay = new THRay(mDestPos, mSwarmBounds.Center);
				Vector2 intersectPoint;
				float? distance = primaryRay.Intersects(roomBounds, false, out intersectPoint);

				if (distance.HasValue)
				{
					Vector2 displacement = mDestPos + primaryRay.mDirection * distance.Value - mSwarmBounds.Center;
					float displacementLength = displacement.Length();
					Vector2 displacementDirection = displacement / displacementLength;

					mDestPos = mSwarmBounds.Center + displacementDirection * (displacementLength + DRONE_SWARM_HEIGHT);
				}
			}
			
			base.Initialize();
		}

		/// <summary>
		/// Called from Initialize or at the end of FADE_OUT. Spawn position is the hero, centre is
		/// the swarm rectangle and orbit radius is 40–50% of its width (19.2–24 for a drone). A
		/// source lerp of 1 puts particles at the hero so SWARM_EMERGES can pull them out. The buzz
		/// starts at volume 0 and the effect colour amounts are zeroed. The 30-frame emerge
		/// countdown is armed and the hero is hidden.
		/// </summary>
		void BeginSwarmRise()
		{
			DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();

			// Spawn in.
			mSwarm = mCharacter.GetSpawnSwarm();
			mSwarm.Spawn();
			mSwarmPlugin = new THSphericalSwarmPlugin(mSwarm, SWARM_LEAVE_DURATION, 0.75f);
			mSwarmPlugin.SetSpawnPosition(mCharacter.GetPosition());
			mSwarmPlugin.SetPosition(mSwarmBounds.Center);
			mSwarmPlugin.SetMaxRadius(mSwarmBounds.Width * 0.5f);
			mSwarmPlugin.SetMinRadius(mSwarmBounds.Width * 0.4f);
			mSwarmPlugin.SetLerpToSourceAmount(1.0f, 0.5f);

			// Swarm buzz sound.
			DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0.0f);
			DalviLin.mGame.mAudio.mInsectBuzzSound.Play(mSwarmBounds.Center);
			DalviLin.mGame.mAudio.mInsectBuzzSound.Resume();

			// Swarms can be deleted between levels after the next line.
			// Make sure immediate children don't have to do that.
			mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);

			Effect fastTravelEffect = DalviLin.GetGameplay().GetIndraEffect();
			THGraphics.SetEffectParameter(fastTravelEffect, "SwarmStartColor", Color.White.ToVector4());
			THGraphics.SetEffectParameter(fastTravelEffect, "SwarmStartColorAmount", 0.0f);
			THGraphics.SetEffectParameter(fastTravelEffect, "SwarmEndColor", Color.White.ToVector4());
			THGraphics.SetEffectParameter(fastTravelEffect, "SwarmEndColorAmount", 0.0f);

			mFrameCount = SWARM_EMERGE_DURATION;

			mCharacter.SetVisible(false);
		}

		/// <summary>
		/// Returns true while the travel runs and false from the single SPAWN_FROM_SAVESTATION
		/// frame that hands control to the load state.
		/// </summary>
		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			mTotalElapsedFrames += elapsedFrames;

			switch (mSubState)
			{
				case THFastTravelSubState.FADE_OUT:
					mFrameCount += elapsedFrames;
					if (mFrameCount < FADE_OUT_DURATION)
					{
						float pct = mFrameCount / FADE_OUT_DURATION;
						mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1.0f - pct);
					}
					else
					{
						mSourceRoom.GetWorldLayer().SetPreDoorBrightness(0.0f);
						BeginSwarmRise();
						mSubState = THFastTravelSubState.SWARM_EMERGES;
					}
					break;
				case THFastTravelSubState.SWARM_EMERGES:
					{
						// Example: 15 frames into the 30-frame emerge, mFrameCount is 15.
						// Particles sit halfway between source and orbit, and buzz volume is 0.5 ×
						// 0.5 = 0.25, reaching its cap of 0.5 when the count hits zero.
						mFrameCount -= elapsedFrames;
						float toSourcePct = Math.Max(mFrameCount / SWARM_EMERGE_DURATION, 0.0f);
						mSwarmPlugin.SetLerpToSourceAmount(toSourcePct, 0.5f);

						// Increase swarm swirl sound.
						float swirlPct = 1.0f - Math.Max(mFrameCount / SWARM_EMERGE_DURATION, 0.0f);
						DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(swirlPct * 0.5f);

						if (mFrameCount <= 0.0f)
						{
							mFrameCount = SWARM_SWIRL_DURATION;
							mSubState = THFastTravelSubState.SWARM_SWIRLS;
						}
					}
					break;
				case THFastTravelSubState.SWARM_SWIRLS:
					// Holds the orbit for 15 frames. When staying in the room, it then gives the
					// camera 30 frames of position smoothing before the swarm drags it toward the
					// destination.
					mFrameCount -= elapsedFrames;
					if (mFrameCount <= 0.0f)
					{
						if (mRoomChangeAction == THRoomChangeAction.STAY_IN_ROOM)
							DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(SWARM_EMERGE_DURATION);

						DalviLin.mGame.mAudio.mNanogateLeaveSound.Play();
						// The leave stage reuses FADE_OUT_DURATION (90 frames) as its time limit.
						mFrameCount = FADE_OUT_DURATION;
						mSubState = THFastTravelSubState.SWARM_LEAVES;
					}
					break;
				case THFastTravelSubState.SWARM_LEAVES:
					{
						mFrameCount -= elapsedFrames;

						// Fade out swarm buzz.
						float buzzPct = Math.Max(mFrameCount / FADE_OUT_DURATION, 0.0f);
						DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(buzzPct * 0.5f);

						// Update direction.
						Vector2 dir = mDestPos - mSwarmBounds.Center;
						float distance = dir.Length();
						dir /= distance;

						// Update speed.
						float targetAccel = TARGET_ACCELERATION;
						float realMaxSpeed = TARGET_MAX_SPEED;
						if (mSourceRoom.IsIndraApocalypse())
						{
							targetAccel *= 0.5f;
							realMaxSpeed *= 0.5f;
						}

						// At one frame per step, speed climbs 0.5 per frame and reaches 8 after 16
						// frames, having covered 68 units. After that it adds 8 per frame, so
						// about 660 units in the 90 frames. A farther destination ends the stage
						// on the timer before progress reaches 1.
						mSwarmTargetSpeed += targetAccel * elapsedFrames;
						if (mSwarmTargetSpeed > realMaxSpeed)
							mSwarmTargetSpeed = realMaxSpeed;

						// Update distance along path.
						mSwarmDistanceCovered += mSwarmTargetSpeed * elapsedFrames;
						if (mSwarmDistanceCovered > distance)
							mSwarmDistanceCovered = distance;

						// Update location.
						Vector2 pos = mSwarmBounds.Center + dir * mSwarmDistanceCovered;

						// Progress is the fraction of the path covered, 0 to 1. It also sets how
						// strongly the plugin pulls particles toward the moving target.
						float progress = mSwarmDistanceCovered / distance;
						mSwarmPlugin.SetTargetPosition(pos);
						mSwarmPlugin.SetLerpToTargetAmount(progress, 0.5f);

						// Update swarm location sound.
						Vector2 currentPos = Vector2.Lerp(mSwarmBounds.Center, pos, progress);
						DalviLin.mGame.mAudio.mInsectBuzzSound.SetPosition(currentPos);

						// Update camera position.
						if (mRoomChangeAction == THRoomChangeAction.STAY_IN_ROOM)
						{
							// Camera location is last smoothly so the camera follows us smothly.
							DalviLin.GetGameplay().GetCamera().SetPosition(pos);
						}
						// Black before leaving.
						else if (mRoomChangeAction == THRoomChangeAction.FADE_TO_BLACK_DURING_SWARM_LEAVE)
						{
							// Brightness is whichever is smaller: the fraction of time left or the
							// fraction of path left. With 45 of 90 frames left and progress 0.8,
							// it is min(0.5, 0.2) = 0.2.
							float fadeOutPct = mFrameCount / FADE_OUT_DURATION;
							float fadeOutDistancePct = 1.0f - progress;
							float fadeOutAmount = Math.Min(fadeOutPct, fadeOutDistancePct);
							mSourceRoom.GetWorldLayer().SetPreDoorBrightness(fadeOutAmount);
						}

						// Ends when either the 90 frames run out or the destination is reached.
						if (mFrameCount <= 0.0f || progress >= 1.0f)
							mSubState = THFastTravelSubState.SPAWN_FROM_SAVESTATION;
					}
					break;
				case THFastTravelSubState.SPAWN_FROM_SAVESTATION:
					{
						if (mDoFade)
							mSourceRoom.GetWorldLayer().SetPreDoorBrightness(0.0f);

						// Clean up sound/swarm effects.
						mSwarm.Clear();
						mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);
						DalviLin.mGame.mAudio.mInsectBuzzSound.FadeOut();

						// Reset gameplay state.
						DalviLin.mGraphics.SetRenderTargetScale(1.0f);
						DalviLin.GetGameplay().mCamera.SetScreenScale(1.0f);

						mCharacter.SetGroundNPC(null);
						// Remove from old room AFTER swarm is over.
						mSourceRoom.RemoveHero(mCharacter);
						
						// Load destination room.
						THRoom destRoom;
						// SetWorldLayer loads the destination layer and room and returns it. The
						// same-room path instead reuses the source room and lifts the full pause
						// set in Initialize.
						if (mRoomChangeAction != THRoomChangeAction.STAY_IN_ROOM)
						{
							THDebug.Print("THFastTravelState:Update(), loading new room.");
							destRoom = DalviLin.GetGameplay().SetWorldLayer(mCharacter, mDestWorldType, mDestRoomName);
						}
						else
						{
							destRoom = mSourceRoom;
							mSourceRoom.SetFullyPaused(false);
						}

						DalviLin.mGame.mAudio.SetMusicVolume(1.0f);

						string destSavePoint = mDestSavePoint;
						// The hero is placed at the bottom centre of the named save station's
						// collision box, cast to THApocalypseSaveStation.
						RectangleF bounds = (destRoom.GetSaveStation(destSavePoint) as THApocalypseSaveStation).GetWorldCollisionBounds().CreateBoundingRect();
						Vector2 loc = bounds.GetBottomCenter();
						mCharacter.SetPosition(loc);

						DalviLin.mGame.GetCurrentSave().RestoreHitPoints();

						// The final flag tells the load state whether this travel stayed in the
						// same room. The hero is paused again because the pushed state takes over
						// from here.
						DalviLin.mGame.AddUIState(new THApocalypseSaveStationLoadState(mCharacter, destSavePoint, null, false, mRoomChangeAction == THRoomChangeAction.STAY_IN_ROOM));
						mCharacter.SetPaused(true);
						mCharacter.SetInputPaused(true);
						return false;
					}
			}

			return true;
		}

		/// <summary>
		/// Draws the hero through the gameplay camera with the Indra effect, whose swarm colour
		/// parameters BeginSwarmRise zeroed, then lets the base state finish.
		/// </summary>
		public override RenderTarget2D Draw(SpriteBatch spriteBatch)
		{
			THCamera camera = DalviLin.GetGameplay().GetCamera();
			mCharacter.Draw(spriteBatch, camera, DalviLin.GetGameplay().GetIndraEffect());

			return base.Draw(spriteBatch);
		}
	}
}
