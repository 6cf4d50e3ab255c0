using System.Linq;

namespace WelveRex
{
	// Tracks skewered objects, to prevent the same thing from being damaged continuously
	class THSkewerList
	{
		THCharacterSkewerInfo[] mCharactersSkewered;
		THTileSkewerInfo[]		mTilesSkewered;
		THWeapon				mWeapon;
		float					mDamagePeriod;

		// Alternative constructor with weapon to get damage period
		internal THSkewerList(THWeapon weapon) : 
			this(weapon.GetMaxSkewer(), weapon.GetMaxSkewer(), weapon.GetDamagePeriod())
		{
			// Stores the weapon so Update refreshes mDamagePeriod from it when its level changes.
			mWeapon = weapon;
		}

		// Constructor
		internal THSkewerList(int maxCharacters, int maxTiles, float damagePeriod)
		{
			mDamagePeriod = damagePeriod;

			// If maxCharacters is greater than 0, allocate character array
			if (maxCharacters > 0)
			{
				mCharactersSkewered = new THCharacterSkewerInfo[maxCharacters];
				for (int i = 0; i < mCharactersSkewered.Length; i++)
				{
					mCharactersSkewered[i] = new THCharacterSkewerInfo();
				}		
			}

			// If maxTiles is greater than 0, allocate tile array
			if (maxTiles > 0)
			{
				mTilesSkewered = new THTileSkewerInfo[maxTiles];
				for (int i = 0; i < mTilesSkewered.Length; i++)
				{
					mTilesSkewered[i] = new THTileSkewerInfo();
				}
			}
		}

		// Skewer character
		internal THDamageResult SkewerCharacter(THWeapon weapon, THCharacter character, 
			THCharacter attacker, ref THCollisionResults collisionResults, THCollisionDirs collisionDirs)
		{
			// If character is nonexistent, return now
			if (character == null)
				return THDamageResult.NONE;

			// If there is no character array, just go ahead and do normal damage
			if (mCharactersSkewered == null)
			{
				// With a max of zero or less, nothing is recorded and every call damages the
				// character again.
				return character.TakeDamage(weapon, attacker, ref collisionResults, collisionDirs);
			}
			// Loop through characters
			int openSlotIndex = -1;
			for (int i = 0; i < mCharactersSkewered.Length; i++)
			{
				// If character already recorded in array
				if (mCharactersSkewered[i].mCharacter != null)
				{
					// If skewered character is the same character, don't record and return now
					if (mCharactersSkewered[i].mCharacter == character)
					{
						// Already skewered and still cooling down, so no damage until Update or
						// Clear frees the slot.
						return THDamageResult.NONE;
					}
				}
				// Else there is an open slot, record index
				else
				{
					// Keeps scanning past an open slot because a later slot may still hold this
					// character; the last open slot found is the one used.
					openSlotIndex = i;
				}
			}
			// If open slot was found, record skewered character and damage character
			if (openSlotIndex >= 0)
			{
				mCharactersSkewered[openSlotIndex].mCharacter = character;
				mCharactersSkewered[openSlotIndex].mDamageFrames = mDamagePeriod;
				// Damage is applied after the slot is filled, so the character is recorded even if
				// TakeDamage reports no wound.
				return character.TakeDamage(weapon, attacker, ref collisionResults, collisionDirs);
			}
			// No open slot found, so this character not recorded
			return THDamageResult.NONE;
		}

		// Skewer tile
		internal THDamageResult SkewerTile(THWeapon weapon, int tileIndex)
		{
			THDamageResult damageResult = THDamageResult.NONE;
			// If there is no tile array, do no damage
			if (mTilesSkewered == null)
			{
				// Unlike characters, a weapon with no tile slots never damages tiles.
				return damageResult;
			}
			// Loop through tile array
			int openSlotIndex = -1;
			for (int i = 0; i < mTilesSkewered.Length; i++)
			{
				// If tile is already recorded in array
				if (mTilesSkewered[i].mTileIndex != -1)
				{
					// If skewered tile is the same tile, don't record and return now
					if (mTilesSkewered[i].mTileIndex == tileIndex)
					{
						return damageResult;
					}
				}
				// Else there is an open slot, record index
				else
				{
					openSlotIndex = i;
				}
			}
			// If open slot was found and tile was damaged, record skewered tile
			if (openSlotIndex >= 0)
			{
				// Tile damage is applied before recording, and the tile is recorded only if it was
				// wounded or died, so a tile that shrugs off the hit can be struck again next
				// frame.
				damageResult = DalviLin.GetGameplay().GetCurrentRoom().DamageTile(tileIndex, weapon);
				if ((damageResult & THDamageResult.WOUNDED_OR_DIED) != 0)
				{
					mTilesSkewered[openSlotIndex].mTileIndex = tileIndex;
					mTilesSkewered[openSlotIndex].mDamageFrames = mDamagePeriod;
				}
			}
			return damageResult;
		}

		// Clear
		internal void Clear()
		{
			// If character array exists, clear out all characters
			if (mCharactersSkewered != null)
			{
				foreach (THCharacterSkewerInfo charInfo in mCharactersSkewered)
				{
					// Only the target is cleared; leftover damage frames in a slot are replaced
					// when the slot is reused.
					charInfo.mCharacter = null;
				}
			}
			// If tile array exists, clear out all tiles
			if (mTilesSkewered != null)
			{
				foreach (THTileSkewerInfo tileInfo in mTilesSkewered)
				{
					tileInfo.mTileIndex = -1;
				}
			}
		}

		// Update
		internal void Update(float elapsedFrames)
		{
			// Update damage period in case weapon level changed
			if (mWeapon != null)
				mDamagePeriod = mWeapon.GetDamagePeriod();

			// If character array exists, decrement damage frames
			if (mCharactersSkewered != null)
			{
				foreach (THCharacterSkewerInfo charInfo in mCharactersSkewered)
				{
					// Decrement damage frames, and if we hit 0 set skewered character to null
					// This will allow normal takedown processing in the future
					if (charInfo.mDamageFrames > 0)
					{
						charInfo.mDamageFrames -= elapsedFrames;
					}
					else
					{
						// A slot clears only on the Update after its frames reach 0 or below, so a
						// period of 3 with 1 frame per update blocks hits for four updates.
						charInfo.mCharacter = null;
					};
				}
			}
			// If tile array exists, decrement damage frames
			if (mTilesSkewered != null)
			{
				foreach (THTileSkewerInfo tileInfo in mTilesSkewered)
				{
					// Decrement damage frames, and if we hit 0 clear the skewered tile
					// This will allow normal tile damage processing in the future
					if (tileInfo.mDamageFrames > 0)
					{
						tileInfo.mDamageFrames -= elapsedFrames;
					}
					else
					{
						tileInfo.mTileIndex = -1;
					};	
				}
			}
		}
			
	};



}
