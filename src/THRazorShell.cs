/*
 * A patrolling enemy walks back and forth along a floor. When the hero is close and inside its
 * forward cone, it stops and plays an attack animation that fires its map-configured weapon from a
 * sequence of muzzle attachments. UpdateInternal runs a two-state machine: WALK counts down a
 * sight-check timer, moves, and reverses at blocked or open tiles ahead, while FIRE shoots on
 * flagged animation frames and returns to WALK when the animation ends. Taking damage also forces
 * FIRE. AddToFactory registers Create under the type name so the NPC factory can build it from map
 * data.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{
    #region RazorShell

    [THFactory(typeof(THRazorShell))]
    class THRazorShell : THNPC
    {
        private class RazorShellFlags
        {
            /// <summary>
            /// Horizontal walk speed in units per frame; the constructor and both turn-around
            /// branches use only its sign to pick a direction.
            /// </summary>
            public static float SPEED = 1f;
        }

        enum RazorShellState
        {
            WALK,
            FIRE
        }

        /// <summary>
        /// Not set in the constructor, so it starts as WALK, the enum's first member.
        /// </summary>
        private RazorShellState mState;

        private THWeapon mWeapon;
        /// <summary>
        /// Frames left until the next sight check. It starts at 96 (VISION_RANGE's value) and is
        /// reset to that after each attack, so at one elapsed frame per update the first check
        /// happens on the 97th update, when the counter first drops below zero.
        /// </summary>
        private float mROFCounter = VISION_RANGE;
        private const float VISION_RANGE = 96f;
        private const float FOV = 90f;
        private const float FIRING_RATE = 96f;
        /// <summary>
        /// Index of the next muzzle attachment to fire from. Each FIRE-flagged frame uses "Muzzle"
        /// plus this index and then increments it, so an animation with three such frames fires
        /// Muzzle0, Muzzle1 and Muzzle2 in order.
        /// </summary>
        private int mCurrentMuzzle = 0;
        /// <summary>
        /// Kept so that OnRoomEnter can look the weapon up again by name.
        /// </summary>
        private string mWeaponName;


        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRazorShell", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            return new THRazorShell(content, mapObject, npcData, position);
        }

        public THRazorShell(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position) :

            base(content, npcData, position)
        {
            mSprite.PlayAnimation("Walk", true);
            mFacing = THFacingDirs.Right;
            mVelocity.X = RazorShellFlags.SPEED;
            mSprite.SetPosition(position);

            mWeaponName = mapObject.GetProperty("Weapon");
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
        }


        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // The weapon is fetched from the gameplay's weapon factory again on every room entry
            // instead of keeping the instance fetched at construction.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
        }


        /// <summary>
        /// Restarts the attack animation and rewinds the muzzle index. Both the sight check and
        /// TakeDamage call it, so a hit taken mid-attack restarts the whole volley from Muzzle0.
        /// </summary>
        void EnterAttack()
        {
            mSprite.PlayAnimation("Attack", true);
            mState = RazorShellState.FIRE;
            mCurrentMuzzle = 0;
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker,
            ref THCollisionResults collisionResults)
        {
            THDamageResult damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Any hit that deals damage starts an attack, whatever the hero's distance or whether
            // the shell can see them.
            if (damageResult != THDamageResult.DAMAGE_ZERO)
            {
                EnterAttack();
            }
            return damageResult;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    // During knockback both the state machine and the sprite flip are skipped.
                    UpdateWalkingKnockback(elapsedFrames);
                }
                else
                {
                    switch (mState)
                    {
                        case RazorShellState.WALK:
                            mROFCounter -= elapsedFrames;
                            if (mROFCounter < 0f)
                            {
                                // Clamped at zero so that, while the hero stays out of sight, the
                                // check repeats on every walk update instead of waiting out
                                // another full period.
                                mROFCounter = 0f;
                                //check if we should go to fire mode
                                THCharacter hero = DalviLin.GetGameplay().GetHero();
                                // A cheap horizontal distance test comes first. Bounds are built
                                // and the cone test runs only when the hero is within 96 units on
                                // X.
                                if (Math.Abs(hero.GetPosition().X - mPosition.X) <= VISION_RANGE)
                                {
                                    THCollidable shellCollidable = GetWorldCollisionBounds();
                                    THCollidable heroCollidable = hero.GetWorldHurtBounds();
                                    float shellAngle = 0f;


                                    // Facing angle in radians: 0 faces right and π faces left,
                                    // which sets the direction the 90-degree cone points.
                                    if (mFacing == THFacingDirs.Left)
                                    {
                                        shellAngle = (float) Math.PI;
                                    }

                                    float theta = 0f;
                                    // Tests the hero's hurt bounds against a cone from the shell's
                                    // centre. The returned theta is not used here.
                                    if (THAIComponent.IsEnemyInRangeAndFOV(heroCollidable,
                                        shellCollidable.mCenter, shellAngle, VISION_RANGE, MathHelper.ToRadians(FOV),
                                        out theta))

                                    {
                                        EnterAttack();
                                    }
                                }
                            }

                            // Movement still applies on the update that enters FIRE. The FIRE case
                            // itself never moves the shell.
                            mPosition += mVelocity * elapsedFrames;
                            RectangleF worldBounds = GetWorldCollisionBounds().CreateBoundingRect();

                            if (mFacing == THFacingDirs.Right)
                            {
                                // Reverses when the point one unit above mPosition.Y at the
                                // leading edge is not passable, or when the point one unit below
                                // it is passable.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                        .GetPointPassableOrPlatform(worldBounds.Right, mPosition.Y - 1) ||
                                      DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                          .GetPointPassableOrPlatform(worldBounds.Right, mPosition.Y + 1))
                                {
                                    //change directions
                                    mVelocity.X = -RazorShellFlags.SPEED;
                                    mFacing = THFacingDirs.Left;
                                }
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                        .GetPointPassableOrPlatform(worldBounds.Left, mPosition.Y - 1) ||
                                      DalviLin.GetGameplay().GetCurrentTileMapGroup()
                                          .GetPointPassableOrPlatform(worldBounds.Left, mPosition.Y + 1))
                                {
                                    //change directions
                                    mVelocity.X = RazorShellFlags.SPEED;
                                    mFacing = THFacingDirs.Right;
                                }
                            }

                            break;
                        case RazorShellState.FIRE:
                            // Firing is checked only on the update where the sprite advances to a
                            // new frame, so a flagged frame fires once even if it stays on screen
                            // for several updates.
                            if (mSprite.IsNewFrame())
                            {
                                THSprite fireSprite = (THSprite) mSprite;
                                if (fireSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                                {
                                    float angle = fireSprite.GetAttachmentAngle(mCurrentMuzzle);
                                    mWeapon.Fire(this, "Muzzle" + mCurrentMuzzle, mAllegiance, angle);
                                    mCurrentMuzzle++;
                                }
                            }

                            // Once the attack animation finishes, walking resumes with the sight
                            // timer back at 96 frames, which spaces out consecutive attacks.
                            if (mSprite.IsFinished())
                            {
                                mSprite.PlayAnimation("Walk", true);
                                mState = RazorShellState.WALK;
                                mROFCounter = VISION_RANGE;
                            }

                            break;
                    }

                    // The flip follows mFacing, which changes only in the WALK turn-around
                    // branches.
                    if (mFacing == THFacingDirs.Left)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
            }

            // The base update runs on every call, including while dead, paused or in knockback.
            base.UpdateInternal(elapsedFrames);
        }
    }

    #endregion
}
