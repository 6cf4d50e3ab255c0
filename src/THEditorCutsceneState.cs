/*
 * Runs a cutscene for editor use from cutscene data: Initialize builds parallax sets, global
 * sprites and text events, and applies the data's pause flags to the running gameplay. LoadEvent
 * swaps in one event at a time and ends the previous one, and the per-frame Update and Draw drive
 * that event along with the global items. EndCutscene undoes the pause flags and marks the state
 * finished, after which Update returns false. mCurrentEvent and mGlobalAnimCounter are shared
 * across these calls.
 */
namespace WelveRex
{
	class THEditorCutsceneState : THCutsceneState
	{
		public THEditorCutsceneState(THCutsceneData custceneData, Microsoft.Xna.Framework.Content.ContentManager content, DalviLinState nextState)
		: base(custceneData, content, nextState)
		{
		}
		
		public override void Initialize()
		{
			THDebug.PrintVerbose(THLogPriority.DEBUG, "Initializing EditorCutsceneState");

			// When the XML string is null or empty, the dictionary is not built here, and dialogue
			// events receive whatever value the field already holds.
			if(!string.IsNullOrEmpty(mCutsceneData.mParallaxXML))
			{
				THParallaxXML parallaxXML = (THParallaxXML)THXMLDataLoader.Deserialize(mCutsceneData.mParallaxXML, typeof(THParallaxXML));
				mParallaxSetDictionary = new System.Collections.Generic.Dictionary<string, THParallaxSet>();

				foreach(THParallaxSetData setData in parallaxXML.mBackgroundSets)
				{
					// The indexer overwrites, so two sets with the same name leave only the later
					// one, with no exception.
					mParallaxSetDictionary[setData.mName] = THParallaxSet.Create(mContent, setData);
				}
			}

			mGlobalSprites = new System.Collections.Generic.List<THCutsceneSprite>();
			mGlobalTextEvents = new System.Collections.Generic.List<THTextEvent>();
			mCamera = new THCamera();

			mCamera.SetBounds(432f, 240f);
			// The position values are exactly half of the bounds (432 / 2 and 240 / 2).
			mCamera.SetPosition(216f, 120f);

			// Pausing happens only while gameplay is active; EndCutscene later clears only the
			// flags that were set here.
			if(DalviLin.IsGameplay())
			{
				DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused(mCutsceneData.mPauseRoomUpdate);
				DalviLin.GetGameplay().GetHero().SetPaused(mCutsceneData.mPauseHeroUpdate);
				DalviLin.GetGameplay().GetHero().SetInputPaused(mCutsceneData.mPauseHeroInput);
			}

			if(mCutsceneData.mGlobalTextEvents != null)
			{
				foreach(THTextEventData textEventData in mCutsceneData.mGlobalTextEvents)
				{
					// The created event is stored in the global text list so Update and Draw reach it.
					mGlobalTextEvents.Add(new THTextEvent(textEventData));
				}
			}

			if(mCutsceneData.mGlobalSprites != null)
			{
				foreach(THCutsceneSpriteData csData in mCutsceneData.mGlobalSprites)
				{
					// Each global sprite gets its own sprite instance, configured for beat locking
					// and time stretch before it is wrapped with its data.
					THBaseSprite spr = new THSprite(mContent, "Content/Art/Sprites/Packed/" + csData.mSpriteSheet);
					spr.SetPosition(new Microsoft.Xna.Framework.Vector2(csData.mX, csData.mY));
					spr.SetLockToBeat(csData.mLockToBeat);
					spr.SetBeatOffset(csData.mBeatOffset);
					spr.SetTimeStretch(csData.mTimeStretch);

					THCutsceneSprite sprite = new THCutsceneSprite(csData, spr);

					mGlobalSprites.Add(sprite);
				}
			}
		}

