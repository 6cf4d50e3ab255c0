/*
 * Drives a boss-room machine that switches between a powered and an unpowered state around a power
 * cell NPC, which it spawns at its attachment point 0. When the cell finishes constructing,
 * PowerCellComplete makes the attractor IDLE, enables every donaught factory and lowers the breach
 * gradient over 360 frames. When the current cell dies, the attractor goes INACTIVE, disables the
 * factories, starts the background elevator and recedes the breach over 180 frames, calling
 * Elsenova's Emerge1 when the recede ends. Each Elsenova hit raises the damage level, which
 * shortens the donaught reposition timer and, at three, kills the attractor, its donaughts and its
 * cell. The Elsenova and factory references are gathered in OnRoomActivate, so both are empty
 * until that has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using log4net;

namespace WelveRex
{
    [THFactory(typeof(THBreachAttractor))]
    class THBreachAttractor : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// WAITING_FOR_POWER_CELL is the default value of mState, so a new attractor starts out
        /// waiting for its first cell to finish.
        /// </summary>
        public enum THBreachAttractorStates
        {
            WAITING_FOR_POWER_CELL,
            INACTIVE,
            IDLE,
        }

        #endregion

        private const float SPAWN_INTERVAL = 600.0f;
        /// <summary>
        /// Vertical elevator travel that turns the turbine through one full cycle of its key
        /// frames; see the turbine correction in UpdateInternal.
        /// </summary>
        private const float DISTANCE_BETWEEN_TEETH = 48.0f;
        private const float MAX_ELEVATOR_SPEED = 3.0f;
        /// <summary>
        /// Speed gained or lost per elapsed frame, so going from rest to MAX_ELEVATOR_SPEED takes
        /// 3.0 / 0.02 = 150 frames.
        /// </summary>
        private const float ELEVATOR_ACCELERATION = 0.02f;
        /// <summary>
        /// Gradient start Y when the breach is fully attracted; BREACH_RECEDE_Y is the start Y when
        /// fully receded, and the gradient always ends BREACH_DEPTH below its start.
        /// </summary>
        private const float BREACH_ATTRACT_Y = 816.0f;
        private const float BREACH_RECEDE_Y = -240.0f;
        /// <summary>
        /// Frames the breach takes to move fully in each direction: 360 when attracting while IDLE,
        /// 180 when receding in any other state.
        /// </summary>
        private const float BREACH_ATTRACT_TICKS = 360.0f;
        private const float BREACH_RECEDE_TICKS = 180.0f;
        private const float BREACH_DEPTH = 544.0f;
        private const int MAX_DAMAGE_LEVEL = 3;
        /// <summary>
        /// Frames between donaught repositions, cut by REPOSITION_DAMAGE_SPEEDUP per damage level:
        /// 240, 210 and 180 at levels 0, 1 and 2.
        /// </summary>
        private const float REPOSITION_TICKS = 240.0f;
        private const float REPOSITION_DAMAGE_SPEEDUP = 30.0f;

        private ContentManager mContent;
        private THBreachAttractorPowerCell mCurrentPowerCell;
        private THElsenova mElsenova;
        private THBreachAttractorStates mState;
        private THSprite mTurbineSprite;
        private THSprite mHatchSprite;
        private THParallaxSet mParallaxSet;

        private THSoundEffect mElevatorClank;

        /// <summary>
        /// Starts above BREACH_RECEDE_TICKS, so the first non-IDLE update clamps straight to 180
        /// without firing Emerge1, and the breach starts out fully receded at -240.
        /// </summary>
        private float mBreachAttractTicks = BREACH_ATTRACT_TICKS;
        /// <summary>
        /// Current top of the breach gradient; it is recomputed on each live update from
        /// mBreachAttractTicks and written into every BREACH parallax layer.
        /// </summary>
        private float mBreachStartY = BREACH_ATTRACT_Y;
        private float mRepositionTicks = REPOSITION_TICKS;
        private bool mElevatorActive;
        private float mElevatorSpeed;
        /// <summary>
        /// Accumulated elevator travel, applied as the Y position of every non-breach background
        /// parallax layer and used to pick the turbine frame.
        /// </summary>
        private float mElevatorHeight;
        private bool mIndraInRoom;
        /// <summary>
        /// Counter handed out by NextDonaughtPattern; nothing lowers it.
        /// </summary>
        private int mDonaughtPattern;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("BreachAttractor", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THBreachAttractor(content, npcData, position);
        }

        /// <summary>
        /// Filled by OnRoomActivate from the room's NPC list; until then, enable and disable
        /// notifications reach no factory.
        /// </summary>
        private List<THDonaughtFactory> mDonaughtFactories = new List<THDonaughtFactory>();

        /// <summary>
        /// Raised only by OnElsenovaHit; values 0 to 2 select the idle and inactive animations, and
        /// reaching MAX_DAMAGE_LEVEL starts death.
        /// </summary>
        private int mDamageLevel;

        public THBreachAttractor(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mContent = content;
            // Plays the full-health idle animation, since mDamageLevel is still 0 at this point.
            PlayIdleAnim();
            mSprite.SetPosition(position);
            position = mSprite.GetAttachmentPoint(0);
            // The first cell is spawned at attachment point 0 and added to the room; SetAttractor
            // must follow so the cell can report its construction and death back here.
            mCurrentPowerCell = (THBreachAttractorPowerCell) DalviLin.GetGameplay().GetNPCFactory().Create(mContent, (THMapObject) null,
                    "BreachAttractorPowerCell", mSprite.GetAttachmentPoint(0), false, false);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mCurrentPowerCell);
            mCurrentPowerCell.SetAttractor(this);
            mTurbineSprite = DalviLin.GetGameplay().GetCurrentArea().GetSpriteTile("Area9Turbine");
            mHatchSprite = DalviLin.GetGameplay().GetCurrentArea().GetSpriteTile("Area9Hatch");
            mHatchSprite.PlayAnimation("Area9Hatch", true);

            mParallaxSet = DalviLin.GetGameplay().GetCurrentWorldLayer().GetParallaxSet();

            // Seeds every BREACH layer's gradient with the attracted range, 816 to 816 + 544 =
            // 1360, before the first update moves it.
            foreach (THParallaxLayer layer in mParallaxSet.mParallaxLayers)
            {
                THParallaxData data = layer.GetParallaxData();
                if (data.mType == THParallaxType.BREACH)
                {
                    data.mGradientData.mStartY = mBreachStartY;
                    data.mGradientData.mEndY = mBreachStartY + BREACH_DEPTH;
                }
            }

            mElevatorClank = GetAdditionalSound("ElevatorClank");
        }

      

        public THBreachAttractorStates GetState()
        {
            return mState;
        }

        public int NextDonaughtPattern()
        {
            // Post-increment: the first call returns 0, then 1, 2 and so on.
            return mDonaughtPattern++;
        }

        public override void OnRoomActivate()
        {
            base.OnRoomActivate();

            // Scans the room's NPCs once; if several Elsenova NPCs are present, the last one in
            // the list is kept.
            foreach (DalviLinObject gameObj in DalviLin.GetGameplay().GetCurrentRoom().GetNPCs())
            {
                if (gameObj is  THDonaughtFactory)
                {

                    THDonaughtFactory factory = (gameObj as THDonaughtFactory);
                    if (factory != null)
                        mDonaughtFactories.Add(factory);
                }
                else if (gameObj is THElsenova)
                {
                    mElsenova = (THElsenova) gameObj;
                }
            }

        }

        /// <summary>
        /// Closing the hatch and setting this flag is what lets the power cell start taking damage;
        /// see THBreachAttractorPowerCell.TakeDamage.
        /// </summary>
        internal void OnIndraEnteredRoom()
        {
            mHatchSprite.PlayAnimation("Area9HatchClose", true);
            mIndraInRoom = true;

        }

        public bool GetIndraInRoom()
        {


            return mIndraInRoom;
        }

        private void StartElevator()
        {
            mElevatorActive = true;
        }

        private void StopElevator()
        {
            mElevatorActive = false;
        }

        private void PlayIdleAnim()
        {
            // Levels outside 0 to 2 match no case and leave the current animation playing.
            switch (mDamageLevel)
            {
                case 0:
                    mSprite.PlayAnimation("BreachAttractorFullHealth", true);
                    break;
                case 1:
                    mSprite.PlayAnimation("BreachAttractorDamage1", true);
                    break;
                case 2:
                    mSprite.PlayAnimation("BreachAttractorDamage2", true);
                    break;
            }
        }

        private void PlayInactiveAnim()
        {
            switch (mDamageLevel)
            {
                case 0:
                    mSprite.PlayAnimation("BreachAttractorInactiveFullHealth", true);
                    break;
                case 1:
                    mSprite.PlayAnimation("BreachAttractorInactiveDamage1", true);
                    break;
                case 2:
                    mSprite.PlayAnimation("BreachAttractorInactiveDamage2", true);
                    break;
            }
        }

        /// <summary>
        /// Replaces mCurrentPowerCell with a new cell at attachment point 0 and returns to
        /// WAITING_FOR_POWER_CELL. mBreachAttractTicks is left alone, so the breach stays where the
        /// recede left it until the new cell completes.
        /// </summary>
        public bool SpawnPowerCell()
        {
            mSprite.GetAttachmentPoint(0);
            mCurrentPowerCell = (THBreachAttractorPowerCell) DalviLin.GetGameplay().GetNPCFactory().Create(mContent, (THMapObject) null,
                    "BreachAttractorPowerCell", mSprite.GetAttachmentPoint(0), false, false);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mCurrentPowerCell);
            mCurrentPowerCell.SetAttractor(this);
            GetAdditionalSound("Spawn").Play();

            mState = THBreachAttractorStates.WAITING_FOR_POWER_CELL;
            return true;
        }

        internal void OnBreachAttractorPowerCellDeath(THBreachAttractorPowerCell cell)
        {
            // A death from any cell other than the current one is ignored, so a cell that
            // SpawnPowerCell has already replaced cannot deactivate the attractor.
            if (cell == mCurrentPowerCell)
            {
                mCurrentPowerCell = null;
                mState = THBreachAttractorStates.INACTIVE;
                PlayInactiveAnim();
                GetAdditionalSound("Deactivate").Play();

                foreach (THDonaughtFactory factory in mDonaughtFactories)
                {
                    factory.OnBreachAttractorDisabled();
                }

                DalviLin.GetGameplay().mCamera.SetScreenScale(2,30);

                StartElevator();

                // Resetting to 0 restarts the recede, so Emerge1 fires when the counter reaches
                // BREACH_RECEDE_TICKS, 180 frames later.
                mBreachAttractTicks = 0;
            }
        }

        internal void PowerCellComplete()
        {

            // The IDLE guard makes a repeat completion do nothing, so the factories are enabled
            // and Return1 is called once per power-up.
            if (mState != THBreachAttractorStates.IDLE)
            {
                PlayIdleAnim();

                foreach (THDonaughtFactory factory in mDonaughtFactories)
                {
                    factory.OnBreachAttractorEnabled();
                }

                GetAdditionalSound("PowerOn").Play();
                StopElevator();

                // Relies on OnRoomActivate having already found an Elsenova in the room.
                mElsenova.Return1();

                mState = THBreachAttractorStates.IDLE;
                // Restarting from 0 makes the breach attract from the receded position over the
                // full 360 frames.
                mBreachAttractTicks = 0;
            }
        }

        public THElsenova GetElsenova()
        {
            return mElsenova;
        }

        public int GetDamageLevel()
        {
            return mDamageLevel;
        }

        internal void OnElsenovaHit()
        {
            // Example: the third hit takes the level from 2 to 3, which meets MAX_DAMAGE_LEVEL and
            // runs the death branch instead of the idle animation swap.
            mDamageLevel++;
            if (mDamageLevel >= MAX_DAMAGE_LEVEL)
            {
                mState = THBreachAttractorStates.INACTIVE;
                BeginDeath();
                // Each factory is disabled, and its current donaught, if still alive, is killed.
                foreach (THDonaughtFactory factory in mDonaughtFactories)
                {
                    factory.OnBreachAttractorDisabled();
                    THDonaught donaught = factory.GetCurrentDonaught();

                    if (donaught != null && !donaught.IsDyingOrDead())
                    {
                        donaught.Die(false);
                    }

                }
                // The cell can already be null if it died and no replacement has been spawned yet.
                if (mCurrentPowerCell != null)
                    mCurrentPowerCell.BeginDeath();
            }
            else
            {
                PlayIdleAnim();
            }
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            // Music is silenced as soon as death begins, not when it finishes.
            DalviLin.mGame.mAudio.SetMusicVolume(0f);
        }

        /// <summary>
        /// True if at least one factory reports active; with no factories it is false, and the
        /// reposition timer never runs.
        /// </summary>
        private bool FactoriesActive()
        {
            foreach (THDonaughtFactory factory in mDonaughtFactories)
            {
                if (factory.IsActive())
                    return true;
            }
            return false;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Live updates need the attractor alive, not dying and not paused; a dying attractor
            // only animates the breach receding.
            if (mIsAlive && !mIsDying && !mPaused)
            {
                if (mState == THBreachAttractorStates.IDLE)
                {
                    // Example: at 180 of 360 ticks t is 0.5, and SmoothStep puts the start Y
                    // halfway between -240 and 816, at 288.
                    mBreachAttractTicks = Math.Min(BREACH_ATTRACT_TICKS, mBreachAttractTicks + elapsedFrames);
                    float t = mBreachAttractTicks / BREACH_ATTRACT_TICKS;
                    mBreachStartY = MathHelper.SmoothStep(BREACH_RECEDE_Y, BREACH_ATTRACT_Y, t);
                }
                else
                {
                    // prevTicks lets Emerge1 fire only on the frame the counter first crosses
                    // BREACH_RECEDE_TICKS; later frames stay clamped at 180 and call nothing.
                    float prevTicks = mBreachAttractTicks;
                    mBreachAttractTicks += elapsedFrames;
                    if (mBreachAttractTicks >= BREACH_RECEDE_TICKS)
                    {
                        mBreachAttractTicks = BREACH_RECEDE_TICKS;
                        if (prevTicks < BREACH_RECEDE_TICKS)
                        {
                            mElsenova.Emerge1();
                        }
                    }
                    float t = mBreachAttractTicks / BREACH_RECEDE_TICKS;
                    mBreachStartY = MathHelper.SmoothStep(BREACH_ATTRACT_Y, BREACH_RECEDE_Y, t);
                }

                if (FactoriesActive())
                {
                    // The countdown pauses while no factory is active.
                    mRepositionTicks -= elapsedFrames;
                    if (mRepositionTicks <= 0)
                    {
                        mRepositionTicks = REPOSITION_TICKS;

                        // Example: at damage level 2 the next interval is 240 - 2 * 30 = 180
                        // frames; any overshoot below zero is dropped rather than carried over.
                        mRepositionTicks -= mDamageLevel * REPOSITION_DAMAGE_SPEEDUP;

                        DalviLin.mGame.mAudio.mBreathMeterSound.Play();

                        foreach (THDonaughtFactory factory in mDonaughtFactories)
                        {
                            THDonaught donaught = factory.GetCurrentDonaught();

                            if (donaught != null && !donaught.IsDyingOrDead())
                            {
                                donaught.Reposition();
                            }
                        }
                    }
                }

                // Speed ramps up while the elevator is active and coasts down after StopElevator;
                // the halt sound plays once, on the frame the speed would drop below zero.
                if (mElevatorActive)
                {
                    mElevatorSpeed += ELEVATOR_ACCELERATION*elapsedFrames;
                    if (mElevatorSpeed > MAX_ELEVATOR_SPEED) mElevatorSpeed = MAX_ELEVATOR_SPEED;
                }
                else if (mElevatorSpeed > 0)
                {
                    mElevatorSpeed -= ELEVATOR_ACCELERATION*elapsedFrames;
                    if (mElevatorSpeed < 0)
                    {
                        //just finished moving!
                        mElevatorSpeed = 0;
                        GetAdditionalSound("ElevatorHalt").Play();
                    }
                }
                mElevatorSpeed = MathHelper.Clamp(mElevatorSpeed, 0, MAX_ELEVATOR_SPEED);
                // Height only ever grows, since the speed is clamped to values of zero or more.
                mElevatorHeight += mElevatorSpeed*elapsedFrames;

                // Only background layers are changed: BREACH layers get the new gradient range,
                // and every other background layer is moved vertically to the elevator height.
                foreach (THParallaxLayer layer in mParallaxSet.mParallaxLayers)
                {
                    if (layer.GetRenderLayer() == THRenderLayer.BG)
                    {
                        Vector2 position = layer.GetPosition();
                        THParallaxData data = layer.GetParallaxData();
                        if (data.mType == THParallaxType.BREACH)
                        {

                            data.mGradientData.mStartY = mBreachStartY;
                            data.mGradientData.mEndY = mBreachStartY + BREACH_DEPTH;
                        }
                        else
                        {

                            position.Y = mElevatorHeight;
                            layer.SetPosition(position);
                        }
                    }
                }

                //correct the turbine
                int frames = mTurbineSprite.GetKeyFrameCount();
                // Example: with 8 key frames each frame covers 48 / 8 = 6 units, so a height of
                // 100 gives 16 ticks, which wraps to frame 0.
                float unitHeight = DISTANCE_BETWEEN_TEETH/frames;
                int turbineTicks = (int) (mElevatorHeight/unitHeight);
                turbineTicks %= frames;

                int prevFrame = mTurbineSprite.GetKeyFrameIndex();
                mTurbineSprite.SetFrameIndex(turbineTicks);
                // The clank plays each time the turbine wraps back to frame 0, which happens once
                // per DISTANCE_BETWEEN_TEETH of travel.
                if (mTurbineSprite.GetKeyFrameIndex() == 0 && prevFrame != 0)
                {
                    mElevatorClank.Play();
                }

                // Called with 0 elapsed frames, since the frame index has just been set directly
                // from the height.
                mTurbineSprite.Update(0);
            }
            else if (mIsDying)
            {
                // t is 0 when mDeathTicks equals the death duration and 1 when it reaches zero.
                // Math.Min keeps the breach from moving back down if it was already higher than
                // the death curve.
                float t = 1.0f - mDeathTicks/mNPCData.mDeathDuration;
                mBreachStartY = Math.Min(mBreachStartY, MathHelper.SmoothStep(BREACH_ATTRACT_Y, BREACH_RECEDE_Y, t));
                foreach (THParallaxLayer layer in mParallaxSet.mParallaxLayers)
                {
                    if (layer.GetRenderLayer() == THRenderLayer.BG)
                    {
                        THParallaxData data = layer.GetParallaxData();
                        if (data.mType == THParallaxType.BREACH)
                        {

                            data.mGradientData.mStartY = mBreachStartY;
                            data.mGradientData.mEndY = mBreachStartY + BREACH_DEPTH;
                        }
                    }
                }
                
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
