/*
 * Turns the player's saved password slots into game effects. OnPasswordsChanged compares the
 * current save's enabled slots against the set already active, deactivating dropped passwords
 * before activating new ones, and OnRoomActivate runs again the ones that must reapply in each
 * room. A CUTSCENE or TRACK prefix plays a cutscene or song by number. An AXIO prefix carries an
 * eight-character base-36 cheat code that is unscrambled into an opcode and a 9-bit value, then
 * written into the save's cheat values. Any password can also trigger PasscodeAction objects in
 * the current room, and for values below 2^41 LongToPassword8 and Password8ToLong undo each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	internal class THPasswordManager
	{
		/// <summary>
		/// Opcodes are matched against bits 9 and up of a decoded AXIO code; the values are opaque
		/// 32-bit keys, and a code whose opcode matches none of them changes no cheat value.
		/// </summary>
		private enum THCheatOpcodes : uint
		{
			IndraGravity = 3737844653u,
			IndraReleaseGravity = 4195425054u,
			IndraJumpVelocity = 218157549u,
			DroneGravity = 13634989u,
			DroneReleaseGravity = 262213887u,
			DroneJumpVelocity = 4200069719u,
			PCWeaponCooldown = 3221340161u,
			PCProjectileSpeed = 4054171877u,
			PCDamage = 3517645084u,
			EnemyDamage = 2774143469u,
			NumSizeNodes = 3222295969u,
			NumRangeNodes = 3466927701u,
			MaxHitPoints = 2954754766u,
			MaxGlitchBombs = 11582445u,
			HealthDropPercent = 2984599249u,
			HealthDropAmount = 3231835598u,
			EffectivePowerNodes = 2969620973u,
			DroneLaunchSpeed = 10555877u
		}
		/// <summary>
		/// Twelve characters, matching the four-character AXIO prefix plus the eight base-36
		/// characters that Password8ToLong reads.
		/// </summary>
		public const int PASSWORD_LENGTH = 12;

		/// <summary>
		/// Passwords currently applied; OnPasswordsChanged compares the save's enabled slots
		/// against this set to decide what to undo and what to apply, then replaces it.
		/// </summary>
		protected HashSet<string> mActivePasswords = new HashSet<string>();
        internal void OnPasswordsChanged()
        {
            THSaveData save = DalviLin.mGame.GetCurrentSave();
			HashSet<string> passwords = new HashSet<string>();
			// Reads five slots, the count THSaveData.Initialize pads mPasswords up to, so
			// GetPassword stays inside the list; the same password in two slots becomes one set
			// entry.
			for (int i=0; i<5;i++)
			{
				THPasswordSaveEntry entry = save.GetPassword(i);
				if (entry.mEnabled)
				{
					passwords.Add(entry.mPassword);
				}
			}
			// Deactivation runs before activation so that when a slot swaps one cheat for another
			// with the same opcode, the field is first reset to its default and then set to the
			// new value, not the reverse. Copying the sets gives the lazy Except a fixed snapshot.
			foreach (string password in new HashSet<string>(mActivePasswords).Except(passwords))
			{
				DeactivatePassword(password);
			}
			foreach (string password in new HashSet<string>(passwords).Except(mActivePasswords))
			{
				ActivatePassword(password);
			}
			// Replacing the set makes the next call compare against exactly the enabled slots seen
			// now.
			mActivePasswords = passwords;
        }

        internal void OnRoomActivate()
        {
            // Only passwords already active are considered, and ActivatePassword runs again in
            // full for each one AppliesOnRoomActivate accepts, including any PasscodeAction
            // objects of the newly active room.
            foreach (string password in mActivePasswords)
            {
                if (AppliesOnRoomActivate(password))
                {
                    ActivatePassword(password);
                }
            }
        }
		/// <summary>
		/// Reads the password as a base-36 number, last character least significant, with 0-9 then
		/// A-Z standing for 0-35; subtracts the bias LongToPassword8 adds, floors at zero and
		/// unscrambles with DecodeBits. Example: "00000010" gives 36 before the bias, which is
		/// below the bias and so clamps to 0.
		/// </summary>
		public static ulong Password8ToLong(string password)
		{
			long value = 0;

			for (int i = 0; i < password.Length; ++i)
			{
				long digitValue = 0;
				// Work backwards through the characters
				int j = password.Length - 1 - i;
				char c = password[j];
				if (Char.IsDigit(c))
				{
					digitValue = (long)(c - '0');
				}
				else
				{
					digitValue = (10 + (c - 'A'));
				}
				// Math.Pow returns a double; 36^7 is about 7.8e10, exact in a double, so the cast
				// to long keeps every place value for eight characters.
				long baseFactor = (long)(Math.Pow(36.0f, i));
				value += digitValue * baseFactor;
			}
			// 2821109907456 is 36^8 and 2199023255552 is 2^41, so the bias is 622086651904; a
			// 41-bit value plus the bias stays below 36^8, and the bias alone already needs all
			// eight base-36 digits.
			const long bias = 2821109907456L - 2199023255552L;
			value -= bias;
			// Strings that read below the bias clamp to 0 instead of wrapping when cast to ulong.
			value = Math.Max(value, 0);
			return DecodeBits((ulong)value);
		}

		/// <summary>
		/// Scrambles the value with EncodeBits, adds the bias and writes exactly eight base-36
		/// characters, most significant first, using 0-9 then uppercase A-Z. EncodeBits keeps only
		/// bits 0-40, so the biased value always fits in eight digits.
		/// </summary>
		public static string LongToPassword8(ulong uValue)
		{
			uValue = EncodeBits(uValue);

			const ulong bias = 2821109907456UL - 2199023255552UL;
			uValue += bias;
			string value = "";
			for (int i = 0; i < 8; ++i)
			{
				// Example: a remainder of 35 becomes 'Z', 10 becomes 'A' and 7 becomes '7'; each
				// character is prepended, so the last one computed is the leftmost.
				ulong digitValue = uValue % 36;
				char c;
				if (digitValue < 10)
				{
					c = (char)('0' + digitValue);
				}
				else
				{
					c = (char)('A' + digitValue - 10);
				}
				value = c.ToString() + value;

				uValue /= 36;
			}
			return value;
		}

		/// <summary>
		/// Exchanges bits bitA and bitB: both are read first, both positions are cleared, then each
		/// bit is written into the other's position. Example: SwapBits(0x1, 0, 9) returns 0x200;
		/// swapping a bit with itself returns the value unchanged.
		/// </summary>
		public static ulong SwapBits(ulong value, int bitA, int bitB)
		{
			ulong bitValueA = value >> bitA & 1;
			ulong bitValueB = value >> bitB & 1;

			ulong clearMaskA = 1;
			clearMaskA <<= bitA;

			ulong clearMaskB = 1;
			clearMaskB <<= bitB;

			value &= ~clearMaskA;
			value &= ~clearMaskB;

			value |= bitValueA << bitB;
			value |= bitValueB << bitA;

			return value;
		}

		/// <summary>
		/// Scrambles the low 41 bits in two stages: seven swaps of disjoint bit pairs, then an
		/// exchange of the high and low nibble in each of the five bytes covering bits 0-39, with
		/// bit 40 as left by the swaps kept in place. Bits 41 and above are dropped.
		/// </summary>
		public static ulong EncodeBits(ulong bits)
		{
			bits = SwapBits(bits, 0, 9);
			bits = SwapBits(bits, 1, 36);
			bits = SwapBits(bits, 2, 19);
			bits = SwapBits(bits, 4, 25);
			bits = SwapBits(bits, 5, 29);
			bits = SwapBits(bits, 6, 13);
			bits = SwapBits(bits, 8, 40);

			ulong msb = bits & 0x10000000000;
			// Example: a byte of 0x12 becomes 0x21; each mask selects one nibble per byte, so the
			// 4-bit shifts never carry bits into a neighbouring byte.
			bits = (bits & 0xF0F0F0F0F0) >> 4 | (bits & 0x0F0F0F0F0F) << 4;
			bits |= msb;

			return bits;
		}

		/// <summary>
		/// Undoes EncodeBits by running its stages in reverse order; each stage is its own inverse,
		/// and since the seven pairs share no bit their order among themselves does not matter.
		/// Bits 41 and up are dropped here too.
		/// </summary>
		public static ulong DecodeBits(ulong bits)
		{
			ulong msb = bits & 0x10000000000;
			bits = (bits & 0xF0F0F0F0F0) >> 4 | (bits & 0x0F0F0F0F0F) << 4;
			bits |= msb;

			bits = SwapBits(bits, 0, 9);
			bits = SwapBits(bits, 1, 36);
			bits = SwapBits(bits, 2, 19);
			bits = SwapBits(bits, 4, 25);
			bits = SwapBits(bits, 5, 29);
			bits = SwapBits(bits, 6, 13);
			bits = SwapBits(bits, 8, 40);

			return bits;
		}
		public static void DebugPrintPassword()
		{
		}
		/// <summary>
		/// True for cutscene and track passwords and for any password equal to the Passcode
		/// property of a PasscodeAction object among the current room's map objects.
		/// </summary>
		public bool IsInstantaneous(string password)
		{
			if (password.StartsWith("CUTSCENE"))
			{
				return true;
			}
			else if (password.StartsWith("TRACK"))
			{
				return true;
			}
			foreach (THMapObject obj in DalviLin.GetGameplay().GetCurrentRoom().GetMapObjects())
			{
				if (obj.GetProperties().mType == THMapObjectType.PasscodeAction &&
					password == obj.GetProperty("Passcode"))
				{
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// Returns true if this password is applied immediately whenever the room is activated,
        /// and assumes that this password has already been tested to be valid.
        /// </summary>
        public bool AppliesOnRoomActivate(string password)
        {
            // An exact, case-sensitive comparison with one fixed password; every other password
            // returns false.
            if (password == "AXIOAAOETYZA")
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Applies one password to the current save and room. After CUTSCENE or TRACK comes a
		/// decimal number parsed with int.Parse, so a non-numeric tail throws, and an index at or
		/// beyond the cutscene or song count is ignored. The AXIO prefix is matched
		/// case-insensitively. After the prefix cases, the room's PasscodeAction objects are
		/// compared with the password as it stands once any prefix was stripped.
		/// </summary>
		internal void ActivatePassword(string password)
		{
			THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
			THTileMapGroup tmg = currentRoom.GetTileMapGroup();
			Rectangle tileBounds = currentRoom.GetTileBounds();
			if (password.StartsWith("CUTSCENE"))
			{
				password = password.Substring(8);
				// Example: "CUTSCENE3" leaves "3" after the eight-character prefix and pushes
				// cutscene number 3 as a new UI state if the factory has at least four.
				int cutsceneIndex = int.Parse(password);
				if (cutsceneIndex < DalviLin.mGame.GetCutsceneFactory().GetCutsceneCount())
				{
					string name = DalviLin.mGame.GetCutsceneFactory().GetCutsceneName(cutsceneIndex);
					THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(name, DalviLin.GetGameplay().GetContent());
					DalviLin.mGame.AddUIState(cutscene);
				}
            }
            else if (password.StartsWith("TRACK"))
            {
                password = password.Substring(5);
                int song = int.Parse(password);
                if (song < DalviLin.mGame.mAudio.GetSongCount())
                {
                    DalviLin.mGame.mAudio.PlaySong(song);
                }
            }
            else if (String.Compare(password, 0, "AXIO", 0, 4, true) == 0)
            {
                // Set before decoding, so any AXIO password flags the save even when its opcode
                // matches no case below.
                DalviLin.mGame.GetCurrentSave().mCheatsUsed = true;
                password = password.Substring(4);
                // The 41-bit result holds a 32-bit opcode in bits 9-40 and a 9-bit value in bits
                // 0-8.
                ulong llcheat = Password8ToLong(password);
				uint opcode = (uint)((llcheat >> 9) & 0xFFFFFFFFUL);
				uint ucheat = (uint)(llcheat & 0x1FFUL);
				// Maps the 9-bit value 0..511 onto 0..1 for the Lerp cases. Example: 511 gives
				// 1.0, so IndraGravity becomes 4.0; 128 gives about 0.2505, or about 1.0 after
				// Lerp to 4. The save multiplies its base physics by these fields, so 1.0 leaves a
				// value unchanged.
				float fcheat = (float)ucheat / (float)0x1FF;
                THCheatValues cheats = DalviLin.mGame.GetCurrentSave().GetCheatValues();
				switch ((THCheatOpcodes)opcode)
				{
				case THCheatOpcodes.IndraGravity:
					cheats.mIndraGravity = MathHelper.Lerp(0.0f, 4.0f, fcheat);
					break;
				case THCheatOpcodes.IndraReleaseGravity:
					cheats.mIndraJumpReleaseGravity = MathHelper.Lerp(0.0f, 4.0f, fcheat);
					break;
				case THCheatOpcodes.IndraJumpVelocity:
					cheats.mIndraJumpVelocity = MathHelper.Lerp(0.0f, 8.0f, fcheat);
					break;
				case THCheatOpcodes.DroneGravity:
					cheats.mDroneGravity = MathHelper.Lerp(0.0f, 4.0f, fcheat);
					break;
				case THCheatOpcodes.DroneReleaseGravity:
					cheats.mDroneJumpReleaseGravity = MathHelper.Lerp(0.0f, 4.0f, fcheat);
					break;
				case THCheatOpcodes.DroneJumpVelocity:
					cheats.mDroneJumpVelocity = MathHelper.Lerp(0.0f, 8.0f, fcheat);
					break;
				case THCheatOpcodes.PCWeaponCooldown:
					cheats.mPCWeaponCooldown = MathHelper.Lerp(0.0f, 2.0f, fcheat);
					break;
				case THCheatOpcodes.PCProjectileSpeed:
					cheats.mPCProjectileSpeed = MathHelper.Lerp(0.0f, 8.0f, fcheat);
					break;
				case THCheatOpcodes.PCDamage:
					cheats.mPCDamage = MathHelper.Lerp(0.0f, 10.0f, fcheat);
					break;
				case THCheatOpcodes.EnemyDamage:
					cheats.mEnemyDamage = MathHelper.Lerp(0.0f, 10.0f, fcheat);
					break;
				case THCheatOpcodes.NumSizeNodes:
					// Count cheats use only the low four bits, 0..15, and the save adds them to
					// the inventory counts instead of scaling them.
					cheats.mNumSizeNodes = (int)ucheat & 0xF;
					break;
				case THCheatOpcodes.NumRangeNodes:
					cheats.mNumRangeNodes = (int)ucheat & 0xF;
					break;
				case THCheatOpcodes.MaxHitPoints:
					// Example: low four bits of 6 add 300 to maximum hit points; the largest
					// possible addition is 15 × 50 = 750.
					cheats.mMaxHitPoints = ((int)ucheat & 0xF) * 50;
					break;
				case THCheatOpcodes.MaxGlitchBombs:
					// This opcode sets the nano-point bonus, in the same steps of 50 as the
					// hit-point cheat.
					cheats.mMaxNanoPoints = ((int)ucheat & 0xF) * 50;
					break;
				case THCheatOpcodes.HealthDropPercent:
					cheats.mHealthDropPercent = MathHelper.Lerp(0.0f, 100.0f, fcheat);
					break;
				case THCheatOpcodes.HealthDropAmount:
					cheats.mHealthDropAmount = MathHelper.Lerp(0.0f, 100.0f, fcheat);
					break;
				case THCheatOpcodes.EffectivePowerNodes:
					cheats.mEffectivePowerNodes = (int)ucheat & 0xF;
					break;
				case THCheatOpcodes.DroneLaunchSpeed:
					cheats.mDroneLaunchSpeed = MathHelper.Lerp(0.0f, 8.0f, fcheat);
					break;
				}
			}
			// Each PasscodeAction whose Passcode equals the password calls RevealUdugDoors and
			// plays the item pickup sound; only the CopyTiles action also copies a rectangle of
			// foreground tiles within the room's own tile map group. Action names parse
			// case-insensitively, and an unknown name or a non-numeric coordinate throws.
			foreach (THMapObject mapObject in currentRoom.GetMapObjects())
			{
				THMapObjectType type = mapObject.GetMapObjectType();
				if (type == THMapObjectType.PasscodeAction)
				{
					if (mapObject.GetProperty("Passcode") == password)
					{
						THRoomAction action = (THRoomAction)Enum.Parse(typeof(THRoomAction), mapObject.GetProperty("Action"), true);
						if (action == THRoomAction.CopyTiles)
						{
							int sourceX = int.Parse(mapObject.GetProperty("SourceX"));
							int sourceY = int.Parse(mapObject.GetProperty("SourceY"));
							int destX = int.Parse(mapObject.GetProperty("DestX"));
							int destY = int.Parse(mapObject.GetProperty("DestY"));
							int width = int.Parse(mapObject.GetProperty("Width"));
							int height = int.Parse(mapObject.GetProperty("Height"));
							tmg.CopyTiles(tmg, THRenderLayer.FG, new Rectangle(sourceX, sourceY, width, height), new Point(destX, destY));
						}
						currentRoom.RevealUdugDoors();
						DalviLin.mGame.GetItemFactory().GetItemPickupSound().Play();
					}
				}
			}
		}
		/// <summary>
		/// Undoes an AXIO cheat by copying the matching field back from the save's default cheat
		/// values. Only the opcode bits are read; other passwords and unknown opcodes do nothing,
		/// and mCheatsUsed stays set.
		/// </summary>
		private void DeactivatePassword(string password)
		{
			THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
			THTileMapGroup tmg = currentRoom.GetTileMapGroup();
			Rectangle tileBounds = currentRoom.GetTileBounds();
            if (String.Compare(password, 0, "AXIO", 0, 4, true) == 0)
            {
                password = password.Substring(4);
				ulong llcheat = Password8ToLong(password);
				uint opcode = (uint)((llcheat >> 9) & 0xFFFFFFFFUL);
                THCheatValues cheats = DalviLin.mGame.GetCurrentSave().GetCheatValues();
				THCheatValues defaultCheats = DalviLin.mGame.GetCurrentSave().GetDefaultCheatValues();
				switch ((THCheatOpcodes)opcode)
				{
					case THCheatOpcodes.IndraGravity:
						cheats.mIndraGravity = defaultCheats.mIndraGravity;
						break;
					case THCheatOpcodes.IndraReleaseGravity:
						cheats.mIndraJumpReleaseGravity = defaultCheats.mIndraJumpReleaseGravity;
						break;
					case THCheatOpcodes.IndraJumpVelocity:
						cheats.mIndraJumpVelocity = defaultCheats.mIndraJumpVelocity;
						break;
					case THCheatOpcodes.DroneGravity:
						cheats.mDroneGravity = defaultCheats.mDroneGravity;
						break;
					case THCheatOpcodes.DroneReleaseGravity:
						cheats.mDroneJumpReleaseGravity = defaultCheats.mDroneJumpReleaseGravity;
						break;
					case THCheatOpcodes.DroneJumpVelocity:
						cheats.mDroneJumpVelocity = defaultCheats.mDroneJumpVelocity;
						break;
					case THCheatOpcodes.PCWeaponCooldown:
						cheats.mPCWeaponCooldown = defaultCheats.mPCWeaponCooldown;
						break;
					case THCheatOpcodes.PCProjectileSpeed:
						cheats.mPCProjectileSpeed = defaultCheats.mPCProjectileSpeed;
						break;
					case THCheatOpcodes.PCDamage:
						cheats.mPCDamage = defaultCheats.mPCDamage;
						break;
					case THCheatOpcodes.EnemyDamage:
						cheats.mEnemyDamage = defaultCheats.mEnemyDamage;
						break;
					case THCheatOpcodes.NumSizeNodes:
						cheats.mNumSizeNodes = defaultCheats.mNumSizeNodes;
						break;
					case THCheatOpcodes.NumRangeNodes:
						cheats.mNumRangeNodes = defaultCheats.mNumRangeNodes;
						break;
					case THCheatOpcodes.MaxHitPoints:
						cheats.mMaxHitPoints = defaultCheats.mMaxHitPoints;
						break;
					case THCheatOpcodes.MaxGlitchBombs:
						cheats.mMaxNanoPoints = defaultCheats.mMaxNanoPoints;
						break;
					case THCheatOpcodes.HealthDropPercent:
						cheats.mHealthDropPercent = defaultCheats.mHealthDropPercent;
						break;
					case THCheatOpcodes.HealthDropAmount:
						cheats.mHealthDropAmount = defaultCheats.mHealthDropAmount;
						break;
					case THCheatOpcodes.EffectivePowerNodes:
						cheats.mEffectivePowerNodes = defaultCheats.mEffectivePowerNodes;
						break;
					case THCheatOpcodes.DroneLaunchSpeed:
						cheats.mDroneLaunchSpeed = defaultCheats.mDroneLaunchSpeed;
						break;
				}
			}
		}
	}
}
