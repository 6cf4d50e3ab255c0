/*
 * Belly-mounted gun part of the slug boss. It registers under "SlugBellyGun" with the NPC factory
 * and loads its projectile weapon once in the constructor. When the boss calls Fire while the gun
 * is alive, it shoots one projectile at a random angle, plays its fire animation and then queues
 * idle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSlugBellyGun))]
	class THSlugBellyGun : THNPC
	{
		THWeapon mWeapon;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("SlugBellyGun", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSlugBellyGun(content, npcData, position);
		}

		public THSlugBellyGun(ContentManager content,
		THNPCData			npcData,
		Vector2				position)
		: base(content, npcData, position)
		{
			mSprite.PlayAnimation("SlugBellyGunIdle", true);

			mPosition = position;
			mSprite.SetPosition(position);

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SlugBellyProj");
		}

		internal void Fire()
		{
			if (mIsAlive)
			{
				// Random.Next excludes its upper bound, so the angle is a whole degree from -113
				// down to -129, converted to radians when firing.
				int angle = - mRandom.Next(90 + 23, 90 + 40);

				mWeapon.Fire((THCharacter)this, "Muzzle0", THAllegiance.FOE, MathHelper.ToRadians((float)angle));
				mSprite.PlayAnimation("SlugBellyGunFire", true);
				mSprite.QueueAnimation("SlugBellyGunIdle", 0);
			}
		}

		public override void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			base.Draw(spriteBatch, camera, effect);
		}
	}
}
