/*
 * Runs a nest that releases a limited supply of bugs from its attachment points and, when
 * address-glitched, sprays health drops instead. Create reads the NPC's save record, returning
 * null for a dead nest and swapping to the infected data once the stamp is more than 120 units
 * old. The constructor builds all bugs up front in a reservoir. Each update counts down a shared
 * timer and moves the next reservoir bug into the first empty slot of mCurrentSpitBugs. Bugs call
 * OnSpitBugDeath to free their slot, and the nest detaches them on a glitch or on its own death so
 * those calls stop.
 */
using System;
using Microsoft.Xna;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSpitbugNest))]
    internal class THSpitbugNest : THNPC
    {
        /// <summary>
        /// Lifetime total of bugs the nest can release; once all have spawned it never spawns
        /// again, even when slots empty.
        /// </summary>
        public static int TOTAL_SPITBUGS = 9;
        public static float SPAWN_INTERVAL = 180.0f;

        ContentManager mContent;
        /// <summary>
        /// Pre-built bugs used in order; each entry is set to null once its bug spawns.
        /// </summary>
        THSpitBug[] mSpitBugReservoir;
        /// <summary>
        /// One slot per sprite attachment point; a slot holds the live bug spawned there, or null.
        /// </summary>
        THSpitBug[] mCurrentSpitBugs;
        int mCurrentSpitBugCount = 0;
        int mSpitBugsSpawned = 0;
        /// <summary>
        /// Countdown to the next spawn or health-drop batch, set back to SPAWN_INTERVAL after each
        /// one.
        /// </summary>
        float mElapsedFrames = 0.0f;

        const float HEALTHDROP_DISTANCE = 8.0f;
        const float SPAWN_SPEED = 4.0f;
        const int HEALTHDROP_RADIUS = 8;
        const int HP_PER_GLICH_HEALTHDROP = 32;
        const int TOTAL_GLITCH_HEALTHDROPS = 50;
        /// <summary>
        /// Number of health-drop batch attempts; only the first TOTAL_GLITCH_HEALTHDROPS of them
        /// spawn drops.
        /// </summary>
        int mGlitchHealthDrops = 0;
        bool mInfected;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSpitbugNest", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THSaveData mSave = DalviLin.mGame.GetCurrentSave();
            // The same coarse unit as the infection stamp in UpdateInternal: 432000 frames give
            // 432000 / 60 / 60 = 120.
            int frame = (int)((float)(mSave.mEffectiveFrames / 60.0) / 60.0f);

            THNPCSaveData mSaveData = mSave.GetNPCSaveData(mapObject.mID);
            if (mSaveData == null)
            {
                mSaveData = new THNPCSaveData(mapObject.mName, mapObject.mID);
                mSave.UpdateNPCSaveData(mSaveData);
            }

            if (mSaveData.mIsAlive)
            {
                int test = frame - mSaveData.mInfectionTime;
                bool infected = false;
                // An infection time of -1 means the nest was never touched; more than 120 units
                // since the stamp selects the infected data.
                if (mSaveData.mInfectionTime != -1 && test > 120)
                {
                    infected = true;
                    npcData = DalviLin.GetGameplay().GetNPCFactory().GetNPCData(npcData.mName + "Infected");
                }

                THSpitbugNest ret = new THSpitbugNest(content, npcData, position, mapObject, infected);
                return ret;
            }

            return null;
        }


        public THSpitbugNest(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject, bool infected) 
            : base(content, npcData, position, mapObject)
        {
            mContent = content;
            mInfected = infected;

            string spitBugType;

            if (infected)
            {
                mSprite.PlayAnimation("SpitBugNestIdle");
                spitBugType = "SpitBugInfected";
            }
            else
            {
                mSprite.PlayAnimation("Idle");
                spitBugType = "SpitBug";
            }

            mSprite.SetPosition(position);
            mSprite.SetLockToBeat(true);

            mSpitBugReservoir = new THSpitBug[TOTAL_SPITBUGS];
            // Every reservoir bug is created at the nest's position and given the nest's infection
            // state before any of them spawns.
            for (int i = 0; i < TOTAL_SPITBUGS; i++)
            {
                // Create a Spitbug
                mSpitBugReservoir[i] = (THSpitBug)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, spitBugType, position, false, false);
                mSpitBugReservoir[i].SetInfected(infected);
            }

            // The slot array is sized from the sprite, so the number of bugs alive at once is
            // capped at the attachment point count.
            mCurrentSpitBugs = new THSpitBug[mSprite.GetNumAttachmentPoints()];

            // The first spawn comes after a random 30 to 89 frames, because Next's upper bound is
            // exclusive.
            mElapsedFrames = mRandom.Next(30, 90);
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);

            // An address glitch disables sprite collision and detaches the live bugs, which then
            // stop drifting from the nest and no longer report their deaths.
            if (glitchType == THGlitchType.ADDRESS)
            {
                THSprite sprite = (THSprite)mSprite;
                sprite.SetSpriteCollisionFlags(THSpriteCollisionFlags.DISABLED);

                for (int i = 0; i < mCurrentSpitBugs.Length; i++)
                {
                    if (mCurrentSpitBugs[i] != null)
                    {
                        mCurrentSpitBugs[i].SetNest(null);
                    }
                }
            }
        }

        public override THAllegiance GetAllegiance()
        {
            // While address-glitched, the nest reports ALL as its allegiance.
            if ((GetGlitchTypes() & THGlitchType.ADDRESS) == THGlitchType.ADDRESS)
            {
                return THAllegiance.ALL;
            }
            else
            {
                return base.GetAllegiance();
            }
        }

        public override void BeginDeath()
        {

            // Bugs are detached before the slot array is set to null, so a later bug death cannot
            // reach OnSpitBugDeath with a null array.
            for (int i = 0; i < mCurrentSpitBugs.Length; i++)
            {
                if (mCurrentSpitBugs[i] != null)
                {
                    mCurrentSpitBugs[i].SetNest(null);
                }
            }
            mCurrentSpitBugs = null;

            mSprite.SetLockToBeat(false);

            PlayAdditionalSound("Roar1", mPosition, 1.0f);

            CreateItemDrop();

            mIsDying = true;

            // A persistent nest is recorded dead in the save, so Create returns null on later
            // visits.
            if (mNPCData.mPersistent && mNPCSaveData != null)
            {
                mNPCSaveData.mIsAlive = false;
                DalviLin.mGame.GetCurrentSave().UpdateNPCSaveData(mNPCSaveData);
            }

            mSprite.PlayAnimation("SpitBugNestDeath");

            // Spawn Death Shatter
            if (!string.IsNullOrEmpty(mNPCData.mDeathShatter))
            {
                THSpriteShatterData shatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mNPCData.mDeathShatter);
                THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
                // The shatter runs as many times as its data's iteration count.
                for (int i = 0; i < shatterData.GetNumIterations(); i++)
                {
                    THSpriteShatter.DoSpriteShatter(particleManager, shatterData, mSprite, DalviLin.GetGameplay().GetNPCEffect(),
                        false);
                }
            }
        }

        /// <summary>
        /// Left empty, so a call to Die does nothing here; the death work is done in BeginDeath.
        /// </summary>
        public override void Die()
        {
        }

        public bool SpawnSpitBug(int index)
        {
            // Returns false once the reservoir is used up. Otherwise the next reservoir bug is
            // placed at the attachment point for index, added to the room, recorded in that slot
            // and linked back to this nest.
            if (mSpitBugsSpawned >= TOTAL_SPITBUGS)
            {
                return false;
            }

            Vector2 spawnPos = mSprite.GetAttachmentPoint(index);
            
            THSpitBug spitbug = mSpitBugReservoir[mSpitBugsSpawned];
            spitbug.SetPosition(spawnPos);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(spitbug);
            mCurrentSpitBugs[index] = spitbug;
            mCurrentSpitBugCount++;
            mSpitBugReservoir[mSpitBugsSpawned] = null;
            mSpitBugsSpawned++;
            spitbug.SetNest(this);

            PlayAdditionalSound("Roar2", spawnPos, 1.0f);

            return true;
        }

        public bool SpawnHealthDrop()
        {

            // The post-increment compares the old count, so exactly 50 batches spawn; later calls
            // only raise the counter and still return true.
            if (mGlitchHealthDrops++ < TOTAL_GLITCH_HEALTHDROPS)
            {
                int index = mRandom.Next(0, mSprite.GetNumAttachmentPoints());
                Vector2 spawnPos = mSprite.GetAttachmentPoint(index);

                Vector2 directionFromCenter = spawnPos - mPosition;
                directionFromCenter.Normalize();

                // Drops aim at a point 8 pixels beyond the attachment point, directly away from
                // the nest's position.
                Vector2 firstMidpoint = spawnPos + directionFromCenter * HEALTHDROP_DISTANCE;

                THItemData hpData = DalviLin.mGame.GetItemFactory().GetItemData("HealthDrop1");

                // Integer division sets the batch size: a drop value of 8 gives 32 / 8 = 4 drops,
                // and a value above 32 gives none.
                int amount = HP_PER_GLICH_HEALTHDROP / (int)hpData.mValue;

                for (int i = 0; i < amount; i++)
                {
                    // Next's upper bound is exclusive, so each offset axis falls in [-8, 7]; the
                    // velocity is the normalized direction to the jittered target, times 4.
                    Vector2 offset = new Vector2(mRandom.Next(-HEALTHDROP_RADIUS, HEALTHDROP_RADIUS), mRandom.Next(-HEALTHDROP_RADIUS, HEALTHDROP_RADIUS));

                    Vector2 spawnVelocity = firstMidpoint + offset - spawnPos;
                    spawnVelocity.Normalize();
                    spawnVelocity *= SPAWN_SPEED;

                    // Create a Health Drop and spawn it
                    THConsumableItem item = DalviLin.mGame.GetItemFactory().CreateConsumable("HealthDrop1", spawnPos);
                    item.SetSpawnVelocity(spawnVelocity);
                    DalviLin.GetGameplay().GetCurrentRoom().AddConsumable(item);
                }

                PlayAdditionalSound("Roar2", spawnPos, 1f);
            }

            return true;

        }

        internal void OnSpitBugDeath(THSpitBug spitbug)
        {
            // Finds the dying bug's slot by reference, frees it and lowers the live count so
            // spawning can resume; a bug that is in no slot throws.
            for (int i = 0; i < mCurrentSpitBugs.Length; i++)
            {
                if (mCurrentSpitBugs[i] == spitbug)
                {
                    mCurrentSpitBugs[i] = null;
                    mCurrentSpitBugCount--;
                    return;
                }
            }
            throw new Exception("Spitbug notified Nest of death, but Nest doesn't contain spitbug!");
        }

        protected override void UpdateInternal(float elapsedFrames)
        {

            THHero hero = DalviLin.GetGameplay().GetHero();

            // A one-time infection stamp, set when the save has the drone and the hero's hit
            // bounds touch the nest's hurt bounds.
            if (mNPCSaveData.mInfectionTime == -1)
            {
                if (DalviLin.mGame.GetCurrentSave().mHasDrone)
                {
                    THCollidable hitBounds = hero.GetWorldHitBounds();
                    if (hitBounds.ComputeIntersection(GetWorldHurtBounds().CreateBoundingRect()))
                    {

                        int frame = (int)((float)(DalviLin.mGame.GetCurrentSave().mEffectiveFrames / 60.0) / 60.0f);
                        mNPCSaveData.mInfectionTime = frame;
                    }


                }

            }

            if (mIsAlive && !mIsDying && !mPaused)
            {
                if (!IsGlitched(THGlitchType.ADDRESS))
                {
                    // The countdown runs only while a slot is empty and bugs remain. While all
                    // slots are full it pauses and later resumes from where it stopped.
                    if (mCurrentSpitBugCount < mCurrentSpitBugs.Length && mSpitBugsSpawned < TOTAL_SPITBUGS)
                    {

                        mElapsedFrames -= elapsedFrames;
                        if (mElapsedFrames <= 0)
                        {
                            // Only the first empty slot is filled per expiry, so at most one bug
                            // appears every 180 frames.
                            for (int i = 0; i < mCurrentSpitBugs.Length; i++)
                            {
                                if (mCurrentSpitBugs[i] == null)
                                {

                                    SpawnSpitBug(i);
                                    break;
                                }
                            }
                            mElapsedFrames = SPAWN_INTERVAL;
                        }
                    }
                }
                else
                {
                    // While address-glitched, the same timer paces the health-drop batches instead
                    // of bugs.
                    mElapsedFrames -= elapsedFrames;
                    if (mElapsedFrames <= 0)
                    {
                        SpawnHealthDrop();
                        mElapsedFrames = SPAWN_INTERVAL;
                    }
                }

            }

            base.UpdateInternal(elapsedFrames);

        }
    }
}
