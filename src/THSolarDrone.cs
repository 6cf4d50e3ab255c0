/*
 * A flying power-collector drone that patrols a room path, chases a visible enemy and attacks with
 * a spray of damaging spark particles. On each unpaused frame UpdateInternal moves it by
 * knockback, pursuit or patrol, resolves tile collision and advances the IDLE, CHARGEUP, ATTACK
 * cycle. It then re-picks the target by line of sight and updates the particle spawner, whose
 * buffer computes the damage. The target found at the end of one frame is the one movement and the
 * state machine use on the next. The Begin methods switch state and set animation, sound and
 * emission together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Security.AccessControl;
using System.Xml.Serialization;
using static System.Math;

namespace WelveRex
{
    enum THSolarDroneStates
    {
        IDLE,
        CHARGEUP,
        ATTACK
    }
    /// <summary>
    /// Registered with the NPC factory under the name THSolarDrone; Create ignores the map object
    /// and flip flags.
    /// </summary>
    [THFactory(typeof(THSolarDrone))]
    class THSolarDrone : THPowerCollectorDrone
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSolarDrone", THSolarDrone.Create);
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THNPC solarDrone = new THSolarDrone(content, npcData, position);
            return solarDrone;
        }
        /// <summary>
        /// Spawns an UnderwaterPowerCell through the NPC factory at the sprite's PowerCell
        /// attachment point.
        /// </summary>
        protected override THPowerCell CreatePowerCell(ContentManager content)
        {
            THPowerCell cell = (THPowerCell)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "UnderwaterPowerCell", mSprite.GetAttachmentPoint("PowerCell"), false, false);
            return cell;
        }

        /// <summary>
        /// Starts at the nearest vertex of the room's nearest path object. The spark spawner begins
        /// with emission scale 0, so no sparks appear until an attack raises it.
        /// </summary>
        public THSolarDrone(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle", true);
            mCurrentDirection = Vector2.UnitX;
            mVelocity = Vector2.Zero;
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
            room.GetNearestPathObject(position, out mPathObject, out mCurrentIndex);
            SetPosition(mPathObject.mVertices[mCurrentIndex]);
            THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mSpawner = new THParticleSpawner(content, pm.GetSpawnerData("SolarDroneSparks"), DalviLin.mGame.GetSpriteEffect());
            mSpawner.SetEmissionScale(0);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SolarDroneSparks");
            BeginMotion();
        }

        /// <summary>
        /// Resumes patrol from the path vertex nearest the current position and stops spark
        /// emission. Used at spawn, after an attack, and when a charge-up loses its target.
        /// </summary>
        internal void BeginMotion()
        {
            int nearestIndex;
            float nearestMag;
            mPathObject.GetNearestVertex(mPosition, out nearestIndex, out nearestMag);
            mCurrentIndex = nearestIndex;
            mSprite.PlayAnimation("Idle", false);
            mState = THSolarDroneStates.IDLE;
            mSpawner.SetEmissionScale(0);
        }
        
        /// <summary>
        /// Charge-up lasts CHARGEUP_FRAMES, counted up from 0 in UpdateInternal.
        /// </summary>
        internal void BeginChargeUp()
        {
            mSprite.PlayAnimation("ChargeUp", false);
            mState = THSolarDroneStates.CHARGEUP;
            mChargeUpFrames = 0;
            PlayAdditionalSound("ElectricChargeup", mPosition, 1);
        }

        /// <summary>
        /// Needs mTargetEnemy to be set. Of attachment points 0 to 3, it picks the one nearest the
        /// target's hurt center and aims the spray along that direction. A point at zero distance
        /// is skipped; if all are, the previous muzzle and angle stay.
        /// </summary>
        internal void BeginAttack()
        {
            mState = THSolarDroneStates.ATTACK;
            mAttackFrames = 0;
            var center = mTargetEnemy.GetWorldHurtBounds().mCenter;
            float bestMag = float.MaxValue;
            for ( int i=0; i<4; ++i)
            {
                var attachPoint = mSprite.GetAttachmentPoint(i);
                var off = center - attachPoint;
                float magnitude = off.Length();
                if (magnitude < bestMag && magnitude !=0)
                {
                    var dir = off / magnitude;
                    bestMag = magnitude;
                    mAttackMuzzle = i;
                    mAttackAngle = THUtil.GetAngleFromVector(dir);
                    mSpawner.SetPosition(attachPoint);
                }
            }
            mSpawner.SetEmissionScale(1);
            PlayAdditionalSound("ElectricBurst", mPosition, 1);

        }

        /// <summary>
        /// A square with sides three times VISION_RANGE, 288 units, centered on the drone. At (100,
        /// 50), for example, it spans from (-44, -94) to (244, 194).
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            float radius = VISION_RANGE * 3;
            RectangleF visualBounds = new RectangleF(mPosition.X - radius * .5f, mPosition.Y - radius * .5f, radius, radius);
            return visualBounds;
        }
        
        public override void Die()
        {
            base.Die();
        }

        /// <summary>
        /// The spawner is removed from the shared particle manager when the room deactivates.
        /// </summary>
        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mSpawner);
        }

        /// <summary>
        /// The spawner's particle buffer is shut down before the reference is dropped and the base
        /// shutdown runs.
        /// </summary>
        public override void Shutdown()
        {
            mSpawner.GetBuffer().Shutdown();
            mSpawner = null;
            base.Shutdown();
        }
        
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Knockback replaces movement, the state machine, targeting and spark updates for
                // that frame.
                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    Vector2 dir = mCurrentDirection;
                    // Seeing a target refreshes PURSUIT_FRAMES. Once the target is lost, the drone
                    // keeps heading to its last position for up to 120 frames, then rejoins the
                    // path at the nearest vertex.
                    if (mTargetEnemy != null)
                    {
                        mTargetPosition = mTargetEnemy.GetPosition();
                        mPursuitFrames = PURSUIT_FRAMES;
                    }
                    if (mPursuitFrames > 0)
                    {                        
                        mPursuitFrames -= elapsedFrames;
                        if (mPursuitFrames <= 0)
                        {
                            mPursuitFrames = 0;
                            float nearestMag;
                            mPathObject.GetNearestVertex(mPosition, out mCurrentIndex, out nearestMag);
                        }
                        dir = mTargetPosition - mPosition;
                        float mag = dir.Length();
                        // Within PURSUIT_SPEED of the goal the drone stops instead of stepping;
                        // for example, 0.8 units away gives zero velocity.
                        if (mag > PURSUIT_SPEED)
                        {
                            mCurrentDirection = dir / mag;
                            mVelocity = mCurrentDirection * PURSUIT_SPEED;
                        }
                        else
                        {
                            mVelocity = Vector2.Zero;
                        }
                    }
                    else
                    {
                        // Patrol wraps from the last vertex back to 0. Coming within SPEED of the
                        // next vertex advances the index and keeps the previous direction for that
                        // frame.
                        int nextIndex = (mCurrentIndex + 1) % mPathObject.mVertices.Length;
                        Vector2 nextVertex = mPathObject.mVertices[nextIndex];
                        Vector2 off = nextVertex - mPosition;
                        var offMag = off.Length();
                        if (offMag <= SPEED)
                        {
                            // we have reached or will reach the next vertex, advance index
                            mCurrentIndex = nextIndex;
                        }
                        else
                        {
                            mCurrentDirection = off / offMag;
                        }
                        mVelocity = mCurrentDirection * SPEED;
                    }
                    
                    // Motion goes through tile collision, and the returned position and velocity
                    // replace the unconstrained ones.
                    THCollisionResults results;
                    var loopPath = false;
                    var slowAtEdges = true;
                    var localRect = GetLocalCollisionBounds().CreateBoundingRect();
                    THRectanglePhysics.ComputeCollision(
                        DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                        mPosition, 
                        localRect, 
                        mVelocity, 
                        elapsedFrames, 
                        loopPath, 
                        slowAtEdges, 
                        out results);
                    mPosition = results.mNewPosition;
                    mVelocity = results.mNewVelocity;
                    switch (mState)
                    {
                        // Power is generated only while idle. A charge-up starts once the cooldown
                        // has run out and a target is held.
                        case THSolarDroneStates.IDLE:
                            GeneratePower(elapsedFrames);
                            mCoolDownFrames -= elapsedFrames;
                            if (mCoolDownFrames<=0)
                            {
                                mCoolDownFrames = 0;
                                if (mTargetEnemy!=null)
                                {
                                    BeginChargeUp();
                                }
                            }
                            break;
                        case THSolarDroneStates.CHARGEUP:
                            // A target lost or dying during charge-up cancels back to patrol.
                            if (mTargetEnemy==null||mTargetEnemy.IsDyingOrDead()) {
                                BeginMotion(); 
                            }
                            else
                            {
                                mChargeUpFrames += elapsedFrames;
                                if (mChargeUpFrames >= CHARGEUP_FRAMES)
                                {
                                    BeginAttack();
                                }
                            }
                            break;
                        // After ATTACK_FRAMES, the weapon's cooldown delays the next charge-up.
                        case THSolarDroneStates.ATTACK:
                            mAttackFrames += elapsedFrames;
                            if (mAttackFrames >= ATTACK_FRAMES)
                            {
                                mCoolDownFrames = mWeapon.GetCoolDown();
                                BeginMotion();
                            }
                            break;
                    }
                    // The target is rebuilt every frame. GetTargetEnemy's choice is kept only if
                    // HasLineOfSight finds it within VISION_RANGE through the tile map.
                    mTargetEnemy = null;
                    var target = GetTargetEnemy();
                    if (target != null && target.IsAlive())
                    {
                        var targetBounds = target.GetWorldHurtBounds();
                        var mapRayCast = THAIComponent.HasLineOfSight(
                            mPosition,
                            VISION_RANGE,
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                            targetBounds);
                        if (mapRayCast.HasValue) 
                        {
                            mTargetEnemy = target;
                        }
                    }
                    // The spawner tracks the chosen muzzle every frame, and ComputeDamage runs on
                    // its buffer every frame. Outside attacks the emission scale is 0, so only
                    // particles already emitted keep moving.
                    mSpawner.SetPosition(mSprite.GetAttachmentPoint(mAttackMuzzle));
                    mSpawner.SetRotation(mAttackAngle);
                    mSpawner.Update(elapsedFrames);
                    mSpawner.GetBuffer().Update(elapsedFrames);
                    mSpawner.GetBuffer().ComputeDamage(this, GetAllegiance(), mWeapon, 0.85f);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Particles are drawn with additive blending, point sampling, no depth test and no
        /// culling; these device states are not restored here.
        /// </summary>
        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            base.DrawWeapons(spriteBatch, camera);
            Effect effect = DalviLin.mGame.GetSpriteEffect();     
            Vector2 cameraTopLeft = camera.GetTopLeft();
            var device = DalviLin.mGame.GraphicsDevice;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullNone;
            device.SamplerStates[0] = SamplerState.PointClamp;
            device.BlendState = BlendState.Additive;
            if (mSpawner.GetBuffer().GetAliveCount() > 0)
            {
                mSpawner.GetBuffer().Draw(device, cameraTopLeft, camera.GetSize());
            }
        }

        THMapObject mPathObject;
        /// <summary>
        /// Index of the last path vertex reached; patrol heads for the next one.
        /// </summary>
        int mCurrentIndex;
        /// <summary>
        /// Speeds are velocity magnitudes and also serve as arrival thresholds.
        /// </summary>
        const float SPEED = 0.5f;
        const float PURSUIT_SPEED = 1.1f;
        const float LIGHT_SCALE = 1f;
        const float LIGHT_RADIUS_SCALE = .125f;
        /// <summary>
        /// Line-of-sight range for targeting; GetVisualBounds uses three times this value.
        /// </summary>
        const float VISION_RANGE = 96;
        const float CHARGEUP_FRAMES = 60;
        const float ATTACK_FRAMES = 60;
        THSolarDroneStates mState;
        float mChargeUpFrames;
        float mAttackFrames;
        float mCoolDownFrames;
        Vector2 mCurrentDirection;
        THParticleSpawner mSpawner;
        THWeapon mWeapon;
        THCharacter mTargetEnemy;
        Vector2 mTargetPosition;
        /// <summary>
        /// How long pursuit continues after the target was last seen.
        /// </summary>
        const float PURSUIT_FRAMES = 120;
        float mPursuitFrames;
        /// <summary>
        /// Attachment point index chosen by BeginAttack; the spawner position and spray angle
        /// follow it.
        /// </summary>
        int mAttackMuzzle;
        float mAttackAngle;
    }
}
