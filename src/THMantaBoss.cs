/*
 * A boss that the player steers directly. Each update reads the game's own input to move an anchor
 * point inside a room region, adds a wave offset to it, and fires two weapons on separate
 * cooldowns. At the same time it drives the hero Indra through its own input object, which it
 * installs as her input override when the room activates. That script patrols her between bounds,
 * fires every TRACE_ROF frames and presses Up. The expected order is the constructor, then
 * OnRoomEnter (weapons), OnRoomActivate (regions, equipment, override), and finally Die, which
 * hands Indra's input back and pushes a dream state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace WelveRex {
    [THFactory(typeof(THMantaBoss))]
    class THMantaBoss : THBoss {
        #region Type Declarations

        /// <summary>
        /// Only the two Switch methods set this value: HOVER at construction, BOMBING through
        /// SwitchToBombingState.
        /// </summary>
        enum THMantaBossState
        {
            HOVER,
            BOMBING,
        }

        #endregion

        /// <summary>
        /// Running total of frames, passed to ComputeWaveMotion as its time argument.
        /// </summary>
        public float mElapsedFrames;
        THWeapon mAuxWeapon;
        THWeapon mBombWeapon;
        float mAuxCooldown;
        float mBombCooldown;
        THMantaBossState mState;
        /// <summary>
        /// Taken from the room's "MantaBounds" region in OnRoomActivate and used to clamp
        /// mGeneralPosition.
        /// </summary>
        RectangleF mMovementBounds;

        /// <summary>
        /// These are the per-beat and amplitude arguments for ComputeWaveMotion; X uses half the Y
        /// rate and the same amplitude.
        /// </summary>
        static float WAVE_AMPLITUDE_Y = 8;
        static float WAVE_PER_BEAT_Y = 1;
        static float WAVE_AMPLITUDE_X = 8;
        static float WAVE_PER_BEAT_X = 1/2.0f;

        public static void AddToFactory() {
            THNPCFactory.AddDelegate("MantaBoss", new THNPCCreationDelegate(THMantaBoss.Create));
        }

        /// <summary>
        /// Returns null once the save marks this map object as completed, so a beaten boss is not
        /// spawned again.
        /// </summary>
        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
            if (!DalviLin.mGame.GetCurrentSave().IsCompleted(mapObject.mName)) {
                return new THMantaBoss(content, npcData, position);
            }
            return null;
        }

        public THMantaBoss(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position) :
            base(content, npcData, position, null) {
                // Enters hover first, so the idle animation plays and the sprite is locked to the
                // beat from the start.
                SwitchToHoverState();

                mGeneralPosition = position;

                mSprite.SetPosition(position);
                mFacing = THFacingDirs.Left;

                mIndra = DalviLin.GetGameplay().GetIndra();
                // Indra's scripted input is built from the settings data; OnRoomActivate installs
                // it as her input override.
                mIndraInput = new THInput(DalviLin.mGame.GetSettingsData());
        }

        public override void OnRoomEnter(THRoom room) {
            base.OnRoomEnter(room);

            // Weapons are looked up by name on every room entry; UpdateInternal fires both.
            mAuxWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("MantaBullet1");
            mBombWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("MantaBomb");
        }
        public override void OnRoomActivate() {
            base.OnRoomActivate();

            THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
            // Indexing [0] requires at least one matching region; an empty list throws.
            List<THGenericRegion> genericRegions = currentRoom.GetGenericRegionsMatching("MantaBounds");
            mMovementBounds = genericRegions[0].GetBounds().CreateBoundingRect();

            genericRegions = currentRoom.GetGenericRegionsMatching("IndraBounds");
            mIndraBounds = genericRegions[0].GetBounds().CreateBoundingRect();

            // The item goes into slot 0 both in the save and on the live Indra, and then her
            // controls are switched to mIndraInput.
            DalviLin.mGame.GetCurrentSave().EquipItem(THHeroType.Indra, "DataDisruptor", 0 /*slot*/);
            mIndra.EquipItem("DataDisruptor", 0 /*slot*/);
            mIndra.SetInputOverride(mIndraInput);
        }

        internal void SwitchToHoverState() {
            mState = THMantaBossState.HOVER;
            mSprite.PlayAnimation("MantaBossFrontIdle", true);

            mSprite.SetLockToBeat(true);
        }

        internal void SwitchToBombingState(float damageAmount) {
            // Unlike SwitchToHoverState, this leaves the sprite's beat lock as it was.
            GetAdditionalSound("Roar2").Play();
            mState = THMantaBossState.BOMBING;
            mSprite.PlayAnimation("MantaBossSideIdle", true);
        }

        protected override void UpdateInternal(float elapsedFrames) {
            // Movement, firing and Indra's script run only while the boss is alive and not dying;
            // the base update always runs.
            if (mIsAlive && !mIsDying) {
                THInput i;

                i = DalviLin.mGame.mInput;
                // Velocity is rebuilt each frame, so each held direction adds one unit per frame
                // and opposite keys cancel out. A diagonal gives (1,1).
                mVelocity = Vector2.Zero;

                if (i.ActionDown(THInputActions.Up)) {
                    mVelocity.Y--;
                }
                if (i.ActionDown(THInputActions.Down)) {
                    mVelocity.Y++;
                }
                if (i.ActionDown(THInputActions.Left)) {
                    mVelocity.X--;
                }
                if (i.ActionDown(THInputActions.Right)) {
                    mVelocity.X++;
                }

                // Holding Right with elapsedFrames 2 moves the anchor 2 units. Only the anchor is
                // clamped; the wave offset is added afterwards.
                mGeneralPosition += mVelocity * elapsedFrames;
                mGeneralPosition.X = MathHelper.Clamp(mGeneralPosition.X, mMovementBounds.X, mMovementBounds.Right);
                mGeneralPosition.Y = MathHelper.Clamp(mGeneralPosition.Y, mMovementBounds.Y, mMovementBounds.Bottom);

                mElapsedFrames += elapsedFrames;
                mPosition = mGeneralPosition + ComputeWaveMotion(
                    mElapsedFrames,
                    0,
                    WAVE_PER_BEAT_X,
                    WAVE_PER_BEAT_Y,
                    WAVE_AMPLITUDE_X,
                    WAVE_AMPLITUDE_Y);

                // The cooldown counts down and stops at 0 while idle, so a shot is ready as soon
                // as Item1 is pressed.
                mAuxCooldown -= elapsedFrames;
                if (mAuxCooldown <= 0) {
                    mAuxCooldown = 0;

                    if (i.ActionDepressed(THInputActions.Item1)) {
                        // The two shots are symmetric about 90 degrees, at 110 and 70, from
                        // separate muzzles.
                        mAuxWeapon.Fire(this, "Muzzle1", mAllegiance, MathHelper.ToRadians(110));
                        mAuxWeapon.Fire(this, "Muzzle2", mAllegiance, MathHelper.ToRadians(70));

                        mAuxCooldown = mAuxWeapon.GetCoolDown();
                    }
                }

                mBombCooldown -= elapsedFrames;
                if (mBombCooldown <= 0) {
                    mBombCooldown = 0;

                    if (i.ActionDepressed(THInputActions.Item2)) {
                        // The bomb keeps its own cooldown, so it does not depend on the aux
                        // weapon's timing.
                        mBombWeapon.Fire(this, "Muzzle3", mAllegiance, MathHelper.ToRadians(90));

                        mBombCooldown = mBombWeapon.GetCoolDown();
                    }
                }

                // Indra's script runs after the boss has moved, so it checks her against this
                // frame's collision bounds.
                UpdateIndra(elapsedFrames);
            }

            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Frame counts for Indra's fire period and for how often she re-chooses her movement.
        /// </summary>
        const float TRACE_ROF = 16;
        const float TRACE_REACTION_TIME = 10;
        const float SPEED = 1.5f;

        Vector2 mGeneralPosition;
        THInput mIndraInput;
        RectangleF mIndraBounds;
        THIndra mIndra;
        THFacingDirs mIndraMovingDir = THFacingDirs.Left;
        float mIndraFireTicks = TRACE_ROF;
        float mIndraReactionTimeTicks = TRACE_REACTION_TIME;
        THInputActions mIndraMovementAction;
        /// <summary>
        /// The override's current state is shifted into its last state before this frame's actions
        /// are set.
        /// </summary>
        internal void UpdateIndra(float elapsedFrames) {
            mIndraInput.CopyCurrentToLast();

            // She patrols: moving left flips to right once her X drops below the left bound, and
            // back again at the right bound.
            if (mIndraMovingDir == THFacingDirs.Left) {
                if (mIndra.GetPosition().X < mIndraBounds.X) {
                    mIndraMovingDir = THFacingDirs.Right;
                }
            } else {
                if (mIndra.GetPosition().X >= mIndraBounds.Right) {
                    mIndraMovingDir = THFacingDirs.Left;
                }
            }

            mIndraFireTicks -= elapsedFrames;
            if (mIndraFireTicks <= 0) {
                // Adding the period rather than resetting to it keeps the average rate. For
                // example, ticks 1 with elapsed 3 gives -2, then 14.
                mIndraFireTicks += TRACE_ROF;

                mIndraInput.SetActionDown(THInputActions.Item1);
            }

            THCollidable collisionBounds = GetWorldCollisionBounds();

            mIndraReactionTimeTicks -= elapsedFrames;
            if (mIndraReactionTimeTicks <= 0) {
                // This resets to the full value, so a choice is made at most once every 10 frames
                // and is held in between. Until the first choice, the field keeps its default.
                mIndraReactionTimeTicks = TRACE_REACTION_TIME;

                // When her X is inside the boss's horizontal collision span she presses only Up;
                // otherwise she presses her patrol direction combined with Up.
                if (mIndra.GetPosition().X >= collisionBounds.GetLeft() &&
                     mIndra.GetPosition().X < collisionBounds.GetRight()) {
                    mIndraMovementAction = THInputActions.Up;
                } else {
                    if (mIndraMovingDir == THFacingDirs.Left) {
                        mIndraMovementAction = THInputActions.Left;
                    } else if (mIndraMovingDir == THFacingDirs.Right) {
                        mIndraMovementAction = THInputActions.Right;
                    }
                    mIndraMovementAction |= THInputActions.Up;
                }
            }

            mIndraInput.SetActionDown(mIndraMovementAction);
        }

        public override void BeginDeath() {
            base.BeginDeath();

            // Clears Indra's scripted input so she stops acting while the boss dies.
            mIndraInput.Clear();
        }

        public override void Die() {
            base.Die();

            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(mNPCData.mName);
            // Returns Indra to her normal input before the dream state takes over with the current
            // room.
            mIndra.SetInputOverride(null);
            DalviLin.GetGameplay().GetStateManager().AddState(new THDreamState(DalviLin.GetGameplay().GetCurrentRoom(), mIndra));
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect) {
            if (mIsAlive && mSprite.GetVisible()) {
                // Intensity is the fraction of hit points lost; 30 of 100 left gives 0.7.
                float intensity = 1 - (float)mHitPoints / (float)mMaxHitPoints;
                intensity = MathHelper.Clamp(intensity, 0, 1);

                // Twenty flash frames give 0.75. While dying, at half the death duration the decay
                // is 0.5 squared, or 0.25, times 0.75 for 0.1875, and the larger value wins. The
                // duration check avoids dividing by zero.
                float staticAmount = mDamageFlashFrames * 0.75f / 20f;
                if (IsDying() && mNPCData.mDeathDuration > 0) {
                    float deathDecay = 1 - mDeathTicks / mNPCData.mDeathDuration;
                    deathDecay = (float)Math.Pow(deathDecay, 2);

                    staticAmount = MathHelper.Max(staticAmount, deathDecay * 0.75f);
                }

                if (mDamageFlashFrames > 0 || IsDying()) {
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                } else {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }

                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(
                    staticAmount, intensity, 0, 0));
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

                // The sprite is drawn once for each pass of the chosen technique in immediate
                // mode.
                foreach (EffectPass pass in effect.CurrentTechnique.Passes) {
                    mSprite.Draw(spriteBatch);
                    pass.Apply();
                }

                spriteBatch.End();
            }
        }
    }
}
