/*
 * Draws a compass widget made of a dark base, an optional pulsing gem, and two particle effects
 * steered toward nearby apocalypse arms and breach portals. Update collects the world centers of
 * targets in range of the hero: portals only when the save data has the drone, and arms from both
 * the current and the other world layer. It scales each spawner's emission by its target count and
 * hands the positions, plus the index of the nearest, to a compass plugin attached to each
 * particle buffer. With the compass gem, Update also turns the distance to the nearest item
 * location into mPulseVal. CustomDraw renders the textures through the UI effect and the particle
 * buffers through the sprite effect.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THCompassUI : THUIComponent
    {
		/// <summary>
		/// Ranges are in the same world units as object bounds. A target exactly at the range is
		/// included, because every check uses &lt;=.
		/// </summary>
		internal const float MAX_ARM_RANGE = 2048.0f;
		internal const float MAX_PORTAL_RANGE = 1024.0f;
		internal const float MAX_ITEM_RANGE = 512.0f;

		private ContentManager mContent;

        private Texture2D mDarkTexture;
        private Texture2D mArmsTexture;
        private Texture2D mPortalsTexture;
        private Texture2D mGemTexture;

        private THParticleSpawner mArmsParticleSpawner;
        private THParticleBuffer mArmsParticleBuffer;

        private THCompassParticleSpawnerPlugin mArmsCompassPlugin;

        private THParticleSpawner mPortalsParticleSpawner;
        private THParticleBuffer mPortalsParticleBuffer;

        private THCompassParticleSpawnerPlugin mPortalsCompassPlugin;

        private List<Vector2> mArmsInRange;
        private List<Vector2> mPortalsInRange;
        private RectangleF mParticleBounds;

        private float mPulseFrames = 0.0f;
        private float mPulseVal = 0.0f;

        public THCompassUI(ContentManager content, Vector2 position)
            : base(position)
        {
            mContent = content;

            mDarkTexture = content.Load<Texture2D>("Art/Textures/UI/Compass/CompassDark");
            mArmsTexture = content.Load<Texture2D>("Art/Textures/UI/Compass/CompassArms");
            mPortalsTexture = content.Load<Texture2D>("Art/Textures/UI/Compass/CompassPortals");
            mGemTexture = content.Load<Texture2D>("Art/Textures/UI/Compass/CompassGem");

            // The widget's size comes from the arms texture. The particle area is inset by one
            // unit at the left and top, and both spawners emit from its center.
            mBounds = new RectangleF(position.X, position.Y, mArmsTexture.Width, mArmsTexture.Height);
            mParticleBounds = new RectangleF(1.0f + position.X, 1.0f + position.Y, mArmsTexture.Width - 2, mArmsTexture.Width - 2);

            mArmsInRange = new List<Vector2>(20);
            mPortalsInRange = new List<Vector2>(20);

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

            mArmsParticleSpawner = new THParticleSpawner(content, particleManager.GetSpawnerData("CompassArmsParticles"), DalviLin.mGame.GetSpriteEffect());
			mArmsParticleBuffer = mArmsParticleSpawner.GetBuffer();
            mArmsParticleSpawner.SetPosition(mParticleBounds.Center);
            mArmsParticleSpawner.SetEmissionScale(1.0f);
            mArmsParticleBuffer.SetTexture(mArmsTexture);

            // Registered as a post-spawn plugin on the buffer. Update refreshes its targets every
            // frame through SetAttractors.
            mArmsCompassPlugin = new THCompassParticleSpawnerPlugin(mParticleBounds.Center, 4.5f, 10.5f);
            mArmsParticleBuffer.AddPostSpawnPlugin(mArmsCompassPlugin);

            mPortalsParticleSpawner = new THParticleSpawner(content, particleManager.GetSpawnerData("CompassPortalsParticles"), DalviLin.mGame.GetSpriteEffect());
			mPortalsParticleBuffer = mPortalsParticleSpawner.GetBuffer();
            mPortalsParticleSpawner.SetPosition(mParticleBounds.Center);
            mPortalsParticleSpawner.SetEmissionScale(1.0f);
            mPortalsParticleBuffer.SetTexture(mPortalsTexture);

            mPortalsCompassPlugin = new THCompassParticleSpawnerPlugin(mParticleBounds.Center, 4.5f, 10.5f);
            mPortalsParticleBuffer.AddPostSpawnPlugin(mPortalsCompassPlugin);
        }

		/// <summary>
		/// Returning true routes drawing of this component through CustomDraw.
		/// </summary>
		public override bool UsesCustomDraw()
		{
			return true;
		}

		internal override void Shutdown()
        {
			base.Shutdown();

			mArmsParticleBuffer.Shutdown();
        }

        /// <summary>
        /// Records the nearest arm as an index into mArmsInRange, taken from the list's count
        /// before the add, so it stays valid across both calls in Update. Example: the first layer
        /// adds arms at 300 and 600, making index 0 nearest. An arm at 250 from the other layer
        /// then becomes index 2. One at exactly 300 would not replace index 0, because the
        /// comparison is strict.
        /// </summary>
        private void AddArmsInRange(Vector2 position, List<Vector2> armsInRange, List<THMapObject> arms, ref float nearestDistance, ref int nearestArm)
        {
            for (int i = 0; i < arms.Count; ++i)
            {
                RectangleF armBounds = arms[i].GetBounds();
                Vector2 delta = armBounds.Center - position;
                float distance = delta.Length();
                if (distance <= MAX_ARM_RANGE)
                {
                    if (distance < nearestDistance)
                    {
                        nearestArm = mArmsInRange.Count;
                        nearestDistance = distance;
                    }
                    mArmsInRange.Add(armBounds.Center);
                }
            }
        }

		public override void Update(float elapsedFrames)
		{
            THHero hero = DalviLin.GetGameplay().GetHero();
            RectangleF heroBounds = hero.GetVisualBounds();
            float nearestDistance;

            THTileMapGroup group = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            THSaveData saveData = hero.GetSaveData();

            if (saveData.mHasDrone)
            {
                List<THMapObject> breachPortals = group.GetBreachPortals();
                mPortalsInRange.Clear();
                // nearestPortal stays 0 when no portal is in range, and the emission scale is then
                // 0 too.
                int nearestPortal = 0;
                nearestDistance = float.MaxValue;
                for (int i = 0; i < breachPortals.Count; ++i)
                {
                    RectangleF portalBounds = breachPortals[i].GetBounds();
                    Vector2 delta = portalBounds.Center - heroBounds.Center;
                    float distance = delta.Length();
                    if (distance <= MAX_PORTAL_RANGE)
                    {
                        if (distance < nearestDistance)
                        {
                            nearestPortal = mPortalsInRange.Count;
                            nearestDistance = distance;
                        }
                        mPortalsInRange.Add(portalBounds.Center);
                    }
                }
                // Three portals in range give an emission scale of 3.
                mPortalsParticleSpawner.SetEmissionScale(mPortalsInRange.Count);
                mPortalsCompassPlugin.SetAttractors(heroBounds.Center, mPortalsInRange, nearestPortal, MAX_PORTAL_RANGE);

                mPortalsParticleSpawner.Update(elapsedFrames);
                mPortalsParticleBuffer.Update(elapsedFrames);
            }

            THWorldLayerType type = DalviLin.GetGameplay().GetCurrentTileMapGroup().GetWorldType();
            List<THMapObject> arms = DalviLin.GetGameplay().GetCurrentTileMapGroup().GetApocalypseArms();

            // Both layers' arms share one list, one nearest index and one nearest distance, so
            // these are reset only once before the two calls.
            mArmsInRange.Clear();
            int nearestArm = 0;
            nearestDistance = float.MaxValue;

            AddArmsInRange(heroBounds.Center, mArmsInRange, arms, ref nearestDistance, ref nearestArm);

            // Check the other world layer for arms, give the current layer priority, so if there is equal sum arms in
            // both layers then we give priority to showing the local layer.
            if (type == THWorldLayerType.Inside)
            {
                arms = DalviLin.GetGameplay().GetOutsideLayer().GetTileMapGroup().GetApocalypseArms();
            }
            else if (type == THWorldLayerType.Outside)
            {
                arms = DalviLin.GetGameplay().GetInsideLayer().GetTileMapGroup().GetApocalypseArms();
            }
            AddArmsInRange(heroBounds.Center, mArmsInRange, arms, ref nearestDistance, ref nearestArm);

            mArmsParticleSpawner.SetEmissionScale(mArmsInRange.Count);
            mArmsCompassPlugin.SetAttractors(heroBounds.Center, mArmsInRange, nearestArm, MAX_ARM_RANGE);

            mArmsParticleSpawner.Update(elapsedFrames);
            mArmsParticleBuffer.Update(elapsedFrames);

            // Find the strongest weighted item, and if it has the compass, calculate mPulseVal
            if (saveData.GetHasCompassGem())
            {
                // Only the nearest item in range sets the weight, which falls linearly from 1 at
                // the hero to 0 at MAX_ITEM_RANGE. Example: an item 128 away gives 1 - 128 / 512 =
                // 0.75. With no item in range, the weight stays 0.
                List<THItemLocation> items = DalviLin.GetGameplay().GetCurrentRoom().GetItemLocations();
                float strongestWeight = 0.0f;
                mPortalsInRange.Clear();
                nearestDistance = float.MaxValue;
                for (int i = 0; i < items.Count; ++i)
                {
                    Vector2 delta = items[i].mPosition - heroBounds.Center;
                    float distance = delta.Length();
                    if (distance <= MAX_ITEM_RANGE)
                    {
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            strongestWeight = 1.0f - (distance / MAX_ITEM_RANGE);
                        }
                    }
                }

                // The pulse clock runs faster near items: weight 0 advances it at half speed and
                // weight 1 at full speed. The cosine completes one cycle per 60 units of clock, so
                // a full-weight pulse lasts 60 frames and a zero-weight one 120. At weight 0.75
                // the clock gains 0.875 per frame.
                float dt = MathHelper.Lerp(0.5f, 1.0f, strongestWeight) * elapsedFrames;
                mPulseFrames += dt;
                mPulseVal = (float)(Math.Cos(mPulseFrames * 2.0 * Math.PI / 60.0) * 0.5 + 0.5);
                // The cosine, mapped to 0..1, is scaled by the weight, so mPulseVal is 0 with no
                // item in range.
                mPulseVal *= strongestWeight;
            }

            base.Update(elapsedFrames);
        }

        //WARNING: This function all ready binds sprite batch, graphics, and effects!!
        public override void CustomDraw(SpriteBatch spriteBatch, RasterizerState rasterizerState)
        {
            // The parent's location is added to mBounds to get the draw position.
            Vector2 boundsPosition = mBounds.Location;
            if (mParent != null)
            {
                boundsPosition += mParent.GetBounds().Location;
            }

			Effect effect = DalviLin.mGame.GetUIEffect();
            // Each textured layer gets its own Begin/End pair, so the technique set on the shared
            // effect at that moment applies to that draw.
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
			DalviLin.mGraphics.SetUIViewport(effect);

			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, rasterizerState, effect);
            spriteBatch.Draw(mDarkTexture, boundsPosition, Color.White);
            spriteBatch.End();

            if (DalviLin.GetGameplay().GetHero().GetSaveData().GetHasCompassGem())
            {
                effect.CurrentTechnique = effect.Techniques["CompassFlashTechnique"];
				// After the gem is drawn with the flash technique, the technique is set back to
				// the default, so the shared UI effect is not left in flash mode.
				THGraphics.SetEffectParameter(effect, "PulseVal", mPulseVal);

				spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, rasterizerState, effect);
				spriteBatch.Draw(mGemTexture, boundsPosition, Color.White);
                spriteBatch.End();

                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            }

            // Particle buffers draw straight to the GraphicsDevice rather than through
            // SpriteBatch, so depth, rasterizer, sampler and blend state are set by hand. Additive
            // blending adds the colors of overlapping particles. Nothing is drawn when no particle
            // is alive.
            if (mArmsParticleBuffer.GetAliveCount() > 0)
            {
                effect = DalviLin.mGame.GetSpriteEffect();
                THGraphics.SetEffectParameter(effect, "CompassPos", mBounds.GetPosition());
                THGraphics.SetEffectParameter(effect, "CompassSize", mBounds.GetSize());

                Vector2 spriteSize = Vector2.Zero; //IMPORTANT: This vector must be initialized prior!
                GraphicsDevice graphics = DalviLin.mGame.GraphicsDevice;
                graphics.DepthStencilState = DepthStencilState.None;
                graphics.RasterizerState = RasterizerState.CullNone;
                graphics.SamplerStates[0] = SamplerState.PointClamp;
                graphics.BlendState = BlendState.Additive;
                mArmsParticleBuffer.Draw(graphics, spriteSize, THGraphics.DEFAULT_DIMENSIONS);
            }

            // The portal buffer is drawn after the arms, with the same state setup repeated.
            if (mPortalsParticleBuffer.GetAliveCount() > 0)
            {
                effect = DalviLin.mGame.GetSpriteEffect();
                THGraphics.SetEffectParameter(effect, "CompassPos", mBounds.GetPosition());
                THGraphics.SetEffectParameter(effect, "CompassSize", mBounds.GetSize());

                Vector2 spriteSize = Vector2.Zero; //IMPORTANT: This vector must be initialized prior!
                GraphicsDevice graphics = DalviLin.mGame.GraphicsDevice;
                graphics.DepthStencilState = DepthStencilState.None;
                graphics.RasterizerState = RasterizerState.CullNone;
                graphics.SamplerStates[0] = SamplerState.PointClamp;
                graphics.BlendState = BlendState.Additive;
                mPortalsParticleBuffer.Draw(graphics, spriteSize, THGraphics.DEFAULT_DIMENSIONS);
            }
        }
    }
}
