/*
 * Drives a crab enemy that patrols a ledge, hops away from a nearby hero who fires a tethered
 * charge, and at the peak of some jumps throws its two detachable claws. A three-state machine in
 * UpdateInternal (walk, jump, attack) runs each frame. EnterJump, EnterFall and EnterAttack set
 * the velocity, animation and state that the next frame acts on, and Fire starts one claw's
 * attack. The claws are separate NPCs added to the current room. The crab holds references to
 * them, snaps idle claws to its sprite attachment points after each update, and drops a reference
 * when OnChildDeath reports that claw gone. mNumClaws gates every attacking jump, and Die also
 * kills any claws still held.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    [THFactory(typeof(THDodgeCrab))]
    class THDodgeCrab : THNPC {
        #region Type Declarations

        /// <summary>
        /// Horizontal facing, set together with the sign of mVelocity.X whenever the crab turns or
        /// jumps.
        /// </summary>
        public enum DodgeCrabMovingDirs
        {
            Left,
            Right,
        }

        #endregion

        /// <summary>
        /// WALK patrols and watches for the hero. JUMP covers both rising and falling, and mRising
        /// tells which. ATTACK hangs at the jump's peak while claws are thrown.
        /// </summary>
        private enum THDodgeCrabState {
            WALK,
            JUMP,
            ATTACK
        }
        /// <summary>
        /// The constructor replaces this Left default with Right.
        /// </summary>
        public DodgeCrabMovingDirs mMovingDir = DodgeCrabMovingDirs.Left;
        private THDodgeCrabState mState;

        /// <summary>
        /// Distances are in pixels and times are in frames. The hero is noticed within 128, dodged
        /// within 96, and attacked at once within 32.
        /// </summary>
        private const float VISION_RANGE = 128f;
        private const float DODGE_RANGE = 96f;
        private const float ATTACK_RANGE = 32f;
        private const float IDLE_SPEED = 1.5f;
        private const float JUMPING_SPEED = 1.5f;
        private const float JUMP_HEIGHT = 64f;
        private const float JUMP_TIME = 18f;
        private const float COOLDOWN_FRAMES = 120f;

        /// <summary>
        /// Frames left before the next long-range attack jump. It counts down only while walking
        /// and is reset to COOLDOWN_FRAMES after each attack.
        /// </summary>
        private float mCoolDown;

        /// <summary>
        /// True from launch until the apex, when vertical velocity turns positive.
        /// </summary>
        private bool mRising;
        /// <summary>
        /// Whether the current jump ends in a claw throw at its apex.
        /// </summary>
        private bool mAttacking;
        private float mJumpVelocity;
        private float mGravity;

        /// <summary>
        /// Enemy hurt-box centre from the last frame with a clear sighting. EnterJump picks its
        /// direction from this, so a jump heads toward where the hero was last seen.
        /// </summary>
        private Vector2 mLastKnownEnemyPosition;

        private THDodgeCrabClaw mLeftClaw;
        private THDodgeCrabClaw mRightClaw;

        /// <summary>
        /// Claws still alive. OnChildDeath decrements it, and it is checked before any attacking
        /// jump or claw fire.
        /// </summary>
        private int mNumClaws = 2;

        /// <summary>
        /// Registers Create with the NPC factory under the class name.
        /// </summary>
        public static void AddToFactory() {
            THNPCFactory.AddDelegate(nameof(THDodgeCrab), Create);
        }

        /// <summary>
        /// The map object and flip flags are ignored, and the crab always starts walking right.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
            return new THDodgeCrab(content, npcData, position);
        }

        public THDodgeCrab(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            mSprite.PlayAnimation("Walk", true);
            mMovingDir = DodgeCrabMovingDirs.Right;
            mVelocity.X = IDLE_SPEED;
            mSprite.SetPosition(position);
            // Both claws are built at attachment point 0 and added to the room as their own NPCs.
            // Each idle claw is moved to its own attachment point at the end of UpdateInternal.
            mLeftClaw = (THDodgeCrabClaw)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "DodgeCrabClaw", mSprite.GetAttachmentPoint(0));
            mRightClaw = (THDodgeCrabClaw)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "DodgeCrabClaw", mSprite.GetAttachmentPoint(0));
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mLeftClaw);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mRightClaw);
            // SetParent links each claw back to this crab with its attachment index, 0 for the
            // left claw and 1 for the right.
            mLeftClaw.SetParent(this, 0, "LeftClaw");
            mRightClaw.SetParent(this, 1, "RightClaw");
            // Chosen so a jump peaks JUMP_HEIGHT above the start after JUMP_TIME frames: v0 =
            // -128/18 ≈ -7.11 and g = 128/324 ≈ 0.395, so v0²/(2g) = 64 pixels and v0/g = 18
            // frames.
            mJumpVelocity = -2f * JUMP_HEIGHT / JUMP_TIME;
            mGravity = 2f * JUMP_HEIGHT / (JUMP_TIME * JUMP_TIME);
            // Starting the cooldown full makes the first long-range attack jump wait 120 frames
            // after spawning.
            mCoolDown = COOLDOWN_FRAMES;
        }

        /// <summary>
        /// Kills both claws along with the body. A null slot is a claw already reported dead
        /// through OnChildDeath.
        /// </summary>
        public override void Die() {
            base.Die();
            if (mLeftClaw != null) {
                mLeftClaw.Die();
            }
            if (mRightClaw != null) {
                mRightClaw.Die();
            }
        }

        /// <summary>
        /// Clears whichever slot holds the reported claw, so Fire and the per-frame attachment skip
        /// it. mNumClaws drops on every call, even when the child matches neither slot.
        /// </summary>
        internal void OnChildDeath(THDodgeCrabClaw child) {
            if (child == mLeftClaw) {
                mLeftClaw = null;
            }
            if (child == mRightClaw) {
                mRightClaw = null;
            }
            mNumClaws--;
        }

        /// <summary>
        /// Jumps leftwards only when the last known enemy X is strictly left of the crab. The
        /// attack flag decides whether the apex leads to ATTACK or to a fall.
        /// </summary>
        private void EnterJump(bool attack) {
            if (mLastKnownEnemyPosition.X < mPosition.X) {
                mVelocity.X = -JUMPING_SPEED;
                mMovingDir = DodgeCrabMovingDirs.Left;
            } else {
                mVelocity.X = JUMPING_SPEED;
                mMovingDir = DodgeCrabMovingDirs.Right;
            }
            mVelocity.Y = mJumpVelocity;
            mSprite.PlayAnimation("Jump", true);
            PlayAdditionalSound("Roar2", mPosition);
            mState = THDodgeCrabState.JUMP;
            mRising = true;
            mAttacking = attack;
        }


        /// <summary>
        /// Puts the crab in the falling half of JUMP with zero vertical speed. It is used at a
        /// non-attacking apex, after an attack, and when walking finds no ground underneath.
        /// </summary>
        private void EnterFall() {
            mVelocity.Y = 0f;
            mSprite.PlayAnimation("Jump", true);
            mState = THDodgeCrabState.JUMP;
            mRising = false;
        }

        /// <summary>
        /// ATTACK zeroes velocity every frame, so the crab hangs at the apex until the ThrowClaws
        /// animation finishes.
        /// </summary>
        private void EnterAttack() {
            mSprite.PlayAnimation("ThrowClaws", true);
            mState = THDodgeCrabState.ATTACK;
        }

        /// <summary>
        /// Sends out at most one claw per call, the left one first. A claw that is already
        /// attacking is skipped, so the right claw goes on the next FIRE frame.
        /// </summary>
        private void Fire() {
            if (mLeftClaw != null && mLeftClaw.GetState() == THDodgeCrabClaw.THDodgeCrabClawState.IDLE) {
                mLeftClaw.BeginAttack();
            } else if (mRightClaw != null && mRightClaw.GetState() == THDodgeCrabClaw.THDodgeCrabClawState.IDLE) {
                mRightClaw.BeginAttack();
            }
        }

        /// <summary>
        /// The state logic runs only while alive, unpaused and not in knockback. The base update
        /// and claw attachment run every frame regardless.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames) {
            if (mIsAlive && !mPaused) {
                if (mKnockback) {
                    UpdateWalkingKnockback(elapsedFrames);
                } else {
                    Vector2 worldCenter = GetWorldCollisionBounds().mCenter;
                    THCollidable rect = default(THCollidable);
                    Vector2 enemyCenter = Vector2.Zero;
                    Vector2 displacement = Vector2.Zero;
                    // With no target the distance stays at float.MaxValue, so no range test in
                    // WALK can pass.
                    float enemyDistance = float.MaxValue;
                    THCharacter enemy = GetTargetEnemy();
                    THHero enemyAsHero = enemy as THHero;
                    if (enemy != null) {
                        rect = enemy.GetWorldHurtBounds();
                        enemyCenter = rect.mCenter;
                        // Distance is measured from the crab's position to the enemy's hurt-box
                        // centre, while the line-of-sight test is given the collision-bounds
                        // centre.
                        displacement = enemyCenter - mPosition;
                        enemyDistance = displacement.Length();
                    }
                    switch(mState) {
                        case THDodgeCrabState.WALK: {
                            // Clamped at zero, so it stops sinking while the crab waits for the
                            // hero.
                            mCoolDown -= elapsedFrames;
                            if (mCoolDown <= 0f) {
                                mCoolDown = 0f;
                            }
                            bool canSeeEnemy = false;
                            if (enemyDistance <= VISION_RANGE) {
                                // A sighting needs both range and a clear line, and only then is
                                // the last known position refreshed.
                                if (THAIComponent.HasLineOfSight(worldCenter, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), rect).HasValue) {
                                    mLastKnownEnemyPosition = enemyCenter;
                                    canSeeEnemy = true;
                                }
                            }
                            // A hero firing a tethered charge within 96 pixels triggers a dodge
                            // jump with no attack. A hero who is not firing within 32 pixels
                            // triggers a jump that attacks if any claw remains. Otherwise, once
                            // the cooldown is zero and a claw remains, the crab jumps to attack
                            // from anywhere in sight.
                            if (enemyAsHero != null && canSeeEnemy) {
                                if (enemyAsHero.IsFiring()) {
                                    if (enemyAsHero.GetMostRecentlyUsedItem() is THTetheredCharge && enemyDistance < DODGE_RANGE) {
                                        EnterJump(false);
                                        break;
                                    }
                                } else {
                                    if (enemyDistance < ATTACK_RANGE) {
                                        EnterJump(mNumClaws > 0);
                                    } else if (mCoolDown <= 0f && mNumClaws > 0) {
                                        EnterJump(true);
                                        break;
                                    }
                                }
                            }
                            // Walking first snaps down onto terrain, then moves with the current
                            // velocity. If no ground is found, the walk turns into a fall.
                            THCollidable bounds = GetLocalCollisionBounds();
                            int elevatedIndex;
                            bool elevationResult = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, bounds.CreateBoundingRect(), true, true, out elevatedIndex, null);
                            THCollisionResults collisionResults;
                            bool collisionResult = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, bounds.CreateBoundingRect(), mVelocity, elapsedFrames, elevationResult, false, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;
                            if (!elevationResult) {
                                EnterFall();
                            } else {
                                RectangleF boundingRect = GetWorldCollisionBounds().CreateBoundingRect();
                                // Turns around on hitting a wall in the walking direction, or when
                                // the point one pixel below the leading edge is a gap, which keeps
                                // the crab on its ledge.
                                if (mMovingDir == DodgeCrabMovingDirs.Right) {
                                    if ((collisionResult && (collisionResults.mCollisionDirs & THCollisionDirs.Right) != THCollisionDirs.None) || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(boundingRect.Right, mPosition.Y + 1f)) {
                                        mVelocity.X = -IDLE_SPEED;
                                        mMovingDir = DodgeCrabMovingDirs.Left;
                                    }
                                } else if (mMovingDir == DodgeCrabMovingDirs.Left) {
                                    if ((collisionResult && (collisionResults.mCollisionDirs & THCollisionDirs.Left) != THCollisionDirs.None) || DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(boundingRect.Left, mPosition.Y + 1f)) {
                                        mVelocity.X = IDLE_SPEED;
                                        mMovingDir = DodgeCrabMovingDirs.Right;
                                    }
                                }
                            }
                            break;
                        }
                        case THDodgeCrabState.JUMP: {
                            // The apex is reached when vertical speed turns positive while still
                            // rising. An attacking jump switches to ATTACK and skips movement this
                            // frame. Otherwise EnterFall zeroes the speed and the fall continues
                            // below.
                            if (mRising && mVelocity.Y > 0f) {
                                if (mAttacking) {
                                    EnterAttack();
                                    break;
                                } else {
                                    EnterFall();
                                }
                            }
                            // Gravity adds about 0.395 pixels per frame, every frame, and falling
                            // speed is capped at 5 pixels per frame.
                            mVelocity.Y += mGravity * elapsedFrames;
                            if (mVelocity.Y > 5f) {
                                mVelocity.Y = 5f;
                            }
                            // Horizontal speed is reapplied each frame because collision may have
                            // zeroed it on the previous one.
                            if (mMovingDir == DodgeCrabMovingDirs.Right) {
                                mVelocity.X = JUMPING_SPEED;
                            } else {
                                mVelocity.X = -JUMPING_SPEED;
                            }
                            THCollisionResults collisionResults;
                            Vector2 oldPosition = mPosition;
                            Vector2 oldVelocity = mVelocity;
                            THCollidable bounds = GetLocalCollisionBounds();
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, bounds.CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;
                            // On a vertical contact together with a side contact, the step is
                            // redone from the old height with no horizontal motion. This resolves
                            // the vertical move on its own, after the horizontal one.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) != THCollisionDirs.None ||
                                (collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None) {
                                if ((collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != THCollisionDirs.None) {
                                    oldVelocity.X = 0f;
                                    mPosition.Y = oldPosition.Y;
                                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, bounds.CreateBoundingRect(), oldVelocity, elapsedFrames, false, out collisionResults);
                                    mPosition = collisionResults.mNewPosition;
                                    mVelocity = collisionResults.mNewVelocity;
                                }
                            }
                            // Landing returns to WALK. If the landing left no horizontal speed,
                            // the crab was blocked, so it walks back the other way at idle speed.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None) {
                                mSprite.PlayAnimation("Walk", true);
                                mState = THDodgeCrabState.WALK;
                                if (mVelocity.X == 0f) {
                                    if (mMovingDir == DodgeCrabMovingDirs.Right) {
                                        mMovingDir = DodgeCrabMovingDirs.Left;
                                        mVelocity.X = -IDLE_SPEED;
                                    } else {
                                        mMovingDir = DodgeCrabMovingDirs.Right;
                                        mVelocity.X = IDLE_SPEED;
                                    }
                                }
                            }
                            break;
                        }
                        case THDodgeCrabState.ATTACK: {
                            mVelocity = Vector2.Zero;
                            // After the throw animation, the cooldown restarts at 120 frames and
                            // the crab falls from where it hung.
                            if (mSprite.IsFinished()) {
                                mAttacking = false;
                                mCoolDown = COOLDOWN_FRAMES;
                                EnterFall();
                            } else if (mSprite.IsNewFrame() && mNumClaws > 0) {
                                if (((THSprite)mSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE) {
                                    Fire();
                                }
                            }
                            break;
                        }
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
            // Idle claws follow the body: the left claw at attachment point 0 and the right at
            // point 1, each with its point's angle. Claws that are attacking move on their own.
            if (mLeftClaw != null && mLeftClaw.GetState() == THDodgeCrabClaw.THDodgeCrabClawState.IDLE) {
                Vector2 attachmentPoint = mSprite.GetAttachmentPoint(0);
                float attachmentAngle = mSprite.GetAttachmentAngle(0);
                mLeftClaw.SetPosition(attachmentPoint);
                mLeftClaw.GetSprite().SetAngle(attachmentAngle);
            }
            if (mRightClaw != null && mRightClaw.GetState() == THDodgeCrabClaw.THDodgeCrabClawState.IDLE) {
                Vector2 attachmentPoint2 = mSprite.GetAttachmentPoint(1);
                float attachmentAngle2 = mSprite.GetAttachmentAngle(1);
                mRightClaw.SetPosition(attachmentPoint2);
                mRightClaw.GetSprite().SetAngle(attachmentAngle2);
            }
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect) {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
