/*
 * Holds string key/value properties and turns them into tile flags, typed values and a binary
 * form. The object type comes from the "Type" entry through Initialize. The copy constructor and
 * ComputeFlagsToAddFromStrings both call Initialize, so mType follows the dictionary. Add and
 * remove masks are computed separately, so one entry such as Passable can set a flag with one
 * value and clear it with another. Write and Read store the type and every pair.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;


namespace WelveRex
{
	public class THProperties
	{
		protected Dictionary<string, string> mProperties;
		public THMapObjectType mType = THMapObjectType.Generic;

		public THProperties()
		{
			this.mProperties = new Dictionary<string, string>();
		}

		/// <summary>
		/// mType is not copied from other; it is rebuilt from the copied "Type" entry and stays
		/// Generic when that entry is missing. A null other gives an empty set.
		/// </summary>
		public THProperties(THProperties other)
		{
			this.mProperties = new Dictionary<string, string>();

			if (other != null)
			{
				this.AddProperties(other);
			}

			this.Initialize();
		}

		public override bool Equals(object obj)
		{
			THProperties props = obj as THProperties;
			
			if (props == null)
			{
				return false;
			}
			
			if (props.mType != this.mType)
			{
				return false;
			}
			
			// Sorting both copies by key makes the comparison independent of dictionary order, so
			// two sets are equal only when their keys and values match.
			var dic = new SortedDictionary<string, string>(this.mProperties);
			var ord = new SortedDictionary<string, string>(props.mProperties);
			
			if (!dic.SequenceEqual(ord))
			{
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// mType is left out of the hash, which still agrees with Equals because equal objects also
		/// have equal pairs.
		/// </summary>
		public override int GetHashCode()
		{
			int num = 0;

			foreach (KeyValuePair<string, string> current in this.mProperties)
			{
				// Per-pair hashes are summed, so the result does not depend on enumeration order.
				num += (current.Key.GetHashCode() * 397) ^ current.Value.GetHashCode();
			}

			return num;
		}

		internal void AddProperties(THProperties otherProperties)
		{
			foreach (KeyValuePair<string, string> current in otherProperties.mProperties)
			{
				this.mProperties[current.Key] = current.Value;
			}
		}

		public void Initialize()
		{
			string property = this.GetProperty("Type");

			if (!string.IsNullOrEmpty(property))
			{
				// Parsing ignores case, so "damageable" matches the same member as "Damageable"; a
				// name that matches no member makes Enum.Parse throw.
				this.mType = (THMapObjectType)Enum.Parse(typeof(THMapObjectType), property, true);
			}
		}

		public bool IsFlagsOnly()
		{
			if (this.mType != THMapObjectType.Generic)
			{
				return false;
			}

			int foundCount = 0;

			foreach (KeyValuePair<string, string> current in this.mProperties)
			{
				if (current.Key == "CastsShadows")
				{
					foundCount++;
				}
				if (current.Key =="ChainDestructs")
				{
					foundCount++;
				}
				if (current.Key == "CollisionShape")
				{
					foundCount++;
				}
				if (current.Key == "DamageableFringe")
				{
					foundCount++;
				}
				if (current.Key == "Hidden")
				{
					foundCount++;
				}
				if (current.Key == "IsField")
				{
					foundCount++;
				}
				if (current.Key == "IsSurface")
				{
					foundCount++;
				}
				if (current.Key == "Ledge")
				{
					foundCount++;
				}
				if (current.Key == "Stair")
				{
					foundCount++;
				}
			}

			// Keys are unique, so foundCount reaches Count only when every key is one of the nine
			// names above. An empty set returns true; a key such as Passable or Climbable makes it
			// return false.
			return foundCount >= this.mProperties.Count;
		}

		internal THTileFlags ComputeFlagsToAddFromStrings()
		{
			THTileFlags newFlags = THTileFlags.FLAG_NONE;
			// Refreshing mType first lets the switch at the end see the current "Type" entry.
			this.Initialize();
			string propValue = this.GetProperty("CastsShadows");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_CASTS_SHADOWS;
			}

			propValue = this.GetProperty("ChainDestructs");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_CHAIN_DESTRUCTS;
			}

			propValue = this.GetProperty("CollisionShape");

			if (!string.IsNullOrEmpty(propValue))
			{
				// The shape name is parsed case-insensitively and its number is ORed into the low
				// bits; naming any shape also makes the tile collide.
				THTileCollisionShape collisionShape = (THTileCollisionShape)Enum.Parse(typeof(THTileCollisionShape), propValue, true);
				newFlags = (newFlags | (THTileFlags)(uint)collisionShape);
				newFlags |= THTileFlags.FLAG_COLLISION;
			}

			propValue = this.GetProperty("Passable");

			// Values are upper-cased before comparing, so "False" and "FALSE" both count; other
			// text such as "no" adds nothing here and removes nothing in the remove mask. Example:
			// Passable "false" with Climbable "false" adds COLLISION and UNCLIMBABLE.
			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "FALSE")
			{
				newFlags |= THTileFlags.FLAG_COLLISION;
				newFlags |= THTileFlags.FLAG_NONE;
			}

			propValue = this.GetProperty("DamageableFringe");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_DAMAGEABLE_FRINGE;
			}

			propValue = this.GetProperty("Hidden");

			// Any non-empty value sets the flag, even "false".
			if (!string.IsNullOrEmpty(propValue))
			{
				newFlags |= THTileFlags.FLAG_HIDDEN;
			}

			propValue = this.GetProperty("IsField");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_FIELD;
			}

			propValue = this.GetProperty("IsSurface");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_SURFACE;
			}

			propValue = this.GetProperty("Climbable");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "FALSE")
			{
				newFlags |= THTileFlags.FLAG_UNCLIMBABLE;
			}

			propValue = this.GetProperty("Ledge");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_LEDGE;
			}

			propValue = this.GetProperty("Stair");

			if (!string.IsNullOrEmpty(propValue) && propValue.ToUpperInvariant() == "TRUE")
			{
				newFlags |= THTileFlags.FLAG_STAIR;
			}

			// Damageable objects also get alternate rendering; other types add no type flag.
			switch (this.mType)
			{
				case THMapObjectType.Damageable:
					{
						newFlags |= THTileFlags.FLAG_DAMAGEABLE;
						newFlags |= THTileFlags.FLAG_ALTERNATE_RENDER;
						break;
					}
				case THMapObjectType.DamageTrigger:
					{
						newFlags |= THTileFlags.FLAG_TRIGGERABLE;
						break;
					}
			}

			return newFlags;
		}

		internal THTileFlags ComputeFlagsToRemoveFromStrings()
		{
			THTileFlags tHTileFlags = THTileFlags.FLAG_NONE;
			string property = this.GetProperty("Passable");

			if (!string.IsNullOrEmpty(property) && property.ToUpperInvariant() == "TRUE")
			{
				// For passable tiles the remove mask includes the shadow flag, whatever
				// CastsShadows says.
				tHTileFlags |= THTileFlags.FLAG_COLLISION;
				tHTileFlags |= THTileFlags.FLAG_CASTS_SHADOWS;
			}

			property = this.GetProperty("CastsShadows");

			if (!string.IsNullOrEmpty(property) && property.ToUpperInvariant() == "FALSE")
			{
				tHTileFlags |= THTileFlags.FLAG_CASTS_SHADOWS;
			}

			property = this.GetProperty("Climbable");

			if (!string.IsNullOrEmpty(property) && property.ToUpperInvariant() == "TRUE")
			{
				tHTileFlags |= THTileFlags.FLAG_UNCLIMBABLE;
			}

			return tHTileFlags;
		}

		public string GetProperty(string key)
		{
			if (!this.mProperties.ContainsKey(key))
			{
				return null;
			}
			else
			{
				return this.mProperties[key];
			}
		}

		public string SetProperty(string key, string value)
		{
			return this.mProperties[key] = value;
		}

		internal float GetPropertyAsFloat(string key)
		{
			if (this.mProperties.ContainsKey(key))
			{
				// Invariant culture means a dot decimal, so "1.5" gives 1.5 on any system locale;
				// a missing key gives 0.
				return float.Parse(this.mProperties[key], CultureInfo.InvariantCulture);
			}
			else
			{
				return 0.0f;
			}
		}

		internal int GetPropertyAsInt(string key)
		{
			if (this.mProperties.ContainsKey(key))
			{
				return int.Parse(this.mProperties[key], CultureInfo.InvariantCulture);
			}
			else
			{
				return 0;
			}
		}

		internal bool GetPropertyAsBool(string key)
		{
			// Only a case-insensitive "true" gives true; a missing key or any other text gives
			// false.
			if (this.mProperties.ContainsKey(key) && this.mProperties[key].ToLowerInvariant() == "true")
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		internal Vector2 GetPropertyAsVector2(string key)
		{
			Vector2 result;

			if (this.mProperties.ContainsKey(key))
			{
				// The value is split on commas, so "3,4" gives (3, 4), and each part uses a dot
				// decimal.
				string[] strings = this.mProperties[key].Split(new char[]
				{
					','
				});
				result.X = float.Parse(strings[0], CultureInfo.InvariantCulture);
				result.Y = float.Parse(strings[1], CultureInfo.InvariantCulture);
				return result;
			}
			else
			{
				return Vector2.Zero;
			}
		}

		public void Write(BinaryWriter output)
		{
			// Layout: the type as a uint, the pair count as an int, then each key and value as a
			// length-prefixed BinaryWriter string, in dictionary order.
			output.Write((uint)this.mType);
			output.Write(this.mProperties.Count);

			foreach (KeyValuePair<string, string> current in this.mProperties)
			{
				output.Write(current.Key);
				output.Write(current.Value);
			}
		}

		public void Read(BinaryReader input)
		{
			// mType is read straight from the stream rather than from the "Type" entry, and pairs
			// merge into the existing dictionary instead of replacing it.
			this.mType = (THMapObjectType)input.ReadUInt32();

			for (int i = input.ReadInt32(), j = 0; j < i; j++)
			{
				string key = input.ReadString();
				string value = input.ReadString();
				this.mProperties[key] = value;
			}
		}
	}
}
