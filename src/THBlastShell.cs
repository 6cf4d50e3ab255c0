/*
 * Runs a ground NPC that walks back and forth, stops at walls and drops, and hunkers into a timed
 * flame attack when the hero is close in front of it. UpdateInternal measures the hero's offset
 * between collision centres and drives a state machine: IDLE and RUN alternate with a turn after
 * each idle. TryToEnterHunker, called from either, starts the chain TOHUNKER, TOATTACK, ATTACK,
 * FROMATTACK, FROMHUNKER, which advances on finished animations or the attack timer and ends in
 * IDLE. A wound taken outside the attack can also start the chain.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THBlastShell))]
    class THBlastShell : THNPC
    {
        #region Type Declarations

        enum THBlastShellState
        {
            TOHUNKER,
            TOATTACK,
            ATTACK,
            FROMATTACK,
            FROMHUNKER,
            RUN,
            IDLE,
        }

        #endregion

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THBlastShell", new THNPCCreationDelegate(Create));
        }

        /// <summary>
        /// The facing comes from mapObject; flipH and flipV are not passed on.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THBlastShell(content, npcData, position, mapObject);
        }

        /// <summary>
        /// For a hunker, the hero must be within 128 units horizontally and 48 vertically, centre
        /// to centre, and in front.
        /// </summary>
        private const float AGGRO_RANGE_X = 128.0f;
        private const float AGGRO_RANGE_Y = 48.0f;
        /// <summary>
        /// RUN moves RUN_SPEED per frame for PATROL_TICKS frames, about 240 units per leg.
        /// </summary>
        private const float RUN_SPEED = 2.0f;
        private const float IDLE_FRAMES = 64.0f;
        /// <summary>
        /// Set when the attack ends but only counted down inside TryToEnterHunker, that is while
        /// idling or running.
        /// </summary>
        private const float COOLDOWN_FRAMES = 80.0f;
        private const float PATROL_TICKS = 120.0f;
        /// <summary>
        /// Frames the AttackLoop animation plays before ExitAttack.
        /// </summary>
        private const float ATTACK_TICKS = 60.0f;
        private const int NUM_SPAWNERS = 3;

        private THBlastShellState mState = THBlastShellState.RUN;
        private float mPatrolFrames = 0.0f;
        private float mIdleFrames = 0.0f;
        private float mCooldownFrames = 0.0f;
        private float mAttackFrames = 0.0f;
        /// <summary>
        /// FlameJet sound, started as the attack begins and faded out when it ends.
        /// </summary>
        private THSoundEffect mFireSound;
        
        public THBlastShell(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            // Starts IDLE with mIdleFrames at 0, so unless it hunkers first, the first update
            // turns it around and starts a run.
            mState = THBlastShellState.IDLE;
            mSprite.PlayAnimation("Idle", true);
            if (mapObject != null && mapObject.mFlipH)
            {
                // Flipped map objects start facing right; unflipped ones start facing left.
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }
            
            mSprite.SetPosition(position);
            mFireSound = GetAdditionalSound("FlameJet");
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Base damage runs first. Only a WOUNDED result outside TOHUNKER through FROMATTACK
            // can start a hunker, and then only when the hero is in front, ignoring range and
            // cooldown.
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

            if (result == THDamageResult.WOUNDED && mState != THBlastShellState.TOHUNKER && mState != THBlastShellState.TOATTACK &&
                 mState != THBlastShellState.ATTACK && mState != THBlastShellState.FROMATTACK)
            {
                // The side test uses the hero's position, not the attacker passed in.
                Vector2 enemyDist = (DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter()) - (GetWorldCollisionBounds().GetCenter());
                if ((enemyDist.X > 0 && mFacing == THFacingDirs.Right) || (enemyDist.X < 0 && mFacing == THFacingDirs.Left))
                {
                    EnterHunker();
                }
            }

            return result;
        }

        private void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("Idle", true);
            mState = THBlastShellState.IDLE;
            mIdleFrames = frames;
        }

        private void EnterHunker()
        {
            mSprite.PlayAnimation("Hunker", true);
            mState = THBlastShellState.TOHUNKER;
        }

        /// <summary>
        /// The sound starts here, at the transition into the attack, not in EnterAttack.
        /// </summary>
        private void EnterToAttack()
        {
            mState = THBlastShellState.TOATTACK;
            mFireSound.Play(mPosition);
            mSprite.PlayAnimation("ToAttack", true);
        }
        private void EnterAttack()
        {
            mAttackFrames = ATTACK_TICKS;
            mState = THBlastShellState.ATTACK;
            mSprite.PlayAnimation("AttackLoop", true);
        }

        /// <summary>
        /// Starts the cooldown and fades the sound; FROMATTACK then waits for the FromAttack
        /// animation.
        /// </summary>
        private void ExitAttack()
        {
            mSprite.PlayAnimation("FromAttack", true);
            mCooldownFrames = COOLDOWN_FRAMES;
            mState = THBlastShellState.FROMATTACK;
            mFireSound.FadeOut();
        }

        private void ExitHunker()
        {
            mSprite.PlayAnimation("FromHunker", true);
            mState = THBlastShellState.FROMHUNKER;
        }

        private void EnterRun()
        {
            mState = THBlastShellState.RUN;
            mPatrolFrames = PATROL_TICKS;
            mSprite.PlayAnimation("Walk", true);
        }
        
        /// <summary>
        /// Counts the cooldown down on every call, even when the hero is out of range. It hunkers
        /// only when the cooldown is spent, both ranges hold and the hero is strictly in front.
        /// Example: facing right with the hero 100 units right and 30 up gives a hunker; with the
        /// hero 100 units left, it does not.
        /// </summary>
        private bool TryToEnterHunker(float elapsedFrames, Vector2 enemyDistance)
        {
            mCooldownFrames -= elapsedFrames;

            if (mCooldownFrames <= 0.0f && Math.Abs(enemyDistance.X) <= AGGRO_RANGE_X && Math.Abs(enemyDistance.Y) <= AGGRO_RANGE_Y)
            {
                if ( (enemyDistance.X > 0 && mFacing == THFacingDirs.Right) || (enemyDistance.X < 0 && mFacing == THFacingDirs.Left))
                {
                    EnterHunker();
                    return true;
                }
            }

            return false;
        }


        protected override void UpdateInternal(float elapsedFrames)
        {
            // A stun freezes the state machine and facing flip, while base.UpdateInternal below
            // still runs.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
            {
                Vector2 enemyDistance = (DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter()) - (GetWorldCollisionBounds().GetCenter());

                switch (mState)
                {
                    case THBlastShellState.IDLE:
                        {
                            // The hunker check comes first; idle time only runs down if it fails.
                            if (!TryToEnterHunker(elapsedFrames, enemyDistance))
                            {
                                    mIdleFrames -= elapsedFrames;

                                    if (mIdleFrames <= 0.0f)
                                    {
                                        mIdleFrames = 0.0f;
                                        mPatrolFrames = PATROL_TICKS;
                                        if (mFacing == THFacingDirs.Right)
                                        {
                                            mFacing = THFacingDirs.Left;
                                        }
                                        else
                                        {
                                            mFacing = THFacingDirs.Right;
                                        }
                                        EnterRun();
                                    }
                            }
                        }
                        break;

                    case THBlastShellState.RUN:
                        {
                            if (!TryToEnterHunker(elapsedFrames, enemyDistance))
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mVelocity.X = RUN_SPEED;
                                }
                                else
                                {
                                    mVelocity.X = -RUN_SPEED;
                                }

                                Vector2 newPosition = mPosition + (mVelocity * elapsedFrames);

                                mSprite.SetPosition(newPosition);

                                RectangleF boundingRect;
                                bool hasChasm = false;
                                boundingRect = GetWorldCollisionBounds().CreateBoundingRect();

                                if (mFacing == THFacingDirs.Right)
                                {
                                    // Probes one velocity step past the leading edge. A solid
                                    // point one unit above the feet (a wall) or a passable point
                                    // one unit below (no floor) stops the run.
                                    if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Right + mVelocity.X, mPosition.Y - 1) ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Right + mVelocity.X, mPosition.Y + 1))
                                    {
                                        hasChasm = true;
                                        EnterIdle(IDLE_FRAMES);
                                    }
                                }
                                else if (mFacing == THFacingDirs.Left)
                                {
                                    if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Left + mVelocity.X, mPosition.Y - 1) ||
                                           DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(boundingRect.Left + mVelocity.X, mPosition.Y + 1))
                                    {
                                        hasChasm = true;
                                        EnterIdle(IDLE_FRAMES);
                                    }
                                }

                                if (!hasChasm)
                                {
                                    mPosition = newPosition;
                                }
                                
                                // The leg timer still ticks on the update a chasm is found, after
                                // EnterIdle has already been called.
                                mPatrolFrames -= elapsedFrames;

                                if (mPatrolFrames <= 0.0f)
                                {
                                    mPatrolFrames = 0.0f;
                                    EnterIdle(IDLE_FRAMES);
                                }
                            }
                        }
                        break;

                    // From TOHUNKER on, each state waits for its animation to finish, except
                    // ATTACK, which waits ATTACK_TICKS frames.
                    case THBlastShellState.TOHUNKER:
                        {
                            //transition to attack animation
                            if (mSprite.IsFinished())
                            {
                                EnterToAttack();
                            }
                        }
                        break;

                    case THBlastShellState.TOATTACK:
                        {
                            //transition to attack animation
                            if (mSprite.IsFinished())
                            {
                                EnterAttack();
                            }
                        }
                        break;
                        
                    case THBlastShellState.ATTACK:
                        {
                            mAttackFrames -= elapsedFrames;

                            if (mAttackFrames <= 0.0f)
                            {
                                ExitAttack();
                            }
                        }
                        break;

                    case THBlastShellState.FROMATTACK:
                        {
                            if (mSprite.IsFinished())
                            {
                                ExitHunker();
                            }
                        }
                        break;
                    
                    // Once FromHunker finishes, the shell idles for IDLE_FRAMES and then turns and
                    // runs; the cooldown set in ExitAttack starts ticking in IDLE.
                    case THBlastShellState.FROMHUNKER:
                            {
                            if (mSprite.IsFinished())
                            {
                                EnterIdle(IDLE_FRAMES);
                            }
                        }
                        break;
                }

                //update facing dir
                if (mFacing == THFacingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }

            }
            // Runs even when dead, paused or stunned.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
