/*
 * Builds soft flashlight shadows for solid tiles and crates and draws them with an effect the
 * caller supplies. The constructor fills a fixed index pattern of two triangles per quad, creates
 * dynamic vertex and index buffers sized to the full arrays, and takes a render target from
 * THRenderTargetPool. Each Draw method reads the hero's flashlight and shifts its light source 3
 * units further from the focus point. It then calls BuildShadow for each caster. BuildShadow uses
 * ComputeShadowBoundaryPoints and BuildShadowQuads to write up to three quads into the shared
 * staging array through a pinned pointer. The filled part of the array is uploaded and drawn with
 * one indexed call per effect pass. Shutdown disposes both buffers and returns the render target
 * to the pool.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace WelveRex
{
    class THShadowRenderer
    {
        /// <summary>
        /// Each shadow that BuildShadow emits is three quads (inner penumbra, outer penumbra and
        /// main), which is 12 vertices; the headroom checks in the Draw methods use this to reserve
        /// room for one more shadow.
        /// </summary>
        const int QUADS_PER_SHADOW = 3;
        /// <summary>
        /// Sizes the staging arrays: 300 quads give 1200 vertices and 1800 indices. The headroom
        /// checks stop at 1188 vertices, so one draw call holds at most 99 shadows.
        /// </summary>
        const int MAX_SHADOW_QUADS = 300;
        /// <summary>
        /// Length given to every shadow edge ray in BuildShadow, so each shadow quad reaches this
        /// far beyond its caster corner.
        /// </summary>
        const int SHADOW_LENGTH = 103680;


        /// <summary>
        /// CPU staging array that the Draw methods fill through a pointer; only the filled part is
        /// uploaded.
        /// </summary>
        ShadowVertex[] mShadowVertices;
        /// <summary>
        /// Index pattern built once in the constructor and not changed afterwards.
        /// </summary>
        short[] mShadowIndices;


        DynamicVertexBuffer mShadowVertexBuffer;
        DynamicIndexBuffer mShadowIndexBuffer;

        /// <summary>
        /// Four-corner scratch array reused by every BuildShadowQuads call; its Length of 4 also
        /// serves as the vertex count per quad in the headroom checks.
        /// </summary>
        Vector2[] mShadowPoints;

        /// <summary>
        /// Screen-sized target taken from the pool in the constructor and handed back in Shutdown.
        /// </summary>
        RenderTarget2D mShadowRenderTarget;

        public THShadowRenderer()
        {
            mShadowPoints = new Vector2[4];
            mShadowVertices = new ShadowVertex[MAX_SHADOW_QUADS * 4];
            // Each quad has four vertices and six indices, so 1200 / 4 * 6 = 1800 entries.
            mShadowIndices = new short[(mShadowVertices.Length/4)*6];

            short vertIndex = 0;
            int index = 0;
            // The quad starting at vertex v gets triangles (v, v+1, v+2) and (v+1, v+3, v+2).
            // BuildShadowQuads puts corners 0 and 1 at one end of the quad and corners 2 and 3 at
            // the other, so these two triangles cover the quad. For quad 1 the indices are
            // 4,5,6,5,7,6. The highest vertex index is 1199, which fits in a short.
            for (int i = 0; i < MAX_SHADOW_QUADS; ++i)
            {
                mShadowIndices[index++] = vertIndex;
                mShadowIndices[index++] = (short)(vertIndex + 1);
                mShadowIndices[index++] = (short)(vertIndex + 2);
                mShadowIndices[index++] = (short)(vertIndex + 1);
                mShadowIndices[index++] = (short)(vertIndex + 3);
                mShadowIndices[index++] = (short)(vertIndex + 2);

                vertIndex += 4;
            }

            // Capacity matches the whole staging array, so any fill that passes the headroom check
            // fits.
            mShadowVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, typeof(ShadowVertex), mShadowVertices.Length, BufferUsage.WriteOnly);

            mShadowIndexBuffer = new DynamicIndexBuffer(DalviLin.mGame.GraphicsDevice, IndexElementSize.SixteenBits, mShadowIndices.Length, BufferUsage.WriteOnly);

            // The target matches the current draw width and height; with DiscardContents its
            // earlier contents are not kept between uses.
            mShadowRenderTarget = THRenderTargetPool.Alloc(DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight(), "ShadowRenderTarget", RenderTargetUsage.DiscardContents);
        }

        /// <summary>
        /// Re-uploads the whole 1200-entry staging array into the vertex buffer, including entries
        /// past the last draw's vertex count.
        /// </summary>
        void VertexBufferContentLost(object sender, EventArgs e)
        {
            if (mShadowVertexBuffer != null)
            {
                int requiredSize = MAX_SHADOW_QUADS * 4;
                mShadowVertexBuffer.SetData(0, mShadowVertices, 0, requiredSize, ShadowVertex.VertexDeclaration.VertexStride);
            }
        }

        /// <summary>
        /// Re-uploads the fixed index pattern.
        /// </summary>
        void IndexBufferContentLost(object sender, EventArgs e)
        {
            if (mShadowIndexBuffer != null)
            {
                mShadowIndexBuffer.SetData(mShadowIndices);
            }
        }

        /// <summary>
        /// A buffer is disposed only if it exists and is not yet disposed, and it is then set to
        /// null, so a second call skips both buffers.
        /// </summary>
        internal void Shutdown()
        {
            if (mShadowIndexBuffer != null && mShadowIndexBuffer.IsDisposed == false)
            {
                mShadowIndexBuffer.Dispose();
                mShadowIndexBuffer = null;
            }
            if (mShadowVertexBuffer != null && mShadowVertexBuffer.IsDisposed == false)
            {
                mShadowVertexBuffer.Dispose();
                mShadowVertexBuffer = null;
            }

            THRenderTargetPool.Free(ref mShadowRenderTarget);
        }

        internal RenderTarget2D GetRenderTarget()
        {
            return mShadowRenderTarget;
        }

        /// <summary>
        /// Returns without drawing when there is no hero or no flashlight. drawBounds is in tile
        /// coordinates and is scanned row by row. Empty tiles and collision tiles that are hidden
        /// or cast no shadow are skipped. Every other tile becomes a 16x16 world-space rectangle
        /// that casts a shadow.
        /// </summary>
        internal unsafe void DrawTileShadows(THTileMapGroup tileMapGroup, Effect effect, THRenderLayer renderLayer, RectangleF cameraBounds, ref Rectangle drawBounds)
        {
            THHero hero = DalviLin.GetGameplay().GetHero();
            if (hero == null) return;
            THClipOnFlashlight flashlight = hero.GetFlashlight();
            if (flashlight == null) return;

            uint[] tileLayer = tileMapGroup.GetTileLayer(renderLayer).mTiles;
            THCollisionTile[] collisionTiles = tileMapGroup.GetCollisionTiles();
            int widthTiles = tileMapGroup.mWidthTiles;

            GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
            int shadowVerts = 0;

            // Shadows are drawn with the blend state the graphics wrapper returns for UIAlpha.
            BlendState oldBlendState = DalviLin.mGraphics.GetBlendState(THRenderType.UIAlpha);
            graphicsDevice.BlendState = oldBlendState;

            Vector2 lightSourcePosition = flashlight.GetSmoothedLightSourcePosition();
            Vector2 focusPosition = flashlight.GetSmoothedFocusPosition();
            // Passed to BuildShadow as the light radius: two virtual lights sit 6 units either
            // side of the light centre, across the ray to the caster, and the gap between them
            // produces the penumbra.
            float raySeparation = 6;

            // The flashlight passes behind the player, so pretend it's a little behind them to get a better shadow
            Vector2 forward = Vector2.Normalize(lightSourcePosition - focusPosition);
            lightSourcePosition+=(forward*3);

            // Pins the staging array so BuildShadow can write vertices straight into it; the
            // pointer is only valid inside this block.
            fixed(ShadowVertex * vertexPtr = &mShadowVertices[0])
            {
                bool needsFlush = false;
                // Once needsFlush is set, both loop conditions end the scan. Tiles after that
                // point get no shadow in this call.
                for (int tilesY = drawBounds.Y; tilesY < drawBounds.Bottom && (false == needsFlush); ++tilesY)
                {
                    for (int tilesX = drawBounds.X; tilesX < drawBounds.Right && (false == needsFlush); ++tilesX)
                    {
                        // Row-major index shared by the tile layer and the collision array.
                        // drawBounds must lie within the map, or this index runs past the arrays.
                        int index = (tilesY * widthTiles) + tilesX;
                        if (tileLayer[index] == UInt32.MaxValue)
                            continue;

                        THCollisionTile cTile = collisionTiles[index];
                        if (cTile.GetHidden() || cTile.GetCastsShadows() == false)
                            continue;

                        RectangleF tileRect = new RectangleF(tilesX * 16, tilesY * 16, 16, 16);

                        shadowVerts = BuildShadow(lightSourcePosition, raySeparation, tileRect, vertexPtr, shadowVerts);
                        // Stops once fewer than 12 free vertices remain: 1200 - 4 * 3 = 1188. Each
                        // caster adds either 0 or 12 vertices, so the count reaches 1188 after 99
                        // shadows and the scan ends.
                        if (shadowVerts >= mShadowVertices.Length-(mShadowPoints.Length*QUADS_PER_SHADOW) )
                        {
                            needsFlush = true;
                        }
                    }
                }
            }

            // If no caster produced geometry, nothing is uploaded or drawn.
            if (shadowVerts == 0)
                return;

            // Uploads only the vertices written in this call, starting at offset 0.
            mShadowVertexBuffer.SetData<ShadowVertex>(0, mShadowVertices, 0, shadowVerts, ShadowVertex.VertexDeclaration.VertexStride);
            mShadowIndexBuffer.SetData<short>(mShadowIndices);

            graphicsDevice.Indices = mShadowIndexBuffer;
            graphicsDevice.SetVertexBuffer(mShadowVertexBuffer);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Each quad is 4 vertices and 2 triangles, so the primitive count is vertices / 2.
                // For example, one shadow has 12 vertices, giving 6 triangles and 18 indices.
                graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, shadowVerts, 0, shadowVerts/2);
            }

            // Unbinds the vertex buffer after the passes; the index buffer stays bound.
            graphicsDevice.SetVertexBuffer(null);
        }

        /// <summary>
        /// Uses the same setup as DrawTileShadows, but the casters are the room's NPCs that are
        /// THCrate instances with CastsShadows enabled, each using its bounding rectangle.
        /// </summary>
        internal unsafe void DrawCrateShadows(THRoom room, Effect effect, THRenderLayer renderLayer, RectangleF cameraBounds, ref Rectangle drawBounds)
        {
            THHero hero = DalviLin.GetGameplay().GetHero();
            if (hero == null) return;
            THClipOnFlashlight flashlight = hero.GetFlashlight();
            if (flashlight == null) return;

            GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
            int shadowVerts = 0;

            BlendState oldBlendState = DalviLin.mGraphics.GetBlendState(THRenderType.UIAlpha);
            graphicsDevice.BlendState = oldBlendState;

            Vector2 lightSourcePosition = flashlight.GetSmoothedLightSourcePosition();
            Vector2 focusPosition = flashlight.GetSmoothedFocusPosition();
            float raySeparation = 6;

            // The flashlight passes behind the player, so pretend it's a little behind them to get a better shadow
            Vector2 forward = Vector2.Normalize(lightSourcePosition - focusPosition);
            lightSourcePosition += (forward * 3);

            List<DalviLinObject> NPCs = room.GetNPCs();
            fixed(ShadowVertex * vertexPtr = &mShadowVertices[0])
            {
                foreach (DalviLinObject NPC in NPCs)
                {
                    THCrate crate = NPC as THCrate;
                    if (crate == null || crate.CastsShadows()==false)
                        continue;

                    RectangleF tileRect = crate.GetBoundingRect();

                    shadowVerts = BuildShadow(lightSourcePosition, raySeparation, tileRect, vertexPtr, shadowVerts);
                    // Same 1188-vertex headroom limit as for tiles; break skips the remaining
                    // NPCs.
                    if (shadowVerts >= mShadowVertices.Length-(mShadowPoints.Length*QUADS_PER_SHADOW))
                    {
                        break;
                    }
                }
            }

            if (shadowVerts == 0)
                return;

            mShadowVertexBuffer.SetData<ShadowVertex>(0, mShadowVertices, 0, shadowVerts, ShadowVertex.VertexDeclaration.VertexStride);
            mShadowIndexBuffer.SetData<short>(mShadowIndices);

            graphicsDevice.Indices = mShadowIndexBuffer;
            graphicsDevice.SetVertexBuffer(mShadowVertexBuffer);
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, shadowVerts, 0, shadowVerts/2);
            }

            graphicsDevice.SetVertexBuffer(null);
        }

        /// <summary>
        /// Offsets two virtual sources from the light centre by lightSourceRadius on either side of
        /// the ray to the caster's centre, and takes the silhouette corners seen from each. If
        /// either source gets no corners, vertIndex is returned unchanged, so each caster adds
        /// exactly 0 or 12 vertices.
        /// </summary>
        unsafe int BuildShadow(Vector2 centerSource, float lightSourceRadius, RectangleF casterRect, ShadowVertex *vertexPtr, int vertIndex)
        {
            Vector2 rayDirection = (new THRay(centerSource, casterRect.Center)).mDirection;
            Vector2 perp1 = THUtil.GetLeftHandNormal(rayDirection);
            Vector2 perp2 = THUtil.GetRightHandNormal(rayDirection);

            Vector2 source1 = centerSource + perp1 * lightSourceRadius;
            Vector2 source2 = centerSource + perp2 * lightSourceRadius;

            Vector2 point1;
            Vector2 point2;
            if (ComputeShadowBoundaryPoints(source1, casterRect, out point1, out point2) == false)
                return vertIndex;

            Vector2 point3;
            Vector2 point4;

            if (ComputeShadowBoundaryPoints(source2, casterRect, out point3, out point4) == false)
                return vertIndex;

            // Four edge rays run from the silhouette corners away from their own virtual source:
            // ray1 and ray3 from point3 and point4 (source2), ray2 and ray4 from point1 and point2
            // (source1). ray2 and ray3 bound the main quad, ray1 and ray2 the inner penumbra, and
            // ray3 and ray4 the outer penumbra.
            Vector2 shadowDir1 = Vector2.Normalize(point3 - source2);
            THRay ray1 = new THRay(point3, shadowDir1, SHADOW_LENGTH);

            Vector2 shadowDir2 = Vector2.Normalize(point1 - source1);
            THRay ray2 = new THRay(point1, shadowDir2, SHADOW_LENGTH);

            Vector2 shadowDir3 = Vector2.Normalize(point4 - source2);
            THRay ray3 = new THRay(point4, shadowDir3, SHADOW_LENGTH);

            Vector2 shadowDir4 = Vector2.Normalize(point2 - source1);
            THRay ray4 = new THRay(point2, shadowDir4, SHADOW_LENGTH);

            // inner penumbra quad
            vertIndex = BuildShadowQuads(ray1, ray2, Color.Transparent, vertexPtr, vertIndex, true, true);
            // outer penumbra quad
            vertIndex = BuildShadowQuads(ray3, ray4, Color.Transparent, vertexPtr, vertIndex, false, false);
            // main shadow quad
            vertIndex = BuildShadowQuads(ray2, ray3, Color.White, vertexPtr, vertIndex, false, false);

            return vertIndex;
        }

        /// <summary>
        /// Writes four vertices for the quad between two rays and returns vertIndex + 4.
        /// switchTriangleOrder puts the start points first instead of the end points, which
        /// reverses the corner order and so the winding. Every vertex stores both rays, with the
        /// start point in XY and the direction in ZW, so the effect can shade across the quad;
        /// flipShading swaps which ray goes into InnerRay and which into OuterRay. Only the inner
        /// penumbra call sets both flags.
        /// </summary>
        unsafe int BuildShadowQuads(THRay innerRay, THRay outerRay, Color color, ShadowVertex *vertexPtr, int vertIndex, bool switchTriangleOrder, bool flipShading)
        {
            if (switchTriangleOrder)
            {
                mShadowPoints[0] = outerRay.mStartPoint;
                mShadowPoints[1] = innerRay.mStartPoint;
                mShadowPoints[2] = outerRay.mEndPoint;
                mShadowPoints[3] = innerRay.mEndPoint;
            }
            else
            {
                mShadowPoints[0] = outerRay.mEndPoint;
                mShadowPoints[1] = innerRay.mEndPoint;
                mShadowPoints[2] = outerRay.mStartPoint;
                mShadowPoints[3] = innerRay.mStartPoint;
            }

            int i;
            ShadowVertex shadowVertex;
            for (i = 0; i < mShadowPoints.Length; ++i)
            {
                Vector2 phl = mShadowPoints[i];

                // W is 1 so the position is passed as a plain point.
                shadowVertex.Position = new Vector4(phl.X, phl.Y, 0, 1);
                if (flipShading == false)
                {
                    shadowVertex.InnerRay.X = innerRay.mStartPoint.X; shadowVertex.InnerRay.Y = innerRay.mStartPoint.Y;
                    shadowVertex.InnerRay.Z = innerRay.mDirection.X; shadowVertex.InnerRay.W = innerRay.mDirection.Y;

                    shadowVertex.OuterRay.X = outerRay.mStartPoint.X; shadowVertex.OuterRay.Y = outerRay.mStartPoint.Y;
                    shadowVertex.OuterRay.Z = outerRay.mDirection.X; shadowVertex.OuterRay.W = outerRay.mDirection.Y;
                }
                else
                {
                    shadowVertex.InnerRay.X = outerRay.mStartPoint.X; shadowVertex.InnerRay.Y = outerRay.mStartPoint.Y;
                    shadowVertex.InnerRay.Z = outerRay.mDirection.X; shadowVertex.InnerRay.W = outerRay.mDirection.Y;

                    shadowVertex.OuterRay.X = innerRay.mStartPoint.X; shadowVertex.OuterRay.Y = innerRay.mStartPoint.Y;
                    shadowVertex.OuterRay.Z = innerRay.mDirection.X; shadowVertex.OuterRay.W = innerRay.mDirection.Y;
                }

                shadowVertex.Color = color;

                // There is no bounds check here; the callers' headroom check keeps vertIndex below
                // the 1200-entry array.
                vertexPtr[vertIndex] = shadowVertex;
                ++vertIndex;
            }

            return vertIndex;
        }

        /// <summary>
        /// Chooses the two rectangle corners that form the silhouette seen from lightSource, based
        /// on which side of the rectangle the source lies: the first chain picks point1 and the
        /// second picks point2. For a rectangle spanning 0..16 on X (X to Right) and 0..16 on Y
        /// (Top to Bottom), a source at (8,-10) gives point1 = top-right and point2 = top-left,
        /// which is the top edge. A source at (-10,-10) gives top-right and bottom-left. A source
        /// at (8,8), inside the rectangle, matches no branch of the first chain and returns false.
        /// </summary>
        static internal bool ComputeShadowBoundaryPoints(Vector2 lightSource, RectangleF destRect, out Vector2 point1, out Vector2 point2)
        {
            if (lightSource.X < destRect.Right && lightSource.Y < destRect.Top)
            {
                point1 = destRect.GetTopRight();
            }
            else if (lightSource.X >= destRect.Right && lightSource.Y < destRect.Bottom)
            {
                point1 = destRect.GetBottomRight();
            }
            else if (lightSource.X >= destRect.X && lightSource.Y >= destRect.Bottom)
            {
                point1 = destRect.GetBottomLeft();
            }
            else if (lightSource.X < destRect.X && lightSource.Y >= destRect.Top)
            {
                point1 = destRect.GetTopLeft();
            }
            else
            {
                point1 = destRect.Center;
                point2 = destRect.Center;
                return false;
            }

            if (lightSource.X < destRect.X && lightSource.Y < destRect.Bottom)
            {
                point2 = destRect.GetBottomLeft();
            }
            else if (lightSource.X >= destRect.X && lightSource.Y < destRect.Top)
            {
                point2 = destRect.GetTopLeft();
            }
            else if (lightSource.X >= destRect.Right && lightSource.Y >= destRect.Top)
            {
                point2 = destRect.GetTopRight();
            }
            else if (lightSource.X < destRect.Right && lightSource.Y >= destRect.Bottom)
            {
                point2 = destRect.GetBottomRight();
            }
            else
            {
                point2 = Vector2.Zero;
                return false;
            }

            return true;
        }

    }
}
