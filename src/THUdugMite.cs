/*
 * Drives a flying NPC built from a body sprite, a tail chain and a separate pincer sprite, plus a
 * recursive branching tentacle segment that belongs to a polyp. The mite steers its body around an
 * anchor point that travels a looping path. It switches to an attract state when it sees a target
 * in range or takes damage. In that state it swings its pincer side to side around the last known
 * enemy position, and the body is pulled along within a fixed leash of the pincer. Outside
 * knockback, each live update rebuilds a three-part hurt collidable and, outside Inside world
 * layers, steps an alpha cycle through visible, fading, invisible and reappearing phases. The
 * tentacle segments form a binary tree that grows one branch toward the polyp's last known enemy
 * and caps the other, then retracts leaf to root and calls the polyp's ExitAttack when the root
 * finishes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THUdugMite))]
    class THUdugMite : THNPC
    {
        /// <summary>
        /// Body and pincer wave offsets come from ComputeWaveMotion with these rates and
        /// amplitudes; the body offset (10) is added to the patrol anchor, and the pincer offset
        /// (3) is added to the pincer's idle or strafe target.
        /// </summary>
        const float BODY_WAVE_PER_BEAT_X = 1.0f;
        const float BODY_WAVE_PER_BEAT_Y = 1.0f;
        const float BODY_WAVE_AMPLITUDE_X = 10;
        const float BODY_WAVE_AMPLITUDE_Y = 10;
        const float PINCER_WAVE_PER_BEAT_X = 0.66f;
        const float PINCER_WAVE_PER_BEAT_Y = 0.66f;
        const float PINCER_WAVE_AMPLITUDE_X = 3;
        const float PINCER_WAVE_AMPLITUDE_Y = 3;
        /// <summary>
        /// Sprite time stretch at rest and at MAX_SPEED, lerped by speed / MAX_SPEED in ATTRACT: a
        /// speed of 2.5 gives 0.25 and a speed of 1.25 gives 0.625.
        /// </summary>
        const float MIN_TIMESTRETCH = 1.0f;
        const float MAX_TIMESTRETCH = 0.25f;
        /// <summary>
        /// Speeds and acceleration are per frame and are scaled by elapsedFrames; PATROL_SPEED caps
        /// the anchor and the body while patrolling, and MAX_SPEED caps the body and the pincer
        /// while attracting.
        /// </summary>
        const float PATROL_SPEED = 1.0f;
        const float MAX_SPEED = 2.5f;
        const float ACCELERATION = 0.075f;
        /// <summary>
        /// While the pincer is within this vertical distance of the target position, its Y velocity
        /// is damped by PINCER_DRAG per frame.
        /// </summary>
        const float MIN_HEIGHT_ABOVE_ENEMY = 16;

        const int NUM_TAIL_SEGS = 7;
        const float TAIL_SEG_DISTANCE = 4;

        /// <summary>
        /// In ATTRACT the pincer target's X swings from -96 to +96 and back around the enemy once
        /// every 120 strafe ticks.
        /// </summary>
        const float STRAFE_RANGE = 96;
        const float STRAFE_RATE = 120; // Frames per cycle

        /// <summary>
        /// In PATROL the pincer hangs IDLE_PINCER_DISTANCE along +Y from the body;
        /// MAX_PINCER_DISTANCE is the leash between body and pincer in ATTRACT.
        /// </summary>
        const float IDLE_PINCER_DISTANCE = 20;
        const float MAX_PINCER_DISTANCE = 32;
        const float HEIGHT_ABOVE_PINCER = 0;
        const float PINCER_DRAG = 0.1f;

        /// <summary>
        /// Lengths of the visibility phases in frames; the fade phases start their countdown from
        /// VISIBLE_FRAMES or INVISIBLE_FRAMES and divide it by TRANSITION_FRAMES, which are all
        /// 120.
        /// </summary>
        const float INVISIBLE_FRAMES = 120;
        const float VISIBLE_FRAMES = 120;
        const float TRANSITION_FRAMES = 120;

        const float VISIBLE_ALPHA = .7f;
        const float INVISIBLE_ALPHA = 0.0f;

        /// <summary>
        /// Bounds for the random delay between idle Roar1 sounds while patrolling.
        /// </summary>
        const int MIN_ROAR_TICKS = 120;
        const int MAX_ROAR_TICKS = 600;

        /// <summary>
        /// A target must be closer than this and have a line-of-sight result to be noticed in
        /// PATROL or re-tracked in ATTRACT.
        /// </summary>
        const float VISION_RANGE = 192;

        enum THUdugMiteState
        {
            PATROL,
            ATTRACT
        }

        enum THUdugMiteVisibilityState
        {
            VISIBLE,
            INVISIBLE,
            TO_VISIBLE,
            TO_INVISIBLE
        }

        /// <summary>
        /// Path being patrolled and the vertex last reached; the patrol target is always the next
        /// vertex, wrapping to 0.
        /// </summary>
        THMapObject mPathObject;
        int mCurrentIndex;

        /// <summary>
        /// Chain hanging from the body's Tail attachment, with its far end pinned to the pincer
        /// every update.
        /// </summary>
        THSpriteChain mTail;

        THUdugMiteState mState;

        THSprite mPincer;

        /// <summary>
        /// mStrafeTicks grows only in ATTRACT and sets the strafe phase; mElapsedFrames is the
        /// shared clock for both wave motions.
        /// </summary>
        float mStrafeTicks;
        float mElapsedFrames;
        /// <summary>
        /// Phase offset for the wave motions, staggered by 0.5 per value of the room's spawn
        /// counter, so a counter of 2 gives 1.0.
        /// </summary>
        float mBeatOffset;

        /// <summary>
        /// Anchor that moves along the path at PATROL_SPEED; the body is accelerated toward it plus
        /// the body wave, not placed on it.
        /// </summary>
        Vector2 mGeneralPosition;
        Vector2 mGeneralVelocity;

        Vector2 mPincerPosition;
        Vector2 mPincerVelocity;
        /// <summary>
        /// Where the pincer aims and strafes in ATTRACT; it changes only while the target is seen
        /// or when a hit lands in PATROL, so the old spot is kept after sight is lost.
        /// </summary>
        Vector2 mLastKnownEnemyPosition;

        /// <summary>
        /// mVisibilityFrames counts down the current visibility phase; mAlpha starts at 1.0 for
        /// spawn and becomes 0.7 on the first VISIBLE update.
        /// </summary>
        THUdugMiteVisibilityState mVisiblityState;
        float mAlpha = 1.0f;
        float mVisibilityFrames = VISIBLE_FRAMES;
        float mRoarTicks;

        /// <summary>
        /// Composite with three children (0 body, 1 tail, 2 pincer) returned as the hurt bounds, so
        /// hits on the tail or pincer also reach this NPC.
        /// </summary>
        THCollidable mWorldHurtBounds;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THUdugMite", new THNPCCreationDelegate(Create));
        }

        /// <summary>
        /// The map object and flip flags are ignored; only content, data and position reach the
        /// constructor.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THUdugMite(content, npcData, position);
        }

        /// <summary>
        /// Order matters here: the tail needs the body's Tail attachment point and the pincer
        /// position before its end is pinned, and the hurt composite needs all three sprites to
        /// exist.
        /// </summary>
        public THUdugMite(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);

            mPosition = position;
            mSprite.SetPosition(position);

            mGeneralPosition = position;
            mState = THUdugMiteState.PATROL;
            mBeatOffset = THNPC.mNPCsSpawnedInRoom * 0.5f;

            int tentacleAttachment = mSprite.GetAttachmentIndex("Tail");
            Vector2 tailPosition = mSprite.GetAttachmentPoint(tentacleAttachment);
            // Each of the NUM_TAIL_SEGS segment sprites shares the body's sprite data and texture
            // and sits TAIL_SEG_DISTANCE along Y from the previous one.
            mTail = new THSpriteChain(tailPosition, THSpriteChainType.BIDIRECTIONAL, NUM_TAIL_SEGS);
            mTail.SetGravity(1.5f);
            mTail.SetInertialMultiplier(0.0f);
            for (int i = 0; i < NUM_TAIL_SEGS; i++)
            {
                THSprite segSprite = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
                segSprite.PlayAnimation("TentacleSeg", true);
                mTail.SetSprite(segSprite, new Vector2(0, TAIL_SEG_DISTANCE), i);
            }

            mPincer = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
            mPincer.PlayAnimation("PincerIdle", true);
            mPincerPosition = mPosition + Vector2.UnitY * IDLE_PINCER_DISTANCE;
            mPincer.SetPosition(mPincerPosition);

            // The tail is straightened along +Y before its end is pinned to the pincer, which
            // hangs IDLE_PINCER_DISTANCE below the body.
            mTail.Straighten(Vector2.UnitY, 1.0f);
            mTail.SetEndPos(mPincerPosition);

            mSprite.AttachSprite(mTail, tentacleAttachment);

            mWorldHurtBounds = new THCollidable(THCollidableType.MULTI, 3);
            mWorldHurtBounds.SetChild(mSprite.GetWorldHurtBounds(), 0);
            mWorldHurtBounds.SetChild(mTail.GetWorldHurtBounds(), 1);
            mWorldHurtBounds.SetChild(mPincer.GetWorldHurtBounds(), 2);

            // The starting alpha is applied only outside Inside layers, the same condition that
            // gates the visibility cycle in UpdateInternal.
            if (DalviLin.GetGameplay().GetCurrentWorldLayerType() != THWorldLayerType.Inside)
            {
                mSprite.SetAlpha(mAlpha);
                mPincer.SetAlpha(mAlpha);
                mTail.SetAlpha(mAlpha);
            }

            // The index returned with the nearest path object is replaced by that path's nearest
            // vertex to mPosition, so patrol begins heading for the vertex after it.
            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position, out mPathObject, out mCurrentIndex);

            int nearestVertex;
            float nearestDistance;
            mPathObject.GetNearestVertex(mPosition, out nearestVertex, out nearestDistance);
            mCurrentIndex = nearestVertex;

            mRoarTicks = mRandom.Next(MIN_ROAR_TICKS, MAX_ROAR_TICKS);
        }

        /// <summary>
        /// In PATROL the attacker's hurt-bound center becomes the target, or the mite's own
        /// position if the attacker is null; in ATTRACT the existing target is kept. Every hit
        /// enters ATTRACT, forces VISIBLE with a full 120-frame timer and then defers to the base
        /// damage logic.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            if (mState == THUdugMiteState.PATROL)
            {
                mLastKnownEnemyPosition = attacker != null ? attacker.GetWorldHurtBounds().mCenter : mPosition;
            }
            EnterAttract();
            mVisiblityState = THUdugMiteVisibilityState.VISIBLE;
            mVisibilityFrames = VISIBLE_FRAMES;
            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        public override THCollidable GetWorldHurtBounds()
        {
            return mWorldHurtBounds;
        }

        /// <summary>
        /// Reached from both sight detection and every hit, so each call replays PincerAttack and
        /// Roar2 even when the mite is already attracting.
        /// </summary>
        void EnterAttract()
        {
            mPincer.PlayAnimation("PincerAttack", true);
            PlayAdditionalSound("Roar2", mPosition, 1.0f);
            mState = THUdugMiteState.ATTRACT;
        }

        /// <summary>
        /// When the mite is alive and unpaused, knockback replaces all steering for the frame;
        /// otherwise the state logic runs, then sprites, tail, hurt bounds and alpha are synced.
        /// The base update runs last in every case, including dead or paused.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    mElapsedFrames += elapsedFrames;

                    THCharacter targetEnemy = GetTargetEnemy();
                    Vector2 targetEnemyPosition = Vector2.Zero;
                    Vector2 toEnemyVector = Vector2.Zero;
                    float enemyDistance = float.MaxValue;
                    // Defaults for when there is no target: a distance of float.MaxValue makes
                    // every range check fail, and the position and offset stay zero.
                    THCollidable hurtBounds = new THCollidable();

                    if (targetEnemy != null)
                    {
                        hurtBounds = targetEnemy.GetWorldHurtBounds();
                        targetEnemyPosition = hurtBounds.mCenter;
                        toEnemyVector = targetEnemyPosition - mPosition;
                        enemyDistance = toEnemyVector.Length();
                    }

                    // Both waves use the same clock and offset and differ only in rate and
                    // amplitude, so body and pincer sway out of step with each other.
                    Vector2 bodyWaveMotion = DalviLinObject.ComputeWaveMotion(mElapsedFrames, mBeatOffset,
                        BODY_WAVE_PER_BEAT_X, BODY_WAVE_PER_BEAT_Y, BODY_WAVE_AMPLITUDE_X, BODY_WAVE_AMPLITUDE_Y);
                    Vector2 pincerWaveMotion = DalviLinObject.ComputeWaveMotion(mElapsedFrames, mBeatOffset,
                        PINCER_WAVE_PER_BEAT_X, PINCER_WAVE_PER_BEAT_Y, PINCER_WAVE_AMPLITUDE_X, PINCER_WAVE_AMPLITUDE_Y);

                    switch (mState)
                    {
                        case THUdugMiteState.PATROL:
                            // The modulo makes the path a loop: with 4 vertices, the target after
                            // vertex 3 is vertex 0.
                            int nextIndex = (mCurrentIndex + 1) % mPathObject.mVertices.Length;
                            Vector2 nextVertex = mPathObject.mVertices[nextIndex];
                            Vector2 toPatrolVector = nextVertex - mGeneralPosition;
                            float patrolTargetDist = toPatrolVector.Length();

                            // Within one step of the vertex the index advances, but the velocity
                            // keeps its old direction for this frame, so the anchor can overshoot
                            // slightly before it turns.
                            if (patrolTargetDist <= PATROL_SPEED)
                            {
                                mCurrentIndex = nextIndex;
                            }
                            else
                            {
                                Vector2 toPatrolDir = toPatrolVector / patrolTargetDist;
                                mGeneralVelocity = toPatrolDir * PATROL_SPEED;
                            }

                            mGeneralPosition = mGeneralPosition + mGeneralVelocity * elapsedFrames;
                            // The body accelerates 0.075 per frame toward anchor plus wave, and
                            // its speed is capped at PATROL_SPEED, so it lags and sways around the
                            // anchor instead of tracking it exactly.
                            Vector2 toTarget = mGeneralPosition + bodyWaveMotion - mPosition;

                            if (toTarget != Vector2.Zero)
                            {
                                Vector2 dir = toTarget;
                                dir.Normalize();
                                Vector2 avec = dir * ACCELERATION * elapsedFrames;
                                mVelocity = mVelocity + avec;
                                float speed = MathHelper.Min(PATROL_SPEED, mVelocity.Length());
                                // The zero check keeps Normalize away from a zero-length vector,
                                // which would give NaN components.
                                if (speed != 0.0f)
                                {
                                    Vector2 r = Vector2.Normalize(mVelocity);
                                    mVelocity = r * speed;
                                }
                            }

                            bool bBottomPassThru = false;
                            bool bTopPassThru = true;
                            THCollisionResults collisionResults;
                            RectangleF boundsRect = GetLocalCollisionBounds().CreateBoundingRect();
                            // The tile map resolves the steered velocity, and the resolved
                            // position and velocity replace the steered ones, so the body can be
                            // stopped while the anchor keeps moving.
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, boundsRect, mVelocity,
                                elapsedFrames, bBottomPassThru, bTopPassThru, out collisionResults);

                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            // ATTRACT starts only if the target is within VISION_RANGE and the
                            // line-of-sight query returns a value; the target's center is stored
                            // first so the strafe has a spot to aim at.
                            if (targetEnemy != null && enemyDistance < VISION_RANGE)
                            {
                                float? hasLOS = THAIComponent.HasLineOfSight(mPosition, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), hurtBounds);
                                if (hasLOS.HasValue)
                                {
                                    mLastKnownEnemyPosition = targetEnemyPosition;
                                    EnterAttract();
                                }
                            }

                            // In patrol the pincer is placed directly below the body with its
                            // small wave; mPincerVelocity is left untouched here.
                            mPincerPosition = mPosition + Vector2.UnitY * IDLE_PINCER_DISTANCE + pincerWaveMotion;

                            // Example: a roll of 300 plays Roar1 after 300 frames of patrol, then
                            // a new delay is rolled.
                            mRoarTicks -= elapsedFrames;
                            if (mRoarTicks <= 0.0f)
                            {
                                PlayAdditionalSound("Roar1", mPosition, 1.0f);
                                mRoarTicks = mRandom.Next(MIN_ROAR_TICKS, MAX_ROAR_TICKS);
                            }
                            break;
                        // The pincer leads and the body follows: the pincer steers to the strafe
                        // target, the body steers to a leash point near it, the body is collided
                        // with tiles, and then the pincer is pulled back within the leash.
                        case THUdugMiteState.ATTRACT:
                            {
                                mStrafeTicks += elapsedFrames;

                                if (targetEnemy != null && enemyDistance < VISION_RANGE)
                                {
                                    float? hasLOS = THAIComponent.HasLineOfSight(mPosition, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), hurtBounds);
                                    if (hasLOS.HasValue)
                                    {
                                        mLastKnownEnemyPosition = targetEnemyPosition;
                                    }
                                }

                                Vector2 dest = mLastKnownEnemyPosition;
                                // Example: 30 ticks gives 30 % 120 = 30, then 0.25, then π/4, then
                                // sin 0.707, and the lerp gives an X offset of about +39.8. At 0
                                // ticks the offset is -96, and at 60 ticks it is +96.
                                float strafePhase = mStrafeTicks % STRAFE_RATE;
                                strafePhase /= (float)STRAFE_RATE;
                                strafePhase *= (float)Math.PI;
                                strafePhase = (float)Math.Sin(strafePhase);
                                dest = dest + pincerWaveMotion;
                                dest.X = dest.X + MathHelper.Lerp(-STRAFE_RANGE, STRAFE_RANGE, strafePhase);

                                Vector2 tgtPincerVec = dest - mPincerPosition;

                                // Same steering as the body: accelerate toward the target, then
                                // rescale. For example, a velocity of length 2.8 becomes 2.5 in
                                // the same direction.
                                if (tgtPincerVec != Vector2.Zero)
                                {
                                    Vector2 dir = tgtPincerVec;
                                    dir.Normalize();
                                    Vector2 avec = dir * ACCELERATION * elapsedFrames;
                                    mPincerVelocity = mPincerVelocity + avec;
                                    float speed = MathHelper.Min(MAX_SPEED, mPincerVelocity.Length());
                                    if (speed != 0.0f)
                                    {
                                        Vector2 r = Vector2.Normalize(mPincerVelocity);
                                        mPincerVelocity = r * speed;
                                    }
                                }

                                mPincerPosition = mPincerPosition + mPincerVelocity * elapsedFrames;


                                if (Math.Abs(mPincerPosition.Y - targetEnemyPosition.Y) < MIN_HEIGHT_ABOVE_ENEMY)
                                {
                                    // Example: a Y velocity of 2 over one frame becomes 2 - 2 *
                                    // 0.1 = 1.8.
                                    mPincerVelocity.Y = mPincerVelocity.Y - mPincerVelocity.Y * PINCER_DRAG * elapsedFrames;
                                }

                                mPincer.SetPosition(mPincerPosition);


                                // Clamp the distance between pincer and body
                                Vector2 newPos = mPosition;
                                // HEIGHT_ABOVE_PINCER is 0, so the body target cannot have a
                                // larger Y than the pincer; it is then pulled within the leash.
                                // With the pincer at (0,0) and the body at (40,30), Y is clamped
                                // to give (40,0), and distance 40 > 32 gives (32,0).
                                float pincerHeight = mPincerPosition.Y - HEIGHT_ABOVE_PINCER;
                                if (newPos.Y > pincerHeight)
                                {
                                    newPos.Y = pincerHeight;
                                }
                                Vector2 toPincer = newPos - mPincerPosition;
                                float pincerDist = toPincer.Length();
                                if (pincerDist > MAX_PINCER_DISTANCE)
                                {
                                    toPincer = toPincer / pincerDist;
                                    newPos = mPincerPosition + toPincer * MAX_PINCER_DISTANCE;
                                }

                                Vector2 toBodyVec = newPos - mPosition;

                                if (toBodyVec != Vector2.Zero)
                                {
                                    Vector2 dir = toBodyVec;
                                    dir.Normalize();
                                    Vector2 avec = dir * ACCELERATION * elapsedFrames;
                                    mVelocity = mVelocity + avec;
                                    float speed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
                                    if (speed != 0.0f)
                                    {
                                        Vector2 r = Vector2.Normalize(mVelocity);
                                        mVelocity = r * speed;
                                    }

                                    // At a speed of 0 the stretch is 1.0; it is updated only when
                                    // the body has somewhere to move.
                                    float normSpeed = speed / MAX_SPEED;
                                    float stretch = MathHelper.Lerp(MIN_TIMESTRETCH, MAX_TIMESTRETCH, normSpeed);
                                    mSprite.SetTimeStretch(stretch);
                                }

                                bBottomPassThru = false;
                                bTopPassThru = true;
                                boundsRect = GetLocalCollisionBounds().CreateBoundingRect();
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, boundsRect, mVelocity,
                                    elapsedFrames, bBottomPassThru, bTopPassThru, out collisionResults);

                                mPosition = collisionResults.mNewPosition;
                                mVelocity = collisionResults.mNewVelocity;

                                // Tiles may have stopped the body, so the pincer is dragged back
                                // to 32 units from it and the leash holds in both directions; a
                                // zero length is skipped to avoid dividing by zero.
                                Vector2 toPincerVector = mPincerPosition - mPosition;
                                float pincerLen = toPincerVector.Length();
                                if (pincerLen > 0.0f)
                                {
                                    toPincerVector = toPincerVector / pincerLen;
                                    if (pincerLen > MAX_PINCER_DISTANCE)
                                    {
                                        mPincerPosition = mPosition + toPincerVector * MAX_PINCER_DISTANCE;
                                    }
                                }

                                // The pincer is rotated to the angle toward the last known enemy
                                // minus a quarter turn; a zero vector leaves the previous angle in
                                // place.
                                Vector2 toAimVector = mLastKnownEnemyPosition - mPincerPosition;
                                if (toAimVector.Length() > 0.0f)
                                {
                                    float angle = THUtil.GetAngleFromVector(toAimVector);
                                    mPincer.SetAngle(angle - MathHelper.PiOver2);
                                }

                                // The pincer's hit bounds apply melee damage to possible opponents
                                // on every ATTRACT frame, not only on snap frames.
                                List<THCharacter> opponents = GetPossibleOpponents();
                                ComputeMeleeDamage(mMeleeWeapon, mPincer, mPincer.GetWorldHitBounds(), opponents);

                                int pincerFrameIndex = mPincer.GetKeyFrameIndex();

                                if (mPincer.GetPreviousFrameIndex() != pincerFrameIndex && pincerFrameIndex == 0) // Snap!
                                {
                                    // A snap happens when the key-frame index changes to 0; its
                                    // pitch is randomised between 0.95 and 1.05.
                                    float pitch = mRandom.NextFloat(0.95f, 1.05f);
                                    PlayAdditionalSound("Snap", mPincerPosition, pitch);
                                }
                                break;
                            }
                    }

                    // Both states end here: the tail end follows the final pincer position before
                    // the pincer animates, and the hurt children are refreshed after the sprites
                    // move so they match this frame.
                    mPincer.SetPosition(mPincerPosition);

                    mTail.SetEndPos(mPincerPosition);
                    mPincer.Update(elapsedFrames);

                    mSprite.SetPosition(mPosition);
                    mWorldHurtBounds.SetChild(mSprite.GetWorldHurtBounds(), 0);
                    mWorldHurtBounds.SetChild(mTail.GetWorldHurtBounds(), 1);
                    mWorldHurtBounds.SetChild(mPincer.GetWorldHurtBounds(), 2);

                    // In each phase the countdown is decremented by elapsedFrames; at zero it is
                    // refilled and the next phase begins, in the order VISIBLE, TO_INVISIBLE,
                    // INVISIBLE, TO_VISIBLE and back.
                    if (DalviLin.GetGameplay().GetCurrentWorldLayerType() != THWorldLayerType.Inside)
                    {
                        switch (mVisiblityState)
                        {
                            case THUdugMiteVisibilityState.VISIBLE:
                                mAlpha = VISIBLE_ALPHA;
                                mVisibilityFrames -= elapsedFrames;
                                if (mVisibilityFrames <= 0.0f)
                                {
                                    mVisibilityFrames = VISIBLE_FRAMES;
                                    mVisiblityState = THUdugMiteVisibilityState.TO_INVISIBLE;
                                }
                                break;
                            case THUdugMiteVisibilityState.TO_INVISIBLE:
                                // Fade out: the scale falls from 1 to 0 as the countdown runs
                                // down, so at 60 of 120 frames SmoothStep(0, 0.7, 0.5) gives an
                                // alpha of 0.35.
                                float visScale = (mVisibilityFrames / TRANSITION_FRAMES);
                                mAlpha = MathHelper.SmoothStep(INVISIBLE_ALPHA, VISIBLE_ALPHA, visScale);
                                mVisibilityFrames -= elapsedFrames;
                                if (mVisibilityFrames <= 0.0f)
                                {
                                    mVisibilityFrames = INVISIBLE_FRAMES;
                                    mVisiblityState = THUdugMiteVisibilityState.INVISIBLE;
                                }
                                break;
                            case THUdugMiteVisibilityState.INVISIBLE:
                                mAlpha = INVISIBLE_ALPHA;
                                mVisibilityFrames -= elapsedFrames;
                                if (mVisibilityFrames <= 0.0f)
                                {
                                    mVisibilityFrames = INVISIBLE_FRAMES;
                                    mVisiblityState = THUdugMiteVisibilityState.TO_VISIBLE;
                                }
                                break;
                            case THUdugMiteVisibilityState.TO_VISIBLE:
                                // Fade in mirrors the fade out, with the scale rising from 0 to 1,
                                // so the alpha climbs from 0 back to 0.7.
                                float invisScale = 1.0f - (mVisibilityFrames / TRANSITION_FRAMES);
                                mAlpha = MathHelper.SmoothStep(INVISIBLE_ALPHA, VISIBLE_ALPHA, invisScale);
                                mVisibilityFrames -= elapsedFrames;
                                if (mVisibilityFrames <= 0.0f)
                                {
                                    mVisibilityFrames = VISIBLE_FRAMES;
                                    mVisiblityState = THUdugMiteVisibilityState.VISIBLE;
                                }
                                break;
                        }
                        mSprite.SetAlpha(mAlpha);
                        mPincer.SetAlpha(mAlpha);
                        mTail.SetAlpha(mAlpha);
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Nothing is drawn once the mite is dead or its body sprite is hidden; body and pincer
            // are drawn with non-premultiplied blending and the effect prepared by BeginNPCDraw.
            if (mIsAlive && mSprite != null && mSprite.GetVisible())
            {
                BlendState blend = BlendState.NonPremultiplied;
                BeginNPCDraw(effect);
                spriteBatch.Begin(SpriteSortMode.Deferred, blend, SamplerState.PointWrap,
                    DepthStencilState.None, RasterizerState.CullNone, effect, null);

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    mSprite.Draw(spriteBatch);
                    mPincer.Draw(spriteBatch);
                    pass.Apply();
                }

                spriteBatch.End();
                EndNPCDraw();
            }
        }
    }

    /// <summary>
    /// A node in a binary tree of tentacle segments. Each node's state moves HIDDEN, GROW, IDLE or
    /// RETRACT, and finished animations drive the transitions up and down the tree.
    /// </summary>
    class THUdugPolypTentacleSeg
    {
        enum THTentacleSegState
        {
            HIDDEN,
            GROW,
            IDLE,
            RETRACT
        }

        THUdugPolyp mPolyp;
        THUdugPolypTentacleSeg mParent;
        THUdugPolypTentacleSeg[] mChildren;

        THUdugPolypSegmentType mSegmentType;

        THSprite mSprite;
        int mBranchLevel;
        THTentacleSegState mState;

        /// <summary>
        /// The whole subtree is built eagerly: branchLevel n creates 2^(n+1)-2 descendants, all
        /// HIDDEN, tinted to alpha 192 and sharing the given sprite's data and texture.
        /// </summary>
        internal THUdugPolypTentacleSeg(THUdugPolyp polyp, THUdugPolypTentacleSeg parent, THSprite parentSprite, int branchLevel)
        {
            mPolyp = polyp;
            mParent = parent;
            mSprite = new THSprite(parentSprite.GetSpriteData(), parentSprite.GetTexture());
            mSprite.SetTint(new Color(255, 255, 255, 192));
            mState = THTentacleSegState.HIDDEN;

            mBranchLevel = branchLevel;
            if (branchLevel > 0)
            {
                mChildren = new THUdugPolypTentacleSeg[2];
                mChildren[0] = new THUdugPolypTentacleSeg(polyp, this, mSprite, branchLevel - 1);
                mChildren[1] = new THUdugPolypTentacleSeg(polyp, this, mSprite, branchLevel - 1);
            }
        }

        /// <summary>
        /// Counts all descendants, not just direct children: level 1 gives 2, and level 2 gives 2 +
        /// 2 + 2 = 6.
        /// </summary>
        internal int CountChildren()
        {
            int count = 0;
            if (mChildren != null)
            {
                count += 1 + mChildren[0].CountChildren();
                count += 1 + mChildren[1].CountChildren();
            }

            return count;
        }

        internal void BeginGrow(THUdugPolypSegmentType segType)
        {
            mState = THTentacleSegState.GROW;
            // A leaf is always forced to CAP whatever type was requested, so every branch ends
            // with a cap animation.
            if (mChildren == null) // We are the final segment in the chain
            {
                mSegmentType = THUdugPolypSegmentType.CAP;
            }
            else
            {
                mSegmentType = segType;
            }

            switch (mSegmentType)
            {
                case THUdugPolypSegmentType.SPLIT:
                    mSprite.PlayAnimation("GrowToSplit", true);
                    break;
                case THUdugPolypSegmentType.CAP:
                    mSprite.PlayAnimation("GrowToCap", true);
                    break;
            }
        }

        /// <summary>
        /// Entering a SPLIT idle positions both children at the Muzzle0 and Muzzle1 attachments.
        /// The child nearer the polyp's last known enemy keeps growing as SPLIT, and the other
        /// grows as CAP, so the chain extends down one path toward the enemy.
        /// </summary>
        internal void BeginIdle(THUdugPolypSegmentType segType)
        {
            mState = THTentacleSegState.IDLE;
            mSegmentType = segType;

            switch (segType)
            {
                case THUdugPolypSegmentType.SPLIT:
                    mSprite.PlayAnimation("SplitIdle", true);
                    if (mChildren != null)
                    {
                        Vector2 targetPos = mPolyp.GetLastKnownEnemyPosition();
                        int bestMuzzle = 0;
                        float bestDist = float.MaxValue;
                        for (int i = 0; i < 2; i++)
                        {
                            Vector2 muzzlePos;
                            float muzzleAngle;
                            mSprite.GetAttachmentPointAndAngle("Muzzle" + i, out muzzlePos, out muzzleAngle);
                            mChildren[i].GetSprite().SetPosition(muzzlePos);
                            float toEnemyDist = (muzzlePos - targetPos).Length();
                            // A strict comparison means a tie picks muzzle 0.
                            if (toEnemyDist < bestDist)
                            {
                                bestDist = toEnemyDist;
                                bestMuzzle = i;
                            }
                        }

                        mChildren[bestMuzzle].BeginGrow(THUdugPolypSegmentType.SPLIT);
                        mChildren[1 - bestMuzzle].BeginGrow(THUdugPolypSegmentType.CAP);
                    }
                    break;
                case THUdugPolypSegmentType.CAP:
                    mSprite.PlayAnimation("CapIdle", true);
                    break;
            }
        }

        /// <summary>
        /// Plays the retract animation that matches the type set by the last BeginGrow or BeginIdle
        /// call.
        /// </summary>
        internal void BeginRetract()
        {
            mState = THTentacleSegState.RETRACT;
            switch (mSegmentType)
            {
                case THUdugPolypSegmentType.SPLIT:
                    mSprite.PlayAnimation("RetractFromSplit", true);
                    break;
                case THUdugPolypSegmentType.CAP:
                    mSprite.PlayAnimation("RetractFromCap", true);
                    break;
            }
        }

        internal THSprite GetSprite()
        {
            return mSprite;
        }

        /// <summary>
        /// Deals area damage from each non-hidden segment's hit bounds on the polyp's behalf; a
        /// hidden segment skips its whole subtree.
        /// </summary>
        internal void ComputeDamage(THWeapon weapon)
        {
            if (mState != THTentacleSegState.HIDDEN)
            {
                weapon.ComputeAOECharacterCollisionAndDamage(mPolyp, THAllegiance.FOE, mSprite.GetWorldHitBounds());

                if (mChildren != null)
                {
                    for (int i = 0; i < mChildren.Length; i++)
                    {
                        mChildren[i].ComputeDamage(weapon);
                    }
                }
            }
        }

        internal void Update(float elapsedFrames)
        {
            switch (mState)
            {
                case THTentacleSegState.GROW:
                    if (mSprite.IsFinished())
                    {
                        // A leaf retracts as soon as its grow animation ends and never idles,
                        // which starts the unwinding of the chain.
                        if (mChildren == null) // We are the final segment in the chain
                        {
                            BeginRetract();
                        }
                        else
                        {
                            BeginIdle(mSegmentType);
                        }
                    }
                    break;

                // When a retract animation finishes, the segment hides and starts its parent's
                // retract, so retraction climbs to the root; the root has no parent and calls the
                // polyp's ExitAttack instead.
                case THTentacleSegState.RETRACT:
                    if (mSprite.IsFinished())
                    {
                        mState = THTentacleSegState.HIDDEN;
                        if (mParent != null)
                        {
                            mParent.BeginRetract();
                        }
                        else
                        {
                            mPolyp.ExitAttack();
                        }
                    }
                    break;
                case THTentacleSegState.HIDDEN:
                    break;
            }

            // Children are placed at this segment's muzzle attachments and given its angle before
            // they update. A child left idle as a cap stops being updated once this segment is
            // hidden.
            if (mState != THTentacleSegState.HIDDEN)
            {
                mSprite.Update(elapsedFrames);

                if (mChildren != null)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        Vector2 childSegPos = mSprite.GetAttachmentPoint("Muzzle" + i);
                        mChildren[i].GetSprite().SetPosition(childSegPos);
                        mChildren[i].GetSprite().SetAngle(mSprite.GetAngle());
                        mChildren[i].Update(elapsedFrames);
                    }
                }
            }
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            // Children draw after their parent and only while the parent is not hidden, so an idle
            // cap sibling disappears once its parent retracts.
            if (mState != THTentacleSegState.HIDDEN)
            {
                mSprite.Draw(spriteBatch);

                if (mChildren != null)
                {
                    mChildren[0].Draw(spriteBatch);
                    mChildren[1].Draw(spriteBatch);
                }
            }
        }
    }
}
