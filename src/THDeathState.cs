/*
 * Runs a character's death and respawn as a frame-driven sequence of sub-states. Initialize picks
 * the destination layer and room. It decides whether the room changes and whether music is muted,
 * pauses the source room and starts the nanite swarm, or first a fade to black. Each Update then
 * advances mSubState: the swarm gathers on the body, swirls, and flies toward a point that
 * ComputeSwarmDestPos recomputes every frame, while the layer dims or the camera follows it.
 * Finally the character is placed at a save point behind a load UI state, or, for a drone trapped
 * away from the Outside layer, control returns to Indra. mFrameCount is the single timer all
 * phases share, reset at each transition.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    /// <summary>
    /// Death logic, handling the where and what of death and respawning.
    /// </summary>
    class THDeathState : DalviLinState
    {
        /// <summary>
        /// Phases of the sequence. They run as FADE_OUT (only when the room change action asks for
        /// it), SWARM_EMERGES, SWARM_SWIRLS, SWARM_LEAVES, then SPAWN_FROM_SAVESTATION, which
        /// either ends the state or moves on to FADE_IN_TO_INDRA, so the declaration order is not
        /// the run order for the last two.
        /// </summary>
        enum THDeathSubState
        {
            FADE_OUT,
            SWARM_EMERGES,
            SWARM_SWIRLS,
            SWARM_LEAVES,
            FADE_IN_TO_INDRA,
            SPAWN_FROM_SAVESTATION,
        };

        /// <summary>
        /// How screen and camera behave around a death. STAY_IN_ROOM is chosen when the destination
        /// is the room already shown: no fade, and the camera tracks the departing swarm.
        /// FADE_TO_BLACK_DURING_SWARM_LEAVE dims the source layer while the swarm flies off.
        /// FADE_TO_BLACK_BEFORE_SWARM_SWIRL makes Initialize start in FADE_OUT and raise the swarm
        /// only once the layer is black.
        /// </summary>
        enum THRoomChangeAction
        {
            FADE_TO_BLACK_BEFORE_SWARM_SWIRL,
            FADE_TO_BLACK_DURING_SWARM_LEAVE,
            STAY_IN_ROOM,
        };

        /// <summary>
        /// Phase lengths in frames, compared against the elapsedFrames passed to Update.
        /// FADE_OUT_DURATION also scales the brightness in SWARM_LEAVES, where the timer starts at
        /// SWARM_LEAVE_DURATION, the same 90, so that ratio begins at 1.
        /// </summary>
        const float FADE_IN_DURATION = 90;
        const float FADE_OUT_DURATION = 90;
        const float SWARM_EMERGE_DURATION = 30;
        const float SWARM_SWIRL_DURATION = 15;
        const float SWARM_LEAVE_DURATION = 90;
        /// <summary>
        /// Per-frame speed gain and speed cap of the swarm's target point in SWARM_LEAVES; both are
        /// halved in a room where IsIndraApocalypse is true. At 0.5 per frame the cap of 8 is
        /// reached after 16 frames, or the halved cap of 4 after the same 16 frames at 0.25.
        /// </summary>
        const float TARGET_ACCELERATION = 0.5f;
        const float TARGET_MAX_SPEED = 8;
        /// <summary>
        /// Distance from Indra inside which foe NPCs other than bosses are killed when she is
        /// reloaded after the drone's death.
        /// </summary>
        const float NPC_KILL_RADIUS = 240f;

        /// <summary>
        /// Swarm box sizes and offsets; Initialize combines them so that in both of its branches
        /// the box is centered on the character's hurt-bounds center.
        /// </summary>
        internal const float HUMAN_SWARM_WIDTH = 64f;
        internal const float HUMAN_SWARM_HEIGHT = 48f;
        internal const float HUMAN_SWARM_TOP = 24f;

        internal const float DRONE_SWARM_WIDTH = 48;
        internal const float DRONE_SWARM_HEIGHT = 32f;
        internal const float DRONE_SWARM_TOP = 16f;

        private THHero mCharacter;
        /// <summary>
        /// Box the swarm gathers in. Its center is where the flight in SWARM_LEAVES starts, where
        /// the buzz sound starts and an end of the ray in ComputeSwarmDestPos, and its width sets
        /// the swirl radii.
        /// </summary>
        private RectangleF mSwarmBounds;
        private THNanoSwarm mSwarm;
        private THSphericalSwarmPlugin mSwarmPlugin;
        private THRoom mSourceRoom;
        private THDeathSubState mSubState;
        /// <summary>
        /// Phase timer: counts up in FADE_OUT and FADE_IN_TO_INDRA and counts down from the phase
        /// duration in the three swarm phases.
        /// </summary>
        private float mFrameCount;
        private float mTotalElapsedFrames;
        /// <summary>
        /// Current speed and distance travelled by the swarm target in SWARM_LEAVES. Both start at
        /// zero and only grow, and the distance is clamped to the full length to the destination.
        /// </summary>
        private float mSwarmTargetSpeed;
        private THRoomChangeAction mRoomChangeAction;
        private float mSwarmDistanceCovered;
        /// <summary>
        /// False only when staying in the room, so the final step does not black out a room that
        /// stays in play.
        /// </summary>
        private bool mDoFade;

        /// <summary>
        /// Where the character died, read in Initialize and compared with the destination to choose
        /// STAY_IN_ROOM.
        /// </summary>
        private string mCurrentRoomName;
        private string mCurrentWorldName;
        private THWorldLayerType mCurrentWorldType;

        /// <summary>
        /// Where the character reappears. mDestWorldType also selects the save room, save point and
        /// save position read from the save data.
        /// </summary>
        private string mDestRoomName;
        private string mDestWorldName;
        private THWorldLayerType mDestWorldType;

        /// <summary>
        /// When false, music is muted on a room change and the load state receives !mFastTraveling.
        /// </summary>
        private bool mFastTraveling;

        //====================================================================================================
        //====================================================================================================
        public THDeathState(THRoom sourceRoom, THHero character, bool fastTraveling = true)
        {
            // Only stores the arguments; all reads of game state and all side effects wait for
            // Initialize.
            mSourceRoom = sourceRoom;
            mCharacter = character;
            mFastTraveling = fastTraveling;
        }

        //====================================================================================================
        //====================================================================================================
        public override void Initialize()
        {
            // The swarm box is built around the center of the character's hurt bounds in world
            // coordinates.
            RectangleF characterHitBounds = mCharacter.GetWorldHurtBounds().CreateBoundingRect();
            // THIndra gets the larger box. For a hurt-bounds center of (100, 200) the box is at
            // (68, 176), 64 by 48; otherwise it is at (76, 184), 48 by 32. Both have center (100,
            // 200).
            if (mCharacter is THIndra)
            {
                mSwarmBounds = new RectangleF(characterHitBounds.Center.X - DRONE_SWARM_HEIGHT,
                    characterHitBounds.Center.Y - HUMAN_SWARM_TOP,
                    HUMAN_SWARM_WIDTH, DRONE_SWARM_WIDTH);
            }
            else
            {
                mSwarmBounds = new RectangleF(characterHitBounds.Center.X - HUMAN_SWARM_TOP,
                    characterHitBounds.Center.Y - DRONE_SWARM_TOP,
                    DRONE_SWARM_WIDTH, DRONE_SWARM_HEIGHT);
            }

            // Default: dim the source layer while the swarm leaves. The later branches keep this
            // value or replace it with STAY_IN_ROOM.
            mRoomChangeAction = THRoomChangeAction.FADE_TO_BLACK_DURING_SWARM_LEAVE;
            mDoFade = true;

            THSaveData save = DalviLin.mGame.GetCurrentSave();

            mCurrentRoomName = mCharacter.GetCurrentRoomName();
            mCurrentWorldName = mCharacter.GetCurrentWorldName();
            mCurrentWorldType = mCharacter.GetCurrentWorldType();

            // Dying on the Inside layer always respawns on the Outside layer; any other layer
            // keeps its own type.
            if (mCurrentWorldType == THWorldLayerType.Inside)
            {
                mDestWorldType = THWorldLayerType.Outside;
            }
            else
            {
                mDestWorldType = mCurrentWorldType;
            }

            // The final battle overrides the save room with a fixed room name; otherwise the save
            // room stored for the destination layer type is used. The world name is then the layer
            // type's enum name.
            if (DalviLin.GetGameplay().GetIsFinalBattle())
            {
                mDestRoomName = "MeridianPortal";
            }
            else
            {
                mDestRoomName = save.GetSaveRoom(mDestWorldType);
            }
            mDestWorldName = mDestWorldType.ToString();

            // If the drone dies when Indra is not dead, Indra will warp out from where the drone died
            if (mCharacter == DalviLin.GetGameplay().GetDrone())
            {
                // The camera is detached on every drone death, whatever destination follows.
                DalviLin.GetGameplay().GetCamera().Detach();

                // Only a save that is TRAPPED_AS_DRONE, away from the Outside layer, sends the
                // drone to Indra's current room and layer. Otherwise the drone keeps the save room
                // chosen above.
                if ((save.GetAvatarState() == THAvatarState.TRAPPED_AS_DRONE) &&
                    (DalviLin.GetGameplay().GetCurrentWorldLayerType() != THWorldLayerType.Outside))
                {
                    mDestRoomName = DalviLin.GetGameplay().GetIndra().GetCurrentRoomName();
                    mDestWorldName = DalviLin.GetGameplay().GetIndra().GetCurrentWorldName();
                    mDestWorldType = DalviLin.GetGameplay().GetIndra().GetCurrentWorldType();
                    mRoomChangeAction = THRoomChangeAction.FADE_TO_BLACK_DURING_SWARM_LEAVE;
                }
            }
            else
            {
                mRoomChangeAction = THRoomChangeAction.FADE_TO_BLACK_DURING_SWARM_LEAVE;
            }

            // Both the room name and the layer type must match, so a same-named room on another
            // layer still counts as a room change. Staying detaches the camera, which SWARM_SWIRLS
            // later gives smoothing, and turns off the final blackout.
            if ((mCurrentRoomName == mDestRoomName) &&
                (mCurrentWorldType == mDestWorldType))
            {
                mRoomChangeAction = THRoomChangeAction.STAY_IN_ROOM;
                DalviLin.GetGameplay().GetCamera().Detach();
                mDoFade = false;
            }
            else
            {
                // Note we need to know what the destination world is, so this goes after the check for the indra/drone interaction above.
                bool mute = !mFastTraveling;
                // Music stays up for a drone heading back to Indra, even when not fast traveling.
                // Any mute lasts until the respawn step sets the volume back to 1.
                if ((save.GetAvatarState() == THAvatarState.TRAPPED_AS_DRONE) &&
                    (DalviLin.GetGameplay().GetCurrentWorldLayerType() != THWorldLayerType.Outside))
                {
                    mute = false;
                }
                if (mute)
                {
                    DalviLin.mGame.mAudio.SetMusicVolume(0);
                }
            }

            // The source room is told of the death and fully paused before any animation starts;
            // only the STAY_IN_ROOM paths unpause it.
            mSourceRoom.OnHeroDied();
            mSourceRoom.SetFullyPaused(true);

            // Now set up the fade / death animation based on the previous computations and determinations
            if (mRoomChangeAction == THRoomChangeAction.FADE_TO_BLACK_BEFORE_SWARM_SWIRL)
            {
                // The fade starts from full brightness, and mFrameCount is still zero here, so
                // FADE_OUT counts up from 0.
                mSubState = THDeathState.THDeathSubState.FADE_OUT;
                mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1);
            }
            else
            {
                // Otherwise the swarm rises at once; BeginSwarmRise also sets mFrameCount for
                // SWARM_EMERGES.
                BeginSwarmRise();
                mSubState = THDeathState.THDeathSubState.SWARM_EMERGES;
            }

            base.Initialize();

        } // Initialize()

        //====================================================================================================
        //====================================================================================================
        private void BeginSwarmRise()
        {
            // Replaces the visible character with its swarm. Called from Initialize or at the end
            // of FADE_OUT, so mSwarmBounds must already be set.
            DalviLin.mGame.mAudio.mNanogateSwirlSound.Play();
            mSwarm = mCharacter.GetSpawnSwarm();
            mSwarm.Spawn();
            mSwarmPlugin = new THSphericalSwarmPlugin(mSwarm, 90, 0.75f);
            mSwarmPlugin.SetSpawnPosition(mCharacter.GetPosition());
            mSwarmPlugin.SetPosition(mSwarmBounds.Center);
            // Radii follow the box width: for a 64-wide box the maximum radius is 32 and the
            // minimum 25.6.
            mSwarmPlugin.SetMaxRadius(mSwarmBounds.Width * 0.5f);
            mSwarmPlugin.SetMinRadius(mSwarmBounds.Width * 0.4f);
            // The source lerp starts at 1, and SWARM_EMERGES lowers it to 0 over
            // SWARM_EMERGE_DURATION.
            mSwarmPlugin.SetLerpToSourceAmount(1, 0.5f);
            // The buzz starts silent at the box center. SWARM_EMERGES raises it to 0.5, and
            // SWARM_LEAVES moves it and lowers it again.
            DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(0);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Play(mSwarmBounds.Center);
            DalviLin.mGame.mAudio.mInsectBuzzSound.Resume();
            // Registered as a pre-update plugin on the swarm's buffer; SPAWN_FROM_SAVESTATION
            // removes it and clears the swarm.
            mSwarm.GetBuffer().AddPreUpdatePlugin(mSwarmPlugin);

            Effect effect = DalviLin.GetGameplay().GetIndraEffect();

            // Both tint amounts on the shared Indra effect are zeroed, so the white start and end
            // colors carry no weight.
            THGraphics.SetEffectParameter(effect, "SwarmStartColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmStartColorAmount", 0f);

            THGraphics.SetEffectParameter(effect, "SwarmEndColor", Color.White.ToVector4());
            THGraphics.SetEffectParameter(effect, "SwarmEndColorAmount", 0f);

            // Countdown for SWARM_EMERGES.
            mFrameCount = THDeathState.SWARM_EMERGE_DURATION;

            // The character stays hidden for the rest of the sequence while its swarm stands in
            // for it.
            mCharacter.SetVisible(false);
        }

        //====================================================================================================
        //====================================================================================================
        private Vector2 ComputeSwarmDestPos()
        {
            // Returns the point the swarm flies toward. It stays at zero if neither branch below
            // applies.
            Vector2 swarmDestPos = Vector2.Zero;

            // Same test as the respawn branch in Update. Indra, the Outside layer, or any avatar
            // state but TRAPPED_AS_DRONE head for the save position; only a trapped drone away
            // from Outside heads for Indra.
            if ((mCharacter == DalviLin.GetGameplay().GetIndra()) ||
                DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Outside ||
                DalviLin.mGame.GetCurrentSave().GetAvatarState() != THAvatarState.TRAPPED_AS_DRONE)
            {
                if(DalviLin.GetGameplay().GetIsFinalBattle())
                {
                    // The cast requires the current room's MeridianSavePoint station to be a
                    // THMeridianSaveStation.
                    swarmDestPos = ((THMeridianSaveStation)DalviLin.GetGameplay().GetCurrentRoom().GetSaveStation("MeridianSavePoint")).GetIntakePos();
                }
                else
                {
                    swarmDestPos = DalviLin.mGame.GetCurrentSave().GetSaveRoomPos(mDestWorldType);
                }
            }
            else if (mCharacter == DalviLin.GetGameplay().GetDrone())
            {
                THIndra indra = DalviLin.GetGameplay().GetIndra();
                THDrone drone = DalviLin.GetGameplay().GetDrone();
                // Called on every frame of SWARM_LEAVES, so the target follows Indra's nose if it
                // moves.
                swarmDestPos = indra.GetNosePosition();
            }

            // If the destination is outside of the room bounds, intersect against the room bounds,
            // and pull the dest to touch the edge of the room bounds ray.
            RectangleF roomBounds = mSourceRoom.GetPixelBoundsF();
            // When the ray finds no intersection, the off-room destination is left unchanged.
            if (!roomBounds.Contains(swarmDestPos))
            {
                THRay ray = new THRay(swarmDestPos, mSwarmBounds.Center);
                Vector2 intersectPoint;
                float? rayParam = ray.Intersects(roomBounds, false, out intersectPoint);
                if (rayParam != null)
                {
                    // diff runs from the swarm center to the point found along the ray at
                    // rayParam. The result lies on the same line, DRONE_SWARM_HEIGHT (32) units
                    // farther out, so a point 100 units from the center ends up 132 away, past the
                    // room edge.
                    Vector2 diff = (swarmDestPos + (ray.mDirection * rayParam.Value)) - mSwarmBounds.Center;
                    float diffLength = diff.Length();
                    Vector2 diffNorm = diff / diffLength;
                    swarmDestPos = mSwarmBounds.Center + (diffNorm * (diffLength + THDeathState.DRONE_SWARM_HEIGHT));
                }
            }

            return swarmDestPos;
        }

        //====================================================================================================
        //====================================================================================================
        public override bool Update(float elapsedFrames, float elapsedMusicFrames)
        {
            mTotalElapsedFrames += elapsedFrames;

            // Each frame runs one phase. A phase that finishes sets the timer for the next phase,
            // which then starts on the following frame.
            switch (mSubState)
            {
                // ========================================================
                case THDeathSubState.FADE_OUT:
                    {
                        mFrameCount += elapsedFrames;
                        if (mFrameCount < FADE_OUT_DURATION)
                        {
                            // Brightness falls linearly, to 0.5 at 45 frames. From 90 frames on it
                            // is forced to 0 and the swarm rises.
                            float ratio = mFrameCount / FADE_OUT_DURATION;
                            mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1 - ratio);
                        }
                        else
                        {
                            mSourceRoom.GetWorldLayer().SetPreDoorBrightness(0);
                            BeginSwarmRise();
                            mSubState = THDeathSubState.SWARM_EMERGES;
                        }
                    }
                    break;

                // ========================================================
                case THDeathSubState.SWARM_EMERGES:
                    {
                        // The source lerp falls from 1 to 0 while the buzz rises to half volume:
                        // at mFrameCount 15 the lerp is 0.5 and the volume 0.25. Math.Max keeps
                        // both in range when a large frame step overshoots.
                        mFrameCount -= elapsedFrames;
                        float swarmAmount = Math.Max(mFrameCount / SWARM_EMERGE_DURATION, 0);
                        mSwarmPlugin.SetLerpToSourceAmount(swarmAmount, 0.5f);

                        float soundAmount = 1 - Math.Max(mFrameCount / SWARM_EMERGE_DURATION, 0);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(soundAmount * 0.5f);

                        // Leftover negative time is dropped, so the swirl always gets its full 15
                        // frames.
                        if (mFrameCount <= 0)
                        {
                            mFrameCount = SWARM_SWIRL_DURATION;
                            mSubState = THDeathSubState.SWARM_SWIRLS;
                        }
                    }
                    break;

                // ========================================================
                case THDeathSubState.SWARM_SWIRLS:
                    {
                        mFrameCount -= elapsedFrames;
                        if (mFrameCount <= 0)
                        {
                            // When staying in the room, camera smoothing is set before
                            // SWARM_LEAVES starts setting the camera position directly.
                            if (mRoomChangeAction == THRoomChangeAction.STAY_IN_ROOM)
                            {
                                DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(THDeathState.SWARM_EMERGE_DURATION);
                            }
                            DalviLin.mGame.mAudio.mNanogateLeaveSound.Play();
                            mFrameCount = THDeathState.SWARM_LEAVE_DURATION;
                            mSubState = THDeathSubState.SWARM_LEAVES;
                        }
                    }
                    break;

                // ========================================================
                case THDeathSubState.SWARM_LEAVES:
                    {
                        mFrameCount -= elapsedFrames;
                        // The buzz fades from 0.5 to 0 over the 90 frames.
                        float soundAmount = Math.Max(mFrameCount / SWARM_LEAVE_DURATION, 0);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetVolume(soundAmount * 0.5f);

                        // The destination is recomputed every frame, but the path always starts at
                        // the swarm box center. diffNorm is the direction and diffLength the full
                        // distance.
                        Vector2 destPos = ComputeSwarmDestPos();
                        Vector2 diff = destPos - mSwarmBounds.Center;
                        float diffLength = diff.Length();
                        Vector2 diffNorm = diff / diffLength;

                        float acceleration = TARGET_ACCELERATION;
                        float maxSpeed = TARGET_MAX_SPEED;
                        if (mSourceRoom.IsIndraApocalypse())
                        {
                            acceleration *= 0.5f;
                            maxSpeed *= 0.5f;
                        }
                        // Speed grows by the acceleration each frame up to maxSpeed. The distance
                        // accumulates and is clamped to diffLength, so targetAmount stays within
                        // 0..1. Outside an apocalypse room at one frame per step, speeds 0.5, 1.0
                        // and 1.5 give 0.5, 1.5 and 3.0 covered; over 100 units targetAmount is
                        // then 0.03.
                        mSwarmTargetSpeed += acceleration * elapsedFrames;
                        if (mSwarmTargetSpeed > maxSpeed) mSwarmTargetSpeed = maxSpeed;
                        mSwarmDistanceCovered += (mSwarmTargetSpeed * elapsedFrames);
                        if (mSwarmDistanceCovered > diffLength) mSwarmDistanceCovered = diffLength;
                        Vector2 targetPos = (mSwarmBounds.Center + (diffNorm * mSwarmDistanceCovered));
                        float targetAmount = mSwarmDistanceCovered / diffLength;
                        mSwarmPlugin.SetTargetPosition(targetPos);
                        mSwarmPlugin.SetLerpToTargetAmount(targetAmount, 0.5f);
                        // Lerping by targetAmount again puts the sound between the center and the
                        // target: at targetAmount 0.5 it sits halfway to targetPos, a quarter of
                        // the way to the destination.
                        Vector2 soundPos = Vector2.Lerp(mSwarmBounds.Center, targetPos, targetAmount);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.SetPosition(soundPos);

                        // STAY_IN_ROOM puts the camera on the target point every frame.
                        if (mRoomChangeAction == THRoomChangeAction.STAY_IN_ROOM)
                        {
                            DalviLin.GetGameplay().GetCamera().SetPosition(targetPos);
                        }
                        else if (mRoomChangeAction == THRoomChangeAction.FADE_TO_BLACK_DURING_SWARM_LEAVE)
                        {
                            // Brightness takes the smaller of time left and distance left. With 60
                            // frames left (0.67) and half the way covered (0.5), it is 0.5.
                            float ratio = Math.Min(mFrameCount / FADE_OUT_DURATION, 1 - targetAmount);
                            mSourceRoom.GetWorldLayer().SetPreDoorBrightness(ratio);
                        }

                        // Ends on whichever comes first, running out of time or reaching the
                        // destination.
                        if ((mFrameCount <= 0) || (targetAmount >= 1))
                        {
                            // Transition to spawn from savestation
                            mSubState = THDeathSubState.SPAWN_FROM_SAVESTATION;
                        }
                    }
                    break;

                // ========================================================
                case THDeathSubState.SPAWN_FROM_SAVESTATION:
                    {
                        // Finishing step, run in a single frame: with a fade, the layer is forced
                        // to black before any room swap.
                        if (mDoFade)
                        {
                            mSourceRoom.GetWorldLayer().SetPreDoorBrightness(0);
                        }

                        // The swarm, plugin and buzz from BeginSwarmRise are torn down, and the
                        // render and screen scale reset to 1, before any room change.
                        mSwarm.Clear();
                        mSwarm.GetBuffer().RemovePreUpdatePlugin(mSwarmPlugin);
                        DalviLin.mGame.mAudio.mInsectBuzzSound.FadeOut();

                        DalviLin.mGraphics.SetRenderTargetScale(1);
                        DalviLin.GetGameplay().mCamera.SetScreenScale(1);

                        // The ground link is cleared and the character removed from the dying room
                        // before it is placed in the destination.
                        mCharacter.SetGroundNPC(null);
                        mSourceRoom.RemoveHero(mCharacter);

                        // Same condition as in ComputeSwarmDestPos, so the swarm's target and the
                        // respawn path agree.
                        if ((mCharacter == DalviLin.GetGameplay().GetIndra()) ||
                            DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Outside || 
                            DalviLin.mGame.GetCurrentSave().GetAvatarState() != THAvatarState.TRAPPED_AS_DRONE) 
                        {
                            THRoom room;
                            // A room change loads the destination through SetWorldLayer; staying
                            // reuses the source room and unpauses it.
                            if (mRoomChangeAction != THRoomChangeAction.STAY_IN_ROOM)
                            {
                                THDebug.Print("THDeathState:Update(), loading new room.");
                                // The room is loaded from mDestRoomName, which holds the fixed
                                // final-battle room or the saved room for mDestWorldType.
                                room = DalviLin.GetGameplay().SetWorldLayer(mCharacter, mDestWorldType,
                                    mDestRoomName);
                            }
                            else
                            {
                                room = mSourceRoom;
                                mSourceRoom.SetFullyPaused(false);
                            }
                            // Undoes any mute set in Initialize.
                            DalviLin.mGame.mAudio.SetMusicVolume(1);

                            RectangleF savePointBoundsF;
                            string savePoint;

                            // The final battle respawns at MeridianSavePoint; otherwise the save
                            // point name stored for the destination layer type is used.
                            if(DalviLin.GetGameplay().GetIsFinalBattle())
                            {
                                savePoint = "MeridianSavePoint";
                            }
                            else
                            {
                                savePoint = DalviLin.mGame.GetCurrentSave().GetSavePoint(mDestWorldType);
                            }

                            // A THApocalypseSaveStation supplies its collision bounds. Any other
                            // name is looked up as a trigger region, which must exist in the room.
                            // The character is then placed at the bottom center of that rectangle.
                            THApocalypseSaveStation saveStation = room.GetSaveStation(savePoint) as THApocalypseSaveStation;
                            if (saveStation != null)
                            {
                                savePointBoundsF = saveStation.GetWorldCollisionBounds().CreateBoundingRect();
                            }
                            else
                            {
                                savePointBoundsF = room.GetTriggerRegion(savePoint).GetBounds().CreateBoundingRect();
                            }
                            Vector2 savePointPos = savePointBoundsF.GetBottomCenter();
                            mCharacter.SetPosition(savePointPos);

                            // Hit points are restored in the current save before handing over.
                            DalviLin.mGame.GetCurrentSave().RestoreHitPoints();
                            // The load state takes over the respawn. The character stays paused
                            // until that state releases it.
                            // A trigger-region save point (a checkpoint) has no station to load at.
                            DalviLin.mGame.AddUIState(saveStation != null
                                ? (DalviLinState)new THApocalypseSaveStationLoadState(mCharacter, savePoint, null, !mFastTraveling,
                                    mRoomChangeAction == THRoomChangeAction.STAY_IN_ROOM)
                                : new THCheckPointLoadState(mCharacter, savePoint, null, !mFastTraveling));
                            // Movement and input are paused after the load state is queued.
                            mCharacter.SetPaused(true);
                            mCharacter.SetInputPaused(true);

                            // Returns false: the death sequence is over on this path.
                            return false;
                        } // if dead character is indra
                        else if (mCharacter == DalviLin.GetGameplay().GetDrone())
                        {
                            // Drone path: the dead drone stays paused and the camera is clamped to
                            // the current room.
                            mCharacter.SetPaused(true);
                            mCharacter.SetInputPaused(true);
                            DalviLin.GetGameplay().mCamera.SetClampToCurrentRoom(true);
                            // Drone death while Indra not dead
                            if (mRoomChangeAction != THRoomChangeAction.STAY_IN_ROOM)
                            {
                                // Smoothing 0 lets the camera jump straight to Indra while her
                                // room loads behind the black layer.
                                DalviLin.GetGameplay().mCamera.SetPositionSmoothing(0);

                                DalviLin.GetGameplay().mCamera.Follow(DalviLin.GetGameplay().GetIndra().GetSprite());

                                // Swap back to Indra, but don't allow her to have control yet
                                string worldName = DalviLin.GetGameplay().GetIndra().GetCurrentWorldName();
                                string roomName = DalviLin.GetGameplay().GetIndra().GetCurrentRoomName();
                                THDebug.Print("THDeathState:Update(), died as drone, loading room Indra was in.");
                                THRoom indraRoom = (DalviLin.GetGameplay().SetWorldLayer(DalviLin.GetGameplay().GetIndra(),
                                    worldName, roomName));
                                // kill any enemies near her for safety
                                foreach (DalviLinObject npc in indraRoom.GetNPCs())
                                {
                                    // Bosses are skipped, and the cast to THNPC requires every
                                    // other entry to be a THNPC. Foes within 240 units of Indra
                                    // are killed; all others are left.
                                    if (npc is THBoss) continue;

                                    if (((THNPC)npc).GetAllegiance() == THAllegiance.FOE)
                                    {
                                        Vector2 delta = npc.GetPosition() -
                                            DalviLin.GetGameplay().GetIndra().GetPosition();
                                        if (delta.Length() < NPC_KILL_RADIUS)
                                        {
                                            npc.SetDead();
                                        }
                                    }
                                }
                                DalviLin.GetGameplay().GetIndra().SetGroundNPC(null);

                                // FADE_IN_TO_INDRA counts up from zero.
                                mFrameCount = 0;
                                mSubState = THDeathState.THDeathSubState.FADE_IN_TO_INDRA;
                            }
                            // Drone death while Indra is dead
                            else
                            {
                                // Indra is already in this room. The camera glides to her over
                                // SWARM_EMERGE_DURATION frames and then drops smoothing gradually.
                                // The room resumes, and Indra becomes the hero with input restored
                                // and drone control off.
                                DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(THDeathState.SWARM_EMERGE_DURATION);
                                DalviLin.GetGameplay().GetCamera().Follow(DalviLin.GetGameplay().GetIndra().GetSprite());
                                DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
                                mSourceRoom.SetFullyPaused(false);
                                DalviLin.GetGameplay().SetHero(DalviLin.GetGameplay().GetIndra());
                                DalviLin.GetGameplay().GetIndra().SetInputPaused(false);
                                DalviLin.GetGameplay().GetIndra().EnableDroneControl(false);

                                return false;
                            } // if indra is dead
                        }
                    }
                    break;

                // ========================================================
                case THDeathSubState.FADE_IN_TO_INDRA:
                    {
                        // Brightness rises linearly, to 0.5 at 45 frames. At the end Indra becomes
                        // the hero, gets input back and loses drone control, and the layer returns
                        // to full brightness.
                        mFrameCount += elapsedFrames;
                        if (mFrameCount < FADE_IN_DURATION)
                        {
                            float ratio = mFrameCount / FADE_IN_DURATION;
                            mSourceRoom.GetWorldLayer().SetPreDoorBrightness(ratio);
                        }
                        else
                        {
                            DalviLin.GetGameplay().SetHero(DalviLin.GetGameplay().GetIndra());
                            DalviLin.GetGameplay().GetIndra().SetInputPaused(false);
                            DalviLin.GetGameplay().GetIndra().EnableDroneControl(false);
                            mSourceRoom.GetWorldLayer().SetPreDoorBrightness(1);
                            return false;
                        }
                    }
                    break;

            } // switch substate

            // Any phase that has not returned false keeps the state running.
            return true;
        } // Update()

        //====================================================================================================
        //====================================================================================================
        public override RenderTarget2D Draw(SpriteBatch spriteBatch)
        {
            // The hidden character is still drawn through the Indra effect with the gameplay
            // camera before the base state draws.
            THCamera camera = DalviLin.GetGameplay().GetCamera();
            mCharacter.Draw(spriteBatch, camera, DalviLin.GetGameplay().GetIndraEffect());
            return (base.Draw(spriteBatch));
        }

    } // THDeathState
} // WelveRex
