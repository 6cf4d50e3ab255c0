/*
 * Runs a map-placed portal that moves the drone hero between the Breach world layer and the other
 * layer. The constructor sets up the sprite, looping sound, particle spawner and damage weapon
 * from the map object. GetButtonPromptDetectionType and OnButtonPrompt gate the interaction, and
 * CanTeleport checks that the hero would land in open space before a transition UI state is
 * pushed. Room enter, exit and deactivate callbacks start, pause and release the particle and
 * sound resources. While the save does not allow entering the breach, the visible portal's
 * particles damage foes.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THBreachPortal : DalviLinObject
    {
        /// <summary>
        /// Passed to the sprite as its tint in the constructor; DrawPostFG draws with the sprite's
        /// tint, so this colour is what appears on screen.
        /// </summary>
        static internal readonly Color mColor = new Color(255, 68, 68);

        protected enum PortalStates
        {
            IDLE
        }

        protected THMapObject mMapObject;
        /// <summary>
        /// A portal in the Breach layer prompts to exit; one in any other layer prompts to enter.
        /// </summary>
        THWorldLayerType mTileMapGroupType;

        protected PortalStates mState;
        RectangleF mBounds;
        /// <summary>
        /// Hidden portals emit no particles, show no prompt, deal no damage and are not drawn;
        /// SetVisible can reveal them later.
        /// </summary>
        bool mVisible = true;
        THSoundEffect mSoundEffect;

        THParticleSpawner mParticleSpawner;
        THWeapon mWeapon;

        const float RESET_FRAMES = 10;
        const float PULSE_DURATION = 90;


        /// <summary>
        /// The base class is placed at the map object's top-left, while mBounds keeps the full
        /// rectangle, which is used for collision, prompts, sound position and drawing.
        /// </summary>
        public THBreachPortal(THMapObject mapObject, ContentManager content, THWorldLayerType groupType) : base(mapObject.GetBounds().Location)
        {
            mMapObject = mapObject;
            mTileMapGroupType = groupType;

            mSprite = new THSprite(content, "Content/Art/Sprites/Packed/Doors.xml");

            // The animation is chosen per map object, so different portals can play different
            // loops from the same sprite sheet.
            String animationId = mapObject.GetProperty("IdleAnimation");
            mBounds = mapObject.GetBounds();

            mSprite.PlayAnimation(animationId, true);
            ((THSprite)mSprite).SetTint(mColor);

            bool hidden = mapObject.GetPropertyAsBool("Hidden");
            mVisible = !hidden;

            mState = PortalStates.IDLE;

            mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER;

            // The sound loops and is positioned at the portal centre; OnRoomExit pauses it,
            // OnRoomEnter resumes it, and Shutdown stops and disposes it.
            mSoundEffect = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("MemoryTrasher", 1);
            mSoundEffect.SetPosition(mBounds.Center);
            mSoundEffect.SetLooped(true);
            mSoundEffect.Play(mBounds.Center);

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // The spawner is allocated from the shared particle manager and must be handed back in
            // OnRoomDeactivate.
            mParticleSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("BreachPortal"),
                DalviLin.GetGameplay().GetGridEffect());

            if (mVisible)
            {
                mParticleSpawner.SetEmissionScale(1.0f);
                
                // set AutoMap blinky
                THAutoMapCellFlags cellFlags = THAutoMapCellFlags.BREACH_PORTAL;
                THAutoMapData autoMap = DalviLin.mGame.GetCurrentSave().GetCurrentAutoMap();
                // The automap cell is found by dividing the position by 432 horizontally and 240
                // vertically and truncating; for example, a portal at (900, 500) flags cell (2, 2)
                // of the current room.
                int indexH = (int)(mPosition.X / 432.0f);
                int indexV = (int)(mPosition.Y / 240.0f);
                autoMap.AddCellFlags(DalviLin.GetGameplay().GetCurrentRoom(), indexH, indexV, cellFlags);
            }
            else
            {
                mParticleSpawner.SetEmissionScale(0.0f);
            }

            mParticleSpawner.SetPosition(mBounds.Center);

            THParticleBuffer buffer = mParticleSpawner.GetBuffer();
            // This post-spawn plugin runs on each particle after it is spawned into this spawner's
            // buffer.
            THRandomGridPositionParticlePlugin plugin = new THRandomGridPositionParticlePlugin(7, 16);
            buffer.AddPostSpawnPlugin(plugin);

            // Used only in UpdateInternal, where the particle buffer applies this weapon's damage.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("BreachPortal");
        }

        internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            THHero hero = DalviLin.GetGameplay().GetHero();
            // The prompt appears only when the portal is visible, the hero is the drone and not
            // paused, and the save allows entering the breach. OnButtonPrompt repeats these checks
            // and also requires the hero to be idle.
            if (this.mVisible && hero.GetHeroType() == THHeroType.Drone && !hero.GetPaused() && DalviLin.mGame.GetCurrentSave().GetEnterBreach())
            {
                return THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER;
            }
            return THButtonPromptDetectionType.NONE;
        }

        internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            if (mTileMapGroupType == THWorldLayerType.Breach)
            {
                text = "PROMPT_EXIT";
            }
            else
            {
                text = "PROMPT_ENTER";
            }
            // Pressing Up triggers OnButtonPrompt.
            action = THInputActions.Up;
            positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
            offset = new Vector2(0.0f, 8.0f);
        }

        /// <summary>
        /// Looks up the opposite layer from the current one and tests the hero's collision box at
        /// the same position in that layer's room. Only the boolean is returned; the hero is not
        /// moved here.
        /// </summary>
        static internal bool CanTeleport(THHero hero)
        {
            THWorldLayerType layerType;
            if (DalviLin.GetGameplay().GetCurrentWorldLayerType() == THWorldLayerType.Breach)
            {
                layerType = THWorldLayerType.Outside;
            }
            else
            {
                layerType = THWorldLayerType.Breach;
            }

            THWorldLayer tileMap = DalviLin.GetGameplay().GetWorld(layerType);

            // Don't teleport if we're in a solid spot in the other world.
            // prevents our players from teleporting into solid terrain
            bool goodSpot = false;
            
            // If no room in the other layer contains the hero's position, goodSpot stays false and
            // teleporting is refused.
            THRoom room = tileMap.GetRoomContaining(hero.GetPosition());
            if (room != null)
            {
                THCollisionResults collisionResults = new THCollisionResults();
                THCollidable heroLocalCollisionBounds = hero.GetLocalCollisionBounds();
                Vector2 position = hero.GetPosition();

                THRectanglePhysics.ComputeCharacterVersusRoomCollision(hero, room, position, heroLocalCollisionBounds, Vector2.Zero,
                    1.0f, false, out collisionResults);

                // On a collision, the resolver's corrected position is accepted only if it lies
                // within 8 pixels; for example, a push of 5 pixels is re-tested, but a push of 12
                // pixels fails at once.
                if (collisionResults.mCollisionDirs != THCollisionDirs.None)
                {
                    // first attempt to nudge 8 pixels back, if still colliding then all bets are off
                    if ((((position - collisionResults.mNewPosition).Length()) <= 8.0f))
                    {
                        position = collisionResults.mNewPosition;
                        // The second test must report no collision at all; a spot that still
                        // overlaps after one nudge is rejected.
                        THRectanglePhysics.ComputeCharacterVersusRoomCollision(hero, room, position, heroLocalCollisionBounds, Vector2.Zero,
                            1.0f, false, out collisionResults);

                        if (collisionResults.mCollisionDirs == THCollisionDirs.None)
                        {
                            goodSpot = true;
                        }
                    }
                }
                else
                {
                    goodSpot = true;
                }
            }

            return goodSpot;
        }

        /// <summary>
        /// Up is consumed whenever the drone conditions hold, even if the portal is hidden or the
        /// teleport is refused, so no other handler sees that press.
        /// </summary>
        internal override bool OnButtonPrompt(THInputActions action)
        {
            if (action == THInputActions.Up)
            {
                THHero hero = DalviLin.GetGameplay().GetHero();
                if (hero.GetHeroType() == THHeroType.Drone && !hero.GetPaused() && DalviLin.mGame.GetCurrentSave().GetEnterBreach() &&
                    hero.GetStateType() == THHeroStates.IDLE)
                {
                    if (mVisible)
                    {
                        if (CanTeleport(hero))
                        {
                            // The transition UI state carries out the layer switch; this method
                            // only decides whether it may start.
                            THBreachPortalTransition transition = new THBreachPortalTransition(this, hero);

                            DalviLin.mGame.AddUIState(transition);
                        }
                        else
                        {
                            // The invalid sound is the only feedback when the destination would be
                            // inside solid terrain.
                            DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the hidden-to-visible change turns emission on and flags the automap cell; passing
        /// false only clears the flag.
        /// </summary>
        internal void SetVisible(bool onoff)
        {
            if (!mVisible && onoff)
            {
                mParticleSpawner.SetEmissionScale(1.0f);

                // set AutoMap blinky
                THAutoMapCellFlags cellFlags = THAutoMapCellFlags.BREACH_PORTAL;
                THAutoMapData autoMap = DalviLin.mGame.GetCurrentSave().GetCurrentAutoMap();
                int indexH = (int)(mPosition.X / 432.0f);
                int indexV = (int)(mPosition.Y / 240.0f);
                autoMap.AddCellFlags(DalviLin.GetGameplay().GetCurrentRoom(), indexH, indexV, cellFlags);
            }

            mVisible = onoff;
        }

        internal bool GetVisible()
        {
            return mVisible;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // The power state is refreshed on every room entry, before visibility decides whether
            // particles run.
            UpdatePowerState(false, null);
            if (mVisible)
            {
                mParticleSpawner.SetEmissionScale(1.0f);

                // When the buffer is empty, one 120-frame step fills it at once, so the effect is
                // already populated on entry rather than building up over time.
                if (mParticleSpawner.GetBuffer().GetAliveCount() == 0)
                {
                    mParticleSpawner.Update(120.0f);
                }
            }

            mSoundEffect.Play(mBounds.Center);
            mSoundEffect.Resume();
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
            // The buffer is emptied and emission is zeroed so nothing carries over while the room
            // is inactive; OnRoomEnter restores emission if the portal is visible.
            mParticleSpawner.GetBuffer().Clear();
            mParticleSpawner.SetEmissionScale(0.0f);

            mSoundEffect.Pause();
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            if (mParticleSpawner != null)
            {
                // The buffer and spawner are removed from the shared manager here, pairing with
                // AllocateSpawner in the constructor.
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveBuffer(mParticleSpawner.GetBuffer());
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mParticleSpawner);
            }
        }

        public override void Shutdown()
        {
            base.Shutdown();
            mSoundEffect.Stop();
            mSoundEffect.Dispose();
        }

        public override RectangleF GetBoundingRect()
        {
            return mBounds;
        }

        public override RectangleF GetVisualBounds()
        {
            return mBounds;
        }

        /// <summary>
        /// Changing the bounds moves the prompt area, the drawn quad and, on the next update, the
        /// particle position.
        /// </summary>
        internal void SetBoundingRect(RectangleF rect)
        {
            mBounds = rect;
        }

        public override RectangleF GetButtonPromptBoundingRect()
        {
            return mBounds;
        }

        public THMapObject GetMapObject()
        {
            return mMapObject;
        }

        internal override string GetName()
        {
            return mMapObject.mName;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            if (!mPaused)
            {
                // The spawner follows mBounds.Center on every unpaused update, so a later
                // SetBoundingRect change is picked up.
                mParticleSpawner.SetPosition(mBounds.Center);
                THHero hero = DalviLin.GetGameplay().GetHero();

                switch (mState)
                {
                    case PortalStates.IDLE:
                        // The particles hurt foes only while breach entry is locked in the save;
                        // once the save allows entering the breach, the portal stops dealing
                        // damage.
                        if (mVisible && !DalviLin.mGame.GetCurrentSave().GetEnterBreach())
                        {
                            mParticleSpawner.GetBuffer().ComputeDamage(null, THAllegiance.FOE, mWeapon, 0.5f);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Nothing is drawn in the normal pass; the portal is drawn only in DrawPostFG.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        /// <summary>
        /// Opens its own sprite batch with the grid effect's portal technique and stretches the
        /// current animation frame to fill mBounds, then ends the batch.
        /// </summary>
        public override void DrawPostFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mVisible)
            {
                effect = DalviLin.GetGameplay().GetGridEffect();
                effect.CurrentTechnique = effect.Techniques["BreachPortalTechnique"];

                BlendState blendState = DalviLin.mGraphics.GetBlendState(THRenderType.START);
                spriteBatch.Begin(SpriteSortMode.Deferred, blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect,
                    null);
                Vector2 origin = mSprite.GetOrigin();

                Texture2D texture = ((THSprite)mSprite).GetTexture();
                Rectangle sourceRect = ((THSprite)mSprite).GetCurrentFrame().GetSourceRect();
                spriteBatch.Draw(texture, (Rectangle)mBounds, sourceRect, mSprite.GetTint(), mSprite.GetAngle(),
                    origin, mSprite.GetFlip(), 0.0f);

                spriteBatch.End();
            }
        }
    }
}
