using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using System.Globalization;


namespace WelveRex
{
    [THFactory(typeof(THSlidingDoor))]
    class THSlidingDoor : THTileNPC
    {

        enum THSlidingDoorState
        {
            CLOSED,
            SLIDE_OPEN,
            OPEN,
            SLIDE_CLOSED
        }

        THSlidingDoorState mSubState;

        Vector2 mClosedPos;
        Vector2 mOpenPos;
        float mSlideRate = 1.0f;
        float mSlideFrames;
        /// <summary>
        /// Default detection margin in pixels around the closed door; the "OpenRange" property can
        /// replace it.
        /// </summary>
        float mOpenRange = 64;

        float mFrameCount;

        bool mPowerOn = true;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("SlidingDoor", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSlidingDoor(content, npcData, position, flipH, flipV, mapObject);
        }

        public THSlidingDoor(ContentManager content, THNPCData npcData, Vector2 position, bool flipH, bool flipV, THMapObject mapObject = null) :
            base(content, npcData, position, flipH, flipV, mapObject)
        {
            mSubState = THSlidingDoorState.CLOSED;
            mClosedPos = position;

            // Don't allow the slder to kill the hero.
            mHandlesDamageAsNPC = false;

            float slideAmountX = 0;
            string prop = mapObject.GetProperty("SlideAmountX");
            if (prop != null)
                slideAmountX = float.Parse(prop, CultureInfo.InvariantCulture);

            float slideAmountY = 0;
            prop = mapObject.GetProperty("SlideAmountY");
            if (prop != null)
                slideAmountY = float.Parse(prop, CultureInfo.InvariantCulture);
                
            Vector2 slideAmount = new Vector2(slideAmountX, slideAmountY);

            // With a slide rate of 1, the slide takes one frame per pixel: a slide of (0, -48)
            // takes 48 frames. A zero slide gives 0 frames and a 0/0 percent in the slide states.
            mSlideFrames = Math.Abs(slideAmount.Length()) / mSlideRate;
            mOpenPos = position + slideAmount;

            prop = mapObject.GetProperty("OpenRange");
            if (prop != null)
                mOpenRange = float.Parse(prop, CultureInfo.InvariantCulture);

        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // Power is refreshed before the state checks, so loading with the switch off or on
            // puts the door right at once.
            UpdatePowerState(false, null);

            if (mSubState == THSlidingDoorState.CLOSED)
            {
                // If we've loaded with the door in the open position, move ta it to the
                // closed position so we can go through the opening sequence.
                if (!mPowerOn)
                {
                    // Move back to the open position, clear collision, move to the closed
                    // position to update that, then set collision again.
                    mPosition = mOpenPos;
                    UpdateBounds();

                    ClearCollision();
                    mPosition = mClosedPos;

                    UpdateBounds();
                    SetCollision();
                }
            }
            else if (mSubState == THSlidingDoorState.OPEN)
            {
                // If we're in the open state, go to the closed state to start the loop off,
                // if power is on.
                if (mPowerOn)
                {
                    // Move back to the closed position, clear collision, move to the open
                    // position to update that, then set collision again.
                    mPosition = mClosedPos;
                    UpdateBounds();

                    ClearCollision();
                    mPosition = mOpenPos;

                    UpdateBounds();
                    SetCollision();
                }
            }

            // Do an update to get th correct bounds.
            Update(0);
        }

