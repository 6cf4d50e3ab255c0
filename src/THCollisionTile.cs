/*
 * Packs a tile's collision and render state into one flags word, and keeps a reference to the
 * properties the tile was built from. Each Get method reads one bit of mFlags, and each Set method
 * sets or clears that bit without touching the others. CollisionShape is different: it treats the
 * two lowest bits as a small number rather than as single flags. Setters are internal, so code
 * outside the assembly can only read a tile. Because this is a struct, a setter changes only the
 * copy it is called on, so a tile taken from an array must be written back for the change to last.
 */
namespace WelveRex
{
	using Microsoft.Xna.Framework;

	public struct THCollisionTile
	{
		public WelveRex.THTileFlags mFlags;
		/// <summary>
		/// THProperties is a class, so copies of this struct share one properties object;
		/// SetProperties swaps the reference and leaves the old object's contents alone.
		/// </summary>
		private WelveRex.THProperties mProperties;

		/// <summary>
		/// Tiles are 16 pixels square, so tile indices scale by 16; tile (3, 2) gives a rectangle
		/// at (48, 32) of size 16 by 16.
		/// </summary>
		public static RectangleF GetBounds(int xTile, int yTile)
		{
			return new RectangleF((float)(xTile * 0x10), (float)(yTile * 0x10), 16f, 16f);
		}

		public WelveRex.THTileCollisionShape CollisionShape
		{
			get
			{
				// Masking with 3 keeps bits 0 and 1, so the shape number ranges from 0 to 3.
				return (THTileCollisionShape)(((uint)this.mFlags) & 3);
			}
			set
			{
				// Clearing the two low bits first lets a new shape replace the old one; the value
				// is ORed in unmasked, so only shape values that fit in two bits leave the other
				// flags unchanged.
				this.mFlags &= (THTileFlags)0xFFFFFFFCu;
				this.mFlags |= (THTileFlags)((uint)value);
			}
		}
		
		public THProperties GetProperties()
		{
			return this.mProperties;
		}
		
		internal void SetProperties(THProperties properties)
		{
			this.mProperties = properties;
		}
		
		public THTileFlags GetFlags()
		{
			return this.mFlags;
		}

		public bool GetFlipH()
		{
			return (this.mFlags & THTileFlags.FLAG_FLIPH) != THTileFlags.FLAG_NONE;
		}

		public bool GetFlipV()
		{
			return (this.mFlags & THTileFlags.FLAG_FLIPV) != THTileFlags.FLAG_NONE;
		}

		internal void SetFlipH(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_FLIPH;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_FLIPH;
			}
		}