		internal THCutsceneEvent LoadEvent(THCutsceneEventData eventData)
		{
			THDebug.PrintVerbose(THLogPriority.DEBUG, "Loading event.");
			if(mCurrentEvent != null)
			{
				// Loading the event that is already current returns it unchanged, without ending
				// and restarting it.
				if(mCurrentEvent.GetEventData() == eventData)
				{
					return mCurrentEvent;
				}

				mCurrentEvent.OnEventEnd();
			}

			// The character is set for every event type, including types that create no event.
			SetCharacter(eventData.mCharacter);

			THCutsceneEvent newEvent = null;

			switch(eventData.mType)
			{
			case THCutsceneEventType.DIALOGUE:
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Loading dialogue event.");
				newEvent = LoadDialogueEvent(eventData as THCutsceneDialogueEventData);
				break;
			case THCutsceneEventType.CHAR_HIDE:
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Loading char hide event.");
				// The hide, play-anim and queue-anim cases leave newEvent null, so the caller gets
				// null even though work was done.
				LoadCharHideEvent(eventData);
				break;
			case THCutsceneEventType.CHAR_MOVEMENT:
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Loading char movement event.");
				newEvent = LoadCharMovementEvent(eventData as THCutsceneCharMovementEventData);
				break;
			case THCutsceneEventType.CHAR_PLAY_ANIM:
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Loading char play anim event.");
				LoadCharPlayAnimEvent(eventData as THCutsceneCharAnimationEventData);
				break;
			case THCutsceneEventType.CHAR_QUEUE_ANIM:
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Loading char queue anim event.");
				LoadCharQueueAnimEvent(eventData as THCutsceneCharAnimationEventData);
				break;
			case THCutsceneEventType.FADE_OUT_MUSIC:
				THDebug.PrintVerbose(THLogPriority.DEBUG, "Fading out music.");
				DalviLin.mGame.mAudio.FadeOutSong(eventData.mDuration);
				// Starting a music fade also resets mPauseCounter to 0.
				mPauseCounter = 0f;
			break;
			case THCutsceneEventType.KILL_HERO:
			// This type does nothing here apart from setting the character, and it returns null.
			break;
			}

			return newEvent;
		}

		internal override THCutsceneEvent LoadDialogueEvent(THCutsceneDialogueEventData newEventData)
		{
			UpdateAutoFacing();

			bool promptProgress = mCutsceneData.mProgressionType == THCutsceneProgressionType.PROMPT;

			string lastSet = null;
			// The scan stops at the new event and remembers the parallax set of the last dialogue
			// before it: for D1(set A), hide, D2(set B), D3, loading D3 gives B, and loading D1
			// gives null.
			foreach(THCutsceneEventData data in mCutsceneData.mEvents)
			{
				THCutsceneDialogueEventData d = data as THCutsceneDialogueEventData;
				if(d == newEventData)
				{
					break;
				}
				else if(d != null)
				{
					lastSet = d.mParallaxSet;
				}
			}

			// The new event becomes current here as well as being returned, so LoadEvent sees it
			// on the next call.
			mCurrentEvent = new THCutsceneDialogueEvent(this, newEventData, mCutsceneData, mCurrentCharacter, mContent, mParallaxSetDictionary, lastSet, promptProgress, true);
			return mCurrentEvent;
		}

		/// <summary>
		/// This override takes no action, so end requests have no effect in this state.
		/// </summary>
		internal override void RequestEnd()
		{
		}

		internal override void EndCutscene()
		{
			if(mCurrentEvent != null)
			{
				mCurrentEvent.OnEventEnd();
			}

			if(DalviLin.IsGameplay())
			{
				if(mCutsceneData.mPauseRoomUpdate)
				{
					DalviLin.GetGameplay().GetCurrentRoom().SetLogicPaused(false);
				}

				if(mCutsceneData.mPauseHeroInput)
				{
					DalviLin.GetGameplay().GetHero().SetInputPaused(false);
				}
				if(mCutsceneData.mPauseHeroUpdate)
				{
					DalviLin.GetGameplay().GetHero().SetPaused(false);
				}
			}

			// Visible ghosts are faded out rather than removed at once.
			foreach(THApocalypseGhost ghost in mGhosts)
			{
				if(ghost.GetVisible())
				{
					ghost.FadeOut();
				}
			}

			// From now on Update returns false immediately.
			mFinished = true;
		}

		/// Returns false once the cutscene has finished, true while it is still running.
		public override bool Update(float elapsedFrames, float elapsedMusicFrames)
		{
			if(mFinished)
			{
				return false;
			}

			if(mCutsceneData.mSynchronizeToMusic)
			{
				// The music delta replaces the frame delta; any value above 2 becomes 1, so 1.5
				// stays 1.5 but 5 becomes 1.
				elapsedFrames = elapsedMusicFrames;
				//Guard against large jumps in music time.
				if(elapsedFrames > 2)
				{
					elapsedFrames = 1;
				}
			}

			if(mCurrentEvent != null)
			{
				mCurrentEvent.Update(elapsedFrames);
			}

			// The current event updates before the counter advances, and global items receive the
			// total counter, so their visibility is recomputed every frame from each item's Update
			// result.
			mGlobalAnimCounter += elapsedFrames;

			//Update global text events.
			foreach(THTextEvent textEvent in mGlobalTextEvents)
			{
				if(!textEvent.Update(mGlobalAnimCounter, elapsedFrames))
				{
					textEvent.SetVisible(false);
				}
				else
				{
					textEvent.SetVisible(true);
				}
			}

			//Update global sprites.
			foreach(THCutsceneSprite sprite in mGlobalSprites)
			{
				if(!sprite.Update(mGlobalAnimCounter, elapsedFrames))
				{
					sprite.SetVisible(false);
				}
				else
				{
					sprite.SetVisible(true);
				}
			}

			return true;
		}

