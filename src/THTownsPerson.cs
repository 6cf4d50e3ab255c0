/*
 * Creates and runs a townsperson whose form depends on save data. Create returns nothing once the
 * person is dead, a ProtoXedur once infection has lasted 120 played minutes, and otherwise this
 * class, which shows infected idle stages from 60 and 90 minutes. While idle it turns toward a
 * nearby hero and mixes in a second idle animation. Pressing Up starts a dialogue cutscene chosen
 * by state and save progress. Touching a hero who has the drone records the current played minute
 * as the infection time.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THTownsPerson))]
	class THTownsPerson : THNPC
	{
		enum THTownsPersonState
		{
			IDLE,
			INFECTED
		}

		private const int STAGE_1_MINUTES = 60;
		private const int STAGE_2_MINUTES = 90;
		/// <summary>
		/// Infection lasting this many played minutes turns the person into a ProtoXedur when next
		/// created.
		/// </summary>
		internal const int XEDUR_MINUTES = 120;
		private const float IDLE2_CHANCE = 0.25f;
        private const float FACE_HERO_RANGE = 96f;

        protected string mIdle1;
		protected string mIdle2;
		protected string mDialogue1;
		protected string mDialogue2;
		protected string mInfectedDialogue1;

		private THFacingDirs mDefaultFacing = THFacingDirs.Right;

		private THTownsPersonState mState;

		private bool mInfectable = true;

        /// <summary>
        /// Defaults to 96 pixels unless the map object supplies FaceHeroRange.
        /// </summary>
        private float mFaceHeroRange = FACE_HERO_RANGE;

		private bool mUsePromptBounds;
		private RectangleF mPromptBounds;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THTownsPerson", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			THSaveData save = DalviLin.mGame.GetCurrentSave();
			// Frames become minutes by dividing by 60 twice: for example, 216000 frames give 60
			// minutes.
			int minutesPlayed = (int)((float)(save.mEffectiveFrames / 60d) / 60f);
			THNPCSaveData npcSave = save.GetNPCSaveData(mapObject.mID);
			if (npcSave == null)
			{
				npcSave = new THNPCSaveData(mapObject.mName, mapObject.mID);
				save.UpdateNPCSaveData(npcSave);
			}

			// An infection time of -1 means the person was never infected.
			bool infectable = mapObject.GetPropertyAsBool("Infectable");

			if (npcSave.mIsAlive)
			{
				int infectedTime = minutesPlayed - npcSave.mInfectionTime;
				// Example: infected at minute 10 and now at minute 135 gives 125 minutes, so a
				// ProtoXedur is created if the person is infectable.
				if (infectable == false || npcSave.mInfectionTime == -1 || infectedTime < XEDUR_MINUTES)
				{
					return new THTownsPerson(content, npcData, mapObject, position, flipH, infectedTime);
				}
				else
				{
					return DalviLin.GetGameplay().GetNPCFactory().Create(content, mapObject, "ProtoXedur", position, flipH, flipV);
				}
			}
			else
			{
				return null;
			}
		}

		public THTownsPerson(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH, int infectedMinutes) : base(content, npcData, position, mapObject)
		{
			mInfectable = mapObject.GetPropertyAsBool("Infectable");
			mIdle1 = mMapObject.GetProperty("Idle1");
			mIdle2 = mMapObject.GetProperty("Idle2");
			mDialogue1 = mMapObject.GetProperty("Dialogue1");
			mDialogue2 = mMapObject.GetProperty("Dialogue2");
			mInfectedDialogue1 = mMapObject.GetProperty("InfectedDialogue1");

			// Infected visuals need a positive infection time. From 60 to 89 minutes Stage1Idle
			// plays, and from 90 minutes Stage2Idle plays when the sprite has that animation.
			if (mInfectable && mNPCSaveData != null && mNPCSaveData.mInfectionTime > 0 && infectedMinutes >= STAGE_1_MINUTES)
			{
				mState = THTownsPersonState.INFECTED;
				if (infectedMinutes >= STAGE_2_MINUTES)
				{
					if (mSprite.HasAnimation("Stage2Idle"))
					{
						mSprite.PlayAnimation("Stage2Idle", true);
					}
				}
				else
				{
					if (mSprite.HasAnimation("Stage1Idle"))
					{
						mSprite.PlayAnimation("Stage1Idle", true);
					}
				}
			}
			else if (mSprite != null)
			{
				mSprite.PlayAnimation(mIdle1, true);
			}

			string faceHeroRangeString = mapObject.GetProperty("FaceHeroRange");
			if (faceHeroRangeString != null)
            {
				mFaceHeroRange = float.Parse(faceHeroRangeString, System.Globalization.CultureInfo.InvariantCulture);
			}

			if (flipH)
			{
				mDefaultFacing = THFacingDirs.Left;
				mFacing = THFacingDirs.Left;
				mSprite.SetFlip(SpriteEffects.FlipHorizontally);
			}
			else
			{
				mDefaultFacing = THFacingDirs.Right;
				mFacing = THFacingDirs.Right;
			}
		}

		public override void OnRoomActivate()
		{
			// Check if we have specific prompt bounds in the room, if not, fall back to this sprite's bounds and only
			// show the prompt if there's some text to actually show in the prompt
			System.Collections.Generic.List<THGenericRegion> genericRegions = DalviLin.GetGameplay().GetCurrentRoom().GetGenericRegionsMatching(mNPCData.mName + "PromptBounds");
			// A room region named after the NPC with PromptBounds wins. Without one, the prompt is
			// off when neither dialogue is set, and otherwise it shows when the NPC's bounds lie
			// in front of the hero.
			if (genericRegions.Count > 0)
			{
				mUsePromptBounds = true;
				mPromptBounds = genericRegions[0].GetBounds().CreateBoundingRect();
				mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER;
			}
			else if (String.IsNullOrEmpty(mDialogue1) && String.IsNullOrEmpty(mDialogue2))
			{
				mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
			}
			else
			{
				mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
			}

			base.OnRoomActivate();
		}

		public override RectangleF GetButtonPromptBoundingRect()
		{
			if (mUsePromptBounds)
			{
				return mPromptBounds;
			}
			else
			{
				if (mSprite != null)
				{
					// Falls back to the sprite's collision rectangle, and then to the map object's
					// bounds when there is no sprite.
					return mSprite.GetWorldCollisionBounds().CreateBoundingRect();
				}
				else
				{
					return mMapObject.GetBounds();
				}
			}
		}

		internal override Vector2 GetMouthPosition()
		{
			Vector2 v = mPosition;
			v.Y -= 24f;
			return v;
		}

		internal override bool OnButtonPrompt(THInputActions action)
		{
			// Infected people always give their infected dialogue. Otherwise Dialogue1 plays once,
			// marked completed before it plays, and Dialogue2 repeats after that if it is set.
			// Returning true tells the caller the prompt was used.
			if (action == THInputActions.Up)
			{
				THCutsceneState cutscene = null;
				if (mState == THTownsPersonState.INFECTED)
				{
					cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(mInfectedDialogue1, DalviLin.GetGameplay().GetContent(), null);
				}
				else if (DalviLin.mGame.GetCurrentSave().IsCompleted(mDialogue1) == false)
				{
					DalviLin.mGame.GetCurrentSave().AddKeyPoint(mDialogue1);
					cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(mDialogue1, DalviLin.GetGameplay().GetContent(), null);
				}
				else if (!String.IsNullOrEmpty(mDialogue2))
				{
					cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(mDialogue2, DalviLin.GetGameplay().GetContent(), null);
				}

				// If any cutscene was found to play, push it and end here so we don't check the rest of the rules
				if (cutscene != null)
				{
					DalviLin.mGame.AddUIState(cutscene);
					return true;
				}
			}
			return false;
		}

		public override THCollidable GetWorldCollisionBounds()
		{
			if (mSprite != null)
			{
				return mSprite.GetWorldCollisionBounds();
			}
			else
			{
				return new THCollidable(mMapObject.GetBounds());
			}
		}

		// We override this to turn off the emote since it was overlapping with a portion of the dialogue marker, and
		// the emote doesn't add a whole lot here since it's obvious when you talk to someone that they're going to talk to you
		internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
		{
			text = null;
			action = THInputActions.Up;
			positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
			offset = Vector2.Zero;
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			THHero hero = DalviLin.GetGameplay().GetHero();

			// Infection is recorded once, only for infectable people not yet infected and only
			// after the save has the drone. mState does not change here; the new time takes effect
			// when Create next runs.
			if (hero != null && mInfectable && mNPCSaveData.mInfectionTime == -1 && DalviLin.mGame.GetCurrentSave().mHasDrone)
			{
				THCollidable worldHitBounds = hero.GetWorldHitBounds();
				if (worldHitBounds.ComputeIntersection(GetWorldHurtBounds().CreateBoundingRect()))
				{
					int minutesPlayed = (int)((float)(DalviLin.mGame.GetCurrentSave().mEffectiveFrames / 60d) / 60f);
					mNPCSaveData.mInfectionTime = minutesPlayed;
				}
			}
			switch (mState)
			{
				case THTownsPersonState.IDLE:
					if (hero != null)
					{
						Vector2 heroPos = hero.GetPosition();
                        if ((heroPos - mPosition).Length() < mFaceHeroRange)
                        {
                            // A hero at the same X counts as being on the left.
                            if (heroPos.X <= mPosition.X)
                            {
                                SetFacing(THFacingDirs.Left);
                            }
                            else
                            {
                                SetFacing(THFacingDirs.Right);
                            }
                        }
                        else
                        {
                            SetFacing(mDefaultFacing);
                        }
                    }

					if (mSprite != null && mSprite.IsFinished())
					{
						// Each time an idle animation finishes, the next one is Idle2 with a 25%
						// chance, or Idle1 otherwise.
						if (!String.IsNullOrEmpty(mIdle2) && mRandom.NextFloat() < IDLE2_CHANCE)
						{
							mSprite.PlayAnimation(mIdle2, true);
						}
						else
						{
							mSprite.PlayAnimation(mIdle1, true);
						}
					}
					break;
				case THTownsPersonState.INFECTED:
					break;
			}

			if (mSprite != null)
			{
				// The sprite's facing is synced from mFacing every frame, whatever the state.
				mSprite.SetFacing(mFacing);
			}

			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (mVisible)
			{
				base.Draw(spriteBatch, camera, effect);
			}
		}
	}
}
