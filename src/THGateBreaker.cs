/*
 * Shows a gate breaker beam as an NPC. The constructor finds GateBreakerRegion in the current tile
 * map group and starts a laser at the top centre of that region's bounding rectangle. Other code
 * reaches the laser through GetLaser and dims it with SetLaserBrightness. Update and Shutdown are
 * passed on to the laser, which is drawn before the foreground only while brightness is above
 * zero.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// The gate breaker beam NPC implementation.
    /// </summary>
    [THFactory(typeof(THGateBreaker))]
    class THGateBreaker : THNPC
    {
        public THLaser mLaser;

        Color mLaserColor = Color.White;
        float mLaserBrightness = 1.0f;

        RectangleF mBounds;

        #region Public Methods
        /// <summary>
        /// Adds this NPC type to the NPC Factory.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THGateBreaker", Create);
        }

        /// <summary>
        /// Creates an instance of this NPC type.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THGateBreaker npc = new THGateBreaker(content, npcData, mapObject, position);

            return npc;
        }

        public THGateBreaker(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position) :
            base(content, npcData, position, mapObject)
        {
            THGenericRegion region = DalviLin.GetGameplay().GetCurrentTileMapGroup().GetGenericRegion("GateBreakerRegion");
            mBounds = region.GetBounds().CreateBoundingRect();

            Texture2D beamTexture = content.Load<Texture2D>("Art/Textures/Effects/GateBreakerBeam");
            // Impact, damage and collision are all switched off below, so the beam is only drawn.
            mLaser = new THLaser(null, content, beamTexture, 2, null, null, null, true, true);

            mLaser.SetVisible(true);
            mLaser.ShowImpact(false);
            mLaser.ToggleDamage(false);
            mLaser.EnableCollision(false);
            mLaser.SetRenderType(THRenderType.START);
            mLaser.SetScrollRate(4);

            mLaser.SetStartPos(mBounds.GetTopCenter());
            mLaser.SetLength(1.0f);
        }

        internal THLaser GetLaser()
        {
            return mLaser;
        }

        internal void SetLaserBrightness(float brightness)
        {
            mLaserBrightness = brightness;
            Color scaledColor = mLaserColor;
            // Each colour channel is scaled and truncated, and alpha is left alone. With white and
            // brightness 0.5, 255 × 0.5 = 127.5 becomes 127.
            scaledColor.R = (byte)((float)scaledColor.R * brightness);
            scaledColor.G = (byte)((float)scaledColor.G * brightness);
            scaledColor.B = (byte)((float)scaledColor.B * brightness);
            mLaser.SetColor(scaledColor);
        }

        public override void Shutdown()
        {
            mLaser.Shutdown();
            base.Shutdown();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            mLaser.Update(elapsedFrames, null);
            base.UpdateInternal(elapsedFrames);
        }
        #endregion

        public override void DrawPreFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Brightness zero hides the beam without changing its visible flag.
            if (mLaserBrightness > 0f)
            {
                mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, DalviLin.GetGameplay().GetCamera());
            }
            base.DrawPreFG(spriteBatch, camera, effect);
        }
    }


}
