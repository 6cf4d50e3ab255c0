/*
 * Sub-NPC with no sprite of its own that borrows one part of its parent's Spine sprite. SetParent
 * stores four things: the parent's sprite, the bone that positions drawing, a render prefix
 * selecting which parts to draw and shatter, and a collision name. Collision, texture, drawing and
 * shatter all read from that shared sprite. SetParent has to run first, and the parent's sprite
 * must be a THSpineSprite, because the as cast leaves mMasterSprite null otherwise.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
namespace WelveRex
{
    [THFactory(typeof(THSpineSubNPC))]
    internal class THSpineSubNPC : THSubNPC
    {
        protected THSpineSprite mMasterSprite;
        protected string mBoneName;
        protected string mRenderPrefix;
        protected string mCollisionName;
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSpineSubNPC", new THNPCCreationDelegate(Create));
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSpineSubNPC(content, npcData, position);
        }
        internal THSpineSubNPC(ContentManager content, THNPCData npcData, Vector2 position) :
            base(content, npcData, position)
        {

        }
        internal virtual void SetParent(THNPC parent, string boneName, string render_prefix, string collisionName)
        {
            base.SetParent(parent);
            mMasterSprite = parent.GetSprite() as THSpineSprite;
            mBoneName = boneName;
            mRenderPrefix = render_prefix;
            mCollisionName = collisionName;
        }
        public override THCollidable GetWorldCollisionBounds()
        {
            // The bounds come straight from the named collision shape of the master sprite, not
            // from this NPC's own position.
            THCollidable localBounds = mMasterSprite.GetCollisionBounds(mCollisionName);
            return localBounds;
        }
        public override THCollidable GetWorldHurtBounds()
        {
            // Hits are tested against the same shape as collisions.
            return GetWorldCollisionBounds();
        }
        internal override Texture2D GetTexture()
        {
            return mMasterSprite.GetTexture();
        }
        public override void BeginDeath()
        {
            base.BeginDeath();
        }
        internal override void DoDeathShatter()
        {
            Effect effect = DalviLin.GetGameplay().GetNPCEffect();
            THSpriteShatterData shatterData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteShatterData(mNPCData.mDeathShatter);
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // Shatters the matching parts once per iteration given by the shatter data that
            // mDeathShatter names.
            for (int i = 0; i < shatterData.GetNumIterations(); i++)
            {
                mMasterSprite.DoSpriteShatter(particleManager, shatterData, effect, mRenderPrefix);
            }
        }
        public override void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive)
            {
                mMasterSprite.SetEffect(effect);
                BeginNPCDraw(effect);
                // The effect's ObjectPosition is set to the bone's attachment point, and then only
                // sprite parts matching the render prefix are drawn.
                Vector2 attachmentPoint = mMasterSprite.GetAttachmentPoint(mBoneName);
                THGraphics.SetEffectParameter(effect, "ObjectPosition", attachmentPoint);
                mMasterSprite.DrawMatching(mRenderPrefix);
                EndNPCDraw();
            }
        }
    }
}
