/*
 * Turns a weapon slot into an on/off switch for the hero's clip-on flashlight: firing toggles the
 * light instead of launching anything, and updating does no work.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THFlashlightWeapon))]
    class THFlashlightWeapon : THWeapon
    {
        public static void AddToFactory()
        {
            // Registers Create under the weapon data name "Flashlight" so the factory can build
            // this class from data.
            THWeaponFactory.AddDelegate("Flashlight", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THFlashlightWeapon(content, weaponData, spriteData, texture);
        }

        public THFlashlightWeapon(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) 
            : base(content, weaponData, spriteData, texture)
        {

        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // The cast assumes the firing character is a hero; any other character type throws
            // here.
            THHero hero = (THHero)character;
            THClipOnFlashlight flashlight = hero.GetFlashlight();

            flashlight.SetOnOff(!flashlight.GetOnOff());
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            // Returns false every frame, so this weapon never reports itself as still firing.
            return false;
        }
    }
}