        internal override void UpdatePowerState(bool doFade, string switchName)
        {
            // The door only follows the switch named in its map data.
            string powerSwitchName = mMapObject.GetProperty("PowerSwitch");

            if (powerSwitchName != null)
            {
                if ((switchName != null) && (switchName != powerSwitchName))
                    return;

                THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(powerSwitchName);
                if (switchData != null)
                {
                    mPowerOn = switchData.mOnOff;
                    return;
                }

                // A named switch with no save data counts as off, so the door stays shut until
                // that switch is saved.
                mPowerOn = false;
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {

            switch (mSubState)
	        {
                case THSlidingDoorState.CLOSED:
                    // If the power is on, check to see if he hero is in range.  If he is, go into
                    /// the opening state to open the door.
                    if (mPowerOn)
                    {
                        THHero hero = DalviLin.GetGameplay().GetHero();
                        if (hero != null)
                        {
                            Vector2 heroPos = hero.GetPosition();

                            // Check the hero against the open range.  Once it breaks the plane of the opening, set the
                            // next state to open the door.
                            RectangleF heroBounds = hero.GetBoundingRect();

                            // Check the closed bounds for the door against the inflated bounds
                            RectangleF detectionRect = mStartingBounds;
                            // Detection is based on the starting (closed) bounds grown on every
                            // side, not on where the door is now.
                            detectionRect.Inflate(mOpenRange, mOpenRange);

                            if (detectionRect.Intersects(heroBounds))
                            {
                                mFrameCount = 0;
                                mSubState = THSlidingDoorState.SLIDE_OPEN;
                                DalviLin.mGame.mAudio.mSlidingDoorOpenSound.Play(mPosition);
                            }

                        }
                    }

                    break;

                case THSlidingDoorState.SLIDE_OPEN:
                    {
                        mFrameCount += elapsedFrames;
                        mFrameCount = MathHelper.Clamp(mFrameCount, 0, mSlideFrames);

                        float percent = mFrameCount / mSlideFrames;
                        // Collision is moved each frame with the door, so the hero rides or is
                        // blocked by the moving door.
                        ClearCollision();
                        mPosition = Vector2.SmoothStep(mClosedPos, mOpenPos, percent);
                        UpdateBounds();
                        SetCollision();

                        if (mFrameCount >= (mSlideFrames))
                        {
                            DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play(mPosition);
                            mSubState = THSlidingDoorState.OPEN;

                            // The room is told about the change only when the slide finished with
                            // a non-empty change area.
                            if (mTotalChangeBounds != Rectangle.Empty)
                                DalviLin.GetGameplay().GetCurrentRoom().OnCollisionChanged(mTotalChangeBounds);
                        }
                    }
                    break;

                case THSlidingDoorState.OPEN:

                    if (!mPowerOn)
                    {
                        THHero hero = DalviLin.GetGameplay().GetHero();
                        if (hero != null)
                        {
                            Vector2 heroPos = hero.GetPosition();

                            // Check the hero against the door's closed bounds.  Once the hero is clear of
                            // them, set the next state to close the door.
                            RectangleF heroBounds = hero.GetBoundingRect();

                            // Check the closed bounds for the door against the hero bounds
                            if (!mStartingBounds.Intersects(heroBounds))
                            {
                                mFrameCount = 0;
                                DalviLin.mGame.mAudio.mSlidingDoorOpenSound.Play(mPosition);
                                mSubState = THSlidingDoorState.SLIDE_CLOSED;

                                // Turn on our collision so that the room will know the door is back in play.
                                ClearCollision();

                                // Restore the entire bounds as the triggering bounds.
                                mWorldCollisionBounds = new THCollidable(mStartingBounds);
                                mTileBounds = new Rectangle((int)mStartingBounds.X / THConstants.TILE_SIZE, (int)mStartingBounds.Y / THConstants.TILE_SIZE, 
                                    (int)mStartingBounds.Width / THConstants.TILE_SIZE, (int)mStartingBounds.Height / THConstants.TILE_SIZE);
                                SetCollision();

                                if (mTotalChangeBounds != Rectangle.Empty)
                                    DalviLin.GetGameplay().GetCurrentRoom().OnCollisionChanged(mTotalChangeBounds);
                            }
                        }
                    }
                    break;

                case THSlidingDoorState.SLIDE_CLOSED:
                    {
                        mFrameCount += elapsedFrames;
                        mFrameCount = MathHelper.Clamp(mFrameCount, 0, mSlideFrames);

                        float percent = mFrameCount / mSlideFrames;


                        
                        mPosition = Vector2.SmoothStep(mOpenPos, mClosedPos, percent);

                        // We're closing, ignre the collision and slide downwards. 
                        mCurrentBounds = mLocalBounds;
                        mCurrentBounds.Offset(mPosition);

                        if (mFrameCount >= (mSlideFrames))
                        {
                            DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play(mPosition);
                            mSubState = THSlidingDoorState.CLOSED;
                        }
                    }
                    break;

	        }


 	        base.UpdateInternal(elapsedFrames);
        }


    }
}
