/*
 * Runs a scripted in-game sequence, one substate per frame, in which a laser extends from the top
 * to the bottom of the "GateBreakerRegion", widens, and later fades while the power switch turns
 * off. The constructor decides whether the longer version runs: the key is not yet completed in
 * the save and Indra's collision centre lies inside the region. In that case Indra is swapped for
 * a possessed NPC at the same spot, and a screen distortion and camera shake ramp up and back
 * down. After a pause, a stand-up animation and a dialogue, a swarm rises from that NPC and
 * travels along the nearest room path, destroying tiles, before a second dialogue. The hero stays
 * paused from construction until the final substate, which unpauses it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System;
using System.Linq;

namespace WelveRex
{
    class THGateBreakerState : DalviLinState
    {
        /// <summary>
        /// Every duration here is a frame count, because Update adds elapsedFrames to the counters
        /// and compares against these values.
        /// </summary>
        protected float LASER_EXTEND_FRAMES = 10.0f;
        protected float LASER_EXPAND_FRAMES = 30.0f;
        protected float LASER_FADE_FRAMES = 60.0f;
        protected float PAUSE1_FRAMES = 1.0f;
        protected float PAUSE2_FRAMES = 60.0f;

        /// <summary>
        /// Break-in counts up to 180 frames while distortion and shake grow; break-out counts down
        /// from 120 frames while they shrink.
        /// </summary>
        protected float BREAK_IN_DURATION = 180.0f;
        protected float BREAK_OUT_DURATION = 120.0f;

        protected float SWARM_EMERGE_FRAMES = 30.0f;

        protected float DISTORTION_STRENGTH = 1.0f;

        /// <summary>
        /// The laser width is interpolated between these two values during LASER_EXPAND.
        /// </summary>
        protected float LASER_START_WIDTH = 4.0f;
        protected float LASER_END_WIDTH = 32.0f;

        /// <summary>
        /// Used both as the swarm plugin's maximum radius and as the radius of the tile-damage
        /// circle while the swarm travels.
        /// </summary>
        protected float SWARM_RADIUS = 24.0f;

        /// <summary>
        /// The lag stays at zero while the swarm emerges and is set to this value only when the
        /// swarm starts moving along the path.
        /// </summary>
        protected float LAG_FRAMES = 10.0f;

        protected THRoom mSourceRoom;

        protected THHero mHero;
        protected THIndra mIndra;

        /// <summary>
        /// Counts up during LASER_BEGIN_FIRE and LASER_EXPAND, then is reset to LASER_FADE_FRAMES
        /// and counts down during LASER_FADE.
        /// </summary>
        protected float mLaserFrames = 0.0f;
        /// <summary>
        /// Counts up during GATE_BREAK_IN, then is reloaded with BREAK_OUT_DURATION and counts down
        /// during GATE_BREAK_OUT.
        /// </summary>
        protected float mGateBreakFrameCount = 0.0f;
        protected float mPauseFrameCount = 0.0f;
        protected float mSwarmFrames = 0.0f;

        /// <summary>
        /// Update moves through these in declaration order on the full path. The short path jumps
        /// from PAUSE1 to LASER_FADE and then to RESUME_PLAY.
        /// </summary>
        private enum THGateBreakerSubstate
        {
            LASER_BEGIN_FIRE,
            LASER_EXPAND,
            PAUSE1,

            GATE_BREAK_IN,
            GATE_BREAK_OUT,

            LASER_FADE,
            PAUSE2,
            STAND_UP,
            DIALOGUE,

            SWARM_EMERGES,
            SWARM_LEAVES,

            DIALOGUE2,

            RESUME_PLAY,
        }
        private THGateBreakerSubstate mSubState;

        /// <summary>
        /// The same key is checked in the save to choose the full path and is also the cutscene
        /// created after the stand-up animation.
        /// </summary>
        protected string mDialogueKey = "DLG_GateBreaker";

        /// <summary>
        /// Both sounds are created only on the full path and are played only from full-path
        /// substates.
        /// </summary>
        protected THSoundEffect mRumbleSound;
        protected THSoundEffect mGateBreakerSound;

        protected THCutsceneState mDialogue;

        protected THGateBreakerSwitch mSwitch;
        protected THGateBreaker mGateBreaker;

        protected THLaser mLaser;
        protected RectangleF mBounds;

        protected THIndraPossessed mIndraPossessed;
        protected THNanoSwarm mSwarm;

        /// <summary>
        /// The swarm position is moved by this code and pushed to the plugin every frame, rather
        /// than being read back from the swarm.
        /// </summary>
        protected Vector2 mSwarmCenter;
        protected Vector2 mSwarmVelocity;

        protected THCloudSwarmPlugin mSwarmPlugin;
        protected THWeapon mTileDestroyerWeapon;

        /// <summary>
        /// Filled by GetNearestPathObject when emergence ends; mNextIndex is the vertex the swarm
        /// is heading to next.
        /// </summary>
        protected THMapObject mPathObject;
        protected int mNextIndex;
        /// <summary>
        /// Units moved per frame, and also the snap distance to a path vertex.
        /// </summary>
        protected float SPEED = 2.0f;

        /// <summary>
        /// Kept from the previous segment when the swarm snaps onto a vertex, so movement continues
        /// in the old direction on that frame.
        /// </summary>
        protected Vector2 mCurrentDirection;

        /// <summary>
        /// Set only in the constructor. Every possessed-NPC, swarm and sound field below is
        /// assigned only when this is true.
        /// </summary>
        bool mDoFullEffect = false;

        public THGateBreakerState(ContentManager content)
        {
            // The laser's reach and the Indra test both use the bounding rectangle of the region's
            // shape.
            var genericRegion = DalviLin.GetGameplay().GetCurrentTileMapGroup().GetGenericRegion("GateBreakerRegion");
            mBounds = genericRegion.GetBounds().CreateBoundingRect();
            
            mSourceRoom = DalviLin.GetGameplay().GetCurrentRoom();
            mHero = DalviLin.GetGameplay().GetHero();
            mIndra = DalviLin.GetGameplay().GetIndra();
            mSwitch = (THGateBreakerSwitch)mSourceRoom.GetNPC("GateBreakerPower");
            mGateBreaker = (THGateBreaker)mSourceRoom.GetNPC("GateBreaker");

            // Starts at full brightness; LASER_FADE later lowers it to zero.
            mGateBreaker.SetLaserBrightness(1.0f);

            mLaser = mGateBreaker.GetLaser();
            mLaser.SetWidth(LASER_START_WIDTH);

            // The laser end position is not set here; it is first set on the first Update frame.
            mSubState = THGateBreakerSubstate.LASER_BEGIN_FIRE;

            mHero.SetPaused(true);

            // Both conditions are needed: a completed dialogue or an Indra outside the region
            // gives the short laser-only path.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted(mDialogueKey) == false && mBounds.Contains(mIndra.GetWorldCollisionBounds().mCenter))
            {
                mIndra.SetVisible(false);

                // The possessed NPC is created at Indra's position and added to the current room,
                // while the real Indra is hidden instead of removed.
                mIndraPossessed = (THIndraPossessed)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "IndraPossessed", mIndra.GetPosition(), false, false);
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mIndraPossessed);
                mSwarm = mIndraPossessed.GetSwarm();

                mTileDestroyerWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("IndraPossessedTileDestroyer");

                mDoFullEffect = true;

                mGateBreakerSound = DalviLin.mGame.mAudio.CreateSoundEffect("GateBreaker", 1);

                mRumbleSound = DalviLin.mGame.mAudio.CreateSoundEffect("BreachTransitionRumble", 1);

                // The song fades out only on the full path; the short path leaves music untouched.
                DalviLin.mGame.mAudio.FadeOutSong(30.0f);
            }
        }

        public override void Initialize()
        {
            // Repeats the hero pause from the constructor; both the pause and the hidden button
            // prompt are undone in RESUME_PLAY.
            mHero.SetPaused(true);
            DalviLin.GetGameplay().GetButtonPrompt().SetVisible(false);
            base.Initialize();
        }

        /// <summary>
        /// Called once, when the dialogue substate ends. It starts the swarm sounds, spawns the
        /// swarm and attaches a plugin positioned at the possessed NPC's hurt-bounds centre, then
        /// hides that NPC so only the swarm stays visible.
        /// </summary>
        private void BeginSwarmRise()
        {
            // Volume starts at zero so SWARM_EMERGES can ramp it up to 0.5 over the emergence
            // frames.
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0.0f);
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetPitch(1.0f);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Play();
            DalviLin.mGame.mAudio.mInsectBuzzSound.Resume();
            DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();

            mSwarm.Spawn();

            mSwarmCenter = mIndraPossessed.GetWorldHurtBounds().mCenter;
            mSwarmPlugin = new THCloudSwarmPlugin(mSwarm, 90.0f, 0.75f);
            mSwarmPlugin.SetSpawnPosition(mIndraPossessed.GetPosition());
            mSwarmPlugin.SetPosition(mSwarmCenter);
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetPosition(mSwarmCenter);
            mSwarmPlugin.SetMaxRadius(SWARM_RADIUS);
            mSwarmPlugin.SetMinRadius(2.0f);
            // The first argument starts at 1.0 and is lowered to 0 during SWARM_EMERGES.
            mSwarmPlugin.SetLerpToSourceAmount(1.0f, 0.5f);

            // Lag starts at zero during emergence and is raised to LAG_FRAMES when the swarm
            // begins to travel.
            mSwarmPlugin.SetLagFrames(0.0f);

            // The plugin acts on the swarm's buffer only while registered; SwarmFinish removes it
            // again.
            mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);

            Microsoft.Xna.Framework.Graphics.Effect effect = DalviLin.GetGameplay().GetIndraEffect();

            // All swarm colour amounts are set to zero here.
            THGraphics.SetEffectParameter(effect, "SwarmStartColor", (Color.White).ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", 0.0f);
            THGraphics.SetEffectParameter(effect, "SwarmEndColor", (Color.White).ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", (0.0f));

            mIndraPossessed.SetVisible(false);
        }

        /// <summary>
        /// Ends the swarm at the last path vertex: particles are cleared, the plugin is
        /// unregistered and the buzz fades.
        /// </summary>
        private void SwarmFinish()
        {
            mSwarm.Clear();
            mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);
            DalviLin.mGame.mAudio.mInsectBuzzSound.FadeOut();
        }

        /// <summary>
        /// Advances one substate step per call. Every substate returns true except RESUME_PLAY,
        /// which returns false after unpausing the hero and showing the button prompt again.
        /// </summary>
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            switch(mSubState)
            {
                case THGateBreakerSubstate.LASER_BEGIN_FIRE:
                    {
                        mLaserFrames += elapsedFrames;
                        // For example, after 5 of 10 frames percent is 0.5, so the laser end sits
                        // halfway between the region's top centre and bottom centre; the clamp
                        // keeps overshoot frames at the bottom.
                        float percent = mLaserFrames / LASER_EXTEND_FRAMES;
                        percent = Math.Min(percent, 1.0f);
                        var endPosition = Vector2.Lerp(mBounds.GetTopCenter(), mBounds.GetBottomCenter(), percent);
                        mLaser.SetEndPos(endPosition);

                        if (mLaserFrames >= LASER_EXTEND_FRAMES)
                        {
                            mSubState = THGateBreakerSubstate.LASER_EXPAND;
                            mLaserFrames = 0.0f;
                        }
                    }
                    break;

                case THGateBreakerSubstate.LASER_EXPAND:
                    {
                        mLaserFrames += elapsedFrames;
                        // For example, at 15 of 30 frames the width is 4 + (32 - 4) × 0.5 = 18.
                        float percent = mLaserFrames / LASER_EXPAND_FRAMES;
                        percent = Math.Min(percent, 1.0f);
                        float width = MathHelper.Lerp(LASER_START_WIDTH, LASER_END_WIDTH, percent);

                        mLaser.SetWidth(width);

                        if (mLaserFrames >= LASER_EXPAND_FRAMES)
                        {
                            mSubState = THGateBreakerSubstate.PAUSE1;
                            mPauseFrameCount = 0.0f;
                        }
                    }
                    break;

                case THGateBreakerSubstate.PAUSE1:
                    {
                        mPauseFrameCount += elapsedFrames;

                        if (mPauseFrameCount >= PAUSE1_FRAMES)
                        {
                            // Only the full path starts the shake and sounds; the short path
                            // preloads the fade counter and skips both break phases.
                            if (mDoFullEffect)
                            {
                                mSubState = THGateBreakerSubstate.GATE_BREAK_IN;
                                DalviLin.GetGameplay().GetCamera().StartShake(3.0f, 0.0f, -1.0f);
                                mRumbleSound.Play();
                                mGateBreakerSound.Play();
                            }
                            else
                            {
                                mLaserFrames = LASER_FADE_FRAMES;
                                mSubState = THGateBreakerSubstate.LASER_FADE;
                            }
                        }
                    }
                    break;

                case THGateBreakerSubstate.GATE_BREAK_IN:
                    {
                        mGateBreakFrameCount += elapsedFrames;

                        // Distortion strength and shake amplitude rise together; for example, at
                        // 90 of 180 frames the strength is 0.5 and the amplitude is 1.5.
                        float percent = mGateBreakFrameCount / BREAK_IN_DURATION;
                        percent = Math.Min(percent, 1.0f);

                        DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(3.0f * percent);

                        float strength = 0.0f;
                        strength = MathHelper.Lerp(0.0f, 1.0f, percent);
                        DalviLin.mGraphics.SetGateBreakerEffectStrength(strength);
                        
                        if (mGateBreakFrameCount >= BREAK_IN_DURATION)
                        {
                            // The counter is reloaded rather than reset, so break-out can count
                            // down to zero and use counter / duration as a falling fraction.
                            mGateBreakFrameCount = BREAK_OUT_DURATION;
                            mSubState = THGateBreakerSubstate.GATE_BREAK_OUT;
                        }
                    }
                    break;

                case THGateBreakerSubstate.GATE_BREAK_OUT:
                    {
                        mGateBreakFrameCount -= elapsedFrames;

                        if (mGateBreakFrameCount > 0.0f)
                        {
                            // This fraction falls from 1 toward 0. Once the counter reaches zero
                            // or less, the else branch sets the strength to exactly zero and stops
                            // the shake.
                            float percent = mGateBreakFrameCount / BREAK_OUT_DURATION;

                            float strength = 0.0f;
                            strength = MathHelper.Lerp(0.0f, 1.0f, percent);
                            DalviLin.mGraphics.SetGateBreakerEffectStrength(strength);

                            DalviLin.GetGameplay().GetCamera().SetShakeAmplitude(3.0f * percent);
                        }
                        else
                        {
                            DalviLin.mGraphics.SetGateBreakerEffectStrength(0.0f);
                            DalviLin.GetGameplay().GetCamera().EndShake();

                            mRumbleSound.Stop();

                            // The fade runs backwards from the full duration, so brightness goes
                            // from 1 to 0.
                            mLaserFrames = LASER_FADE_FRAMES;
                            mSubState = THGateBreakerSubstate.LASER_FADE;
                        }
                    }
                    break;

                case THGateBreakerSubstate.LASER_FADE:
                    {
                        mLaserFrames -= elapsedFrames;
                        if (mLaserFrames > 0.0f)
                        {
                            // For example, 30 frames left of 60 gives brightness 0.5.
                            float percent = mLaserFrames / LASER_FADE_FRAMES;
                            mGateBreaker.SetLaserBrightness(percent);
                        }
                        else
                        {
                            mGateBreaker.SetLaserBrightness(0.0f);
                            // Switch-off and its sound happen on both paths, once the laser is
                            // fully dark.
                            mSwitch.SetOnOff(false);
                            mSwitch.PlayAdditionalSound("PowerLever", mSwitch.GetPosition(), 1.0f);
                            
                            if (mDoFullEffect)
                            {
                                mPauseFrameCount = 0.0f;
                                mSubState = THGateBreakerSubstate.PAUSE2;
                            }
                            else
                            {
                                mSubState = THGateBreakerSubstate.RESUME_PLAY;
                            }
                        }
                    }
                    break;

                case THGateBreakerSubstate.PAUSE2:
                    {
                           // After the 60-frame pause, the key point is recorded and inventory,
                           // HUD selection and the possessed NPC's stand-up animation are
                           // refreshed before STAND_UP waits for that animation.
                           mPauseFrameCount += elapsedFrames;
                           if (mPauseFrameCount >= PAUSE2_FRAMES)
                           {
                               DalviLin.mGame.GetCurrentSave().AddKeyPoint("GateBreaker");
                               mHero.GetSaveData().RebuildInventory();
                               mHero.RebuildInventory();
                               DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();
                               mIndraPossessed.GetSprite().SetPaused(false);
                               mIndraPossessed.GetSprite().PlayAnimation("FromConcentrateCrouching", true);
                               mSubState = THGateBreakerSubstate.STAND_UP;
                           }
                    }
                    break;

                case THGateBreakerSubstate.STAND_UP:
                    {
                        // Waits for the non-looping stand-up animation to finish before starting
                        // the dialogue.
                        if (mIndraPossessed.GetSprite().IsFinished())
                        {
                            mIndraPossessed.GetSprite().PlayAnimation("Idle", true);
                            mSubState = THGateBreakerSubstate.DIALOGUE;

                            mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(mDialogueKey, DalviLin.GetGameplay().GetContent(), null);
                            // If the factory returns null, DIALOGUE sees a null mDialogue and
                            // moves on immediately.
                            if (mDialogue != null)
                            {
                                DalviLin.mGame.AddUIState(mDialogue);
                            }
                        }
                    }
                    break;

                case THGateBreakerSubstate.DIALOGUE:
                    {
                        // This substate's only exit starts the swarm, so BeginSwarmRise runs
                        // exactly once.
                        if (mDialogue == null || mDialogue.IsFinished())
                        {
                            mSwarmFrames = 0.0f;
                            mSubState = THGateBreakerSubstate.SWARM_EMERGES;
                            BeginSwarmRise();
                        }
                    }
                    break;

                case THGateBreakerSubstate.SWARM_EMERGES:
                    {
                        mSwarmFrames += elapsedFrames;
                        float percent = mSwarmFrames / SWARM_EMERGE_FRAMES;
                        percent = Math.Min(percent, 1.0f);

                        // For example, at 15 of 30 frames the source lerp is 0.5 and the buzz
                        // volume is 0.25.
                        mSwarmPlugin.SetLerpToSourceAmount(1.0f - percent, 0.5f);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(percent * 0.5f);

                        if (mSwarmFrames >= SWARM_EMERGE_FRAMES)
                        {
                            mSwarmFrames = 0.0f;

                            mSwarmPlugin.SetLagFrames(LAG_FRAMES);

                            mCurrentDirection = Vector2.UnitX;
                            mSwarmVelocity = Vector2.Zero;

                            // Picks the path and the starting vertex nearest the swarm centre;
                            // SWARM_LEAVES reads both from the next frame on.
                            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(mSwarmCenter, out mPathObject, out mNextIndex);
                            mSubState = THGateBreakerSubstate.SWARM_LEAVES;
                        }
                    }
                    break;

                case THGateBreakerSubstate.SWARM_LEAVES:
                    {
                        // Follows the path vertex by vertex. Within SPEED of the target it snaps
                        // there and advances the index; otherwise it aims along the normalised
                        // difference. Either way it then moves SPEED × elapsedFrames and damages
                        // tiles under the swarm.
                        Vector2 targetPosition = mPathObject.mVertices[mNextIndex];
                        Vector2 difference = targetPosition - mSwarmCenter;
                        float length = difference.Length();
                        // For example, from (0,0) toward (10,0) the length is 10, so the direction
                        // becomes (1,0) and one frame moves the centre to (2,0).
                        if (length <= SPEED)
                        {
                            mSwarmCenter = targetPosition;
                            mNextIndex++;
                            // Past the last vertex the swarm is finished and the second dialogue
                            // is queued.
                            if (mNextIndex >= mPathObject.mVertices.Length)
                            {
                                SwarmFinish();

                                mDialogue = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_GateBreaker2", DalviLin.GetGameplay().GetContent(), null);
                                if (mDialogue != null)
                                {
                                    DalviLin.mGame.AddUIState(mDialogue);
                                }

                                mSubState = THGateBreakerSubstate.DIALOGUE2;

                                // This leaves the switch, so no further movement or tile damage
                                // happens once the path is done.
                                break;
                            }
                        }
                        else
                        {
                            mCurrentDirection = difference / length;
                        }
                                        
                        mSwarmVelocity = mCurrentDirection * SPEED;
                        mSwarmCenter += mSwarmVelocity * elapsedFrames;
                        mSwarmPlugin.SetPosition(mSwarmCenter);

                        {
                            // A circle of SWARM_RADIUS around the current centre is damaged every
                            // travelling frame.
                            THCollidable centeredCollidable = new THCollidable(mSwarmCenter, SWARM_RADIUS);
                            mTileDestroyerWeapon.DamageTilesInBounds(centeredCollidable);
                        }
                    }
                    break;

                case THGateBreakerSubstate.DIALOGUE2:
                    {
                        // A null dialogue from the factory is treated as already finished.
                        if (mDialogue == null || mDialogue.IsFinished())
                        {
                            mSubState = THGateBreakerSubstate.RESUME_PLAY;
                        }
                    }
                    break;

                case THGateBreakerSubstate.RESUME_PLAY:
                    {
                        mHero.SetPaused(false);
                        DalviLin.GetGameplay().GetButtonPrompt().SetVisible(true);
                        return false;
                    }

            }

            // Every substate other than RESUME_PLAY keeps the state running.
            return true;
        }

        public override Microsoft.Xna.Framework.Graphics.RenderTarget2D Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            return base.Draw(spriteBatch);
        }
    }
}
