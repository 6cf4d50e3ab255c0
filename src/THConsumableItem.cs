/*
 * A collectible drop that first coasts on a spawn impulse and then, once the hero comes near,
 * homes in on the hero's collision-rectangle centre. Each update decays the spawn velocity and
 * measures the distance to the hero. It latches attraction and then adds two pulls: an
 * accelerating velocity and a separately ramped rubber-band speed. The drop then offers itself to
 * the hero's five equipped slots and finally tests for overlap with the hero. Acquisition goes
 * through OnAcquire, which subclasses override to apply their effect.
 */
using System;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    class THConsumableItem : THItem
    {
        /// <summary>
        /// Distance from the hero's bounding-rectangle centre at which attraction switches on.
        /// </summary>
        const float ATTRACTION_RADIUS = 48;
        const float GRAVITATIONAL_ACCELERATION = 0.1f;
        const float RUBBER_BAND_ACCELERATION = 0.05f;
        const float MAX_SPEED = 5;
        const float SPAWN_DRAG = 0.2f;

        /// <summary>
        /// Set once the hero comes within ATTRACTION_RADIUS; nothing here clears it, so the drop
        /// keeps homing even if the hero moves away again.
        /// </summary>
        bool mAttracted;
        Vector2 mSpawnVelocity = Vector2.Zero;
        /// <summary>
        /// Ramps by RUBBER_BAND_ACCELERATION per frame while attracted and is capped at MAX_SPEED.
        /// It is added on top of mVelocity, so one update can move up to twice MAX_SPEED per frame.
        /// </summary>
        float mRubberBandSpeed;

        public THConsumableItem(THItemData itemData, THSpriteData spriteData, Texture2D texture, Vector2 position)
            : base(itemData, spriteData, texture, position)
        {
            // Undoes the beat lock set by the THItem constructor; the time stretch below ties
            // animation speed to the beat instead.
            mSprite.SetLockToBeat(false);

            // Random starting frame so drops spawned together do not show the same frame.
            mSprite.SetFrameIndex(DalviLin.mGame.GetDateTimeRandom().Next(0, mSprite.GetKeyFrameCount()));

            // Ratio of frames per beat to animation length, e.g. 30 frames per beat over a
            // 15-frame animation gives 2.
            var stretch = DalviLin.mGame.mAudio.GetFramesPerBeat() / mSprite.GetCurrentAnimation().GetDuration();

            mSprite.SetTimeStretch(stretch);
        }

        internal void SetSpawnVelocity(Vector2 velocity)
        {
            mSpawnVelocity = velocity;
        }

        public bool IsAttracted()
        {
            return mAttracted;
        }
        
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive)
            {
                // With SPAWN_DRAG 0.2 and one elapsed frame, the spawn velocity keeps 80% of its
                // value each update.
                var inverseDrag = 1 - SPAWN_DRAG * elapsedFrames;
                mSpawnVelocity *= inverseDrag;
                mPosition += mSpawnVelocity * elapsedFrames;

                // Starts at MaxValue so the single hero comparison below always takes the hero's
                // distance.
                float closestDistance = float.MaxValue;

                THHero hero = DalviLin.GetGameplay().GetHero();
                Vector2 closestDirection = Vector2.Zero;

                var heroCollisionBounds = hero.GetWorldCollisionBounds().CreateBoundingRect();

                Vector2 thisToHero = heroCollisionBounds.Center - mPosition;

                if(thisToHero.Length() < closestDistance)
                {
                    closestDistance = thisToHero.Length();
                    closestDirection = thisToHero;
                }

                // Zero distance is excluded because the direction is later normalised by dividing
                // by this distance.
                if(closestDistance <= ATTRACTION_RADIUS && closestDistance != 0)
                {
                    mAttracted = true;
                }

                if(mAttracted && closestDistance != 0)
                {
                    // Unit vector toward the hero; e.g. an offset (30, 40) at distance 50 becomes
                    // (0.6, 0.8).
                    closestDirection /= closestDistance;
                    mVelocity += closestDirection * GRAVITATIONAL_ACCELERATION * elapsedFrames;

                    var speed = mVelocity.Length();

                    // Rescales to length MAX_SPEED while keeping direction, e.g. (6, 8) with speed
                    // 10 becomes (3, 4).
                    if(speed > MAX_SPEED)
                    {
                        mVelocity /= speed;
                        mVelocity *= MAX_SPEED;
                    }

                    mPosition += mVelocity * elapsedFrames;

                    mRubberBandSpeed += RUBBER_BAND_ACCELERATION * elapsedFrames;
                    mRubberBandSpeed = Math.Min(mRubberBandSpeed, MAX_SPEED);

                    // Uses the unit direction rather than mVelocity, so this part always pulls
                    // straight at the hero even while the accumulated velocity still points
                    // elsewhere.
                    Vector2 rubberBandVelocity = closestDirection * mRubberBandSpeed;
                    mPosition += rubberBandVelocity * elapsedFrames;
                }

                // Try to acquire via equipped items
                for(int i = 0; i < 5; i++)
                {
                    // Each non-null slot may collect the drop through TryToAcquireConsumable.
                    var item = hero.GetEquippedItem(i);

                    if(item != null)
                    {
                        item.TryToAcquireConsumable(this);
                    }
                }

                // Acquire via collision
                var collisionRect = GetWorldCollisionBounds().CreateBoundingRect();

                // The hero rectangle was taken before this update's movement, while the drop's own
                // rectangle reflects it.
                if(collisionRect.Intersects(heroCollisionBounds))
                {
                    OnAcquire(hero);
                }
            }

            // Runs whether or not the drop is still alive.
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Draws only the sprite into the caller's batch, skipping THItem.Draw's effect parameters
        /// and its own Begin and End; camera and effect are not used.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            mSprite.Draw(spriteBatch);
        }
    }
}
