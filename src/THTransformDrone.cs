/*
 * Weapon that hands control between two characters instead of shooting. Fire calls NanoTransform
 * from the firing hero to a partner: Indra when a drone fires, otherwise the drone. CanFire
 * refuses while a swarm transform state exists. Update does nothing and always reports not firing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    [THFactory(typeof(THTransformDrone))]
    class THTransformDrone : THWeapon
    {
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ExitDroneNano", new THWeaponCreationDelegate(Create));
            THWeaponFactory.AddDelegate("ArmAnuman", new THWeaponCreationDelegate(Create));
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData,
            THSpriteData spriteData, Texture2D texture)
        {
            return new THTransformDrone(content, weaponData, spriteData, texture);
        }

        public THTransformDrone(ContentManager content, THWeaponData weaponData,
			THSpriteData spriteData, Texture2D texture) :
			base(content, weaponData, spriteData, texture)
        {
        }

        /// <summary>
        /// Firing is blocked while a swarm transform state is active.
        /// </summary>
        public override bool CanFire()
        {
            return base.CanFire() && DalviLin.GetGameplay().GetSwarmTransformState() == null;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            THHero nano;
            if (character is THDrone)
            {
                nano = DalviLin.GetGameplay().GetIndra();
            }
            else
            {
                nano = DalviLin.GetGameplay().GetDrone();
            }

            // The firing character is cast to THHero, so only heroes can use this weapon.
            DalviLin.GetGameplay().NanoTransform((THHero)character, nano);
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity,
            float angle, float smoothedAngle, SpriteEffects flip)
        {
            return false;
        }
    }
}
