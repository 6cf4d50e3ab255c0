/*
 * Fired as a weapon, this triggers a breach-portal transition for the hero instead of spawning
 * anything. When the gameplay's current world layer is Outside and THBreachPortal.CanTeleport
 * accepts the hero, a THBreachPortalTransition is pushed as a UI state; in every other case the
 * generic invalid sound plays. The factory maps the name "ArmHalam" to Create, which builds the
 * weapon from content and data, and Update does no per-frame work.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THArmHalam))]
    class THArmHalam : THWeapon
    {
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ArmHalam", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THArmHalam(content, weaponData, spriteData, texture);
        }

        public THArmHalam(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        {

        }

        /// <summary>
        /// The character is cast to THHero in both the teleport check and the transition, so firing
        /// with a character that is not a THHero throws an invalid cast.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            THWorldLayerType layerType = DalviLin.GetGameplay().GetCurrentWorldLayerType();

            if(layerType == THWorldLayerType.Outside)
            {
                if (THBreachPortal.CanTeleport((THHero)character))
                { 
                    THBreachPortalTransition transition = new THBreachPortalTransition(null, (THHero)character);
                    DalviLin.mGame.AddUIState(transition);
                }
                else
                {
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                }
            }
            else
            {
                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }
        }

        /// <summary>
        /// Does not call the base update and always returns false.
        /// </summary>
        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {   
            return false;   
        }
    }
}
