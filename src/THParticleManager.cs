/*
 * Loads the spawner and particle-object definitions from two XML files into name-keyed tables,
 * then creates and tracks the particle buffers that hold live particles. Buffers are obtained in
 * three ways: shared per spawner definition, shared per shatter-data and texture pair, or a fresh
 * one per swarm request. Each new buffer is also added to a list chosen by render layer and render
 * type, and Update and Draw walk only these lists. Spawners created here are kept in a list that
 * Update advances after all buffers have been updated. RemoveBuffer and OnPrimaryStateShutdown
 * take buffers out of both the draw lists and the owning collections.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THParticleManager
    {
        /// <summary>
        /// Handed to every buffer this manager constructs.
        /// </summary>
        private ContentManager mContent;
        private readonly THParticleSettings mParticleSettings;
        /// <summary>
        /// Name-to-definition lookup built from Particles.xml; if two entries share a name, the
        /// later one overwrites the earlier.
        /// </summary>
        private Dictionary<String, THParticleSpawnerData> mSpawnerDataDictionary;
        private THParticleObjectSettings mParticleObjectSettings;
        private Dictionary<String, THParticleObjectData> mParticleObjectDataDictionary;


        /// <summary>
        /// One buffer per spawner definition, so every spawner built from the same definition
        /// writes into the same buffer.
        /// </summary>
        private Dictionary<THParticleSpawnerData, THParticleBuffer> mSpawnerBufferDictionary;
        /// <summary>
        /// Keyed on the shatter data and texture together; Tuple compares both items with their
        /// Equals, so the same data with a different texture gets its own buffer.
        /// </summary>
        private Dictionary<Tuple<THSpriteShatterData, Texture2D>, THParticleBuffer> mShatterBufferDictionary;
        /// <summary>
        /// Swarm buffers are never shared; each AllocateSwarmBuffer call appends one here so the
        /// primary-state shutdown can release it.
        /// </summary>
        private List<THParticleBuffer> mSwarmBufferList;

        /// <summary>
        /// Spawners advanced by Update each frame, in the order they were allocated.
        /// </summary>
        private List<THParticleSpawner> mSpawnerList;

        /// <summary>
        /// Indexed by the int value of THRenderLayer; each layer holds one buffer list per
        /// THRenderType, and the constructor fills every slot from FIRST up to, but not including,
        /// LAST.
        /// </summary>
        private THParticleManagerLayer[] mLayers = new THParticleManagerLayer[(int)THRenderLayer.LAST];

        public THParticleManager(ContentManager content)
        {
            this.mContent = content;
            mParticleSettings = (THParticleSettings)THXMLDataLoader.Deserialize("Content/XML/Particles.xml", typeof(THParticleSettings));
            mSpawnerDataDictionary = new Dictionary<string, THParticleSpawnerData>();
            foreach (THParticleSpawnerData data in mParticleSettings.mParticleSpawners)
            {
                mSpawnerDataDictionary[data.mName] = data;
            }

            mParticleObjectSettings = (THParticleObjectSettings)THXMLDataLoader.Deserialize("Content/XML/ParticleObjects.xml", typeof(THParticleObjectSettings));
            mParticleObjectDataDictionary = new Dictionary<string, THParticleObjectData>();

            foreach (THParticleObjectData data in mParticleObjectSettings.mParticleObjects)
            {
                mParticleObjectDataDictionary[data.mName] = data;
            }

            mSpawnerBufferDictionary = new Dictionary<THParticleSpawnerData, THParticleBuffer>();
            mShatterBufferDictionary = new Dictionary<Tuple<THSpriteShatterData, Texture2D>, THParticleBuffer>();
            mSwarmBufferList = new List<THParticleBuffer>();
            mSpawnerList = new List<THParticleSpawner>();

            // Every layer must exist before any Allocate call, because those calls index straight
            // into mLayers without a null check.
            for (THRenderLayer i = THRenderLayer.FIRST; i < THRenderLayer.LAST; ++i)
            {
                mLayers[(int)i] = new THParticleManagerLayer();
            }
        }

        /// <summary>
        /// Shuts down every buffer the three owning collections hold and then empties them, so a
        /// later Allocate call for the same key builds a new buffer.
        /// </summary>
        internal void Shutdown()
        {
            //shutdown any static buffers accumulted in the map
            foreach (var buffer in mSpawnerBufferDictionary)
            {
                buffer.Value.Shutdown();
            }

            foreach (var buffer in mShatterBufferDictionary)
            {
                buffer.Value.Shutdown();
            }

            foreach (THParticleBuffer buffer in mSwarmBufferList)
            {
                buffer.Shutdown();
            }

            mSpawnerBufferDictionary.Clear();
            mShatterBufferDictionary.Clear();
            mSwarmBufferList.Clear();
        }

        /// <summary>
        /// Shatter and swarm buffers are taken out of the draw lists, shut down, and dropped, while
        /// spawner buffers are kept. Each loop runs over a copy because RemoveBuffer deletes from
        /// the very collection being enumerated, and changing a Dictionary or List during foreach
        /// throws.
        /// </summary>
        internal void OnPrimaryStateShutdown()
        {
            //delete all systems like projectile trails spawned within this Primary Play game state, since they van be long lived and
            //are not explicitly kept track of anywhere (can eventually change that). Shattered sprites are ephemeral as well, delete those
            foreach (var buffer in new Dictionary<Tuple<THSpriteShatterData, Texture2D>, THParticleBuffer>(mShatterBufferDictionary))
            {
                RemoveBuffer(buffer.Value);
                buffer.Value.Shutdown();
            }
            mShatterBufferDictionary.Clear();

            foreach (THParticleBuffer buffer in new List<THParticleBuffer>(mSwarmBufferList))
            {
                RemoveBuffer(buffer);
                buffer.Shutdown();
            }
            mSwarmBufferList.Clear();
        }

        /// <summary>
        /// Returns null for an unknown name rather than throwing.
        /// </summary>
        public THParticleSpawnerData GetSpawnerData(String name)
        {
            if (mSpawnerDataDictionary.ContainsKey(name))
            {
                return mSpawnerDataDictionary[name];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the existing buffer whenever this definition already has one, so effect,
        /// technique and size matter only on the first call; every later spawner with the same
        /// definition shares that buffer.
        /// </summary>
        public THParticleBuffer AllocateBuffer(THParticleSpawnerData spawnerData, Effect effect, String technique, int size)
        {
            if (!mSpawnerBufferDictionary.ContainsKey(spawnerData))
            {
                THParticleBuffer buffer = new THParticleBuffer(mContent, spawnerData, effect, technique, size);
                mSpawnerBufferDictionary[spawnerData] = buffer;

                THParticleManagerLayer layer;
                if (spawnerData != null)
                    layer = mLayers[(int)spawnerData.mRenderLayer];
                else
                    layer = mLayers[(int)THRenderLayer.FG];

                // The list is chosen by the definition's render type inside its render layer, and
                // Update and Draw reach the buffer only through this list.
                layer.mBufferLists[(int)spawnerData.mRenderType].Add(buffer);
                return buffer;
            }
            else
            {
                return mSpawnerBufferDictionary[spawnerData];
            }
        }

        /// <summary>
        /// Builds the buffer once per shatter-data and texture pair and reuses it afterwards; the
        /// other arguments are ignored when the buffer already exists.
        /// </summary>
        public THParticleBuffer AllocateShatterBuffer(THSpriteShatterData explosionData, Texture2D texture, THRenderLayer renderLayer, Effect effect, String technique, RectangleF sourceBounds, THRenderType renderType)
        {
            Tuple<THSpriteShatterData, Texture2D> mKey = new Tuple<THSpriteShatterData, Texture2D>(explosionData, texture);
            if (!mShatterBufferDictionary.ContainsKey(mKey))
            {
                int width = explosionData.mWidthFragments;
                int height = explosionData.mHeightFragments;

                // Capacity is the product of the four factors; for example a 4 by 3 fragment grid,
                // 2 iterations and 5 explosions per buffer gives 4*3*2*5 = 120 particles.
                int count = width * height * explosionData.GetNumIterations() * explosionData.GetExplosionsInBuffer();

                THParticleBuffer buffer = new THParticleBuffer(mContent, texture, effect, technique, renderType, count);
                mShatterBufferDictionary[mKey] = buffer;
                mLayers[(int)renderLayer].mBufferLists[(int)renderType].Add(buffer);

                return buffer;
            }
            else
            {
                return mShatterBufferDictionary[mKey];
            }
        }

        /// <summary>
        /// Always builds a new buffer of exactly count particles and registers it in both the swarm
        /// list and the chosen draw list.
        /// </summary>
        public THParticleBuffer AllocateSwarmBuffer(Texture2D texture, int count, THRenderLayer renderLayer, Effect effect, String technique, THRenderType renderType)
        {
            int size = count;
            THParticleBuffer buffer = new THParticleBuffer(mContent, texture, effect, technique, renderType, size);
            mSwarmBufferList.Add(buffer);
            mLayers[(int)renderLayer].mBufferLists[(int)renderType].Add(buffer);

            return buffer;
        }

        /// <summary>
        /// Takes the buffer out of every layer list so it is neither drawn nor updated, then
        /// removes it from whichever owning collection holds it so the next allocation for that key
        /// creates a new buffer. It does not shut the buffer down; callers do that themselves.
        /// </summary>
        internal void RemoveBuffer(THParticleBuffer buffer)
        {
            //remove from the layer set so it won't draw, set will keep all further particles from spawning
            //Need to also delete from established buffers list to prevent new spawners from trying to emit particles
            foreach (THParticleManagerLayer layer in mLayers)
            {
                foreach (List<THParticleBuffer> layerBuffers in layer.mBufferLists)
                {
                    layerBuffers.Remove(buffer);
                }
            }

            // Several keys could point at the same buffer, so matching keys are gathered first and
            // removed afterwards, because removing while enumerating Keys would throw.
            if (mSpawnerBufferDictionary.ContainsValue(buffer))
            {
                List<THParticleSpawnerData> keys = new List<THParticleSpawnerData>();

                foreach (THParticleSpawnerData key in mSpawnerBufferDictionary.Keys)
                {
                    if (mSpawnerBufferDictionary[key] == buffer)
                    {
                        keys.Add(key);
                    }
                }

                foreach (THParticleSpawnerData key in keys)
                {
                    mSpawnerBufferDictionary.Remove(key);
                }
            }
            else if (mShatterBufferDictionary.ContainsValue(buffer))
            {
                List<Tuple<THSpriteShatterData, Texture2D>> keys = new List<Tuple<THSpriteShatterData, Texture2D>>();

                foreach (Tuple<THSpriteShatterData, Texture2D> key in mShatterBufferDictionary.Keys)
                {
                    if (mShatterBufferDictionary[key] == buffer)
                    {
                        keys.Add(key);
                    }
                }

                foreach (Tuple<THSpriteShatterData, Texture2D> key in keys)
                {
                    mShatterBufferDictionary.Remove(key);
                }
            }
            else if (mSwarmBufferList.Contains(buffer))
            {
                // List.Remove deletes only the first match, so each occurrence is collected and
                // removed in turn.
                List<THParticleBuffer> keys = new List<THParticleBuffer>();

                foreach (THParticleBuffer key in mSwarmBufferList)
                {
                    if (key == buffer)
                    {
                        keys.Add(key);
                    }
                }

                foreach (THParticleBuffer key in keys)
                {
                    mSwarmBufferList.Remove(key);
                }
            }
        }

        /// <summary>
        /// The spawner constructor calls back into AllocateBuffer on this manager, so the returned
        /// spawner already writes into a registered buffer.
        /// </summary>
        public THParticleSpawner AllocateSpawner(ContentManager content, THParticleSpawnerData spawnerData, Effect effect)
        {
            THParticleSpawner spawner = new THParticleSpawner(content, spawnerData, this, effect);

            mSpawnerList.Add(spawner);
            return spawner;
        }

        /// <summary>
        /// Only stops this manager from updating the spawner; its shared buffer stays registered
        /// and keeps drawing.
        /// </summary>
        internal void RemoveSpawner(THParticleSpawner spawner)
        {

            mSpawnerList.Remove(spawner);
        }

        /// <summary>
        /// Looks the definition up by the map object's name and returns null when no definition has
        /// that name.
        /// </summary>
        public DalviLinObject CreateParticleObject(ContentManager content, THMapObject mapObject)
        {
            if (mParticleObjectDataDictionary.ContainsKey(mapObject.mName))
            {
                THParticleObjectData data = mParticleObjectDataDictionary[mapObject.mName];
                return new THParticleObject(content, data, mapObject);
            }

            return null;
        }

        /// <summary>
        /// Passes the room activation on to every buffer in every layer and render type.
        /// </summary>
        internal void OnRoomActivate()
        {
            foreach (THParticleManagerLayer layer in mLayers)
            {
                foreach (List<THParticleBuffer> bufferList in layer.mBufferLists)
                {
                    foreach (THParticleBuffer buffer in bufferList)
                    {
                        buffer.OnRoomActivate();
                    }
                }
            }
            
        }

        /// <summary>
        /// Buffers are updated first, then spawners, so particles spawned this frame are not
        /// advanced again by the buffer in the same call; the spawner pre-simulates them itself.
        /// </summary>
        internal void Update(float elapsedFrames)
        {
            for (THRenderLayer renderLayerType = THRenderLayer.FIRST; renderLayerType < THRenderLayer.LAST; ++renderLayerType)
            {
                THParticleManagerLayer layer = mLayers[(int)renderLayerType];

                for (int i = 0; i < layer.mBufferLists.Count; ++i)
                {
                    foreach (THParticleBuffer buffer in layer.mBufferLists[i])
                    {
                        // Buffers with no live particles are skipped entirely.
                        if (buffer.GetAliveCount() > 0)
                        {
                            buffer.Update(elapsedFrames);
                        }
                    }
                }
            }

            foreach (THParticleSpawner spawner in mSpawnerList)
            {
                spawner.Update(elapsedFrames);
            }
        }

        /// <summary>
        /// Draws only the single list chosen by renderLayer and renderType, so the caller must call
        /// it once for each combination it wants on screen.
        /// </summary>
        internal void Draw(GraphicsDevice device, THCamera camera, THRenderLayer renderLayer, THRenderType renderType, BlendState blendState)
        {
            device.DepthStencilState = DepthStencilState.None;

            device.RasterizerState = RasterizerState.CullNone;

            // Point sampling with clamping is set on sampler slot 0 for every particle draw.
            device.SamplerStates[0] = SamplerState.PointClamp;

            for (int i = 0; i < mLayers[(int)renderLayer].mBufferLists[(int)renderType].Count; ++i)
            {
                THParticleBuffer buffer = mLayers[(int)renderLayer].mBufferLists[(int)renderType][i];
                if (buffer.GetAliveCount() > 0)
                {
                    // Set again before each buffer is drawn so that each one starts from the
                    // caller's blend state.
                    device.BlendState = blendState;
                    buffer.Draw(device, camera.GetTopLeft(), camera.GetSize());
                }
            }
        }
    }


}
