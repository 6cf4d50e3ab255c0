/*
 * Spawns one Donaught at a time from its first attachment point once activated by
 * OnIndraEnteredRoom. The countdown runs only while no Donaught is alive and a THBreachAttractor
 * found in OnRoomActivate exists, is not dying or dead, and is IDLE. Each attractor enable raises
 * the attack phase, which picks the next Donaught's weapon and shortens spawn delays. The current
 * Donaught's death rearms the countdown.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using log4net;

namespace WelveRex
{
    [THFactory(typeof(THDonaughtFactory))]
    class THDonaughtFactory : THNPC
    {
        /// <summary>
        /// Spawn delays are drawn between these bounds and then scaled, depending on the phase and
        /// on where the delay is set.
        /// </summary>
        public static float MIN_SPAWN_INTERVAL = 180.0f;
        public static float MAX_SPAWN_INTERVAL = 360.0f;

        private ContentManager mContent;
        private THBreachAttractor mBreachAttractor;
        private THDonaught mCurrentDonaught;
        private float mSpawnFrames;
        private bool mActivated;
        private int mAttackPhase;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("DonaughtFactory", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDonaughtFactory(content, npcData, position);
        }

        public THDonaughtFactory(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mContent = content;
            mSprite.PlayAnimation("DonaughtFactoryAssemble", true);
            mSprite.SetPosition(position);
            mSprite.SetLockToBeat(true);
            // The first spawn comes sooner: 180 to 360 scaled by 0.25 gives 45 to 90 frames.
            mSpawnFrames = mRandom.NextFloat(MIN_SPAWN_INTERVAL, MAX_SPAWN_INTERVAL) * 0.25f;
        }

        internal void OnIndraEnteredRoom()
        {
            mActivated = true;
        }

        public override void OnRoomActivate()
        {
            base.OnRoomActivate();
            // Only the first THBreachAttractor in the room's NPC list is kept. If none is found,
            // mBreachAttractor keeps its previous value, and while it is null the update never
            // counts down.
            foreach (DalviLinObject obj in DalviLin.GetGameplay().GetCurrentRoom().GetNPCs())
            {
                if (obj is THBreachAttractor)
                {
                    mBreachAttractor = obj as THBreachAttractor;
                    return;
                }
            }
        }

        public bool SpawnDonaught()
        {
            Vector2 pos = mSprite.GetAttachmentPoint(0);
            // SetFactory must come before Reposition, because Reposition reads the attractor that
            // SetFactory stores. mSpawnFrames is not reset here, so it stays at or below zero
            // until OnDonaughtDeath or OnBreachAttractorEnabled sets it.
            mCurrentDonaught = (THDonaught)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "Donaught", mSprite.GetAttachmentPoint(0), false, false);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mCurrentDonaught);
            mCurrentDonaught.SetFactory(this, mBreachAttractor, mAttackPhase);
            mCurrentDonaught.Reposition();
            GetAdditionalSound("Spawn").Play();
            mSprite.PlayAnimation("DonaughtFactoryIdle", true);

            return true;
        }

        internal void OnDonaughtDeath(THDonaught donaught)
        {
            // Deaths of any other Donaught are ignored. The countdown is rearmed only while the
            // attractor is IDLE: phase 0 gives 180 to 360 frames, phase 1 gives 135 to 270, and
            // phase 2 or more gives 90 to 180.
            if (donaught == mCurrentDonaught)
            {
                mCurrentDonaught = null;
                if (mBreachAttractor.GetState() == THBreachAttractor.THBreachAttractorStates.IDLE)
                {
                    mSprite.PlayAnimation("DonaughtFactoryAssemble", true);
                    mSpawnFrames = mRandom.NextFloat(MIN_SPAWN_INTERVAL, MAX_SPAWN_INTERVAL);
                    if (mAttackPhase == 1)
                    {
                        mSpawnFrames *= 0.75f;
                    }
                    else if (mAttackPhase >= 1)
                    {
                        mSpawnFrames *= 0.50f;
                    }
                }
            }
        }

        internal void OnBreachAttractorDisabled()
        {
            mSprite.PlayAnimation("DonaughtFactoryIdle", true);
        }

        internal void OnBreachAttractorEnabled()
        {
            // Each call raises the phase by one, so the next Donaught spawned uses the next weapon
            // type. With no Donaught alive, the countdown is set to half the normal range: phase 1
            // gives 67.5 to 135 frames, and phase 2 or more gives 45 to 90.
            mAttackPhase++;
           
            if (mCurrentDonaught == null)
            {
                mSprite.PlayAnimation("DonaughtFactoryAssemble", true);
                mSpawnFrames = mRandom.NextFloat(MIN_SPAWN_INTERVAL, MAX_SPAWN_INTERVAL) * 0.5f;
                if (mAttackPhase == 1)
                {
                    mSpawnFrames *= 0.75f;
                }
                else if (mAttackPhase >= 1)
                {
                    mSpawnFrames *= 0.50f;
                }
            }
        }

        public THDonaught GetCurrentDonaught()
        {
            return mCurrentDonaught;
        }

        public bool IsActive()
        {
            return mActivated;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // The spawn countdown advances only when every condition below holds; otherwise it
            // keeps its value.
            if (mIsAlive && !mIsDying && !mPaused)
            {
                if (mActivated)
                {
                    if (mCurrentDonaught == null)
                    {
                        if (mBreachAttractor != null)
                        {
                            if (!mBreachAttractor.IsDyingOrDead() && mBreachAttractor.GetState() == THBreachAttractor.THBreachAttractorStates.IDLE)
                            {
                                mSpawnFrames -= elapsedFrames;

                                if (mSpawnFrames <= 0f)
                                {
                                    SpawnDonaught();
                                }
                            }
                        }
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        
    }
}
