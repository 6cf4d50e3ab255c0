/*
 * Drives a segmented serpent enemy. The head travels along the room's numbered path objects toward
 * the path nearest the hero, and twenty body-segment NPCs trail it through position history
 * buffers kept in linked THSerpentDroneBodySegHolder objects. Each update steps motion in whole
 * frames and re-aims every segment. It then runs the IDLE, CHARGEUP, ATTACK cycle that fires the
 * head's spark spawner, and toggles a timed steam discharge from four fixed body segments. Hits on
 * any segment land on the head, which mirrors its damage amount back to the segments and, on
 * death, schedules their deaths one after another.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSerpentDrone))]
    internal class THSerpentDrone : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// Attack cycle: IDLE waits out the attack cool-down and needs a target, CHARGEUP lasts
        /// CHARGEUP_FRAMES, and ATTACK emits sparks for ATTACK_FRAMES before returning to IDLE.
        /// </summary>
        enum THSerpentDroneStates
        {
            IDLE,
            CHARGEUP,
            ATTACK,
        }

        #endregion

        /// <summary>
        /// Path the head is on; together with mCurrentVertexIndex, the head always moves toward
        /// vertex mCurrentVertexIndex + 1 of this path, wrapping at the end.
        /// </summary>
        private THMapObject mCurrentPathObject;
        /// <summary>
        /// Path objects indexed by their PathNum property, so PathNums must run from 0 to Count - 1
        /// with no gaps or duplicates, or the constructor's indexing throws or leaves empty slots.
        /// </summary>
        private THMapObject[] mPathObjects;
        private int mCurrentPathNum;
        private int mCurrentVertexIndex;



        private const int NUM_BODY_SEGS = 20;
        private const float HEAD_SEG_LENGTH = 37f;
        private const float BODY_SEG_LENGTH = 40f;
        internal const float SPEED = 1.75f;
		/// <summary>
		/// Fractional frames carried between updates so that motion always runs in whole one-frame
		/// steps.
		/// </summary>
		private float mElapsedFrames;
        /// <summary>
        /// In degrees; converted to radians at the vision check.
        /// </summary>
        private const float FOV = 180;
        private const float VISION_RANGE = 144f;

        private const float CHARGEUP_FRAMES = 60f;
        private const float INVINCIBILITY_FRAMES = 60f;
        private THSerpentDroneStates mState;

        private const float ATTACK_FRAMES = 60f;
        private float mAttackFrames;
        private float mAttackChargeUpFrames;
        /// <summary>
        /// Frames left before IDLE may start a new charge-up; set from the attack weapon's
        /// cool-down when an attack ends.
        /// </summary>
        private float mAttackCoolDownFrames;
        private THParticleSpawner mAttackSpawner;
		/// <summary>
		/// While above zero, TakeDamage ignores every hit; counted down only inside motion steps.
		/// </summary>
		private float mInvincibilityFrames;

        private const float DISCHARGE_FRAMES = 300f;
        private const int NUM_DISCHARGE_SEGMENTS = 4;
        /// <summary>
        /// Index gap between venting body segments: 4 segments spaced by 5 gives segments 0, 5, 10
        /// and 15, so (NUM_DISCHARGE_SEGMENTS - 1) * spacing must stay below NUM_BODY_SEGS.
        /// </summary>
        private const int DISCHARGE_SEGMENT_SPACING = 5;
        private const float DISCHARGE_COOLDOWN = 180f;
        private bool mDischarging;
        private float mDischargeFrames;
        private float mDischargeCoolDownFrames;
        /// <summary>
        /// Unit heading of the head; it keeps its last value during a step where the head is within
        /// SPEED of a vertex.
        /// </summary>
        private Vector2 mCurrentDirection;
        private THWeapon mAttackWeapon;
        private THWeapon mDischargeWeapon;
        private THCharacter mTargetEnemy;
        private THSerpentDroneBodySegHolder mHeadSeg;


        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSerpentDrone", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            return new THSerpentDrone(content, npcData, position, mapObject);
        }

        /// <summary>
        /// Body-segment index of each venting segment, filled in the constructor.
        /// </summary>
        private int[] mDischargeSegments = new int[NUM_DISCHARGE_SEGMENTS];
        /// <summary>
        /// For each venting segment, three spawner pairs matched to that segment sprite's
        /// attachment points 0, 1 and 2.
        /// </summary>
        private List<List<DischargeSpawnerHolder>> mDischargeSpawners = new List<List<DischargeSpawnerHolder>>(NUM_DISCHARGE_SEGMENTS);
        private THSoundEffect[] mSteamSounds = new THSoundEffect[NUM_DISCHARGE_SEGMENTS];
        private List<THSerpentDroneBodySegHolder> mBodySegs = new List<THSerpentDroneBodySegHolder>(NUM_BODY_SEGS);

        private class DischargeSpawnerHolder
        {
            internal THParticleSpawner mSteamSpawner;
            internal THParticleSpawner mDistortionSpawner;
        }

        public THSerpentDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            mSprite.PlayAnimation("HeadIdle", true);

            mCurrentDirection = Vector2.UnitX;
            mVelocity = Vector2.Zero;


            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            room.GetNearestPathObject(position, out mCurrentPathObject, out mCurrentVertexIndex);
            mCurrentPathNum = int.Parse(mCurrentPathObject.GetProperty("PathNum"));

            List<THMapObject> pathObjects = room.GetPathObjects();
            mPathObjects = new THMapObject[pathObjects.Count];
            foreach (THMapObject pathObject in pathObjects)
            {
                int pathNum = int.Parse(pathObject.GetProperty("PathNum"));
                mPathObjects[pathNum] = pathObject;
            }

            SetPosition(mCurrentPathObject.mVertices[mCurrentVertexIndex]);


            // Ring-buffer lengths for segment trailing: ceil(37 / 1.75) = 22 entries for the head
            // and ceil(40 / 1.75) = 23 for each body segment, so each follower lags its parent by
            // a fixed number of one-frame steps at SPEED.
            int headSyncFrames = (int)Math.Ceiling(HEAD_SEG_LENGTH / SPEED);
            int bodySyncFrames = (int)Math.Ceiling(BODY_SEG_LENGTH / SPEED);

			//Head
			mHeadSeg = new THSerpentDroneBodySegHolder(this);
			// With no parent, the head holder only records its own positions and follows nothing.
			mHeadSeg.Initialize(null, mPosition, headSyncFrames);

			THSerpentDroneBodySegHolder currentBodySeg = mHeadSeg;

            //Body
            for (int i = 0; i < NUM_BODY_SEGS; ++i)
            {
                THSerpentDroneBodySeg seg = 
                    (THSerpentDroneBodySeg)DalviLin.GetGameplay().GetNPCFactory().Create(
                        content, null, "SerpentDroneBodySeg", mPosition, false, false);
                // Links the segment back to this head so its hits are forwarded to TakeDamage
                // here.
                seg.SetParent(this);
                
                // HACK HACK HACK
                THSprite sprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
                sprite.PlayAnimation("BodyIdle", true);
                sprite.SetFrameCount(i * 0.5f);
                seg.SetSprite(sprite);

                // END HACK
                THSerpentDroneBodySegHolder segHolder = new THSerpentDroneBodySegHolder(seg);
                // Chains each holder behind the previous one, starting from the head, so segment i
                // follows segment i - 1.
                segHolder.Initialize(currentBodySeg, mPosition, bodySyncFrames);

                currentBodySeg = segHolder;
                mBodySegs.Add(segHolder);
            }

            // Segments are added to the room from the tail toward the head.
            for (int i = NUM_BODY_SEGS - 1; i >= 0; --i)
            {
                DalviLin.GetGameplay().GetCurrentRoom().AddNPCImmediate(mBodySegs[i].GetNPC());
            }

            //Effects
            THParticleManager manager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mAttackSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("SerpentDroneSparks"), DalviLin.mGame.GetSpriteEffect());
            // Spawners start with zero emission; BeginAttack and DischargeSegment raise it.
            mAttackSpawner.SetEmissionScale(0f);

            for (var i = 0; i < NUM_DISCHARGE_SEGMENTS; ++i)
            {
                mDischargeSegments[i] = i * DISCHARGE_SEGMENT_SPACING;
                List<DischargeSpawnerHolder> currentSpawners = new List<DischargeSpawnerHolder>();
                mDischargeSpawners.Add(currentSpawners);
                for (var j = 0; j < 3; ++j)
                {
                    DischargeSpawnerHolder holder = new DischargeSpawnerHolder();
                    holder.mSteamSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("SerpentDroneSteam"), DalviLin.mGame.GetSpriteEffect());
                    holder.mDistortionSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("SerpentDroneDistortion"), DalviLin.mGame.GetSpriteEffect());
                    currentSpawners.Add(holder);

                    holder.mSteamSpawner.SetEmissionScale(0f);
                    holder.mDistortionSpawner.SetEmissionScale(0f);

                }
                // One looped steam sound per venting segment, created paused; DischargeSegment
                // resumes it.
                mSteamSounds[i] = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("UnderwaterSteamLoop", 1);
                mSteamSounds[i].SetLooped(true);
                mSteamSounds[i].Pause();
            }

            mAttackWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SerpentDroneAttack");
            mDischargeWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SerpentDroneSteam");

            // Snaps the vertex index to the vertex nearest the spawn point and enters IDLE.
            BeginMotion();

            {
                // Pre-runs 23 * 20 = 460 one-frame updates so the body unrolls along the path
                // instead of starting stacked on the spawn point; resetting the discharge
                // cool-down before every step keeps steam from starting during this warm-up.
                var syncFrames = bodySyncFrames * NUM_BODY_SEGS;
                for (var i = 0; i < syncFrames; ++i)
                {
                    mDischargeCoolDownFrames = DISCHARGE_COOLDOWN;
                    UpdateInternal(1f);
                }
            
            }


        }

        internal override void OnAddedToRoom(THRoom room)
        {
            base.OnAddedToRoom(room);
            
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }

        /// <summary>
        /// Chooses the next target from the hero's position. If the hero's nearest path is the
        /// current one, the target is simply the next vertex. Otherwise the next path is one
        /// PathNum closer to the hero's path, and the target is the current path's vertex nearest
        /// that path's bounds centre, where UpdateMotion hands over. Paths are therefore crossed in
        /// PathNum order, one at a time.
        /// </summary>
        private void ComputeDestinationPath(out int nextPathNum, out int targetVertexIndex)
        {
            Vector2 targetPosition = DalviLin.GetGameplay().GetHero().GetWorldHurtBounds().mCenter;

            THMapObject nearestPathObject;
            int nearestVertexIndex;

            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(targetPosition, out nearestPathObject, out nearestVertexIndex);

            if (nearestPathObject == mCurrentPathObject)
            {
                nextPathNum = mCurrentPathNum;
                targetVertexIndex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length;
                return;
            }

            if (int.Parse(nearestPathObject.GetProperty("PathNum")) > mCurrentPathNum)
            {
                nextPathNum = mCurrentPathNum + 1;
            }
            else
            {
                nextPathNum = mCurrentPathNum - 1;
            }

            THMapObject targetPath = mPathObjects[nextPathNum];

            float nearestVertexDistance;

            mCurrentPathObject.GetNearestVertex(targetPath.GetBounds().Center, out targetVertexIndex, out nearestVertexDistance);
        }


        private void BeginMotion()
        {
            int vertexIndex;
            float minDistance;
            mCurrentPathObject.GetNearestVertex(mPosition, out vertexIndex, out minDistance);
            mCurrentVertexIndex = vertexIndex;



            mSprite.PlayAnimation("HeadIdle", true);
            mState = THSerpentDroneStates.IDLE;
        }

        /// <summary>
        /// Opens the head and restarts the charge-up count; UpdateInternal switches to ATTACK after
        /// CHARGEUP_FRAMES.
        /// </summary>
        private void BeginChargeUp()
        {
            mSprite.PlayAnimation("HeadOpen", true);
            mSprite.QueueAnimation("HeadOpenIdle",0);
            mState = THSerpentDroneStates.CHARGEUP;
            mAttackChargeUpFrames = 0f;

            PlayAdditionalSound("Roar1",mPosition,1f);
        }

        private void BeginAttack()
        {
            mAttackFrames = 0f;
            mState = THSerpentDroneStates.ATTACK;

            // A DISABLE hack on the head suppresses the sparks and sound, but the state still
            // lasts its full ATTACK_FRAMES.
            if (!HasStatusHack(THHackEffectType.DISABLE))
            {
                mAttackSpawner.SetEmissionScale(1.0f);
                PlayAdditionalSound("ElectricBurst", mPosition, 1f);
            }
        }

        private void EndAttack()
        {
            mAttackFrames = 0f;
            mAttackCoolDownFrames = mAttackWeapon.GetCoolDown();
            mSprite.PlayAnimation("HeadClose", true);
            mSprite.QueueAnimation("HeadIdle", 0);
            mState = THSerpentDroneStates.IDLE;
            mAttackSpawner.SetEmissionScale(0f);
        }

        /// <summary>
        /// Starts a DISCHARGE_FRAMES steam burst from every venting segment at once.
        /// </summary>
        private void BeginDischarge()
        {
            mDischargeFrames = 0f;
            mDischarging = true;

            for (var i = 0; i < mDischargeSegments.Length; ++i)
            {
                DischargeSegment(i);
            }
        }

        /// <summary>
        /// Turns on one venting segment's three spawner pairs and its sound, or keeps them at zero
        /// without starting the sound when that body segment itself carries a DISABLE hack.
        /// </summary>
        private void DischargeSegment(int dischargeNum)
        {
            var segment = mDischargeSegments[dischargeNum];
            THSerpentDroneBodySegHolder body = mBodySegs[segment];
            THNPC npc = body.GetNPC();
            var forcedZero = npc.HasStatusHack(THHackEffectType.DISABLE);
            var spawners = mDischargeSpawners[dischargeNum];

            // Disable
            if (forcedZero)
            {
                foreach (var holder in spawners)
                {
                    holder.mSteamSpawner.SetEmissionScale(0f);
                    holder.mDistortionSpawner.SetEmissionScale(0f);
                }
            }
            else
            {
                foreach (var holder in spawners)
                {
                    holder.mSteamSpawner.SetEmissionScale(1f);
                    holder.mDistortionSpawner.SetEmissionScale(1f);
                }
                Vector2 position = body.GetPosition();
                mSteamSounds[dischargeNum].Play(position);
                mSteamSounds[dischargeNum].Resume();
            }
        }



        /// <summary>
        /// Silences all steam and restarts the DISCHARGE_COOLDOWN countdown.
        /// </summary>
        private void EndDischarge()
        {
            mDischargeCoolDownFrames = DISCHARGE_COOLDOWN;
            mDischarging = false;
            foreach (var holders in mDischargeSpawners)
            {
                foreach (var holder in holders)
                {
                    holder.mSteamSpawner.SetEmissionScale(0f);
                    holder.mDistortionSpawner.SetEmissionScale(0f);
                }
            }
            for (var i = 0; i < NUM_DISCHARGE_SEGMENTS; ++i)
            {
                mSteamSounds[i].Pause();
            }
        }
        
        /// <summary>
        /// Combined bounds of the head sprite and every body sprite.
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            RectangleF bounds = mSprite.GetVisualBounds();

            foreach (THSerpentDroneBodySegHolder seg in mBodySegs)
            {
                bounds = RectangleF.Union(seg.GetSprite().GetVisualBounds(), bounds);
            }

            return bounds;
        }

        /// <summary>
        /// Only the first call schedules segment deaths; later calls skip the loop.
        /// </summary>
        public override void BeginDeath()
        {
            // First 'time'
            if (!mIsDying && mIsAlive)
            {
                // Segment i starts dying after mDeathDuration * (i + 1) frames. A duration of 30,
                // for example, drops the first segment after 30 frames and the twentieth after
                // 600, so the body dies head to tail.
                for (var i = 0; i < NUM_BODY_SEGS; ++i)
                {
                    ((THSerpentDroneBodySeg)mBodySegs[i].GetNPC()).BeginPreDeath((mNPCData.mDeathDuration * (i + 1)));
                }
            }

            base.BeginDeath();
            
			if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.SerpentDrone))
			{
				DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.SerpentDrone);
			}

			DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);


        }

        /// <summary>
        /// Releases every spawner and stops the steam sounds before the base death handling.
        /// </summary>
        public override void Die()
        {
            THParticleManager manager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            for (var i = 0; i < mDischargeSpawners.Count; ++i)
            {
                for (var j = 0; j < mDischargeSpawners[i].Count; ++j)
                {
                    manager.RemoveSpawner(mDischargeSpawners[i][j].mSteamSpawner);
                    manager.RemoveSpawner(mDischargeSpawners[i][j].mDistortionSpawner);
                }
            }
            manager.RemoveSpawner(mAttackSpawner);

            foreach (var i in mSteamSounds)
            {
                i.Stop();
            }

            base.Die();
        }


		/// <summary>
		/// Only pauses the steam sounds; spawners and sounds stay allocated.
		/// </summary>
		public override void OnRoomExit(THRoom room)
		{
			base.OnRoomExit(room);

			for (var i = 0; i < NUM_DISCHARGE_SEGMENTS; ++i)
            {
                mSteamSounds[i].Pause();
            }
		}

        /// <summary>
        /// Unlike OnRoomExit, this removes every spawner and disposes the steam sounds rather than
        /// pausing them.
        /// </summary>
        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            THParticleManager manager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            for (var i = 0; i < mDischargeSpawners.Count; ++i)
            {
                for (var j = 0; j < mDischargeSpawners[i].Count; ++j)
                {
                    manager.RemoveSpawner(mDischargeSpawners[i][j].mSteamSpawner);
                    manager.RemoveSpawner(mDischargeSpawners[i][j].mDistortionSpawner);
                }
            }
            manager.RemoveSpawner(mAttackSpawner);

            for (var i = 0; i < NUM_DISCHARGE_SEGMENTS; ++i)
            {
                mSteamSounds[i].Dispose();
            }
        }

        /// <summary>
        /// Every segment forwards its hits here, so the whole body shares one hit-point pool and
        /// one invincibility window. A second hit on any segment within INVINCIBILITY_FRAMES of the
        /// last returns NONE.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            if(mInvincibilityFrames > 0f)
            {
                return THDamageResult.NONE;
            }

            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);
            mInvincibilityFrames = INVINCIBILITY_FRAMES;
            
            // Mirrors the head's damage amount onto every segment.
            for (int i = 0; i < mBodySegs.Count; ++i)
            {
                mBodySegs[i].GetNPC().SetDamageAmount(GetDamageAmount());
            }

            return result;
        }

        internal override void SetDamageAmount(float amount)
        {
            for (int i = 0; i < mBodySegs.Count; ++i)
            {
                mBodySegs[i].GetNPC().SetDamageAmount(GetDamageAmount());
            }

            base.SetDamageAmount(amount);

            // Reaching zero hit points through this path also starts the death sequence.
            if (mHitPoints <= 0)
            {
                BeginDeath();
            }
        }

        /// <summary>
        /// Moves the head exactly one step of SPEED and then drags the segment chain along behind
        /// it.
        /// </summary>
        private void UpdateMotion(float elapsedFrames)
        {
            int nextVertexIndex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length;
            Vector2 destination = mCurrentPathObject.mVertices[nextVertexIndex];

            Vector2 direction = destination - mPosition;
            float distance = direction.Length();

            // Since this runs only in motion steps, invincibility holds while the drone is
            // stunned, dying or paused.
            mInvincibilityFrames  -= elapsedFrames;
            if (mInvincibilityFrames < 0f)
            {
                mInvincibilityFrames = 0f;
            }

            // Arrival: within one step of the next vertex, choose the next target before moving.
            if (distance <= SPEED)
            {
                int nextPathNum;
                int destinationVertexIndex;

                ComputeDestinationPath(out nextPathNum, out destinationVertexIndex);

                // Stays on this path unless a different path was chosen and the reached vertex is
                // the planned hand-off vertex.
                if (destinationVertexIndex != nextVertexIndex || nextPathNum == mCurrentPathNum)
                {
                    mCurrentVertexIndex = nextVertexIndex;
                }
                else
                {
                    mCurrentPathNum = nextPathNum;
                    mCurrentPathObject = mPathObjects[nextPathNum];

                    int nearestVertex;
                    float minDistance;

                    mCurrentPathObject.GetNearestVertex(mPosition, out nearestVertex, out minDistance);

                    // Sets the index one before the nearest vertex, so that vertex becomes the
                    // next target. For example, nearest vertex 0 gives -1, which wraps to the last
                    // index, so the next target wraps back to 0.
                    mCurrentVertexIndex = nearestVertex - 1;

                    if (mCurrentVertexIndex < 0)
                    {
                        mCurrentVertexIndex = mCurrentPathObject.mVertices.Length - 1;
                    }
                }
            }
            else
            {
                mCurrentDirection = direction / distance;
            }

            mVelocity = mCurrentDirection * SPEED;

            mPosition = mPosition + mVelocity * elapsedFrames;
            mSprite.SetPosition(mPosition);

            // The head records first, then each segment follows in chain order, so every follower
            // reads its parent's buffer after this step's write.
            mHeadSeg.Update(elapsedFrames);
            
            for (var i = 0; i < mBodySegs.Count; ++i)
            {
                mBodySegs[i].Update(elapsedFrames);
            }
        }

        /// <summary>
        /// Skips AI, motion and effects while dead, paused, dying or stunned; a stun only applies
        /// flying knockback.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (!mIsAlive || mPaused)
            {
                base.UpdateInternal(elapsedFrames);
                return;
            }

            if (mIsDying)
            {
                base.UpdateInternal(elapsedFrames);
                return;
            }

            if (mDamageStunFrames > 0)
            {
                UpdateFlyingKnockback(elapsedFrames, false, false);
                base.UpdateInternal(elapsedFrames);
                return;
            }


            // Motion runs in whole frames: 0.5 per call moves once every second call, while 2.5
            // moves twice and keeps 0.5 for later.
            mElapsedFrames += (elapsedFrames);
            while (mElapsedFrames >= 1f)
            {
                UpdateMotion(1f);
                mElapsedFrames--;
            }
            // Angles are set after all motion steps, so each segment faces its final neighbours.
            mHeadSeg.UpdateAngle();
            for (var i = 0; i < mBodySegs.Count; ++i)
            {
                mBodySegs[i].UpdateAngle();
            }


            // The IDLE check uses mTargetEnemy from the previous update, because the target is
            // recomputed below.
            switch (mState)
            {
                case THSerpentDroneStates.IDLE:
                    {
                        mAttackCoolDownFrames -= (elapsedFrames);
                        if (mAttackCoolDownFrames <= 0)
                        {
                            mAttackCoolDownFrames = 0f;
                            if (mTargetEnemy != null)
                            {
                                BeginChargeUp();
                            }
                        }
                    }
                    break;
                case THSerpentDroneStates.CHARGEUP:
                    {
                        mAttackChargeUpFrames += (elapsedFrames);

                        if(mAttackChargeUpFrames >= CHARGEUP_FRAMES)
                        {
                            BeginAttack();
                        }
                    }
                    break;
                case THSerpentDroneStates.ATTACK:
                    {
                        mAttackFrames += (elapsedFrames);

                        if (mAttackFrames >= ATTACK_FRAMES)
                        {
                            EndAttack();
                        }
                    }
                    break;
            }
            
            


            Vector2 muzzlePosition = mSprite.GetAttachmentPoint("Muzzle0");

            // The hero becomes the target only when alive and within VISION_RANGE and the
            // 180-degree cone from the muzzle, facing along the head's angle.
            mTargetEnemy = null;
            THCharacter heroTarget = GetTargetEnemy();
            float distance;
            if (heroTarget != null && heroTarget.IsAlive() 
                && THAIComponent.IsEnemyInRangeAndFOV(heroTarget.GetWorldCollisionBounds(), muzzlePosition, mHeadSeg.GetAngle(), VISION_RANGE, MathHelper.ToRadians(FOV), out distance))
            {
                mTargetEnemy = heroTarget;
            }
            
            // Steam alternates DISCHARGE_FRAMES on with DISCHARGE_COOLDOWN off, 300 and 180
            // frames.
            if (mDischarging)
            {
                mDischargeFrames += (elapsedFrames);
                if(mDischargeFrames >= DISCHARGE_FRAMES)
                {
                    mDischargeFrames = 0f;
                    EndDischarge();
                }
            }else
            {
                mDischargeCoolDownFrames -= (elapsedFrames);
                if(mDischargeCoolDownFrames <= 0)
                {
                    mDischargeCoolDownFrames = 0f;
                    BeginDischarge();
                }
            }

            // Spawners track their segment's attachment points every frame, on or off, so they are
            // already placed when emission starts.
            for (var i = 0; i < NUM_DISCHARGE_SEGMENTS; ++i)
            {
                var segment = mDischargeSegments[i];
                THSerpentDroneBodySegHolder body = mBodySegs[segment];

                if (mDischarging)
                {
                    mSteamSounds[i].SetPosition(body.GetPosition());
                }

                var sprite = body.GetSprite();
                var currentSpawners = mDischargeSpawners[i];
                for (var j = 0; j < currentSpawners.Count; ++j)
                {
                    Vector2 attachPoint = sprite.GetAttachmentPoint(j);
                    float angle = sprite.GetAttachmentAngle(j);
                    
                    currentSpawners[j].mSteamSpawner.SetPosition(attachPoint);
                    currentSpawners[j].mSteamSpawner.SetRotation(angle);
                    currentSpawners[j].mSteamSpawner.GetBuffer().ComputeDamage(this, THAllegiance.FOE, mDischargeWeapon, 0.85f);

                    currentSpawners[j].mDistortionSpawner.SetPosition(attachPoint);
                    currentSpawners[j].mDistortionSpawner.SetRotation(angle);
                }
            }

            // The spark spawner follows the head's position and angle, and its particles deal the
            // attack weapon's damage.
            mAttackSpawner.SetPosition(mHeadSeg.GetPosition());
            mAttackSpawner.SetRotation(mHeadSeg.GetSprite().GetAngle());
            mAttackSpawner.GetBuffer().ComputeDamage(this, THAllegiance.FOE, mAttackWeapon, 0.85f);
            
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera,Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
