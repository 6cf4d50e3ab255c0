/*
 * A stationary polyp that watches for its target from a head bone. When it sees the target it
 * roars and turns aggressive; when the muzzle lines up on the target it grows a branching tentacle
 * tree and freezes its body animation. The tentacle tree deals damage while the polyp is
 * attacking, and ExitAttack is the only way shown here to leave ATTACK. Animation speed is slowed
 * as damage builds up, tentacles update at four times normal speed, and body and tentacles are
 * drawn in two separate batches with different effects.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THUdugPolyp))]
    class THUdugPolyp : THNPC
    {
        /// <summary>
        /// Depth passed to the root segment. It sets how many levels of branching the tentacle tree
        /// is built with.
        /// </summary>
        const int BRANCH_LEVELS = 5;
        const float SEGMENT_LENGTH = 32.0f;
        const float VISION_RANGE = 192.0f;
        const float TENTACLE_SPEED_MULTIPLIER = 4.0f;
        /// <summary>
        /// Minimum frames between switching IDLE to AGGRO and back, so the polyp does not flicker
        /// between the two when the target sits at the edge of sight.
        /// </summary>
        const float COOLDOWN_FRAMES = 120.0f;

        private THSpineSprite mSpineSprite;
        private THUdugPolypState mState;
        /// <summary>
        /// Used as the sprite time stretch. The lerp constants below lower it as damage grows, and
        /// it is recomputed every unstunned update.
        /// </summary>
        private float mTimeStretch = 1.0f; // Scales the speed of the polyp's normal visible animations based on how much damage it has taken

        private Vector2 mLastKnownEnemyPosition;

        private THUdugPolypTentacleSeg mRootSeg;

        private THCollidable mWorldHitBounds;

        const float IDLE_MIN_TIMESTRETCH = 1.0f;
        /// <summary>
        /// MIN is the value at no damage and MAX the value at full damage, even though MAX is the
        /// smaller number.
        /// </summary>
        const float IDLE_MAX_TIMESTRETCH = 0.5f;

        const float AGGRO_MIN_TIMESTRETCH = 0.5f;
        const float AGGRO_MAX_TIMESTRETCH = 0.25f;

        private int mNumSegs;
        private float mCoolDown;

        private enum THUdugPolypState
        {
            IDLE,
            AGGRO,
            ATTACK, // tentacles emanating/retracting
        }

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THUdugPolyp", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                         THMapObject mapObject,
                                         THNPCData npcData,
                                         Microsoft.Xna.Framework.Vector2 position,
                                         bool flipH,
                                         bool flipV)
        {
            return new THUdugPolyp(content, npcData, mapObject, position);
        }

        public THUdugPolyp(Microsoft.Xna.Framework.Content.ContentManager content,
                             THNPCData npcData, THMapObject mapObject,
                             Microsoft.Xna.Framework.Vector2 position)
            : base(content, npcData, position, mapObject)
        {
            mSpineSprite = (THSpineSprite)mSprite;
            mSpineSprite.SetPosition(position);
            mSpineSprite.PlayAnimation("Idle", true);
            mSpineSprite.SetLooping(true);
            mSpineSprite.SetBlendFrames(60.0f);

            THSprite tentacleBit = new THSprite(content, "Content/Art/Sprites/Packed/UdugPolyp.xml");
            // One sprite is handed to the root segment, which builds the whole branch tree to
            // BRANCH_LEVELS.
            mRootSeg = new THUdugPolypTentacleSeg(this, null, tentacleBit, BRANCH_LEVELS);
            // Adding one for the root gives the total segment count. The multi-part hit bounds
            // below are sized with one entry per segment.
            mNumSegs = mRootSeg.CountChildren() + 1;

            mWorldHitBounds = new THCollidable(THCollidableType.MULTI, mNumSegs);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        public override RectangleF GetVisualBounds()
        {
            // While tentacles are out, the whole room's pixel bounds are reported instead of the
            // body sprite's. Anything that tests these bounds treats the polyp as covering the
            // room.
            if (mState == THUdugPolypState.ATTACK)
            {
                return DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
            }
            else
            {
                return mSprite.GetVisualBounds();
            }
        }

        internal Vector2 GetLastKnownEnemyPosition()
        {
            return mLastKnownEnemyPosition;
        }

        internal void ExitAttack()
        {
            // Unpausing the body animation undoes the pause set when the attack began. Returning
            // to AGGRO means a new attack can start as soon as the muzzle lines up again.
            mSpineSprite.SetPaused(false);
            mState = THUdugPolypState.AGGRO;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mDamageStunFrames <= 0.0f)
                {
                    Vector2 headPos;
                    float headAngle;
                    mSpineSprite.GetBonePositionAndAngle("headbone", out headPos, out headAngle);
                    bool inVisionRange = false;

                    THCharacter targetEnemy = GetTargetEnemy();

                    Vector2 targetEnemyPos = Vector2.Zero;
                    Vector2 distanceVector = Vector2.Zero;
                    // With no target, distance stays at float.MaxValue, so the AGGRO branch's
                    // range test below fails and no attack can start.
                    float distance = float.MaxValue;
                    THCollidable targetWorldHitBounds = new THCollidable();
                    if (targetEnemy != null)
                    {
                        targetWorldHitBounds = targetEnemy.GetWorldHurtBounds();

                        targetEnemyPos = targetWorldHitBounds.mCenter;
                        distanceVector = (targetEnemyPos - headPos);
                        distance = distanceVector.Length();

                        //break out of aggro if enemy is outside the vision range
                        if (targetEnemy != null && distance < VISION_RANGE)
                        {
                            float? distToWall = THAIComponent.HasLineOfSight(headPos, VISION_RANGE,
                                                                             DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                             targetWorldHitBounds);
                            if (distToWall.HasValue)
                            {
                                mLastKnownEnemyPosition = targetEnemyPos;
                                inVisionRange = true;
                            }
                        }
                    }

                    // The cooldown counts down in every state and is clamped at zero so it never
                    // goes negative.
                    mCoolDown = Math.Max(mCoolDown - elapsedFrames, 0.0f);

                    switch (mState)
                    {
                        case THUdugPolypState.IDLE:
                            if (inVisionRange)
                            {
                                // Sighting the target during cooldown leaves the polyp idle until
                                // the cooldown expires.
                                if (mCoolDown <= 0.0f)
                                {
                                    PlayAdditionalSound("Roar2", headPos);
                                    mSpineSprite.PlayAnimation("IdleAggro", true);
                                    mSpineSprite.SetLooping(true);
                                    mCoolDown = COOLDOWN_FRAMES;
                                    mState = THUdugPolypState.AGGRO;
                                }
                            }
                            break;

                        case THUdugPolypState.AGGRO:
                            // Losing sight drops back to IDLE only after the cooldown. Example: at
                            // one frame per update, aggro lasts at least 120 frames, even if the
                            // target vanishes at once.
                            if (!inVisionRange && mCoolDown <= 0.0f)
                            {
                                mSpineSprite.PlayAnimation("Idle", true);
                                mSpineSprite.SetLooping(true);
                                mState = THUdugPolypState.IDLE;
                                mCoolDown = COOLDOWN_FRAMES;
                            }
                            else if (distance <= VISION_RANGE)
                            {
                                Vector2 muzzlePos;
                                float muzzleAngle;
                                mSpineSprite.GetPointAttachmentPosAndAngle("muzzle", out muzzlePos, out muzzleAngle);
                                Vector2 muzzleVec = THUtil.GetVectorFromAngle(muzzleAngle);

                                // A second check casts a ray from the muzzle along its own angle.
                                // The attack therefore needs the muzzle pointing at the target's
                                // rectangle, not just the target in view.
                                float? distToWall = THAIComponent.HasLineOfSight(new THRay(muzzlePos, muzzleVec, VISION_RANGE),
                                                                                 DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                                 targetWorldHitBounds.CreateBoundingRect());
                                if (distToWall.HasValue)
                                {
                                    mRootSeg.GetSprite().SetPosition(muzzlePos);
                                    // The root segment is placed at the muzzle and turned a
                                    // quarter turn from the muzzle angle before it starts growing.
                                    mRootSeg.GetSprite().SetAngle(muzzleAngle + MathHelper.PiOver2);
                                    mRootSeg.BeginGrow(THUdugPolypSegmentType.SPLIT);

                                    mState = THUdugPolypState.ATTACK;
                                    // Pausing the body holds the muzzle still while the tentacles
                                    // grow from it.
                                    mSpineSprite.SetPaused(true);

                                    PlayAdditionalSound("Roar1", muzzlePos);
                                }
                            }
                            break;

                        case THUdugPolypState.ATTACK:
                            mRootSeg.ComputeDamage(mMeleeWeapon);
                            break;
                    }

                    // The damage amount is the lerp weight. Example: at 0.5, IDLE gives a stretch
                    // of 0.75 and the other states give 0.375.
                    float damageFrac = GetDamageAmount();

                    switch (mState)
                    {
                        case THUdugPolypState.IDLE:
                            mTimeStretch = MathHelper.Lerp(IDLE_MIN_TIMESTRETCH, IDLE_MAX_TIMESTRETCH, damageFrac);
                            break;

                        default:
                            mTimeStretch = MathHelper.Lerp(AGGRO_MIN_TIMESTRETCH, AGGRO_MAX_TIMESTRETCH, damageFrac);
                            break;
                    }

                    mSpineSprite.SetTimeStretch(mTimeStretch);
                }

                // update the tentacle segment
                mRootSeg.Update(elapsedFrames * TENTACLE_SPEED_MULTIPLIER); // speed up the tentacles

            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, THCamera camera, Microsoft.Xna.Framework.Graphics.Effect effect)
        {
            if (mIsAlive)
            {
                if (mSprite.GetVisible())
                {
                    // The body uses the game's spine effect and ignores the effect passed in.
                    effect = DalviLin.mGame.GetSpineEffect();
                    mSpineSprite.SetEffect(effect);

                    BeginNPCDraw(effect);

                    mSpineSprite.Draw(spriteBatch);

                    EndNPCDraw();

                    // Draw the tentacle segments
                    effect = DalviLin.GetGameplay().GetNPCEffect();
                    BeginNPCDraw(effect);
                    spriteBatch.Begin(Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred,
                                      Microsoft.Xna.Framework.Graphics.BlendState.NonPremultiplied,
                                      Microsoft.Xna.Framework.Graphics.SamplerState.PointWrap,
                                      Microsoft.Xna.Framework.Graphics.DepthStencilState.None,
                                      Microsoft.Xna.Framework.Graphics.RasterizerState.CullNone,
                                      effect);

                    // The tentacle tree is drawn once per pass in the current technique of the NPC
                    // effect, within the single batch begun above.
                    foreach (Microsoft.Xna.Framework.Graphics.EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        mRootSeg.Draw(spriteBatch);
                    }

                    spriteBatch.End();

                    EndNPCDraw();
                }
            }
        }
    }
}
