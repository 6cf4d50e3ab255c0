/*
 * A ground enemy paces along a floor, stops at walls and ledges, turns around, and attacks with a
 * map-configured weapon when a target is in range, in front of it and in line of sight.
 * UpdateInternal drives four states: WALK moves with terrain snapping and collision, IDLE waits
 * then reverses, ATTACK fires on flagged frames of a map-named animation and returns to WALK, and
 * FALL applies gravity until landing. Entering aggro, by sight or by taking damage, permanently
 * raises walk speed, shortens idle waits, sets an animation time stretch and makes it face the
 * hero. The weapon is loaded in OnRoomEnter and can be swapped by Glitch.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{
    #region SCORPIANT
    [THFactory(typeof(THScorpiant))]
    class THScorpiant : THNPC
    {
        #region Type Declarations

        public enum ScorpiantMovingDirs
        {
            Right,
            Left,
        }

        #endregion


    enum ScorpiantState
    {
        WALK,
        IDLE,
        ATTACK,
        FALL
    }

    ScorpiantState mState;
    protected THWeapon mWeapon;

    private float mIdleFrames;
    /// <summary>
    /// Walking direction, kept separate from mFacing. While aggro, facing tracks the hero and can
    /// differ from this value.
    /// </summary>
    public ScorpiantMovingDirs mMovingDir = ScorpiantMovingDirs.Left;
    /// <summary>
    /// 1 until aggro, then 1.5 for the rest of its life. It scales walk speed and shortens the idle
    /// wait.
    /// </summary>
    private float mSpeedMultiplier = 1f;
    /// <summary>
    /// Frames before another attack may start. It is set from the weapon's cooldown on aggro and
    /// decremented only on TryToEnterAggro's failure path.
    /// </summary>
    private float mCooldownFrames = 0f;

    /// <summary>
    /// Straight-line range between collision centres; VERTICAL_ATTACK_RANGE limits the vertical
    /// component separately.
    /// </summary>
    private const float ATTACK_RANGE = 192f;
    private const float WALK_SPEED = 1.0f;
    private const float IDLE_FRAMES = 64f;
    private const float AGGRO_SPEED_MULTIPLIER = 1.5f;

    private const float VERTICAL_ATTACK_RANGE = 120f;
    /// <summary>
    /// Never cleared once set.
    /// </summary>
    private bool mIsAggro = false;
    private string mWeaponName;
    private string mAttackAnimName;

    public static void AddToFactory()
    {
        THNPCFactory.AddDelegate("THScorpiant", Create);
    }

    public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
        Vector2 position, bool flipH, bool flipV)
    {
        return new THScorpiant(content, npcData, position, mapObject);
    }

    public THScorpiant(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject) : base(content, npcData, position)
    {
        mSprite.PlayAnimation("Walk", true);
        mMovingDir = ScorpiantMovingDirs.Left;
        mVelocity.X = -WALK_SPEED;
        mSprite.SetPosition(position);
        // Both names come from the map object's properties. The weapon itself is not loaded until
        // OnRoomEnter.
        mWeaponName = mapObject.GetProperty("Weapon");
        mAttackAnimName = mapObject.GetProperty("AttackAnim");
    }

    public override void OnRoomEnter(THRoom room)
    {
        base.OnRoomEnter(room);
        mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponName);
    }

    public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
    {
        THDamageResult damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
        // Any damaging hit starts an attack at once, skipping the range, facing, cooldown and
        // sight checks. Passing 0 means the nested update advances no time.
        if (damageResult != THDamageResult.DAMAGE_ZERO)
        {
            EnterAggro(0f);
        }
        return damageResult;
    }

    private void EnterAggro(float elapsedFrames)
    {
        // Reads the cooldown from mWeapon, so the weapon must already be loaded.
        mCooldownFrames = mWeapon.GetCoolDown();
        mSprite.PlayAnimation(mAttackAnimName, true);
        mState = ScorpiantState.ATTACK;
        mSpeedMultiplier = AGGRO_SPEED_MULTIPLIER;
        mSprite.SetTimeStretch(1f / AGGRO_SPEED_MULTIPLIER);
        mIsAggro = true;
        // Runs a full update right away, including the ATTACK case and base.UpdateInternal. When
        // reached from inside UpdateInternal, the outer call then carries on with its remaining
        // steps.
        UpdateInternal(elapsedFrames);
    }


    private bool TryToEnterAggro(float elapsedFrames)
    {
        THCharacter target = GetTargetEnemy();
        if (target != null)
        {
            Vector2 displacement = target.GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();

            // All three conditions must hold: cooldown expired, within 192 units, and within 120
            // units vertically.
            if (mCooldownFrames <= 0f && displacement.Length() <= ATTACK_RANGE && Math.Abs(displacement.Y) <= VERTICAL_ATTACK_RANGE)
            {
                // The target must be on the side the scorpiant faces; a target at exactly the same
                // X never qualifies.
                if ((mFacing == THFacingDirs.Right && displacement.X > 0f) ||
                    (mFacing == THFacingDirs.Left && displacement.X < 0f))
                {//is in range and facing the target
                    //check LOS
                    if (THAIComponent.HasLineOfSight(GetWorldCollisionBounds().mCenter, ATTACK_RANGE,
                        DalviLin.GetGameplay().GetCurrentTileMapGroup(), target.GetWorldCollisionBounds()).HasValue)
                    {
                        EnterAggro(elapsedFrames);
                        return true;
                    }
                }
            }
            else
            {
                // The cooldown ticks down only when one of the range or cooldown conditions fails.
                // For example, a 60-frame cooldown at one frame per update clears after 60 such
                // checks. It keeps going below zero while the target is out of range, and does not
                // tick with no target or outside WALK and IDLE.
                mCooldownFrames -= elapsedFrames;
            }
        }
        return false;
    }



    public override float GetHealthDropChance()
    {
        // An ADDRESS glitch raises the health drop chance to 1.
        if (IsGlitched(THGlitchType.ADDRESS))
        {
            return 1f;
        }
        return base.GetHealthDropChance();
    }

    public override void Glitch(THGlitchType glitchType)
    {
        base.Glitch(glitchType);
        // Any glitch type swaps the weapon. The next OnRoomEnter reloads the map-configured weapon
        // by name and replaces it.
        mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SpitBugProj");
    }

    void EnterFall()
    {
        // Vertical speed resets so the fall starts from rest.
        mVelocity.Y = 0f;
        mState = ScorpiantState.FALL;
    }


    protected override void UpdateInternal(float elapsedFrames)
    {
        if (mIsAlive && !mPaused)
        {
            if (mKnockback)
            {
                UpdateWalkingKnockback(elapsedFrames);
            }
            else
            {
                // Horizontal velocity is rewritten every update from direction and multiplier; for
                // example, moving left while aggro gives -1.5.
                if (mMovingDir == ScorpiantMovingDirs.Right)
                {
                    mVelocity.X = WALK_SPEED * mSpeedMultiplier;
                }
                else
                {
                    mVelocity.X = -WALK_SPEED * mSpeedMultiplier;
                }
                switch (mState)
                {
                    case ScorpiantState.WALK:



                        // When aggro starts here, the nested update has already processed this
                        // update's attack, so walking is skipped.
                        if (!TryToEnterAggro(elapsedFrames))
                        {
                            int snappedHeight;
                            RectangleF border = GetLocalCollisionBounds().CreateBoundingRect();
                            // Snaps to terrain on every walk update, and the result becomes the
                            // grounded flag passed to collision.
                            bool grounded =
                                THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition,
                                    border,
                                    true,
                                    true, out snappedHeight, null);
                            THCollisionResults results;
                            bool didCollide =
                                THRectanglePhysics.ComputeCollision(
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                    mPosition,
                                    border, mVelocity, elapsedFrames, grounded, false, out results);
                            
                            mPosition = results.mNewPosition;
                            mVelocity = results.mNewVelocity;

                            // Losing ground switches to FALL. Wall and gap checks run only while
                            // grounded.
                            if (!grounded)
                            {
                                EnterFall();
                            }
                            else
                            {
                                RectangleF worldBounds = GetWorldCollisionBounds().CreateBoundingRect();
                            if (mMovingDir == ScorpiantMovingDirs.Right)
                            {
                                // Stops on a wall collision on the leading side, or on a gap under
                                // the leading edge one unit below mPosition.Y.
                                if ((didCollide && ((results.mCollisionDirs & THCollisionDirs.Right) != 0)) ||
                                    DalviLin.GetGameplay()
                                        .GetCurrentTileMapGroup()
                                        .IsGap(worldBounds.Right, mPosition.Y + 1f))
                                {

                                    mState = ScorpiantState.IDLE;
                                    mSprite.PlayAnimation("Idle", true);
                                }
                            }
                            else if (mMovingDir == ScorpiantMovingDirs.Left)
                            {
                                if ((didCollide && ((results.mCollisionDirs & THCollisionDirs.Left) != 0)) ||
                                    DalviLin.GetGameplay()
                                        .GetCurrentTileMapGroup()
                                        .IsGap(worldBounds.Left, mPosition.Y + 1f))
                                {

                                    mState = ScorpiantState.IDLE;
                                    mSprite.PlayAnimation("Idle", true);
                                }
                            }
                        }
                        }


                        break;
                    case ScorpiantState.IDLE:
                        if (!TryToEnterAggro(elapsedFrames))
                        {
                            mIdleFrames += elapsedFrames;
                            // Scaled by the multiplier: 64 frames normally, and 64/1.5 ≈ 42.7 when
                            // aggro, so the turn comes after 43 one-frame updates.
                            if (mIdleFrames*mSpeedMultiplier >= IDLE_FRAMES)
                            {
                                // The idle counter is reset only here, as the wait ends with a
                                // reversed direction.
                                mIdleFrames = 0f;
                                mState = ScorpiantState.WALK;
                                if (mMovingDir == ScorpiantMovingDirs.Right)
                                {
                                    mMovingDir = ScorpiantMovingDirs.Left;
                                }
                                else
                                {
                                    mMovingDir = ScorpiantMovingDirs.Right;
                                }
                                mSprite.PlayAnimation("Walk", true);
                            }
                        }
                        break;
                    case ScorpiantState.ATTACK:

                        // The new-frame check fires once per FIRE-flagged frame, even if that
                        // frame lasts several updates.
                        if (mSprite.IsNewFrame())
                        {
                            THSprite fireSprite = (THSprite)mSprite;
                            if (fireSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                            {
                                // Always fires from Muzzle0, at that attachment's current angle.
                                float angle = mSprite.GetAttachmentAngle("Muzzle0");
                                mWeapon.Fire(this, "Muzzle0", mAllegiance, angle);
                            }
                        }

                        // Returns straight to WALK without idling, keeping the same direction.
                        if (mSprite.IsFinished())
                        {
                            mSprite.PlayAnimation("Walk", true);
                            mState = ScorpiantState.WALK;
                        }

                        break;
                    case ScorpiantState.FALL:
                    {
                        // Uses the shared THConstants.GRAVITY, capped at terminal velocity. Only
                        // WALK and FALL change position.
                        mVelocity.Y += THConstants.GRAVITY*elapsedFrames;
                        if (mVelocity.Y > THConstants.TERMINAL_VELOCITY)
                        {
                            mVelocity.Y = THConstants.TERMINAL_VELOCITY;
                        }

                        THCollisionResults results;
                        THRectanglePhysics.ComputeCollision(
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                            GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out results);
                        mPosition = results.mNewPosition;
                        mVelocity = results.mNewVelocity;

                        // Landing goes to IDLE, so it waits and then reverses direction.
                        if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                        {
                            mState = ScorpiantState.IDLE;
                        }

                        break;
                    }
                }
                // While aggro, facing follows the X of the hero returned by GetHero, not
                // GetTargetEnemy; equal X faces right. TryToEnterAggro's front check reads this
                // facing.
                if (mIsAggro)
                {
                    if (DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
                    {
                        SetFacing(THFacingDirs.Left);
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        SetFacing(THFacingDirs.Right);
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
                else
                {
                    if (mMovingDir == ScorpiantMovingDirs.Left)
                    {
                        SetFacing(THFacingDirs.Left);
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        SetFacing(THFacingDirs.Right);
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                }
            }
        }

        // Runs on every call, including the nested ones made by EnterAggro.
        base.UpdateInternal(elapsedFrames);
    }
}
	#endregion
}