		internal void SetFlipV(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_FLIPV;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_FLIPV;
			}
		}
		
		
		internal void SetHandlesDamageAsNPC(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_HANDLES_DAMAGE_AS_NPC;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_HANDLES_DAMAGE_AS_NPC;
			}
		}
		
		public bool GetHandlesDamageAsNPC()
		{
			return (this.mFlags & THTileFlags.FLAG_HANDLES_DAMAGE_AS_NPC) != THTileFlags.FLAG_NONE;
		}

		internal void SetIsField(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_FIELD;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_FIELD;
			}
		}

		public bool GetIsField()
		{
			return (this.mFlags & THTileFlags.FLAG_FIELD) != THTileFlags.FLAG_NONE;
		}

		internal void SetIsSurface(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_SURFACE;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_SURFACE;
			}
		}

		public bool GetIsSurface()
		{
			return (this.mFlags & THTileFlags.FLAG_SURFACE) != THTileFlags.FLAG_NONE;
		}

		public bool GetTriggerable()
		{
			return (this.mFlags & THTileFlags.FLAG_TRIGGERABLE) != THTileFlags.FLAG_NONE;
		}

		public bool GetDamageable()
		{
			return (this.mFlags & THTileFlags.FLAG_DAMAGEABLE) != THTileFlags.FLAG_NONE;
		}

		internal void SetDamageable(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_DAMAGEABLE;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_DAMAGEABLE;
			}
		}

		public bool GetDamageableBy(uint flags)
		{
			// The 0x7000000 mask keeps three bits of mFlags, and any bit they share with the
			// caller's flags is enough to match; a tile with the damageable-fringe flag returns
			// false whatever matches.
			return ((((uint)this.mFlags) & 0x7000000) & flags) != 0 && !this.GetDamageableFringe();
		}

		public bool GetDamageableFringe()
		{
			return (this.mFlags & THTileFlags.FLAG_DAMAGEABLE_FRINGE) != THTileFlags.FLAG_NONE;
		}

		public bool GetChainDestructs()
		{
			return (this.mFlags & THTileFlags.FLAG_CHAIN_DESTRUCTS) != THTileFlags.FLAG_NONE;
		}

		internal void SetGlitchable(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_GLITCHABLE;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_GLITCHABLE;
			}
		}

		public bool GetGlitchable()
		{
			return (this.mFlags & THTileFlags.FLAG_GLITCHABLE) != THTileFlags.FLAG_NONE;
		}

		/// <summary>
		/// Passable is the inverse view of the collision flag, so SetPassable(true) and
		/// SetCollidable(false) leave the same state.
		/// </summary>
		internal void SetPassable(bool passable)
		{
			if (passable)
			{
				this.mFlags &= ~THTileFlags.FLAG_COLLISION;
			}
			else
			{
				this.mFlags |= THTileFlags.FLAG_COLLISION;
			}
		}

		public bool GetCollidable()
		{
			return (this.mFlags & THTileFlags.FLAG_COLLISION) != THTileFlags.FLAG_NONE;
		}

		internal void SetCollidable(bool collidable)
		{
			if (collidable)
			{
				this.mFlags |= THTileFlags.FLAG_COLLISION;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_COLLISION;
			}
		}

		public bool GetClimbable()
		{
			// Climbable is stored negatively: a clear UNCLIMBABLE bit, as in a zeroed tile, reads
			// as climbable.
			return (this.mFlags & THTileFlags.FLAG_UNCLIMBABLE) == THTileFlags.FLAG_NONE;
		}

		internal void SetClimbable(bool climbable)
		{
			if (climbable)
			{
				this.mFlags &= ~THTileFlags.FLAG_UNCLIMBABLE;
			}
			else
			{
				this.mFlags |= THTileFlags.FLAG_UNCLIMBABLE;
			}
		}
		
		public bool GetCastsShadows()
		{
			return (this.mFlags & THTileFlags.FLAG_CASTS_SHADOWS) != THTileFlags.FLAG_NONE;
		}
		
		internal void SetCastsShadows(bool castsShadows)
		{
			if (castsShadows)
			{
				this.mFlags |= THTileFlags.FLAG_CASTS_SHADOWS;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_CASTS_SHADOWS;
			}
		}

		internal bool GetPassable()
		{
			return (this.mFlags & THTileFlags.FLAG_COLLISION) == THTileFlags.FLAG_NONE;
		}
		
		internal bool GetPassableOrPlatform()
		{
			// True when the tile lacks the collision flag, or when bit 1 of the collision-shape
			// field is set even though the tile collides; shape values 2 and 3 both pass the
			// second test.
			return (this.mFlags & THTileFlags.FLAG_COLLISION) == THTileFlags.FLAG_NONE || (((uint)this.mFlags) & 2u) != 0;
		}

		internal void SetHidden(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_HIDDEN;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_HIDDEN;
			}
		}

		public bool GetHidden()
		{
			return (this.mFlags & THTileFlags.FLAG_HIDDEN) != THTileFlags.FLAG_NONE;
		}

		internal void SetAlternateRender(bool onoff)
		{
			if (onoff)
			{
				this.mFlags |= THTileFlags.FLAG_ALTERNATE_RENDER;
			}
			else
			{
				this.mFlags &= ~THTileFlags.FLAG_ALTERNATE_RENDER;
			}
		}

		public bool GetAlternateRender()
		{
			return (this.mFlags & THTileFlags.FLAG_ALTERNATE_RENDER) != THTileFlags.FLAG_NONE;
		}
	}
}
