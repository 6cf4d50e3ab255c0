/*
 * Drives a flying drone that hops between the room's pollinatable objects, pausing at each, dives
 * briefly at nearby enemies, and can be turned into a friendly orbiter around a shared swarm
 * object. Each update first runs the sting cooldown and, if an enemy is within STING_RANGE, starts
 * a dive. A state machine then moves the drone: IDLE waits, FLY_TO_TARGET accelerates and brakes
 * toward a point, STING dives straight, RETURN flies back to where the dive began, and SWARM
 * steers around the swarm. Finally, velocity picks a facing and plays a turn animation, while
 * mPreviousTargets and mTargetPosition carry the visiting pattern from one flight to the next.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace WelveRex
{
    [THFactory(typeof(THPollinatorDrone))]
    internal class THPollinatorDrone : THNPC
    {
        #region Type Declarations

        enum THPollinatorFacing
        {
            BACK,
            RIGHT,
            LEFT,
        }

        enum THPollinatorDroneState
        {
            SWARM,
            IDLE,
            FLY_TO_TARGET,
            STING,
            RETURN,
        }

        #endregion

        /// <summary>
        /// Propeller time stretch runs from 4 at rest or slowest speed down to 1 at full speed.
        /// </summary>
        private const float MIN_TIMESTRETCH = 4f;

        private const float MAX_TIMESTRETCH = 1f;

        private const float MAX_SPEED = 2f;

        private const float MIN_SPEED = 0.5f;

        private const float ACCELERATION = 0.075f;

        private const float SWARM_ACCELERATION = 0.25f;

        private const float DIVE_SPEED = 5f;

        private const float RETURN_SPEED = 2f;

        private const float STING_RANGE = 16f;

        private const float COOLDOWN_TICKS = 60f;

        private const float IDLE_TICKS = 360f;

        internal const float SWARM_ORBIT_RADIUS = 19f;

        private const float ORBIT_DEGREES_PER_FRAME = 4f;

        /// <summary>
        /// Current angle around the swarm. It starts at a random phase in SetSwarm so that orbiting
        /// drones spread out.
        /// </summary>
        private float mOrbitDegrees;

        private const int RECENT_COUNT = 3;

        private THPollinatorDroneState mState;

        private THPollinatorFacing mPollinatorFacing;

        private Vector2 mTargetPosition;

        /// <summary>
        /// Total dive length: the enemy's distance at the start plus 8.
        /// </summary>
        private float mDiveDistance;

        private Vector2 mStingDir;

        private Vector2 mStingStartPos;

        private float mCoolDownTicks;

        private float mIdleFrames;

        /// <summary>
        /// Up to three recently chosen targets, oldest first, which are excluded when choosing the
        /// next one.
        /// </summary>
        private System.Collections.Generic.Queue<THMapObject> mPreviousTargets = new System.Collections.Generic.Queue<THMapObject>(RECENT_COUNT);

        protected THSprite mPropellerSprite;

        /// <summary>
        /// Flight speed, kept from one flight to the next and clamped to 0.5–2 on each flight
        /// frame.
        /// </summary>
        private float mCurrentSpeed;

        protected THPollinatorSwarm mSwarm;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THPollinatorDrone", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THPollinatorDrone(content, npcData, position, mapObject);
        }

        public THPollinatorDrone(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            this.mSprite.PlayAnimation("Idle", true);
            // The propeller is a second sprite sharing the body's data and texture. It is attached
            // at the Propeller point and spins slowly (stretch 4) at first.
            this.mPropellerSprite = new THSprite(this.mSprite.GetSpriteData(), this.mSprite.GetTexture());
            this.mPropellerSprite.PlayAnimation("Propeller", true);
            this.mPropellerSprite.SetTimeStretch(4f);
            int attachmentIndex = this.mSprite.GetAttachmentIndex("Propeller");
            this.mSprite.AttachSprite(this.mPropellerSprite, attachmentIndex);
            this.mPosition = position;
            this.mSprite.SetPosition(position);
            this.mVelocity = Vector2.Zero;
            // Random start within the 360-frame idle wait, so drones placed together don't all
            // leave at once.
            this.mIdleFrames = this.mRandom.NextFloat() * 360f;
            List<THMapObject> pollinatables = DalviLin.GetGameplay().GetCurrentRoom().GetPollinatables();
            RectangleF rectangle = this.GetWorldCollisionBounds().CreateBoundingRect();
            // The first pollinatable overlapping the drone at spawn is marked as recent so the
            // first flight goes elsewhere; the loop stops at that one.
            foreach (THMapObject current in pollinatables)
            {
                if (current.GetBounds().Intersects(rectangle))
                {
                    this.mPreviousTargets.Enqueue(current);
                    return;
                }
            }
        }

        protected override void ApplyStatusHack(THHackEffect hack)
        {
            base.ApplyStatusHack(hack);
            if (hack.mData.mType == THHackEffectType.SWARM)
            {
                THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
                // Only a drone without a swarm creates one. The new PollinatorSwarm NPC is placed
                // one unit right and down of it, added to the room, and shared with every drone in
                // the room that has none.
                if (this.mSwarm == null)
                {
                    THPollinatorSwarm swarm = (THPollinatorSwarm)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().mContent, null, "PollinatorSwarm", this.mPosition + Vector2.One, false, false);
                    DalviLin.GetGameplay().GetCurrentRoom().AddNPC(swarm);
                    SetSwarm(swarm);
                    List<DalviLinObject> npcs = room.GetNPCs();
                    for (int i = 0; i < npcs.Count; i++)
                    {
                        THPollinatorDrone drone = npcs[i] as THPollinatorDrone;
                        if ((drone != null) && (drone.GetSwarm() == null))
                        {
                            // The swarm is assigned before ApplyHack, so when the hack reaches
                            // that drone's ApplyStatusHack it already has a swarm and creates no
                            // second one.
                            drone.SetSwarm(this.mSwarm);
                            drone.ApplyHack(hack);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joining a swarm clears the last attacker, switches allegiance to FRIEND and enters SWARM
        /// at a random orbit angle.
        /// </summary>
        internal virtual void SetSwarm(THPollinatorSwarm swarm)
        {
            this.mOrbitDegrees = this.mRandom.NextFloat() * 360f;
            this.mSwarm = swarm;
            this.mLastAttacker = null;
            this.mAllegiance = THAllegiance.FRIEND;
            this.mState = THPollinatorDroneState.SWARM;
        }

        internal virtual THPollinatorSwarm GetSwarm()
        {
            return this.mSwarm;
        }

        /// <summary>
        /// Landing on a target: the drone stops, slows the propeller, faces back and restarts the
        /// 360-frame idle wait.
        /// </summary>
        private void Pollinate()
        {
            this.mIdleFrames = 0f;
            this.mPropellerSprite.SetTimeStretch(4f);
            this.mVelocity = Vector2.Zero;
            this.mState = THPollinatorDroneState.IDLE;
            this.mPollinatorFacing = THPollinatorFacing.BACK;
        }

        /// <summary>
        /// Picks the nearest pollinatable by squared distance from mPosition, skipping recent ones.
        /// If none is left, Pollinate restarts the wait instead of flying.
        /// </summary>
        private void FlyToNextTarget()
        {
            List<THMapObject> pollinatables = DalviLin.GetGameplay().GetCurrentRoom().GetPollinatables();
            THMapObject nearestTarget = null;
            float nearestDistanceSq = float.MaxValue;
            foreach (THMapObject current in pollinatables)
            {
                Vector2 toTarget = current.GetBounds().Center - this.mPosition;
                float distanceSq = toTarget.LengthSquared();
                if (distanceSq < nearestDistanceSq && !this.mPreviousTargets.Contains(current))
                {
                    nearestTarget = current;
                    nearestDistanceSq = distanceSq;
                }
            }
            if (nearestTarget != null)
            {
                // Keeps at most RECENT_COUNT entries by dropping the oldest before adding a new
                // one.
                if (this.mPreviousTargets.Count >= RECENT_COUNT)
                {
                    this.mPreviousTargets.Dequeue();
                }
                this.mPreviousTargets.Enqueue(nearestTarget);
                Rectangle rectangle = (Rectangle)nearestTarget.GetBounds();
                // The landing point is random within the target bounds shrunk by 4 on every side.
                // For example, a 32×32 box at (0,0) gives X and Y in 4–27, since Random.Next
                // excludes its upper bound.
                rectangle.Inflate(-4, -4);
                this.mTargetPosition.X = (float)this.mRandom.Next(rectangle.X, rectangle.Right);
                this.mTargetPosition.Y = (float)this.mRandom.Next(rectangle.Y, rectangle.Bottom);
                this.mState = THPollinatorDroneState.FLY_TO_TARGET;
            }
            else
            {
                this.Pollinate();
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mPaused)
            {
                if (this.mDamageStunFrames > 0f)
                {
                    this.UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    THPollinatorFacing previousFacing = this.mPollinatorFacing;
                    // The cooldown runs in every state except STING. Once it expires it is held at
                    // 0 whenever an enemy exists, and a dive starts only when that enemy is within
                    // 16 units.
                    if (this.mState != THPollinatorDroneState.STING)
                    {
                        this.mCoolDownTicks -= elapsedFrames;
                        if (this.mCoolDownTicks <= 0f)
                        {
                            THCharacter targetEnemy = this.GetTargetEnemy();
                            if (targetEnemy != null)
                            {
                                this.mCoolDownTicks = 0f;
                                Vector2 toEnemy = targetEnemy.GetWorldHurtBounds().GetCenter() - this.mPosition;
                                this.mDiveDistance = toEnemy.Length();
                                if (this.mDiveDistance <= STING_RANGE)
                                {
                                    this.mStingDir = toEnemy / this.mDiveDistance;
                                    this.mStingStartPos = this.mPosition;
                                    // The dive overshoots by 8; e.g. an enemy 10 away gives an
                                    // 18-unit dive, about 4 frames at 5 units per frame.
                                    this.mDiveDistance += 8f;
                                    this.GetAdditionalSound("Dive").Play();
                                    this.mState = THPollinatorDroneState.STING;
                                }
                            }
                        }
                    }
                    switch (this.mState)
                    {
                        case THPollinatorDroneState.IDLE:
                            this.mIdleFrames += elapsedFrames;
                            if (this.mIdleFrames >= IDLE_TICKS)
                            {
                                this.FlyToNextTarget();
                            }
                            break;
                        case THPollinatorDroneState.FLY_TO_TARGET:
                            {
                                Vector2 toTarget = this.mTargetPosition - this.mPosition;
                                float distance = toTarget.Length();
                                if (distance == 0f)
                                {
                                    this.Pollinate();
                                }
                                else
                                {
                                    Vector2 direction = toTarget / distance;
                                    // Braking distance from top speed: MAX_SPEED² / (2 ×
                                    // ACCELERATION) = 4 / 0.15 ≈ 26.67. Closer than this, the
                                    // drone decelerates.
                                    float brakingDistance = 26.666666f;
                                    float speedChange;
                                    if (distance > brakingDistance)
                                    {
                                        speedChange = ACCELERATION * elapsedFrames;
                                    }
                                    else
                                    {
                                        speedChange = -0.075f * elapsedFrames;
                                    }
                                    this.mCurrentSpeed += speedChange;
                                    if (this.mCurrentSpeed > 2f)
                                    {
                                        this.mCurrentSpeed = 2f;
                                    }
                                    else if (this.mCurrentSpeed <= 0.5f)
                                    {
                                        this.mCurrentSpeed = 0.5f;
                                    }
                                    this.mVelocity = direction * this.mCurrentSpeed;
                                    this.mPosition += this.mVelocity * elapsedFrames;
                                    // Propeller speed follows flight speed. For example, at 0.5
                                    // the fraction is 0.25 and the stretch is 4 − 3 × 0.25 = 3.25;
                                    // at 2 the stretch is 1.
                                    float speedFraction = this.mCurrentSpeed / 2f;
                                    float timeStretch = MathHelper.Lerp(4f, 1f, speedFraction);
                                    this.mPropellerSprite.SetTimeStretch(timeStretch);
                                    // Within 1 unit of the point, the drone snaps onto it and
                                    // lands.
                                    if (THUtil.IsEqualVector2(this.mPosition, this.mTargetPosition, 1f))
                                    {
                                        this.mPosition = this.mTargetPosition;
                                        this.Pollinate();
                                    }
                                }
                                break;
                            }
                        case THPollinatorDroneState.STING:
                            this.mPosition += this.mStingDir * (5f * elapsedFrames);
                            // When the dive reaches its length, the cooldown is set to 60 frames
                            // and the drone flies back.
                            if ((this.mPosition - this.mStingStartPos).Length() >= this.mDiveDistance)
                            {
                                this.mCoolDownTicks = COOLDOWN_TICKS;
                                this.mState = THPollinatorDroneState.RETURN;
                            }
                            break;
                        case THPollinatorDroneState.RETURN:
                            {
                                Vector2 toStart = this.mStingStartPos - this.mPosition;
                                // Returns at 2 units per frame and snaps onto the start point once
                                // within 2 units.
                                if (toStart.Length() > 2f)
                                {
                                    toStart.Normalize();
                                    this.mPosition += toStart * (2f * elapsedFrames);
                                }
                                else
                                {
                                    this.mPosition = this.mStingStartPos;
                                    if (this.mSwarm == null)
                                    {
                                        // A zero target position means no flight target has been
                                        // chosen yet, so a new one is picked. Otherwise the
                                        // interrupted flight resumes toward the same point.
                                        if (this.mTargetPosition == Vector2.Zero)
                                        {
                                            this.FlyToNextTarget();
                                        }
                                        else
                                        {
                                            this.mState = THPollinatorDroneState.FLY_TO_TARGET;
                                        }
                                    }
                                    else
                                    {
                                        this.mState = THPollinatorDroneState.SWARM;
                                    }
                                }
                                break;
                            }
                        case THPollinatorDroneState.SWARM:
                            {
                                // The orbit point circles the swarm at radius 19, moving 4 degrees
                                // per frame, so one lap takes 90 frames. The drone accelerates
                                // toward it by 0.25 per frame with speed capped at 2, so it chases
                                // the moving point rather than sitting on it.
                                this.mOrbitDegrees += elapsedFrames * 4f;
                                float orbitRadians = THUtil.DegreesToRadians(this.mOrbitDegrees);
                                Vector2 orbitDirection = THUtil.GetVectorFromAngle(orbitRadians);
                                Vector2 toOrbitPoint = this.mSwarm.GetPosition() + orbitDirection * 19f - this.mPosition;
                                float distance = toOrbitPoint.Length();
                                if (distance != 0f)
                                {
                                    Vector2 direction = toOrbitPoint / distance;
                                    Vector2 steering = direction * 0.25f * elapsedFrames;
                                    this.mVelocity += steering;
                                    float speed = this.mVelocity.Length();
                                    if (speed != 0f)
                                    {
                                        direction = this.mVelocity / speed;
                                    }
                                    float clampedSpeed = MathHelper.Clamp(speed, 0f, 2f);
                                    this.mVelocity = direction * clampedSpeed;
                                    this.mPosition += this.mVelocity * elapsedFrames;
                                    this.mPropellerSprite.SetTimeStretch(1f);
                                }
                                break;
                            }
                    }
                    // Facing follows the sign of horizontal velocity, and zero keeps the last
                    // facing. STING and RETURN leave mVelocity as it was, so facing holds through
                    // a dive.
                    if (this.mVelocity.X > 0f)
                    {
                        this.mPollinatorFacing = THPollinatorFacing.RIGHT;
                    }
                    else if (this.mVelocity.X < 0f)
                    {
                        this.mPollinatorFacing = THPollinatorFacing.LEFT;
                    }
                    // Transition animations are chosen by comparing with the facing at the start
                    // of the update. Turning to BACK queues Idle after the turn, and nothing new
                    // plays when facing is unchanged.
                    switch (previousFacing)
                    {
                        case THPollinatorFacing.BACK:
                            if (this.mPollinatorFacing == THPollinatorFacing.RIGHT)
                            {
                                this.mSprite.PlayAnimation("BackToRight", true);
                            }
                            else if (this.mPollinatorFacing == THPollinatorFacing.LEFT)
                            {
                                this.mSprite.PlayAnimation("BackToLeft", true);
                            }
                            break;
                        case THPollinatorFacing.LEFT:
                            if (this.mPollinatorFacing == THPollinatorFacing.BACK)
                            {
                                this.mSprite.PlayAnimation("LeftToBack", true);
                                this.mSprite.QueueAnimation("Idle", 0);
                            }
                            else if (this.mPollinatorFacing == THPollinatorFacing.RIGHT)
                            {
                                this.mSprite.PlayAnimation("LeftToRight", true);
                            }
                            break;
                        case THPollinatorFacing.RIGHT:
                            if (this.mPollinatorFacing == THPollinatorFacing.BACK)
                            {
                                this.mSprite.PlayAnimation("RightToBack", true);
                                this.mSprite.QueueAnimation("Idle", 0);
                            }
                            else if (this.mPollinatorFacing == THPollinatorFacing.LEFT)
                            {
                                this.mSprite.PlayAnimation("RightToLeft", true);
                            }
                            break;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Nothing is drawn in the normal pass; DrawPreFG draws the drone instead.
        /// </summary>
        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera, Microsoft.Xna.Framework.Graphics.Effect effect)
        {
        }

        public override void DrawPreFG(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera, Microsoft.Xna.Framework.Graphics.Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
