/*
 * Runs the game's ending as a frame-driven state machine. A breach bomb's blast circle grows
 * outward from a fixed world point until it covers the whole camera view. The save then decides
 * the next step: restart the escape sequence, go straight to the final score, or play a wake-up
 * scene with two dialogues that ends in the credits. The helpers called at the end of the blast
 * reset shared graphics and gameplay settings and record best times and trophies. Update moves
 * through sub-states using mFrameCount, screen brightness and mBlackFadeAmount. Draw lays a black
 * overlay under the base drawing.
 */
namespace WelveRex
{
	[THFactory(typeof(THEndingState))]
	internal class THEndingState : DalviLinState
	{
		private enum THEndingSubState
		{
			BREACH_BOMB_EXPLODE,
			BREACH_BOMB_SHOCKWAVE,
			PAUSE1,
			WAIT_FOR_CUTSCENE0_TO_FINISH,
			PAUSE2,
			WAIT_FOR_CUTSCENE1_TO_FINISH,
			FADE_OUT1,
			PAUSE3,
			WAIT_FOR_CUTSCENE3_TO_FINISH,
			FADE_OUT2,
			LOAD_NEXT
		}

		/// <summary>
		/// World position of the bomb. The blast radius is measured from here in pixels.
		/// </summary>
		internal static Microsoft.Xna.Framework.Vector2 BREACH_BOMB_CENTER = new Microsoft.Xna.Framework.Vector2(19008f, 4464f);

		private THSwarmCoalesceState mSwarmCoalesceState;

		private THEndingState.THEndingSubState mSubState;

		private THCutsceneState mCutscene;

		private float mBlastRadius;

		private float mFrameCount;

		private float mFrameTotal;

		private THSoundEffect mRumbleSound;

		private THSoundEffect mBreachBombExplode;

		private THSoundEffect mBreachBombShockwaveSound;

		private THIndra mIndra;

		/// <summary>
		/// Opacity of the full-screen black overlay drawn by Draw. 0 draws nothing and 1 is solid
		/// black.
		/// </summary>
		public float mBlackFadeAmount;

		private const float SCREEN_WHITE_FADE_OUT_DURATION = 120f;

		private const float SCREEN_WHITE_FADE_IN_DURATION = 180f;

		private const float PAUSE1_DURATION = 120f;

		private const float PAUSE2_DURATION = 60f;

		private const float INDRA_WHITE_FADE_TICKS = 120f;

		private const float FADE_OUT_DURATION = 180f;

		private const float PAUSE3_DURATION = 60f;

		private const float RISE_DURATION = 15f;

		private const float SPIN_DURATION = 15f;

		private const float COALESCE_DURATION = 180f;

		private const float SPAWN_WIDTH = 6f;

		private const float SPAWN_HEIGHT = 1f;

		private const float SWARM_WIDTH = 64f;

		private const float SWARM_TOP = 64f;

		private const float BREACH_BOMB_SHOCKWAVE_DELAY = 60f;

		private const float BREACH_BOMB_SPEED = 3f;

		private const float CORE_END = 384f;

		/// <summary>
		/// Registers Create under the name "EndingState" so the state factory can build this state.
		/// Create ignores the content manager it is given.
		/// </summary>
		public static void AddToFactory()
		{
			DalviLinStateFactory.AddDelegate("EndingState", new DalviLinStateCreationDelegate(THEndingState.Create));
		}

		public static DalviLinState Create(Microsoft.Xna.Framework.Content.ContentManager content)
		{
			return new THEndingState();
		}

		public THEndingState()
		{
			// Hero input is locked as soon as the state is constructed. Only RestartEscapeSequence
			// unlocks it again.
			DalviLin.GetGameplay().GetHero().SetInputPaused(true);
		}

