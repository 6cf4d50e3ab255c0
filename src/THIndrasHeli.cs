/*
 * Runs a helicopter NPC animated by a Spine skeleton. The constructor takes the base sprite as a
 * Spine sprite, creates a rotor loop sound and a one-shot whump sound, and registers OnEvent so
 * that animation events play sounds at the "bodybone" attachment point. A Spinstart event starts
 * the loop and sets mLoopSound, and from then on UpdateInternal moves the loop to the body bone
 * each frame. On room entry, once the intro landing dialogue is completed in the save, the
 * helicopter jumps straight to its looping Idle animation. Drawing swaps the supplied effect for
 * the game's Spine effect.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.Graphics;



using Spine;

namespace WelveRex
{
    [THFactory(typeof(THIndrasHeli))]
    class THIndrasHeli : THNPC
    {
        // Spine animation handling.
        THSpineSprite mSpineSprite;

        THSoundEffect mWhumpSound;
        THSoundEffect mWhumpLoop;
        int mWhumpCounter;
        private const int KEYFRAMES_PER_WHUMP = 1;

        // This is a special case variable to be used for the loop of the
        // helicopter sound effect.
        bool mLoopSound;

        Spine.Attachment mPreviousPropellerAttachment;


        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("IndrasHeli", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THIndrasHeli(content, npcData, mapObject, position);
        }

        public THIndrasHeli(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position)
            : base(content, npcData, position, mapObject)
        {

            // The explicit cast requires the NPC data to build a Spine sprite, or construction
            // throws InvalidCastException.
            mSpineSprite = (THSpineSprite)mSprite;
            mSpineSprite.SetPosition(position);

            mPreviousPropellerAttachment = mSpineSprite.GetCurrentSlotAttachment("Propellers");

            // Kept as its own instance so that Spindown can stop this loop and UpdateInternal can
            // reposition it.
            mWhumpLoop = DalviLin.mGame.mAudio.CreateUniqueSoundEffect("HelicopterLoop", 1);
            mWhumpSound = GetAdditionalSound("Helicopter");

            // Registered only after both sounds are created, because the event handler plays
            // mWhumpLoop and mWhumpSound.
            mSpineSprite.SetOnEventDelegate(OnEvent);
        }


        //--------------------------------------------------------------------

        internal void OnEvent(THBaseSprite sprite, string eventName)
        {
            // Read once per event, so whichever sound fires starts at the body bone's current
            // position.
            Vector2 eventPos = mSpineSprite.GetAttachmentPoint("bodybone");

            // Event names are matched exactly, and any other name is ignored.
            if (eventName == "Spinstart")
            {
                mWhumpLoop.Play(eventPos);
                mLoopSound = true;
            }
            else if (eventName == "WheelHit")
            {
                PlayAdditionalSound("WheelHit", eventPos);
            }
            else if (eventName == "Spindown")
            {
                mWhumpLoop.Stop();
            }
            else if (eventName == "Whump")
            {
                mWhumpSound.Play(eventPos);
            }
            else if (eventName == "Door")
            {
                PlayAdditionalSound("Door", eventPos);
            }
            else if (eventName == "Footstep")
            {
                PlayAdditionalSound("Footstep", eventPos);
            }
        }

        //--------------------------------------------------------------------

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            if (DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_IntroLanding"))
            {
                mSpineSprite.PlayAnimation("Idle", true);
                // Advancing one frame right away applies the Idle pose before the next draw,
                // rather than leaving the previous pose showing.
                mSpineSprite.Update(1);
            }
        }

        //--------------------------------------------------------------------

        public override RectangleF GetVisualBounds()
        {
            return mSprite.GetVisualBounds();
        }


        //--------------------------------------------------------------------

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            Spine.Attachment propellerAttachment;
            propellerAttachment = mSpineSprite.GetCurrentSlotAttachment("Propellers");

            // Check the loop sound flag, and move the sound along if the loop is going.
            if (mLoopSound)
            {
                Vector2 eventPos = mSpineSprite.GetAttachmentPoint("bodybone");
                // Play only sets the loop's starting position, so this keeps the rotor sound
                // following the helicopter as it moves.
                mWhumpLoop.SetPosition(eventPos);
            }
        }

        //--------------------------------------------------------------------

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Override the effect with our spine sprite effect.
            effect = DalviLin.mGame.GetSpineEffect();

            // The caller's effect is ignored, and the sprite is drawn with the game's Spine
            // effect.
            mSpineSprite.SetEffect(effect);
            mSpineSprite.Draw(spriteBatch);
        }
    }
}
