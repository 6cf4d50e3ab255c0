/*
 * Plays a death-and-respawn sequence for the character. It hides the character and spawns a nano
 * swarm that gathers into a sphere over the body, holds it swirling, then drifts it toward the
 * source room's first save station intake. A buzz sound fades in, then fades out while following
 * the swarm. Update steps through the sub-states on mFrameCount countdowns, and the leave phase
 * also ends once the swarm reaches the intake. The last step clears the swarm, removes its plugin
 * and respawns the character at the bottom centre of the save station, returning false to end the
 * state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace WelveRex
{
    internal class THIndraApocalypseDeathState : DalviLinState
    {
        private enum THDeathSubState
        {
            SWARM_EMERGES,
            SWARM_SWIRLS,
            SWARM_LEAVES,
            SPAWN_FROM_SAVESTATION
        }

        /// <summary>
        /// Phase lengths in frames, counted down in mFrameCount.
        /// </summary>
        private const float SWARM_EMERGE_DURATION = 60.0f;
        private const float SWARM_SWIRL_DURATION = 30.0f;
        private const float SWARM_LEAVE_DURATION = 90.0f;
        /// <summary>
        /// The leave phase speed grows by 0.25 per frame up to 2, so it reaches its cap after 8
        /// frames.
        /// </summary>
        private const float TARGET_ACCELERATION = 0.25f;
        private const float TARGET_MAX_SPEED = 2.0f;

        /// <summary>
        /// The swarm box is 64 wide and 48 tall, with its top 24 above the hurt-bounds centre; for
        /// a centre of (100,200) that gives (68,176,64,48).
        /// </summary>
        internal const float HUMAN_SWARM_WIDTH = 64;
        internal const float HUMAN_SWARM_HEIGHT = 48;
        internal const float HUMAN_SWARM_TOP = 24;

        private THIndraApocalypse mCharacter;
        private RectangleF mSwarmBounds;
        private THNanoSwarm mSwarm;
        private THSphericalSwarmPlugin mSwarmPlugin;
        private THRoom mSourceRoom;
        private THApocalypseSaveStation mSaveStation;

        private THDeathSubState mSubState;
        private THSoundEffect mSoundEffect;
        
        private float mFrameCount;
        private float mTotalElapsedFrames;
        private float mSwarmTargetSpeed;
        /// <summary>
        /// Distance travelled along the straight line to the intake, capped at that distance.
        /// </summary>
        private float mSwarmDistanceCovered;

        public THIndraApocalypseDeathState(THRoom sourceRoom, THIndraApocalypse character, THNanoSwarm swarm)
        {
            mSourceRoom = sourceRoom;
            mCharacter = character;
            mSwarm = swarm;
            // The source room's first save station must be a THApocalypseSaveStation, or this cast
            // throws.
            mSaveStation = (THApocalypseSaveStation)mSourceRoom.GetSaveStations()[0];
        }

        public override void Initialize()
        {
            RectangleF worldBounds = mCharacter.GetWorldHurtBounds().CreateBoundingRect();
            mSwarmBounds = new RectangleF(worldBounds.Center.X - HUMAN_SWARM_WIDTH / 2.0f, worldBounds.Center.Y - HUMAN_SWARM_TOP, 
                HUMAN_SWARM_WIDTH, HUMAN_SWARM_HEIGHT);
            mSoundEffect = DalviLin.mGame.mAudio.mApocalypseBuzzSound;
            BeginSwarmRise();
            mSubState = THDeathSubState.SWARM_EMERGES;
            
            base.Initialize();
        }

        /// <summary>
        /// Starts the emerge phase. The swarm is spawned at the character's position and held fully
        /// at that source, with a radius between 0.4 and 0.5 of the box width (25.6 to 32 pixels).
        /// The buzz starts at zero volume, and the effect's swarm colour amounts are zeroed.
        /// </summary>
        private void BeginSwarmRise()
        {
            DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();
            mSwarm.Spawn();
            mSwarmPlugin = new THSphericalSwarmPlugin(mSwarm, SWARM_LEAVE_DURATION, 0.75f);
            mSwarmPlugin.SetSpawnPosition(mCharacter.GetPosition());
            mSwarmPlugin.SetPosition(mSwarmBounds.Center);
            mSwarmPlugin.SetMaxRadius(mSwarmBounds.Width * 0.5f);
            mSwarmPlugin.SetMinRadius(mSwarmBounds.Width * 0.4f);
            mSwarmPlugin.SetLerpToSourceAmount(1.0f, 0.5f);

            mSoundEffect.SetVolume(0.0f);
            mSoundEffect.Play(mSwarmBounds.Center);
            mSoundEffect.Resume();
            mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);

            Effect effect = DalviLin.GetGameplay().GetIndraEffect();
            THGraphics.SetEffectParameter(effect, "SwarmStartColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", 0.0f);
            THGraphics.SetEffectParameter(effect, "SwarmEndColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", 0.0f);
            mFrameCount = SWARM_EMERGE_DURATION;
            mCharacter.SetVisible(false);
        }

        private Vector2 ComputeSwarmDestPos()
        {
            return mSaveStation.GetIntakePos();
        }

        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            mTotalElapsedFrames += elapsedFrames;

            switch (mSubState)
            {
                case THDeathSubState.SWARM_EMERGES:
                    {
                        // Over 60 frames the pull toward the source drops from 1 to 0 while the
                        // buzz rises from 0 to 0.5; after 30 frames both are 0.5 and 0.25.
                        mFrameCount -= elapsedFrames;
                        float mix = Math.Max(mFrameCount / SWARM_EMERGE_DURATION, 0.0f);
                        mSwarmPlugin.SetLerpToSourceAmount(mix, 0.5f);
                        float lerp = 1.0f - Math.Max(mFrameCount / SWARM_EMERGE_DURATION, 0.0f);
                        mSoundEffect.SetVolume(lerp * 0.5f);

                        if (mFrameCount <= 0)
                        {
                            mFrameCount = SWARM_SWIRL_DURATION;
                            mSubState = THDeathSubState.SWARM_SWIRLS;
                        }
                        break;
                    }

                case THDeathSubState.SWARM_SWIRLS:
                    {
                        mFrameCount -= elapsedFrames;

                        if (mFrameCount <= 0)
                        {
                            DalviLin.mGame.mAudio.mNanogateLeaveSound.Play();
                            mFrameCount = SWARM_LEAVE_DURATION;
                            mSubState = THDeathSubState.SWARM_LEAVES;
                        }
                        break;
                    }

                case THDeathSubState.SWARM_LEAVES:
                    {
                        // The buzz fades from 0.5 back to 0 across the leave duration.
                        mFrameCount -= elapsedFrames;
                        float lerp = Math.Max(mFrameCount / SWARM_LEAVE_DURATION, 0.0f);
                        mSoundEffect.SetVolume(lerp * 0.5f);

                        Vector2 target = ComputeSwarmDestPos();
                        Vector2 dir = target - mSwarmBounds.Center;
                        float dist = dir.Length();
                        dir /= dist;

                        mSwarmTargetSpeed += TARGET_ACCELERATION * elapsedFrames;

                        if (mSwarmTargetSpeed > TARGET_MAX_SPEED)
                        {
                            mSwarmTargetSpeed = TARGET_MAX_SPEED;
                        }

                        mSwarmDistanceCovered += (mSwarmTargetSpeed * elapsedFrames);

                        // Capping at the full distance makes swarmLerp reach exactly 1 on arrival;
                        // for example, at 100 pixels away and 60 covered, the swarm is pulled 0.6
                        // of the way.
                        if (mSwarmDistanceCovered > dist)
                        {
                            mSwarmDistanceCovered = dist;
                        }

                        Vector2 swarmTarget = (mSwarmBounds.Center + (dir * mSwarmDistanceCovered));
                        float swarmLerp = mSwarmDistanceCovered / dist;

                        mSwarmPlugin.SetTargetPosition(swarmTarget);
                        mSwarmPlugin.SetLerpToTargetAmount(swarmLerp, 0.5f);
                        Vector2 soundPos = Vector2.Lerp(mSwarmBounds.Center, swarmTarget, swarmLerp);
                        mSoundEffect.SetPosition(soundPos);

                        // The leave phase ends at whichever comes first, the 90-frame timeout or
                        // arrival at the intake.
                        if (mFrameCount <= 0 || swarmLerp >= 1.0f)
                        {
                            mSubState = THDeathSubState.SPAWN_FROM_SAVESTATION;
                        }

                        break;
                    }

                // Runs once: the state ends on the same frame, after the swarm is cleared and the
                // character is respawned at the save station's bottom centre.
                case THDeathSubState.SPAWN_FROM_SAVESTATION:
                    {
                        mSwarm.Clear();
                        mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);
                        mSoundEffect.FadeOut();

                        RectangleF rect = mSaveStation.GetWorldCollisionBounds().CreateBoundingRect();
                        Vector2 pos = rect.GetBottomCenter();
                        mCharacter.SetPosition(pos);
                        mCharacter.Spawn();
                        
                        return false;
                    }
            }
            return true;
        }

        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            THCamera camera = DalviLin.GetGameplay().GetCamera();
            mCharacter.Draw(spriteBatch, camera, DalviLin.GetGameplay().GetIndraEffect());
            return base.Draw(spriteBatch);
        }
    }
}
