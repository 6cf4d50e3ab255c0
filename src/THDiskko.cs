/*
 * Runs a flying enemy that idles in a beat-locked animation until its target enemy is within 192
 * units and it is not damage-stunned, then switches for good to an attract state. In that state it
 * steers to stay roughly 64 to 96 units from the target with a sideways wave added, and slides
 * along tiles it hits. It also cycles its eight lasers: opposite pairs fire in turn for the first
 * half of each 17.3125-tick window, then a 34.625-tick cooldown restarts the sweep from a random
 * muzzle. Movement and firing timers use elapsed frames scaled by 1.25, while the base update gets
 * the unscaled value.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using log4net;

namespace WelveRex
{
    [THFactory(typeof(THDiskko))]
    class THDiskko : THNPC
    {
        private enum THDiskkoState
        {
            IDLE,
            ATTRACT,
        }

        private const float WAVE_PER_BEAT = 0.25f;
        private static float RADIUS = 32.0f;
        private const float MAX_SPEED = 2.0f;
        private const float ACCELERATION = 0.075f;
        private const float AGGRO_RANGE = 12.0f * 16.0f;
        private const float ATTRACT_DISTANCE = 6.0f * 16.0f;
        private const float REPEL_DISTANCE = 4.0f * 16.0f;
        private const float BOUNCE_SPEED = 3.0f;
        private const float MOVEMENT_SPEED_BOOST = 1.25f;

        private const int NUM_MUZZLES = 8;
        private const float TICKS_PER_MUZZLE = 17.3125f;
        private const float COOLDOWN_TICKS = 2.0f * TICKS_PER_MUZZLE;

        /// <summary>
        /// One laser per sprite attachment point. Index i is both the weapon and the attachment it
        /// is aimed along.
        /// </summary>
        private THNPCLaser[] mWeapons = new THNPCLaser[NUM_MUZZLES];
        private THDiskkoState mState;
        /// <summary>
        /// mCurrentMuzzle counts steps 0 to 7 through a sweep; mCurrentMuzzleOffset rotates which
        /// physical muzzle each step maps to.
        /// </summary>
        private int mCurrentMuzzle;
        private int mCurrentMuzzleOffset;
        private float mCooldownTicks;
        private float mMuzzleTicks;
        private float mTotalElapsedFrames;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Diskko", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDiskko(content, npcData, position);
        }

        public THDiskko(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("DiskkoIdle", true);
            mSprite.SetLockToBeat(true);
            mSprite.SetTimeStretch(2.0f);

            mPosition = position;
            mSprite.SetPosition(position);
            mState = THDiskkoState.IDLE;

            for (int i=0; i < mWeapons.Length; i++)
            {
                mWeapons[i] = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(content, "DiskkoLaser") as THNPCLaser;
            }

            // Muzzles i and i + 4 get the same colour. Since they always fire together, each
            // firing pair shows a single colour.
            mWeapons[0].mLaser.SetColor(Color.Red);
            mWeapons[4].mLaser.SetColor(Color.Red);
            mWeapons[1].mLaser.SetColor(Color.Magenta);
            mWeapons[5].mLaser.SetColor(Color.Magenta);
            mWeapons[2].mLaser.SetColor(Color.Blue);
            mWeapons[6].mLaser.SetColor(Color.Blue);
            mWeapons[3].mLaser.SetColor(Color.Cyan);
            mWeapons[7].mLaser.SetColor(Color.Cyan);
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        public override void Shutdown()
        {
            // Shuts down and drops every laser before the base shutdown; afterwards the array
            // holds nulls.
            for (int i = 0; i < mWeapons.Length; i++)
            {
                mWeapons[i].Shutdown();
                mWeapons[i] = null;
            }
            base.Shutdown();
        }

        private void BeginFire()
        {
            // Starts a sweep at step 0 with a full window. Setting mCooldownTicks to zero is what
            // lets the firing block in UpdateInternal run.
            mCooldownTicks = 0.0f;
            mMuzzleTicks = TICKS_PER_MUZZLE;
            mCurrentMuzzle = 0;
            // The random offset picks which muzzle pair opens the sweep; it is reduced modulo 8
            // where it is used.
            mCurrentMuzzleOffset = mRandom.Next(0, NUM_MUZZLES);

            if (mWeapons[0].GetFireSoundEffect() != null)
            {
                // Step 0's sound is played here with a random value between -0.5 and 0.5 passed to
                // Play; later steps play theirs in UpdateInternal.
                mWeapons[0].GetFireSoundEffect().Play(DalviLin.mGame.GetDateTimeRandom().NextFloat(-0.5f, 0.5f));
            }
        }
        protected override void UpdateInternal(float elapsedFrames)
        {
            float originalElapsedFrames = elapsedFrames;
            if (mIsAlive && !mPaused)
            {
                // From here on elapsedFrames is the boosted value, so acceleration, collision and
                // all firing timers advance 1.25 times faster than the base update. One
                // 17.3125-tick window therefore lasts about 13.85 unscaled frames.
                elapsedFrames *= MOVEMENT_SPEED_BOOST;

                mTotalElapsedFrames += elapsedFrames;
                Vector2 targetVector = GetTargetEnemy().GetPosition() - mPosition;
                // The IDLE to ATTRACT change happens once; nothing here moves the Diskko back to
                // IDLE.
                if (mState == THDiskkoState.IDLE && mDamageStunFrames == 0.0f && targetVector.Length() < AGGRO_RANGE)
                {
                    mSprite.PlayAnimation("DiskkoAggro", true);
                    mSprite.SetTimeStretch(1.0f);
                    mState = THDiskkoState.ATTRACT;
                    BeginFire();
                }

                if (mState == THDiskkoState.ATTRACT)
                {
                    if (targetVector != Vector2.Zero)
                    {
                        // Only the X part of the wave is added, which shifts the aim point
                        // sideways while Y follows the target directly.
                        Vector2 waveMotion = ComputeWaveMotion(mTotalElapsedFrames, 0.0f, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS);
                        targetVector.X += waveMotion.X;

                        Vector2 targetNormal = targetVector;
                        targetNormal.Normalize();

                        float maxSpeed;
                        // The cap is the larger of MAX_SPEED and the speed before this frame's
                        // acceleration. Speed gained elsewhere is kept, but acceleration cannot
                        // raise it further: at speed 3, the result is clamped back to 3.
                        if (mVelocity != Vector2.Zero)
                        {
                            maxSpeed = MathHelper.Max(MAX_SPEED, mVelocity.Length());
                        }
                        else
                        {
                            maxSpeed = MAX_SPEED;
                        }


                        Vector2 accel = targetNormal * ACCELERATION * elapsedFrames;
                        // Accelerates toward the target at 96 units or more, away from it at 64 or
                        // less, and coasts in between, which holds it in a band around the target.
                        if (targetVector.Length() >= ATTRACT_DISTANCE)
                        {
                            mVelocity += accel;
                        }
                        else if (targetVector.Length() <= REPEL_DISTANCE)
                        {
                            mVelocity -= accel;
                        }

                        // Rescales velocity to the cap while keeping its direction. The zero check
                        // avoids normalizing a zero vector.
                        float speed = MathHelper.Min(maxSpeed, mVelocity.Length());
                        if (speed != 0f)
                        {
                            Vector2 newDir = Vector2.Normalize(mVelocity);
                            mVelocity = newDir * speed;
                        }
                    }
                    else
                    {
                        mVelocity = Vector2.Zero;
                    }

                    THCollisionResults results;
                    if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                        mPosition,
                                                        GetLocalCollisionBounds().CreateBoundingRect(),
                                                        mVelocity, elapsedFrames, false, true, out results))
                    {
                        // A side hit moves the whole speed into the vertical axis, keeping the
                        // sign of Y; if Y was zero, Math.Sign returns 0 and the Diskko stops. A
                        // top or bottom hit does the same into X. Side hits take precedence when
                        // both are set.
                        if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                        {
                            float len = mVelocity.Length();
                            mVelocity.X = 0f;
                            mVelocity.Y = Math.Sign(mVelocity.Y) * len;
                        }
                        else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                        {
                            float len = mVelocity.Length();
                            mVelocity.Y = 0f;
                            mVelocity.X = Math.Sign(mVelocity.X) * len;
                        }
                    }

                    // results is an out parameter, so mNewPosition is set whether or not a
                    // collision was reported, and it is always used as the new position.
                    mPosition = results.mNewPosition;

                    bool fire = false;
                    // When the cooldown runs out a new sweep starts. Because BeginFire zeroes
                    // mCooldownTicks, the block below also runs on this same update.
                    if (mCooldownTicks > 0)
                    {
                        mCooldownTicks -= elapsedFrames;
                        if (mCooldownTicks <= 0)
                        {
                            BeginFire();
                        }
                    }

                    if (mCooldownTicks <= 0)
                    {
                        mMuzzleTicks -= elapsedFrames;
                        // Each time the window counter drops below zero the next step begins.
                        // Keeping the remainder holds the pace steady. The sound plays for steps 1
                        // to 7, since step 0 played in BeginFire.
                        if (mMuzzleTicks < 0.0f)
                        {
                            mMuzzleTicks += TICKS_PER_MUZZLE;
                            mCurrentMuzzle++;
                            if (mCurrentMuzzle < NUM_MUZZLES)
                            {
                                mWeapons[0].GetFireSoundEffect().Play(DalviLin.mGame.GetDateTimeRandom().NextFloat(-0.5f, 0.5f));
                            }
                        }

                        // After step 7's window ends, the step is held at 7 and a 34.625-tick
                        // cooldown begins. A full cycle is therefore 8 × 17.3125 = 138.5 ticks of
                        // sweep plus the cooldown.
                        if (mCurrentMuzzle >= NUM_MUZZLES)
                        {
                            mCurrentMuzzle = NUM_MUZZLES - 1;
                            mCooldownTicks = COOLDOWN_TICKS;
                            fire = false;
                        }
                        else
                        {
                            // Beams are on only while more than half the window (8.65625 ticks)
                            // remains, that is, during the first half of each step.
                            if (mMuzzleTicks > TICKS_PER_MUZZLE * 0.5f)
                            {
                                fire = true;
                            }
                        }
                    }

                    for (int i=0; i<mWeapons.Length; i++)
                    {
                        bool weaponFire = false;

                        // Example: offset 5 at step 2 gives muzzle 7 and its opposite, (7 + 4) % 8
                        // = 3.
                        int firingMuzzle = (mCurrentMuzzle + mCurrentMuzzleOffset) % NUM_MUZZLES;

                        if (fire && (i == firingMuzzle || i == (firingMuzzle + NUM_MUZZLES/2) % NUM_MUZZLES))
                        {
                            weaponFire = true;
                        }

                        // Every laser is updated each frame, firing or not. Each is aimed outward
                        // along the direction from the body centre to its attachment point.
                        Vector2 attachOffset = mSprite.GetAttachmentOffset(i);
                        float weaponAngle = THUtil.GetAngleFromVector(Vector2.Normalize(attachOffset));
                        attachOffset += mPosition;
                        mWeapons[i].Update(elapsedFrames, weaponFire, this, attachOffset, attachOffset, Vector2.Zero, weaponAngle, weaponAngle, SpriteEffects.None);
                    }
                }
            }
            base.UpdateInternal(originalElapsedFrames);
        }

        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            for (int i = 0; i < mWeapons.Length; i++)
            {
                mWeapons[i].DrawFG(spriteBatch, camera);
            }
        }
    }
}
