/*
 * Renders and animates one named glitch look shared by many tiles. It holds the optional flicker,
 * UV and colour plugins, a looping positional sound, a particle spawner and a tileset texture
 * picked at random, all chosen from THGlitchVisualData at construction. The manager calls Update
 * once per frame, then BeginDrawTile, DrawTile for each tile and EndDrawTile around each batch.
 * Tiles feed back their distance to the hero so the sound plays from the nearest tile, and they
 * spawn particles through the shared spawner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    public class THGlitchTileSet
    {
        public string mTileSetTexture;
    }

    /// <summary>
    /// Deserialized from XML. Every member except mRenderType and mTechnique is optional, and each
    /// one left null or empty disables its feature in the constructor.
    /// </summary>
    public class THGlitchVisualData
    {
        [XmlAttribute("mName")]
        public string mName;
        public THRenderType mRenderType = THRenderType.Alpha;
        public string mTechnique = "DefaultTechnique";
        public string mSoundEffect;
        public string mParticleSpawner;
        public string mWeapon;

        public THFlickerPluginData mFlickerData;
        public THRandomUVPluginData mRandomizeUVData;
        public THRandomColorPluginData mRandomizeColorData;

        [XmlElement("THGlitchTileSet")]
        public List<THGlitchTileSet> mGlitchTileSets;
    }

    //-----------------------------------------------------------------------------
    //  THGlitchVisual
    //      Handles upkeep and rendering of glitchable tiles
    //-----------------------------------------------------------------------------
    class THGlitchVisual
    {
        const float MAX_SOUND_DISTANCE = 3.0f*144.0f;
        const float MIN_SOUND_DISTANCE = 192.0f;

        THGlitchVisualData mGlitchData;
        THGlitchManager mGlitchManager;
        THParticleSpawner mParticleSpawner;

        //animated effects
        THFlickerPlugin mFlickerPlugin;
        THRandomUVPlugin mRandomizeUVPlugin;
        THRandomColorPlugin mRandomizeColorPlugin;


        THGlitchTileSet mGlitchTileSet;
        Texture2D mTileSetTexture;

        THWeapon mWeapon;

        THSoundEffect mSoundEffect;
        /// <summary>
        /// Position of the closest tile reported since the last Update, with its distance to the
        /// hero. The distance restarts at float.MaxValue so the first report always wins.
        /// </summary>
        Vector2 mSoundPos;
        float mSoundDistance=float.MaxValue;

        public THGlitchVisual(THGlitchManager manager,THGlitchVisualData glitchData, ContentManager content,string spriteSheet)
        {
            mGlitchManager = manager;
            mGlitchData = glitchData;

            //effects
            if (glitchData.mFlickerData != null)
            {
                mFlickerPlugin = new THFlickerPlugin(glitchData.mFlickerData, content);
            }

            if (glitchData.mRandomizeUVData != null)
            {
                mRandomizeUVPlugin = new THRandomUVPlugin(glitchData.mRandomizeUVData);
            }

            if (glitchData.mRandomizeColorData != null)
            {
                mRandomizeColorPlugin = new THRandomColorPlugin(glitchData.mRandomizeColorData, content);
            }

            if (!String.IsNullOrEmpty(glitchData.mSoundEffect))
            {
                // The sound is looped and starts paused. It only starts playing in OnRoomEnter.
                mSoundEffect = DalviLin.mGame.mAudio.CreateUniqueSoundEffect(glitchData.mSoundEffect,1);
                mSoundEffect.SetLooped(true);
                mSoundEffect.Pause();
            }

            if(mGlitchData.mGlitchTileSets!=null && mGlitchData.mGlitchTileSets.Count>0)
            {
                // One tileset is picked at random from the room's generator; Next(0, n) yields
                // 0..n-1.
                int index = manager.GetRoom().GetRandom().Next(0, mGlitchData.mGlitchTileSets.Count);

                mGlitchTileSet = mGlitchData.mGlitchTileSets[index];
                if(!string.IsNullOrEmpty(mGlitchTileSet.mTileSetTexture))
                {
                    // A tileset entry with an empty texture name leaves mTileSetTexture null, so
                    // drawing falls back to the tileset render target.
                    mTileSetTexture = content.Load<Texture2D>("Art/TileSets/"+mGlitchTileSet.mTileSetTexture);
                }
            }

            if (!String.IsNullOrEmpty(glitchData.mParticleSpawner))
            {
                THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

                mParticleSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData(mGlitchData.mParticleSpawner), DalviLin.GetGameplay().GetGridEffect());
                // Emission scale is set to 0. Particles come from the explicit Spawn calls made by
                // tiles in THGlitchableTile.SpawnParticles.
                mParticleSpawner.SetEmissionScale(0);
                THParticleBuffer buffer = mParticleSpawner.GetBuffer();
                // Only with a custom tileset texture do particles sample it, with UV and
                // grid-position plugins added after spawn.
                if(mTileSetTexture!=null)
                {
                    buffer.SetTexture(mTileSetTexture);
                    THRandomUVParticlePlugin randomUVPlugin = new THRandomUVParticlePlugin(8, 8);
                    THRandomGridPositionParticlePlugin randomGridPosPlugin = new THRandomGridPositionParticlePlugin(8, 8);
                    buffer.AddPostSpawnPlugin(randomUVPlugin);
                    buffer.AddPostSpawnPlugin(randomGridPosPlugin);
                }
            }

            if (!String.IsNullOrEmpty(glitchData.mWeapon))
            {
                mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(glitchData.mWeapon);
            }
        }

        public THGlitchVisualData GetVisualData()
        {
            return mGlitchData;
        }

        public THParticleSpawner GetParticleSpawner()
        {
            return mParticleSpawner;
        }

        public THSoundEffect GetSoundEffect()
        {
            return mSoundEffect;
        }

        public float GetSoundDistance()
        {
            return mSoundDistance;
        }

        internal void SetSoundPos(Vector2 pos,float distance)
        {
            mSoundPos = pos;
            mSoundDistance = distance;
        }
        internal void OnRoomEnter()
        {
            // Plays at the last reported position and then resumes, undoing the pause from the
            // constructor or from OnRoomExit.
            if (mSoundEffect != null && mSoundEffect.GetLooped())
            {
                mSoundEffect.Play(mSoundPos);
                mSoundEffect.Resume();
            }
        }
        internal void OnRoomExit()
        {
            if (mSoundEffect != null)
            {
                mSoundEffect.Pause();
            }
        }
        
        /// <summary>
        /// Releases the spawner's buffer before the spawner itself, then stops and disposes the
        /// sound. The visual should not be used afterwards.
        /// </summary>
        internal void Shutdown()
        {
            if (mParticleSpawner!=null)
            {
                THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
                particleManager.RemoveBuffer(mParticleSpawner.GetBuffer());
                particleManager.RemoveSpawner(mParticleSpawner);
            }

            if (mSoundEffect != null)
            {
                mSoundEffect.Stop();
                mSoundEffect.Dispose();
            }
        }

        internal void Update(float elapsedFrames)
        {
            if (mFlickerPlugin != null)
            {
                mFlickerPlugin.Update(elapsedFrames);
            }

            if (mRandomizeUVPlugin != null)
            {
                mRandomizeUVPlugin.Update(elapsedFrames);
            }

            if (mRandomizeColorPlugin != null)
            {
                mRandomizeColorPlugin.Update(elapsedFrames);
            }

            // When both a spawner and a weapon are configured, the live particles deal that
            // weapon's damage to FOE-allegiance targets each frame.
            if (mParticleSpawner != null && mWeapon!=null)
            {
                THParticleBuffer buffer=mParticleSpawner.GetBuffer();
                buffer.ComputeDamage(null, THAllegiance.FOE, mWeapon, 0.5f);
            }

            if (mSoundEffect!=null)
            {
                mSoundEffect.SetPosition(mSoundPos);
                // Resetting the distance after applying the position lets this frame's tile
                // updates choose the nearest tile again.
                mSoundDistance = float.MaxValue;
            }

        }

        /// <summary>
        /// Prepares the shared effect for one run of tiles in a group and starts the sprite batch.
        /// It must be paired with EndDrawTile.
        /// </summary>
        internal void BeginDrawTile(THGlitchableTileGroup group, SpriteBatch spriteBatch, Effect effect)
        {
            EffectTechnique technique = effect.Techniques[mGlitchData.mTechnique];
            effect.CurrentTechnique = technique;
            
            Vector3 glitchTint;
            Vector3 glitchOutlineTint;

            // The tint comes from the group's first tile, which AddTileGroup guarantees exists.
            // Level 1 or lower gets the cyan pair; higher levels get the red pair.
            if (group.mTileList[0].GetGlitchLevel()<=1)
            {
                glitchTint = new Vector3(0.4f, 0.99f, 0.99f);
                glitchOutlineTint = new Vector3(0.0f, 0.4f, 0.8f);
            }
            else
            {
                glitchTint = new Vector3(0.99f, 0.3f, 0.3f);
                glitchOutlineTint = new Vector3(0.8f, 0.0f, 0.4f);
            }

            // Group bounds are passed in pixels as (X, Y, Width, Height).
            THGraphics.SetEffectParameter(effect, "GlitchBounds", new Vector4(group.mBounds.X,group.mBounds.Y,group.mBounds.Width,group.mBounds.Height));
            THGraphics.SetEffectParameter(effect, "GlitchCellColor", glitchTint);
            THGraphics.SetEffectParameter(effect, "GlitchOutlineColor", glitchOutlineTint);

            BlendState blendState = DalviLin.mGraphics.GetBlendState(mGlitchData.mRenderType);
            // All effect parameters are set before Begin, so the batch uses this visual's values.
            BeginDrawCommon(group.mFlickerOffset,effect);
            spriteBatch.Begin(SpriteSortMode.Deferred, blendState, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
        }

        /// <summary>
        /// The effect is shared by all visuals, so each parameter a plugin would set is either set
        /// by that plugin or reset to zero here. This stops a previous visual's flicker, corruption
        /// or colouring from carrying into this batch. Each reset is skipped when the effect has no
        /// such parameter.
        /// </summary>
        internal void BeginDrawCommon(int identifier,Effect effect)
        {
            if (mFlickerPlugin != null)
            {
                mFlickerPlugin.BeginDraw(identifier, effect);
            }
            else if (effect.Parameters["FlickerAmount"]!=null)
            {
                THGraphics.SetEffectParameter(effect, "FlickerMask", DalviLin.mGraphics.GetBlankTexture());
                THGraphics.SetEffectParameter(effect, "FlickerAmount", 0.0f);
            }
            if (mRandomizeUVPlugin != null)
            {
                mRandomizeUVPlugin.BeginDraw(effect);
            }
            else if(effect.Parameters["CorruptionAmount"]!=null)
            {
                THGraphics.SetEffectParameter(effect, "CorruptionAmount", 0.0f);
            }

            if (mRandomizeColorPlugin != null)
            {
                mRandomizeColorPlugin.BeginDraw(effect);
            }
            else if (effect.Parameters["ColorizeAmount"] != null)
            {
                THGraphics.SetEffectParameter(effect, "ColorTexture", DalviLin.mGraphics.GetBlankTexture());
                THGraphics.SetEffectParameter(effect, "ColorizeAmount", 0.0f);
            }

            // This chooses the same texture DrawTile will sample, so TileSetTextureSize matches
            // the texture actually drawn.
            Texture2D tileSetTexture = null;
            if(mTileSetTexture!=null)
            {
                tileSetTexture = mTileSetTexture;
            }
            else
            {
                tileSetTexture = DalviLin.GetGameplay().GetTileSetRenderTarget();
            }

            if(effect.Parameters["TileSetTextureSize"]!=null)
            {
                THGraphics.SetEffectParameter(effect, "TileSetTextureSize", new Vector2(tileSetTexture.Width, tileSetTexture.Height));
            }
        }

        internal void DrawTile(THGlitchableTile tile, SpriteBatch spriteBatch)
        {
            if(mTileSetTexture!=null)
            {
                tile.Draw(spriteBatch, mTileSetTexture);
            }
            else
            {
                tile.Draw(spriteBatch, DalviLin.GetGameplay().GetTileSetRenderTarget());
            }
        }
        internal void EndDrawCommon()
        {

        }

        /// <summary>
        /// Closes the batch opened by BeginDrawTile, which submits the deferred tiles.
        /// </summary>
        internal void EndDrawTile(SpriteBatch spriteBatch)
        {
            EndDrawCommon();
            spriteBatch.End();
        }

    }
}
