/*
 * Draws damageable foreground tiles and tile-based NPCs as one batch of quads sampled from the
 * tile set render target. The constructor builds a fixed index list once. Each Draw call sets up
 * the damageable-tile effect and lets each visible tile, then each THTileNPC, append its quad to
 * the shared vertex array. It then uploads both arrays and issues one indexed draw per effect
 * pass. Shutdown disposes the GPU buffers, so Draw must not follow it.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{

	class THDamageableTileRenderer
	{

		/// <summary>
		/// One batch holds 256 quads, which need 1024 vertices and 1536 indices; the largest vertex
		/// index, 1023, fits the 16-bit index format.
		/// </summary>
		private const int MAX_TILES = 256;

		private THDamageableTileVertex[] mVertices;
		private short[] mIndices;
		private DynamicVertexBuffer mVertexBuffer;
		private DynamicIndexBuffer mIndexBuffer;

		public THDamageableTileRenderer()
		{
			mVertices = new THDamageableTileVertex[MAX_TILES * 4];
			mIndices = new short[MAX_TILES * 6];

			short vertexIndex = 0;
			int indexIndex = 0;
			for (int i = 0; i < MAX_TILES; ++i)
			{
				// Each quad's four vertices form two triangles, (v, v+1, v+2) and (v+1, v+3, v+2);
				// for the second tile v is 4, giving 4,5,6 and 5,7,6.
				mIndices[indexIndex++] = vertexIndex;
				mIndices[indexIndex++] = (short)(vertexIndex + 1);
				mIndices[indexIndex++] = (short)(vertexIndex + 2);
				mIndices[indexIndex++] = (short)(vertexIndex + 1);
				mIndices[indexIndex++] = (short)(vertexIndex + 3);
				mIndices[indexIndex++] = (short)(vertexIndex + 2);
				vertexIndex += 4;
			}

			mVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, THDamageableTileVertex.VertexDeclaration, mVertices.Length, BufferUsage.WriteOnly);
			mIndexBuffer = new DynamicIndexBuffer(DalviLin.mGame.GraphicsDevice, IndexElementSize.SixteenBits, mIndices.Length, BufferUsage.WriteOnly);
		}

		public void Shutdown()
		{
			mVertexBuffer.Dispose();
			mIndexBuffer.Dispose();
		}

		private void VertexBufferContentLost(object sender, EventArgs e)
		{
			int numVerts = 4;
			mVertexBuffer.SetData(0, mVertices, 0, numVerts, THDamageableTileVertex.VertexDeclaration.VertexStride);
		}

		private void IndexBufferContentLost(object sender, EventArgs e)
		{
			mIndexBuffer.SetData(mIndices);
		}

		internal void Draw(List<THDamageableTile> tiles, List<DalviLinObject> npcs, THTileMapGroup tileMapGroup, THRoom room, THCamera camera, bool shadingOnly)
		{
			RenderTarget2D tileSetRenderTarget = DalviLin.GetGameplay().GetTileSetRenderTarget();
			Effect effect = DalviLin.GetGameplay().GetDamageableTileEffect();

			EffectTechnique previousEffectTechnique = effect.CurrentTechnique;
			if (shadingOnly)
			{
				THClipOnFlashlight flashlight = DalviLin.GetGameplay().GetHero().GetFlashlight();
				if (flashlight != null)
				{
					flashlight.SetUpFGTileShaderParams(room, effect);
				}
			}
			else
			{
				Texture2D crackedTileTexture;
				if (tileMapGroup.GetWorldType() == THWorldLayerType.Breach)
				{
					crackedTileTexture = DalviLin.GetGameplay().GetCrackedTileBreachTexture();
				}
				else
				{
					crackedTileTexture = DalviLin.GetGameplay().GetCrackedTileTexture();
				}

				// This is the ratio of render target size to crack texture size per axis, so a
				// 1024-wide target over a 256-wide crack texture gives 4.
				Vector2 texScale = new Vector2((float)tileSetRenderTarget.Width / (float)crackedTileTexture.Width, (float)tileSetRenderTarget.Height / (float)crackedTileTexture.Height);
				effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

				THGraphics.SetEffectParameter(effect, "CrackTexture", crackedTileTexture);
				THGraphics.SetEffectParameter(effect, "CrackedTextureScale", texScale);
			}

			RectangleF cameraBounds = camera.GetPixelBounds();
			int index = 0;
			if (tiles != null)
			{
				foreach (THDamageableTile tile in tiles)
				{
					int tileMapIndex = tile.mTileMapIndex;
					// Hidden tiles, non-damageable tiles and tiles outside the camera's pixel
					// bounds add no quad.
					if (!tileMapGroup.GetHidden(tileMapIndex) && tileMapGroup.GetDamageable(tileMapIndex))
					{
						RectangleF tileBounds = tileMapGroup.GetBounds(tileMapIndex);
						if (tileBounds.Intersects(cameraBounds))
						{
							// BuildQuad writes at the given offset and returns the next free slot,
							// so index is the running vertex count.
							index = tile.BuildQuad(mVertices, index, camera, tileSetRenderTarget);
							if (index >= mVertices.Length)
							{
								THDebug.Print("THDamageableTileRenderer.Draw() - Ran out of vertices.");
								break;
							}
						}
					}
				}
			}

			// NPC quads follow the tile quads in the same batch, but only while space remains;
			// objects that are not THTileNPC are skipped.
			if (index < mVertices.Length && npcs != null)
			{
				foreach (DalviLinObject obj in npcs)
				{
					THTileNPC npc = obj as THTileNPC;
					if (npc != null)
					{
						index = npc.BuildQuad(mVertices, index, camera, tileSetRenderTarget);
						if (index >= mVertices.Length)
						{
							THDebug.Print("THDamageableTileRenderer.Draw() - Ran out of vertices.");
							break;
						}
					}
				}
			}

			// With no visible quads there is no upload and no draw call.
			if (index == 0)
			{
				return;
			}

			GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
			// The whole vertex array is uploaded, but only the first index vertices are drawn.
			mVertexBuffer.SetData(mVertices);
			mIndexBuffer.SetData(mIndices);
			graphicsDevice.DepthStencilState = DepthStencilState.None;
			graphicsDevice.RasterizerState = RasterizerState.CullNone;
			graphicsDevice.BlendState = BlendState.NonPremultiplied;
			graphicsDevice.SamplerStates[0] = SamplerState.PointWrap;
			graphicsDevice.Indices = mIndexBuffer;
			graphicsDevice.SetVertexBuffer(mVertexBuffer);
			graphicsDevice.Textures[0] = tileSetRenderTarget;
			THGraphics.SetEffectParameter(effect, "ScreenTexture", tileSetRenderTarget);
			foreach (EffectPass pass in effect.CurrentTechnique.Passes)
			{
				pass.Apply();
				// The index vertices form index/4 quads of two triangles each, so 12 vertices draw
				// 6 triangles.
				graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, index, 0, index / 2);
			}
			// The buffers are unbound, and the shared effect gets back the technique it had before
			// this call.
			graphicsDevice.Indices = null;
			graphicsDevice.SetVertexBuffer(null);

			effect.CurrentTechnique = previousEffectTechnique;
		}

	}

}
