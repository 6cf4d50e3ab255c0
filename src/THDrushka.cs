/*
 * A townsperson whose sprite sheet is swapped by story progress. A later story key point takes
 * priority over an earlier one, and either swap adds a looping tentacle overlay built from the new
 * sheet's data and texture. Otherwise the sprite from the townsperson base is kept.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THDrushka))]
    class THDrushka : THTownsPerson
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THDrushka", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                         THMapObject mapObject,
                                         THNPCData npcData,
                                         Microsoft.Xna.Framework.Vector2 position,
                                         bool flipH,
                                         bool flipV)
        {
            return new THDrushka(content, npcData, mapObject, position, flipH, -1);
        }

        public THDrushka(Microsoft.Xna.Framework.Content.ContentManager content,
                         THNPCData npcData,
                         THMapObject mapObject,
                         Vector2 position,
                         bool flipH,
                         int infectedMinutes)
            : base(content, npcData, mapObject, position, flipH, infectedMinutes)
        {
            THSaveData save = DalviLin.mGame.GetCurrentSave();

            bool changeColor = false;
            // The LostMeridian check comes first, so when both key points are completed the
            // Drushka2 sheet is used.
            if (save.IsCompleted("LostMeridian"))
            {
                changeColor = true;
                // This replaces the sprite the base constructor set up, so the idle animation is
                // started again below on the new sprite.
                mSprite = new THSprite(content, "Content/Art/Sprites/Packed/Drushka2.xml", npcData.mColorScheme);
            }
            else if (save.IsCompleted("IndraApocalypse"))
            {
                changeColor = true;
                mSprite = new THSprite(content, "Content/Art/Sprites/Packed/Drushka.xml", npcData.mColorScheme);
            }

            if (changeColor)
            {
                // The overlay shares the main sprite's data and texture, so it needs no separate
                // load.
                THSprite tentacleSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
                tentacleSprite.PlayAnimation("TentaclesIdle", true);
                // The overlay is mirrored by hand because it is a separate sprite from the one the
                // base flipped.
                if (flipH)
                {
                    tentacleSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                }

                ((THSprite)mSprite).AttachSprite(tentacleSprite, -1);
            }
            if (mSprite != null)
            {
                mSprite.PlayAnimation(mIdle1, true);
            }
        }
        
        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

    }
}
