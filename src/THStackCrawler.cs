/*
 * Builds vertical stacks of crawler NPCs in which the bottom crawler patrols and the ones above
 * ride and fire with it. A map-placed crawler creates StackSize more crawlers when it is added to
 * a room, placing each at the "Mount" attachment point of the one below and linking them as parent
 * and child. Only a crawler without a parent walks: it idles for a fixed time, reverses direction,
 * then walks until it meets a wall or gap. Riders are snapped every update to their parent's mount
 * point and copy its facing. Any crawler that attacks or takes damage makes each crawler above it
 * attack through the child chain. When a crawler dies, its child loses its parent and is knocked
 * away from the hero.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THStackCrawler))]
    class THStackCrawler : THNPC
    {
        #region Type Declarations

        public enum StackCrawlerMovingDirs
        {
            Left,
            Right,
        }

        #endregion

        /// <summary>
        /// The weapon is looked up again by mWeaponName each time the crawler enters a room.
        /// </summary>
        protected THWeapon mWeapon;

        /// <summary>
        /// Range is checked both as total distance and separately on Y. A target 150 units to the
        /// side and 130 units up fails both checks, since the length is about 198 and 130 exceeds
        /// 120.
        /// </summary>
        private const float ATTACK_RANGE = 192;
        private const float WALK_SPEED = 1;
        private const float IDLE_FRAMES = 64;
        private const float VERTICAL_ATTACK_RANGE = 120;
        private float mIdleFrames;
        /// <summary>
        /// Attacking sets this to the weapon cooldown, and it counts down only inside
        /// TryToEnterAggro.
        /// </summary>
        private float mCooldownFrames;
        /// <summary>
        /// Once set, this class never clears it, so a parentless crawler keeps facing the hero
        /// after its first attack.
        /// </summary>
        private bool mIsAggro = false;
        private String mWeaponName;
        /// <summary>
        /// This is the number of extra crawlers stacked on top of this one.
        /// </summary>
        private int mStackSize;

        /// <summary>
        /// This is the crawler this one rides on, and it is null for the bottom of a stack.
        /// </summary>
        private THStackCrawler mParent;
        /// <summary>
        /// This is the single crawler riding on this one, and it receives the OnParentDied and
        /// Attack calls.
        /// </summary>
        private THStackCrawler mChild;

        private enum THStackCrawlerState
        {
            WALK, IDLE, ATTACK
        }
        private THStackCrawlerState mState;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THStackCrawler", new THNPCCreationDelegate(THStackCrawler.Create));
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THStackCrawler(content, npcData, position, mapObject);
        }

        public THStackCrawler(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position, mapObject)
        {
            mMovingDir = StackCrawlerMovingDirs.Left;
            mVelocity.X = -WALK_SPEED;
            mSprite.SetPosition(position);
            mWeaponName = "StackCrawlerProj";
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
            // Starting idle with a left direction means the first patrol, after IDLE_FRAMES, walks
            // right.
            EnterIdle();
        }

        internal override void OnAddedToRoom(THRoom room)
        {
            // Only a crawler with a map object builds a stack, and the crawlers it creates are
            // requested with null in that argument.
            if (mMapObject != null)
            {
                mStackSize = mMapObject.GetPropertyAsInt("StackSize");
                THStackCrawler lastStackItem = this;
                // Each new crawler mounts on the previous one. For example, a StackSize of 2 gives
                // a stack three high.
                for (int i = 0; i < mStackSize; ++i)
                {
                    Vector2 point = lastStackItem.GetSprite().GetAttachmentPoint("Mount");
                    THStackCrawler spawned = (THStackCrawler)DalviLin.GetGameplay().GetNPCFactory().Create(
                        DalviLin.GetGameplay().GetContent(), null, "StackCrawler", point);
                    spawned.SetParent(lastStackItem);
                    DalviLin.GetGameplay().GetCurrentRoom().AddNPCImmediate(spawned);
                    lastStackItem = spawned;
                }
            }
            base.OnAddedToRoom(room);
        }


        /// <summary>
        /// Setting the parent also sets the parent's child, keeping both links consistent. A parent
        /// holds one child, so a second call replaces the link.
        /// </summary>
        internal void SetParent(THStackCrawler parent)
        {
            mParent = parent;
            parent.SetChild(this);
        }

        internal void SetChild(THStackCrawler child)
        {
            mChild = child;
        }

        /// <summary>
        /// The released crawler becomes parentless and idle, so it later patrols on its own.
        /// </summary>
        internal void OnParentDied()
        {
            mParent = null;
            mState = THStackCrawlerState.IDLE;
            mSprite.PlayAnimation("Idle", true);
            mKnockbackSpeed = 2.0f;
            mKnockback = true;
            // The push is directed away from the hero: a hero at or left of this crawler gives +X,
            // scaled to speed 2.
            mKnockbackVelocity = DalviLin.GetGameplay().GetHero().GetPosition().X <= mPosition.X ? Vector2.UnitX : -Vector2.UnitX;
            mKnockbackVelocity *= mKnockbackSpeed;

        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Any damage triggers an attack at once, bypassing cooldown, range and line of sight.
            if (result != THDamageResult.NONE)
            {
                Attack(0);
            }
            return result;
        }

        public override void Die()
        {
            base.Die();
            if (mChild != null)
            {
                mChild.OnParentDied();
            }
        }

        /// <summary>
        /// The state is switched to ATTACK and updated immediately with zero elapsed frames, which
        /// also runs the base update. The call then recurses up the child chain with the same
        /// elapsedFrames.
        /// </summary>
        protected void Attack(float elapsedFrames)
        {
            mCooldownFrames = mWeapon.GetCoolDown();
            mSprite.PlayAnimation("Fire", true);
            mState = THStackCrawlerState.ATTACK;
            mIsAggro = true;
            UpdateInternal(0);
            if (mChild != null)
            {
                mChild.Attack(elapsedFrames);
            }
        }

        /// <summary>
        /// The result is true only when an attack was started.
        /// </summary>
        private bool TryToEnterAggro(float elapsedFrames)
        {
            // see if we can attack the enemy
            THCharacter target = GetTargetEnemy();
            if (target == null)
            {
                return false;
            }

            Vector2 toTarget = target.GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
            // The cooldown decreases only when this combined test fails. This includes the case
            // where the target is in range but the weapon is still cooling down.
            if (mCooldownFrames <= 0 && toTarget.Length() <= ATTACK_RANGE && Math.Abs(toTarget.Y) <= VERTICAL_ATTACK_RANGE)
            {
                if (mFacing == THFacingDirs.Right && toTarget.X > 0 || mFacing == THFacingDirs.Left && toTarget.X < 0)
                {
                    // A non-null result from HasLineOfSight is treated as a clear line.
                    if (THAIComponent.HasLineOfSight(GetWorldCollisionBounds().mCenter, ATTACK_RANGE,
                        DalviLin.GetGameplay().GetCurrentTileMapGroup(), target.GetWorldCollisionBounds()) != null)
                    {
                        Attack(elapsedFrames);
                        return true;
                    }
                }
            }
            else
            {
                mCooldownFrames -= elapsedFrames;
            }
            return false;
        }

        private void EnterWalk()
        {
            mSprite.PlayAnimation("Walk", true);
            mState = THStackCrawlerState.WALK;
        }

        private void EnterIdle()
        {
            mSprite.PlayAnimation("Idle", true);
            mState = THStackCrawlerState.IDLE;
        }

        public StackCrawlerMovingDirs mMovingDir = StackCrawlerMovingDirs.Left;


        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Knockback movement replaces the state machine, but only for a crawler without a
                // parent.
                if (mKnockback && mParent == null)
                {
                    UpdateWalkingKnockback(elapsedFrames);
                }
                else
                {
                    // Velocity is reset from mMovingDir each frame, so a velocity zeroed by
                    // collision does not persist.
                    if (mMovingDir == StackCrawlerMovingDirs.Right)
                        mVelocity.X = WALK_SPEED;
                    else
                        mVelocity.X = -WALK_SPEED;

                    switch (mState)
                    {
                        case THStackCrawlerState.WALK:
                            if (!TryToEnterAggro(elapsedFrames))
                            {
                                int newGroundedOnRoomObjectIndex;
                                RectangleF worldCollisionBounds = GetLocalCollisionBounds().CreateBoundingRect();
                                // The crawler is lifted onto terrain first, then the horizontal
                                // collision is resolved from the lifted position.
                                THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, worldCollisionBounds, true, true, out newGroundedOnRoomObjectIndex, null);

                                THCollisionResults results;
                                bool checkHorizontal = true;
                                bool checkGrounded = false;
                                // The return value of ComputeCollision is stored here, and only
                                // horizontal collision is checked.
                                bool checkVertical = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                    mPosition, worldCollisionBounds, mVelocity, elapsedFrames, checkHorizontal, checkGrounded, out results);

                                mPosition = results.mNewPosition;
                                mVelocity = results.mNewVelocity;

                                var worldBounds = GetWorldCollisionBounds().CreateBoundingRect();

                                THTileMapGroup tmg = DalviLin.GetGameplay().GetCurrentTileMapGroup();

                                if (mMovingDir == StackCrawlerMovingDirs.Right)
                                {
                                    // Since && binds tighter than ||, the crawler idles on a
                                    // collision reported on its leading side or on a gap just
                                    // below its leading edge.
                                    if (checkVertical && (results.mCollisionDirs & THCollisionDirs.Right) != 0 || tmg.IsGap(worldBounds.Right, mPosition.Y + 1))
                                    {
                                        EnterIdle();
                                    }
                                }
                                else if (mMovingDir == StackCrawlerMovingDirs.Left)
                                {
                                    if (checkVertical && (results.mCollisionDirs & THCollisionDirs.Left) != 0 || tmg.IsGap(worldBounds.Left, mPosition.Y + 1))
                                    {
                                        EnterIdle();
                                    }
                                }
                            }

                            break;
                        case THStackCrawlerState.IDLE:
                            // Riders never leave IDLE on their own and reach ATTACK only through
                            // Attack.
                            if (mParent == null && !TryToEnterAggro(elapsedFrames))
                            {
                                mIdleFrames += elapsedFrames;
                                // After 64 idle frames the direction flips and walking starts.
                                if (mIdleFrames >= IDLE_FRAMES)
                                {
                                    mIdleFrames = 0;
                                    mState = THStackCrawlerState.WALK;
                                    if (mMovingDir == StackCrawlerMovingDirs.Right)
                                    {
                                        mMovingDir = StackCrawlerMovingDirs.Left;
                                    }
                                    else
                                    {
                                        mMovingDir = StackCrawlerMovingDirs.Right;
                                    }
                                    mSprite.PlayAnimation("Walk", true);
                                }
                            }
                            break;
                        case THStackCrawlerState.ATTACK:
                            // A shot is fired once per new frame whose flags equal FIRE exactly.
                            if (mSprite.IsNewFrame() && ((THSprite)mSprite).GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                float fireAngle = mSprite.GetAttachmentAngle("Muzzle0");
                                mWeapon.Fire(this, "Muzzle0", mAllegiance, fireAngle);
                            }
                            // When the Fire animation ends, riders return to idle and the bottom
                            // crawler walks.
                            if (mSprite.IsFinished())
                            {
                                if (mParent != null)
                                {
                                    EnterIdle();
                                }
                                else
                                {
                                    EnterWalk();
                                }
                            }
                            break;
                    }

                    // Facing priority runs from the parent's facing, to the hero when aggro, to
                    // the moving direction.
                    if (mParent != null)
                    {
                        Vector2 parentsMount = mParent.GetSprite().GetAttachmentPoint("Mount");
                        // Snapping happens after the state machine, so a rider follows its
                        // parent's current mount point whatever it did this frame.
                        SetPosition(parentsMount);
                        SetFacing(mParent.GetFacing());
                    }
                    else if (mIsAggro)
                    {
                        if (DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
                        {
                            SetFacing(THFacingDirs.Left);
                        }
                        else
                        {
                            SetFacing(THFacingDirs.Right);
                        }
                    }
                    else 
                    {
                        if (mMovingDir == StackCrawlerMovingDirs.Left)
                        {
                            SetFacing(THFacingDirs.Left);
                        }
                        else
                        {
                            SetFacing(THFacingDirs.Right);
                        }

                    }
                    mSprite.SetFacing(mFacing);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
