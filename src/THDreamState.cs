/*
 * Runs the scripted sequence after the manta boss fight as a frame-driven state machine. It waits
 * out an optional defeat dialogue, collapses Indra, sends a repair drone to her, fades to black,
 * plays the dream dialogue, then moves to the Ophelia room and pans the camera down onto Indra as
 * she wakes. Each sub-state counts elapsed frames in mFrameCount, and the next state reloads that
 * counter before switching. Draw pushes mBrightness to the screen every frame.
 * THDummyCutsceneState is a cutscene that only records its key point and ends on its first update.
 */
namespace WelveRex
{
	internal class THDreamState : DalviLinState
	{
		/// <summary>
		/// Sub-states in the order Update walks through them. No branch skips a step or goes back.
		/// </summary>
		private enum THDreamSubState
		{
			WAIT_FOR_BOSS_TO_EXPLODE,
			TRACE_COLLAPSES,
			DRONE_ENTERS,
			DRONE_PAUSES,
			FADE_OUT,
			PAUSE_BEFORE_DREAM_CUTSCENE,
			WAIT_FOR_DREAM_CUTSCENE_TO_END,
			CAMERA_PANS_DOWN,
			TRACE_WAKEUP
		}

		private const float TRACE_COLLAPSES_DURATION = 180f;

		private const float DRONE_PAUSES_DURATION = 60f;

		private const float FADE_OUT_DURATION = 120f;

		private const float BOSS_EXPLODE_DURATION = 120f;

		private const float PAUSE_BEFORE_DREAM_DURATION = 60f;

		private const float PAN_DOWN_DURATION = 360f;

		private const float FADE_IN_DURATION = 90f;

		/// <summary>
		/// The room the fight happened in. Only its bounds are used, to place the drone.
		/// </summary>
		private THRoom mSourceRoom;

		private THIndra mIndra;

		private THRepairDrone mDrone;

		private THDreamState.THDreamSubState mSubState;

		public float mFadeDuration = 30f;

		private float mFrameCount;

		private float mTotalElapsedFrames;

		private Microsoft.Xna.Framework.Vector2 mCameraStartPos;

		private Microsoft.Xna.Framework.Vector2 mCameraTargetPos;

		private THCutsceneState mCutscene;

		/// <summary>
		/// Screen brightness that Draw applies every frame. 1 is full brightness and 0 is black.
		/// </summary>
		public float mBrightness = 1f;

		public THDreamState(THRoom sourceRoom, THIndra character)
		{
			this.mSourceRoom = sourceRoom;
			this.mIndra = character;
			// Input is locked when the state is built, so the player cannot act before Initialize
			// runs.
			character.SetInputPaused(true);
		}

