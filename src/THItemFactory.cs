/*
 * Loads item and item bag definitions from an XML settings file into name-keyed dictionaries, with
 * a default sprite sheet, texture and two sounds, and counts counted items by category. Create
 * methods build items from those definitions: non-consumables only if the save has not acquired
 * them, consumables as a subclass chosen by type. CreateDrops turns hit points into small and
 * large drops named with suffixes "0" and "1", scatters them uniformly within a circle around the
 * bounds centre and adds each to the current room.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
namespace WelveRex
{
	internal class THItemFactory
	{
		/// <summary>
		/// A fixed total returned by GetArmCount, not derived from the item data.
		/// </summary>
		internal const int TOTAL_ARMS = 19;
		private readonly THItemSettings mItemSettings;
		private THSpriteSheetData mDefaultSpriteSheet;
		private Texture2D mDefaultTexture;
		private THSoundEffect mItemPickupSound;
		private THSoundEffect mWhiteOutSound;
		private Dictionary<string, THItemData> mItemData;
		private Dictionary<string, THItemBagData> mItemBagData;
		/// <summary>
		/// Counts every item not marked mExcludedFromCount, whatever its type.
		/// </summary>
		private int mNonConsumableCount;
		private int mWeaponCount;
		private int mToolCount;
		private int mAbilityCount;
		private int mHealthCount;
		private int mPowerCount;
		private int mNoteCount;
		private int mApocalypseNodeCount;
		private HashSet<string> mNonConsumableItems = new HashSet<string>();
		internal THItemFactory(ContentManager content, string itemsFile)
		{
			mItemSettings = (THItemSettings)THXMLDataLoader.Deserialize(itemsFile, typeof(THItemSettings));
			mDefaultSpriteSheet = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/" + mItemSettings.mDefaultSpriteSheet, typeof(THSpriteSheetData));
			mDefaultTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + mDefaultSpriteSheet.mSpriteData.mTextureName);
			mItemPickupSound = DalviLin.mGame.mAudio.CreateSoundEffect("ItemPickup");
			mWhiteOutSound = DalviLin.mGame.mAudio.CreateSoundEffect("WhiteOut");
			mItemData = new Dictionary<string, THItemData>();
			foreach (THItemData current in mItemSettings.mItemDataList)
			{
				// A duplicate name overwrites the dictionary entry, yet each duplicate is still
				// counted below.
				mItemData[current.mItemRecord.mName] = current;
				if (!current.mItemRecord.mExcludedFromCount)
				{
					mNonConsumableCount++;
					mNonConsumableItems.Add(current.mItemRecord.mName);
					switch (current.mItemRecord.mType)
					{
					case THItemType.HEALTH_NODE:
					case THItemType.HEALTH_NODE_FRAGMENT:
						mHealthCount++;
						break;
					case THItemType.POWER_NODE:
					case THItemType.POWER_NODE_FRAGMENT:
						mPowerCount++;
						break;
					case THItemType.APOCALYPSE_NODE:
						mApocalypseNodeCount++;
						break;
					case THItemType.TOOL:
						mToolCount++;
						break;
					case THItemType.LORE:
						mNoteCount++;
						break;
					case THItemType.PERMANENT_UPGRADE:
						mAbilityCount++;
						break;
					}
					// Weapons are counted by trophy stat, not by type, so an item can add to both
					// a type counter and the weapon count.
					switch (current.mItemRecord.mTrophyStat)
					{
					case THTrophyStat.WEAPONCOUNT:
						mWeaponCount++;
						break;
					}
				}
			}
			mItemBagData = new Dictionary<string, THItemBagData>();
			foreach (THItemBagData itemBagData in mItemSettings.mItemBagDataList)
			{
				mItemBagData[itemBagData.mName] = itemBagData;
			}
		}
		public THSpriteData GetDefaultSpriteData()
		{
			return mDefaultSpriteSheet.mSpriteData;
		}
		public Texture2D GetDefaultTexture()
		{
			return mDefaultTexture;
		}
		public int GetNonConsumableItemCount()
		{
			return mNonConsumableCount;
		}
		public int GetWeaponCount()
		{
			return mWeaponCount;
		}
		internal int GetArmCount()
		{
			return 19;
		}
		public int GetToolCount()
		{
			return mToolCount;
		}
		public int GetAbilityCount()
		{
			return mAbilityCount;
		}
		public int GetApocalypseNodeCount()
		{
			return mApocalypseNodeCount;
		}
		public int GetHealthCount()
		{
			return mHealthCount;
		}
		public int GetPowerCount()
		{
			return mPowerCount;
		}
		public int GetNoteCount()
		{
			return mNoteCount;
		}
		internal HashSet<string> GetNonConsumableItemNames()
		{
			// Returns the factory's own set, so changes made by a caller affect it.
			return mNonConsumableItems;
		}
		public THItem CreateNonConsumable(THMapObject mapObject)
		{
			return this.CreateNonConsumable(mapObject.mName, mapObject.GetBounds().GetBottomCenter());
		}
		public THItem CreateNonConsumable(string name, Vector2 position)
		{
			// Returns null for an acquired or unknown name.
			if (!DalviLin.mGame.GetCurrentSave().IsItemAcquired(name) && mItemData.ContainsKey(name))
			{
				return new THNonConsumableItem(mItemData[name], mDefaultSpriteSheet.mSpriteData, mDefaultTexture, position);
			}
			return null;
		}
		public THConsumableItem CreateConsumable(string name, Vector2 position)
		{
			if (mItemData.ContainsKey(name))
			{
				THItemData itemData = mItemData[name];
				switch (itemData.mItemRecord.mType)
				{
				case THItemType.HEALTH_DROP:
					return new THHealthDrop(itemData, mDefaultSpriteSheet.mSpriteData, mDefaultTexture, position);
				case THItemType.NANO_DROP:
					return new THNanoDrop(itemData, mDefaultSpriteSheet.mSpriteData, mDefaultTexture, position);
				case THItemType.GUDANNA_BOMB_DROP:
					return new THGudAnnaBombDrop(itemData, mDefaultSpriteSheet.mSpriteData, mDefaultTexture, position);
				// Any other type becomes a plain consumable.
				default:
					return new THConsumableItem(itemData, mDefaultSpriteSheet.mSpriteData, mDefaultTexture, position);
				}
			}
			return null;
		}
		public THItemData GetItemData(string name)
		{
			if (!string.IsNullOrEmpty(name) && mItemData.ContainsKey(name))
			{
				return mItemData[name];
			}
			return null;
		}
		internal THItemBag CreateItemBag(string name)
		{
			if (mItemBagData.ContainsKey(name))
			{
				return new THItemBag(mItemBagData[name]);
			}
			return null;
		}
		internal THItemBagData GetItemBagData(string name)
		{
			if (mItemBagData.ContainsKey(name))
			{
				return mItemBagData[name];
			}
			return null;
		}
		public THSoundEffect GetItemPickupSound()
		{
			return mItemPickupSound;
		}
		public THSoundEffect GetWhiteOutSound()
		{
			return mWhiteOutSound;
		}
		/// <summary>
		/// A null name makes the dictionary throw ArgumentNullException.
		/// </summary>
		public bool Contains(string name)
		{
			return mItemData.ContainsKey(name);
		}
		internal void CreateDrops(int hitPoints, RectangleF bounds, string name)
		{
			Vector2 center = bounds.Center;
			THItemData smallItemData = this.GetItemData(name + "0");
			THItemData largeItemData = this.GetItemData(name + "1");
			// Scaled by the difficulty multiplier and truncated to int.
			hitPoints = (int)((float)hitPoints * DalviLin.mGame.GetCurrentSave().GetHealthDropAmountDifficultyMultiplier());
			// Both "0" and "1" items must exist with non-zero values. E.g. 25 points, large value
			// 10, small 1: two large drops cover 20 and five small cover 5. With 20 points the
			// large total equals it, is cut to 19, and one small drop is added, so exact multiples
			// always yield at least one small drop.
			int numLargeDrops = hitPoints / (int)largeItemData.mValue;
			int largeDropPoints = numLargeDrops * (int)largeItemData.mValue;
			if (largeDropPoints == hitPoints)
			{
				largeDropPoints--;
			}
			int numDrops = (hitPoints - largeDropPoints) / (int)smallItemData.mValue;
			// Radius is half the larger side, at least 8, e.g. bounds 10 by 30 give 15 and 4 by 4
			// give 8.
			float radius = Math.Max(Math.Max(bounds.Width, bounds.Height), 16f) * 0.5f;
			this.CreateDrops(numDrops, center, radius, name + "0");
			this.CreateDrops(numLargeDrops, center, radius, name + "1");
		}
		internal void CreateDrops(int numDrops, Vector2 center, float radius, string name)
		{
			THFastRandom dateTimeRandom = DalviLin.mGame.GetDateTimeRandom();
			for (int i = 0; i < numDrops; i++)
			{
				float distance = (float)dateTimeRandom.NextDouble();
				// The square root spreads drops evenly over the disc area instead of bunching them
				// at the centre.
				distance = (float)Math.Sqrt(distance);
				distance *= radius;
				float angle = (float)dateTimeRandom.NextDouble() * MathHelper.TwoPi;
				float offsetX = (float)Math.Cos(angle) * distance;
				float offsetY = (float)Math.Sin(angle) * distance;
				Vector2 position = new Vector2(offsetX, offsetY) + center;
				THConsumableItem consumable = this.CreateConsumable(name, position);
				DalviLin.GetGameplay().GetCurrentRoom().AddConsumable(consumable);
			}
		}
	}
}
