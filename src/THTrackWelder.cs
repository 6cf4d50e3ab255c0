/*
 * Drives a crawler enemy that clings to a tile surface next to its spawn point, slides back and
 * forth along it and breathes flame at the hero. At spawn it picks a left wall, right wall,
 * ceiling or floor from the neighbouring tiles, rotates its sprite to match and sets a velocity
 * along that surface. Each update moves it and switches the flame particles and looping sound on
 * or off, depending on whether the hero is in range and field of view. It then reverses at surface
 * ends or obstructions and applies damage through the spawner's particles. The spawner and sound
 * are released on death and when the room deactivates.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using System;

namespace WelveRex
{
    /// <summary>
    /// Shared tuning values; SPEED is the crawl speed in pixels per frame.
    /// </summary>
    class TrackWelderFlags
    {
        public static float SPEED = 0.5f;
        public static float MINIMUM_Z = 16.0f;
    }

    [THFactory(typeof(THTrackWelder))]
    class THTrackWelder : THNPC
    {
        /// <summary>
        /// Maximum range the flamethrower can inflict damage.
        /// </summary>
        const float ATTACK_RANGE = 96f;

        /// <summary>
        /// The Field Of View (FOV) of the flamethrower given in degrees
        /// </summary>
        const float FOV = 90f;

        /// <summary>
        /// Flame particle spawner; its emission scale doubles as the on/off state that the update
        /// uses to detect when the flame starts or stops.
        /// </summary>
        THParticleSpawner mSpawner;
        THWeapon mWeapon;

        /// <summary>
        /// Looping flame sound, paused until the first attack.
        /// </summary>
        THSoundEffect mFlameThrowerSound;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THTrackWelder", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            // The map object and flip flags are not passed on; the attached surface is worked out
            // from the tiles around the position.
            return new THTrackWelder(content, npcData, position, "TrackWelder");
        }

        /// <summary>
        /// The surface the welder clings to, which selects the edge tests in UpdateInternal; Bottom
        /// means the floor.
        /// </summary>
        public THCollisionDirs mAttachedDir = THCollisionDirs.Bottom;

        public THTrackWelder(ContentManager content, THNPCData npcData, Vector2 position, String baseName)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);

            // Tile coordinates on a 16-pixel grid. Y is taken one pixel up, so a spawn point
            // sitting exactly on a tile boundary maps to the tile above it; for example (40, 64)
            // gives tile (2, 3).
            Vector2 gridPos = new Vector2((float)Math.Floor(position.X / 16f), 
                                          (float)Math.Floor((position.Y - 1) / 16f));

            // Solid neighbours are tried in the order left, right, above, with the floor as the
            // fallback. On a left wall, X snaps to the tile's left edge (tile 2 gives 32), Y rises
            // 8 pixels and the welder starts moving down.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(gridPos.X - 1, gridPos.Y)))
            {
                Attach(THCollisionDirs.Left);
                mPosition.X = gridPos.X * 16f;
                mPosition.Y -= 8f;
                mVelocity.Y = TrackWelderFlags.SPEED;
            }
            else 
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(gridPos.X + 1, gridPos.Y)))
            {
                // On a right wall, X snaps to the next tile boundary (tile 2 gives 48) and the
                // welder starts moving up.
                Attach(THCollisionDirs.Right);
                mPosition.X = (gridPos.X + 1) * 16f;
                mPosition.Y -= 8f;
                mVelocity.Y = -TrackWelderFlags.SPEED;
            }
            else 
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(gridPos.X, gridPos.Y - 1)))
            {
                // On a ceiling, Y snaps to the top of the tile (tile 3 gives 48) and the welder
                // starts moving left; on a floor it keeps its position and moves right.
                mPosition.Y = gridPos.Y * 16f;
                Attach(THCollisionDirs.Top);
                mVelocity.X = -TrackWelderFlags.SPEED;
            }
            else
            {
                Attach(THCollisionDirs.Bottom);
                mVelocity.X = TrackWelderFlags.SPEED;
            }

            THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mSpawner = pm.AllocateSpawner(content, pm.GetSpawnerData("TrackWelderFlame"), DalviLin.mGame.GetSpriteEffect());
            // Zero emission keeps the flame off until the hero is in range.
            mSpawner.SetEmissionScale(0f);

            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TrackWelderFlame");
            // one sound at a time
            mFlameThrowerSound = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("FlameThrower2", 1);
            mFlameThrowerSound.SetLooped(true);
            mFlameThrowerSound.Pause();
            mSprite.SetPosition(mPosition);
        }

        /// <summary>
        /// Rotates the sprite 90 degrees per side so its base faces the given surface, and records
        /// the side for the edge tests.
        /// </summary>
        internal void Attach(THCollisionDirs AttachDir)
        {
            switch (AttachDir)
            {
                case THCollisionDirs.Bottom:

                    mSprite.SetAngle(THUtil.DegreesToRadians(0f));
                    break;
                case THCollisionDirs.Left:

                    mSprite.SetAngle(THUtil.DegreesToRadians(90f));
                    break;
                case THCollisionDirs.Right:

                    mSprite.SetAngle(THUtil.DegreesToRadians(270f));
                    break;
                case THCollisionDirs.Top:

                    mSprite.SetAngle(THUtil.DegreesToRadians(180f));
                    break;
                case THCollisionDirs.Bottom | THCollisionDirs.Left:
                    break;
            }
            mAttachedDir = AttachDir;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Replaces the weapon with one fetched again from the weapon factory under the same
            // name.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
        }

        /// <summary>
        /// Note: Death does not automatically remove a flamer from the room.
        /// </summary>
        public override void Die()
        {
            // Stops the flame sound and releases the spawner before the base death handling.
            mFlameThrowerSound.Stop();
            if (mSpawner != null)
            {
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mSpawner);
            }
            base.Die();
        }

        /// <summary>
        /// Disposes of the sound and releases the spawner when the room goes inactive.
        /// </summary>
        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            mFlameThrowerSound.Dispose();
            if (mSpawner != null)
            {
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mSpawner);
            }
        }

        /// <summary>
        /// True when the point lies in a passable or platform tile; used by the surface-following
        /// edge tests.
        /// </summary>
        private bool PointPassable(Vector2 point)
        {
            return DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(point);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Nothing moves or burns while dead, paused or stunned, but the base update still runs
            // below.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                // Moves first and updates the sprite, so the muzzle point and angle read next
                // match this frame's position.
                mPosition += mVelocity * elapsedFrames;
                mSprite.SetPosition(mPosition);

                Vector2 muzzlePoint;
                float fireAngle;

                mSprite.GetAttachmentPointAndAngle("Muzzle0", out muzzlePoint, out fireAngle);

                THCharacter target = DalviLin.GetGameplay().GetHero();
                float targetXDist = Math.Abs(target.GetPosition().X - mPosition.X);
                bool attack = false;

                RectangleF boundingBox;
                
                THCollidable bounds = GetWorldCollisionBounds();
                boundingBox = bounds.CreateBoundingRect();
                float ctd;

                // The cheap horizontal-distance test runs first. The full check then tests the
                // hero's hurt bounds against a 96-pixel range and a 90-degree cone around the
                // muzzle angle, measured from the welder's centre.
                if (targetXDist <= ATTACK_RANGE && 
                    THAIComponent.IsEnemyInRangeAndFOV(target.GetWorldHurtBounds(), boundingBox.Center, fireAngle,
                    ATTACK_RANGE, MathHelper.ToRadians(FOV), out ctd))
                {
                    attack = true;
                }

                mSpawner.SetPosition(muzzlePoint);
                mSpawner.SetRotation(fireAngle);
                // The previous scale shows whether the flame has just started or just stopped, so
                // the sound is started or faded only on those transitions.
                float previousScale = mSpawner.GetEmissionScale();
                if (attack)
                {
                    mSpawner.SetEmissionScale(1f);
                    if (previousScale == 0)
                    {
                        mFlameThrowerSound.Play(muzzlePoint);
                        mFlameThrowerSound.Resume();
                    }
                }
                else
                {
                    mSpawner.SetEmissionScale(0f);
                    if (previousScale == 1)
                    {
                        mFlameThrowerSound.FadeOut();
                    }
                }

                mFlameThrowerSound.SetPosition(muzzlePoint);

                // For each side and direction, the velocity reverses when the point one pixel into
                // the surface at the leading edge is passable, meaning the surface ends there. It
                // also reverses when the point one pixel off the surface is blocked, meaning an
                // obstacle is ahead. On a floor, moving right checks (Right, Y+1) and (Right,
                // Y-1).
                if (mAttachedDir == THCollisionDirs.Bottom)
                {
                    if (mVelocity.X > 0)
                    {
                        if (PointPassable(new Vector2(boundingBox.Right, mPosition.Y + 1))
                            || (!PointPassable(new Vector2(boundingBox.Right, mPosition.Y - 1))))
                        {
                            mVelocity.X = -mVelocity.X;
                        }
                    }
                    else if (mVelocity.X < 0)
                    {
                        if (PointPassable(new Vector2(boundingBox.Left, mPosition.Y + 1))
                            || (!PointPassable(new Vector2(boundingBox.Left, mPosition.Y - 1))))
                        {
                            mVelocity.X = -mVelocity.X;
                        }
                    }
                } 
                else if (mAttachedDir == THCollisionDirs.Left)
                {
                    // On a left wall the surface lies at X-1 and the open side at X+1; the leading
                    // edge is the box top when climbing and the bottom when descending.
                    if (mVelocity.Y < 0)
                    {
                        if (PointPassable(new Vector2(mPosition.X - 1, boundingBox.Top ))
                            || (!PointPassable(new Vector2(mPosition.X + 1, boundingBox.Top))))
                        {
                            mVelocity.Y = -mVelocity.Y;
                        }
                    }
                    else if (mVelocity.Y > 0)
                    {
                        if (PointPassable(new Vector2(mPosition.X - 1, boundingBox.Bottom))
                            || (!PointPassable(new Vector2(mPosition.X + 1, boundingBox.Bottom))))
                        {
                            mVelocity.Y = -mVelocity.Y;
                        }
                    }
                }
                else if (mAttachedDir == THCollisionDirs.Top)
                {
                    // On a ceiling the surface lies at Y-1 and the open side at Y+1.
                    if (mVelocity.X > 0)
                    {
                        if (PointPassable(new Vector2(boundingBox.Right, mPosition.Y - 1))
                            || (!PointPassable(new Vector2(boundingBox.Right, mPosition.Y + 1))))
                        {
                            mVelocity.X = -mVelocity.X;
                        }
                    }
                    else if (mVelocity.X < 0)
                    {
                        if (PointPassable(new Vector2(boundingBox.Left, mPosition.Y - 1))
                            || (!PointPassable(new Vector2(boundingBox.Left, mPosition.Y + 1))))
                        {
                            mVelocity.X = -mVelocity.X;
                        }
                    }
                }
                else if (mAttachedDir == THCollisionDirs.Right)
                {
                    // On a right wall the surface lies at X+1 and the open side at X-1.
                    if (mVelocity.Y < 0)
                    {
                        if (PointPassable(new Vector2(mPosition.X + 1, boundingBox.Top))
                            || (!PointPassable(new Vector2(mPosition.X - 1, boundingBox.Top))))
                        {
                            mVelocity.Y = -mVelocity.Y;
                        }
                    }
                    else if (mVelocity.Y > 0)
                    {
                        if (PointPassable(new Vector2(mPosition.X + 1, boundingBox.Bottom))
                            || (!PointPassable(new Vector2(mPosition.X - 1, boundingBox.Bottom))))
                        {
                            mVelocity.Y = -mVelocity.Y;
                        }
                    }
                }

                if (mSpawner != null)
                {
                    // Particle damage is computed on every active update against the FOE
                    // allegiance, whether or not the flame is emitting.
                    mSpawner.GetBuffer().ComputeDamage(this, THAllegiance.FOE, mWeapon, 0.85f);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
