/*
 * Moves the hero through an exterior door between the Inside and Outside world layers. The
 * constructor and Initialize freeze input, the hero and the current room. Update then runs four
 * steps in order: slide the hero to the door's center, play the door opening, switch gameplay to
 * the room at the same point on the other layer and close that room's door, and finally unpause
 * everything. Each door is reset once its animation ends.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THExteriorDoorTransition : DalviLinState
    {
        enum THExteriorDoorTransitionState
        {
            SLIDE_CHARACTER,
            OPEN_ENTRANCE_DOOR,
            CLOSE_EXIT_DOOR,
            RESUME_PLAY
        }

        private THExteriorDoor mSourceDoor;
        private THExteriorDoor mDestDoor;

        private THRoom mSourceRoom;
        private THRoom mDestRoom;
        private THHero mHero;

        private float mMaxSlideFrames;
        private float mSlideFrames;
        private Vector2 mHeroStartPos;
        private THExteriorDoorTransitionState mSubState;

        //====================================================================================================
        //====================================================================================================
        public THExteriorDoorTransition(THExteriorDoor sourceDoor, THHero hero)
        {
            // The source room is whichever room is current when the transition is created.
            mSourceRoom = DalviLin.GetGameplay().GetCurrentRoom();
            mSourceDoor = sourceDoor;
            mHero = hero;

            mSubState = THExteriorDoorTransitionState.SLIDE_CHARACTER;
            hero.SetPaused(true);

            mHeroStartPos = hero.GetPosition();
            // The slide length equals the horizontal distance in pixels, so the hero moves about
            // one pixel per frame: 40 pixels away takes 40 frames. A hero already at the door
            // center gets 0 frames and snaps there on the first update.
            mMaxSlideFrames = Math.Abs(mHeroStartPos.X - mSourceDoor.GetBoundingRect().Center.X);
            mSlideFrames = 0;
        }

        //====================================================================================================
        //====================================================================================================
        public override void Initialize()
        {
            // Global input, the hero and the source room stay paused through the transition, and
            // the button prompt stays hidden until RESUME_PLAY.
            DalviLin.mGame.mInput.SetPaused(true);
            mHero.SetPaused(true);
            mSourceRoom.SetFullyPaused(true);

            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);

            base.Initialize();
        }

        //====================================================================================================
        //====================================================================================================
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch (mSubState)
            {
                case THExteriorDoorTransitionState.SLIDE_CHARACTER:
                    {
                        mSlideFrames += elapsedFrames;
                        RectangleF doorBounds = mSourceDoor.GetBoundingRect();
                        // Only X moves; Y stays at the starting height.
                        Vector2 targetPos = new Vector2(doorBounds.Center.X, mHeroStartPos.Y);
                        if (mSlideFrames >= mMaxSlideFrames)
                        {
                            mHero.SetPosition(targetPos);
                            mSourceDoor.Open();
                            mSubState = THExteriorDoorTransitionState.OPEN_ENTRANCE_DOOR;
                        }
                        else
                        {
                            float ratio = mSlideFrames / mMaxSlideFrames;
                            // SmoothStep eases in and out, and at half the frames the hero is
                            // halfway.
                            targetPos = Vector2.SmoothStep(mHeroStartPos, targetPos, ratio);
                            mHero.SetPosition(targetPos);
                        }
                    }
                    break;

                case THExteriorDoorTransitionState.OPEN_ENTRANCE_DOOR:
                    {
                        // The door is updated directly here while its room is paused.
                        mSourceDoor.Update(elapsedFrames);
                        if (mSourceDoor.FinishedOpening())
                        {
                            THWorldLayerType opWLT;
                            // Any layer other than Inside leads to Inside.
                            if (DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Inside) opWLT = THWorldLayerType.Outside;
                            else opWLT = THWorldLayerType.Inside;

                            THWorldLayer opWL = DalviLin.GetGameplay().GetWorld(opWLT);
                            // The door's center is looked up on the other layer to find both the
                            // destination room and its matching door, so the two doors must
                            // overlap in world coordinates.
                            Vector2 destPos = mSourceDoor.GetBoundingRect().Center;

                            // Switch over to the other world new room
                            mDestRoom = opWL.GetRoomContaining(destPos);
                            // The destination is paused before the switch, so nothing in it moves
                            // until RESUME_PLAY.
                            mDestRoom.SetFullyPaused(true);
                            DalviLin.GetGameplay().SetWorldLayer(mHero, opWLT, mDestRoom.GetName());
                            // Kill the fade-in
                            opWL.SetPreDoorBrightness(1);
                            opWL.ClearPreviousFrontParallax();

                            mDestDoor = mDestRoom.GetExteriorDoorContaining(destPos);
                            // The destination door starts closing, and CLOSE_EXIT_DOOR drives it
                            // from here.
                            mDestDoor.Close();

                            mSourceDoor.Reset();
                            mSubState = THExteriorDoorTransitionState.CLOSE_EXIT_DOOR;
                        }
                    }
                    break;

                case THExteriorDoorTransitionState.CLOSE_EXIT_DOOR:
                    {
                        mDestDoor.Update(elapsedFrames);
                        if (mDestDoor.FinishedClosing())
                        {
                            mDestDoor.Reset();
                            mSubState = THExteriorDoorTransitionState.RESUME_PLAY;
                        }
                    }
                    break;

                case THExteriorDoorTransitionState.RESUME_PLAY:
                    {
                        DalviLin.mGame.mInput.SetPaused(false);
                        mDestRoom.SetFullyPaused(false);
                        // Unpauses the destination room and marks the hero as fully in it. Then it
                        // restores the hero, input and prompt and returns false to finish.
                        mDestRoom.SetFullyInRoom(true);
                        mHero.SetPaused(false);
                        DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);
                        return (false);
                    }

            } // switch (mSubState)

            return (true);
        }
    }
}
