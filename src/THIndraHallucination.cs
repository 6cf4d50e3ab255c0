/*
 * Shows a character wearing Indra's sprite, standing idle until Indra comes within range. It then
 * runs away at a fixed speed, facing the side opposite to where it faced, and records its KeyPoint
 * in the save. Once fully outside the room it starts the DIALOGUE_ cutscene for that key point, if
 * one exists and is not yet completed, and dies. On later room activations a completed key point
 * hides it and marks it dead at once.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THIndraHallucination))]
	class THIndraHallucination : THNPC
	{
		#region Type Declarations

		enum THIndraHallucinationState
		{
			LEAVE,
			IDLE,
		}

		#endregion

		private THIndraHallucinationState mState;
		private const float LEAVE_RANGE = 200.0f;
		private const float SPEED = 2.0f;

		private string mKeyPoint;

		/// <summary>
		/// Defaults to 200 pixels unless the map object supplies LeaveRange.
		/// </summary>
		private float mLeaveRange = LEAVE_RANGE;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("IndraHallucination", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THIndraHallucination(content, npcData, position, mapObject);
		}

		public THIndraHallucination(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position)
		{
            THAimingSprite indraSprite = DalviLin.GetGameplay().GetIndra().GetSprite() as THAimingSprite;

            // Copies its look from Indra's current sprite and aims it horizontally.
            mSprite = indraSprite.ShallowClone();

			mState = THIndraHallucinationState.IDLE;
			((THAimingSprite)mSprite).SetAiming(THAimingDirs.H);
			mSprite.PlayAnimation("Idle", true);
			if (mapObject != null && mapObject.mFlipH == true)
			{
				mFacing = THFacingDirs.Left;
				mSprite.SetFlip(SpriteEffects.FlipHorizontally);
			}
			else
			{
				mFacing = THFacingDirs.Right;
			}

			mKeyPoint = mapObject.GetProperty("KeyPoint");
			string leaveRangeString = mapObject.GetProperty("LeaveRange");
			if (leaveRangeString != null)
            {
				// The invariant culture makes a value such as "150.5" parse the same on every
				// locale.
				mLeaveRange = float.Parse(leaveRangeString, System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		public override void OnRoomActivate()
		{
			base.OnRoomActivate();
			if (DalviLin.mGame.GetCurrentSave().IsCompleted(mKeyPoint))
			{
				mSprite.SetVisible(false);
				SetDead();
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && mDamageStunFrames == 0)
			{
				THIndra indra = DalviLin.GetGameplay().GetIndra();

				switch (mState)
				{
					case THIndraHallucinationState.IDLE:
						if ((indra.GetPosition() - mPosition).Length() < mLeaveRange)
						{
							mState = THIndraHallucinationState.LEAVE;
							mSprite.PlayAnimation("Run", true);
							// The key point is recorded as soon as it starts leaving, so leaving
							// the room mid-run still keeps it gone on the next activation.
							DalviLin.mGame.GetCurrentSave().AddKeyPoint(mKeyPoint);

							// Runs away in the opposite direction: facing Right means moving left
							// at 2 pixels per frame.
							if (mFacing == THFacingDirs.Right)
							{
								mFacing = THFacingDirs.Left;
								mSprite.SetFlip(SpriteEffects.FlipHorizontally);
								mVelocity.X = -SPEED;
							}
							else
							{
								mFacing = THFacingDirs.Right;
								mSprite.SetFlip(SpriteEffects.None);
								mVelocity.X = SPEED;
							}
						}
						break;

					case THIndraHallucinationState.LEAVE:
						mPosition += mVelocity * elapsedFrames;
						// It counts as gone only when its collision rectangle no longer overlaps
						// the room's pixel bounds at all.
						if (GetWorldCollisionBounds().CreateBoundingRect().Intersects(DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds()) == false)
						{
							String cutsceneName = "DIALOGUE_" + mKeyPoint;
							if (DalviLin.mGame.GetCutsceneFactory().HasCutscene(cutsceneName) && DalviLin.mGame.GetCurrentSave().IsCompleted(cutsceneName) == false)
							{
								THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(cutsceneName, DalviLin.GetGameplay().GetContent(), null);
								DalviLin.mGame.AddUIState(cutscene);
							}

							SetDead();
						}
						break;
				}
			}
			base.UpdateInternal(elapsedFrames);
		}
	}
}
