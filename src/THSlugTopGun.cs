/*
 * Top-mounted gun part of the slug boss. When the boss's volley sequence reaches it, it fires one
 * projectile at 160 degrees, then plays its fire animation and queues idle. Fire is virtual so
 * that THSlugCenterGun, which derives from this class, can supply its own weapon and animations.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSlugTopGun))]
	class THSlugTopGun : THNPC
	{
		THWeapon mWeapon;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("SlugTopGun", new THNPCCreationDelegate(Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSlugTopGun(content, npcData, position);
		}

		public THSlugTopGun(ContentManager content,
		THNPCData			npcData,
		Vector2				position)
		: base(content, npcData, position)
		{
			mSprite.PlayAnimation("SlugTopGunIdle", true);

			mPosition = position;
			mSprite.SetPosition(position);

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SlugTopGunProj");
		}

		/// <summary>
		/// Does nothing once the gun is dead, so a destroyed gun leaves a gap in the volley.
		/// </summary>
		public virtual void Fire()
		{
			if (mIsAlive)
			{
				mWeapon.Fire((THCharacter)this, "Muzzle0", THAllegiance.FOE, MathHelper.ToRadians(160f));
				mSprite.PlayAnimation("SlugTopGunFire", true);
				mSprite.QueueAnimation("SlugTopGunIdle", 0);
			}
		}

		public override void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			base.Draw(spriteBatch, camera, effect);
		}
	}
}
