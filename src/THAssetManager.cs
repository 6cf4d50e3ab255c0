/*
 * Reads the damageable-tile definitions from an XML file, attaches sound effects created through
 * the game's audio object to each one, and indexes them by name for later lookup.
 * GetDamageableTileData finds nothing until LoadContent has run, because the dictionary starts
 * empty and each load rebuilds it.
 */
namespace WelveRex
{
	using System.Collections.Generic;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;

	internal class THAssetManager
	{
		private ContentManager mGlobalContent;

		protected Dictionary<string, THDamageableTileData> mDamageableTileDataDictionary = new Dictionary<string, THDamageableTileData>();

		public THAssetManager(ContentManager content)
		{
			this.mGlobalContent = content;
		}

		internal void LoadContent()
		{
			THDamageableTileSettings tileSettings = (THDamageableTileSettings)THXMLDataLoader.Deserialize("Content/XML/DamageableTiles.xml", typeof(THDamageableTileSettings));
			// The dictionary is replaced rather than added to, so a second LoadContent drops every
			// entry from the previous load.
			this.mDamageableTileDataDictionary = new Dictionary<string, THDamageableTileData>();
			foreach (THDamageableTileData damageableTile in tileSettings.mDamageableTileData)
			{
				if (!string.IsNullOrEmpty(damageableTile.mDamageSoundName))
				{
					// Each non-empty sound name gets an effect with up to four instances. In the
					// base THAudio, CreateSoundEffect caches by name, so tiles that name the same
					// sound share one effect object.
					THSoundEffect damageSoundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(damageableTile.mDamageSoundName, 4);
					damageableTile.SetDamageSound(damageSoundEffect);
				}
				if (!string.IsNullOrEmpty(damageableTile.mDestructSoundName))
				{
					THSoundEffect destructSoundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(damageableTile.mDestructSoundName, 4);
					damageableTile.SetDestructSound(destructSoundEffect);
				}
				if (!string.IsNullOrEmpty(damageableTile.mRebirthSoundName))
				{
					THSoundEffect rebirthSoundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(damageableTile.mRebirthSoundName, 4);
					damageableTile.SetRebirthSound(rebirthSoundEffect);
				}
				// Entries are keyed by mName, so a later tile with the same name overwrites an
				// earlier one.
				this.mDamageableTileDataDictionary[damageableTile.mName] = damageableTile;
			}
		}

		public THDamageableTileData GetDamageableTileData(string name)
		{
			// An unknown name returns null instead of throwing. A null name still throws from
			// Dictionary.ContainsKey.
			if (this.mDamageableTileDataDictionary.ContainsKey(name))
			{
				return this.mDamageableTileDataDictionary[name];
			}
			return null;
		}
	}
}
