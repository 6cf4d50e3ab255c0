/*
 * Places a hand NPC registered with the NPC factory as "GrippingHands", whose update adds nothing
 * to the base class. Create ignores mapObject and flipV; flipH alone sets facing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    ///////////////////////////////////////////////////////////////////////////
    [THFactory( typeof( THGrippingHands ) )]
    class THGrippingHands : THNPC
    {
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate( "GrippingHands", new THNPCCreationDelegate( Create ) );
        }

        public static THNPC Create( ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV )
        {
            return new THGrippingHands( content, npcData, position, flipH );
        }

        public THGrippingHands( ContentManager content,
            THNPCData npcData,
            Vector2 position,
            bool flipH )
            : base(content, npcData, position, null)
        {
            // A flipped instance sits 8 units left of the given spot and faces right. Otherwise it
            // sits 8 units right, with mFacing untouched.
            if ( flipH ) {
                position.X = position.X - 8.0f;
                mFacing = THFacingDirs.Right;
                mSprite.SetFlip( SpriteEffects.FlipHorizontally );
            } else {
                position.X = position.X + 8.0f;
            }

            mPosition = position;
            mSprite.PlayAnimation( "GrippingHandsIdle", true );
            // Even NPC indices start on frame 0 and odd ones on frame 1, so neighbouring hands
            // animate out of step.
            mSprite.SetFrameIndex( mNPCIndex % 2 );
            mSprite.SetPosition( position );
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }
    }
}
