/*
 * Weapon whose shots are THFireWallProjectile instances. When a shot bursts, the projectile passes
 * its particle spawner's buffer to this weapon through SetParticleBuffer. From then on, the
 * weapon's own Update computes damage from that buffer on every frame where particles are alive.
 * The weapon registers with the weapon factory under the key "FireWall".
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;

namespace WelveRex
{
	[THFactory(typeof(THFireWall))]
	class THFireWall : THWeapon
	{
  		THParticleBuffer mParticleBuffer;

		public static void AddToFactory()
		{
			THWeaponFactory.AddDelegate("FireWall", new THWeaponCreationDelegate(THFireWall.Create));
		}
		
		public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
		{
			return new THFireWall(content, weaponData, spriteData, texture);
		}

		public THFireWall(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
			: base(content, weaponData, spriteData, texture)
		{
		}

		internal void SetParticleBuffer(THParticleBuffer buffer)
		{
			mParticleBuffer = buffer;
		}

		public override THProjectile CreateProjectile()
		{
			return new THFireWallProjectile(this);
		}

		/// <summary>
		/// Stays true after unequipping while burst particles are still alive, so their damage
		/// keeps being computed until the buffer empties.
		/// </summary>
		public override bool RequiresUpdate()
		{
			return (IsEquipped() || (mParticleBuffer != null && mParticleBuffer.GetAliveCount() > 0));
		}

		public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
		{
			base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

			bool mustRender = false;
			if (mParticleBuffer != null && mParticleBuffer.GetAliveCount() > 0)
			{
 				// Passes 0.9 as the third argument. The method returns true only on frames that
 				// have live particles.
 				mParticleBuffer.ComputeDamage(character, this, 0.9f);
				mustRender = true;
			}
			return mustRender;
		}
	}
}
