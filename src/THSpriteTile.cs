/*
 * Animated tile sprite built from a THSprite sheet and configured from a THSpriteTileData record.
 * CreateSpriteTile applies the record's position, beat locking, randomization, time stretch,
 * animation and auto-update flag, then keeps the record for later retrieval.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	class THSpriteTile : THSprite
	{

		THSpriteTileData mSpriteTileData;

		/// <summary>
		/// This class only stores and returns this flag; CreateSpriteTile copies it from the tile
		/// data.
		/// </summary>
		bool mAutoUpdate = true;

		public THSpriteTile(ContentManager content, string xmlFile, string colorScheme) :
			base (content, xmlFile, colorScheme)
		{
		}

		public bool GetAutoUpdate()
		{
			return mAutoUpdate;
		}

		internal void SetAutoUpdate(bool onoff)
		{
			mAutoUpdate = onoff;
		}

		internal void SetSpriteTileData(THSpriteTileData data)
		{
			this.mSpriteTileData = data;
		}

		internal THSpriteTileData GetSpriteTileData()
		{
			return this.mSpriteTileData;
		}

		static public THSpriteTile CreateSpriteTile(THSpriteTileData spriteTileData, ContentManager content, string spriteSheet, string colorScheme = null)
		{
			THSpriteTile newTile = new THSpriteTile(content, spriteSheet, colorScheme);
			newTile.SetPosition(spriteTileData.mPosition);
			newTile.SetLockToBeat(spriteTileData.mLockToBeat);
			newTile.SetRandomize(spriteTileData.mRandomize);
			newTile.SetTimeStretch(spriteTileData.mTimeStretch);
			// The animation starts before the auto-update flag is applied, and the record itself
			// is stored last.
			newTile.PlayAnimation(spriteTileData.mAnimationName, true);
            newTile.SetAutoUpdate(spriteTileData.mAutoUpdate);
			newTile.SetSpriteTileData(spriteTileData);
			return newTile;
		}

	}
}