		public override void Initialize()
		{
			this.mFrameCount = 0f;
			// A value of -1 is passed here to turn off the escape countdown while the ending
			// plays.
			DalviLin.GetGameplay().SetCountDownFrames(-1f);
			THHero hero = DalviLin.GetGameplay().GetHero();
			if (hero.GetStateType() == THHeroStates.NANOCLOUD)
			{
				hero.ForceNanoCloudCoalesce();
			}
			this.mSubState = THEndingState.THEndingSubState.BREACH_BOMB_EXPLODE;
			this.mRumbleSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionRumble");
			this.mRumbleSound.Play();
			this.mBreachBombExplode = DalviLin.mGame.mAudio.CreateSoundEffect("BreachBombExplode");
			this.mBreachBombShockwaveSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachBombShockwave");
			this.mBreachBombExplode.Play();
			RectangleF floatBounds = DalviLin.GetGameplay().GetCamera().GetFloatBounds();
			// For example, a 640x360 view has a diagonal of about 734.4, so halfDiagonal is about
			// 367.2.
			float halfDiagonal = floatBounds.Size.Length() * 0.5f;
			float bombDistance = (floatBounds.Center - THEndingState.BREACH_BOMB_CENTER).Length();
			// The blast starts at once if the bomb is within one full view diagonal of the view
			// centre. Otherwise it waits 60 frames in BREACH_BOMB_EXPLODE. In that case the radius
			// starts at bombDistance minus halfDiagonal, so the circle begins just short of the
			// view. For example, at a distance of 2000 it starts near 1632.8.
			if (bombDistance < halfDiagonal * 2f)
			{
				this.mBlastRadius = 16f;
				this.mBreachBombShockwaveSound.Play();
				DalviLin.GetGameplay().GetCamera().StartShake(3f, 3f, -1f);
				this.mSubState = THEndingState.THEndingSubState.BREACH_BOMB_SHOCKWAVE;
			}
			else
			{
				this.mBlastRadius = bombDistance - halfDiagonal;
				this.mSubState = THEndingState.THEndingSubState.BREACH_BOMB_EXPLODE;
			}
			DalviLin.mGame.mAudio.StopSong();
			DalviLin.GetGameplay().SetIsEscapeSequence(false);
			base.Initialize();
		}

