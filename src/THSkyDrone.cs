/*
 * Runs a flying NPC made of a head, a chain of fifteen trailing body segments and four attached
 * sub-NPCs: two turbines that throw flames and two pods that launch tracking bombs. UpdateInternal
 * steps a state machine that first patrols a room path, then hovers above the target while
 * alternating missile and flamethrower attacks, and charges with an electric arc once all four
 * sub-NPCs are dying or dead. Each update steers mPosition toward an anchor point plus a vertical
 * wave and resolves tile collision. The body segments then follow the head, the sub-NPCs are
 * repositioned on segments 1 and 2, and vision is rechecked. The constructor must build the
 * sub-NPCs and segments before its warm-up updates, and Draw interleaves segment batches with the
 * sub-NPCs' own draws to layer them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSkyDrone))]
    internal class THSkyDrone : THNPC
    {
        /// <summary>
        /// Flow: PATROL moves to AGGRO once a target is known. AGGRO picks LOAD_MISSILES or
        /// LOAD_FLAMETHROWER, which lead to the matching FIRE and END states and then back to AGGRO
        /// with a cooldown. BEGIN_CHARGE leads to CHARGE, and nothing in this class leaves CHARGE.
        /// </summary>
        private enum THSkyDroneStates
        {
            PATROL,
            AGGRO,
            LOAD_MISSILES,
            FIRE_MISSILES,
            LOAD_FLAMETHROWER,
            FIRE_FLAMETHROWER,
            FLAMETHROWER_END,
            MISSILE_END,
            BEGIN_CHARGE,
            CHARGE
        }

        /// <summary>
        /// Path chosen at construction as the room's nearest path object; PATROL walks its vertices
        /// in order and wraps from the last back to the first.
        /// </summary>
        private THMapObject mCurrentPathObject;

        private int mCurrentVertexIndex;

        private const int NUM_BODY_SEGS = 15;

        private const int MISSILE_POD_SEG = 1;

        private const int TURBINE_SEG = 2;

        private const float WAVE_PER_BEAT_X = 0f;

        private const float WAVE_AMPLITUDE_X = 0f;

        private const float WAVE_PER_BEAT_Y = 1f;

        private const float WAVE_AMPLITUDE_Y = 20f;

        private const float HEAD_SEG_LENGTH = 12f;

        private const float BODY_SEG_LENGTH = 12f;

        private const float SPEED = 1.5f;

        private const float MAX_PATROL_SPEED = 1.5f;

        private const float PATROL_ACCELERATION = 0.15f;

        private const float MAX_AGGRO_SPEED = 2.5f;

        private const float AGGRO_ACCELERATION = 0.075f;

        private const float MIN_STRAFE_HEIGHT = 80f;

        private const float STRAFE_RANGE = 48f;

        private const float STRAFE_RATE = 120f;

        /// <summary>
        /// Advances only while in AGGRO and is never reset, so the strafe sweep resumes mid-phase
        /// each time the drone returns to AGGRO.
        /// </summary>
        private float mStrafeTicks;

        private const float MAX_CHARGE_SPEED = 4f;

        private const float CHARGE_ACCELERATION = 0.075f;

        private const float MIN_CHARGE_HEIGHT = 24f;

        internal const float SPEED_FACTOR_BASE = 1f;

        internal const float SPEED_FACTOR_MAX = 2f;

        /// <summary>
        /// A volley is eight missile indices; FireMissiles launches index 0 at once and the
        /// remaining seven follow one every FRAMES_PER_MISSILE frames.
        /// </summary>
        private const int MISSILES_PER_VOLLEY = 8;

        private const float FRAMES_PER_MISSILE = 10f;

        private const float LOAD_MISSILESS_FRAMES = 60f;

        private const float LOAD_FLAMETHROWER_FRAMES = 60f;

        private const float FIRE_FLAMETHROWER_FRAMES = 180f;

        private const float LOAD_CHARGE_FRAMES = 45f;

        private const float END_FRAMES = 60f;

        private const float IDLE_FRAMES = 600f;

        private const float COOLDOWN_FRAMES = 120f;

        /// <summary>
        /// Vision cone used at the end of UpdateInternal: 220 units of range and a 100 degree field
        /// centred on the facing direction.
        /// </summary>
        private const float VISION_RANGE = 220f;

        private const float FOV = 100f;

        private Vector2 mCurrentDirection;

        private THCharacter mTargetEnemy;

        private Vector2 mLastKnownEnemyPosition;

        private bool mEnemyVisible;

        /// <summary>
        /// Current wave displacement, recomputed on each unstunned update; mPosition minus this
        /// value gives the unwaved point that ComputeNextAttack freezes the anchor to.
        /// </summary>
        private Vector2 mWaveOffset;

        private THSkyDroneBodySegHolder mHeadSeg;

        /// <summary>
        /// Index 1 carries the missile pod base and index 2 the turbine base; the update and draw
        /// code read those two indices directly.
        /// </summary>
        private List<THSkyDroneBodySegHolder> mBodySegs = new List<THSkyDroneBodySegHolder>(15);

        private THSkyDroneTurbine mLeftTurbine;

        private THSkyDroneTurbine mRightTurbine;

        private THSkyDroneMissilePod mLeftMissilePod;

        private THSkyDroneMissilePod mRightMissilePod;

        /// <summary>
        /// The pod sprites are held here and not only inside the pods, because the update swaps
        /// them between the two pods whenever the pod base segment is flipped.
        /// </summary>
        private THSprite mLeftMissilePodSprite;

        private THSprite mRightMissilePodSprite;

        /// <summary>
        /// Total frames used as the wave phase; it stands still during damage stun, so the wave
        /// pauses with it.
        /// </summary>
        private float mElapsedFrames;

        /// <summary>
        /// Anchor point the drone steers to before the wave offset is added; each state either
        /// moves it, pins it to the enemy, or leaves it fixed.
        /// </summary>
        private Vector2 mGeneralTargetPosition;

        private float mFiringFrames;

        private int mMissilesFired;

        private float mLoadingFrames;

        private float mEndFrames;

        /// <summary>
        /// Starting values equal the patrol settings; ComputeNextAttack and BeginCharge set
        /// acceleration to zero, which switches the update to its fixed-speed branch.
        /// </summary>
        private float mAcceleration = 0.15f;

        private float mMaxSpeed = 1.5f;

        /// <summary>
        /// In AGGRO this counts down, and no attack is chosen until it reaches zero.
        /// </summary>
        private float mCooldownFrames;

        private THSkyDroneStates mState;

        private ContentManager mContent;

        /// <summary>
        /// Its parity alternates the two attacks when all sub-NPCs are alive; it increments on
        /// every ComputeNextAttack, including attacks forced by losses.
        /// </summary>
        private int mAttackNum;

        private THParticleSpawner mLeftFlameSpawner;

        private THParticleSpawner mRightFlameSpawner;

        private THSoundEffect mFlameThrowerSound;

        private THSoundEffect mElectricalBuzzSound;

        private THWeapon mFlamethrowerWeapon;

        /// <summary>
        /// Holds the melee weapon from the base class, which the constructor clears so the drone
        /// deals no contact damage until EnterCharge restores it.
        /// </summary>
        private THWeapon mElectricArcWeapon;

        /// <summary>
        /// Registers Create with THNPCFactory under the name "THSkyDrone".
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSkyDrone", Create);
        }

        /// <summary>
        /// flipH and flipV are ignored; the drone's initial facing comes only from its movement.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSkyDrone(content, npcData, position, mapObject);
        }

        /// <summary>
        /// Order matters: the path lookup must come before the position is set, the turbines must
        /// exist before EnterPatrol touches their sprites, and all segments must exist before the
        /// warm-up updates move them.
        /// </summary>
        public THSkyDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            mContent = content;
            mSprite.PlayAnimation("Head");
            mSprite.SetPaused(true);
            mCurrentDirection = Vector2.UnitX;
            mVelocity = Vector2.Zero;
            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out mCurrentPathObject, out mCurrentVertexIndex);
            mGeneralTargetPosition = mCurrentPathObject.mVertices[mCurrentVertexIndex];
            // Start on the nearest path vertex, displaced by the wave at frame zero.
            mPosition = mGeneralTargetPosition + ComputeWaveMotion(mElapsedFrames, 0f, 0f, 1f, 0f, 20f);
            mLeftTurbine = (THSkyDroneTurbine)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "SkyDroneTurbine", mPosition);
            // Every sub-NPC and segment gets its own THSprite built from the head's sprite data
            // and texture, so each can play its own animation and facing.
            THSprite turbineSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            turbineSprite.PlayAnimation("TurbineIdle");
            mLeftTurbine.SetSprite(turbineSprite);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mLeftTurbine);
            mLeftTurbine.SetParent(this);
            mRightTurbine = (THSkyDroneTurbine)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "SkyDroneTurbine", mPosition);
            turbineSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            turbineSprite.PlayAnimation("TurbineIdle");
            mRightTurbine.SetSprite(turbineSprite);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mRightTurbine);
            mRightTurbine.SetParent(this);
            mLeftMissilePod = (THSkyDroneMissilePod)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "SkyDroneMissilePod", mPosition);
            mLeftMissilePodSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mLeftMissilePodSprite.PlayAnimation("MissilePodLeft");
            mLeftMissilePod.SetSprite(mLeftMissilePodSprite);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mLeftMissilePod);
            mLeftMissilePod.SetParent(this);
            mRightMissilePod = (THSkyDroneMissilePod)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "SkyDroneMissilePod", mPosition);
            mRightMissilePodSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mRightMissilePodSprite.PlayAnimation("MissilePodRight");
            mRightMissilePod.SetSprite(mRightMissilePodSprite);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mRightMissilePod);
            mRightMissilePod.SetParent(this);
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // Both flame spawners start at emission scale 0, so no flames appear until
            // FireFlamethrower raises them for surviving turbines.
            mLeftFlameSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("SkyDroneFlames"), DalviLin.mGame.GetSpriteEffect());
            mLeftFlameSpawner.SetEmissionScale(0f);
            mRightFlameSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("SkyDroneFlames"), DalviLin.mGame.GetSpriteEffect());
            mRightFlameSpawner.SetEmissionScale(0f);
            // Looped sounds are created paused; later code calls Play then Resume to start them
            // and Pause to stop them without losing the instance.
            mFlameThrowerSound = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("FlameThrower1");
            mFlameThrowerSound.SetLooped();
            mFlameThrowerSound.Pause();
            mFlamethrowerWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SkyDroneFlames");
            mElectricArcWeapon = mMeleeWeapon;
            mMeleeWeapon = null;
            mElectricalBuzzSound = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("ElectricalBuzzLoop");
            mElectricalBuzzSound.SetLooped();
            mElectricalBuzzSound.SetVolume(0.5f);
            mElectricalBuzzSound.Pause();
            // Head simulation size is Math.Ceiling(8.0) = 8, which also sets the warm-up to 8 * 15
            // = 120 frames.
            int segmentSimulationSize = (int)Math.Ceiling(8.0);
            mHeadSeg = new THSkyDroneBodySegHolder(mSprite);
            mHeadSeg.Initialize(null, mPosition, 12f, segmentSimulationSize);
            THSkyDroneBodySegHolder previousSeg = mHeadSeg;
            // Segments 0-4 are large (size 10, length 8), 5-9 medium (size 8, length 6) and 10-14
            // small (size 6, length 5); each is chained to the previous one, starting from the
            // head.
            for (int i = 0; i < 15; i++)
            {
                THSprite segSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                float segSize;
                float segLength;
                if (i < 5)
                {
                    segSize = 10f;
                    segLength = 8f;
                    // Index 1 shows the pod mount and index 2 the turbine mount; OnSubNPCDied
                    // turns them back into plain large segments.
                    switch (i)
                    {
                        case 1:
                            segSprite.PlayAnimation("MissilePodsBase");
                            break;
                        case 2:
                            segSprite.PlayAnimation("TurbineBase");
                            break;
                        default:
                            segSprite.PlayAnimation("LargeSegment");
                            break;
                    }
                }
                else if (i < 10)
                {
                    segSize = 8f;
                    segLength = 6f;
                    segSprite.PlayAnimation("MediumSegment");
                }
                else
                {
                    segSize = 6f;
                    segLength = 5f;
                    segSprite.PlayAnimation("SmallSegment");
                }
                segSprite.SetPaused(true);
                // Simulation size is size / 1.5 rounded up: 10 gives 7, 8 gives 6 and 6 gives 4.
                int bodySegSimulationSize = (int)Math.Ceiling(segSize / 1.5f);
                THSkyDroneBodySegHolder bodySeg = new THSkyDroneBodySegHolder(segSprite);
                bodySeg.Initialize(previousSeg, mPosition, segLength, bodySegSimulationSize);
                previousSeg = bodySeg;
                mBodySegs.Add(bodySeg);
            }
            // The warm-up runs 120 one-frame updates so the drone moves along its path and the
            // segments, which all start at the same point, trail out before the first real frame.
            EnterPatrol(60f);
            int warmUpFrames = segmentSimulationSize * 15;
            for (int j = 0; j < warmUpFrames; j++)
            {
                UpdateInternal(1f);
            }
        }

        /// <summary>
        /// Places the anchor and puts the drone on it plus the current wave offset, without
        /// steering or collision.
        /// </summary>
        private void ComputePosition(Vector2 generalPosition)
        {
            mGeneralTargetPosition = generalPosition;
            mPosition = generalPosition + ComputeWaveMotion(mElapsedFrames, 0f, 0f, 1f, 0f, 20f);
        }

        internal List<THSkyDroneBodySegHolder> GetBodySegs()
        {
            return mBodySegs;
        }

        /// <summary>
        /// Bounds cover the head and every body segment; the turbines and pods are not included.
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            RectangleF a = mSprite.GetVisualBounds();
            foreach (THSkyDroneBodySegHolder mBodySeg in mBodySegs)
            {
                a = RectangleF.Union(mBodySeg.GetSprite().GetVisualBounds(), a);
            }
            return a;
        }

        /// <summary>
        /// Releases the looped sounds and both flame spawners when the room is deactivated.
        /// </summary>
        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            mFlameThrowerSound.Dispose();
            mElectricalBuzzSound.Dispose();
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            particleManager.RemoveSpawner(mLeftFlameSpawner);
            particleManager.RemoveSpawner(mRightFlameSpawner);
        }

        /// <summary>
        /// The vertex index is re-picked as the nearest one to where the drone now is, so patrol
        /// resumes locally instead of heading back to an old vertex. The turbine reverse flag set
        /// by FlameThrowerEnd is cleared here.
        /// </summary>
        internal void EnterPatrol(float frames)
        {
            mCooldownFrames = frames;
            mState = THSkyDroneStates.PATROL;
            mMaxSpeed = 1.5f;
            mAcceleration = 0.15f;
            mCurrentPathObject.GetNearestVertex(mPosition, out int outVertexIndex, out float _);
            mCurrentVertexIndex = outVertexIndex;
            mSprite.PlayAnimation("Head");
            mLeftTurbine.GetSprite().SetReverse(false);
            mLeftTurbine.GetSprite().PlayAnimation("TurbineIdle");
            mRightTurbine.GetSprite().SetReverse(false);
            mRightTurbine.GetSprite().PlayAnimation("TurbineIdle");
        }

        /// <summary>
        /// The default cooldown of 0 lets an attack start on the next update in which the target is
        /// visible and faced.
        /// </summary>
        private void EnterAggro(float cooldownFrames = 0f)
        {
            mCooldownFrames = cooldownFrames;
            mState = THSkyDroneStates.AGGRO;
            mMaxSpeed = 2.5f;
            mAcceleration = 0.075f;
            mSprite.PlayAnimation("Head");
            mLeftTurbine.GetSprite().SetReverse(false);
            mLeftTurbine.GetSprite().PlayAnimation("TurbineIdle");
            mRightTurbine.GetSprite().SetReverse(false);
            mRightTurbine.GetSprite().PlayAnimation("TurbineIdle");
        }

        internal void EnterMissileEnd(float frames)
        {
            mEndFrames = frames;
            mState = THSkyDroneStates.MISSILE_END;
        }

        /// <summary>
        /// Freezes the drone in place by setting the anchor to its unwaved position, zeroing
        /// acceleration and clearing velocity. Priority: with everything destroyed it charges, with
        /// only the pods gone it uses flames, and with only the turbines gone it uses missiles.
        /// Otherwise an odd count picks flames and an even one missiles, so counts 0, 1 and 2 give
        /// missiles, flames and missiles.
        /// </summary>
        private void ComputeNextAttack()
        {
            bool podsDestroyed = mLeftMissilePod.IsDyingOrDead() && mRightMissilePod.IsDyingOrDead();
            bool turbinesDestroyed = mLeftTurbine.IsDyingOrDead() && mRightTurbine.IsDyingOrDead();
            mGeneralTargetPosition = mPosition - mWaveOffset;
            mAcceleration = 0f;
            mVelocity = Vector2.Zero;
            if (podsDestroyed && turbinesDestroyed)
            {
                BeginCharge();
            }
            else if (podsDestroyed)
            {
                LoadFlamethrower();
            }
            else if (turbinesDestroyed)
            {
                LoadMissiles();
            }
            else if ((mAttackNum & 1) == 1)
            {
                LoadFlamethrower();
            }
            else
            {
                LoadMissiles();
            }
            mAttackNum++;
        }

        /// <summary>
        /// Starts a 60-frame wind-up and rotates only the turbines that are still alive.
        /// </summary>
        private void LoadFlamethrower()
        {
            mState = THSkyDroneStates.LOAD_FLAMETHROWER;
            mLoadingFrames = 60f;
            PlayAdditionalSound("Roar2", mPosition);
            if (!mLeftTurbine.IsDyingOrDead())
            {
                mLeftTurbine.GetSprite().PlayAnimation("TurbineRotate");
            }
            if (!mRightTurbine.IsDyingOrDead())
            {
                mRightTurbine.GetSprite().PlayAnimation("TurbineRotate");
            }
        }

        /// <summary>
        /// Flames come out only from living turbines. The sound plays even when only one of the
        /// turbines is left.
        /// </summary>
        internal void FireFlamethrower()
        {
            mState = THSkyDroneStates.FIRE_FLAMETHROWER;
            mFiringFrames = 0f;
            if (!mLeftTurbine.IsDyingOrDead())
            {
                mLeftFlameSpawner.SetEmissionScale(1f);
            }
            if (!mRightTurbine.IsDyingOrDead())
            {
                mRightFlameSpawner.SetEmissionScale(1f);
            }
            mFlameThrowerSound.Play();
            mFlameThrowerSound.Resume();
        }

        /// <summary>
        /// Stops the flames and plays the turbine rotation in reverse. The roar plays only if at
        /// least one turbine survives. After the given frames the update returns to AGGRO with a
        /// 120-frame cooldown.
        /// </summary>
        internal void FlameThrowerEnd(float frames)
        {
            mEndFrames = frames;
            mState = THSkyDroneStates.FLAMETHROWER_END;
            mFlameThrowerSound.Pause();
            mLeftFlameSpawner.SetEmissionScale(0f);
            mRightFlameSpawner.SetEmissionScale(0f);
            if (!mLeftTurbine.IsDyingOrDead())
            {
                mLeftTurbine.GetSprite().SetReverse();
                mLeftTurbine.GetSprite().PlayAnimation("TurbineRotate");
            }
            if (!mRightTurbine.IsDyingOrDead())
            {
                mRightTurbine.GetSprite().SetReverse();
                mRightTurbine.GetSprite().PlayAnimation("TurbineRotate");
            }
            if (!mRightTurbine.IsDyingOrDead() || !mLeftTurbine.IsDyingOrDead())
            {
                PlayAdditionalSound("Roar2", mPosition);
            }
        }

        /// <summary>
        /// Starts a 60-frame wind-up with the pod loading animations; the pods' health is not
        /// checked here.
        /// </summary>
        private void LoadMissiles()
        {
            mState = THSkyDroneStates.LOAD_MISSILES;
            mLoadingFrames = 60f;
            PlayAdditionalSound("Roar1", mPosition);
            mLeftMissilePodSprite.PlayAnimation("MissilePodLeftLoading");
            mRightMissilePodSprite.PlayAnimation("MissilePodRightLoading");
        }

        /// <summary>
        /// Launches index 0 at once, leaving mMissilesFired at 1 so the update continues from index
        /// 1.
        /// </summary>
        internal void FireMissiles()
        {
            mState = THSkyDroneStates.FIRE_MISSILES;
            mFiringFrames = 0f;
            mMissilesFired = 0;
            FireMissile(mMissilesFired++);
        }

        /// <summary>
        /// The index picks the attachment point on each pod sprite where a tracking bomb spawns.
        /// Both pod sprites play their fire animation, but bombs are created only for living pods,
        /// and the spawn sound plays once if either pod fired.
        /// </summary>
        internal void FireMissile(int index)
        {
            bool play = false;
            mLeftMissilePodSprite.PlayAnimation("MissilePodLeftFire");
            mRightMissilePodSprite.PlayAnimation("MissilePodRightFire");
            if (!mLeftMissilePod.IsDyingOrDead())
            {
                Vector2 leftAttachmentPoint = mLeftMissilePod.GetSprite().GetAttachmentPoint(index);
                THTrackingBomb leftBomb = (THTrackingBomb)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "TrackingBomb", leftAttachmentPoint);
                THSprite leftBombSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                leftBomb.SetSprite(leftBombSprite);
                leftBomb.Launch(mLeftMissilePod, index);
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(leftBomb);
                play = true;
            }
            if (!mRightMissilePod.IsDyingOrDead())
            {
                Vector2 rightAttachmentPoint = mRightMissilePod.GetSprite().GetAttachmentPoint(index);
                THTrackingBomb rightBomb = (THTrackingBomb)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "TrackingBomb", rightAttachmentPoint);
                THSprite rightBombSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                rightBomb.SetSprite(rightBombSprite);
                rightBomb.Launch(mRightMissilePod, index);
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(rightBomb);
                play = true;
            }
            if (play)
            {
                PlayAdditionalSound("SpawnBomb", mPosition);
            }
        }

        /// <summary>
        /// Holds still for 45 frames with zero acceleration before EnterCharge.
        /// </summary>
        private void BeginCharge()
        {
            PlayAdditionalSound("EnterAggro", mPosition);
            mState = THSkyDroneStates.BEGIN_CHARGE;
            mAcceleration = 0f;
            mMaxSpeed = 4f;
            mVelocity = Vector2.Zero;
            mLoadingFrames = 45f;
        }

        /// <summary>
        /// Restores acceleration so the drone steers again, attaches an arc sprite to the head at
        /// slot 0, and re-enables the stored melee weapon for contact damage.
        /// </summary>
        private void EnterCharge()
        {
            mState = THSkyDroneStates.CHARGE;
            mAcceleration = 0.075f;
            mMaxSpeed = 4f;
            mVelocity = Vector2.Zero;
            mElectricalBuzzSound.Play();
            mElectricalBuzzSound.Resume();
            THSprite arcSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            arcSprite.PlayAnimation("ElectricArc");
            mSprite.AttachSprite(arcSprite, 0);
            mMeleeWeapon = mElectricArcWeapon;
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Being hit reveals the attacker even from outside the field of view; a hit with no
            // attacker keeps the current target. Only a drone already in AGGRO has its attack
            // cooldown cleared, and a patrolling drone switches on its next update because
            // mTargetEnemy is now set.
            if (attacker != null)
            {
                mTargetEnemy = attacker;
                mLastKnownEnemyPosition = attacker.GetWorldHurtBounds().mCenter;
                mEnemyVisible = true;
            }
            if (mState == THSkyDroneStates.AGGRO)
            {
                EnterAggro();
            }
            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        /// <summary>
        /// Kills all four sub-NPCs with the drone, unlocks the trophy if needed, and records a save
        /// key point under this NPC's name.
        /// </summary>
        public override void BeginDeath()
        {
            base.BeginDeath();
            mLeftTurbine.BeginDeath();
            mRightTurbine.BeginDeath();
            mLeftMissilePod.BeginDeath();
            mRightMissilePod.BeginDeath();
            if (!DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.SkyDrone))
            {
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.SkyDrone);
            }
            DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
        }

        public override void Die()
        {
            mFlameThrowerSound.Stop();
            mFlameThrowerSound.Dispose();
            mElectricalBuzzSound.Stop();
            mElectricalBuzzSound.Dispose();
            base.Die();
        }

        /// <summary>
        /// Shatters every body segment sprite as many times as the death shatter data's iteration
        /// count.
        /// </summary>
        internal override void DoDeathShatter()
        {
            base.DoDeathShatter();
            for (int i = 0; i < mBodySegs.Count; i++)
            {
                Effect npcEffect = DalviLin.GetGameplay().GetNPCEffect();
                THSpriteShatterData spriteShatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mNPCData.mDeathShatter);
                THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
                for (int j = 0; j < spriteShatterData.GetNumIterations(); j++)
                {
                    THSpriteShatter.DoSpriteShatter(particleManager, spriteShatterData, mBodySegs[i].GetSprite(), npcEffect, mNPCData.mDoDamageGlow);
                }
            }
        }

        /// <summary>
        /// A dead turbine loses its flame spawner. When both turbines are gone, segment 2 reverts
        /// to a plain segment and the flame sound is released; when both pods are gone, segment 1
        /// reverts. Losing the last of the four starts the charge at once, whatever state the drone
        /// is in.
        /// </summary>
        internal override void OnSubNPCDied(THSubNPC subNPC)
        {
            base.OnSubNPCDied(subNPC);
            if (subNPC == mLeftTurbine)
            {
                mLeftFlameSpawner.SetEmissionScale(0f);
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mLeftFlameSpawner);
            }
            else if (subNPC == mRightTurbine)
            {
                mRightFlameSpawner.SetEmissionScale(0f);
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mRightFlameSpawner);
            }
            bool turbinesDestroyed = false;
            if (mLeftTurbine.IsDyingOrDead() && mRightTurbine.IsDyingOrDead())
            {
                turbinesDestroyed = true;
                mBodySegs[2].GetSprite().PlayAnimation("LargeSegment", false);
                mFlameThrowerSound.Stop();
                mFlameThrowerSound.Dispose();
            }
            bool podsDestroyed = false;
            if (mLeftMissilePod.IsDyingOrDead() && mRightMissilePod.IsDyingOrDead())
            {
                podsDestroyed = true;
                mBodySegs[1].GetSprite().PlayAnimation("LargeSegment", false);
            }
            if (turbinesDestroyed && podsDestroyed)
            {
                BeginCharge();
            }
        }

        /// <summary>
        /// The weapon is fetched again on entry. Only the charge buzz resumes; the flame sound
        /// stays paused until the next FireFlamethrower.
        /// </summary>
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mFlamethrowerWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SkyDroneFlames");
            if (mState == THSkyDroneStates.CHARGE)
            {
                mElectricalBuzzSound.Play();
                mElectricalBuzzSound.Resume();
            }
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
            mFlameThrowerSound.Pause();
            mElectricalBuzzSound.Pause();
        }

        /// <summary>
        /// Speed scales linearly from 1 to 2 with the damage amount; for example, 0.5 gives 1.5.
        /// </summary>
        public override float GetSpeedFactor()
        {
            float damageAmount = GetDamageAmount();
            return MathHelper.Lerp(1f, 2f, damageAmount);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // While stunned, only knockback runs: the wave time, state machine and steering stop,
            // but the segments, sub-NPC placement and vision below still update.
            if (mIsAlive && !mPaused && !mIsDying)
            {
                if (mDamageStunFrames > 0f)
                {
                    UpdateFlyingKnockback(elapsedFrames);
                }
                else
                {
                    mElapsedFrames += elapsedFrames;
                    mWaveOffset = ComputeWaveMotion(mElapsedFrames, 0f, 0f, 1f, 0f, 20f);
                    // Taken from the last known position before the state switch; it is only used
                    // for the facing test in AGGRO.
                    Vector2 enemyDelta = mLastKnownEnemyPosition - mPosition;
                    Vector2 targetPosition = mPosition;
                    switch (mState)
                    {
                        case THSkyDroneStates.PATROL:
                            {
                                // Vertices wrap, so with 4 vertices, index 3 targets vertex 0.
                                // Within 1.5 units the index advances and the previous direction
                                // is kept for this frame. The anchor moves a fixed 1.5 per frame,
                                // independent of the steering settings.
                                int nextVertexIndex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length;
                                Vector2 toNextVertex = mCurrentPathObject.mVertices[nextVertexIndex] - mGeneralTargetPosition;
                                float distance = toNextVertex.Length();
                                if (distance <= 1.5f)
                                {
                                    mCurrentVertexIndex = nextVertexIndex;
                                }
                                else
                                {
                                    mCurrentDirection = toNextVertex / distance;
                                }
                                Vector2 patrolVelocity = mCurrentDirection * 1.5f;
                                mGeneralTargetPosition += patrolVelocity * elapsedFrames;
                                targetPosition = mGeneralTargetPosition + mWaveOffset;
                                // mTargetEnemy is set by the vision check or by TakeDamage, so
                                // either one ends the patrol.
                                if (mTargetEnemy != null)
                                {
                                    PlayAdditionalSound("EnterAggro", mPosition);
                                    EnterAggro();
                                }
                                break;
                            }
                        case THSkyDroneStates.AGGRO:
                            {
                                // The anchor sits 80 units above the last known enemy position.
                                // The sine of (ticks mod 120) / 120 * pi runs 0 to 1 and back, so
                                // the X offset sweeps from -48 to +48 and back every 120 ticks. At
                                // tick 30 the sine is about 0.707, giving about +19.9.
                                mStrafeTicks += elapsedFrames;
                                mGeneralTargetPosition = mLastKnownEnemyPosition;
                                mGeneralTargetPosition.Y -= 80f;
                                float strafePhase = mStrafeTicks % 120f;
                                strafePhase /= 120f;
                                strafePhase *= (float)Math.PI;
                                strafePhase = (float)Math.Sin(strafePhase);
                                mGeneralTargetPosition.X += MathHelper.Lerp(-48f, 48f, strafePhase);
                                targetPosition = mGeneralTargetPosition + mWaveOffset;
                                mCooldownFrames -= elapsedFrames;
                                if (mCooldownFrames <= 0f)
                                {
                                    mCooldownFrames = 0f;
                                    // The cooldown is held at zero while waiting. An attack also
                                    // needs a visible, living target and both the head and the
                                    // turbine base segment facing its side; enemyDelta.X of 0
                                    // counts as the right side.
                                    if (!mEnemyVisible || mTargetEnemy.IsDyingOrDead())
                                    {
                                        break;
                                    }
                                    bool facingEnemy = false;
                                    if (enemyDelta.X < 0f)
                                    {
                                        if (mSprite.GetFacing() == THFacingDirs.Left && mBodySegs[2].GetSprite().GetFacing() == THFacingDirs.Left)
                                        {
                                            facingEnemy = true;
                                        }
                                    }
                                    else if (mSprite.GetFacing() == THFacingDirs.Right && mBodySegs[2].GetSprite().GetFacing() == THFacingDirs.Right)
                                    {
                                        facingEnemy = true;
                                    }
                                    if (facingEnemy)
                                    {
                                        ComputeNextAttack();
                                    }
                                }
                                break;
                            }
                        // The wind-up, firing and end states keep the anchor where
                        // ComputeNextAttack froze it, so the drone only bobs on the wave.
                        case THSkyDroneStates.LOAD_FLAMETHROWER:
                            mLoadingFrames -= elapsedFrames;
                            if (mLoadingFrames <= 0f)
                            {
                                FireFlamethrower();
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.FIRE_FLAMETHROWER:
                            mFiringFrames += elapsedFrames;
                            // The flames last 180 frames, and each frame both spawners follow the
                            // "Muzzle0" point and angle of their turbine sprite.
                            if (mFiringFrames >= 180f)
                            {
                                FlameThrowerEnd(120f);
                            }
                            else
                            {
                                mLeftTurbine.GetSprite().GetAttachmentPointAndAngle("Muzzle0", out Vector2 outAttachPoint, out float outAngle);
                                mLeftFlameSpawner.SetPosition(outAttachPoint);
                                mLeftFlameSpawner.SetRotation(outAngle);
                                mRightTurbine.GetSprite().GetAttachmentPointAndAngle("Muzzle0", out outAttachPoint, out outAngle);
                                mRightFlameSpawner.SetPosition(outAttachPoint);
                                mRightFlameSpawner.SetRotation(outAngle);
                                mFlameThrowerSound.SetPosition(mPosition);
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.FLAMETHROWER_END:
                            mEndFrames -= elapsedFrames;
                            // The strict less-than check allows one extra frame compared with the
                            // <= checks used by the loading states.
                            if (mEndFrames < 0f)
                            {
                                EnterAggro(120f);
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.LOAD_MISSILES:
                            mLoadingFrames -= elapsedFrames;
                            if (mLoadingFrames <= 0f)
                            {
                                FireMissiles();
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.FIRE_MISSILES:
                            mFiringFrames += elapsedFrames;
                            // Subtracting 10 instead of resetting carries leftover frames forward.
                            // After index 7 is launched, mMissilesFired reaches 8 and the volley
                            // ends with a 60-frame pause.
                            if (mFiringFrames >= 10f)
                            {
                                mFiringFrames -= 10f;
                                FireMissile(mMissilesFired++);
                                if (mMissilesFired >= 8)
                                {
                                    EnterMissileEnd(60f);
                                }
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.MISSILE_END:
                            mEndFrames -= elapsedFrames;
                            if (mEndFrames < 0f)
                            {
                                EnterAggro(120f);
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.BEGIN_CHARGE:
                            mLoadingFrames -= elapsedFrames;
                            if (mLoadingFrames <= 0f)
                            {
                                EnterCharge();
                            }
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            break;
                        case THSkyDroneStates.CHARGE:
                            // The charge tracks 24 units above the last known position with no
                            // strafe, and the buzz sound follows the drone.
                            mGeneralTargetPosition = mLastKnownEnemyPosition;
                            mGeneralTargetPosition.Y -= 24f;
                            targetPosition = mGeneralTargetPosition + mWaveOffset;
                            mElectricalBuzzSound.SetPosition(mPosition);
                            break;
                    }
                    // In CHARGE and AGGRO the vertical part is clamped to the horizontal size,
                    // keeping the approach within 45 degrees; (10, -30) becomes (10, -10).
                    // Velocity then gains acceleration * elapsed toward the target and is capped
                    // at mMaxSpeed. From rest in AGGRO, 0.075 per frame reaches 2.5 in about 34
                    // frames.
                    Vector2 v = targetPosition - mPosition;
                    if (mAcceleration > 0f)
                    {
                        if (mState == THSkyDroneStates.CHARGE || mState == THSkyDroneStates.AGGRO)
                        {
                            if (Math.Abs(v.Y) > Math.Abs(v.X))
                            {
                                v.Y = Math.Abs(v.X) * Math.Sign(v.Y);
                            }
                        }
                        if (v != Vector2.Zero)
                        {
                            Vector2 direction = v;
                            direction.Normalize();
                            Vector2 steering = direction * mAcceleration * elapsedFrames;
                            mVelocity += steering;
                            float speed = MathHelper.Min(mMaxSpeed, mVelocity.Length());
                            if (speed != 0f)
                            {
                                mVelocity = Vector2.Normalize(mVelocity) * speed;
                            }
                        }
                        else
                        {
                            mVelocity = Vector2.Zero;
                        }
                        // Facing changes only here. A zero X velocity keeps the old facing.
                        if (mVelocity.X > 0f)
                        {
                            SetFacing(THFacingDirs.Right);
                        }
                        else if (mVelocity.X < 0f)
                        {
                            SetFacing(THFacingDirs.Left);
                        }
                        mSprite.SetFacing(mFacing);
                    }
                    else if (v != Vector2.Zero)
                    {
                        Vector2 direction = v;
                        direction.Normalize();
                        mVelocity = direction * 1.5f;
                    }
                    else
                    {
                        mVelocity = Vector2.Zero;
                    }
                    // Tile collision gives the final position and velocity; a blocked axis comes
                    // back in the new velocity, which feeds the next frame's steering.
                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out THCollisionResults outResults);
                    mPosition = outResults.mNewPosition;
                    mVelocity = outResults.mNewVelocity;
                }
                // Head first, then each segment in chain order. Angles are computed only after all
                // positions have moved.
                mHeadSeg.SetPosition(mPosition);
                mHeadSeg.Update(elapsedFrames);
                for (int i = 0; i < mBodySegs.Count; i++)
                {
                    mBodySegs[i].Update(elapsedFrames);
                }
                mHeadSeg.UpdateAngle();
                for (int j = 0; j < mBodySegs.Count; j++)
                {
                    mBodySegs[j].UpdateAngle();
                }
                // The turbines follow attachment points on segment 2 and copy its facing. When
                // that sprite is flipped horizontally, the left and right points and offsets are
                // swapped.
                THSprite turbineBaseSprite = mBodySegs[2].GetSprite();
                mLeftTurbine.GetSprite().SetFacing(turbineBaseSprite.GetFacing());
                mRightTurbine.GetSprite().SetFacing(turbineBaseSprite.GetFacing());
                Vector2 leftTurbinePoint = turbineBaseSprite.GetAttachmentPoint("LeftTurbine");
                Vector2 rightTurbinePoint = turbineBaseSprite.GetAttachmentPoint("RightTurbine");
                Vector2 leftTurbineOffset = mLeftTurbine.GetSprite().GetAttachmentOffset("LeftTurbine");
                Vector2 rightTurbineOffset = default(Vector2);
                if (turbineBaseSprite.GetFlip() == SpriteEffects.FlipHorizontally)
                {
                    THUtil.Swap(ref leftTurbinePoint, ref rightTurbinePoint);
                    THUtil.Swap(ref leftTurbineOffset, ref rightTurbineOffset);
                }
                mLeftTurbine.SetPosition(leftTurbinePoint - leftTurbineOffset);
                mRightTurbine.SetPosition(rightTurbinePoint - rightTurbineOffset);
                // On a horizontal flip the pods swap attachment points and also swap sprites, so
                // each side shows the image drawn for that side.
                THSprite podBaseSprite = mBodySegs[1].GetSprite();
                Vector2 leftPodPoint = podBaseSprite.GetAttachmentPoint("LeftPod");
                Vector2 rightPodPoint = podBaseSprite.GetAttachmentPoint("RightPod");
                if (podBaseSprite.GetFlip() == SpriteEffects.FlipHorizontally)
                {
                    THUtil.Swap(ref leftPodPoint, ref rightPodPoint);
                    mLeftMissilePod.SetSprite(mRightMissilePodSprite);
                    mRightMissilePod.SetSprite(mLeftMissilePodSprite);
                }
                else
                {
                    mLeftMissilePod.SetSprite(mLeftMissilePodSprite);
                    mRightMissilePod.SetSprite(mRightMissilePodSprite);
                }
                mLeftMissilePod.GetSprite().SetFacing(podBaseSprite.GetFacing());
                mRightMissilePod.GetSprite().SetFacing(podBaseSprite.GetFacing());
                mLeftMissilePod.SetPosition(leftPodPoint);
                mRightMissilePod.SetPosition(rightPodPoint);
                mLeftMissilePodSprite.Update(elapsedFrames);
                mRightMissilePodSprite.Update(elapsedFrames);
                // Visibility is cleared each frame and set again only when the target is alive and
                // inside the cone, which points at angle pi when facing left. A target that is out
                // of view keeps mTargetEnemy and its last known position. A missing or dead target
                // clears mTargetEnemy.
                THCharacter target = GetTargetEnemy();
                mEnemyVisible = false;
                if (target != null && target.IsAlive())
                {
                    THCollidable worldHurtBounds = target.GetWorldHurtBounds();
                    if (THAIComponent.IsEnemyInRangeAndFOV(worldHurtBounds, mPosition, (mFacing == THFacingDirs.Left) ? ((float)Math.PI) : 0f, 220f, MathHelper.ToRadians(100f), out float _))
                    {
                        mTargetEnemy = target;
                        mLastKnownEnemyPosition = worldHurtBounds.mCenter;
                        mEnemyVisible = true;
                    }
                }
                else
                {
                    mTargetEnemy = null;
                }
                // Each living turbine's flame particles are checked for damage against FOE
                // characters with the flamethrower weapon at a factor of 0.85.
                if (!mLeftTurbine.IsDyingOrDead())
                {
                    mLeftFlameSpawner.GetBuffer().ComputeDamage(this, THAllegiance.FOE, mFlamethrowerWeapon, 0.85f);
                }
                if (!mRightTurbine.IsDyingOrDead())
                {
                    mRightFlameSpawner.GetBuffer().ComputeDamage(this, THAllegiance.FOE, mFlamethrowerWeapon, 0.85f);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Layers from back to front: segments 14 to 2 and the head, right pod, segment 1, left
        /// pod, right turbine, left turbine, then segment 0 and the head again. Each sub-NPC draws
        /// in its own batch between these.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive && mSprite != null && mSprite.GetVisible())
            {
                BeginNPCDraw(effect);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    for (int segIndex = mBodySegs.Count - 1; segIndex >= 2; segIndex--)
                    {
                        mBodySegs[segIndex].Draw(spriteBatch);
                    }
                    mSprite.Draw(spriteBatch);
                    pass.Apply();
                }
                spriteBatch.End();
                EndNPCDraw();
                mRightMissilePod.CustomDraw(spriteBatch, camera, effect);
                BeginNPCDraw(effect);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    mBodySegs[1].Draw(spriteBatch);
                }
                spriteBatch.End();
                EndNPCDraw();
                mLeftMissilePod.CustomDraw(spriteBatch, camera, effect);
                mRightTurbine.CustomDraw(spriteBatch, camera, effect);
                mLeftTurbine.CustomDraw(spriteBatch, camera, effect);
                BeginNPCDraw(effect);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    // This loop draws only segment 0.
                    for (int segIndex = 0; segIndex >= 0; segIndex--)
                    {
                        mBodySegs[segIndex].Draw(spriteBatch);
                    }
                    mSprite.Draw(spriteBatch);
                    pass.Apply();
                }
                spriteBatch.End();
                EndNPCDraw();
            }
        }
    }
}
