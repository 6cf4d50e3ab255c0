/*
 * Runs a scripted cutscene as a game state, working through the cutscene data's event list in
 * order while drawing a background, global sprites and timed text to the UI buffer. Initialize
 * applies the cutscene's pause flags, builds parallax sets and sprites, then either waits out the
 * start delay or loads the first event. LoadNextEvent either builds an event that Update drives
 * until it reports false, or performs an instant action and moves on. mSubState, mEventIndex,
 * mPauseCounter and mCurrentEvent are shared across these paths, and EndCutscene undoes the pause
 * flags and marks the state finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	class THCutsceneState : DalviLinState
	{
		/// <summary>
		/// PAUSE counts mPauseCounter down and then loads the next event. DISPLAY_CURRENT_EVENT
		/// updates mCurrentEvent until it returns false. END finishes the cutscene on the next
		/// update.
		/// </summary>
		protected enum THCutsceneSubState
		{
			PAUSE,
			DISPLAY_CURRENT_EVENT,
			END,
		};

		/// <summary>
		/// Frames of pause inserted under PROMPT progression when the next event is a dialogue
		/// without mSkipBreather.
		/// </summary>
		public static float BREATHER_DURATION = 25.0f;
		protected ContentManager mContent;
		protected THCutsceneData mCutsceneData;
		private THMessageBox mConfirmBox;

		public THCamera mCamera;
		/// <summary>
		/// Index of the next event to load, not of mCurrentEvent; LoadNextEvent advances it after
		/// dispatching.
		/// </summary>
		private int mEventIndex;
		protected int mGlobalTextEventIndex;
		protected THCutsceneEvent mCurrentEvent;
		protected THCharacter mCurrentCharacter;
		protected THCharacter mOtherCharacter;  //Used to alter auto-facing behavior. If there's more than character, the new character should face the other one.
		private THCutsceneSubState mSubState;
		/// <summary>
		/// Stays null when the cutscene has no parallax XML, and dialogue events receive it as it
		/// is.
		/// </summary>
		protected Dictionary<string, THParallaxSet> mParallaxSetDictionary;
		protected List<THCutsceneSprite> mGlobalSprites;
		protected float mPauseCounter;
		protected float mGlobalAnimCounter;
		/// <summary>
		/// Text events that have started and are still updating; mGlobalTextEventIndex points at
		/// the next entry in the data to start.
		/// </summary>
		protected List<THTextEvent> mGlobalTextEvents = new List<THTextEvent>();
		/// <summary>
		/// Ghosts faded in by SetCharacter, which EndCutscene fades out again.
		/// </summary>
		protected List<THApocalypseGhost> mGhosts = new List<THApocalypseGhost>();
		/// <summary>
		/// Set by RequestEnd. The cutscene then stops at the next pause or when the current event
		/// finishes, and EndCutscene leaves the pause flags untouched.
		/// </summary>
		private bool mEndRequested;

		public THCutsceneState( THCutsceneData custceneData, Microsoft.Xna.Framework.Content.ContentManager content, DalviLinState nextState )
		{
			mCutsceneData = custceneData;
			mContent = content;
			mNextState = nextState;
		}

		public override void Initialize()
		{
			THDebug.PrintVerbose( THLogPriority.DEBUG, "Initializing CutsceneState" );
			// Other running cutscenes are ended before this one sets any state.
			if( mCutsceneData.mEndCurrentCutscenes ){
				DalviLin.mGame.GetUIStateManager().EndAllCutscenes();
			}
			if( !String.IsNullOrEmpty( mCutsceneData.mParallaxXML ) ) {
				THParallaxXML cutsceneParallax = (THParallaxXML)THXMLDataLoader.Deserialize( mCutsceneData.mParallaxXML, typeof( THParallaxXML ) );
				// Sets are keyed by name, so a repeated name keeps the last set.
				mParallaxSetDictionary = new Dictionary<string,THParallaxSet>();
				foreach( THParallaxSetData psd in cutsceneParallax.mBackgroundSets ){
					mParallaxSetDictionary[psd.mName] = THParallaxSet.Create( mContent, psd );
				}
			}
			mGlobalSprites = new List<THCutsceneSprite>();

			mCamera = new THCamera();
			mCamera.SetBounds( 432.0f, 240.0f );
			mCamera.SetPosition( 216.0f, 120.0f );

			// Outside gameplay these steps are skipped. When hero input is paused, the button
			// prompt is hidden and a nanocloud hero is forced to coalesce; EndCutscene shows the
			// prompt again.
			if( DalviLin.IsGameplay() ){
				THHero hero = DalviLin.GetGameplay().GetHero();
				DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused( mCutsceneData.mPauseRoomUpdate );
			    hero.SetPaused( mCutsceneData.mPauseHeroUpdate );
			    hero.SetInputPaused( mCutsceneData.mPauseHeroInput );
				if( mCutsceneData.mPauseHeroInput ){
					DalviLin.GetGameplay().GetButtonPrompt().SetVisible( false );
					if( hero.GetStateType() == THHeroStates.NANOCLOUD ){
						hero.ForceNanoCloudCoalesce();
					}
				}
				// The start key point is recorded only in gameplay with the editor closed, while
				// EndCutscene records the _COMPLETED key point in every case.
				if( !DalviLin.mGame.IsEditorOpen() ){
					DalviLin.mGame.GetCurrentSave().AddKeyPoint( mCutsceneData.mName );
				}
			}
			if( mCutsceneData.mGlobalSprites != null ){
				foreach( THCutsceneSpriteData spriteData in mCutsceneData.mGlobalSprites ){
                    // Each sprite sheet is loaded through this state's content manager, so
                    // Shutdown's Unload releases it.
                    THBaseSprite sprite = new THSprite(mContent, "Content/Art/Sprites/Packed/" + spriteData.mSpriteSheet);
					sprite.SetPosition( new Vector2( spriteData.mX, spriteData.mY ) );
					sprite.SetLockToBeat( spriteData.mLockToBeat );
					sprite.SetBeatOffset( spriteData.mBeatOffset );
					sprite.SetTimeStretch( spriteData.mTimeStretch );
					THCutsceneSprite global = new THCutsceneSprite( spriteData, sprite );
					mGlobalSprites.Add( global );
				}
			}

			mEventIndex = 0;
			// A positive start delay begins in PAUSE, whose countdown loads the first event;
			// otherwise the first event loads here.
			if( mCutsceneData.mDelay > 0.0f ){
				mPauseCounter = mCutsceneData.mDelay;
				mSubState = THCutsceneSubState.PAUSE;
			}
			else{
				LoadNextEvent();
			}
			base.Initialize();
		}

		/// <summary>
		/// Re-applies the cutscene's pause flags to the room and hero after something else has
		/// changed them.
		/// </summary>
		internal void OnPauseStateChanged()
		{
			if( DalviLin.IsGameplay() ){
				DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused( mCutsceneData.mPauseRoomUpdate );
				DalviLin.GetGameplay().GetHero().SetPaused( mCutsceneData.mPauseHeroUpdate );
				DalviLin.GetGameplay().GetHero().SetInputPaused( mCutsceneData.mPauseHeroInput );
			}
		}

		/// <summary>
		/// Looks up the name, falling back to the same name with Ghost appended. mOtherCharacter
		/// changes only when the speaker changes, becoming the previous speaker, so repeated lines
		/// by one speaker keep the same partner. A first speaker who is not the hero gets the hero
		/// as partner. A hidden ghost is faded in and recorded for EndCutscene.
		/// </summary>
		protected void SetCharacter( String character )
		{
			THCharacter previousCharacter = mCurrentCharacter;
			mCurrentCharacter = DalviLin.FindCharacter( character );
			if( mCurrentCharacter == null ){
				mCurrentCharacter = DalviLin.FindCharacter( character + "Ghost" );
			}
			if( mCurrentCharacter != previousCharacter ){
				if( mCurrentCharacter is THApocalypseGhost ){
					THApocalypseGhost ghost = (THApocalypseGhost)mCurrentCharacter;
					if( !ghost.GetVisible() ){
						ghost.FadeIn();
						mGhosts.Add( ghost );
					}
				}
				if( mCurrentCharacter != DalviLin.GetGameplay().GetHero() && previousCharacter == null ){
					previousCharacter = DalviLin.GetGameplay().GetHero();
				}
				mOtherCharacter = previousCharacter;
			}
		}

		/// <summary>
		/// Example: current at X 100 and other at X 200 makes the current one face right and the
		/// other face left, while equal X makes the current one face left. Nothing changes unless
		/// both are set and are different characters.
		/// </summary>
		internal void UpdateAutoFacing()
		{
			//Set characters to face each other automatically
			if( mCurrentCharacter != null && mOtherCharacter != null && mCurrentCharacter != mOtherCharacter ){
				if( mCurrentCharacter.GetPosition().X < mOtherCharacter.GetPosition().X ){
					mCurrentCharacter.SetFacing( THFacingDirs.Right );
					mOtherCharacter.SetFacing( THFacingDirs.Left );
				}
				else{
					mCurrentCharacter.SetFacing( THFacingDirs.Left );
					mOtherCharacter.SetFacing( THFacingDirs.Right );
				}
			}

		}

		/// <summary>
		/// Past the last event it switches to END without calling OnEventEnd, which EndCutscene
		/// calls instead. Otherwise the old event gets OnEventEnd, the speaker is set and the event
		/// is dispatched by type. Dialogue and movement enter DISPLAY_CURRENT_EVENT and pause
		/// enters PAUSE. Hide and animation events act at once and leave mSubState as it is, so
		/// Update's loop re-runs the current substate, which advances again if the old event still
		/// reports finished or the counter is still zero.
		/// </summary>
		internal void LoadNextEvent()
		{
			THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading next event." );
			if( mEventIndex >= mCutsceneData.mEvents.Count ){
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Going to END substate." );
				mSubState = THCutsceneSubState.END;
				return;
			}
			if( mCurrentEvent != null ){
				mCurrentEvent.OnEventEnd();
			}
			THCutsceneEventData eventData = mCutsceneData.mEvents[mEventIndex];
			SetCharacter( eventData.mCharacter );
			switch( eventData.mType ){
			case THCutsceneEventType.DIALOGUE:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading dialogue event." );
				LoadDialogueEvent( eventData as THCutsceneDialogueEventData );
				break;
			case THCutsceneEventType.CHAR_HIDE:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading char hide event." );
				LoadCharHideEvent( eventData );
				break;
			case THCutsceneEventType.CHAR_MOVEMENT:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading char movement event." );
				LoadCharMovementEvent( eventData as THCutsceneCharMovementEventData );
				break;
			case THCutsceneEventType.CHAR_PLAY_ANIM:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading char play anim event." );
				LoadCharPlayAnimEvent( eventData as THCutsceneCharAnimationEventData );
				break;
			case THCutsceneEventType.CHAR_QUEUE_ANIM:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading char queue anim event." );
				LoadCharQueueAnimEvent( eventData as THCutsceneCharAnimationEventData );
				break;
			case THCutsceneEventType.PAUSE:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading pause event." );
				LoadPauseEvent( eventData );
				break;
			// Music fade and hero kill load the following event by recursion: the index is
			// incremented first and the method returns, so the final increment is not applied
			// twice. The zeroed counter lets a PAUSE substate advance at once.
			case THCutsceneEventType.FADE_OUT_MUSIC:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Fading out music." );
				DalviLin.mGame.mAudio.FadeOutSong( eventData.mDuration );
				mPauseCounter = 0.0f;
				++mEventIndex;
				LoadNextEvent();
				return;
			case THCutsceneEventType.KILL_HERO:
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Killing Hero." );
				DalviLin.GetGameplay().GetHero().InstaKill();
				++mEventIndex;
				LoadNextEvent();
				return;
			}
			++mEventIndex;
		}

		/// <summary>
		/// The previous dialogue's parallax set name goes to the new event, and the old event is
		/// shut down before it is replaced. promptBreather is true only under PROMPT progression.
		/// </summary>
		internal virtual THCutsceneEvent LoadDialogueEvent( THCutsceneDialogueEventData eventData )
		{
			UpdateAutoFacing();
			bool promptBreather = mCutsceneData.mProgressionType == THCutsceneProgressionType.PROMPT;
			String lastParallaxSet = null;
			if( mCurrentEvent is THCutsceneDialogueEvent ){
				lastParallaxSet = ((THCutsceneDialogueEventData)(mCurrentEvent as THCutsceneDialogueEvent).GetEventData()).mParallaxSet;
			}
			if( mCurrentEvent != null ){
				mCurrentEvent.Shutdown();
			}
			mCurrentEvent = new THCutsceneDialogueEvent( this, eventData, mCutsceneData, mCurrentCharacter, mContent, mParallaxSetDictionary, lastParallaxSet, promptBreather );
			mSubState = THCutsceneSubState.DISPLAY_CURRENT_EVENT;
			return mCurrentEvent;
		}

		/// <summary>
		/// Toggles visibility, so one event type both hides and reveals the speaker; with no
		/// speaker it does nothing.
		/// </summary>
		internal virtual void LoadCharHideEvent( THCutsceneEventData eventData )
		{
			if( mCurrentCharacter != null ){
				mCurrentCharacter.SetVisible( !mCurrentCharacter.GetVisible() );
			}
		}

		internal virtual THCutsceneEvent LoadCharMovementEvent( THCutsceneCharMovementEventData eventData )
		{
			if( mCurrentEvent != null ){
				mCurrentEvent.Shutdown();
			}
			mCurrentEvent = new THCutsceneCharMovementEvent( eventData, mCutsceneData, mCurrentCharacter );
			mSubState = THCutsceneSubState.DISPLAY_CURRENT_EVENT;
			return mCurrentEvent;
		}

		internal void LoadPauseEvent( THCutsceneEventData pauseEvent )
		{
			// An open dialogue window is closed for the pause, but mCurrentEvent is kept and is
			// still drawn.
			if( mCurrentEvent is THCutsceneDialogueEvent && ((THCutsceneDialogueEvent)mCurrentEvent).IsWindowOpen() ){
				((THCutsceneDialogueEvent)mCurrentEvent).CloseWindow( false );
			}
			mPauseCounter = pauseEvent.mDuration;
			mSubState = THCutsceneSubState.PAUSE;
		}

		internal void LoadCharPlayAnimEvent( THCutsceneCharAnimationEventData eventData )
		{
			if( mCurrentCharacter != null ){
				THBaseSprite sprite = mCurrentCharacter.GetSprite();
				// Animation names the sprite lacks are skipped without error, and the queue
				// variant below does the same.
				if( sprite.HasAnimation( eventData.mCharacterAnim ) ){
					sprite.PlayAnimation( eventData.mCharacterAnim, true );
				}
			}
		}

		internal void LoadCharQueueAnimEvent( THCutsceneCharAnimationEventData eventData )
		{
			if( mCurrentCharacter != null ){
				THBaseSprite sprite = mCurrentCharacter.GetSprite();
				if( sprite.HasAnimation( eventData.mCharacterAnim ) ){
					sprite.QueueAnimation( eventData.mCharacterAnim, 0 );
				}
			}
		}

		/// <summary>
		/// Only flags the request and forwards it to the current event. Update does the actual
		/// ending: at once in PAUSE or END, or once the current event's Update returns false.
		/// </summary>
		internal virtual void RequestEnd()
		{
			if( mCurrentEvent != null ){
				mCurrentEvent.RequestEnd();
			}
			mEndRequested = true;
		}

		/// <summary>
		/// Pause flags are restored only when the cutscene runs to its end. The OnFinish flags take
		/// precedence, keeping input or updates paused after the cutscene.
		/// </summary>
		internal virtual void EndCutscene()
		{
			if( mCurrentEvent != null ){
				mCurrentEvent.OnEventEnd();
			}

			if( DalviLin.IsGameplay() && !mEndRequested ){
				if( mCutsceneData.mPauseRoomUpdate ){
					DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused( false );
				}
				if( mCutsceneData.mPauseHeroInputOnFinish ){
					DalviLin.GetGameplay().GetHero().SetInputPaused( true );
				}
				else if( mCutsceneData.mPauseHeroInput ){
					DalviLin.GetGameplay().GetHero().SetInputPaused( false );
					DalviLin.GetGameplay().GetButtonPrompt().SetVisible( true );
				}
				if( mCutsceneData.mPauseHeroUpdateOnFinish ){
					DalviLin.GetGameplay().GetHero().SetPaused( true );
				}
				else if( mCutsceneData.mPauseHeroUpdate ){
					DalviLin.GetGameplay().GetHero().SetPaused( false );
				}
			}
			// Ghosts that are still visible fade out, and hidden ones are left alone.
			foreach( THApocalypseGhost ghost in mGhosts ){
				if( ghost.GetVisible() ){
					ghost.FadeOut();
				}
			}
			DalviLin.mGame.GetCurrentSave().AddKeyPoint( mCutsceneData.mName + "_COMPLETED" );
			mFinished = true;
		}

		public override void Shutdown()
		{
			// Unloads everything loaded through mContent, including parallax sets and sprite
			// sheets, so this content manager cannot be shared with states that still need those
			// assets.
			mContent.Unload();
			base.Shutdown();
		}

		public override bool Update( float elapsedFrames, float elapsedMusicFrames )
		{
			// When synced to music, the music frame delta drives the cutscene, but any jump above
			// 2 frames counts as 1; e.g. a 5-frame music hitch advances one frame.
			if( mCutsceneData.mSynchronizeToMusic ){
				elapsedFrames = elapsedMusicFrames;
				if( elapsedFrames > 2.0f ){
					elapsedFrames = 1.0f;
				}
			}
			bool loadNext = false;
			// Lets several events finish and load within one update: after each load the new
			// substate runs again with the same elapsedFrames.
			do{
				loadNext = false;
				switch( mSubState ){
				case THCutsceneSubState.PAUSE:
					if( mEndRequested ){
						EndCutscene();
						return false;
					}
					// Clamping to zero makes the equality test below exact.
					mPauseCounter -= elapsedFrames;
					mPauseCounter = MathHelper.Max( mPauseCounter, 0.0f );
					if( mPauseCounter == 0.0f ){
						loadNext = true;
						LoadNextEvent();
					}
					break;
				case THCutsceneSubState.DISPLAY_CURRENT_EVENT:
					// mCurrentEvent is non-null here because only the dialogue and movement
					// loaders enter this substate.
					if( !mCurrentEvent.Update( elapsedFrames ) ){
						if( mEventIndex >= mCutsceneData.mEvents.Count || mEndRequested ){
							EndCutscene();
							return false;
						}
						// Peeks at the next event: a non-dialogue event always follows at once,
						// and a dialogue follows at once only with mSkipBreather. TIMED
						// progression skips every breather; otherwise PAUSE runs for
						// BREATHER_DURATION frames first.
						THCutsceneEventData nextEvent = mCutsceneData.mEvents[mEventIndex];
						bool nextEventIsValid = true;
						if( nextEvent.mType == THCutsceneEventType.DIALOGUE ){
							nextEventIsValid = ( nextEvent as THCutsceneDialogueEventData ).mSkipBreather;
						}

						if( mCutsceneData.mProgressionType == THCutsceneProgressionType.TIMED || nextEventIsValid ){
							loadNext = true;
							LoadNextEvent();
						}
						else{
							mSubState = THCutsceneSubState.PAUSE;
							mPauseCounter = BREATHER_DURATION;
						}
					}
					break;
				case THCutsceneSubState.END:
					EndCutscene();
					return false;
				}
			}while( loadNext );

			// Text events start by cutscene time mT. Only the next entry is checked, so at most
			// one starts per update even if several are due.
			mGlobalAnimCounter += elapsedFrames;
			if( mCutsceneData.mGlobalTextEvents != null && mGlobalTextEventIndex < mCutsceneData.mGlobalTextEvents.Count ){
				THTextEventData textEventData = mCutsceneData.mGlobalTextEvents[mGlobalTextEventIndex];
				if( mGlobalAnimCounter >= textEventData.mT ){
					++mGlobalTextEventIndex;
					THTextEvent textEvent = new THTextEvent( textEventData );
					mGlobalTextEvents.Add( textEvent );
				}
			}
			// Finished items are collected separately because removing from a List inside its own
			// foreach throws.
			List<THTextEvent> removeList = new List<THTextEvent>();
			foreach( THTextEvent textEvent in mGlobalTextEvents ){
				if( !textEvent.Update( mGlobalAnimCounter, elapsedFrames ) ){
					removeList.Add( textEvent );
				}
			}
			foreach( THTextEvent textEvent in removeList ){
				mGlobalTextEvents.Remove( textEvent );
			}

			List<THCutsceneSprite> removeGlobalSprites = new List<THCutsceneSprite>();
			foreach( THCutsceneSprite globalSprite in mGlobalSprites ){
				if( !globalSprite.Update( mGlobalAnimCounter, elapsedFrames ) ){
					removeGlobalSprites.Add( globalSprite );
				}
			}
			foreach( THCutsceneSprite globalSprite in removeGlobalSprites ){
				mGlobalSprites.Remove( globalSprite );
			}
			removeGlobalSprites.Clear();
			return true;
		}

		public override RenderTarget2D Draw( SpriteBatch spriteBatch )
		{
			// Parallax is pre-rendered before the UI buffer is bound as the render target.
			if( mCurrentEvent is THCutsceneDialogueEvent ){
				((THCutsceneDialogueEvent)mCurrentEvent).PreRenderParallax( spriteBatch, mCamera, (RectangleF)DalviLin.mGraphics.GetDrawBounds() );
			}
			DalviLin.mGraphics.SetRenderTarget( DalviLin.mGraphics.GetUIBuffer() );

			if( mCutsceneData.mBackgroundColor != Color.Transparent ){
				spriteBatch.Begin( SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone );
				spriteBatch.Draw( DalviLin.mGraphics.GetBlankTexture(), DalviLin.mGraphics.GetDrawBounds(), mCutsceneData.mBackgroundColor );
				spriteBatch.End();
			}
			// Global sprites are not drawn when the flicker reduction setting is on, though Update
			// still advances them.
			if( mGlobalSprites != null && !DalviLin.mGame.GetSettingsData().mFlickerReduction ){
				Vector2 cameraPos = mCamera.GetTopLeft();

				Effect effect = DalviLin.mGame.GetSpriteEffect();
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				THGraphics.SetEffectParameter( effect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions() );
				THGraphics.SetEffectParameter( effect, "ViewportSize", mCamera.GetSize() );
				THGraphics.SetEffectParameter( effect, "ViewportPos", cameraPos );
				
				// Sprites share a batch until the render type changes: START opens an additive
				// batch and the switch back opens a UI-blend batch. For example, Alpha, Alpha,
				// START, Alpha uses three batches. previousType starts as Alpha to match the batch
				// just begun, and sprites that are not playing are skipped.
				if( mGlobalSprites.Count > 0 ){
					THRenderType previousType = THRenderType.Alpha;
					spriteBatch.Begin( SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect );
					foreach( THCutsceneSprite sprite in mGlobalSprites ) {
						if( sprite.mPlaying ){
							if ( sprite.mCutsceneSpriteData.mRenderType != previousType ) {
								spriteBatch.End();
								if( sprite.mCutsceneSpriteData.mRenderType == THRenderType.START ){
									spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect );
									previousType = THRenderType.START;
								} else{
									spriteBatch.Begin( SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect );
									previousType = THRenderType.Alpha;
								}
							}
							sprite.mSprite.Draw( spriteBatch );
						}
					}
					spriteBatch.End();
				}
			}
			if( mGlobalTextEvents.Count > 0 ){
				// Text events get their own batch with the UI effect and are drawn under the
				// current event and confirm box.
				spriteBatch.Begin( SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetUIEffect() );
				foreach( THTextEvent textEvent in mGlobalTextEvents ){
					textEvent.Draw( spriteBatch );
				}
				spriteBatch.End();
			}
			if( mCurrentEvent != null ){
				mCurrentEvent.Draw( spriteBatch );
			}
			if( mConfirmBox != null ){
				mConfirmBox.Draw( spriteBatch );
			}
			return base.Draw( spriteBatch );
		}
	}
}
