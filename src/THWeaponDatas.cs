/*
 * Weapon definitions loaded by XML serialization, with field initializers as defaults for elements
 * the data omits. Most stats come as a base value plus a per-level amount; weapons such as
 * TetheredCharge combine these with save stats at runtime. The two small classes hold per-target
 * damage timers for skewering characters and tiles.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	public class THWeaponData
	{
		#region Type Declarations

		/// <summary>
		/// Each damage type is a single bit, so a weapon's list can be ORed into one mask.
		/// </summary>
		public enum THDamageType : uint
		{
			// Each value is the THTileFlags bit of the tiles it damages.
			Damageable = 1u << 24,
			Triggerable = 1u << 25,
			Glitchable = 1u << 26,
		}

		#endregion

		public THWeaponData()
		{
		}

		/// <summary>
		/// Read from an XML attribute. Weapons also build animation names from it, such as name +
		/// "Outer".
		/// </summary>
		[System.Xml.Serialization.XmlAttribute("mName")]
		public string mName;

		public THWeaponType mType;

		public string mSpriteSheet;

		/// <summary>
		/// Each repeated THDamageType element adds one entry.
		/// </summary>
		[System.Xml.Serialization.XmlElement("THDamageType")]
		public List<THDamageType> mDamageTypes;

		public float mDamage;
		public float mDamagePerLevel;

		public float mHackDamage;
		public float mHackDamagePerLevel;

		public int mNumProjectiles = 1;

		public float mLength;
		public float mLengthPerLevel;

		public float mWidth = 10.0f;
		public float mWidthPerLevel = 5.0f;

		public int mMaxProjectiles;

		public float mProjectileSpreadAngle;

		public float mProjectileSpeed = -1;
		public float mProjectileSpeedPerLevel;
		public float mMaxProjectileSpeed = 8.0f;

		public Vector2 mProjectileScale = new Vector2(1.0f, 1.0f);
		public Vector2 mProjectileScalePerLevel = Vector2.Zero;

		public bool mProjectileDamageable;

		public THRenderLayer mProjectileRenderLayer = THRenderLayer.BG;

		public float mAngularVelocity;
		public float mAngularVelocityPerLevel;

		public bool mCollidesWithTiles = true;
		public bool mReflect;
		public bool mDetonateOnCollision = true;
		public bool mForceFullCollisionOnFlaggedTiles;
		public bool mBypassPhysics;
		public bool mCollidesWithEnemies = true;
		public bool mProjectileCausesDamage = true;
		public bool mExplosionCausesDamage;
		public bool mFlashCausesDamage;
		public float mGravity;
		public bool mCausesStun = true;
		public float mDamageStunFrames = 8.0f;
		public float mDamageKnockbackSpeed = 2.0f;
		public float mInvincibilityDurationScale = 1.0f;

		public string mFireSoundName;

		public string mImpactLoopSoundName;
		public string mDamageLoopSoundName;

		public int mHardness;

		public int mHackLevel;

		public THOwnerType mOwnerType;

		public THGlitchType mGlitchType = THGlitchType.ADDRESS;

		public bool mHasCharAnims;

		public string mCharacterStandingAnimation;
		public string mCharacterCrouchingAnimation;
		public string mCharacterJumpingAnimation;
		public string mCharacterGroundPoundAnimation;

		public string mFullHealthProjectile;

		/// <summary>
		/// Weapon name looked up in the weapon factory at Init; empty means no charge projectile.
		/// </summary>
		public string mChargeProjectile;

		public string mAnimation;

		public float mProjectileLifeSpan = -1.0f;
		public float mProjectileLifeSpanPerLevel;

		public string mProjectileAnimation;

		public THEffectCacheDuration mProjectileCacheDuration = THEffectCacheDuration.ROOM;

		public float mParticleAdditionalLifeSpan;

		public float mParticleLifeSpanPerLevel;

		public Vector2 mParticleScalePerLevel = Vector2.Zero;

		public float mParticleAdditionalScale;

		public string mMuzzleFlash;
		public Vector2 mMuzzleFlashScale = new Vector2(1.0f, 1.0f);
		public Vector2 mMuzzleFlashScalePerLevel = Vector2.Zero;

		public string mImpact;
		public string mDamageImpact;
		public string mRepelImpact;
		public string mImpactDistortion;

		public string mProjectileDeathExplosion;
		public Vector2 mDetonationScale = new Vector2(1.0f, 1.0f);
		public Vector2 mDetonationScalePerLevel = Vector2.Zero;

		public string mLaserTexture;

		public float mCharacterAnimTimeStretch = 1.0f;

		public float mCoolDown;
		public float mCoolDownPerLevel;

		public int mMaxSkewer = -1;

		/// <summary>
		/// TetheredCharge divides this by 255 before tinting, so values are on a 0..255 scale.
		/// </summary>
		public Vector4 mProjectileTint = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

		public Vector4 mPulseColor = Vector4.Zero;

		public float mDamagePeriod = -1.0f;

		public bool mVelocityAligned;
		public bool mAngleAligned = true;
		public bool mHasRecoil = true;
		public bool mInheritVelocity = true;
		public bool mCameraShake;
		public float mShakeWaveLength = 3.0f;
		public float mShakeAmplitude = 5.0f;
		public float mShakeDuration = 30.0f;
	}

    /// <summary>
    /// Pairs a skewered character with a frame count used for its damage timing.
    /// </summary>
    class THCharacterSkewerInfo
    {
        public THCharacter mCharacter;
        public float mDamageFrames;

        public THCharacterSkewerInfo()
        {
            mCharacter = null;
            mDamageFrames = 0.0f;
        }
    }

    /// <summary>
    /// Tile counterpart of THCharacterSkewerInfo; index −1 means no tile is assigned.
    /// </summary>
    class THTileSkewerInfo
    {
        public int mTileIndex;
        public float mDamageFrames;

        public THTileSkewerInfo()
        {
            mTileIndex = -1;
            mDamageFrames = 0.0f;
        }
    }
}
