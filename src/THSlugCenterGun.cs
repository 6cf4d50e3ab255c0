/*
 * Center gun of the slug boss, fired last in the boss's volley sequence. It derives from the top
 * gun, hides that gun's static factory members with new to register under its own name, and
 * overrides Fire to use its own projectile and animations.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSlugCenterGun))]
	class THSlugCenterGun : THSlugTopGun
	{
		THWeapon mWeapon;

		public static new void AddToFactory()
		{
			THNPCFactory.AddDelegate("SlugCenterGun", new THNPCCreationDelegate(Create));
		}

		public static new THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THSlugCenterGun(content, npcData, position);
		}

		/// <summary>
		/// The base constructor runs first and sets up the top-gun animation and weapon. This
		/// constructor then switches to the center animation and loads its own weapon into its own
		/// field, which the Fire override uses.
		/// </summary>
		public THSlugCenterGun(ContentManager content,
		THNPCData			npcData,
		Vector2				position)
		: base(content, npcData, position)
		{
			mSprite.PlayAnimation("SlugGunCenterIdle", true);

			mPosition = position;
			mSprite.SetPosition(position);

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SlugCenterGunProj");
		}

		public override void Fire()
		{
			if (mIsAlive)
			{
				mWeapon.Fire((THCharacter)this, "Muzzle0", THAllegiance.FOE, MathHelper.ToRadians(160f));
				mSprite.PlayAnimation("SlugGunCenterFire", true);
				mSprite.QueueAnimation("SlugGunCenterIdle", 0);
			}
		}

		public override void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			base.Draw(spriteBatch, camera, effect);
		}
	}
}
