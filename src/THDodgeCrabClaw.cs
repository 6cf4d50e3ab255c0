/*
 * Runs a crab claw that its THDodgeCrab parent throws and pulls back. SetParent must run before
 * updates: it sets the parent's sprite, rebuilds this claw's sprite from it and borrows the
 * parent's melee weapon. BeginAttack aims at a point 64 units past the hero's hurt-bounds center
 * and sets ATTRACT. The claw then flies at MAX_SPEED until it is within 3 units of that point or
 * hits a tile, switches to RETURN and heads back to the parent's attachment point without tile
 * collision, then rests in IDLE. While out it spins and plays a periodic "Woosh", and its death is
 * reported to the parent.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THDodgeCrabClaw))]
    class THDodgeCrabClaw : THNPC
    {
        #region Type Declarations

        internal enum THDodgeCrabClawState
        {
            IDLE,
            ATTRACT,
            RETURN,
        }

        #endregion

        #region Private Members

        private const float MAX_SPEED = 3.0f;

        /// <summary>
        /// Frames between "Woosh" sounds while the claw is out.
        /// </summary>
        private const float WOOSH_FRAMES = 12;

        /// <summary>
        /// Spin rate while not idle.
        /// </summary>
        private const float DEGREES_PER_FRAME = 6.0f;

        private THDodgeCrabClawState mState;


        private float mWooshFrames = 0;

        /// <summary>
        /// World point chosen by BeginAttack.
        /// </summary>
        private Vector2 mTargetPosition;

        private THDodgeCrab mParent;
        private THSprite mParentSprite;
        /// <summary>
        /// Index of the parent sprite's attachment point that the claw returns to.
        /// </summary>
        private int mAttachmentIndex;

        #endregion
        #region Static Methods

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THDodgeCrabClaw", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDodgeCrabClaw(content, npcData, position);
        }

        #endregion
        #region Public Methods

        public THDodgeCrabClaw(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mPosition = position;
            mState = THDodgeCrabClawState.IDLE;
        }

        internal void SetParent(THDodgeCrab parent, int index, string animationName)
        {
            mParent = parent;
            mParentSprite = (THSprite)parent.GetSprite();
            mAttachmentIndex = index;

            // Replaces the sprite the base constructor made with one that shares the parent's
            // sprite data and texture, placed at the chosen attachment point.
            mSprite = new THSprite(mParentSprite.GetSpriteData(), mParentSprite.GetTexture());
            mSprite.PlayAnimation(animationName, true);
            mSprite.SetPosition(mParentSprite.GetAttachmentPoint(index));

            // The claw deals damage with its parent's melee weapon.
            mMeleeWeapon = parent.GetMeleeWeapon();
        }

        internal THDodgeCrabClawState GetState()
        {
            return mState;
        }

        internal void BeginAttack()
        {
            mState = THDodgeCrabClawState.ATTRACT;

            Vector2 target = DalviLin.GetGameplay().GetHero().GetWorldHurtBounds().mCenter - mPosition;
            float dist = target.Length();
            target /= dist;
            // Overshoots the hero by 64 units along the same line, so the claw flies through where
            // the hero stands. With the hero 100 units away, the target is 164 units out.
            dist += 64.0f;
            mTargetPosition = mPosition + target * dist;
        }

        internal void BeginReturn()
        {
            mState = THDodgeCrabClawState.RETURN;
        }

        public override void Die()
        {
            base.Die();

            // The parent is told after the base death logic has run.
            mParent.OnChildDeath(this);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Knockback applies only while the claw is out; an idle claw ignores stun and
                // keeps its place.
                if (mDamageStunFrames > 0 && mState != THDodgeCrabClawState.IDLE)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);

                }
                else
                {
                    // Read every frame, because the parent may have moved the attachment point.
                    Vector2 mPivotPosition = mParentSprite.GetAttachmentPoint(mAttachmentIndex);

                    switch (mState)
                    {
                        case THDodgeCrabClawState.IDLE:
                            // An idle claw is left where it is.
                            break;
                        case THDodgeCrabClawState.ATTRACT:
                            {
                                Vector2 target = mTargetPosition - mPosition;
                                float targetDist = target.Length();

                                // The 3-unit tolerance stops it from circling the point, since
                                // each step covers MAX_SPEED * elapsedFrames.
                                if (targetDist <= 3.0f)
                                {
                                     mState = THDodgeCrabClawState.RETURN;
                                }
                                else
                                {
                                    Vector2 direction = target / targetDist;

                                    // Moves at constant speed straight toward the target with no
                                    // acceleration.
                                    mVelocity = direction * MAX_SPEED;

                                    THCollisionResults results;
                                    bool hit = THRectanglePhysics.ComputeCollision(
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                        mPosition,
                                        GetLocalCollisionBounds().CreateBoundingRect(),
                                        mVelocity,
                                        elapsedFrames,
                                        false,
                                        out results);

                                    mPosition = results.mNewPosition;
                                    mVelocity = results.mNewVelocity;

                                    if (hit)
                                    {
                                        // Any tile contact ends the throw early.
                                        mState = THDodgeCrabClawState.RETURN;
                                    }
                                }
                            }
                            break;
                        case THDodgeCrabClawState.RETURN:
                            {
                                Vector2 enemy2Pivot = mPivotPosition - mPosition;
                                float enemyDist2Pivot = enemy2Pivot.Length();
                                // Within 3 units it snaps onto the pivot and stops.
                                if (enemyDist2Pivot <= 3.0f)
                                {
                                    mPosition = mPivotPosition;
                                    mVelocity = Vector2.Zero;
                                    mState = THDodgeCrabClawState.IDLE;
                                }
                                else
                                {
                                    Vector2 direction = enemy2Pivot / enemyDist2Pivot;

                                    mVelocity = direction * MAX_SPEED;
                                    // The return trip moves directly and skips tile collision, so
                                    // walls cannot block it.
                                    mPosition += mVelocity * elapsedFrames;
                                }
                            }
                            break;
                    }
                }

                if (mState != THDodgeCrabClawState.IDLE)
                {
                    float angle = mSprite.GetAngle();
                    angle += MathHelper.ToRadians(elapsedFrames * DEGREES_PER_FRAME);
                    mSprite.SetAngle(angle);

                    mWooshFrames += elapsedFrames;
                    if (mWooshFrames >= WOOSH_FRAMES)
                    {
                        // Subtracting keeps the leftover frames, so the sound interval holds
                        // steady when frame times vary.
                        mWooshFrames -= WOOSH_FRAMES;
                        PlayAdditionalSound("Woosh", mPosition, 1.2f);
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
        #endregion

    }
}