		public override Microsoft.Xna.Framework.Graphics.RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
		{
			//Pre-render dialogue parallax.
			if(mCurrentEvent is THCutsceneDialogueEvent)
			{
				((THCutsceneDialogueEvent)mCurrentEvent).PreRenderParallax(spriteBatch, mCamera, (RectangleF)DalviLin.mGraphics.GetDrawBounds());
			}
			// The parallax is pre-rendered first; everything after that line draws into the UI
			// buffer.
			DalviLin.mGraphics.SetRenderTarget(DalviLin.mGraphics.GetUIBuffer());

			//Draw cutscene background color.
			if(mCutsceneData.mBackgroundColor != Microsoft.Xna.Framework.Color.Transparent)
			{
				spriteBatch.Begin(
					Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
					DalviLin.mGraphics.GetUIBlendState(),
					Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp,
					Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
					Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone);

				spriteBatch.Draw(
					DalviLin.mGraphics.GetBlankTexture(), DalviLin.mGraphics.GetDrawBounds(), mCutsceneData.mBackgroundColor);

				spriteBatch.End();
			}

			//Render global sprites..
			if(mGlobalSprites != null)
			{
				Microsoft.Xna.Framework.Vector2 camPos = mCamera.GetTopLeft();

				//Get sprite effect to use when rendering.
				Microsoft.Xna.Framework.Graphics.Effect effect = DalviLin.mGame.GetSpriteEffect();
				// The effect parameters are set once and shared by every sprite batch below.
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
				THGraphics.SetEffectParameter(effect, "RenderTargetSize", DalviLin.mGraphics.GetDrawDimensions());
				THGraphics.SetEffectParameter(effect, "ViewportSize", mCamera.GetSize());
				THGraphics.SetEffectParameter(effect, "ViewportPos", camPos);

				//Draw global sprites.
				if(mGlobalSprites.Count > 0)
				{
					// The batch starts in alpha mode and restarts only when a sprite's render type
					// changes, so the types Alpha, START, START, Alpha give three batches.
					THRenderType renderType = THRenderType.Alpha;
					spriteBatch.Begin(
						Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
						DalviLin.mGraphics.GetUIBlendState(),
						Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp,
						Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
						Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone,
						effect);

					foreach(THCutsceneSprite gs in mGlobalSprites)
					{
						// Sprites that are not playing are skipped and never trigger a batch
						// switch.
						if(gs.mPlaying)
						{
							if(gs.mCutsceneSpriteData.mRenderType != renderType)
							{
								spriteBatch.End();
								// START uses additive blending; every other type uses the UI blend
								// and is tracked as Alpha.
								if(gs.mCutsceneSpriteData.mRenderType == THRenderType.START)
								{
									spriteBatch.Begin(
										Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
										Microsoft.Xna.Framework.Graphics.BlendState.Additive,
										Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp,
										Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
										Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone,
										effect);
									renderType = THRenderType.START;
								}
								else
								{
									spriteBatch.Begin(
										Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
										DalviLin.mGraphics.GetUIBlendState(),
										Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp,
										Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
										Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone,
										effect);
									renderType = THRenderType.Alpha;
								}
							}
							gs.Draw(spriteBatch);
						}
					}

					spriteBatch.End();
				}
			}

			//Draw global text events.
			if(mGlobalTextEvents.Count > 0)
			{
				// Text uses the UI effect instead of the sprite effect set up above.
				spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
					DalviLin.mGraphics.GetUIBlendState(), Microsoft.Xna.Framework.Graphics.SamplerState.PointClamp,
					Microsoft.Xna.Framework.Graphics.DepthStencilState.None, Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone,
					DalviLin.mGame.GetUIEffect());

				foreach(THTextEvent globalTextEvent in mGlobalTextEvents)
				{
					globalTextEvent.Draw(spriteBatch);
				}

				spriteBatch.End();
			}

			//Draw cutscene on.
			if(mCurrentEvent != null)
			{
				// The current event draws last, on top of the background, sprites and text.
				mCurrentEvent.Draw(spriteBatch);
			}

			//Reset the screen brightness.
			DalviLin.mGraphics.SetScreenBrightness(1);
			// The output goes to the UI buffer, so no render target is returned.
			return null;
		}
	}
}
