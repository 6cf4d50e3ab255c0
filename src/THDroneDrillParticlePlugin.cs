/** FILE: THDroneDrillParticlePlugin.cs
    PURPOSE: A particle physics plugin that simulates particles emitted from the drone leaf drill.
*/

using Microsoft.Xna.Framework;

namespace WelveRex
{
// class: THDroneDrillParticlePlugin
    // a particle physics plugin that simulates particles emitted from the 
    // drone leaf drill
    internal class THDroneDrillParticlePlugin : THParticlePlugin
    {
        // attributes
        private THWeapon mWeapon;
        private THCharacter mCharacter;
        private float mDamageEndAge;

        // constructor
        public THDroneDrillParticlePlugin(THWeapon weapon, THCharacter character, float damageEndAge)
        {
            mWeapon = weapon;
            mCharacter = character;
            mDamageEndAge = damageEndAge;
        }

        // method; Update
        //
        // perform physics on selected particles
        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
        {
            // get start & count
            int count;
            int start;
            // only simulate particles since last update
            if (newlySpawnedOnly)
            {
                count = buffer.GetSpawnCount();
                start = buffer.GetSpawnStart();
            }
            // simulate all particles in buffer
            else
            {
                count = buffer.GetAliveCount();
                start = buffer.GetOldestIndex();
            }

            if (count == 0)
            {
                return;
            }

            THParticle[] particles = buffer.GetParticles();
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetTileMapGroup();
            bool forward = true;
            uint collisionQuantum = 50331648u;
            // iterate though particles
            for (int i = 0; i < count; ++i)
            {
                // if alive, then...
                if (particles[start].mAge <= mDamageEndAge)
                {
                    THCollisionResults results = new THCollisionResults();
                    THCollidable collidable = buffer.GetCollidable(start);
                    Vector2 position = particles[start].mPosition;
                    Vector2 velocity = particles[start].mVelocity;
                    // skewer anything along the way
                    mWeapon.SkewerTilesInBounds(collidable);
                    // compute tile (only) collision with velocity
                    if (THPhysics.ComputeMovingPointCollision(position, velocity, elapsedFrames, tileMapGroup, forward, true, false, collisionQuantum, out results, true))
                    {
                        particles[start].mPosition = results.mNewPosition;
                        particles[start].mVelocity = Vector2.Zero;
                        particles[start].mAge = 1.0f;
                    }
                    // compute bullet collision with characters
                    else
                    {
                        // The index is cleared before the character test.
                        results.mMultiCollidableIndex = -1;
                        mWeapon.ComputeCharacterCollisionAndDamage(mCharacter, mCharacter.GetAllegiance(), collidable, ref results);
                    }
                }

                // advance to next
                start = (start + 1) % particles.Length;
            }
        }    
    }
}
