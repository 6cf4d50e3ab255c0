/*
 * Implements a playable hero on top of THHero. It adds three tiers of glitch teleport, a grapple,
 * a drill and other weapons unlocked in the save, a fading force shield, and NPC followers carried
 * from room to room. RebuildInventory reads the save data to choose the sprite set, the equipped
 * slots, the optional weapons and the teleport tier, and it allocates the overclock weapons and
 * particle spawners that the overclock update later uses. Each frame, UpdateInternal runs the
 * teleport logic for the current tier before the base update, then updates the tendrils and the
 * shield. The teleport code keeps tick counters for charge, cooldown and visuals, which the
 * Get…Percent methods turn into 0–1 values. Draw uses those values to choose between the normal,
 * wall-glitch, overclock and air-teleport render passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    /// <summary>
    /// Hero subclass whose health, gravity and jump values are read from the save data rather than
    /// stored on the character, so changing the save changes this hero at once.
    /// </summary>
    internal class THTrace : THHero
    {
        #region Type Declarations

        /// <summary>
        /// Force shield lifecycle. FADEIN and FADEOUT move mForceShieldFadeInTicks across 0–30, and
        /// ACTIVE is the only state in which TakeDamage and LeechDamage are skipped. INACTIVE hides
        /// the shield sprite and stops its updates.
        /// </summary>
        enum THForceShieldState
        {
            FADEIN,
            INACTIVE,
            FADEOUT,
            ACTIVE,
        }

        #endregion

        /// <summary>
        /// Settings for one ghost copy drawn in a glitch pass. StaticMin and StaticMax are sent
        /// together to the shader as "StaticMin_StaticMax". OffsetChance is multiplied by the
        /// current visual percent to get the chance that this ghost is shifted in a frame.
        /// </summary>
        private struct GlitchGhost
        {
            public float StaticMin;
            public float StaticMax;
            public float OffsetChance;
        }

        /// <summary>
        /// Shared by the wall and air teleport logic. The wall path cycles NONE → BEGIN → CHARGING
        /// → IN_PROGRESS or FINISHED → NONE, and the air/overclock path cycles NONE →
        /// AIR_TELEPORT_COOLDOWN → NONE.
        /// </summary>
        private THGlitchTeleportState mTeleportState;
        public THDrill mDrill;
        public THGlitchRay mGlitchRay;
        public THGrapple mGrapple;
        public THDroneGun mDroneGun;
        public THGlitchBomb mGlitchBomb;
        /// <summary>
        /// Created in RebuildInventory only when RedCoat is acquired, and only used by the
        /// Overclock tier, which is set in the same branch.
        /// </summary>
        private THWeapon mOverclockTileDestroyer;
        private THWeapon mOverclockWeapon;
        /// <summary>
        /// Four trail spawners, allocated with emission scale 0 so they emit nothing until a
        /// teleport or cooldown raises it to 1.
        /// </summary>
        private THParticleSpawner mOverclockGhostSpawner;
        private THParticleSpawner mOverclockHighlightSpawner;
        private THParticleSpawner mOverclockSquaresSpawner;
        private THParticleSpawner mOverclockShadowSpawner;
        public THTendrils mTendrils;
        public THSprite mForceShieldSprite;
        /// <summary>
        /// Guards DoMissingNoGlitch so the weapon changes are applied only once, and
        /// RemoveMissingNoGlitch restores them only if they were applied.
        /// </summary>
        private bool mMissingNoGlitch;
        /// <summary>
        /// Snapshot of the sixth item's weapon values taken before they were boosted. It is
        /// non-null only while mMissingNoGlitch is true.
        /// </summary>
        private THWeaponData mPreviousWeaponData;
        /// <summary>
        /// Wall-teleport charge in frames. It counts up while charging and is capped at 60, at
        /// which point the teleport fires.
        /// </summary>
        private float mWallTeleportTicks;
        /// <summary>
        /// Set to 35 on each air or overclock teleport and counted down to 0. Its value drives the
        /// visual percents, the overclock tile-damage window (above 17.5) and the particle-damage
        /// window (above 8.75).
        /// </summary>
        private float mAirTeleportCooldownTicks;
        /// <summary>
        /// Visual intensity in frames (0–60). It rises with the charge and drains four times faster
        /// once charging stops.
        /// </summary>
        private float mTeleportVisualTicks;
        /// <summary>
        /// Frames left until the screen-distortion chance is refreshed. It is reset to 1 each time,
        /// so the refresh happens about once per frame.
        /// </summary>
        private float mTeleportVisualIntervalTicks;
        /// <summary>
        /// Frames since the static offset was last re-randomized. At 8 or more it is reset to a
        /// random 0–7, so new offsets come every 1–8 frames.
        /// </summary>
        private float mStaticOffsetRandomizeFrames;
        /// <summary>
        /// Shield fade progress in frames (0–30). FADEIN counts it up and FADEOUT counts it down,
        /// and it is divided by 30 to get the tint blend.
        /// </summary>
        private float mForceShieldFadeInTicks;
        /// <summary>
        /// Direction along which the wall-ghost offsets are applied. The wall charge takes the
        /// aiming angle and the air teleport takes its negation.
        /// </summary>
        private Vector2 mTeleportVisualDir;
        /// <summary>
        /// Position before the last air teleport. DrawAirTeleport places ghosts between here and
        /// the current position.
        /// </summary>
        private Vector2 mAirTeleportStart;
        private THForceShieldState mForceShieldState;
        private bool mLastTeleportFailed;
        /// <summary>
        /// Two random values in [0, 1), sent to the glitch shaders and used to pick the static
        /// patch from the tile-set render target.
        /// </summary>
        private Vector2 mStaticOffset;
        /// <summary>
        /// Highest teleport ability unlocked. RebuildInventory sets it from the coat and teleport
        /// items, and if none is acquired it keeps its previous value.
        /// </summary>
        private THGlitchTeleportLevel mGlitchTeleportLevel;
        /// <summary>
        /// Set in Die and not cleared anywhere in this class.
        /// </summary>
        public bool mDiedThisGame;
        private bool mDroneFiring;

        /// <summary>
        /// Three wall-glitch ghosts that split the static range into thirds. Each ghost is more
        /// likely than the previous one to be shifted (12.5%, 25%, 50% at full intensity).
        /// </summary>
        private GlitchGhost[] mWallGlitchGhosts = 
        {
            new GlitchGhost { StaticMin = 0.0f, StaticMax = 0.33f, OffsetChance = 0.125f },
            new GlitchGhost { StaticMin = 0.33f, StaticMax = 0.66f, OffsetChance = 0.25f },
            new GlitchGhost { StaticMin = 0.66f, StaticMax = 1.0f, OffsetChance = 0.5f }
        };

        /// <summary>
        /// Two air-teleport ghosts that use the lowest and highest fifths of the static range.
        /// </summary>
        private GlitchGhost[] AirGlitchGhosts =
        {
            new GlitchGhost { StaticMin = 0.0f, StaticMax = 0.2f, OffsetChance = 0.5f },
            new GlitchGhost { StaticMin = 0.8f, StaticMax = 1.0f, OffsetChance = 0.5f }
        };

        /// <summary>
        /// NPCs that travel with the hero between rooms. Their positions are camera-relative
        /// between OnRoomExit and OnRoomEnter, and world positions otherwise.
        /// </summary>
        private List<THNPC> mGlitchedFollowers = new List<THNPC>();
        /// <summary>
        /// When true and the grapple is active, UpdateAimingDir forces the aim to UH. Aiming DH, U
        /// or D turns it off, and it turns back on whenever LockPosition is released.
        /// </summary>
        private bool mAutoGrappleAim = true;

        /// <summary>
        /// Registers every state this hero can enter, then builds the inventory and the sprite,
        /// loads the sounds and the shield sprite, and starts in HATCH.
        /// </summary>
        public THTrace(ContentManager content, Vector2 position, THSaveData saveData) : base(content, position, saveData, THHeroType.Indra)
        {
            AddState(new THTraceHatchState());
            AddState(new THHeroIdleState());
            AddState(new THHeroCrouchState());
            AddState(new THHeroRunState());
            AddState(new THHeroCrouchWalkState(0.67f));
            AddState(new THHeroJumpState(false));
            AddState(new THHeroWoundState());
            AddState(new THHeroDeathState());
            AddState(new THTraceWallTeleportState());
            AddState(new THTraceGrappleLatchState());
            AddState(new THTraceGrappleSwingState());
            AddState(new THTraceGrappleReelInState());
            mMaxAmbulationSpeed = 2f;
            SetFacing(THFacingDirs.Right);
            mLastFacing = THFacingDirs.Right;
            mMovingDir = THFacingDirs.None;
            // Must come before mSprite is used, because RebuildInventory calls InitializeSprite,
            // which sets up the sprite that the next lines position and offset.
            RebuildInventory();
            mSprite.SetPosition(position);
            // Raises the camera follow point 16 pixels above the hero's position.
            mSprite.SetCameraFollowOffset(new Vector2(0f, -16f));
            mJumpSound = DalviLin.mGame.mAudio.CreateSoundEffect("TraceJump", 4);
            mWoundSound = DalviLin.mGame.mAudio.CreateSoundEffect("TraceWound");
            mDeathSound = DalviLin.mGame.mAudio.CreateSoundEffect("TraceDeath", 2);
            mDefaultSurfaceEffect = DalviLin.GetGameplay().GetEffectsManager().GetSurfaceEffect("TraceDefault");
            mCurrentSurfaceEffect = mDefaultSurfaceEffect;
            // The shield sprite is created here but stays unused until ActivateForceShield makes
            // it visible. It starts dark red with the hero's flip.
            mForceShieldSprite = new THAimingSprite(content, "Content/Art/Sprites/Packed/WeaponEffects.xml");
            if (mForceShieldSprite != null)
            {
                mForceShieldSprite.PlayAnimation("ForceShield", true);
                mForceShieldSprite.SetFlip(mSprite.GetFlip());
                mForceShieldSprite.SetTint(Color.DarkRed);
            }
            // CanTeleport returns false while in HATCH, so no teleport can start until this state
            // is left.
            mCurrentState = SetState(THHeroStates.HATCH);
        }

        /// <summary>
        /// Chooses the sprite from the save flags in priority order RedCoat, BlackCoat,
        /// GlitchTeleport, DataDisruptor, unarmed, with mJustinBailey picking the leotard set over
        /// the coat set. It then rebuilds the equipped slots and the item list, fetches the
        /// optional weapons, and sets the teleport tier by the same RedCoat → BlackCoat →
        /// GlitchTeleport priority.
        /// </summary>
        public override void RebuildInventory()
        {
            // The second argument to InitializeSprite is a colour variant. For example, with
            // BlackCoat owned and not RedCoat, the coat set gets "Black" and the leotard set also
            // gets "Black".
            if (!mSaveData.mJustinBailey)
            {
                if (mSaveData.IsItemAcquired("RedCoat"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceCoat", "Red");
                }
                else if (mSaveData.IsItemAcquired("BlackCoat"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceCoat", "Black");
                }
                else if (mSaveData.IsItemAcquired("GlitchTeleport"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceCoat", null);
                }
                else if (mSaveData.IsItemAcquired("DataDisruptor"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "Trace", null);
                }
                else
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceUnarmed", null);
                }
            }
            else
            {
                if (mSaveData.IsItemAcquired("RedCoat"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceLeotard", "Red");
                }
                else if (mSaveData.IsItemAcquired("BlackCoat"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceLeotard", "Black");
                }
                else if (mSaveData.IsItemAcquired("GlitchTeleport"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceLeotard", "White");
                }
                else if (mSaveData.IsItemAcquired("DataDisruptor"))
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceLeotard", null);
                }
                else
                {
                    InitializeSprite(DalviLin.GetGameplay().GetContent(), "TraceUnarmedLeotard", null);
                }
            }
            // The list is replaced rather than cleared, so anything still holding the old list
            // keeps the old weapons.
            mAllItems = new List<THWeapon>();
            // Equips exactly five slots, indexes 0–4 of the save's equipped-item array for this
            // hero type.
            for (int i = 0; i < 5; i++)
            {
                EquipItem(mSaveData.GetEquippedItems(THHeroType.Indra)[i], i);
            }
            // Tendrils are built once and then only reinitialized on later rebuilds, so the same
            // object survives item changes. If neither tendril item is owned, an existing object
            // is kept as is.
            bool top = mSaveData.IsItemAcquired("TendrilsTop");
            bool bottom = mSaveData.IsItemAcquired("TendrilsBottom");
            if (top || bottom)
            {
                if (mTendrils == null)
                {
                    mTendrils = new THTendrils(DalviLin.GetGameplay().GetContent(), this, top, bottom);
                }
                else
                {
                    mTendrils.Reinitialize(DalviLin.GetGameplay().GetContent(), top, bottom);
                }
            }
            // mAllItems holds every equippable item followed by every usable item, in the save's
            // order. Draw walks this list, and DoMissingNoGlitch relies on index 5.
            foreach (THItemData item in DalviLin.mGame.GetCurrentSave().GetEquippableItems(mHeroType))
            {
                THWeapon weapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(item.mItemRecord.mName);
                mAllItems.Add(weapon);
            }
            foreach (THItemData item in DalviLin.mGame.GetCurrentSave().GetUsableItems(mHeroType))
            {
                THWeapon weapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(item.mItemRecord.mName);
                mAllItems.Add(weapon);
            }
            // Each optional weapon field is assigned only when its item is owned, so a field from
            // a previous rebuild is kept if the item check fails.
            if (mSaveData.IsItemAcquired("Drill"))
            {
                mDrill = (THDrill)DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("Drill");
            }
            // The level-2 disruptor takes precedence when both levels are owned.
            if (mSaveData.IsItemAcquired("AddressDisruptor2"))
            {
                mGlitchRay = (THGlitchRay)DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("AddressDisruptor2");
            }
            else if (mSaveData.IsItemAcquired("AddressDisruptor1"))
            {
                mGlitchRay = (THGlitchRay)DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("AddressDisruptor1");
            }
            if (mSaveData.IsItemAcquired("DroneGun"))
            {
                mDroneGun = (THDroneGun)DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("DroneGun");
            }
            if (mSaveData.IsItemAcquired("Grapple"))
            {
                mGrapple = (THGrapple)DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("Grapple");
            }
            if (mSaveData.IsItemAcquired("GlitchBomb"))
            {
                mGlitchBomb = (THGlitchBomb)DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("GlitchBomb");
            }
            // RedCoat gives the Overclock tier and allocates its two weapons and four spawners.
            // The early return skips the lower-tier checks, so a save that owns all three coats
            // still gets Overclock.
            if (mSaveData.IsItemAcquired("RedCoat"))
            {
                mGlitchTeleportLevel = THGlitchTeleportLevel.Overclock;
                mOverclockWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("OverclockWeapon");
                mOverclockTileDestroyer = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("OverclockTileDestroyer");
                THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
                // The ghost, highlight and shadow spawners draw with the grid effect, and the
                // squares spawner with the game's sprite effect.
                mOverclockGhostSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("OverclockGhosts"), DalviLin.GetGameplay().GetGridEffect());
                mOverclockGhostSpawner.SetEmissionScale(0f);
                mOverclockHighlightSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("OverclockHighlight"), DalviLin.GetGameplay().GetGridEffect());
                mOverclockHighlightSpawner.SetEmissionScale(0f);
                mOverclockSquaresSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("OverclockSquares"), DalviLin.mGame.GetSpriteEffect());
                mOverclockSquaresSpawner.SetEmissionScale(0f);
                mOverclockShadowSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("OverclockShadows"), DalviLin.GetGameplay().GetGridEffect());
                mOverclockShadowSpawner.SetEmissionScale(0f);
                // The post-spawn plugin is given this hero's sprite, so overclock ghost particles
                // are tied to the sprite's current frame.
                THParticleBuffer buffer = mOverclockGhostSpawner.GetBuffer();
                THMatchCurrentFrameParticlePlugin plugin = new THMatchCurrentFrameParticlePlugin((THSprite)mSprite);
                buffer.AddPostSpawnPlugin(plugin);
                return;
            }
            // BlackCoat without RedCoat gives the Air Teleport tier.
            if (mSaveData.IsItemAcquired("BlackCoat"))
            {
                mGlitchTeleportLevel = THGlitchTeleportLevel.AirTeleport;
                return;
            }
            // GlitchTeleport alone gives only the wall teleport.
            if (mSaveData.IsItemAcquired("GlitchTeleport"))
            {
                mGlitchTeleportLevel = THGlitchTeleportLevel.WallTeleport;
            }
        }

        /// <summary>
        /// Gravity and the jump values come from the save on every call instead of being cached.
        /// </summary>
        internal override float GetGravity()
        {
            return mSaveData.GetIndraGravity();
        }

        internal override float GetJumpReleaseGravity()
        {
            return mSaveData.GetIndraJumpReleaseGravity();
        }

        internal override float GetInitialJumpVelocity()
        {
            return mSaveData.GetIndraJumpVelocity();
        }

        /// <summary>
        /// Flag for drone firing, stored here and read back by GetDroneFiring.
        /// </summary>
        internal void SetDroneFiring(bool onoff)
        {
            mDroneFiring = onoff;
        }

        public bool GetDroneFiring()
        {
            return mDroneFiring;
        }

        /// <summary>
        /// Adds without a duplicate check, so the same NPC added twice is moved twice per room
        /// change.
        /// </summary>
        internal void AddGlitchedFollower(THNPC npc)
        {
            mGlitchedFollowers.Add(npc);
        }

        /// <summary>
        /// Removes one occurrence, and does nothing if the NPC is not in the list.
        /// </summary>
        internal void RemoveGlitchedFollower(THNPC npc)
        {
            if (mGlitchedFollowers.Contains(npc))
            {
                mGlitchedFollowers.Remove(npc);
            }
        }

        /// <summary>
        /// Boosts the sixth item's weapon data in place. Scales and width are tripled, damage and
        /// per-level damage are doubled, particle lifespan gets 20 more, and tile collision is
        /// turned off. For example, damage 10 becomes 20 and width 4 becomes 12. It does nothing
        /// with fewer than six items or when already applied.
        /// </summary>
        internal void DoMissingNoGlitch()
        {
            if (!mMissingNoGlitch && mAllItems.Count >= 6)
            {
                mMissingNoGlitch = true;
                // THWeaponData is a reference type here (it is created with new and later set to
                // null), so the changes below go straight into the weapon's own data.
                THWeaponData weaponData = mAllItems[5].mWeaponData;
                // Keeps only the nine fields that are changed below, so RemoveMissingNoGlitch can
                // put back exactly those.
                mPreviousWeaponData = new THWeaponData();
                mPreviousWeaponData.mCollidesWithTiles = weaponData.mCollidesWithTiles;
                mPreviousWeaponData.mProjectileScale = weaponData.mProjectileScale;
                mPreviousWeaponData.mDetonationScale = weaponData.mDetonationScale;
                mPreviousWeaponData.mMuzzleFlashScale = weaponData.mMuzzleFlashScale;
                mPreviousWeaponData.mWidth = weaponData.mWidth;
                mPreviousWeaponData.mParticleAdditionalScale = weaponData.mParticleAdditionalScale;
                mPreviousWeaponData.mParticleAdditionalLifeSpan = weaponData.mParticleAdditionalLifeSpan;
                mPreviousWeaponData.mDamage = weaponData.mDamage;
                mPreviousWeaponData.mDamagePerLevel = weaponData.mDamagePerLevel;
                weaponData.mCollidesWithTiles = false;
                weaponData.mProjectileScale *= 3f;
                weaponData.mDetonationScale *= 3f;
                weaponData.mMuzzleFlashScale *= 3f;
                weaponData.mWidth *= 3f;
                // Set to 1 rather than scaled, so the old value is lost unless the snapshot
                // restores it.
                weaponData.mParticleAdditionalScale = 1f;
                weaponData.mParticleAdditionalLifeSpan += 20f;
                weaponData.mDamage *= 2f;
                weaponData.mDamagePerLevel *= 2f;
            }
        }

        /// <summary>
        /// Copies the nine saved fields back into the sixth item's data and clears the flag and the
        /// snapshot. If the list has since shrunk below six items, only the flag and the snapshot
        /// are cleared.
        /// </summary>
        internal void RemoveMissingNoGlitch()
        {
            if (mMissingNoGlitch)
            {
                mMissingNoGlitch = false;
                if (mAllItems.Count >= 6)
                {
                    THWeaponData weaponData = mAllItems[5].mWeaponData;
                    weaponData.mCollidesWithTiles = mPreviousWeaponData.mCollidesWithTiles;
                    weaponData.mProjectileScale = mPreviousWeaponData.mProjectileScale;
                    weaponData.mDetonationScale = mPreviousWeaponData.mDetonationScale;
                    weaponData.mMuzzleFlashScale = mPreviousWeaponData.mMuzzleFlashScale;
                    weaponData.mWidth = mPreviousWeaponData.mWidth;
                    weaponData.mParticleAdditionalScale = mPreviousWeaponData.mParticleAdditionalScale;
                    weaponData.mParticleAdditionalLifeSpan = mPreviousWeaponData.mParticleAdditionalLifeSpan;
                    weaponData.mDamage = mPreviousWeaponData.mDamage;
                    weaponData.mDamagePerLevel = mPreviousWeaponData.mDamagePerLevel;
                }
                mPreviousWeaponData = null;
            }
        }

        /// <summary>
        /// Turns each follower's camera-relative position (stored by OnRoomExit) back into a world
        /// position using the new room's clamped camera. Followers that do not fit inside the room
        /// are killed, and the others are added to the room if it lacks them.
        /// </summary>
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            Vector2 cameraPosition = DalviLin.GetGameplay().GetCamera().GetPosition();
            // Clamping first places followers relative to the camera as it will actually sit in
            // this room. For example, a follower stored at (40, 10) with the camera clamped to
            // (320, 0) lands at (360, 10).
            cameraPosition = DalviLin.GetGameplay().GetCamera().ClampToRoomPixels(cameraPosition, room);
            List<THNPC> followersToRemove = new List<THNPC>();
            foreach (THNPC follower in mGlitchedFollowers)
            {
                follower.SetPosition(follower.GetPosition() + cameraPosition);
                // The whole collision rectangle must lie inside the room's pixel bounds. A
                // follower partly outside is killed, not moved.
                if (!room.GetPixelBounds().Contains((Rectangle)follower.GetWorldCollisionBounds().CreateBoundingRect()))
                {
                    followersToRemove.Add(follower);
                }
                else if (!room.ContainsNPC(follower))
                {
                    room.AddNPCImmediate(follower);
                }
            }
            // Deaths are applied after the loop, so nothing done by Die runs while
            // mGlitchedFollowers is being enumerated.
            foreach (THNPC npc in followersToRemove)
            {
                npc.Die();
            }
        }

        /// <summary>
        /// Undoes the boost from DoMissingNoGlitch on leaving a room, then stores each follower as
        /// an offset from the current camera position so OnRoomEnter can place it in the next room.
        /// </summary>
        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
            RemoveMissingNoGlitch();
            foreach (THNPC follower in mGlitchedFollowers)
            {
                Vector2 newPosition = follower.GetPosition();
                // This uses the unclamped camera position, while OnRoomEnter adds back a clamped
                // one, so a follower keeps its place on screen rather than its world coordinates.
                newPosition -= DalviLin.GetGameplay().GetCamera().GetPosition();
                follower.SetPosition(newPosition);
            }
        }

        /// <summary>
        /// Drops every follower reference when the area shuts down, without calling anything on the
        /// NPCs.
        /// </summary>
        internal override void OnAreaShutdown()
        {
            mGlitchedFollowers.Clear();
        }

        /// <summary>
        /// Teleport is allowed only while alive, not input-paused, not stunned (stun exactly 0) and
        /// not in HATCH. The wall and air paths check it both when a teleport starts and while it
        /// charges.
        /// </summary>
        public bool CanTeleport()
        {
            return mIsAlive && !GetInputPaused()
                && mDamageStunFrames == 0f && !(mCurrentState == GetState(THHeroStates.HATCH));
        }

        /// <summary>
        /// Tendrils exist only when a tendril item is owned.
        /// </summary>
        internal void UpdateTendrils(float elapsedFrames)
        {
            if (mTendrils != null)
            {
                mTendrils.Update(elapsedFrames);
            }
        }

        /// <summary>
        /// Damage is scaled by the game's enemy-damage multiplier and truncated toward zero before
        /// reaching the save. For example, 3 × 0.5 = 1.5 becomes 1, and 10 × 1.5 becomes 15.
        /// </summary>
        public override void SubtractHitPoints(int damage)
        {
            mSaveData.SubtractHitPoints((int)(damage * DalviLin.mGame.GetEnemyDamageMultiplier()));
        }

        /// <summary>
        /// The nose point is 20 pixels above the position when crouching or crouch-walking, and 27
        /// pixels above in every other state.
        /// </summary>
        public override Vector2 GetNosePosition()
        {
            Vector2 result = mPosition;
            if (mCurrentState == GetState(THHeroStates.CROUCH) || mCurrentState == GetState(THHeroStates.CROUCHWALK))
            {
                result.Y -= 20f;
            }
            else
            {
                result.Y -= 27f;
            }
            return result;
        }

        public override int GetHitPoints()
        {
            return mSaveData.GetHitPoints();
        }

        public override int GetMaxHitPoints()
        {
            return mSaveData.GetMaxHitPoints();
        }

        /// <summary>
        /// Only a fully ACTIVE shield blocks leech damage. During FADEIN or FADEOUT the base
        /// handling still applies.
        /// </summary>
        internal override THDamageResult LeechDamage(int damage)
        {
            if (mForceShieldState != THForceShieldState.ACTIVE)
            {
                return base.LeechDamage(damage);
            }
            return THDamageResult.NONE;
        }

        /// <summary>
        /// Blocked only by an ACTIVE shield. When the base call reports damage, it interrupts an
        /// in-progress wall teleport, plays the wound animation and enters WOUND, using the
        /// weapon's stun frames and collisionDir.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults, THCollisionDirs collisionDir)
        {
            THDamageResult damageResult = THDamageResult.NONE;
            if (mForceShieldState != THForceShieldState.ACTIVE)
            {
                damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
                if (damageResult != THDamageResult.NONE)
                {
                    // Without the interrupt, the wall-teleport state would keep running underneath
                    // the wound state.
                    if (mTeleportState == THGlitchTeleportState.TELEPORT_IN_PROGRESS)
                    {
                        ((THTraceWallTeleportState)GetState(THHeroStates.WALLTELEPORT)).Interrupt();
                    }
                    // The animation is started before the state change, and Init receives the
                    // weapon's stun duration along with 2f.
                    mSprite.PlayAnimation("Wound", true);
                    ((THHeroWoundState)SetState(THHeroStates.WOUND)).Init(this, collisionDir, true, weapon.GetDamageStunFrames(), 2f);
                }
            }
            return damageResult;
        }

        /// <summary>
        /// Records the first death for the save as a key point, so mFirstDeath is true only on the
        /// save's first death. If this hero is not the gameplay's current hero, the drone is also
        /// notified.
        /// </summary>
        public override void Die()
        {
            base.Die();
            mDiedThisGame = true;
            // IsCompleted is checked first so the key point is added only once per save.
            if (!DalviLin.mGame.GetCurrentSave().IsCompleted("FirstDeath"))
            {
                DalviLin.mGame.GetCurrentSave().AddKeyPoint("FirstDeath");
                mFirstDeath = true;
            }
            else
            {
                mFirstDeath = false;
            }
            if (DalviLin.GetGameplay().GetHero() != this)
            {
                DalviLin.GetGameplay().GetDrone().OnIndraDeath();
            }
        }

        /// <summary>
        /// Skips the normal damage path and goes straight to death. The guard stops a second call
        /// during the death sequence from adding another death or replaying the sound.
        /// </summary>
        public override void InstaKill()
        {
            if (mIsAlive && !IsDying())
            {
                BeginDeath();
                mDeathSound.Play(mPosition);
                mSprite.PlayAnimation("Death", true);
                mSaveData.mNumDeaths++;
                SetState(THHeroStates.DEATH);
            }
        }

        public override void AddHitPoints(int hitPoints)
        {
            mSaveData.AddHitPoints(hitPoints);
        }

        /// <summary>
        /// Safe to call without a drill, since it does nothing when no drill was fetched in
        /// RebuildInventory.
        /// </summary>
        internal void RetractDrill()
        {
            if (mDrill != null)
            {
                mDrill.Retract();
            }
        }

        /// <summary>
        /// Leaves whichever grapple state is active and does nothing otherwise. Swing and reel-in
        /// go through ExitSwing into a FALL jump, while latch detaches the grapple and goes to
        /// IDLE.
        /// </summary>
        internal void DetachGrapple(float elapsedFrames)
        {
            // mGrapple is dereferenced without a null check, which relies on these states being
            // reachable only after a grapple was fetched.
            if (mCurrentState == GetState(THHeroStates.GRAPPLE_SWING) || mCurrentState == GetState(THHeroStates.GRAPPLE_REEL_IN))
            {
                mGrapple.GetDetachSound().Play(mGrapple.GetLatchPosition());
                mCurrentState = THTraceGrappleSwingState.ExitSwing(this, THJumpSubState.FALL, elapsedFrames);
            }
            else if (mCurrentState == GetState(THHeroStates.GRAPPLE_LATCH))
            {
                mGrapple.GetDetachSound().Play(mGrapple.GetLatchPosition());
                mGrapple.Detach();
                PlayIdleAnim(true);
                mCurrentState = SetState(THHeroStates.IDLE);
                // Updates the new IDLE state once with the same elapsed time, so it acts in this
                // frame instead of the next.
                mCurrentState = mCurrentState.Update(elapsedFrames);
            }
        }

        /// <summary>
        /// Picks the state after the grapple hooks on. mPosition is passed by ref, so
        /// ElevateToTerrain may move the hero. A false result leads to reel-in when aiming straight
        /// up, or to swing otherwise, and a true result leads to the latch state. It returns true
        /// in every case.
        /// </summary>
        public bool GrappleLatch()
        {
            int groundTile;
            if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, GetLocalCollisionBounds().CreateBoundingRect(), true, true, out groundTile, this))
            {
                if (GetAimingDir() == THAimingDirs.U)
                {
                    mCurrentState = ((THTraceGrappleReelInState)SetState(THHeroStates.GRAPPLE_REEL_IN)).Init(this, false);
                }
                else
                {
                    mCurrentState = ((THTraceGrappleSwingState)SetState(THHeroStates.GRAPPLE_SWING)).Init(this, false);
                }
            }
            else
            {
                mCurrentState = SetState(THHeroStates.GRAPPLE_LATCH);
            }
            return true;
        }

        public bool AutoGrappleAim()
        {
            return mAutoGrappleAim;
        }

        /// <summary>
        /// After the base aim update: DH, U or D clears auto-aim. While auto-aim is on and the
        /// grapple is active, the aim is forced to UH and the method returns early. Otherwise
        /// auto-aim is turned back on whenever LockPosition is not held, so the off state lasts
        /// across frames only while LockPosition is held.
        /// </summary>
        public override void UpdateAimingDir(float elapsedFrames)
        {
            base.UpdateAimingDir(elapsedFrames);
            if (mAimingDir == THAimingDirs.DH || 
                mAimingDir == THAimingDirs.U || 
                mAimingDir == THAimingDirs.D)
            {
                mAutoGrappleAim = false;
            }
            if (mGrapple != null && mAutoGrappleAim && mGrapple.IsActive())
            {
                mAimingDir = THAimingDirs.UH;
                return;
            }
            if (!mInput.ActionDown(THInputActions.LockPosition))
            {
                mAutoGrappleAim = true;
            }
        }

        internal void SetGlitchTeleportState(THGlitchTeleportState state)
        {
            mTeleportState = state;
        }

        public THGlitchTeleportState GetGlitchTeleportState()
        {
            return mTeleportState;
        }

        public THGlitchTeleportLevel GetGlitchTeleportLevel()
        {
            return mGlitchTeleportLevel;
        }

        /// <summary>
        /// True while wall-teleport visual ticks remain, including the drain after charging stops.
        /// </summary>
        public bool DoingWallGlitchTeleportVisuals()
        {
            return mTeleportVisualTicks > 0f;
        }

        /// <summary>
        /// Air-teleport visuals run only in the AirTeleport tier. The Overclock tier uses the same
        /// cooldown counter but DoingOverclockVisuals instead.
        /// </summary>
        public bool DoingAirGlitchTeleportVisuals()
        {
            return mGlitchTeleportLevel == THGlitchTeleportLevel.AirTeleport && mAirTeleportCooldownTicks > 0f;
        }

        public bool DoingOverclockVisuals()
        {
            return mGlitchTeleportLevel == THGlitchTeleportLevel.Overclock && mAirTeleportCooldownTicks > 0f;
        }

        /// <summary>
        /// Charge as a fraction of the 60-frame requirement. For example, 30 ticks gives 0.5, and
        /// the value is capped at 1.
        /// </summary>
        public float GetWallTeleportChargePercent()
        {
            return Math.Min(mWallTeleportTicks / 60f, 1.0f);
        }

        /// <summary>
        /// Same scale as the charge percent but based on the visual ticks, which drain four times
        /// faster. From 60 it takes 15 frames to reach 0.
        /// </summary>
        public float GetWallTeleportVisualPercent()
        {
            return Math.Min(mTeleportVisualTicks / 60f, 1.0f);
        }

        /// <summary>
        /// Squared fraction of the 35-frame cooldown, so the effect fades quickly. For example, 35
        /// ticks gives 1, 17.5 ticks gives 0.25, and 0 gives 0.
        /// </summary>
        public float GetAirTeleportVisualPercent()
        {
            float acceptedOverclockTicks = 0f;
            return (float)Math.Pow(MathHelper.Clamp((mAirTeleportCooldownTicks - acceptedOverclockTicks) / 35f, 0.0f, 1.0f), 2.0);
        }

        /// <summary>
        /// Linear fraction of the same 35-frame cooldown. For example, 17.5 ticks gives 0.5.
        /// </summary>
        public float GetOverclockPercent()
        {
            float acceptedOverclockTicks = 0f;
            return MathHelper.Clamp((mAirTeleportCooldownTicks - acceptedOverclockTicks) / 35f, 0.0f, 1.0f);
        }

        /// <summary>
        /// Tests a one-unit move in the held direction, or to the right when Left is not held,
        /// against the room. It returns true only if grounded and the collision reports a wall on
        /// that side.
        /// </summary>
        private bool GroundedAndPressingAgainstWall(float elapsedFrames)
        {
            // Assumes the current state is a THHeroState, since the cast is unchecked.
            bool ground = ((THHeroState)mCurrentState).GetGrounded();
            if (ground == true)
            {
                Vector2 velocity = Vector2.Zero;
                if (mInput.ActionDown(THInputActions.Left))
                {
                    velocity.X = -1f;
                }
                else
                {
                    velocity.X = 1f;
                }
                THCollisionResults collisionResults;
                // The probe uses the current position and does not change mPosition, so this is a
                // test only.
                if (THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), mPosition, GetLocalCollisionBounds(), velocity, elapsedFrames, ground, out collisionResults))
                {
                    if (velocity.X < 0.0 && (collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0)
                    {
                        return true;
                    }
                    if (velocity.X > 0.0 && (collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the wall-teleport charge. A double-tap toward a wall while grounded starts it,
        /// charging continues only while the double-tap stays held and the conditions hold, and 60
        /// frames of charge enter WALLTELEPORT. The second half drives sound, static and screen
        /// distortion from the visual percent.
        /// </summary>
        private void UpdateWallTeleport(float elapsedFrames)
        {
            // While a teleport is IN_PROGRESS, or while paused, the state machine is frozen. The
            // visuals below still run from the last tick values.
            if (mTeleportState != THGlitchTeleportState.TELEPORT_IN_PROGRESS && !mPaused && !mInput.GetPaused())
            {
                // Starting needs a fresh double-tap on Left or Right with LockPosition released.
                // It only sets BEGIN, and charging is decided by the next block in the same frame.
                if (mInput.ActionDoubleTapPressed(THInputActions.Left) || mInput.ActionDoubleTapPressed(THInputActions.Right))
                {
                    if (!mInput.ActionDown(THInputActions.LockPosition) && CanTeleport() && GroundedAndPressingAgainstWall(elapsedFrames))
                    {
                        DalviLin.mGame.mAudio.mWallTeleportBeginSound.Play();
                        mTeleportState = THGlitchTeleportState.TELEPORT_BEGIN;
                        DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().Show();
                    }
                }
                if (mTeleportState == THGlitchTeleportState.TELEPORT_BEGIN || mTeleportState == THGlitchTeleportState.TELEPORT_CHARGING)
                {
                    // Defaults to FINISHED each frame and is set back to CHARGING only if the
                    // double-tap is still held and the conditions still pass. Releasing, leaving
                    // the wall or being stunned therefore cancels the charge at once.
                    mTeleportState = THGlitchTeleportState.TELEPORT_FINISHED;
                    if (mInput.ActionDoubleTapDown(THInputActions.Left) || mInput.ActionDoubleTapDown(THInputActions.Right))
                    {
                        if (CanTeleport() && GroundedAndPressingAgainstWall(elapsedFrames))
                        {
                            mTeleportState = THGlitchTeleportState.TELEPORT_CHARGING;
                            DalviLin.mGame.mAudio.mWallTeleportChargeSound.Resume();
                        }
                    }
                }
                if (mTeleportState == THGlitchTeleportState.TELEPORT_CHARGING)
                {
                    mWallTeleportTicks += elapsedFrames;
                    mTeleportVisualTicks += elapsedFrames;
                    // On reaching 60, both counters are set to exactly 60 so the percents read 1,
                    // and the hero enters the wall-teleport state.
                    if (mWallTeleportTicks >= 60f)
                    {
                        mTeleportVisualTicks = (mWallTeleportTicks = 60f);
                        mTeleportState = THGlitchTeleportState.TELEPORT_IN_PROGRESS;
                        mCurrentState = SetState(THHeroStates.WALLTELEPORT);
                        DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().OnSuccess();
                    }
                }
                else if (mTeleportState == THGlitchTeleportState.TELEPORT_FINISHED)
                {
                    // A cancelled charge restarts from zero. The visual ticks are not reset here
                    // and drain in the branch below on later frames.
                    mWallTeleportTicks = 0f;
                    DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().StartHide();
                    mTeleportState = THGlitchTeleportState.TELEPORT_NONE;
                }
                else if (mTeleportVisualTicks > 0f)
                {
                    // Drains four times faster than it filled, and the charge sound pauses once it
                    // reaches 0.
                    mTeleportVisualTicks -= elapsedFrames * 4f;
                    if (mTeleportVisualTicks < 0f)
                    {
                        mTeleportVisualTicks = 0f;
                        DalviLin.mGame.mAudio.mWallTeleportChargeSound.Pause();
                    }
                }
            }
            float wallTeleportVisualPercent = GetWallTeleportVisualPercent();
            if (wallTeleportVisualPercent > 0f)
            {
                // The visual direction follows the aim every frame while visuals are showing.
                mTeleportVisualDir = GetEffectiveAimingAngle();
                DalviLin.mGame.mAudio.mWallTeleportChargeSound.SetVolume(wallTeleportVisualPercent);
                DalviLin.mGame.mAudio.mWallTeleportChargeSound.SetPitch(wallTeleportVisualPercent);
                mStaticOffsetRandomizeFrames += elapsedFrames;
                if (mStaticOffsetRandomizeFrames >= 8f)
                {
                    // Next(0, 8) gives 0–7, so the next re-randomize happens 1–8 frames later, not
                    // on a fixed beat.
                    mStaticOffsetRandomizeFrames = (float)DalviLin.mGame.GetDateTimeRandom().Next(0, 8);
                    mStaticOffset = new Vector2((float)DalviLin.mGame.GetDateTimeRandom().NextDouble(), (float)DalviLin.mGame.GetDateTimeRandom().NextDouble());
                }
                mTeleportVisualIntervalTicks -= elapsedFrames;
                if (mTeleportVisualIntervalTicks <= 0f)
                {
                    mTeleportVisualIntervalTicks = 1f;
                    float distortionChance = GetWallTeleportVisualPercent();
                    distortionChance *= 0.5f;
                    // The distortion chance is half the visual percent. For example, full charge
                    // adds 0.5 and half charge adds 0.25.
                    DalviLin.GetGameplay().SetScreenDistortionChanceAdder(distortionChance);
                    return;
                }
            }
            else
            {
                // Clears the added distortion once the visuals end, so the screen does not stay
                // distorted.
                DalviLin.GetGameplay().SetScreenDistortionChanceAdder(0.0f);
            }
        }

        /// <summary>
        /// Overclock blocking test at one position. Solid tiles block unless they are platforms,
        /// and damageable tiles block only when they are force fields, so other breakable tiles are
        /// passed through (the tile destroyer breaks them). NPC rectangles flagged as solid
        /// surfaces also block.
        /// </summary>
        private bool OverclockCollides(THRoom room, Vector2 position, THCollidable localBounds)
        {
            THTileMapGroup tileMapGroup = room.GetTileMapGroup();
            int widthTiles = tileMapGroup.mWidthTiles;
            RectangleF worldBounds = localBounds.CreateBoundingRect();
            worldBounds.Offset(position);
            int left;
            int right;
            int top;
            int bottom;
            tileMapGroup.GetTileRangeExclusive(worldBounds, out left, out right, out top, out bottom);
            // Both loops include bottom and right, and the index is row-major. For example, row 3,
            // column 5 in a 40-tile-wide map is tile 125.
            for (int i = top; i <= bottom; i++)
            {
                for (int j = left; j <= right; j++)
                {
                    int tileIndex = i * widthTiles + j;
                    if (!tileMapGroup.GetPassable(tileIndex) && tileMapGroup.GetCollisionShape(tileIndex) != THTileCollisionShape.PLATFORM)
                    {
                        if (tileMapGroup.GetDamageable(tileIndex))
                        {
                            if (tileMapGroup.GetProperties(tileIndex).mType == THMapObjectType.ForceField)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            // Dead or dying NPCs and NPCs without a sprite never block.
            foreach (THNPC npc in room.GetNPCs())
            {
                if (!npc.IsDyingOrDead() && npc.GetSprite() != null)
                {
                    THCollidable worldCollisionBounds = npc.GetWorldCollisionBounds();
                    if (worldCollisionBounds.mType == THCollidableType.RECTANGLE && (worldCollisionBounds.mCollisionFlags & THSpriteCollisionFlags.SOLID_SURFACE) != 0)
                    {
                        RectangleF npcBounds = worldCollisionBounds.CreateBoundingRect();
                        if (npcBounds.Intersects(worldBounds))
                        {
                            return true;
                        }
                    }
                    else if (worldCollisionBounds.mType == THCollidableType.MULTI)
                    {
                        foreach (THCollidable child in worldCollisionBounds.GetChildCollidables())
                        {
                            if (child.mType == THCollidableType.RECTANGLE && (child.mCollisionFlags & THSpriteCollisionFlags.SOLID_SURFACE) != 0 && child.CreateBoundingRect().Intersects(worldBounds))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public bool LastTeleportFailed()
        {
            return mLastTeleportFailed;
        }

        /// <summary>
        /// Handles both the air and the overclock tier, with distance set by UpdateInternal. A
        /// double-tap in one of eight directions moves the hero up to that distance, at the
        /// farthest of 16 evenly spaced points that is free. It then runs the 35-frame cooldown and
        /// sets the visuals, particles and overclock damage from the remaining cooldown.
        /// </summary>
        private void UpdateAirTeleportAndOverclock(float elapsedFrames, float distance)
        {
            float airTeleportVisualPercent;
            // New teleports are refused during the cooldown and while paused. The cooldown itself
            // is counted in the else-branch below.
            if (mTeleportState != THGlitchTeleportState.AIR_TELEPORT_COOLDOWN && !mPaused && !mInput.GetPaused())
            {
                if ((mInput.ActionDoubleTapPressed(THInputActions.Left) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Right) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Up) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Down) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Up | THInputActions.Left) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Up | THInputActions.Right) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Down | THInputActions.Left) ||
                    mInput.ActionDoubleTapPressed(THInputActions.Down | THInputActions.Right)) && 
                    !mInput.ActionDown(THInputActions.LockPosition) && CanTeleport())
                {
                    // The air visual direction is the opposite of the aim, unlike the wall
                    // teleport.
                    mTeleportVisualDir = -GetEffectiveAimingAngle();
                    // The cooldown is armed before the destination search, so a failed attempt
                    // also costs the full 35 frames.
                    mAirTeleportCooldownTicks = 35f;
                    mTeleportState = THGlitchTeleportState.AIR_TELEPORT_COOLDOWN;
                    DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().Show();
                    mAirTeleportStart = mPosition;
                    THCollidable localCollisionBounds = GetLocalCollisionBounds();
                    Vector2 teleportOffset = Vector2.Zero;
                    // Diagonals are tested before single directions, so when a diagonal
                    // combination registers it wins over its parts.
                    if (mInput.ActionDoubleTapPressed(THInputActions.Up | THInputActions.Left))
                    {
                        teleportOffset.X = -1f;
                        teleportOffset.Y = -1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Up | THInputActions.Right))
                    {
                        teleportOffset.X = 1f;
                        teleportOffset.Y = -1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Down | THInputActions.Left))
                    {
                        teleportOffset.X = -1f;
                        teleportOffset.Y = 1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Down | THInputActions.Right))
                    {
                        teleportOffset.X = 1f;
                        teleportOffset.Y = 1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Left))
                    {
                        teleportOffset.X = -1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Right))
                    {
                        teleportOffset.X = 1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Up))
                    {
                        teleportOffset.Y = -1f;
                    }
                    else if (mInput.ActionDoubleTapPressed(THInputActions.Down))
                    {
                        teleportOffset.Y = 1f;
                    }
                    // After normalizing, a diagonal covers the same total distance as a straight
                    // move. For example, 68 up-right gives about (48.1, −48.1).
                    teleportOffset.Normalize();
                    teleportOffset *= distance;
                    Vector2 destination = mPosition + teleportOffset;
                    // Step 16 is the full distance, and each step below it is 1/16 of the distance
                    // closer. For example, with 52 pixels, step 8 is 26 pixels out.
                    int step = 16;
                    bool blocked;
                    if (mGlitchTeleportLevel == THGlitchTeleportLevel.AirTeleport)
                    {
                        // Checks full-room character collision at each point from far to near and
                        // stops at the first clear one.
                        do
                        {
                            float amount = (float)step / 16f;
                            destination = Vector2.Lerp(mPosition, mPosition + teleportOffset, amount);
                            THCollisionResults collisionResults;
                            blocked = THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), destination,
                                localCollisionBounds, Vector2.Zero, elapsedFrames, true, out collisionResults);
                            step--;
                            // Air teleport takes the first spot without collision. Because step was
                            // already decremented, it then holds the next lower step.
                            if (!blocked)
                            {
                                break;
                            }
                        }
                        while (step > 0);
                    }
                    else if (mGlitchTeleportLevel == THGlitchTeleportLevel.Overclock)
                    {
                        // The jump state is told about the teleport before the position changes.
                        if (mCurrentState == GetState(THHeroStates.JUMP))
                        {
                            ((THHeroJumpState)GetState(THHeroStates.JUMP)).OnAirTeleport();
                        }
                        // Unlike the air tier, this uses OverclockCollides, so breakable
                        // non-force-field tiles do not block the destination.
                        do
                        {
                            float amount = (float)step / 16f;
                            destination = Vector2.Lerp(mPosition, mPosition + teleportOffset, amount);
                            blocked = OverclockCollides(DalviLin.GetGameplay().GetCurrentRoom(), destination, localCollisionBounds);
                            step--;
                        }
                        while (blocked && step > 0);
                    }
                    // Step 0 after the search counts as failure and the hero stays in place. For
                    // example, if step 16 was clear the loop leaves step at 15, which counts as
                    // success.
                    if (step == 0)
                    {
                        destination = mPosition;
                        mLastTeleportFailed = true;
                    }
                    else
                    {
                        mLastTeleportFailed = false;
                    }
                    // Only the air tier reports failure, with the HUD failure, a sound and 75
                    // damage-flash frames. A failed overclock still runs the trail from the start
                    // position.
                    if (mGlitchTeleportLevel == THGlitchTeleportLevel.AirTeleport && mLastTeleportFailed)
                    {
                        DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().OnFailure();
                        DalviLin.mGame.mAudio.mWallTeleportFailureSound.Play();
                        SetDamageFlashFrames(75f);
                    }
                    else
                    {
                        if (mGlitchTeleportLevel == THGlitchTeleportLevel.Overclock)
                        {
                            // Gives 25 invincibility frames. Adding 1 undoes the decrement from
                            // the search, so step is once again the index of the chosen
                            // destination.
                            mInvincibilityFrames = 25f;
                            step += 1;
                            float stepCount = (float)step;
                            THCollidable localBounds = localCollisionBounds;
                            // The damage box is 6 pixels larger on each axis than the collision
                            // box, so enemies just beside the path are also hit.
                            localBounds.mExtents.X = localBounds.mExtents.X + 6f;
                            localBounds.mExtents.Y = localBounds.mExtents.Y + 6f;
                            RectangleF localVisualBounds = mSprite.GetLocalVisualBounds();
                            mOverclockGhostSpawner.SetEmissionScale(1f);
                            mOverclockHighlightSpawner.SetEmissionScale(1f);
                            mOverclockSquaresSpawner.SetEmissionScale(1f);
                            mOverclockShadowSpawner.SetEmissionScale(1f);
                            // Walks back from the destination (step) to the start (0). At each
                            // point it damages characters, breaks tiles and emits one particle
                            // from each trail spawner.
                            do
                            {
                                float amount = (float)step / 16f;
                                Vector2 p = Vector2.Lerp(mPosition, mPosition + teleportOffset, amount);
                                THCollidable damageBounds = localBounds;
                                damageBounds.mCenter += p;
                                THCollidable tileBounds = localCollisionBounds;
                                // The tile box is raised one pixel so the floor under the path is
                                // not broken.
                                tileBounds.mCenter.Y = tileBounds.mCenter.Y - 1f;
                                tileBounds.mCenter += p;
                                mOverclockWeapon.ComputeAOECharacterCollisionAndDamage(this, GetAllegiance(), damageBounds);
                                mOverclockTileDestroyer.DamageTilesInBounds(tileBounds);
                                // Trail alpha goes from 1 at the destination down to 0.2 at the
                                // start. For example, with stepCount 16, step 8 gives 0.6.
                                float trailAlpha = MathHelper.Lerp(0.2f, 1f, (float)step / stepCount);
                                Vector4 tint = new Vector4(1f, 1f, 1f, trailAlpha);
                                mOverclockGhostSpawner.SetPosition(p);
                                mOverclockGhostSpawner.SetTint(tint);
                                mOverclockGhostSpawner.Spawn(1, 0f, 0f);
                                RectangleF trailVisualBounds = localVisualBounds;
                                trailVisualBounds.Offset(p);
                                mOverclockHighlightSpawner.SetPosition(trailVisualBounds.Center);
                                mOverclockHighlightSpawner.SetTint(tint);
                                mOverclockHighlightSpawner.Spawn(1, 0f, 0f);
                                mOverclockSquaresSpawner.SetPosition(trailVisualBounds.Center);
                                mOverclockSquaresSpawner.SetTint(tint);
                                mOverclockSquaresSpawner.Spawn(1, 0f, 0f);
                                mOverclockShadowSpawner.SetPosition(trailVisualBounds.Center);
                                mOverclockShadowSpawner.SetTint(tint);
                                mOverclockShadowSpawner.Spawn(1, 0f, 0f);
                                step--;
                            }
                            while (step >= 0);
                            DalviLin.mGame.mAudio.mOverclockSound.Play();
                        }
                        else
                        {
                            DalviLin.mGame.mAudio.mAirTeleportSuccessSound.Play(mPosition);
                        }
                        // Clears the ground NPC before moving so the hero is not kept attached to
                        // something it left.
                        SetGroundNPC(null);
                        SetPosition(destination);
                        DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().OnSuccess();
                        // Camera smoothing is set to 30 and then gradually disabled, so the camera
                        // glides to the new spot instead of jumping.
                        DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30f);
                        DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
                        // After this call the hero is usually out of the grapple states, so the
                        // checks below take effect only if the current state still matches one of
                        // them.
                        DetachGrapple(elapsedFrames);
                        if (mCurrentState == GetState(THHeroStates.GRAPPLE_SWING) || mCurrentState == GetState(THHeroStates.GRAPPLE_REEL_IN))
                        {
                            mGrapple.GetDetachSound().Play(mGrapple.GetLatchPosition());
                            mCurrentState = THTraceGrappleSwingState.ExitSwing(this, THJumpSubState.FALL, elapsedFrames);
                        }
                        else if (mCurrentState == GetState(THHeroStates.GRAPPLE_LATCH))
                        {
                            mGrapple.GetDetachSound().Play(mGrapple.GetLatchPosition());
                            mGrapple.Detach();
                            PlayIdleAnim(true);
                            mCurrentState = SetState(THHeroStates.IDLE);
                            mCurrentState = mCurrentState.Update(elapsedFrames);
                        }
                    }
                    // Runs after success and failure alike. Show was called when the teleport
                    // started.
                    DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().StartHide();
                }
            }
            else if (mTeleportState == THGlitchTeleportState.AIR_TELEPORT_COOLDOWN && mAirTeleportCooldownTicks > 0f)
            {
                // When the cooldown reaches 0 the state returns to NONE and the charge sound
                // pauses, which allows the next teleport.
                mAirTeleportCooldownTicks -= elapsedFrames;
                if (mAirTeleportCooldownTicks <= 0f)
                {
                    mAirTeleportCooldownTicks = 0f;
                    DalviLin.mGame.mAudio.mWallTeleportChargeSound.Pause();
                    mTeleportState = THGlitchTeleportState.TELEPORT_NONE;
                }
                else if (mGlitchTeleportLevel == THGlitchTeleportLevel.Overclock && mAirTeleportCooldownTicks > 17.5f)
                {
                    // During the first half of the overclock cooldown (above 17.5 ticks), tiles
                    // around the hero keep being broken. The box is 2 pixels wider on X and raised
                    // one pixel, like the trail box.
                    THCollidable tileDamageBounds = GetLocalCollisionBounds();
                    tileDamageBounds.mExtents.X = tileDamageBounds.mExtents.X + 2f;
                    tileDamageBounds.mCenter.Y = tileDamageBounds.mCenter.Y - 1f;
                    tileDamageBounds.mCenter += mPosition;
                    mOverclockTileDestroyer.DamageTilesInBounds(tileDamageBounds);
                }
            }
            // The visual percent is squared and still positive through most of the cooldown, so
            // the sound, static and particles fade out smoothly.
            airTeleportVisualPercent = GetAirTeleportVisualPercent();
            if (airTeleportVisualPercent > 0f)
            {
                DalviLin.mGame.mAudio.mWallTeleportChargeSound.SetVolume(airTeleportVisualPercent);
                DalviLin.mGame.mAudio.mWallTeleportChargeSound.SetPitch(airTeleportVisualPercent);
                mStaticOffsetRandomizeFrames += elapsedFrames;
                if (mStaticOffsetRandomizeFrames >= 8f)
                {
                    // Re-randomized on the same 1–8 frame schedule as the wall teleport.
                    mStaticOffsetRandomizeFrames = DalviLin.mGame.GetDateTimeRandom().Next(0, 8);
                    mStaticOffset = new Vector2((float)DalviLin.mGame.GetDateTimeRandom().NextDouble(), (float)DalviLin.mGame.GetDateTimeRandom().NextDouble());
                }
                mTeleportVisualIntervalTicks -= elapsedFrames;
                if (mTeleportVisualIntervalTicks <= 0f)
                {
                    mTeleportVisualIntervalTicks = 1f;
                    // Unlike the wall teleport, the full percent is used here, not half of it.
                    float adder = GetAirTeleportVisualPercent();
                    DalviLin.GetGameplay().SetScreenDistortionChanceAdder(adder);
                }
                // The ghost spawner exists only in the Overclock tier, and the other three
                // spawners are allocated together with it. The air tier skips this.
                if (mOverclockGhostSpawner != null)
                {
                    Vector4 tint = new Vector4(1f, 1f, 1f, airTeleportVisualPercent);
                    mOverclockGhostSpawner.SetPosition(mPosition);
                    mOverclockGhostSpawner.SetTint(tint);
                    mOverclockGhostSpawner.SetEmissionScale(1f);
                    RectangleF visualBounds = GetVisualBounds();
                    mOverclockHighlightSpawner.SetPosition(visualBounds.Center);
                    mOverclockHighlightSpawner.SetTint(tint);
                    mOverclockHighlightSpawner.SetEmissionScale(1f);
                    mOverclockSquaresSpawner.SetPosition(visualBounds.Center);
                    mOverclockSquaresSpawner.SetTint(tint);
                    mOverclockSquaresSpawner.SetEmissionScale(1f);
                    mOverclockShadowSpawner.SetPosition(visualBounds.Center);
                    mOverclockShadowSpawner.SetTint(tint);
                    mOverclockShadowSpawner.SetEmissionScale(1f);
                }
            }
            else
            {
                // Once the visuals end, distortion is cleared and all four spawners stop emitting.
                DalviLin.GetGameplay().SetScreenDistortionChanceAdder(0f);
                if (mOverclockGhostSpawner != null)
                {
                    mOverclockGhostSpawner.SetEmissionScale(0f);
                    mOverclockHighlightSpawner.SetEmissionScale(0f);
                    mOverclockSquaresSpawner.SetEmissionScale(0f);
                    mOverclockShadowSpawner.SetEmissionScale(0f);
                }
            }
            // The overclock weapons are updated every frame, not only during a teleport, and both
            // receive the hero's position as their two position arguments.
            if (mGlitchTeleportLevel == THGlitchTeleportLevel.Overclock)
            {
                mOverclockWeapon.Update(elapsedFrames, true, this, mPosition, mPosition, mVelocity, 0f, 0f, mSprite.GetFlip());
                mOverclockTileDestroyer.Update(elapsedFrames, true, this, mPosition, mPosition, mVelocity, 0f, 0f, mSprite.GetFlip());
                // Ghost particles deal damage through the overclock weapon, with a 0.25 argument,
                // while more than 8.75 cooldown ticks remain (the first 26.25 frames).
                if (mAirTeleportCooldownTicks > 8.75f)
                {
                    THParticleBuffer buffer = mOverclockGhostSpawner.GetBuffer();
                    if (buffer.GetAliveCount() > 0)
                    {
                        buffer.ComputeDamage(this, mOverclockWeapon, 0.25f);
                    }
                }
            }
        }

        /// <summary>
        /// Plays the drone-deploy animation and returns IDLE for the caller to store. When
        /// crouching, it jumps to the last key frame, so the hero does not appear to stand up
        /// first.
        /// </summary>
        public THCharacterState EnterDroneControlAnimation()
        {
            mSprite.PlayAnimation("DeployDrone", true);
            if (mCurrentState == GetState(THHeroStates.CROUCHWALK) || mCurrentState == GetState(THHeroStates.CROUCH))
            {
                THSprite sprite = (THSprite)mSprite;
                sprite.SetFrameIndex(sprite.GetKeyFrameCount() - 1);
            }
            return SetState(THHeroStates.IDLE);
        }

        /// <summary>
        /// Starts the shield fading in or out. ElevateToTerrain runs on a copy of the position, so
        /// the hero is not moved. Its result decides the animation: deploy when turning on, and a
        /// Hatch animation followed by Idle when turning off.
        /// </summary>
        internal void ActivateForceShield(bool onoff)
        {
            Vector2 position = mPosition;
            int groundTile;
            bool elevated = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, GetLocalCollisionBounds().CreateBoundingRect(), false, false, out groundTile, this);
            // Turning on always restarts the fade from 0, even if the shield was already fading or
            // active.
            if (onoff)
            {
                mForceShieldFadeInTicks = 0f;
                mForceShieldState = THForceShieldState.FADEIN;
                mForceShieldSprite.SetVisible(true);
                DalviLin.mGame.mAudio.mSaveStationActivateSound.Play(mPosition);
                if (elevated)
                {
                    EnterDroneControlAnimation();
                    return;
                }
            }
            else if (mForceShieldState != THForceShieldState.INACTIVE)
            {
                // Fade-out always starts from 30, so it lasts 30 frames however far the fade-in
                // got. It is skipped when the shield is already INACTIVE.
                mForceShieldFadeInTicks = 30f;
                mForceShieldState = THForceShieldState.FADEOUT;
                if (elevated)
                {
                    mSprite.PlayAnimation("Hatch", true);
                    mSprite.QueueAnimation("Idle", 0);
                }
            }
        }

        /// <summary>
        /// Hides the shield with no fade-out and returns it to INACTIVE at once.
        /// </summary>
        internal void DisableForceShieldImmediate()
        {
            mForceShieldState = THForceShieldState.INACTIVE;
            mForceShieldSprite.SetVisible(false);
        }

        /// <summary>
        /// FADEIN counts as active here, although only ACTIVE blocks damage in TakeDamage and
        /// LeechDamage.
        /// </summary>
        public bool ForceShieldActive()
        {
            return mForceShieldState == THForceShieldState.ACTIVE || mForceShieldState == THForceShieldState.FADEIN;
        }

        /// <summary>
        /// Moves the fade, tints the shield between black and dark red by the fade fraction, and
        /// keeps the shield sprite on the hero with the same flip.
        /// </summary>
        internal void UpdateForceShield(float elapsedFrames)
        {
            if (mForceShieldState != THForceShieldState.INACTIVE)
            {
                float t = 1f;
                if (mForceShieldState == THForceShieldState.FADEIN)
                {
                    mForceShieldFadeInTicks += elapsedFrames;
                    // Any overshoot is clamped to 30 before the switch to ACTIVE, so t reaches
                    // exactly 1.
                    if (mForceShieldFadeInTicks > 30f)
                    {
                        mForceShieldFadeInTicks = 30f;
                        mForceShieldState = THForceShieldState.ACTIVE;
                    }
                    // For example, 15 fade ticks gives t = 0.5, halfway between black and dark
                    // red.
                    t = mForceShieldFadeInTicks / 30f;
                }
                else if (mForceShieldState == THForceShieldState.FADEOUT)
                {
                    mForceShieldFadeInTicks -= elapsedFrames;
                    if (mForceShieldFadeInTicks < 0f)
                    {
                        mForceShieldFadeInTicks = 0f;
                        mForceShieldState = THForceShieldState.INACTIVE;
                        mForceShieldSprite.SetVisible(false);
                    }
                    t = mForceShieldFadeInTicks / 30f;
                }
                Color tint = Color.Lerp(Color.Black, Color.DarkRed, t);
                mForceShieldSprite.SetTint(tint);
                mForceShieldSprite.SetPosition(mPosition);
                mForceShieldSprite.SetFlip(mSprite.GetFlip());
                mForceShieldSprite.Update(elapsedFrames);
                // Keeps the damage-flash counter at 2 or above while the shield is visible. It
                // adds 2 only when the counter is below 2.
                if (mDamageFlashFrames < 2f)
                {
                    mDamageFlashFrames += 2f;
                }
            }
        }

        /// <summary>
        /// Drowning is processed once every 60 frames without air. Each tick removes 15 stamina
        /// with a sound, and once stamina is spent each tick leeches 200 damage instead. Breathing
        /// restores 600 stamina, so going from full takes 40 ticks (2400 frames) before damage
        /// starts.
        /// </summary>
        internal override void UpdateStamina(float elapsedFrames)
        {
            if (!mCanBreathe)
            {
                mDrowningFrames -= elapsedFrames;
                if (mDrowningFrames <= 0f)
                {
                    // Adds 60 rather than setting it to 60, so a large elapsed time does not lose
                    // the leftover frames.
                    mDrowningFrames += 60f;
                    // Checks for stamina above zero before subtracting, so the last tick can take
                    // it below zero. It is set to 0 on the next tick.
                    if (mStaminaPoints > 0f)
                    {
                        mStaminaPoints -= 15f;
                        DalviLin.mGame.mAudio.mBreathMeterSound.Play();
                        return;
                    }
                    mStaminaPoints = 0f;
                    // An ACTIVE shield makes the leech return NONE, so no wound sound plays while
                    // shielded.
                    THDamageResult damageResult = LeechDamage(200);
                    if ((damageResult == THDamageResult.WOUNDED || damageResult == THDamageResult.DIED) && mWoundSound != null)
                    {
                        mWoundSound.Play(mPosition);
                        return;
                    }
                }
            }
            else
            {
                mStaminaPoints = 600f;
                mDrowningFrames = 60f;
            }
        }

        /// <summary>
        /// Per-frame order: drone HP regen (only while this is the active hero and not paused), the
        /// teleport logic for the current tier, the base update, tendrils, then the shield. A
        /// teleport position change is therefore made before the base update runs.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (!mPaused && GetIsActiveHero())
            {
                DalviLin.GetGameplay().GetDrone().UpdateHPRegen(elapsedFrames);
            }
            // Tiers below WallTeleport run no teleport update. The air tier moves up to 52 pixels
            // and the Overclock tier up to 68.
            switch (mGlitchTeleportLevel)
            {
                case THGlitchTeleportLevel.WallTeleport:
                    UpdateWallTeleport(elapsedFrames);
                    break;
                case THGlitchTeleportLevel.AirTeleport:
                    UpdateAirTeleportAndOverclock(elapsedFrames, 52f);
                    break;
                case THGlitchTeleportLevel.Overclock:
                    UpdateAirTeleportAndOverclock(elapsedFrames, 68f);
                    break;
            }
            base.UpdateInternal(elapsedFrames);
            UpdateTendrils(elapsedFrames);
            UpdateForceShield(elapsedFrames);
        }

        /// <summary>
        /// Single plain pass with the default technique. It is skipped entirely while an NPC has
        /// swallowed the hero.
        /// </summary>
        internal void DrawNormal(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mSwallowNPC != null)
            {
                return;
            }
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
            mSprite.Draw(spriteBatch);
            spriteBatch.End();
        }

        /// <summary>
        /// Draws the air-teleport afterimage over the normal sprite. Each ghost is drawn at a
        /// random point between the current position and mAirTeleportStart, up to the visual
        /// percent. A patch of the tile-set render target sometimes overlays the sprite as static.
        /// </summary>
        internal void DrawAirTeleport(SpriteBatch spriteBatch, Effect effect)
        {
            if (mSwallowNPC != null)
            {
                return;
            }
            float airTeleportVisualPercent = GetAirTeleportVisualPercent();
            effect.CurrentTechnique = effect.Techniques["GlitchTechnique"];
            THSprite sprite = (THSprite)mSprite;
            THFrameData currentFrame = sprite.GetCurrentFrame();
            Vector2 textureSize = new Vector2(sprite.GetTexture().Width, sprite.GetTexture().Height);
            // The frame's origin minus its crop gives the pivot within the cropped frame. It is
            // used both as the static draw origin and to align the static source rectangle.
            Vector2 center = new Vector2(currentFrame.mOriginX - currentFrame.mCropX, currentFrame.mOriginY - currentFrame.mCropY);
            THGraphics.SetEffectParameter(effect, "StaticOffset", mStaticOffset);
            THGraphics.SetEffectParameter(effect, "TraceTextureSize", textureSize);
            THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
            Vector2 position = mPosition;
            for (int i = 0; i < AirGlitchGhosts.Length; i++)
            {
                GlitchGhost ghost = AirGlitchGhosts[i];
                THGraphics.SetEffectParameter(effect, "StaticMin_StaticMax", new Vector2(ghost.StaticMin, ghost.StaticMax));
                float amount = 0f;
                // At full intensity a ghost can be anywhere along the path. As the cooldown ends
                // the ghosts pull back onto the hero.
                amount = DalviLin.mGame.GetDateTimeRandom().NextFloat(0f, airTeleportVisualPercent);
                Vector2 ghostPosition = Vector2.Lerp(mPosition, mAirTeleportStart, amount);
                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                // The sprite is moved for each ghost and restored after the loop, so later draws
                // and updates see the real position.
                mSprite.SetPosition(ghostPosition);
                mSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
            mSprite.SetPosition(position);
            // The static overlay appears with chance 0.5 × visual percent per draw.
            if (DalviLin.mGame.GetDateTimeRandom().NextDouble() < 0.5f * airTeleportVisualPercent)
            {
                Texture2D tileSetRenderTarget = DalviLin.GetGameplay().GetTileSetRenderTarget();
                THGraphics.SetEffectParameter(effect, "StaticMin_StaticMax", new Vector2(0.5f, 0.625f));
                RectangleF sourceRect = (RectangleF)currentFrame.GetSourceRect();
                // Scales the random offset to the render target and snaps it down to an 8-pixel
                // grid. For example, offset (0.3, 0.7) on a 256×128 target gives (76.8, 89.6),
                // which becomes (72, 88), then the frame pivot is subtracted.
                Vector2 staticSourcePosition = mStaticOffset * new Vector2(tileSetRenderTarget.Width, tileSetRenderTarget.Height);
                staticSourcePosition /= 8f;
                staticSourcePosition.X = (float)Math.Floor(staticSourcePosition.X);
                staticSourcePosition.Y = (float)Math.Floor(staticSourcePosition.Y);
                staticSourcePosition *= 8f;
                staticSourcePosition -= center * Vector2.One;
                sourceRect.SetPosition(staticSourcePosition);
                // The draw position is truncated to whole pixels so the static lines up with the
                // point-sampled sprite.
                Vector2 drawPosition = new Vector2((int)mPosition.X, (int)mPosition.Y);
                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                spriteBatch.Draw(tileSetRenderTarget, drawPosition, (Rectangle)sourceRect, Color.White, 0f, center, Vector2.One, mSprite.GetFlip(), 0f);
                spriteBatch.End();
            }
        }

        /// <summary>
        /// One shader pass whose strength follows the linear overclock percent. It also uses the
        /// cellular automata texture with 4-pixel grid cells.
        /// </summary>
        internal void DrawOverclock(SpriteBatch spriteBatch, Effect effect)
        {
            if (mSwallowNPC != null)
            {
                return;
            }
            float overclockPercent = GetOverclockPercent();
            effect.CurrentTechnique = effect.Techniques["OverclockTechnique"];
            Texture2D texture = ((THSprite)mSprite).GetTexture();
            Vector2 textureSize = new Vector2(texture.Width, texture.Height);
            THGraphics.SetEffectParameter(effect, "OverclockAmount", overclockPercent);
            THGraphics.SetEffectParameter(effect, "StaticOffset", mStaticOffset);
            THGraphics.SetEffectParameter(effect, "TraceTextureSize", textureSize);
            THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
            THGraphics.SetEffectParameter(effect, "CellularAutomataTexture", DalviLin.GetGameplay().GetCellularAutomataTexture());
            THGraphics.SetEffectParameter(effect, "GridCellSize", 4f);
            spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
            mSprite.Draw(spriteBatch);
            spriteBatch.End();
        }

        /// <summary>
        /// Draws three glitch ghosts for the wall charge, each with its static band. Each ghost may
        /// be shifted along mTeleportVisualDir by an amount that depends on its index and the
        /// visual percent. A tile-set static patch is sometimes overlaid.
        /// </summary>
        internal void DrawWallTeleport(SpriteBatch spriteBatch, Effect effect)
        {
            if (mSwallowNPC != null)
            {
                return;
            }
            float wallTeleportVisualPercent = GetWallTeleportVisualPercent();
            effect.CurrentTechnique = effect.Techniques["GlitchTechnique"];
            THSprite sprite = (THSprite)mSprite;
            THFrameData currentFrame = sprite.GetCurrentFrame();
            Vector2 textureSize = new Vector2(sprite.GetTexture().Width, sprite.GetTexture().Height);
            Vector2 center = new Vector2(currentFrame.mOriginX - currentFrame.mCropX, currentFrame.mOriginY - currentFrame.mCropY);
            THGraphics.SetEffectParameter(effect, "StaticOffset", mStaticOffset);
            THGraphics.SetEffectParameter(effect, "TraceTextureSize", textureSize);
            THGraphics.SetEffectParameter(effect, "ObjectPosition", mPosition);
            Vector2 position = mPosition;
            for (int i = 0; i < mWallGlitchGhosts.Length; i++)
            {
                GlitchGhost ghost = mWallGlitchGhosts[i];
                THGraphics.SetEffectParameter(effect, "StaticMin_StaticMax", new Vector2(ghost.StaticMin, ghost.StaticMax));
                float ghostOffset = 0.0f;
                // Each ghost's shift chance is its OffsetChance times the visual percent. For
                // example, ghost 2 at full charge shifts half the time.
                if (DalviLin.mGame.GetDateTimeRandom().NextDouble() < ghost.OffsetChance * wallTeleportVisualPercent)
                {
                    switch (i)
                    {
                        // A random shift of −16 to 15 pixels, scaled by intensity. For example, a
                        // roll of 28 at percent 0.5 gives 6.
                        case 0:
                            ghostOffset = DalviLin.mGame.GetDateTimeRandom().Next(0, 32);
                            ghostOffset -= 16f;
                            ghostOffset *= wallTeleportVisualPercent;
                            break;
                        // Steps in multiples of 8. For example, percent 1 gives (5 − 3) × 8 = 16,
                        // 0.5 gives (3 − 3) × 8 = 0, and 0.1 gives (1 − 3) × 8 = −16.
                        case 1:
                            ghostOffset = wallTeleportVisualPercent;
                            ghostOffset *= 5f;
                            ghostOffset = (float)Math.Ceiling(ghostOffset);
                            ghostOffset -= 3f;
                            ghostOffset *= 8f;
                            break;
                        // Steps in multiples of 16. For example, percent 1 gives (3 − 2) × 16 =
                        // 16, 0.5 gives 0, and 0.2 gives −16.
                        case 2:
                            ghostOffset = wallTeleportVisualPercent;
                            ghostOffset *= 3f;
                            ghostOffset = (float)Math.Ceiling(ghostOffset);
                            ghostOffset -= 2f;
                            ghostOffset *= 16f;
                            break;
                    }
                }
                Vector2 ghostShift = mTeleportVisualDir * ghostOffset;
                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                mSprite.SetPosition(position + ghostShift);
                mSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
            mSprite.SetPosition(position);
            // The wall static overlay is rarer than the air one, with chance 0.1 × visual percent.
            if (DalviLin.mGame.GetDateTimeRandom().NextDouble() < 0.1f * wallTeleportVisualPercent)
            {
                Texture2D tileSetRenderTarget = DalviLin.GetGameplay().GetTileSetRenderTarget();
                THGraphics.SetEffectParameter(effect, "StaticMin_StaticMax", new Vector2(0.5f, 0.625f));
                RectangleF sourceRect = (RectangleF)currentFrame.GetSourceRect();
                Vector2 staticSourcePosition = mStaticOffset * new Vector2(tileSetRenderTarget.Width, tileSetRenderTarget.Height);
                staticSourcePosition /= 8f;
                staticSourcePosition.X = (float)Math.Floor(staticSourcePosition.X);
                staticSourcePosition.Y = (float)Math.Floor(staticSourcePosition.Y);
                staticSourcePosition *= 8f;
                staticSourcePosition -= center * Vector2.One;
                sourceRect.SetPosition(staticSourcePosition);
                Vector2 drawPosition = new Vector2((int)mPosition.X, (int)mPosition.Y);
                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                spriteBatch.Draw(tileSetRenderTarget, drawPosition, (Rectangle)sourceRect, Color.White, 0f, center, Vector2.One, mSprite.GetFlip(), 0f);
                spriteBatch.End();
            }
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Draws nothing when hidden or when the hero's stored world layer or room name differs
            // from the current room's.
            if (!mIsVisible || mCurrentWorldName != DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetName() || mCurrentRoomName != DalviLin.GetGameplay().GetCurrentRoom().GetName())
            {
                return;
            }
            // Tendrils are drawn first so the body passes draw over them.
            if (mTendrils != null)
            {
                mTendrils.Draw(spriteBatch, camera);
            }
            // Set once before the passes, and each pass uses whichever effect it is given.
            THGraphics.SetEffectParameter(effect, "WhiteFade", mWhiteFade);
            // Wall visuals take priority over overclock visuals. Air-teleport ghosts are drawn in
            // addition to the main pass, not instead of it.
            if (DoingWallGlitchTeleportVisuals())
            {
                DrawWallTeleport(spriteBatch, effect);
            }
            else if (DoingOverclockVisuals())
            {
                DrawOverclock(spriteBatch, effect);
            }
            else
            {
                DrawNormal(spriteBatch, camera, effect);
            }
            if (DoingAirGlitchTeleportVisuals())
            {
                DrawAirTeleport(spriteBatch, effect);
            }
            // Only weapons whose RequiresUpdate returns true draw their character overlay.
            foreach (THWeapon weapon in mAllItems)
            {
                if (weapon.RequiresUpdate())
                {
                    weapon.DrawCharacter(spriteBatch, camera);
                }
            }
            if (mForceShieldState != THForceShieldState.INACTIVE)
            {
                // The shield is drawn last, additively, with the game's sprite effect instead of
                // the effect passed in, so it brightens everything beneath it.
                effect = DalviLin.mGame.GetSpriteEffect();
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
                mForceShieldSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }
    }
}
