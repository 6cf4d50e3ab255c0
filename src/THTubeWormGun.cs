/*
 * A single-shot weapon, registered under both the TubeWormGun and SentinelSwim names, whose shots
 * are THSwimProjectile instances created with 0.6f.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THTubeWormGun))]
	class THTubeWormGun : THSwim
	{
		public static void AddToFactory()
		{
			THWeaponFactory.AddDelegate("TubeWormGun", Create);
			THWeaponFactory.AddDelegate("SentinelSwim", Create);
		}

		public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
		{
			return new THTubeWormGun(content, weaponData, spriteData, texture);
		}

		public THTubeWormGun(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
			: base(content, weaponData, spriteData, texture)
		{
		}

		public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
		{
			// Passes the firing character's own sprite, so the base Fire looks up the muzzle on
			// that sprite.
			Fire(character, character.GetSprite(), muzzleName, allegiance, angle);
		}

		public override THProjectile CreateProjectile()
		{
			return new THSwimProjectile(this, 0.6f);
		}

		public override int GetShotCount()
		{
			return 1;
		}

		public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
		{
			// Only advances mSkewerList, without calling the base Update, and always returns
			// false.
			mSkewerList.Update(elapsedFrames);

			return false;
		}
	}
}