		private void UpdateSettings()
		{
			THSaveData currentSave = DalviLin.mGame.GetCurrentSave();
			THSettingsData settingsData = DalviLin.mGame.GetSettingsData();
			if (currentSave.mIsSpeedRun && !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Speedrunner))
			{
				DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Speedrunner);
			}
			settingsData.mLastEffectiveTimeFrames = currentSave.mEffectiveFrames;
			// A stored best of 0 is treated as no best yet. Otherwise only a lower frame count
			// replaces it.
			if (settingsData.mBestEffectiveTimeFrames == 0.0 || currentSave.mEffectiveFrames < settingsData.mBestEffectiveTimeFrames)
			{
				settingsData.mBestEffectiveTimeFrames = currentSave.mEffectiveFrames;
			}
			DalviLin.mGame.GetSaveManager().SaveObject(settingsData, "Settings.xml");
			// Pacifist is unlocked only if none of the seven listed boss names is completed in
			// this save.
			if (!currentSave.IsCompleted("BullDrone") && !currentSave.IsCompleted("Roborb") && !currentSave.IsCompleted("SerpentDrone") && !currentSave.IsCompleted("ProtoXedur") && !currentSave.IsCompleted("Robopede") && !currentSave.IsCompleted("SkyDrone") && !currentSave.IsCompleted("HunterDrone") && !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Pacifist))
			{
				DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Pacifist);
			}
		}

		private void LoadWakeupSequence()
		{
			// LoadWakeupSequence and LoadFinalScoreState share this reset block. It restores
			// health, turns off emergency lighting, clears the blast circle, covers the screen in
			// black, records settings and hides the HUD.
			DalviLin.mGame.GetCurrentSave().RestoreHitPoints();
			DalviLin.GetGameplay().SetUseEmergencyLighting(false);
			DalviLin.mGraphics.SetBreachBombRadius(0f);
			this.mBlackFadeAmount = 1f;
			this.UpdateSettings();
			DalviLin.GetGameplay().GetHUD().SetVisible(false);
			THWorldLayer currentWorldLayer = DalviLin.GetGameplay().GetCurrentWorldLayer();
			this.mIndra = DalviLin.GetGameplay().GetIndra();
			this.mIndra.SetVisible(true);
			DalviLin.GetGameplay().GetDrone().SetVisible(false);
			// Indra becomes the hero here and the drone is hidden. mIndra is assigned only here,
			// so the later sub-states that use it are reached only through this path.
			DalviLin.GetGameplay().SetHero(this.mIndra);
			DalviLin.GetGameplay().GetCamera().Follow(this.mIndra.GetSprite());
			string roomName = "DamagedEscapeShaft";
			// The room's sleeping-Indra NPC is hidden, and the real Indra takes its place and
			// plays the Dead pose.
			THNPC sleepingIndra = DalviLin.GetGameplay().LoadRoom(currentWorldLayer, this.mIndra, roomName).GetNPC("IndraSleeping");
			sleepingIndra.GetSprite().SetVisible(false);
			this.mIndra.GetSprite().PlayAnimation("Dead", true);
			this.mIndra.SetPosition(sleepingIndra.GetPosition());
			this.mIndra.SetFacing(THFacingDirs.Left);
			this.mFrameCount = 0f;
			this.mSubState = THEndingState.THEndingSubState.PAUSE1;
			DalviLin.GetGameplay().GetCamera().EndShake();
			this.mRumbleSound.Stop();
		}

		private void LoadFinalScoreState()
		{
			DalviLin.mGame.GetCurrentSave().RestoreHitPoints();
			DalviLin.GetGameplay().SetUseEmergencyLighting(false);
			DalviLin.mGraphics.SetBreachBombRadius(0f);
			this.mBlackFadeAmount = 1f;
			this.UpdateSettings();
			DalviLin.GetGameplay().GetHUD().SetVisible(false);
			this.mFrameCount = 0f;
			// This skips every dialogue step and jumps to LOAD_NEXT with the screen already black.
			this.mSubState = THEndingState.THEndingSubState.LOAD_NEXT;
			DalviLin.mGraphics.SetScreenBrightness(0f);
			DalviLin.GetGameplay().GetCamera().EndShake();
			this.mRumbleSound.Stop();
		}

		private void RestartEscapeSequence()
		{
			DalviLin.mGame.GetCurrentSave().AddKeyPoint("Amashilama");
			DalviLin.GetGameplay().SetIsFinalBattle(true);
			DalviLin.GetGameplay().SetUseEmergencyLighting(true);
			DalviLin.GetGameplay().SetIsEscapeSequence(true);
			// The escape timer restarts at 3600 frames. The hero is taken back to the bomb, and
			// both Meridian power switches are turned off if the save has them.
			DalviLin.GetGameplay().SetCountDownFrames(3600f);
			DalviLin.GetGameplay().GetCamera().EndShake();
			this.mBreachBombShockwaveSound.Stop();
			this.mRumbleSound.Stop();
			DalviLin.mGraphics.SetBreachBombRadius(0f);
			THWorldLayer currentWorldLayer = DalviLin.GetGameplay().GetCurrentWorldLayer();
			string roomName = "MeridianPortal";
			THRoom portalRoom = null;
			// The portal room is loaded only when the hero is not already in it.
			if (DalviLin.GetGameplay().GetCurrentRoom().GetName() != roomName)
			{
				portalRoom = DalviLin.GetGameplay().LoadRoom(currentWorldLayer, DalviLin.GetGameplay().GetHero(), roomName);
			}
			else
			{
				portalRoom = DalviLin.GetGameplay().GetCurrentRoom();
			}
			THNPC nuke = portalRoom.GetNPC("Nuke");
			DalviLin.GetGameplay().GetHero().SetPosition(nuke.GetPosition());
			THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData("MeridianEscapePower");
			if (switchData != null)
			{
				switchData.mOnOff = false;
			}
			switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData("MeridianSealPower");
			if (switchData != null)
			{
				switchData.mOnOff = false;
			}
			DalviLin.mGame.mAudio.PlaySong("AV2_11Battle", true, 0f, 0f);
			DalviLin.GetGameplay().GetHero().SetInputPaused(false);
		}

		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			// While gameplay is paused the state does nothing, so no timers advance.
			if (DalviLin.mGame.GetGameplayPaused())
			{
				return true;
			}
			THSaveData currentSave = DalviLin.mGame.GetCurrentSave();
			switch (this.mSubState)
			{
			case THEndingState.THEndingSubState.BREACH_BOMB_EXPLODE:
				this.mFrameCount += elapsedFrames;
				if (this.mFrameCount >= 60f)
				{
					this.mBreachBombShockwaveSound.Play();
					DalviLin.GetGameplay().GetCamera().StartShake(3f, 3f, -1f);
					this.mSubState = THEndingState.THEndingSubState.BREACH_BOMB_SHOCKWAVE;
				}
				break;
			case THEndingState.THEndingSubState.BREACH_BOMB_SHOCKWAVE:
			{
				// The blast grows 3 pixels per frame. The first 384 pixels count as the core and
				// are subtracted before the coverage test.
				this.mBlastRadius += elapsedFrames * 3f;
				float radiusPastCore = this.mBlastRadius - 384f;
				RectangleF cameraBounds = DalviLin.GetGameplay().GetCamera().GetFloatBounds();
				float halfDiagonal = cameraBounds.Size.Length() * 0.5f;
				float bombDistance = (cameraBounds.Center - THEndingState.BREACH_BOMB_CENTER).Length();
				// The blast is done when the radius beyond the core reaches the far corner of the
				// view. For example, at a distance of 2000 with halfDiagonal 367.2, the radius
				// must pass 2751.2. Starting from 1632.8, that takes about 373 frames.
				if (radiusPastCore > bombDistance + halfDiagonal)
				{
					// Without the Safety key point the escape restarts and this state returns
					// false. With it, a speed run or a NANO avatar goes to the final score, and
					// any other save gets the wake-up scenes.
					if (currentSave.IsCompleted("Safety"))
					{
						if (currentSave.mIsSpeedRun || currentSave.GetAvatarState() == THAvatarState.NANO)
						{
							this.LoadFinalScoreState();
						}
						else
						{
							this.LoadWakeupSequence();
						}
					}
					else
					{
						this.RestartEscapeSequence();
						return false;
					}
				}
				else
				{
					DalviLin.mGraphics.SetBreachBombRadius(this.mBlastRadius);
				}
				break;
			}
			case THEndingState.THEndingSubState.PAUSE1:
				this.mFrameCount += elapsedFrames;
				if (this.mFrameCount >= 120f)
				{
					this.mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_EndingDamu0", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(this.mCutscene);
					this.mSubState = THEndingState.THEndingSubState.WAIT_FOR_CUTSCENE0_TO_FINISH;
				}
				break;
			case THEndingState.THEndingSubState.WAIT_FOR_CUTSCENE0_TO_FINISH:
				if (this.mCutscene.IsFinished())
				{
					this.mFrameCount = 0f;
					this.mSubState = THEndingState.THEndingSubState.PAUSE2;
				}
				break;
			case THEndingState.THEndingSubState.PAUSE2:
				this.mFrameCount += elapsedFrames;
				if (this.mFrameCount >= 60f)
				{
					DalviLin.GetGameplay().GetCamera().Detach();
					this.mFrameCount = 0f;
					this.mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_EndingDamu2", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(this.mCutscene);
					this.mSubState = THEndingState.THEndingSubState.WAIT_FOR_CUTSCENE1_TO_FINISH;
				}
				break;
			case THEndingState.THEndingSubState.WAIT_FOR_CUTSCENE1_TO_FINISH:
				// The black overlay fades from 1 to 0 over 180 frames while the second dialogue
				// plays. It stops at 0.
				this.mBlackFadeAmount -= elapsedFrames / 180f;
				if (this.mBlackFadeAmount <= 0f)
				{
					this.mBlackFadeAmount = 0f;
				}
				if (this.mCutscene.IsFinished())
				{
					this.mSubState = THEndingState.THEndingSubState.FADE_OUT1;
				}
				break;
			case THEndingState.THEndingSubState.FADE_OUT1:
			{
				// The fade starts from the current screen brightness, not from a stored value.
				// From 1 it reaches black in 180 frames.
				float brightness = DalviLin.mGraphics.GetScreenBrightness();
				brightness -= elapsedFrames / 180f;
				if (brightness <= 0f)
				{
					this.mBlackFadeAmount = 0f;
					brightness = 0f;
					this.mFrameCount = 0f;
					THWorldLayer currentWorldLayer = DalviLin.GetGameplay().GetCurrentWorldLayer();
					string levelName = "DrushkaRoomEnding";
					THRoom room = DalviLin.GetGameplay().LoadRoom(currentWorldLayer, this.mIndra, levelName);
					System.Collections.Generic.List<THGenericRegion> genericRegionsMatching = room.GetGenericRegionsMatching("DrushkaRoomSpawnPoint");
					// The room must contain at least one DrushkaRoomSpawnPoint region. Indra
					// stands at the bottom centre of the first one.
					this.mIndra.SetPosition(genericRegionsMatching[0].GetBounds().CreateBoundingRect().GetBottomCenter());
					this.mIndra.SetFacing(THFacingDirs.Right);
					DalviLin.GetGameplay().GetCamera().Follow(this.mIndra.GetSprite());
					this.mSubState = THEndingState.THEndingSubState.PAUSE3;
				}
				DalviLin.mGraphics.SetScreenBrightness(brightness);
				break;
			}
			case THEndingState.THEndingSubState.PAUSE3:
				this.mFrameCount += elapsedFrames;
				if (this.mFrameCount >= 60f)
				{
					this.mCutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_EndingDrushka", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(this.mCutscene);
					this.mSubState = THEndingState.THEndingSubState.WAIT_FOR_CUTSCENE3_TO_FINISH;
				}
				break;
			case THEndingState.THEndingSubState.WAIT_FOR_CUTSCENE3_TO_FINISH:
			{
				float brightness = DalviLin.mGraphics.GetScreenBrightness();
				// The screen fades back in over 180 frames while the Drushka dialogue runs, capped
				// at 1.
				brightness += elapsedFrames / 180f;
				if (brightness > 1f)
				{
					brightness = 1f;
				}
				DalviLin.mGraphics.SetScreenBrightness(brightness);
				if (this.mCutscene.IsFinished())
				{
					this.mSubState = THEndingState.THEndingSubState.FADE_OUT2;
				}
				break;
			}
			case THEndingState.THEndingSubState.FADE_OUT2:
			{
				float brightness = DalviLin.mGraphics.GetScreenBrightness();
				brightness -= elapsedFrames / 180f;
				if (brightness <= 0f)
				{
					brightness = 0f;
					this.mSubState = THEndingState.THEndingSubState.LOAD_NEXT;
				}
				DalviLin.mGraphics.SetScreenBrightness(brightness);
				break;
			}
			case THEndingState.THEndingSubState.LOAD_NEXT:
				// Speed runs and NANO avatars get the final score screen and other saves get the
				// credits. Both branches check the UI stack first so the screen is never added
				// twice, and both return false.
				if (currentSave.mIsSpeedRun || currentSave.GetAvatarState() == THAvatarState.NANO)
				{
					if (!DalviLin.mGame.GetUIStateManager().ContainsStateOfType(typeof(THFinalScoreState)))
					{
						DalviLinState state = new THFinalScoreState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, DalviLin.mGame.GetCurrentSave());
						DalviLin.mGame.AddUIState(state);
					}
					else
					{
						THDebug.PrintVerbose(THLogPriority.ERROR, "THEndingState.Update():  Attempted to add THFinalScoreState more than once!");
					}
				}
				else if (!DalviLin.mGame.GetUIStateManager().ContainsStateOfType(typeof(THCreditsState)))
				{
					DalviLinState state = new THCreditsState(DalviLin.mGraphics.GetDeviceManager(), DalviLin.mGame.mContent, DalviLin.mGame.GetCurrentSave());
					DalviLin.mGame.AddUIState(state);
				}
				else
				{
					THDebug.PrintVerbose(THLogPriority.ERROR, "THEndingState.Update():  Attempted to add THCreditsState more than once!");
				}
				return false;
			}
			return true;
		}

		public override Microsoft.Xna.Framework.Graphics.RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
		{
			Microsoft.Xna.Framework.Rectangle dEFAULT_BOUNDS = THGraphics.DEFAULT_BOUNDS;
			if (this.mBlackFadeAmount > 0f)
			{
				// Lerping from transparent black to opaque black scales only the alpha. With
				// non-premultiplied blending, 0.5 gives a roughly half-transparent black over the
				// whole default screen area.
				spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied, Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp, Microsoft.Xna.Framework.Graphics.DepthStencilState.None, Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone, null, null);
				Microsoft.Xna.Framework.Color black = Microsoft.Xna.Framework.Color.Black;
				black.A = 0;
				Microsoft.Xna.Framework.Color color = Microsoft.Xna.Framework.Color.Lerp(black, Microsoft.Xna.Framework.Color.Black, this.mBlackFadeAmount);
				spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), dEFAULT_BOUNDS, color);
				spriteBatch.End();
			}
			DalviLin.GetGameplay().GetCamera();
			return base.Draw(spriteBatch);
		}
	}
}
