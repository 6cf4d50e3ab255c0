/*
 * Registers and implements a fish NPC driven by a Spine skeleton. It loops the idle animation,
 * mirrored when flipH is set, and plays a water stroke sound whenever the animation fires a Stroke
 * event. Drawing swaps in the Spine effect between the base class's begin and end calls.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THFishSub))]
    class THFishSub : THNPC
    {
        private const Int32 KEYFRAMES_PER_WHUMP = 1;

        THSpineSprite mSpineSprite;
        THSoundEffect mStrokeSound;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THFishSub", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THFishSub Fish = new THFishSub(content, npcData, mapObject, position, flipH);

            return Fish;
        }

        public THFishSub(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH)
            : base(content, npcData, position, mapObject)
        {
            // The base class has to have made a Spine sprite from the NPC data, or this cast
            // throws.
            mSpineSprite = (THSpineSprite)mSprite;
            mSpineSprite.SetPosition(position);

            if(flipH)
            {
                mSpineSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            mSpineSprite.PlayAnimation("idle", true);
            mSpineSprite.SetLooping(true);

            mStrokeSound = GetAdditionalSound("WaterStroke");

            mSpineSprite.SetOnEventDelegate(this.OnEvent);
        }
        internal void OnEvent(THBaseSprite sprite, String eventName)
        {
            // The sound plays at the finbone1 attachment, so it comes from the fin rather than the
            // NPC origin. The point is read for every event, though only Stroke uses it.
            Vector2 stepPosition = mSpineSprite.GetAttachmentPoint("finbone1");
            if (eventName == "Stroke")
            {
                mStrokeSound.Play(stepPosition);
            }
        }

        public override RectangleF GetVisualBounds()
        {
            return mSprite.GetVisualBounds();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            effect = DalviLin.mGame.GetSpineEffect();
            base.BeginNPCDraw(effect);

            mSpineSprite.SetEffect(effect);
            mSpineSprite.Draw(spriteBatch);

            base.EndNPCDraw();
        }
    }
}
