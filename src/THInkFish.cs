/*
 * Runs a swimming enemy that hovers around its spawn point and sprays ink at the hero. Each frame,
 * UpdateInternal applies drag and counts down two timers. It then runs a DRIFT, TURN, STROKE or
 * FIRE state machine: Stroke and Turn aim movement at mTargetPosition, which UpdateTargetPosition
 * picks. Fire freezes the fish while a particle spawner emits ink at the sprite's attachment
 * point. The spawner is allocated in the constructor and must be removed from the particle manager
 * by Die or OnRoomDeactivate.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex;

[THFactory(typeof(THInkFish))]
class THInkFish : THNPC
{
    /// <summary>
    /// Width and height of mSwimBounds, which is centred horizontally on the spawn point and bounds
    /// where random targets are picked.
    /// </summary>
    private const float SWIM_REGION_WIDTH = 128F;
    private const float SWIM_REGION_HEIGHT = 96F;
    internal const float MAX_SPEED = 1.25F;
    internal const float MIN_SPEED = 0.5F;
    /// <summary>
    /// Fraction of velocity lost per frame, so a fish at MAX_SPEED loses about 0.0156 per frame
    /// when not stroking.
    /// </summary>
    private const float DRAG = 0.0125F;
    /// <summary>
    /// Added per frame during a stroke; over the 48 stroke frames this adds 1.2, which the
    /// MAX_SPEED clamp then limits.
    /// </summary>
    private const float ACCELERATION = 0.025F;
    /// <summary>
    /// Upper bound of the retarget timer; UpdateTargetPosition draws a value between 450 and 900
    /// frames.
    /// </summary>
    private const float TARGET_UPDATE_FRAMES = 900;
    private const float TARGET_RADIUS = 32;
    private const float STROKE_FRAMES = 48;
    private const float TURN_FRAMES = 8;
    /// <summary>
    /// Both the horizontal prefilter distance and the cone length passed to the field-of-view test;
    /// FOV is in degrees and converted to radians at use.
    /// </summary>
    private const float VISION_RANGE = 96F;
    private const float FOV = 90F;
    private const float COOLDOWN = 120F;

    /// <summary>
    /// DRIFT coasts until slow, TURN waits before flipping facing, STROKE accelerates toward the
    /// target, and FIRE holds still while the ink animation plays.
    /// </summary>
    enum THInkFishState
    {
        DRIFT,
        STROKE,
        TURN,
        FIRE
    };

    THInkFishState mState = THInkFishState.DRIFT;
    /// <summary>
    /// Centre used by UpdateTargetPosition when it sends the fish back across to the other side of
    /// its spawn point.
    /// </summary>
    Vector2 mOriginalPosition;
    Vector2 mTargetPosition;
    Vector2 mTargetDirection;
    float mTargetUpdateFrames;
    float mStrokeFrames;
    float mTurnFrames;
    float mCooldown;
    RectangleF mSwimBounds;

    /// <summary>
    /// Ink particles live here; its emission scale stays 0 except on FIRE-flagged frames, and its
    /// particle buffer deals damage every frame.
    /// </summary>
    THParticleSpawner mSpawner;
    THWeapon mWeapon;

    public static void AddToFactory()
    {
        THNPCFactory.AddDelegate("THInkFish", Create);
    }

    public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject,
        THNPCData npcData, Vector2 position, bool flipH, bool flipV)
    {
        return new THInkFish(content, npcData, position, mapObject);
    }

    /// <summary>
    /// The mapObject argument is not passed to the base class and is not used here.
    /// </summary>
    public THInkFish(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData,
        Vector2 position,
        THMapObject mapObject)
        : base(content, npcData, position, null)
    {
        mOriginalPosition = position;
        mSwimBounds = new RectangleF(position.X - SWIM_REGION_WIDTH / 2, position.Y - STROKE_FRAMES, SWIM_REGION_WIDTH,
            SWIM_REGION_HEIGHT);

        mSprite.PlayAnimation("Swim");

        mPosition = position;
        mState = THInkFishState.DRIFT;
        // Random horizontal push so instances start out of step; facing follows its sign, and zero
        // counts as right.
        mVelocity.X = mRandom.NextFloat(-MAX_SPEED, MAX_SPEED);
        if (mVelocity.X >= 0)
            mFacing = THFacingDirs.Right;
        else
            mFacing = THFacingDirs.Left;

        THParticleManager pManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
        mSpawner = pManager.AllocateSpawner(content, pManager.GetSpawnerData("InkFishInk"),
            DalviLin.mGame.GetSpriteEffect());
        // Allocated silent so no ink appears until a FIRE-flagged frame turns emission on.
        mSpawner.SetEmissionScale(0);

        mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("InkFishInk");

        mSprite.SetPosition(position);

        // Seeds both a target inside the swim bounds and the retarget timer before the first
        // update.
        UpdateTargetPosition(false);
    }

    public override void OnRoomEnter(THRoom room)
    {
        base.OnRoomEnter(room);
        // Looks up a fresh weapon by the current weapon's name, so mWeapon must already be
        // non-null from the constructor.
        mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
    }

    public override void Die()
    {
        // Spawner removal is done here and on room deactivation so the particle manager stops
        // updating it.
        if (mSpawner != null)
            DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mSpawner);

        base.Die();
    }

    public override void OnRoomDeactivate()
    {
        base.OnRoomDeactivate();

        if (mSpawner != null)
            DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mSpawner);
    }

    /// <summary>
    /// With alternateDirection, X is placed on the opposite side of the spawn point from the fish,
    /// a third to a half of the region width (about 43 to 64 pixels) away. Otherwise X is anywhere
    /// in the bounds. Y is always drawn from the bounds.
    /// </summary>
    void UpdateTargetPosition(bool alternateDirection)
    {
        if (alternateDirection)
        {
            if (mPosition.X > mOriginalPosition.X)
                mTargetPosition.X = mOriginalPosition.X + mRandom.NextFloat(-SWIM_REGION_WIDTH / 3,
                    -SWIM_REGION_WIDTH / 2);
            else
                mTargetPosition.X = mOriginalPosition.X + mRandom.NextFloat(SWIM_REGION_WIDTH / 3,
                    SWIM_REGION_WIDTH / 2);
        }
        else
        {
            mTargetPosition.X = mRandom.NextFloat(mSwimBounds.Left, mSwimBounds.Right);
        }

        mTargetPosition.Y = mRandom.NextFloat(mSwimBounds.Top, mSwimBounds.Bottom);

        // Resets the countdown that DRIFT checks before picking a fresh random target.
        mTargetUpdateFrames = mRandom.NextFloat(TARGET_UPDATE_FRAMES / 2, TARGET_UPDATE_FRAMES);
    }

    /// <summary>
    /// Locks in a unit direction toward the current target for the whole stroke; if the fish is
    /// exactly on the target, the previous direction is kept.
    /// </summary>
    void Stroke()
    {
        mState = THInkFishState.STROKE;
        mStrokeFrames = STROKE_FRAMES;

        Vector2 delta = mTargetPosition - mPosition;
        float distance = delta.Length();
        if (distance > 0)
        {
            mTargetDirection = delta / distance;
            delta /= distance;
        }
    }

    void Turn()
    {
        mTurnFrames = TURN_FRAMES;
        mState = THInkFishState.TURN;
    }

    /// <summary>
    /// Zeroing velocity makes the fish hang in place while firing, because drag and strokes are not
    /// applied until FIRE ends.
    /// </summary>
    void Fire()
    {
        mCooldown = COOLDOWN;

        mVelocity = Vector2.Zero;
        mSprite.PlayAnimation("Fire");
        mState = THInkFishState.FIRE;
    }

    public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker,
        ref THCollisionResults collisionResults)
    {
        THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

        // Only a wounding hit turns the fish to face the hero; if the hero is at the same X,
        // facing is left as it is.
        if (result == THDamageResult.WOUNDED)
        {
            float dx = DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X;
            if (dx < 0 && mFacing == THFacingDirs.Right)
            {
                SetFacing(THFacingDirs.Left);
            }
            else if (dx > 0 && mFacing == THFacingDirs.Left)
            {
                SetFacing(THFacingDirs.Right);
            }
        }

        return result;
    }

    protected override void UpdateInternal(float elapsedFrames)
    {
        if (mIsAlive && !mPaused)
        {
            // During knockback the AI, timers and cooldown are all frozen; only the ink damage and
            // sprite facing below still run.
            if (mKnockback)
            {
                UpdateFlyingKnockback(elapsedFrames, false, false);
            }
            else
            {
                // Linear drag scaled by elapsed frames, for example velocity 1.0 becomes 0.9875
                // after one frame.
                mVelocity -= mVelocity * DRAG * elapsedFrames;

                mTargetUpdateFrames -= elapsedFrames;

                mCooldown -= elapsedFrames;

                // Cooldown is clamped at 0 so it stays ready; the cheap horizontal distance test
                // runs before the bounds and cone test.
                if (mCooldown <= 0)
                {
                    mCooldown = 0;
                    THCharacter hero = DalviLin.GetGameplay().GetHero();
                    if (Math.Abs(hero.GetPosition().X - mPosition.X) <= VISION_RANGE)
                    {
                        THCollidable attackBounds = GetWorldCollisionBounds();
                        THCollidable victim = hero.GetWorldHurtBounds();
                        float angle = 0;
                        // Aim the 90 degree vision cone right (angle 0) or left (pi) to match the
                        // facing.
                        if (mFacing == THFacingDirs.Left)
                            angle = MathHelper.Pi;
                        if (THAIComponent.IsEnemyInRangeAndFOV(victim, attackBounds.mCenter, angle, VISION_RANGE,
                                MathHelper.ToRadians(FOV), out _))
                        {
                            Fire();
                        }
                    }
                }

                switch (mState)
                {
                    case THInkFishState.DRIFT:
                    {
                        // New decisions are made only once drag has slowed the fish below
                        // MIN_SPEED. Leaving the swim bounds forces a return target, an expired
                        // timer picks a fresh one, and otherwise the old target is kept.
                        if (mVelocity.Length() < MIN_SPEED)
                        {
                            if (!mSwimBounds.Contains(mPosition))
                                UpdateTargetPosition(true);
                            else if (mTargetUpdateFrames <= 0)
                                UpdateTargetPosition(false);

                            // A target behind the fish first costs an 8 frame turn; a target
                            // exactly at the fish's X counts as ahead when facing right.
                            if ((mTargetPosition.X < mPosition.X && mFacing == THFacingDirs.Right) ||
                                (mTargetPosition.X >= mPosition.X && mFacing == THFacingDirs.Left))
                                Turn();
                            else
                                Stroke();
                        }
                    }
                        break;
                    case THInkFishState.TURN:
                    {
                        // After the pause the facing flips and a stroke starts immediately toward
                        // the same target.
                        mTurnFrames -= elapsedFrames;
                        if (mTurnFrames <= 0)
                        {
                            if (mFacing == THFacingDirs.Left)
                                SetFacing(THFacingDirs.Right);
                            else
                                SetFacing(THFacingDirs.Left);

                            Stroke();
                        }
                    }
                        break;
                    case THInkFishState.STROKE:
                    {
                        // Thrust along the direction fixed when the stroke began, for 48 frames,
                        // then back to coasting.
                        Vector2 acceleration = mTargetDirection * ACCELERATION;
                        mVelocity += acceleration * elapsedFrames;

                        mStrokeFrames -= elapsedFrames;
                        if (mStrokeFrames <= 0)
                            mState = THInkFishState.DRIFT;
                    }
                        break;
                    case THInkFishState.FIRE:
                    {
                        THSprite sprite = (THSprite)mSprite;
                        // Ink is emitted only on animation frames flagged FIRE, with the spawner
                        // following attachment point 0 and its angle; the roar plays once on each
                        // new flagged frame.
                        if (sprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                        {
                            if (mSprite.IsNewFrame())
                                PlayAdditionalSound("Roar", mPosition, 1.0f);

                            Vector2 attachment = sprite.GetAttachmentPoint(0);
                            float angle = sprite.GetAttachmentAngle(0);
                            mSpawner.SetPosition(attachment);
                            mSpawner.SetEmissionScale(1);
                            mSpawner.SetRotation(angle);
                        }

                        // At the end of the fire animation, emission stops and the fish strokes
                        // toward its existing target rather than drifting.
                        if (mSprite.IsFinished())
                        {
                            mSpawner.SetEmissionScale(0);

                            mSprite.PlayAnimation("Swim");
                            Stroke();
                        }
                    }
                        break;
                }

                // Scales velocity down to MAX_SPEED while keeping direction, for example (1.5,
                // 2.0) with length 2.5 becomes (0.75, 1.0).
                if (mVelocity != Vector2.Zero)
                {
                    float mag = mVelocity.Length();
                    if (mag > MAX_SPEED)
                    {
                        mVelocity /= mag;
                        mVelocity *= MAX_SPEED;
                    }
                }

                THCollisionResults results;
                bool collision = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                    mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true,
                    out results);

                mPosition = results.mNewPosition;
                mVelocity = results.mNewVelocity;
                // Bumping into tiles sends the fish toward the opposite side of its spawn point.
                if (collision)
                    UpdateTargetPosition(true);
            }

            if (mSpawner != null)
            {
                // Applies every frame, including during knockback, so ink already in the air still
                // hurts the hero.
                mSpawner.GetBuffer().ComputeDamage(this, THAllegiance.FOE, mWeapon, 0.85f);
            }

            mSprite.SetFacing(mFacing);
        }

        // The base update runs every frame, including when the fish is dead or paused.
        base.UpdateInternal(elapsedFrames);
    }
}
