/*
 * Keeps a supply of short-lived spore NPCs coming from a spawner NPC, with at most one spore alive
 * per spawner at a time. A spore waits out a random idle countdown, then rises at a constant rate
 * while its horizontal velocity wanders. It dies when a tile collision check reports a hit once it
 * is far enough from its spawn point, when it touches the hero, or when it leaves the room bounds.
 * Dying calls back into the spawner, which clears its current-spore reference and counts down a
 * random delay before creating the next spore through the NPC factory. Heroes riding a spore are
 * released when it dies.
 */
using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THSpungusSpore))]
    class THSpungusSpore : THNPC
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSpungusSpore", new THNPCCreationDelegate(THSpungusSpore.Create));
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THSpungusSpore(content, npcData, position);
        }

        /// <summary>
        /// IDLE counts mTicks down to the start of drifting; DRIFTING counts it up to pace the
        /// horizontal velocity changes.
        /// </summary>
        private enum SporeState
        {
            IDLE,
            DRIFTING
        }

        /// <summary>
        /// Each new random target adds only 1/8 of its value to the horizontal velocity. For
        /// example, a current X of 0.4 and a target of -0.5 give -0.0625 + 0.35 = 0.2875.
        /// </summary>
        private const float SMOOTH_FRAMES = 8;
        /// <summary>
        /// While drifting, a new random horizontal target is drawn every 2 frames.
        /// </summary>
        private const float RANDOMIZE_TICKS = 2;
        private const float SPEED = 0.5f;
        /// <summary>
        /// Tile collision is ignored until the spore is more than 32 units from where it was
        /// created, so it can leave the spawner first.
        /// </summary>
        private const float SPAWN_DISTANCE = 32;
        /// <summary>
        /// This serves as a countdown in IDLE and as an accumulator in DRIFTING, and both spawn
        /// methods overwrite it.
        /// </summary>
        private float mTicks = RANDOMIZE_TICKS;
        private Vector2 mSpawnPosition;
        private THSpungusSporeSpawner mSpawner;
        private SporeState mState;

        public THSpungusSpore(
            ContentManager content,
            THNPCData npcData,
            Vector2 position) : base(content, npcData, position, null)
        {
            mPosition = position;
            mSprite.SetPosition(position);
            // The spore starts with only a negative Y velocity, and no code here changes Y
            // afterwards.
            mVelocity = new Vector2(0, -SPEED);
            mSpawnPosition = position;
        }

        internal void OnInitialSpawn(float spawnTicks)
        {
            mSprite.PlayAnimation("Idle", true);
            // The idle delay is random, with 0 and spawnTicks as the bounds passed to mRandom.
            mTicks = mRandom.NextFloat(0, spawnTicks);
        }

        internal void OnSubsequentSpawn(float spawnTicks)
        {
            // Later spores play Birth once, and the queued Idle follows it.
            mSprite.PlayAnimation("Birth", true);
            mSprite.QueueAnimation("Idle");
            mTicks = mRandom.NextFloat(0, spawnTicks);
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
            // An ADDRESS glitch swaps the spore's texture for the tileset texture and sets its
            // collision flags to invulnerable and solid surface.
            if (glitchType == THGlitchType.ADDRESS)
            {
                THSprite sprite = (THSprite)mSprite;
                Texture2D texture = DalviLin.GetGameplay().GetTileSetTexture();
                sprite.SetTexture(texture);
                mSprite.SetSpriteCollisionFlags(THSpriteCollisionFlags.INVULNERABLE | THSpriteCollisionFlags.SOLID_SURFACE);
            }
        }

        public override void Die()
        {
            base.Die();

            // A spore made directly by the factory has no spawner until SetSpawner is called.
            if (mSpawner != null)
            {
                mSpawner.OnSporeDeath();
            }

            // Riders are cleared so no hero keeps a dead NPC as its ground.
            if (mMountedHeroes != null)
            {
                foreach (THHero mountedHero in mMountedHeroes)
                {
                    mountedHero.SetGroundNPC(null);
                }
            }
        }

        internal void SetSpawner(THSpungusSporeSpawner spawner)
        {
            mSpawner = spawner;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // The state machine runs only while the spore is alive and unpaused, but the base
            // update always runs.
            if (mIsAlive && !mPaused)
            {
                switch (mState)
                {
                    case SporeState.IDLE:
                        mTicks -= elapsedFrames;
                        // Drifting starts with mTicks at or below zero, so the first new velocity
                        // target waits until it climbs back to RANDOMIZE_TICKS.
                        if (mTicks <= 0)
                        {
                            mState = SporeState.DRIFTING;
                        }
                        break;
                    case SporeState.DRIFTING:
                        mTicks += elapsedFrames;
                        bool collide = false;

                        if (mTicks >= RANDOMIZE_TICKS)
                        {
                            // Subtracting keeps the overshoot, so long frames do not drift the
                            // pacing.
                            mTicks -= RANDOMIZE_TICKS;
                            // The target is uniform across [-SPEED, SPEED], which is [-0.5, 0.5].
                            float newVelocity = MathHelper.Lerp(-SPEED, SPEED, (float)mRandom.NextDouble());
                            mVelocity.X = (newVelocity / SMOOTH_FRAMES) + mVelocity.X * ((SMOOTH_FRAMES - 1) / SMOOTH_FRAMES);
                        }

                        mPosition += mVelocity * elapsedFrames;
                        mSprite.SetPosition(mPosition);

                        THCollidable collidable = GetLocalCollisionBounds();

                        if ((mPosition - mSpawnPosition).Length() > SPAWN_DISTANCE)
                        {
                            THCollisionResults collisionResults;
                            // With riders, the collision rectangle becomes the union of the
                            // spore's local bounds and every rider's bounds, shifted into the
                            // spore's local space by subtracting mPosition. A rider striking
                            // terrain therefore kills the spore.
                            if (mMountedHeroes != null && mMountedHeroes.Count >= 1)
                            {
                                RectangleF heroBoundingRect = mMountedHeroes[0].GetWorldCollisionBounds().CreateBoundingRect();
                                heroBoundingRect.Location -= mPosition;
                                RectangleF collidableBoundingRect = collidable.CreateBoundingRect();
                                RectangleF unionRect = RectangleF.Union(heroBoundingRect, collidableBoundingRect);
                                for (int i = 1; i < mMountedHeroes.Count; ++i)
                                {
                                    heroBoundingRect = mMountedHeroes[i].GetWorldCollisionBounds().CreateBoundingRect();
                                    heroBoundingRect.Location -= mPosition;
                                    unionRect = RectangleF.Union(heroBoundingRect, unionRect);
                                }
                                collidable.InitFromRectangle(unionRect);
                            }
                            // A zero velocity makes this a pure overlap test, and the collision
                            // results are not used.
                            collide = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, collidable.CreateBoundingRect(), Vector2.Zero, elapsedFrames, false, true, out collisionResults);
                        }

                        // Touching the hero counts as a hit only when the collision bounds lack
                        // SOLID_SURFACE.
                        if ((collidable.mCollisionFlags & THSpriteCollisionFlags.SOLID_SURFACE) == 0)
                        {
                            if (GetWorldCollisionBounds().Intersects(DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds()))
                            {
                                collide = true;
                            }
                        }

                        // The position is truncated to integers before the room-bounds test.
                        if (!DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds().Contains((int)mPosition.X, (int)mPosition.Y))
                        {
                            collide = true;
                        }

                        if (collide)
                        {
                            // Die notifies the spawner, which starts the countdown to the next
                            // spore.
                            Die();
                        }

                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }

    [THFactory(typeof(THSpungusSporeSpawner))]
    class THSpungusSporeSpawner : THNPC
    {
        /// <summary>
        /// Public and mutable, this value is the upper bound in frames for the random delays
        /// between spores.
        /// </summary>
        public static float SPAWN_INTERVAL = 120;

        private ContentManager mContent;
        private float mElapsedFrames;
        /// <summary>
        /// A null value means the spawner is counting down to the next spawn.
        /// </summary>
        private THSpungusSpore mCurrentSpore;
        private String mSpawnObjectName;
        private float mSpawnTicks;
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSpungusSporeSpawner", new THNPCCreationDelegate(THSpungusSporeSpawner.Create));
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THSpungusSporeSpawner(content, npcData, position, mapObject);
        }

        public THSpungusSporeSpawner(
            ContentManager content,
            THNPCData npcData,
            Vector2 position,
            THMapObject mapObject) : base(content, npcData, position, null)
        {
            // The spawner and every spore it creates sit 8 units above the map position.
            mPosition.Y -= 8;
            mContent = content;
            // The Spawns property names the NPC to create. The result is cast to THSpungusSpore,
            // so a name that produces another NPC type throws InvalidCastException.
            mSpawnObjectName = mapObject.GetProperty("Spawns");
            mSpawnTicks = mapObject.GetPropertyAsFloat("SpawnTicks");
            // The countdown only runs while no spore exists. This random starting value therefore
            // becomes the delay after the first spore dies.
            mElapsedFrames = mRandom.Next(0, (int)THSpungusSporeSpawner.SPAWN_INTERVAL);
            mCurrentSpore = (THSpungusSpore)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, mSpawnObjectName, mPosition);
            mCurrentSpore.SetSpawner(this);
            // The first spore's idle delay is bounded by half of SpawnTicks, and it skips the
            // Birth animation.
            mCurrentSpore.OnInitialSpawn(mSpawnTicks / 2);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mCurrentSpore);
        }

        /// <summary>
        /// The body is empty, so base death handling never runs for the spawner.
        /// </summary>
        public override void Die()
        {
        }

        public bool Spawn()
        {
            mCurrentSpore = (THSpungusSpore)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, mSpawnObjectName, mPosition);
            mCurrentSpore.SetPosition(mPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mCurrentSpore);
            mCurrentSpore.SetSpawner(this);
            mCurrentSpore.OnSubsequentSpawn(mSpawnTicks);

            PlayAdditionalSound("Spawn", mPosition);
            // The result is always true, and UpdateInternal ignores it.
            return true;
        }

        internal void OnSporeDeath()
        {
            mCurrentSpore = null;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mCurrentSpore == null)
            {
                // Frames are subtracted only while no spore exists, so the delay measures time
                // since the last spore died.
                mElapsedFrames -= elapsedFrames;
                if (mElapsedFrames <= 0)
                {
                    Spawn();
                    // Adding rather than assigning keeps any overshoot. For example, -0.5 plus a
                    // draw of 40 gives 39.5 frames until the next spawn.
                    mElapsedFrames += mRandom.Next(1, (int)THSpungusSporeSpawner.SPAWN_INTERVAL);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