		public override void Initialize()
		{
			this.mSubState = THDreamState.THDreamSubState.WAIT_FOR_BOSS_TO_EXPLODE;
			// The boss gets 120 frames to explode. This countdown only starts once the defeat
			// dialogue, if any, has finished.
			this.mFrameCount = 120f;
			base.Initialize();
			// The defeat dialogue is queued only on the first completion. On later runs mCutscene
			// stays null, and the wait below relies on that null check.
			if (!DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_MantaBossDefeat"))
			{
				this.mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_MantaBossDefeat", DalviLin.GetGameplay().GetContent(), null);
				DalviLin.mGame.AddUIState(this.mCutscene);
			}
		}

		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			this.mTotalElapsedFrames += elapsedFrames;
			switch (this.mSubState)
			{
			case THDreamState.THDreamSubState.WAIT_FOR_BOSS_TO_EXPLODE:
				if (this.mCutscene != null && !this.mCutscene.IsFinished())
				{
					break;
				}
				// For example, at one frame per update, 120 updates pass after the dialogue before
				// Indra collapses.
				this.mFrameCount -= elapsedFrames;
				if (this.mFrameCount <= 0f)
				{
					this.mCutscene = null;
					this.mIndra.mSprite.PlayAnimation("Death", true);
					this.mIndra.GetDeathSound().Play();
					this.mFrameCount = 180f;
					this.mSubState = THDreamState.THDreamSubState.TRACE_COLLAPSES;
				}
				break;
			case THDreamState.THDreamSubState.TRACE_COLLAPSES:
				this.mFrameCount -= elapsedFrames;
				if (this.mFrameCount <= 0f)
				{
					// The drone spawns 32 pixels right of the source room's left edge and 64 above
					// its bottom. It is then added to whatever room is current.
					Microsoft.Xna.Framework.Vector2 position = new Microsoft.Xna.Framework.Vector2((float)(this.mSourceRoom.GetPixelBounds().Left + 32), (float)(this.mSourceRoom.GetPixelBounds().Bottom - 64));
					THMapObject mapObject = new THMapObject();
					this.mDrone = (THRepairDrone)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetCurrentWorldLayer().GetContent(), mapObject, "RepairDrone", position, false, false);
					DalviLin.GetGameplay().GetCurrentRoom().AddNPC(this.mDrone);
					this.mDrone.HeadForIndra();
					// Indra is frozen while the drone flies in, so the distance test below
					// measures against a position that does not move.
					this.mIndra.SetPaused(true);
					this.mIndra.SetInputPaused(true);
					this.mSubState = THDreamState.THDreamSubState.DRONE_ENTERS;
				}
				break;
			case THDreamState.THDreamSubState.DRONE_ENTERS:
				// This step has no timer. It waits only for the drone to come within 32 units of
				// Indra.
				if ((this.mDrone.GetPosition() - this.mIndra.GetPosition()).Length() < 32f)
				{
					this.mFrameCount = 60f;
					this.mSubState = THDreamState.THDreamSubState.DRONE_PAUSES;
				}
				break;
			case THDreamState.THDreamSubState.DRONE_PAUSES:
				this.mFrameCount -= elapsedFrames;
				if (this.mFrameCount <= 0f)
				{
					// The counter is reset to 0 because FADE_OUT counts upward from zero.
					this.mFrameCount = 0f;
					this.mSubState = THDreamState.THDreamSubState.FADE_OUT;
				}
				break;
			case THDreamState.THDreamSubState.FADE_OUT:
				this.mFrameCount += elapsedFrames;
				if (this.mFrameCount < 120f)
				{
					// A linear fade over 120 frames. For example, at 60 frames the ratio is 0.5
					// and the brightness is 0.5.
					float fadeRatio = this.mFrameCount / 120f;
					this.mBrightness = 1f - fadeRatio;
				}
				else
				{
					// At full black the hallucination amount is cleared, the music is muted and
					// the song is stopped before the pause.
					DalviLin.mGame.GetCurrentSave().mHallucinationAmount = 0f;
					this.mBrightness = 0f;
					DalviLin.mGame.mAudio.SetMusicVolume(0f);
					this.mFrameCount = 60f;
					this.mSubState = THDreamState.THDreamSubState.PAUSE_BEFORE_DREAM_CUTSCENE;
					DalviLin.mGame.mAudio.StopSong();
				}
				break;
			case THDreamState.THDreamSubState.PAUSE_BEFORE_DREAM_CUTSCENE:
				this.mFrameCount -= elapsedFrames;
				if (this.mFrameCount <= 0f)
				{
					DalviLin.mGame.GetCurrentSave().AddKeyPoint("FeverDream");
					this.mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_Dream", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(this.mCutscene);
					this.mSubState = THDreamState.THDreamSubState.WAIT_FOR_DREAM_CUTSCENE_TO_END;
				}
				break;
			case THDreamState.THDreamSubState.WAIT_FOR_DREAM_CUTSCENE_TO_END:
				// mCutscene was set in the previous step, so it is never null here.
				if (!this.mCutscene.IsFinished())
				{
					break;
				}
				this.mFrameCount = 0f;
				// Moves Indra into Area6's Ophelia room. The current room is read again afterwards
				// so the bounds belong to the new room.
				DalviLin.GetGameplay().SetWorldLayer(DalviLin.GetGameplay().GetIndra(), "Area6", "Ophelia");
				THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
				RectangleF floatBounds = (RectangleF)currentRoom.GetPixelBounds();
				DalviLin.GetGameplay().mCamera.Detach();
				// Indra is placed at the room's horizontal centre, 224 pixels above its bottom.
				// The WakeUp animation starts, but the sprite is paused so it stays held until the
				// pan ends.
				this.mIndra.SetPosition(new Microsoft.Xna.Framework.Vector2(floatBounds.Center.X, floatBounds.Bottom - 224f));
				this.mIndra.SetInputPaused(true);
				this.mIndra.mSprite.PlayAnimation("WakeUp", true);
				this.mIndra.mSprite.SetPaused(true);
				// The pan starts at the room's top centre, lowered by half the camera height. It
				// ends on Indra's follow point, clamped to the room so the final view stays inside
				// it.
				this.mCameraStartPos = floatBounds.GetTopCenter();
				this.mCameraStartPos.Y += DalviLin.GetGameplay().mCamera.GetSize().Y / 2f;
				Microsoft.Xna.Framework.Vector2 targetPosition = this.mIndra.GetPosition();
				targetPosition += this.mIndra.GetSprite().GetCameraFollowOffset();
				this.mCameraTargetPos = DalviLin.GetGameplay().mCamera.ClampToRoomPixels(targetPosition, currentRoom);
				this.mSubState = THDreamState.THDreamSubState.CAMERA_PANS_DOWN;
				break;
			case THDreamState.THDreamSubState.CAMERA_PANS_DOWN:
			{
				// Brightness comes from the frame count before this frame is added. It reaches 1
				// after 90 frames, while the pan runs for 360. For example, at 45 frames the
				// brightness is 0.5 and the pan is 0.125 of the way.
				this.mBrightness = Microsoft.Xna.Framework.MathHelper.Clamp(this.mFrameCount / 90f, 0f, 1f);
				Microsoft.Xna.Framework.Vector2 cameraPosition = DalviLin.GetGameplay().mCamera.GetPosition();
				this.mFrameCount += elapsedFrames;
				float amount = this.mFrameCount / 360f;
				if (amount >= 1f)
				{
					// When the pan ends, Indra's sprite and movement are released. The camera
					// snaps exactly to the target and goes back to following her, clamped to the
					// room.
					this.mIndra.mSprite.SetPaused(false);
					this.mIndra.SetPaused(false);
					DalviLin.GetGameplay().mCamera.SetPosition(this.mCameraTargetPos);
					DalviLin.GetGameplay().mCamera.Follow(this.mIndra.GetSprite());
					DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
					this.mSubState = THDreamState.THDreamSubState.TRACE_WAKEUP;
				}
				else
				{
					Microsoft.Xna.Framework.Vector2 panPosition;
					// SmoothStep eases the camera in and out, so it moves slowly near both ends of
					// the pan.
					Microsoft.Xna.Framework.Vector2.SmoothStep(ref this.mCameraStartPos, ref this.mCameraTargetPos, amount, out panPosition);
					DalviLin.GetGameplay().mCamera.SetPosition(panPosition);
				}
				break;
			}
			case THDreamState.THDreamSubState.TRACE_WAKEUP:
				// This waits for the unpaused WakeUp animation to finish. It then plays Hatch,
				// queues Idle and opens the Ophelia dialogue. This is the only branch that returns
				// false.
				if (this.mIndra.mSprite.IsFinished())
				{
					this.mIndra.mSprite.PlayAnimation("Hatch", true);
					this.mIndra.mSprite.QueueAnimation("Idle", 0);
					this.mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_MeetOphelia", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(this.mCutscene);
					return false;
				}
				break;
			}
			return true;
		}

