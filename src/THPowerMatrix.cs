/*
 * Acts as a weapon that spends a power matrix slot from the current save instead of firing
 * anything. The slot comes from the final digit of the weapon name. Fire spends a slot holding
 * health to heal the hero, empties the slot, and moves the selected item to another power matrix
 * item whose slot still holds health. Update always returns false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THPowerMatrix))]
    class THPowerMatrix : THWeapon
    {
        private int mIndex;

        public static void AddToFactory()
        {
            // All four names share one constructor, and the trailing digit of each picks the slot.
            THWeaponFactory.AddDelegate("PowerMatrix1", THPowerMatrix.Create);
            THWeaponFactory.AddDelegate("PowerMatrix2", THPowerMatrix.Create);
            THWeaponFactory.AddDelegate("PowerMatrix3", THPowerMatrix.Create);
            THWeaponFactory.AddDelegate("PowerMatrix4", THPowerMatrix.Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THPowerMatrix(content, weaponData, spriteData, texture);
        }

        public THPowerMatrix(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            string name = weaponData.mName;
            // Only the last character is parsed, so "PowerMatrix3" maps to slot index 2.
            string index = name.Substring(name.Length - 1);
            mIndex = int.Parse(index) - 1;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            THSaveData saveData = DalviLin.mGame.GetCurrentSave();
            // Firing an empty or non-health slot, or firing at full hit points, plays the invalid
            // sound and leaves the save unchanged.
            if (saveData.mPowerMatrixContents[mIndex] == THPowerMatrixContents.HEALTH)
            {
                if (character.GetHitPoints() < character.GetMaxHitPoints())
                {
                    character.AddHitPoints(250);
                    DalviLin.mGame.mAudio.mGenericConfirmSound.Play();

                    // Replace health power matrix w/ default
                    saveData.mPowerMatrixContents[mIndex] = THPowerMatrixContents.NONE;
                    THHeroType heroType = (character as THHero).GetHeroType();

                    // Try to select another matrix with health
                    List<THItemData> itemDataList = saveData.GetUsableItems(heroType);
                    // Scans usable items in list order and selects the first power matrix item
                    // whose own slot, again taken from its last digit, still holds health. If none
                    // does, the selection is left as it was.
                    for (int i = 0; i < itemDataList.Count; ++i)
                    {
                        string itemName = itemDataList[i].mItemRecord.mName;
                        if (itemDataList[i].mItemRecord.mName.StartsWith("PowerMatrix"))
                        {
                            string singleMatrixName = itemName;
                            string singleMatrixIndex = singleMatrixName.Substring(singleMatrixName.Length - 1);
                            int singleMatrixIndexNumber = int.Parse(singleMatrixIndex) - 1;
                            if (saveData.mPowerMatrixContents[singleMatrixIndexNumber] == THPowerMatrixContents.HEALTH)
                            {
                                saveData.SetLastSelectedItem(heroType, itemName); 
                                break;
                            }
                        }
                    }
                }
                else
                {
                    DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
                }

                // Refreshes the HUD whenever the slot held health, whether or not healing
                // happened.
                DalviLin.GetGameplay().GetHUD().UpdateSelectedItems();
            }
            else
            {
                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition,
            Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            return false;
        }
    }
}
