/*
 * Places a directional daylight strip on the room edge nearest its map position and draws the lit
 * area through a tile effect technique. The constructor registers with the current room, picks
 * that edge and an inward direction, and builds a start–end segment and a bounds rectangle from
 * the Radius property. DrawDayLight fills only the part of those bounds the camera sees, passing
 * the segment, direction and radius to the shader.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THDayLight))]
    class THDayLight : THNPC
    {
        /// <summary>
        /// Ends of the light segment on the chosen edge, handed to the shader as DayLightStartPos
        /// and DayLightEndPos.
        /// </summary>
        Vector2 mStartPos;
        Vector2 mEndPos;
        /// <summary>
        /// Unit vector pointing from the chosen edge into the room; only its sign along one axis is
        /// used for the bounds.
        /// </summary>
        Vector2 mDirection;
        float mRadius;

        /// <summary>
        /// Covers the segment widened by the radius on both ends, plus the radius inward and a
        /// fixed span outward.
        /// </summary>
        RectangleF mLightBounds;

        static public void AddToFactory()
        {
            THNPCFactory.AddDelegate("DayLight", Create);
        }

        static public THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDayLight(content, npcData, mapObject, position);
        }

        /// <summary>
        /// Reads Radius with int.Parse, so the property must exist and hold an integer, or
        /// construction throws.
        /// </summary>
        public THDayLight(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position)
            : base(content, npcData, position, null)
        {
            // direction is a problem
            float radians = THUtil.DegreesToRadians(mapObject.mRotation);
            mDirection = THUtil.GetVectorFromAngle(radians);

            // find the dominant direction based on proximity and create our light there
            THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
            // The room keeps a reference to this light; the room uses it outside this class.
            currentRoom.AddDayLight(this);
            RectangleF pixelRect = currentRoom.GetPixelBoundsF();
            // edgeDiff holds the distances to the left and top edges, and otherEdgeDiff holds
            // those to the right and bottom edges.
            Vector2 edgeDiff = position - pixelRect.Location;
            Vector2 otherEdgeDiff = pixelRect.GetBottomRight() - position;

            // The nested tests pick the smallest of the four distances. For example, in a room at
            // (0, 0) sized 432 by 240 with a light at (50, 200), left is 50 and bottom is 40, so
            // the bottom edge wins, Y becomes 240 and the direction is (0, -1). Ties go to the
            // vertical edge.
            if (Math.Abs(edgeDiff.X) < Math.Abs(otherEdgeDiff.X))
            {
                if (Math.Abs(edgeDiff.Y) < Math.Abs(otherEdgeDiff.Y))  // x y
                {
                    if (Math.Abs(edgeDiff.X) < Math.Abs(edgeDiff.Y)) // x
                    {
                        mPosition.X = pixelRect.X;
                        mDirection = new Vector2(1.0f, 0.0f);
                    }
                    else
                    {
                        mPosition.Y = pixelRect.Y; // y
                        mDirection = new Vector2(0.0f, 1.0f);
                    }
                }
                else  // x o
                {
                    if (Math.Abs(edgeDiff.X) < Math.Abs(otherEdgeDiff.Y))
                    {
                        mPosition.X = pixelRect.X;
                        mDirection = new Vector2(1.0f, 0.0f);
                    }
                    else
                    {
                        mPosition.Y = pixelRect.Bottom;
                        mDirection = new Vector2(0.0f, -1.0f);
                    }
                }
            }
            else
            {
                if (Math.Abs(edgeDiff.Y) < Math.Abs(otherEdgeDiff.Y)) // o y
                {
                    if (Math.Abs(otherEdgeDiff.X) < Math.Abs(edgeDiff.Y)) // o
                    {
                        mPosition.X = pixelRect.Right;
                        mDirection = new Vector2(-1.0f, 0.0f);
                    }
                    else
                    {
                        mPosition.Y = pixelRect.Y; // y
                        mDirection = new Vector2(0.0f, 1.0f);
                    }
                }
                else  // o o
                {
                    if (Math.Abs(otherEdgeDiff.X) < Math.Abs(otherEdgeDiff.Y))
                    {
                        mPosition.X = pixelRect.Right;
                        mDirection = new Vector2(-1.0f, 0.0f);
                    }
                    else
                    {
                        mPosition.Y = pixelRect.Bottom;
                        mDirection = new Vector2(0.0f, -1.0f);
                    }
                }
            }

            // Rather than a float parse, the radius is parsed as an integer and stored as a float.
            mRadius = int.Parse(mapObject.GetProperty("Radius"));

            float length;

            // more horizontal than vertical
            if (Math.Abs(mDirection.X) > Math.Abs(mDirection.Y))
            {
                // A light on a side edge gets a 240-pixel vertical segment centred on its
                // position; one on the top or bottom gets a 432-pixel horizontal segment.
                length = 240.0f;
                mStartPos = new Vector2(mPosition.X, mPosition.Y - length / 2);
                mEndPos = new Vector2(mPosition.X, mPosition.Y + length / 2);
                if (mDirection.X > 0) // left side
                {
                    // On the left edge, the bounds run 432 pixels outside the edge and the radius
                    // inside. For example, X = 0, start Y = 0 and radius 32 give (-432, -32, 464,
                    // 304).
                    mLightBounds = new RectangleF(mStartPos.X - 432.0f, mStartPos.Y - mRadius, 432.0f + mRadius, length + mRadius * 2);
                }
                else
                {
                    // On the right edge, the bounds start the radius inside the edge and run 432
                    // pixels past it.
                    mLightBounds = new RectangleF(mStartPos.X - mRadius, mStartPos.Y - mRadius, mRadius + 432.0f, length + mRadius * 2);
                }
            }
            else
            {
                length = 432.0f;
                mStartPos = new Vector2(mPosition.X - length / 2, mPosition.Y);
                mEndPos = new Vector2(mPosition.X + length / 2, mPosition.Y);
                if (mDirection.Y > 0) // top
                {
                    // The top edge mirrors the side case on the vertical axis, with 240 pixels
                    // outside and the radius inside.
                    mLightBounds = new RectangleF(mStartPos.X - mRadius, mStartPos.Y - 240.0f, length + mRadius * 2, 240.0f + mRadius);
                }
                else
                {
                    mLightBounds = new RectangleF(mStartPos.X - mRadius, mStartPos.Y - mRadius, length + mRadius * 2, mRadius + 240.0f);
                }
            }
        }

        /// <summary>
        /// Visual bounds are the light area, not the NPC sprite.
        /// </summary>
        public override RectangleF GetVisualBounds()
        {
            return mLightBounds;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

        internal void DrawDayLight(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            Texture2D blank = DalviLin.mGraphics.GetBlankTexture();

            // Only the overlap with the camera view is filled, so off-screen parts of a large
            // light cost nothing.
            RectangleF intersect = RectangleF.IntersectMore((RectangleF)camera.GetPixelBounds(), mLightBounds);

            if (!intersect.IsEmpty)
            {
                effect = DalviLin.GetGameplay().GetTileEffect();            
                EffectTechnique oldTechnique = effect.CurrentTechnique;
                effect.CurrentTechnique = effect.Techniques["DayLightTechnique"];

                // Set features for lighting events
                THGraphics.SetEffectParameter(effect, "DayLightStartPos", mStartPos);
                THGraphics.SetEffectParameter(effect, "DayLightEndPos", mEndPos);
                THGraphics.SetEffectParameter(effect, "DayLightDirection", mDirection);
                THGraphics.SetEffectParameter(effect, "DayLightRadius", mRadius);
                // Intensity is fixed at full for every draw.
                THGraphics.SetEffectParameter(effect, "DayLightIntensity", 1.0f);

                BlendState blendState = DalviLin.mGraphics.GetBlendState(THRenderType.Alpha);
                spriteBatch.Begin(SpriteSortMode.Immediate, blendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect,
                    null);
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), (Rectangle)intersect, Color.White);
                spriteBatch.End();

                // The previous technique is restored because this effect object is shared with
                // other tile drawing.
                effect.CurrentTechnique = oldTechnique;
            }
        }
    }
}
