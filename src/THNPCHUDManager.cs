/*
 * Keeps a fixed pool of sixteen targeting reticles that follow NPCs on screen. Entries and their
 * sprites are built once and never reallocated. AddReticle claims a free entry by giving it an NPC
 * and adding it to the active list, while RemoveReticle and ClearReticles hand entries back by
 * nulling the NPC. The animation, alpha, update and draw calls act only on active entries, and
 * Draw places each one at its NPC's hurt-bounds center in camera space.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THNPCHUDManager
    {
        private const int MAX_RETICLES = 16;

        /// <summary>
        /// Every entry's mIndex equals its slot in this array, which is how RemoveReticle finds the
        /// slot to free.
        /// </summary>
        private THNPCReticleEntry[] mReticlePool;
        private List<THNPCReticleEntry> mActiveReticles = new List<THNPCReticleEntry>(MAX_RETICLES);
        private ContentManager mContent;
        /// <summary>
        /// Slot where AddReticle starts its search. RemoveReticle sets it to the slot just freed,
        /// but AddReticle never advances it, so the next search starts there and steps past busy
        /// slots.
        /// </summary>
        private int mLastFreeReticle;

        internal THNPCHUDManager(ContentManager content)
        {
            mContent = content;
            mReticlePool = new THNPCReticleEntry[MAX_RETICLES];

            for (int i = 0; i < MAX_RETICLES; i++)
            {
                THNPCReticleEntry entry = new THNPCReticleEntry();
                entry.mNPC = null;
                entry.mReticleSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
                entry.mIndex = i;
                mReticlePool[i] = entry;
            }
        }

        /// <summary>
        /// Scans all sixteen slots in a circle from mLastFreeReticle and takes the first one with
        /// no NPC. For example, with the start at 14 and slots 14 and 15 taken, it checks 14, then
        /// 15, then 0 and returns entry 0. If every slot is taken, the loop wraps back to 14 and
        /// returns null. It does not check whether the NPC already has a reticle.
        /// </summary>
        internal THNPCReticleEntry AddReticle(THNPC npc)
        {
            int index = mLastFreeReticle;

            do
            {
                THNPCReticleEntry entry = mReticlePool[index];
                if (entry.mNPC == null)
                {
                    entry.mNPC = npc;

                    mActiveReticles.Add(entry);
                    // Restarts the acquire animation and queues the pointer animation to follow
                    // it.
                    entry.mReticleSprite.PlayAnimation("HackingEnemyAcquire", true);
                    entry.mReticleSprite.QueueAnimation("HackingEnemyPointer", 0);

                    return entry;
                }

                index = (index + 1) % MAX_RETICLES;

            } while (index != mLastFreeReticle);

            return null;
        }

        internal void RemoveReticle(THNPCReticleEntry entry)
        {
            if (entry != null)
            {
                // If the entry is not in the active list, Remove does nothing, but the slot is
                // still freed below.
                mActiveReticles.Remove(entry);
                mReticlePool[entry.mIndex].mNPC = null;
                mLastFreeReticle = entry.mIndex;
            }
        }

        internal void ClearReticles()
        {
            mActiveReticles.Clear();
            // mLastFreeReticle is left as it is, which is harmless because every slot is free
            // after this loop.
            for (int i = 0; i < mReticlePool.Length; i++)
            {
                mReticlePool[i].mNPC = null;
            }
        }

        /// <summary>
        /// Searches the active list in order and returns the first entry for the NPC, or null if
        /// there is none.
        /// </summary>
        internal THNPCReticleEntry GetReticle(THNPC npc)
        {
            for (int i = 0; i < mActiveReticles.Count; i++)
            {
                if (mActiveReticles[i].mNPC == npc)
                {
                    return mActiveReticles[i];
                }
            }

            return null;
        }

        internal void PlayAnimation(string name, bool restart)
        {
            for (int i = 0; i < mActiveReticles.Count; i++)
            {
                mActiveReticles[i].mReticleSprite.PlayAnimation(name, restart);
            }
        }

        internal void SetAlpha(float alpha)
        {
            for (int i = 0; i < mActiveReticles.Count; i++)
            {
                mActiveReticles[i].mReticleSprite.SetAlpha(alpha);
            }
        }

        internal void Update(float elapsedFrames)
        {
            for (int i = 0; i < mActiveReticles.Count; i++)
            {
                mActiveReticles[i].mReticleSprite.Update(elapsedFrames);
            }
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            THCamera camera = DalviLin.GetGameplay().GetCamera();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);

            for (int i = 0; i < mActiveReticles.Count; i++)
            {
                THNPCReticleEntry entry = mActiveReticles[i];
                // Relies on every active entry having a non-null NPC, which AddReticle sets and
                // only removal clears. Subtracting the camera's top-left turns the world position
                // into a screen position.
                Vector2 screenPos = entry.mNPC.GetWorldHurtBounds().mCenter - camera.GetTopLeft();

                entry.mReticleSprite.SetPosition(screenPos);
                mActiveReticles[i].mReticleSprite.Draw(spriteBatch);
            }

            spriteBatch.End();
        }
    };
};
