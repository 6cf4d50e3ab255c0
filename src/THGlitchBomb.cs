/*
 * Bomb weapon that costs one nano point per shot and will not fire while its last projectile
 * exists and is not destroyed. Its THGlitchBombProjectile shots read the sprite sheet, texture and
 * detonation sound loaded here to build their explosions. The weapon registers with the weapon
 * factory under the key "GlitchBomb".
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;

namespace WelveRex
{
	[THFactory(typeof(THGlitchBomb))]
	class THGlitchBomb : THWeapon
	{
		THSpriteSheetData mSpriteEffectsSheet;
		Texture2D mSpriteEffectsTexture;
		THSoundEffect mDetonationSound;

		public static void AddToFactory()
		{
			THWeaponFactory.AddDelegate("GlitchBomb", new THWeaponCreationDelegate(THGlitchBomb.Create));
		}

		public THSpriteSheetData GetSpriteSheet()
		{
			return mSpriteEffectsSheet;
		}

		public Texture2D GetSpriteTexture()
		{
			return mSpriteEffectsTexture;
		}

		public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
		{
			return new THGlitchBomb(content, weaponData, spriteData, texture);
		}

		/// <summary>
		/// Requires more than zero nano points and a last projectile that is null or destroyed.
		/// Only when both hold does the base check decide.
		/// </summary>
		public override bool CanFire()
		{
			// must have enough power
			if (DalviLin.mGame.GetCurrentSave().GetNanoPoints() > 0)
			{
				// and be out of the lat that we fired
				if (mLastProjectile == null || mLastProjectile.IsDestroyed())
				{
					return base.CanFire();
				}
 			}
			return false;
		}

		public THGlitchBomb(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
		{
			// The texture path is built from the texture name inside the deserialized sheet, so
			// the XML must load before the texture.
			mSpriteEffectsSheet = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/GlitchBomb.xml", typeof(THSpriteSheetData));
			mSpriteEffectsTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + mSpriteEffectsSheet.mSpriteData.mTextureName);

			mDetonationSound = DalviLin.mGame.mAudio.CreateSoundEffect("GlitchBombExplode", 2);
		}

		public THSoundEffect GetDetonationSound()
		{
			return mDetonationSound;
		}

		public override THProjectile CreateProjectile()
		{
			return new THGlitchBombProjectile(this);
		}

  		public override void Fire(THCharacter character, THBaseSprite weaponSprite, Vector2 position, string muzzleName, THAllegiance allegiance, float angle)
		{
			base.Fire(character, weaponSprite, position, muzzleName, allegiance, angle);

			// The cost is taken after base.Fire. CanFire only needs a positive balance, so a
			// balance below one still allows a shot.
			DalviLin.mGame.GetCurrentSave().SubtractNanoPoints(1.0f);
		}

		public override bool RequiresUpdate()
		{
			return (IsEquipped());
		}

		public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
		{
			base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);
			// Always returns false.
			return false;
		}
	}
}
