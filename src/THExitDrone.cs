/*
 * Handles the drone's exit command. It is registered under both "ExitDrone" and
 * "ExitDroneGateBroken", and both names build this same class. Firing plays the generic invalid
 * sound when gameplay is in a breach or the current save's avatar is trapped as a drone; otherwise
 * it tells the gameplay's drone to return to Indra.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THExitDrone))]
    class THExitDrone : THWeapon
    {
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ExitDrone", Create);
            THWeaponFactory.AddDelegate("ExitDroneGateBroken", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THExitDrone(content, weaponData, spriteData, texture);
        }

        public THExitDrone(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        {

        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Either condition alone blocks the exit.
            if(DalviLin.GetGameplay().IsBreach() || DalviLin.mGame.GetCurrentSave().GetAvatarState() == THAvatarState.TRAPPED_AS_DRONE)
            {
                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }
            else
            {
                DalviLin.GetGameplay().GetDrone().ReturnToIndra();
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