		public override Microsoft.Xna.Framework.Graphics.RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
		{
			Microsoft.Xna.Framework.Rectangle rectangle = new Microsoft.Xna.Framework.Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
			// Any value of 1 or above is sent as exactly 1.
			if (this.mBrightness < 1f)
			{
				DalviLin.mGraphics.SetScreenBrightness(this.mBrightness);
			}
			else
			{
				DalviLin.mGraphics.SetScreenBrightness(1f);
			}
			DalviLin.GetGameplay().GetCamera();
			return base.Draw(spriteBatch);
		}
	}
	internal class THDummyCutsceneState : THCutsceneState
	{
		public THDummyCutsceneState(THCutsceneData custceneData, Microsoft.Xna.Framework.Content.ContentManager content, DalviLinState nextState) : base(custceneData, content, nextState)
		{
		}

		/// <summary>
		/// Only the cutscene's name is recorded as a completed key point. No content is set up.
		/// </summary>
		public override void Initialize()
		{
			DalviLin.mGame.GetCurrentSave().AddKeyPoint(this.mCutsceneData.mName);
		}

		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			// The cutscene ends on its first update. Draw returns null, so nothing is ever drawn.
			base.EndCutscene();
			return false;
		}

		public override Microsoft.Xna.Framework.Graphics.RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
		{
			return null;
		}
	}
}
