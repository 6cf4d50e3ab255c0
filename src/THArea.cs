/*
 * Builds and holds the runtime sprite tiles for one area from its deserialized data, and exposes
 * the area's name, music track and data. The constructor creates one tile for each entry in the
 * data's tile list, loading it from the packed sheet the data names, and indexes it by animation
 * name for lookup. Each frame, callers update the tiles that allow auto-update and then draw all
 * tiles with a shared tint. When the platform contrast setting is positive, that tint is adjusted
 * per tile.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Xml.Serialization;
using Microsoft.Xna.Framework.Audio;

namespace WelveRex
{
    // Images and music for rooms with an area

    class THArea
    {
        protected THAreaData mAreaData;
        protected List<THSpriteTile> mSpriteTiles;
        /// <summary>
        /// Keyed by animation name. If two entries share a name, the later one wins the lookup, but
        /// both stay in the list and are still updated and drawn.
        /// </summary>
        protected Dictionary<string, THSpriteTile> mSpriteTileDictionary = new Dictionary<string, THSpriteTile>();

        internal THArea(THAreaData data, ContentManager content)
        {
            mAreaData = data;

            mSpriteTiles = new List<THSpriteTile>();
            foreach (THSpriteTileData spriteTileData in mAreaData.mSpriteTiles)
            {
                // Every tile of an area loads from the same sheet, found under the packed sprites
                // folder by the area's sheet name.
                THSpriteTile spriteTile = THSpriteTile.CreateSpriteTile(spriteTileData, content, "Content/Art/Sprites/Packed/" + mAreaData.mSpriteTileSheet);
                mSpriteTiles.Add(spriteTile);
                mSpriteTileDictionary[spriteTileData.mAnimationName] = spriteTile;
            }
        }

        internal string GetName()
        {
            return mAreaData.mName;
        }

        internal THAreaData GetAreaData()
        {
            return mAreaData;
        }

        public string GetMusicTrack()
        {
            return mAreaData.mMusicTrack;
        }

        internal List<THSpriteTile> GetSpriteTiles()
        {
            return mSpriteTiles;
        }

        /// <summary>
        /// Returns null rather than throwing when no tile has that animation name.
        /// </summary>
        internal THSprite GetSpriteTile(string animationName)
        {
            if (mSpriteTileDictionary.ContainsKey(animationName))
            {
                return mSpriteTileDictionary[animationName];
            }
            else
            {
                return null;
            }
        }

        internal void UpdateSpriteTiles(float elapsedFrames)
        {
            foreach (THSpriteTile spriteTile in mSpriteTiles)
            {
                // Tiles with auto-update turned off are skipped here and must be advanced
                // elsewhere.
                if (spriteTile.GetAutoUpdate())
                {
                    spriteTile.Update(elapsedFrames);
                }
            }
        }

        internal void DrawSpriteTiles(SpriteBatch spriteBatch, Vector4 spriteTileTint)
        {
            float contrast = DalviLin.mGame.GetSettingsData().mPlatformContrast;

            // A contrast at or below zero uses the tint unchanged, with no per-tile blend.
            if (contrast > 0)
            {
                // Halving and then taking the square root gives the blend factor. A setting of 0.5
                // gives sqrt(0.25) = 0.5, and 2 gives 1.0, which means full use of the tile's
                // brightness.
                contrast *= 0.5f;
                contrast = (float)Math.Sqrt(contrast);

                foreach (THSpriteTile spriteTile in mSpriteTiles)
                {
                    float brightness = spriteTile.GetSpriteTileData().mHighContrastBrightness;
                    Vector3 sourceTint = new Vector3(spriteTileTint.X, spriteTileTint.Y, spriteTileTint.Z);
                    // Only RGB is blended, from the tint toward the tint scaled by the tile's
                    // brightness. Alpha is taken from the source tint below.
                    Vector3 result = Vector3.Lerp(sourceTint, sourceTint * brightness, contrast);
                    spriteTile.SetTint(new Vector4(result.X, result.Y, result.Z, spriteTileTint.W));
                    spriteTile.Draw(spriteBatch);
                }
            }
            else
            {
                foreach (THSpriteTile spriteTile in mSpriteTiles)
                {
                    spriteTile.SetTint(spriteTileTint);
                    spriteTile.Draw(spriteBatch);
                }
            }
        }
    }
}
