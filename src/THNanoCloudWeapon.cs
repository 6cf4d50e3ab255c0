/*
 * Turns the hero into a particle swarm that follows the hero, costs nano points each frame and
 * damages tiles around it. A small state machine does the work. Fire starts EXPAND when idle and
 * points remain; EXPAND spreads the swarm over 30 frames. SWIRL lets the swarm trail the hero and
 * break tiles. COALESCE, entered from a second Fire or when points run out, draws the swarm back
 * over 30 frames before Finish shows the hero again. Both routes into COALESCE require
 * CanCoalesce, a collision check that the hero's bounds fit where it stands.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


// expand
// swarm
// coalesce
namespace WelveRex
{
    [THFactory(typeof(THNanoCloudWeapon))]
    class THNanoCloudWeapon : THWeapon
    {
        #region Type Declarations

        /// <summary>
        /// NONE is idle; the other states run in the order EXPAND, SWIRL, COALESCE, then back to
        /// NONE.
        /// </summary>
        enum THNanoCloudState
        {
            NONE,
            EXPAND,
            COALESCE,
            SWIRL,
        }

        #endregion

        /// <summary>
        /// Length, in frames, of both the expand ramp and the coalesce ramp.
        /// </summary>
        private const float SWARM_EXPAND_FRAMES = 30.0f;
        private const float SWARM_RADIUS = 24.0f;
        private const float LAG_BUILD_FRAMES = 30.0f;
        private const float LAG_FRAMES = 10.0f;
        /// <summary>
        /// Lag moves by 1/3 per frame, so it takes 30 frames of movement to climb from 0 to
        /// LAG_FRAMES.
        /// </summary>
        private const float LAG_BUILD_PER_FRAME = 1.0f / 3.0f;
        /// <summary>
        /// Drain rate in EXPAND and SWIRL: at 0.5 per frame, 100 points last 200 frames.
        /// </summary>
        private const float NANO_POINTS_PER_FRAME = 0.5f;

        private THNanoCloudState mState;

        private THHero mHero;
        private THNanoSwarm mSwarm;
        private THCloudSwarmPlugin mSwarmPlugin;
        private THWeapon mTileDestroyerWeapon;

        /// <summary>
        /// Frames spent in the current ramp; reset on entering each state.
        /// </summary>
        private float mSwarmFrames;
        private float mLag;

        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ArmTilhar", Create);
            THWeaponFactory.AddDelegate("ArmTilharDrone", Create);
        }

        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THNanoCloudWeapon(content, weaponData, spriteData, texture);
        }

        public THNanoCloudWeapon(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) :
            base(content, weaponData, spriteData, texture)
        {
            // Created once with no swarm; EnterExpand hands it the hero's swarm and adds it to the
            // swarm buffer.
            mSwarmPlugin = new THCloudSwarmPlugin(null, 90.0f, 0.75f);
        }

        public override bool CanFire()
        {
            return base.CanFire();
        }

        internal override bool CanLetOtherItemsFire()
        {
            // Other items are held back while any nano state is active.
            return base.CanLetOtherItemsFire() && mState == THNanoCloudState.NONE;
        }

        public override bool RequiresUpdate()
        {
            return mState != THNanoCloudState.NONE;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // The hero, swarm and tile-destroyer weapon are captured here, before any state other
            // than NONE is entered, and are reused by Update.
            if (mState == THNanoCloudState.NONE && DalviLin.mGame.GetCurrentSave().GetNanoPoints() > 0.0f)
            {
                mHero = character as THHero;
                mSwarm = mHero.GetSpawnSwarm();
                mTileDestroyerWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ArmTilharTileDestroyer");
                EnterExpand();
            }
            else if (mState == THNanoCloudState.SWIRL)
            {
                if (CanCoalesce())
                {
                    EnterCoalesce();
                }
                else
                {
                    // In SWIRL, a blocked coalesce only plays the invalid sound; the swarm carries
                    // on.
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                }
            }
            else
            {
                // Can't use because we are powered down or have no juice
                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }
        }

        internal bool CanCoalesce()
        {
            // True when the hero's bounds are clear at its position, or when the collision
            // response moves it at most 8 units to a spot that tests clear a second time.
            bool rtn = false;
            THCollisionResults results = new THCollisionResults();
            THCollidable collider = mHero.GetLocalCollisionBounds();
            Vector2 c = mHero.GetPosition();
            THRoom room = DalviLin.GetGameplay().GetCurrentRoom();

            THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, room, c, collider, Vector2.Zero, 1.0f, false, out results);

            // An early result if we do not have any collision.
            if (results.mCollisionDirs != THCollisionDirs.None)
            {
                // Example: a push-out of 5 units is retested at the new spot, while a push-out of
                // 10 units fails at once.
                if ((c - results.mNewPosition).Length() <= 8.0f)
                {
                    c = results.mNewPosition;
                    THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, room, c, collider, Vector2.Zero, 1.0f, false, out results);

                    if (results.mCollisionDirs == THCollisionDirs.None)
                    {
                        rtn = true;
                    }
                }
            }
            else
            {
                rtn = true;
            }

            return rtn;
        }

        private void EnterExpand()
        {
            // The swarm is centred on the hero's hurt-bounds centre and spawned from its position.
            Vector2 c = mHero.GetWorldHurtBounds().mCenter;

            // Lock out the character state
            mHero.EnterNanoCloudState();

            // The buzz starts silent; the EXPAND ramp raises it to 0.5.
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0.0f);
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetPitch(1.0f);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Play(c);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Resume();
            DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();

            // Spawn the swarm
            mSwarm.Spawn();
            // Setup the Cloud Plugin
            mSwarmPlugin.SetSwarm(mSwarm);
            mSwarmPlugin.SetSpawnPosition(mHero.GetPosition());
            mSwarmPlugin.SetPosition(c);
            mSwarmPlugin.SetMaxRadius(SWARM_RADIUS);
            mSwarmPlugin.SetMinRadius(2.0f);
            // Lerp-to-source starts at 1 and EXPAND lowers it to 0 as the swarm spreads out.
            mSwarmPlugin.SetLerpToSourceAmount(1.0f, 0.5f);
            mSwarmPlugin.SetLagFrames(0.0f);
            mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);

            // Set the shader parameters
            Effect e = DalviLin.GetGameplay().GetIndraEffect();

            // Both colour amounts are reset to zero for each use.
            THGraphics.SetEffectParameter(e, "SwarmStartColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(e, "SwarmStartColorAmount", 0.0f);
            THGraphics.SetEffectParameter(e, "SwarmEndColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(e, "SwarmEndColorAmount", 0.0f);

            // Hide the character
            mHero.SetVisible(false);

            mSwarmFrames = 0.0f;
            mState = THNanoCloudState.EXPAND;
        }

        internal void EnterCoalesce()
        {
            if (mHero != null)
            {
                mSwarmFrames = 0.0f;
                mState = THNanoCloudState.COALESCE;
                mSwarm.UpdateSourceValues();
                // The hero leaves the nano state as soon as coalescing begins, but stays hidden
                // until Finish.
                mHero.ExitNanoCloudState();
            }
        }

        /// <summary>
        /// Shows the hero, clears the swarm, removes the plugin from the swarm's buffer, fades the
        /// buzz and returns to NONE.
        /// </summary>
        internal void Finish()
        {
            if (mHero != null)
            {
                mHero.SetVisible(true);
                mSwarm.Clear();
                mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);
                DalviLin.mGame.mAudio.mInsectBuzzSound.FadeOut();
                mState = THNanoCloudState.NONE;
            }
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            // The swarm follows the hero's collision-bounds centre.
            Vector2 c = mHero.GetWorldCollisionBounds().mCenter;
            THSaveData save = DalviLin.mGame.GetCurrentSave();

            switch (mState)
            {
                case THNanoCloudState.EXPAND:
                {
                    save.SubtractNanoPoints(elapsedFrames * NANO_POINTS_PER_FRAME);

                    // When points run out but coalescing is blocked, the state continues, draining
                    // and retrying on each update.
                    if (save.GetNanoPoints() <= 0.0f && CanCoalesce())
                    {
                        EnterCoalesce();
                    }
                    else
                    {
                        mSwarmPlugin.SetPosition(c);

                        mSwarmFrames += elapsedFrames;

                        float normalizedFrames = mSwarmFrames / SWARM_EXPAND_FRAMES;
                        normalizedFrames = Math.Min(normalizedFrames, 1.0f);
                        // At 15 frames the normalized value is 0.5, giving lerp-to-source 0.5 and
                        // buzz volume 0.25.
                        mSwarmPlugin.SetLerpToSourceAmount(1.0f - normalizedFrames, 0.5f);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(normalizedFrames * 0.5f);

                        // The switch to SWIRL resets the frame count and starts the lag from zero.
                        if (mSwarmFrames >= SWARM_EXPAND_FRAMES)
                        {
                            mSwarmFrames = 0.0f;
                            mLag = 0.0f;
                            mState = THNanoCloudState.SWIRL;
                        }
                    }
                }
                break;



                case THNanoCloudState.SWIRL:
                {
                    // Lag builds while the hero moves, up to 10, and decays to 0 while it stands
                    // still.
                    if (mHero.GetVelocity().LengthSquared() > 0.0f)
                    {
                        mLag += LAG_BUILD_PER_FRAME * elapsedFrames;
                        mLag = Math.Min(mLag, LAG_FRAMES);
                    }
                    else
                    {
                        mLag -= LAG_BUILD_PER_FRAME * elapsedFrames;
                        mLag = Math.Max(mLag, 0.0f);
                    }

                    mSwarmPlugin.SetLagFrames(mLag);

                    save.SubtractNanoPoints(elapsedFrames * NANO_POINTS_PER_FRAME);

                    if (save.GetNanoPoints() <= 0.0f && CanCoalesce())
                    {
                        EnterCoalesce();
                    }
                    else
                    {
                        mSwarmPlugin.SetPosition(c);
                        
                        // force damage to any tiles within the swarm radius
                        THCollidable collider = new THCollidable(c, SWARM_RADIUS);
                        // Each update damages tiles in a circle of radius 24 around the hero
                        // through the separately fetched tile-destroyer weapon.
                        mTileDestroyerWeapon.DamageTilesInBounds(collider);
                    }
                }
                break;



                case THNanoCloudState.COALESCE:
                {
                    // The spawn position tracks the hero so the swarm gathers where the hero now
                    // stands.
                    mSwarmPlugin.SetSpawnPosition(mHero.GetPosition());
                    mSwarm.UpdateSourceValues();
                    mSwarmFrames += elapsedFrames;

                    float normalizedFrames = mSwarmFrames / SWARM_EXPAND_FRAMES;
                    normalizedFrames = Math.Min(normalizedFrames, 1.0f);
                    // Mirrors EXPAND: lerp-to-source rises from 0 to 1, lag falls from 10 to 0 and
                    // buzz falls from 0.5 to 0. At 15 frames these are 0.5, 5 and 0.25.
                    mSwarmPlugin.SetLerpToSourceAmount(normalizedFrames, 0.5f);
                    mSwarmPlugin.SetLagFrames(LAG_FRAMES * (1.0f - normalizedFrames));

                    DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume((1.0f - normalizedFrames) * 0.5f);
                    
                    // After 30 frames the swarm has gathered and Finish ends the weapon's use.
                    if (mSwarmFrames >= SWARM_EXPAND_FRAMES)
                    {
                        mSwarmFrames = 0.0f;
                        Finish();
                    }
                }
                break;



                case THNanoCloudState.NONE:
                break;
            }

            // The buzz follows the hero on every update, in whichever state.
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetPosition(c);

            // Don't show the weapon
            return false;
        }
    }
}
