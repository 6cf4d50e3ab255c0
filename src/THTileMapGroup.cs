/*
 * Holds one world layer's tile map: a row-major grid of collision tiles, visual tile layers keyed
 * by render layer, per-tile line segments, and the map objects and regions read with them. Read
 * deserializes everything from a binary stream in a fixed order, filters special objects into
 * cached lists, and ends by calling InitializeResources, which must run before Draw or
 * DrawCollision because those fill the shared mVertices array and upload it through the dynamic
 * buffers. CloneBlankMap is the other path that builds a usable instance. It creates an all-solid
 * grid that CopyTiles and CopyTileVisuals can then fill from another map. The many query methods
 * (standable, flyable, ledge, stair, passability) turn pixel or tile coordinates into an index y *
 * mWidthTiles + x. Most of them do no bounds checks, so callers must keep coordinates inside the
 * map.
 */
namespace WelveRex
{
	using System;
	using System.Diagnostics;
	using System.Collections.Generic;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	using System.IO;
	using Microsoft.Xna.Framework.Input;
	using System.IO.Compression;

	/// <summary>
	/// Instances come from the name constructor, from Read, or from CloneBlankMap. The
	/// parameterless constructor leaves every field at its default until one of those fills it.
	/// </summary>
	internal class THTileMapGroup
	{
		//-----------------------------------------------------------------------
		// Public Members
		//-----------------------------------------------------------------------
		public string mName;
		/// <summary>
		/// Parsed from mName, without regard to case, in the name constructor and in Read.
		/// Initialize uses it to pick which map textures to load.
		/// </summary>
		private THWorldLayerType mWorldLayerType;
		/// <summary>
		/// The map size in tiles. Every flat index into mCollisionTiles and into each layer's
		/// mTiles is y * mWidthTiles + x, so these two values must match the array lengths.
		/// </summary>
		public int mWidthTiles;
		public int mHeightTiles;
		/// <summary>
		/// The tile set's width in tiles, used by ComputeSourceRect to turn a tile set index into a
		/// column and row on the texture.
		/// </summary>
		public int mTileSetWidthTiles;
		public int mTileSetHeightTiles;
		/// <summary>
		/// One entry per map cell, in row-major order. It holds the flags, collision shape and
		/// properties that every passability and drawing query reads.
		/// </summary>
		public THCollisionTile[] mCollisionTiles;
		/// <summary>
		/// Visual tile ids per render layer. An entry of uint.MaxValue means an empty cell, and the
		/// FLIP_H and FLIP_V bits of an id carry the mirroring.
		/// </summary>
		public Dictionary<THRenderLayer, THTileLayer> mTileLayers;

		//---------------------------------------------------------------------------
		// Private Members
		//---------------------------------------------------------------------------
		private const int MAX_RENDER_QUADS = 493;
		/// <summary>
		/// CPU-side staging array that Draw and DrawCollision fill with four vertices per tile quad
		/// before uploading it to mVertexBuffer.
		/// </summary>
		private VertexPositionColorTexture[] mVertices;
		/// <summary>
		/// Fixed index pattern of six indices per quad, built once in InitializeResources and
		/// uploaded unchanged before every draw.
		/// </summary>
		private short[] mIndices;
		/// <summary>
		/// Sized to the full staging arrays. The buffers are created in InitializeResources and
		/// released in Shutdown.
		/// </summary>
		private DynamicVertexBuffer mVertexBuffer;
		private DynamicIndexBuffer mIndexBuffer;

		/// <summary>
		/// Stay null unless Initialize matches one of its three world layer types.
		/// </summary>
		private Texture2D mMap1_24Texture = null;
		private Texture2D mMap1_48Texture = null;
		private Texture2D mAreas1_48Texture = null;


		//---------------------------------------------------------------------------
		public Dictionary<string, THMapObjectGroup> mObjectGroups = new Dictionary<string, THMapObjectGroup>();
		/// <summary>
		/// Sparse map from a tile index to that tile's line segment in map pixel space. Only tiles
		/// listed in the stream's line assignments, or set through SetLineSegment, have an entry.
		/// </summary>
		public Dictionary<int, THLineSegment> mLineSegmentDictionary = new Dictionary<int, THLineSegment>();

		/// <summary>
		/// Every generic region in creation order, searched by substring in
		/// GetGenericRegionsMatching. The dictionary below gives exact-name lookup.
		/// </summary>
		private List<THGenericRegion> mGenericRegions = new List<THGenericRegion>();
		private Dictionary<string, THGenericRegion> mGenericRegionDictionary = new Dictionary<string, THGenericRegion>();

		/// <summary>
		/// Filled once in Read and shrunk by RemoveApocalypseArm. Callers get the live list from
		/// GetApocalypseArms, not a copy.
		/// </summary>
		private List<THMapObject> mApocalypseArms = new List<THMapObject>();
		/// <summary>
		/// Breach portals collected from both the "Objects" and the "Doors" groups during Read.
		/// </summary>
		private List<THMapObject> mBreachPortals = new List<THMapObject>();

		//---------------------------------------------------------------------------
		private RectangleF mPixelBounds;


		//---------------------------------------------------------------------------
		public THTileMapGroup(string name)
		{
			mName = name;
			// Enum.Parse throws if the name is not a THWorldLayerType member, so the name doubles
			// as the layer type.
			mWorldLayerType = (THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), name, true);
		}

		//---------------------------------------------------------------------------
		public THTileMapGroup() { }

		//---------------------------------------------------------------------------
		internal string GetName() { return mName; }

		//---------------------------------------------------------------------------
		internal void Initialize(ContentManager content)
		{
			// Loads the two map textures that match the world layer type. Any other type leaves
			// both textures null, so callers of the getters must allow for null.
			if (mWorldLayerType == THWorldLayerType.Outside)
			{
				mMap1_24Texture = content.Load<Texture2D>("Art/Textures/UI/Map/Outside1_24");
				mMap1_48Texture = content.Load<Texture2D>("Art/Textures/UI/Map/Outside1_48");
			}
			else if (mWorldLayerType == THWorldLayerType.Inside)
			{
				mMap1_24Texture = content.Load<Texture2D>("Art/Textures/UI/Map/Inside1_24");
				mMap1_48Texture = content.Load<Texture2D>("Art/Textures/UI/Map/Inside1_48");
			}
			else if (mWorldLayerType == THWorldLayerType.Breach)
			{
				mMap1_24Texture = content.Load<Texture2D>("Art/Textures/UI/Map/Breach1_24");
				mMap1_48Texture = content.Load<Texture2D>("Art/Textures/UI/Map/Breach1_48");
			}
		}

		//---------------------------------------------------------------------------
		internal Texture2D GetMap1_24Texture() { return mMap1_24Texture; }

		//---------------------------------------------------------------------------
		internal Texture2D GetMap1_48Texture() { return mMap1_48Texture; }

		//---------------------------------------------------------------------------
		internal Texture2D GetAreas1_48Texture() { return mAreas1_48Texture; }

		//---------------------------------------------------------------------------
		internal THWorldLayerType GetWorldType() { return mWorldLayerType; }

		//---------------------------------------------------------------------------
		protected void InitializeResources()
		{
			// Allocates room for MAX_RENDER_QUADS quads: 493 * 4 = 1972 vertices and 493 * 6 =
			// 2958 indices. The largest vertex number, 1971, fits in a 16-bit index.
			mVertices = new VertexPositionColorTexture[MAX_RENDER_QUADS * 4];
			mIndices = new short[MAX_RENDER_QUADS * 4 + MAX_RENDER_QUADS * 2];

			// vertex is the first vertex of the current quad and index is the write position in
			// mIndices.
			short vertex = 0;
			int index = 0;

			for (int i = 0; i < MAX_RENDER_QUADS; ++i)
			{
				// The six indices form triangles (v, v+1, v+2) and (v+1, v+3, v+2). This assumes
				// each quad's vertices are stored top-left, top-right, bottom-left, bottom-right,
				// which is the order Draw writes them in.
				mIndices[index++] = vertex;
				mIndices[index++] = (short)(vertex + 1);
				mIndices[index++] = (short)(vertex + 2);
				mIndices[index++] = (short)(vertex + 1);
				mIndices[index++] = (short)(vertex + 3);
				mIndices[index++] = (short)(vertex + 2);

				vertex += 4;
			}

			// Both buffers use the full capacity, so any vertex count up to mVertices.Length can
			// be uploaded from offset 0 without resizing.
			mVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, VertexPositionColorTexture.VertexDeclaration, mVertices.Length, BufferUsage.WriteOnly);
			mIndexBuffer = new DynamicIndexBuffer(DalviLin.mGame.GraphicsDevice, IndexElementSize.SixteenBits, (int)mIndices.Length, BufferUsage.WriteOnly);
		}

		//---------------------------------------------------------------------------
		public virtual void Write(BinaryWriter output)
		{
			// DEPRECATED
		}

		public void Read(BinaryReader input)
		{
			// The stream layout is read in this order: name, map and tile set sizes, collision
			// rows, tile layers, object groups, a properties table with tile assignments, and a
			// line segment table with tile assignments. Each section depends on what was read
			// before it.
			mName = (string)input.ReadString();
			mWorldLayerType = (THWorldLayerType)Enum.Parse(typeof(THWorldLayerType), mName, true);
			mWidthTiles = input.ReadInt32();
			mHeightTiles = input.ReadInt32();
			mTileSetWidthTiles = input.ReadInt32();
			mTileSetHeightTiles = input.ReadInt32();
			// Pixel bounds assume 16-pixel tiles, starting at the origin. Contains(Vector2) tests
			// against this rectangle.
			mPixelBounds = new RectangleF(0.0f, 0.0f, mWidthTiles * 16, mHeightTiles * 16);

			Stopwatch timer = new Stopwatch();
			timer.Start();

			mCollisionTiles = new THCollisionTile[mWidthTiles * mHeightTiles];

			// One row is read at a time: mWidthTiles 32-bit flag values, held first as raw bytes
			// and then reinterpreted as uints.
			uint[] buffer32 = new uint[mWidthTiles];
			Int32 bufferSizeBytes = mWidthTiles * sizeof(uint);
			byte[] buffer8 = new byte[bufferSizeBytes];

			int actualIndex = 0;
			for (int y = 0; y < mHeightTiles; ++y)
			{
				// Each row takes mWidthTiles * 4 bytes. For a 100-tile-wide map that is 400 bytes
				// per row.
				input.Read(buffer8, 0, bufferSizeBytes);

				// Buffer.BlockCopy copies the raw bytes into the uint array, so each group of four
				// bytes becomes one flag value in the machine's byte order.
				Buffer.BlockCopy(buffer8, 0, buffer32, 0, bufferSizeBytes);

				for (int x = 0; x < mWidthTiles; ++x)
				{
					// Only mFlags is set from the stream here. Properties are attached later by
					// index.
					mCollisionTiles[actualIndex].mFlags = (THTileFlags)buffer32[x];
					actualIndex++;
				}
			}

			timer.Stop();

			THDebug.Print(THLogPriority.DEBUG, "Read " + mCollisionTiles.Length + " collision tiles in " + timer.ElapsedMilliseconds + " ms");

			timer.Restart();

			//---------------------------------------------------------------------------
			// Load the tile layers
			Int32 numTileLayers = input.ReadInt32();
			// Each layer reads its own data given the map size, so its tile array lines up with
			// the collision grid.
			mTileLayers = new Dictionary<THRenderLayer, THTileLayer>();

			for (int i = 0; i < numTileLayers; ++i)
			{
				THTileLayer layer = new THTileLayer();
				layer.Read(input, mWidthTiles, mHeightTiles);
				// Layers are keyed by their render layer. If two layers in the stream share one,
				// the later one replaces the earlier.
				mTileLayers[layer.mRenderLayer] = layer;
			}

			timer.Stop();

			THDebug.Print(THLogPriority.DEBUG, "Tile layers read in " + timer.ElapsedMilliseconds + " ms");

			timer.Restart();

			//---------------------------------------------------------------------------
			// Load the object groups
			Int32 numObjectGroups = input.ReadInt32();

			// Groups are stored under their own names. A repeated name keeps only the last group
			// read.
			for (int i = 0; i < numObjectGroups; ++i)
			{
				THMapObjectGroup group = new THMapObjectGroup();
				group.Read(input);
				mObjectGroups[group.GetName()] = group;
			}

			// Pull out the filtered arrays of special case objects so we don't have to filter them every time
			THMapObjectGroup mainObjectGroup = GetObjectGroup("Objects");
			// Only the group named "Objects" is scanned here. If it is absent, the arm, portal and
			// region lists stay empty apart from portals found in "Doors".
			if (mainObjectGroup != null)
			{
				List<THMapObject> objects = mainObjectGroup.GetObjects();

				if (objects != null)
				{
					foreach (THMapObject mapObject in objects)
					{
						THMapObjectType type = mapObject.GetMapObjectType();

						if (type == THMapObjectType.ApocalypseUrn)
						{
							// An urn is tracked only if the current save has not acquired an item
							// with the urn's name and the object has a TrackOnCompass property.
							// The list therefore depends on the save that is loaded when Read
							// runs.
							if (!DalviLin.mGame.GetCurrentSave().IsItemAcquired(mapObject.mName) && mapObject.GetProperty("TrackOnCompass") != null)
							{
								mApocalypseArms.Add(mapObject);
							}
						}
						else if (type == THMapObjectType.BreachPortal)
						{
							// Portals from this group come before those added from "Doors" below.
							mBreachPortals.Add(mapObject);
						}
						else if (type == THMapObjectType.GenericRegion)
						{
							// Create generic regions which can be used for camera boundaries as well as many other things
							RectangleF bounds = mapObject.GetBounds();

							THGenericRegion region = new THGenericRegion(mapObject, bounds);
							mGenericRegions.Add(region);
							// Regions with a repeated name stay in the list, but the dictionary
							// keeps only the last one.
							mGenericRegionDictionary[mapObject.mName] = region;
						}
					}
				}
			}

			THDebug.Print(THLogPriority.DEBUG, "Map object groups read in " + timer.ElapsedMilliseconds + " ms");

			timer.Restart();

			// Mostly for breach portal doors
			THMapObjectGroup doorObjectGroup = GetObjectGroup("Doors");
			// This second scan adds only breach portals, because other object types in the "Doors"
			// group are handled elsewhere.
			if (doorObjectGroup != null)
			{
				List<THMapObject> objects = doorObjectGroup.GetObjects();

				if (objects != null)
				{
					foreach (THMapObject mapObject in objects)
					{
						THMapObjectType type = mapObject.GetMapObjectType();

						if (type == THMapObjectType.BreachPortal)
						{
							mBreachPortals.Add(mapObject);
						}
					}
				}
			}

			THDebug.Print(THLogPriority.DEBUG, "Doors groups read in " + timer.ElapsedMilliseconds + " ms");

			timer.Restart();

			List<THProperties> propertiesList = new List<THProperties>();
			// The properties table is shared. Many tiles can point at the same THProperties
			// instance by table index.
			Int32 numProperties = input.ReadInt32();
			for (int i = 0; i < numProperties; ++i)
			{
				THProperties properties = new THProperties();
				properties.Read(input);
				propertiesList.Add(properties);
			}

			THDebug.Print(THLogPriority.DEBUG, "Tile properties read in " + timer.ElapsedMilliseconds + " ms");

			timer.Restart();

			// Each assignment is a pair of tile index and table index. An index outside the grid
			// or the table throws.
			Int32 numCollisionTilesWithProperties = input.ReadInt32();
			for (int i = 0; i < numCollisionTilesWithProperties; ++i)
			{
				Int32 index = input.ReadInt32();
				Int32 propIndex = input.ReadInt32();
				// The same table entry may be given to many tiles, so changing one tile's
				// properties object can affect the others that share it.
				THProperties properties = propertiesList[propIndex];
				SetProperties(index, properties);
			}

			THDebug.Print(THLogPriority.DEBUG, "Tile properties assigned to " + numCollisionTilesWithProperties + " collision tiles in " + timer.ElapsedMilliseconds + " ms");

			timer.Restart();

			List<THLineSegment> lineSegmentList = new List<THLineSegment>();
			// Segments are stored relative to their own tile. The assignment loop below moves them
			// into map pixel space.
			Int32 numLineSegmentIndices = input.ReadInt32();
			for (int i = 0; i < numLineSegmentIndices; ++i)
			{
				THLineSegment lineSegment = new THLineSegment();
				lineSegment.Read(input);
				lineSegmentList.Add(lineSegment);
			}

			Int32 numCollisionTilesWithLines = input.ReadInt32();
			for (int i = 0; i < numCollisionTilesWithLines; ++i)
			{
				// Compute the bounds from the index to avoid data redundancy
				Int32 index = input.ReadInt32();
				Int32 lineIndex = input.ReadInt32();
				THLineSegment lineSegment = lineSegmentList[lineIndex];

				// Example on a 50-tile-wide map: index 123 gives tileX 23 and tileY 2, so both
				// endpoints move by (368, 32) pixels.
				int tileX = index % mWidthTiles;
				int tileY = index / mWidthTiles;

				lineSegment.mPoint1.X += tileX * 16;
				lineSegment.mPoint1.Y += tileY * 16;
				lineSegment.mPoint2.X += tileX * 16;
				lineSegment.mPoint2.Y += tileY * 16;

				// The segment is stored under the tile index, which is how GetLineSegment and the
				// collision drawing find it later.
				SetLineSegment(index, lineSegment);
			}

			THDebug.Print(THLogPriority.DEBUG, "Assigned " + numLineSegmentIndices + " line segments to " + numCollisionTilesWithLines + " collision tiles in " + timer.ElapsedMilliseconds + " ms");

			// The GPU buffers are created only after the map is fully loaded, so Draw cannot be
			// called on an instance that was never read or cloned.
			InitializeResources();
		}

		//---------------------------------------------------------------------------
		private void VertexBufferContentLost(object sender, System.EventArgs e)
		{
			int count = MAX_RENDER_QUADS * 4;
			mVertexBuffer.SetData(0, mVertices, 0, count, VertexPositionColorTexture.VertexDeclaration.VertexStride);
		}

		//---------------------------------------------------------------------------
		private void IndexBufferContentLost(object sender, System.EventArgs e)
		{
			mIndexBuffer.SetData(mIndices);
		}

		//---------------------------------------------------------------------------
		internal void Shutdown()
		{
			// Disposes the index and vertex buffers and drops the collision grid. Any later query
			// or draw on this instance would then reach null arrays.
			if (!mIndexBuffer.IsDisposed)
			{
				mIndexBuffer.Dispose();
				mIndexBuffer = null;
			}
			if (!mVertexBuffer.IsDisposed)
			{
				mVertexBuffer.Dispose();
				mVertexBuffer = null;
			}

			mCollisionTiles = null;
		}

		//---------------------------------------------------------------------------
		// This returns a blank collision grid according to the desired dimensions
		public THTileMapGroup CloneBlankMap(Rectangle boundsTiles)
		{
			// Only mWidthTiles, mHeightTiles, the tile set size, the collision grid, one FG layer
			// and the GPU buffers are set. The name, world type, pixel bounds, objects and line
			// segments stay at their defaults.
			THTileMapGroup blankMap = new THTileMapGroup();

			// Only the rectangle's width and height are used. Its X and Y have no effect on the
			// blank map.
			blankMap.mWidthTiles = boundsTiles.Width;
			blankMap.mHeightTiles = boundsTiles.Height;
			blankMap.mTileSetWidthTiles = this.mTileSetWidthTiles;
			blankMap.mTileSetHeightTiles = this.mTileSetHeightTiles;
			blankMap.mCollisionTiles = new THCollisionTile[blankMap.mWidthTiles * blankMap.mHeightTiles];
			THCollisionTile[] collisionTiles = blankMap.mCollisionTiles;

			// Create a tile layer on the front
			blankMap.mTileLayers = new Dictionary<THRenderLayer, THTileLayer>();
			// The clone has just the FG layer. CopyTiles and CopyTileVisuals return early for any
			// other render layer.
			blankMap.mTileLayers[THRenderLayer.FG] = new THTileLayer(blankMap.mWidthTiles * blankMap.mHeightTiles);
			uint[] tiles = blankMap.mTileLayers[THRenderLayer.FG].mTiles;

			for (int y = 0; y < blankMap.mHeightTiles; ++y)
			{
				for (int x = 0; x < blankMap.mWidthTiles; ++x)
				{
					int actualIndex = y * blankMap.mWidthTiles + x;
					collisionTiles[actualIndex].SetPassable(false);
					collisionTiles[actualIndex].CollisionShape = THTileCollisionShape.SQUARE;
					// uint.MaxValue marks an empty visual cell, so the blank map draws nothing
					// until tiles are copied in, while every cell still collides as a solid
					// square.
					tiles[actualIndex] = uint.MaxValue;
				}
			}

			// The clone needs its own buffers because the draw methods stage vertices in
			// per-instance arrays.
			blankMap.InitializeResources();

			return blankMap;
		}

		//---------------------------------------------------------------------------
		internal void GetTileRangeExclusive(RectangleF worldBounds, out int leftTile, out int rightTile, out int topTile, out int bottomTile)
		{
			// Converts pixel bounds to the tiles they cover, excluding a tile the box only touches
			// on its right or bottom edge. Example with 16-pixel tiles: X 16 and width 16 give
			// Right 32, and (32 - 1) / 16 = 1, so only tile 1 is covered.
			leftTile = (int)Math.Floor(worldBounds.X) / THConstants.TILE_WIDTH_PIXELS;
			rightTile = ((int)Math.Ceiling(worldBounds.Right) - 1) / THConstants.TILE_WIDTH_PIXELS;
			topTile = (int)Math.Floor(worldBounds.Y) / THConstants.TILE_HEIGHT_PIXELS;
			bottomTile = ((int)Math.Ceiling(worldBounds.Bottom) - 1) / THConstants.TILE_HEIGHT_PIXELS;

			// THUtil.ClampTile is given the map's valid range 0..width-1 or 0..height-1, so
			// out-of-map bounds map onto edge tiles rather than past the arrays.
			leftTile = THUtil.ClampTile(leftTile, 0, mWidthTiles - 1);
			rightTile = THUtil.ClampTile(rightTile, 0, mWidthTiles - 1);
			topTile = THUtil.ClampTile(topTile, 0, mHeightTiles - 1);
			bottomTile = THUtil.ClampTile(bottomTile, 0, mHeightTiles - 1);
		}

		//---------------------------------------------------------------------------
		internal void GetTileRangeInclusive(RectangleF worldBounds, out int leftTile, out int rightTile, out int topTile, out int bottomTile)
		{
			leftTile = (int)Math.Floor(worldBounds.X) / THConstants.TILE_WIDTH_PIXELS;
			// Same as the exclusive form but without the minus one, so a box ending exactly on a
			// tile edge also takes the next tile. With 16-pixel tiles, Right 32 gives 32 / 16 = 2,
			// so it covers tiles 1 and 2.
			rightTile = (int)Math.Ceiling(worldBounds.Right) / THConstants.TILE_WIDTH_PIXELS;
			topTile = (int)Math.Floor(worldBounds.Y) / THConstants.TILE_HEIGHT_PIXELS;
			bottomTile = (int)Math.Ceiling(worldBounds.Bottom) / THConstants.TILE_HEIGHT_PIXELS;

			leftTile = THUtil.ClampTile(leftTile, 0, mWidthTiles - 1);
			rightTile = THUtil.ClampTile(rightTile, 0, mWidthTiles - 1);
			topTile = THUtil.ClampTile(topTile, 0, mHeightTiles - 1);
			bottomTile = THUtil.ClampTile(bottomTile, 0, mHeightTiles - 1);
		}

		//---------------------------------------------------------------------------
		internal void GetTileRangeInclusiveY(RectangleF worldBounds, out int leftTile, out int rightTile, out int topTile, out int bottomTile)
		{
			leftTile = (int)Math.Floor(worldBounds.X) / THConstants.TILE_WIDTH_PIXELS;
			// Mixed form: exclusive on the right edge and inclusive on the bottom edge, so the
			// tile just under a box that ends on a tile boundary is included.
			rightTile = ((int)Math.Ceiling(worldBounds.Right) - 1) / THConstants.TILE_WIDTH_PIXELS;
			topTile = (int)Math.Floor(worldBounds.Y) / THConstants.TILE_HEIGHT_PIXELS;
			bottomTile = (int)Math.Ceiling(worldBounds.Bottom) / THConstants.TILE_HEIGHT_PIXELS;

			leftTile = THUtil.ClampTile(leftTile, 0, mWidthTiles - 1);
			rightTile = THUtil.ClampTile(rightTile, 0, mWidthTiles - 1);
			topTile = THUtil.ClampTile(topTile, 0, mHeightTiles - 1);
			bottomTile = THUtil.ClampTile(bottomTile, 0, mHeightTiles - 1);
		}

		//---------------------------------------------------------------------------
		internal void CopyTiles(THTileMapGroup other,
								THRenderLayer renderLayer,
								Rectangle sourceBounds,
								Point destPos)
		{
			// Copies both the visual tile id and the whole collision tile, properties included,
			// cell by cell. Neither rectangle is checked, so the source must have this layer and
			// both rectangles must lie inside their maps.
			if (!mTileLayers.ContainsKey(renderLayer))
				return;

			THCollisionTile[] otherCollisionTiles = other.GetCollisionTiles();
			uint[] thisTiles = mTileLayers[renderLayer].mTiles;
			uint[] otherTiles = other.GetTileLayer(renderLayer).mTiles;

			int repeatY = sourceBounds.Height;
			int repeatX = sourceBounds.Width;

			for (int y = 0; y < repeatY; ++y)
			{
				int sourceX = sourceBounds.X;
				// The source index uses the other map's width and the destination index uses this
				// map's width, so maps of different widths can exchange a rectangle of tiles.
				int sourceIndex = (sourceBounds.Y + y) * other.mWidthTiles + sourceX;

				int destX = destPos.X;
				int destIndex = (destPos.Y + y) * mWidthTiles + destX;

				for (int x = 0; x < repeatX; ++x)
				{
					thisTiles[destIndex] = otherTiles[sourceIndex];
					// The whole collision entry is replaced, so flags, shape and properties all
					// follow the copied tile.
					mCollisionTiles[destIndex] = otherCollisionTiles[sourceIndex];

					destX++;
					destIndex++;
					sourceIndex++;
				}
			}
		}

		//---------------------------------------------------------------------------
		// This operates on the entire map, filtering on collision flags
		internal void CopyTileVisuals(THTileMapGroup other,
									  THRenderLayer renderLayer,
									  Rectangle sourceBounds,
									  Point destPos)
		{
			// Unlike CopyTiles, this changes only visuals, and only on cells whose passability
			// already matches. Collision shape and passability here are left unchanged.
			if (!mTileLayers.ContainsKey(renderLayer))
				return;

			THCollisionTile[] otherCollisionTiles = other.GetCollisionTiles();
			uint[] thisTiles = mTileLayers[renderLayer].mTiles;
			uint[] otherTiles = other.GetTileLayer(renderLayer).mTiles;

			int repeatY = sourceBounds.Height;
			int repeatX = sourceBounds.Width;

			for (int y = 0; y < repeatY; ++y)
			{
				int sourceX = sourceBounds.X;
				int sourceIndex = (sourceBounds.Y + y) * other.mWidthTiles + sourceX;

				int destX = destPos.X;
				int destIndex = (destPos.Y + y) * mWidthTiles + destX;

				for (int x = 0; x < repeatX; ++x)
				{
					// A solid cell never takes the look of an open one or the reverse, so what is
					// drawn stays in line with the existing physics.
					if (mCollisionTiles[destIndex].GetPassable() == otherCollisionTiles[sourceIndex].GetPassable())
					{
						thisTiles[destIndex] = otherTiles[sourceIndex];
						mCollisionTiles[destIndex].SetFlipH(otherCollisionTiles[sourceIndex].GetFlipH());
						mCollisionTiles[destIndex].SetFlipV(otherCollisionTiles[sourceIndex].GetFlipV());

						// Only override on "switch" tiles, otherwise the physics become inconsistent
						if (otherCollisionTiles[sourceIndex].GetDamageable())
						{
							// Alternate render makes Draw skip this FG tile, so it is left for
							// whichever path renders alternate tiles.
							mCollisionTiles[destIndex].SetDamageable(true);
							mCollisionTiles[destIndex].SetAlternateRender(true);
							// The source tile's properties are attached to the destination cell,
							// by reference when THProperties is a class.
							SetProperties(destIndex, other.GetProperties(sourceIndex));
						}
					}

					destX++;
					destIndex++;
					sourceIndex++;
				}
			}
		}

		//---------------------------------------------------------------------------
		internal void ApplyTileDelegate(THTileMapGroup tileMapGroup, Rectangle bounds, THTileDelegate functor)
		{
			// Walks the rectangle row by row, with Right and Bottom exclusive. Each cell's index
			// in this map's grid goes to the functor together with the given group and this map's
			// collision array.
			for (int y = bounds.Top; y < bounds.Bottom; ++y)
			{
				for (int x = bounds.Left; x < bounds.Right; ++x)
				{
					int destIndex = y * mWidthTiles + x;
					// The functor receives this map's collision array even when tileMapGroup is
					// another map, so edits always land on this instance's grid.
					functor(tileMapGroup, mCollisionTiles, destIndex);
				}
			}
		}

		//---------------------------------------------------------------------------
		internal void ClearSolidTiles(Rectangle bounds)
		{
			// Each of these wrappers builds a functor object per call and runs it over the
			// rectangle through ApplyTileDelegate.
			ApplyTileDelegate(this, bounds, new THClearSolidTilesFunctor().Apply);
		}

		//---------------------------------------------------------------------------
		internal void SetFlags(Rectangle bounds, THTileFlags flags)
		{
			ApplyTileDelegate(this, bounds, new THSetFlagsFunctor(flags).Apply);
		}

		//---------------------------------------------------------------------------
		internal void UnSetFlags(Rectangle bounds, THTileFlags flags)
		{
			ApplyTileDelegate(this, bounds, new THUnSetFlagsFunctor(flags).Apply);
		}

		//---------------------------------------------------------------------------
		internal void SetCollisionShape(Rectangle bounds, THTileCollisionShape shape)
		{
			ApplyTileDelegate(this, bounds, new THSetCollisionShapeFunctor(shape).Apply);
		}

		//---------------------------------------------------------------------------
		internal void AddProperties(Rectangle bounds, THProperties properties)
		{
			ApplyTileDelegate(this, bounds, new THSetPropertiesFunctor(properties).Apply);
		}

		//---------------------------------------------------------------------------
		internal void AddObjectGroup(string name, THMapObjectGroup group)
		{
			// Adding under an existing name replaces that group. The cached arm, portal and region
			// lists built in Read are not refreshed.
			mObjectGroups[name] = group;
		}

		//---------------------------------------------------------------------------
		// If not found, returns null
		public THMapObjectGroup GetObjectGroup(string name)
		{
			// Returns null rather than throwing when no group of that name was read or added.
			if (mObjectGroups.ContainsKey(name))
			{
				return mObjectGroups[name];
			}
			return null;
		}

		//---------------------------------------------------------------------------
		// Only matches on the corner
		public List<THMapObject> GetObjectsInBounds(string groupName, Rectangle pixelBounds)
		{
			// Returns a new list each call, empty when the group is missing or has no objects.
			List<THMapObject> result = new List<THMapObject>();

			THMapObjectGroup group = GetObjectGroup(groupName);

			if (group != null)
			{
				List<THMapObject> objects = group.GetObjects();

				if (objects != null)
				{
					RectangleF pixelBounds2 = pixelBounds;
					pixelBounds2.Offset(0.0f, 1.0f); // account for unusual bottom boundary rules for tile maps

					foreach (THMapObject mapObject in objects)
					{
						// Only the object's top-left location is tested, so an object that
						// overlaps the area but whose corner lies outside is left out.
						if (pixelBounds2.Contains(mapObject.GetBounds().Location))
						{
							result.Add(mapObject);
						}
					}
				}
			}

			return result;
		}

		//---------------------------------------------------------------------------
		public List<THMapObject> GetObjectsIntersectingBounds(string groupName, Rectangle pixelBounds)
		{
			List<THMapObject> result = new List<THMapObject>();

			THMapObjectGroup group = GetObjectGroup(groupName);

			if (group != null)
			{
				List<THMapObject> objects = group.GetObjects();

				if (objects != null)
				{
					RectangleF pixelBounds2 = pixelBounds;
					pixelBounds2.Offset(0.0f, 1.0f); // account for unusual bottom boundary rules for tile maps

					foreach (THMapObject mapObject in objects)
					{
						// Any overlap with the shifted area counts here, unlike
						// GetObjectsInBounds, which needs the object's corner inside.
						if (pixelBounds2.Intersects(mapObject.GetBounds()))
						{
							result.Add(mapObject);
						}
					}
				}
			}

			return result;
		}

		//---------------------------------------------------------------------------
		public List<THGenericRegion> GetGenericRegionsMatching(string name)
		{
			List<THGenericRegion> result = new List<THGenericRegion>();

			for (int i = 0; i < mGenericRegions.Count; ++i)
			{
				// string.Contains is an ordinal, case-sensitive substring test, so "Cam" matches
				// "CamRoom" but not "camRoom".
				if (mGenericRegions[i].GetMapObject().mName.Contains(name))
				{
					result.Add(mGenericRegions[i]);
				}
			}

			return result;
		}

		//---------------------------------------------------------------------------
		public THGenericRegion GetGenericRegion(string name)
		{
			// Exact-name lookup that returns null on a miss. With repeated names it returns the
			// region read last.
			if (mGenericRegionDictionary.ContainsKey(name))
			{
				return mGenericRegionDictionary[name];
			}
			return null;
		}

		//---------------------------------------------------------------------------
		internal List<THMapObject> GetApocalypseArms() { return mApocalypseArms; }

		//---------------------------------------------------------------------------
		internal void RemoveApocalypseArm(THMapObject arm)
		{
			// Removes the first entry equal to arm. Removing an arm that is not in the list does
			// nothing.
			mApocalypseArms.Remove(arm);
		}

		//---------------------------------------------------------------------------
		internal void RemoveApocalypseArm(string name)
		{
			// Removes only the first arm with this name and then stops.
			for (int i = 0; i < mApocalypseArms.Count; ++i)
			{
				if (mApocalypseArms[i].mName == name)
				{
					mApocalypseArms.Remove(mApocalypseArms[i]);
					return;
				}
			}
		}

		//---------------------------------------------------------------------------
		internal List<THMapObject> GetBreachPortals() { return mBreachPortals; }

		//---------------------------------------------------------------------------
		internal THCollisionTile[] GetCollisionTiles() { return mCollisionTiles; }

		//---------------------------------------------------------------------------
		internal THTileLayer GetTileLayer(THRenderLayer layer)
		{
			if (mTileLayers.ContainsKey(layer))
			{
				return mTileLayers[layer];
			}

			return null;
		}

		//---------------------------------------------------------------------------
		internal bool ContainsIndex(int index)
		{
			// Valid indices run from 0 to width * height - 1. Index 0 counts as inside.
			return (index >= 0 && index < mCollisionTiles.Length);
		}

		//---------------------------------------------------------------------------
		internal int GetTilesLength()
		{
			return mWidthTiles * mHeightTiles;
		}

		//---------------------------------------------------------------------------
		internal bool Contains(int x, int y)
		{
			// Tile-coordinate test against the grid. Pixel coordinates must be divided by the tile
			// size first.
			if (x >= 0 && x < mWidthTiles && y >= 0 && y < mHeightTiles)
				return true;

			return false;
		}

		//---------------------------------------------------------------------------
		internal bool Contains(Vector2 point)
		{
			// Pixel-space test against the rectangle set in Read.
			return mPixelBounds.Contains(point);
		}

		//---------------------------------------------------------------------------
		public Point GetTileCoords(int index)
		{
			// Inverse of GetTileIndex. Example on a 40-wide map: index 85 gives (5, 2).
			return new Point(index % mWidthTiles, index / mWidthTiles);
		}

		//---------------------------------------------------------------------------
		public int GetTileIndex(int x, int y)
		{
			return y * mWidthTiles + x;
		}

		//---------------------------------------------------------------------------
		public int GetTileIndexAtPixel(float pixelX, float pixelY)
		{
			// Floors to whole pixels before the integer divide. A small negative pixel such as -5
			// becomes tile 0, because -5 / 16 truncates to 0.
			int tileX = (int)Math.Floor(pixelX) / THConstants.TILE_WIDTH_PIXELS;
			int tileY = (int)Math.Floor(pixelY) / THConstants.TILE_HEIGHT_PIXELS;

			// Clamp the tile to this map
			tileX = THUtil.ClampTile(tileX, 0, mWidthTiles - 1);
			tileY = THUtil.ClampTile(tileY, 0, mHeightTiles - 1);
			// Because both axes are clamped, this always returns a valid index, even for pixels
			// outside the map.
			return tileY * mWidthTiles + tileX;
		}

		//---------------------------------------------------------------------------
		public bool GetFlipH(int index)
		{
			return mCollisionTiles[index].GetFlipH();
		}

		//---------------------------------------------------------------------------
		public bool GetFlipV(int index)
		{
			return mCollisionTiles[index].GetFlipV();
		}

		//---------------------------------------------------------------------------
		internal void SetDamageable(int index, bool onoff)
		{
			mCollisionTiles[index].SetDamageable(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetDamageable(int index)
		{
			return mCollisionTiles[index].GetDamageable();
		}

		//---------------------------------------------------------------------------
		public bool GetDamageableBy(int index, uint flags)
		{
			return mCollisionTiles[index].GetDamageableBy(flags);
		}

		//---------------------------------------------------------------------------
		public bool GetChainDestructs(int index)
		{
			return mCollisionTiles[index].GetChainDestructs();
		}

		//---------------------------------------------------------------------------
		public bool GetDamageableFringe(int index)
		{
			return mCollisionTiles[index].GetDamageableFringe();
		}

		//---------------------------------------------------------------------------
		internal void SetHandlesDamageAsNPC(int index, bool onoff)
		{
			mCollisionTiles[index].SetHandlesDamageAsNPC(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetHandlesDamageAsNPC(int index)
		{
			return mCollisionTiles[index].GetHandlesDamageAsNPC();
		}

		//---------------------------------------------------------------------------
		internal void SetCastsShadows(int index, bool onoff)
		{
			mCollisionTiles[index].SetCastsShadows(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetCastsShadows(int index)
		{
			return mCollisionTiles[index].GetCastsShadows();
		}

		//---------------------------------------------------------------------------
		internal void SetIsField(int index, bool onoff)
		{
			mCollisionTiles[index].SetIsField(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetIsField(int index)
		{
			return mCollisionTiles[index].GetIsField();
		}

		//---------------------------------------------------------------------------
		internal void SetIsSurface(int index, bool onoff)
		{
			mCollisionTiles[index].SetIsSurface(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetIsSurface(int index)
		{
			return mCollisionTiles[index].GetIsSurface();
		}

		//---------------------------------------------------------------------------
		internal void SetGlitchable(int index, bool onoff)
		{
			mCollisionTiles[index].SetGlitchable(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetGlitchable(int index)
		{
			return mCollisionTiles[index].GetGlitchable();
		}

		//---------------------------------------------------------------------------
		internal void SetUseAlternateRender(int index, bool onoff)
		{
			mCollisionTiles[index].SetAlternateRender(onoff);
		}

		//---------------------------------------------------------------------------
		internal THTileFlags GetTileFlags(int index)
		{
			return mCollisionTiles[index].mFlags;
		}

		//---------------------------------------------------------------------------
		internal THTileCollisionShape GetCollisionShape(int index)
		{
			return mCollisionTiles[index].CollisionShape;
		}

		//---------------------------------------------------------------------------
		internal THTileCollisionShape GetCollisionShape(int x, int y)
		{
			int actualIndex = y * mWidthTiles + x;

			return mCollisionTiles[actualIndex].CollisionShape;
		}

		//---------------------------------------------------------------------------
		internal THTileCollisionShape GetCollisionShape(float pixelX, float pixelY)
		{
			// Dividing before flooring sends negative pixels to negative tiles, and nothing is
			// clamped, so the caller must pass a point inside the map.
			int x = (int)Math.Floor(pixelX / THConstants.TILE_WIDTH_PIXELS);
			int y = (int)Math.Floor(pixelY / THConstants.TILE_HEIGHT_PIXELS);

			return GetCollisionShape(x, y);
		}

		//---------------------------------------------------------------------------
		internal void SetLineSegment(int index, THLineSegment lineSegment)
		{
			// Replaces any segment already stored for this index.
			mLineSegmentDictionary[index] = lineSegment;
		}

		//---------------------------------------------------------------------------
		internal THLineSegment GetLineSegment(int x, int y)
		{
			int actualIndex = y * mWidthTiles + x;

			return GetLineSegment(actualIndex);
		}

		//---------------------------------------------------------------------------
		internal THLineSegment GetLineSegment(int index)
		{
			if (mLineSegmentDictionary.ContainsKey(index))
			{
				return mLineSegmentDictionary[index];
			}

			// Returns the default THLineSegment when the tile has no segment, so callers cannot
			// tell a missing entry from a default-valued one.
			return default(THLineSegment);
		}

		//---------------------------------------------------------------------------
		internal void SetProperties(int index, THProperties properties)
		{
			// The properties object is attached to the cell by assignment. Later changes to a
			// shared instance appear on every tile that holds it.
			mCollisionTiles[index].SetProperties(properties);
		}

		//---------------------------------------------------------------------------
		public THProperties GetProperties(int index)
		{
			return mCollisionTiles[index].GetProperties();
		}

		//---------------------------------------------------------------------------
		internal bool GetStandable(int tileX, int tileY, Rectangle charTileBounds)
		{
			// Tests whether a character can stand with its feet on tile (tileX, tileY). That tile
			// must be solid, the tile above must be open or a platform, and the character's tile
			// box, placed relative to the tile, must be free apart from gentle sloped lines.
			int index = tileY * mWidthTiles + tileX;

			if (!mCollisionTiles[index].GetPassable())
			{
				// Moves to the tile directly above, which is assumed to exist. A tileY of 0 would
				// step before the grid.
				index -= mWidthTiles;

				if (!mCollisionTiles[index].GetPassableOrPlatform())
					return false;

				// charTileBounds is a copy passed by value, so moving it to the standing tile does
				// not change the caller's rectangle.
				charTileBounds.X += tileX;
				charTileBounds.Y += tileY;

				int left = charTileBounds.Left;
				int right = charTileBounds.Right;
				int top = charTileBounds.Top;
				int bottom = charTileBounds.Bottom;

				// Rows run upward from bottom - 1, while columns run left to Right inclusive.
				// Example: bounds (0, -2, 1, 2) at tile (5, 10) check rows 9 and 8 in columns 5
				// and 6.
				for (int y = bottom - 1; y >= top; --y)
				{
					for (int x = left; x <= right; ++x)
					{
						index = y * mWidthTiles + x;

						if (!mCollisionTiles[index].GetPassableOrPlatform())
						{
							// A LINE_FILLED tile is allowed inside the body only when the absolute
							// value of its slope is at most 1. A slope of 1.5 rejects the spot,
							// and 0.5 keeps it.
							if (mCollisionTiles[index].CollisionShape == THTileCollisionShape.LINE_FILLED)
							{
								// Make sure that the line is not too steep because we don't have standing animations for super steep lines
								if (Math.Abs(GetLineSegment(index).GetSlope()) > 1.0f)
									return false;
							}
							else
							{
								return false;
							}
						}
					}
				}

				return true;
			}

			return false;
		}

		//---------------------------------------------------------------------------
		// Note: This requires bounds be in pixel space
		internal bool GetStandable(Vector2 position, RectangleF charBounds)
		{
			// Make sure we have room for the character bounds
			charBounds.Offset(position);

			// Find the tile to start with
			int tileX = (int)position.X / THConstants.TILE_WIDTH_PIXELS;
			int tileY = (int)position.Y / THConstants.TILE_HEIGHT_PIXELS;

			// The pixel position is truncated to a tile and no bounds check is made, so the
			// position must lie inside the map and below its first row.
			int index = tileY * mWidthTiles + tileX;

			// We are only "off"... platforms are still solid at 0,0
			if (!mCollisionTiles[index].GetPassable())
			{
				index -= mWidthTiles;

				if (!mCollisionTiles[index].GetPassableOrPlatform())
					return false;

				int left, right, top, bottom;
				// The inclusive range also takes tiles the offset bounds only touch on their right
				// or bottom edge, and the row loop below then starts one row above the bottom.
				GetTileRangeInclusive(charBounds, out left, out right, out top, out bottom);

				// Same acceptance rule as the tile-based overload, scanning from the lowest row
				// upward.
				for (int y = bottom - 1; y >= top; --y)
				{
					for (int x = left; x <= right; ++x)
					{
						index = y * mWidthTiles + x;

						if (!mCollisionTiles[index].GetPassableOrPlatform())
						{
							if (mCollisionTiles[index].CollisionShape == THTileCollisionShape.LINE_FILLED)
							{
								// Make sure that the line is not too steep because we don't have standing animations for super steep lines
								if (Math.Abs(GetLineSegment(index).GetSlope()) > 1.0f)
									return false;
							}
							else
							{
								return false;
							}
						}
					}
				}

				return true;
			}

			return false;
		}

		//---------------------------------------------------------------------------
		internal bool GetFlyable(int tileX, int tileY, Rectangle charTileBounds)
		{
			// Flying needs the start tile and every tile in the character's tile box, rows and
			// columns both inclusive, to be open or platform. No solid floor is required.
			int index = tileY * mWidthTiles + tileX;

			if (!mCollisionTiles[index].GetPassableOrPlatform())
				return false;

			charTileBounds.X += tileX;
			charTileBounds.Y += tileY;

			int left = charTileBounds.Left;
			int right = charTileBounds.Right;
			int top = charTileBounds.Top;
			int bottom = charTileBounds.Bottom;

			// Unlike GetStandable, this loop includes the bottom row, so a box of height 2 at row
			// 10 checks rows 10 through 12.
			for (int y = top; y <= bottom; ++y)
			{
				for (int x = left; x <= right; ++x)
				{
					index = y * mWidthTiles + x;

					if (!mCollisionTiles[index].GetPassableOrPlatform())
						return false;
				}
			}

			return true;
		}

		//---------------------------------------------------------------------------
		internal bool GetFlyable(Vector2 position, RectangleF charBounds)
		{
			// Make sure we have room for the character bounds
			charBounds.Offset(position);

			// Find the tile to start with
			int tileX = (int)position.X / THConstants.TILE_WIDTH_PIXELS;
			int tileY = (int)position.Y / THConstants.TILE_HEIGHT_PIXELS;

			// The start tile comes from truncating the pixel position. It is not clamped, so the
			// position must be inside the map.
			int index = tileY * mWidthTiles + tileX;

			// We are only "off"... platforms are still solid at 0,0
			if (!mCollisionTiles[index].GetPassableOrPlatform())
				return false;

			int left, right, top, bottom;
			// The clamped inclusive range keeps the body scan inside the grid even when the offset
			// bounds reach past the map's edge.
			GetTileRangeInclusive(charBounds, out left, out right, out top, out bottom);

			for (int y = top; y <= bottom; ++y)
			{
				for (int x = left; x <= right; ++x)
				{
					index = y * mWidthTiles + x;

					if (!mCollisionTiles[index].GetPassableOrPlatform())
						return false;
				}
			}

			return true;
		}

		//---------------------------------------------------------------------------
		internal void SetHidden(int index, bool onoff)
		{
			mCollisionTiles[index].SetHidden(onoff);
		}

		//---------------------------------------------------------------------------
		public bool GetHidden(int index)
		{
			return mCollisionTiles[index].GetHidden();
		}

		//---------------------------------------------------------------------------
		public RectangleF GetBounds(int index)
		{
			// Splits the flat index back into tile coordinates for THCollisionTile.GetBounds,
			// which gives that cell's pixel rectangle.
			int x = index % mWidthTiles;
			int y = index / mWidthTiles;

			return THCollisionTile.GetBounds(x, y);
		}

		//---------------------------------------------------------------------------
		public bool CanFallThroughPlatform(RectangleF worldBounds)
		{
			// Looks at the tile row just under the bottom edge. With 16-pixel tiles a bottom of
			// 63.5 gives floor(64.5 / 16) = 4, so row 4 is tested across the columns the bounds
			// cover.
			int tileY = (int)Math.Floor((worldBounds.Bottom + 1.0f) / THConstants.TILE_HEIGHT_PIXELS);
			int leftTile = (int)Math.Floor(worldBounds.X) / THConstants.TILE_WIDTH_PIXELS;
			int rightTile = ((int)Math.Ceiling(worldBounds.Right) - 1) / THConstants.TILE_WIDTH_PIXELS;

			for (int tileX = leftTile; tileX <= rightTile; ++tileX)
			{
				int tileMapIndex = tileY * mWidthTiles + tileX;

				// Each tile in that row must be either a PLATFORM shape or passable. One solid
				// non-platform tile blocks the drop.
				if (mCollisionTiles[tileMapIndex].CollisionShape != THTileCollisionShape.PLATFORM && !mCollisionTiles[tileMapIndex].GetPassable())
				{
					return false;
				}
			}

			return true;
		}

		//---------------------------------------------------------------------------
		public int GetStairTileIndex(float pixelX, float pixelY)
		{
			// Checks only the single clamped tile under the pixel and returns -1 when it lacks
			// FLAG_STAIR.
			int tileIndex = GetTileIndexAtPixel(pixelX, pixelY);

			if (mCollisionTiles[tileIndex].mFlags.HasFlag(THTileFlags.FLAG_STAIR))
				return tileIndex;

			return -1;
		}

		//---------------------------------------------------------------------------
		// Find a stair within a given radius
		public void GetStairTileIndex(float pixelX, float pixelY, float radius, out int tileIndex, out Vector2 nearestPoint, out Vector2 slope)
		{
			// The search area is a square of side 2 * radius centred on the point. A radius of 8
			// at (100, 50) gives the rectangle (92, 42, 16, 16).
			RectangleF worldBounds = new RectangleF(pixelX - radius, pixelY - radius, radius * 2.0f, radius * 2.0f);
			GetStairTileIndex(pixelX, pixelY, worldBounds, out tileIndex, out nearestPoint, out slope);
		}

		//---------------------------------------------------------------------------
		// Find a stair within the given bounds
		public void GetStairTileIndex(
			float pixelX,
			float pixelY,
			RectangleF bounds,
			out int tileIndex,
			out Vector2 nearestPoint,
			out Vector2 slope)
		{
			// Defaults if there is no stair found
			nearestPoint = Vector2.Zero;
			// These defaults, together with tileIndex -1, are what callers get when no stair
			// segment overlaps the bounds.
			slope = Vector2.UnitX;

			int tileLeft;
			int tileRight;
			int tileTop;
			int tileBottom;
			// The exclusive range skips tiles the bounds only touch, then clamps to the map.
			GetTileRangeExclusive(bounds, out tileLeft, out tileRight, out tileTop, out tileBottom);

			float nearestDistanceSquared = float.MaxValue;
			tileIndex = -1;

			for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
			{
				for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
				{
					int currentTileIndex = tileY * mWidthTiles + tileX;
					THTileFlags flags = mCollisionTiles[currentTileIndex].mFlags;

					if (flags.HasFlag(THTileFlags.FLAG_STAIR))
					{
						THLineSegment currentLineSegment = GetLineSegment(currentTileIndex);
						THLineSegment croppedLineSegment;

						// Only the part of the stair segment inside the bounds is used for the
						// distance, so a long stair is measured from where it enters the search
						// area.
						if (currentLineSegment.Crop(bounds, out croppedLineSegment))
						{
							Vector2 startPoint = new Vector2(pixelX, pixelY);
							Vector2 qpoint = THPhysics.ComputeClosestPoint(startPoint, ref croppedLineSegment);
							float distance = (startPoint - qpoint).Length();

							// The comparison uses the plain Euclidean distance. The first tile is
							// accepted because the starting value is float.MaxValue, and a tie
							// keeps the earlier tile in row-major order.
							if (distance < nearestDistanceSquared)
							{
								nearestDistanceSquared = distance;
								nearestPoint = qpoint;
								// The reported slope is the direction of the full segment, not the
								// cropped piece.
								slope = currentLineSegment.GetDirectionVector();
								tileIndex = currentTileIndex;
							}
						}
					}
				}
			}
		}

		//---------------------------------------------------------------------------
		public Vector2 GetStairSlope(int index)
		{
			// Returns a unit vector at 45 degrees for stair tiles and Vector2.Zero for any other
			// tile.
			THTileFlags flags = mCollisionTiles[index].mFlags;

			if (flags.HasFlag(THTileFlags.FLAG_STAIR))
			{
				if (!flags.HasFlag(THTileFlags.FLAG_FLIPH))
				{
					// 0.707106769 is 1 / sqrt(2), so the vector has length 1. With y growing
					// downward, an unflipped stair rises to the right and a flipped one descends
					// to the right.
					return new Vector2(0.707106769f, -0.707106769f);
				}
				else
				{
					return new Vector2(0.707106769f, 0.707106769f);
				}
			}

			return Vector2.Zero;
		}

		//---------------------------------------------------------------------------
		// minHeight of 3 tiles means that the ledge has at least 2 open tiles vertically,
		// mostly so we don't allow ledge grasp sonic to float unnaturally, e.g. in a line
		public bool IsLedge(THFacingDirs facingDir, int tileX, int tileY, int minHeight = 3)
		{
			// Check the vertical strip near the wall
			int tileIndex = tileY * mWidthTiles + tileX;

			// Ledges must be solid
			if (mCollisionTiles[tileIndex].GetPassable())
				return false;

			// Must be regular tile geometry for a ledge
			if (mCollisionTiles[tileIndex].CollisionShape != THTileCollisionShape.SQUARE)
				return false;

			// Make sure the adjacent tile allows us to grasp, e.g. not horizontal corners which are split in two
			// This allows platformers to fall from the ledge or stand on solid edges of platforms
			int aboveTileIndex = (tileY - 1) * mWidthTiles + tileX;
			// The grasp is allowed either by an explicit FLAG_LEDGE or by open space above the
			// tile. The tile above is found with tileY - 1, so tileY must be at least 1.
			if (!mCollisionTiles[tileIndex].GetFlags().HasFlag(THTileFlags.FLAG_LEDGE) && !mCollisionTiles[aboveTileIndex].GetPassableOrPlatform())
				return false;


			int adjacentTileX;
			// The hand is on the wall's side facing the character: a character facing right hangs
			// in the column to the ledge's left, and one facing left hangs in the column to its
			// right.
			if (facingDir == THFacingDirs.Right)
				adjacentTileX = tileX - 1;
			else
				adjacentTileX = tileX + 1;

			int top = tileY;
			// Checks minHeight rows in the adjacent column, starting at the ledge's own row. With
			// the default 3, rows tileY, tileY + 1 and tileY + 2 must all be open or platform.
			int bottom = tileY + (minHeight - 1);
			for (int stepY = top; stepY <= bottom; ++stepY)
			{
				// Make sure there is enough vertical clearance
				tileIndex = stepY * mWidthTiles + adjacentTileX;
				if (!mCollisionTiles[tileIndex].GetPassableOrPlatform())
					return false; // fail if blocked
			}

			return true;
		}

		//---------------------------------------------------------------------------
		// Given a bounds about a source point, find the closest point a hand is (able to be) on
		internal bool GetNearestLedge(Vector2 sourcePoint, THFacingDirs facingDir, RectangleF bounds, out Vector2 ledgePos, out int ledgeIndex, out float nearestDistanceSquared, int minHeight = 3, bool rayIntersection = false, float maxDistance = 512.0f)
		{
			// found stays false and ledgePos and ledgeIndex keep their defaults of zero and -1
			// when no candidate qualifies.
			bool found = false;
			ledgePos = Vector2.Zero;
			ledgeIndex = -1;

			int tileLeft;
			int tileRight;
			int tileTop;
			int tileBottom;
			GetTileRangeExclusive(bounds, out tileLeft, out tileRight, out tileTop, out tileBottom);

			// Starting from the squared maximum distance means a ledge farther than maxDistance
			// never qualifies. The default 512 gives 262144.
			nearestDistanceSquared = maxDistance * maxDistance;

			for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
			{
				for (int tileX = tileLeft; tileX <= tileRight; ++tileX)
				{
					if (IsLedge(facingDir, tileX, tileY, minHeight))
					{
						int currentTileIndex = tileY * mWidthTiles + tileX;
						RectangleF currentBounds = GetBounds(currentTileIndex);
						Vector2 currentLedgePos;

						// Find the corner in question
						if (facingDir == THFacingDirs.Right)
						{
							// Set grasp position to this corner
							currentLedgePos = currentBounds.GetTopLeft();
						}
						else
						{
							// Set grasp position to this corner
							currentLedgePos = currentBounds.GetTopRight();
						}

						// The grasp corner must be inside the search bounds, not just its tile. A
						// tile can overlap the bounds while its top corner lies outside.
						if (bounds.Contains(currentLedgePos))
						{
							float distanceSquared = (sourcePoint - currentLedgePos).LengthSquared();

							// Because the test is <=, a later ledge at exactly the same distance
							// replaces an earlier one in the scan order, top to bottom and left to
							// right.
							if (distanceSquared <= nearestDistanceSquared)
							{
								// Only set this up if we're optimizing by running one extra raytrace and eliminating useless target paths
								if (rayIntersection)
								{
									bool intersectionFoundInSights = false;
									THRay ray = new THRay(sourcePoint, currentLedgePos);
									float depth = ray.mLength;
									int hitIndex;

									// A ray is cast from the source to the corner. If it hits a
									// tile other than the ledge itself, the ledge is out of sight
									// and skipped, but a miss or a hit on the ledge tile keeps it.
									if (THRectanglePhysics.ComputeDeepestRayIntersectionSimple(ref ray, this, ref depth, out hitIndex))
									{
										// Make sure the ray hit the tile we're computing the target path for, otherwise skip
										if (hitIndex != currentTileIndex)
											intersectionFoundInSights = true; // someone is in the way, disqualify
									}

									if (!intersectionFoundInSights)
									{
										nearestDistanceSquared = distanceSquared;
										ledgePos = currentLedgePos;
										ledgeIndex = currentTileIndex;
										found = true;
									}
								}
								else
								{
									nearestDistanceSquared = distanceSquared;
									ledgePos = currentLedgePos;
									ledgeIndex = currentTileIndex;
									found = true;
								}
							}
						}
					}
				}
			}

			return found;
		}

		//---------------------------------------------------------------------------
		internal bool IsGap(float x, float y)
		{
			// Truncating division gives the tile under the pixel. The open centre tile counts as a
			// gap when a collidable, non-LINE_FILLED tile sits beside it on either side.
			int leftTile = (int)x / THConstants.TILE_WIDTH_PIXELS;
			int tileY = (int)y / THConstants.TILE_HEIGHT_PIXELS;

			int centerTileIndex = tileY * mWidthTiles + leftTile;

			if (!mCollisionTiles[centerTileIndex].GetPassable())
				return false;

			// Test to the right
			int tileIndex = centerTileIndex + 1;
			// The neighbours are found by moving the flat index by plus and minus one, so the
			// centre tile must not sit on the grid's first or last cell.
			if (mCollisionTiles[tileIndex].GetCollidable() && mCollisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED)
			{
				return true;
			}

			// Test to the left
			tileIndex = centerTileIndex - 1;
			if (mCollisionTiles[tileIndex].GetCollidable() && mCollisionTiles[tileIndex].CollisionShape != THTileCollisionShape.LINE_FILLED)
			{
				return true;
			}

			return false;
		}

		//---------------------------------------------------------------------------
		public bool CanClimbWall(THFacingDirs facingDir, RectangleF bounds)
		{
			int leadingEdgeTileX;

			if (facingDir == THFacingDirs.Right)
			{
				// When facing right, the column tested is the one holding the pixel at the right
				// edge. With 16-pixel tiles, Right 48 gives column 3, which covers pixels 48 to
				// 63.
				leadingEdgeTileX = (int)bounds.Right / THConstants.TILE_WIDTH_PIXELS;
			}
			else
			{
				// When facing left, the pixel just outside the left edge sets the column. Left 32
				// gives (32 - 1) / 16 = 1.
				leadingEdgeTileX = (int)(bounds.Left - 1.0f) / THConstants.TILE_WIDTH_PIXELS;
			}

			int tileTop = (int)bounds.Top / THConstants.TILE_HEIGHT_PIXELS;
			// Subtracting one keeps a bottom edge that lies exactly on a tile boundary from adding
			// the row below.
			int tileBottom = (int)(bounds.Bottom - 1.0f) / THConstants.TILE_HEIGHT_PIXELS;

			for (int tileY = tileTop; tileY <= tileBottom; ++tileY)
			{
				int tileIndex = tileY * mWidthTiles + leadingEdgeTileX;

				// Every tile in the leading column over the body's full height must be collidable,
				// a SQUARE and climbable. One failing tile anywhere rejects the climb.
				if (!mCollisionTiles[tileIndex].GetCollidable() || mCollisionTiles[tileIndex].CollisionShape != THTileCollisionShape.SQUARE || !mCollisionTiles[tileIndex].GetClimbable())
				{
					return false;
				}
			}

			return true;
		}

		//---------------------------------------------------------------------------
		internal void SetPassable(int index, bool passable)
		{
			mCollisionTiles[index].SetPassable(passable);
		}

		//---------------------------------------------------------------------------
		internal bool GetPassable(int index)
		{
			return mCollisionTiles[index].GetPassable();
		}

		//---------------------------------------------------------------------------
		internal bool GetPassable(int x, int y)
		{
			int index = y * mWidthTiles + x;

			return mCollisionTiles[index].GetPassable();
		}

		//---------------------------------------------------------------------------
		// This includes vertical and horizontal platforms, which are determined by static flags at export time
		internal bool GetPassableOrPlatform(int index)
		{
			return mCollisionTiles[index].GetPassableOrPlatform();
		}

		//---------------------------------------------------------------------------
		// This includes vertical and horizontal platforms, which are determined by static flags at export time
		internal bool GetPassableOrPlatform(int x, int y)
		{
			int index = y * mWidthTiles + x;

			return mCollisionTiles[index].GetPassableOrPlatform();
		}


		//---------------------------------------------------------------------------
		internal bool GetBoundsPassableOrPlatform(RectangleF pixelBounds)
		{
			// The range includes the tile holding the right and bottom edge pixels, which can be
			// one past the last tile the box covers. Solid tiles are then tested for real overlap
			// below.
			int leftTile = (int)pixelBounds.X / THConstants.TILE_WIDTH_PIXELS;
			int rightTile = (int)(pixelBounds.X + pixelBounds.Width) / THConstants.TILE_WIDTH_PIXELS;
			int topTile = (int)pixelBounds.Y / THConstants.TILE_HEIGHT_PIXELS;
			int bottomTile = (int)(pixelBounds.Y + pixelBounds.Height) / THConstants.TILE_HEIGHT_PIXELS;

			for (int tileY = topTile; tileY <= bottomTile; ++tileY)
			{
				for (int tileX = leftTile; tileX <= rightTile; ++tileX)
				{
					int tileMapIndex = tileY * mWidthTiles + tileX;

					if (!mCollisionTiles[tileMapIndex].GetPassableOrPlatform())
					{
						// Check against non-square tiles
						RectangleF boundsRect = GetBounds(tileMapIndex);

						// A solid tile blocks only if its pixel rectangle intersects the bounds,
						// so a tile that was picked up only by the edge rounding does not count
						// unless the two rectangles overlap.
						if (pixelBounds.Intersects(boundsRect))
						{
							return false;
						}
					}
				}
			}

			return true;
		}

		//---------------------------------------------------------------------------
		public bool GetPointPassableOrPlatform(Vector2 position)
		{
			return GetPointPassableOrPlatform(position.X, position.Y);
		}

		//---------------------------------------------------------------------------
		public bool GetPointPassableOrPlatform(float pixelX, float pixelY)
		{
			// Floored division sends negative pixels to negative tiles, and those fail the range
			// check below. Points outside the map therefore count as not passable.
			int tileX = (int)Math.Floor(pixelX / THConstants.TILE_WIDTH_PIXELS);
			int tileY = (int)Math.Floor(pixelY / THConstants.TILE_HEIGHT_PIXELS);

			if (tileX >= 0 && tileX < mWidthTiles && tileY >= 0 && tileY < mHeightTiles)
			{
				return mCollisionTiles[tileY * mWidthTiles + tileX].GetPassableOrPlatform();
			}

			return false;
		}

		//---------------------------------------------------------------------------
		public bool GetPointPassable(Vector2 position)
		{
			return GetPointPassable(position.X, position.Y);
		}

		//---------------------------------------------------------------------------
		public bool GetPointPassable(float pixelX, float pixelY)
		{
			int tileX = (int)Math.Floor(pixelX / THConstants.TILE_WIDTH_PIXELS);
			int tileY = (int)Math.Floor(pixelY / THConstants.TILE_HEIGHT_PIXELS);

			if (tileX >= 0 && tileX < mWidthTiles && tileY >= 0 && tileY < mHeightTiles)
			{
				return mCollisionTiles[tileY * mWidthTiles + tileX].GetPassable();
			}

			return false;
		}

		//---------------------------------------------------------------------------
		public bool GetTilePassableOrPlatform(Vector2 position)
		{
			// The vector is read as tile coordinates, not pixels. Its components are only floored
			// and are not divided by the tile size.
			int x = (int)Math.Floor(position.X);
			int y = (int)Math.Floor(position.Y);

			return GetTilePassableOrPlatform(x, y);
		}

		//---------------------------------------------------------------------------
		public bool GetTilePassableOrPlatform(int x, int y)
		{
			if (x >= 0 && x < mWidthTiles && y >= 0 && y < mHeightTiles)
			{
				int index = y * mWidthTiles + x;
				return mCollisionTiles[index].GetPassableOrPlatform();
			}

			return false;
		}

		//---------------------------------------------------------------------------
		public RectangleF ComputeSourceRect(int tileMapIndex, THRenderLayer renderLayer)
		{
			// A missing layer or an empty cell both fall back to the source rectangle of tile set
			// index 0.
			if (!mTileLayers.ContainsKey(renderLayer))
				return ComputeSourceRect(0);

			THTileLayer layer = mTileLayers[renderLayer];

			if (layer != null)
			{
				uint tileSetIndex = layer.mTiles[tileMapIndex];

				if (tileSetIndex != uint.MaxValue)
				{
					// Flip bits are removed so they do not change the tile set lookup. Mirroring
					// is applied separately when drawing.
					tileSetIndex = tileSetIndex & ~(THConstants.FLIP_H | THConstants.FLIP_V);
					return ComputeSourceRect(tileSetIndex);
				}
			}

			return ComputeSourceRect(0);
		}

		//---------------------------------------------------------------------------
		public RectangleF ComputeSourceRect(uint tileSetIndex)
		{
			// Column is index % tile set width and row is index / tile set width. The tile width
			// scales both the Y value and the height, so square tiles are assumed. Example: width
			// 32 and index 70 give column 6 and row 2.
			int y = (int)tileSetIndex / mTileSetWidthTiles;

			return new Rectangle(((int)tileSetIndex % mTileSetWidthTiles) * THConstants.TILE_WIDTH_PIXELS, y * THConstants.TILE_WIDTH_PIXELS, THConstants.TILE_WIDTH_PIXELS, THConstants.TILE_WIDTH_PIXELS);
		}

		//---------------------------------------------------------------------------
		internal void DrawSingleTile(
			SpriteBatch spriteBatch,
			Texture2D tileSetTexture,
			int tileMapX,
			int tileMapY,
			THRenderLayer renderLayer,
			ref Color tileColor)
		{
			// Draws one cell through the SpriteBatch and skips empty cells. Unlike Draw, it does
			// not skip hidden or alternate-render FG tiles.
			if (!mTileLayers.ContainsKey(renderLayer))
				return;

			uint[] tiles = mTileLayers[renderLayer].mTiles;

			int tileMapIndex = tileMapY * mWidthTiles + tileMapX;
			uint tileIndex = tiles[tileMapIndex];

			if (tileIndex == uint.MaxValue)
				return;

			// Strip flip flags
			uint tileSetIndex = tileIndex & ~(THConstants.FLIP_H | THConstants.FLIP_V);

			// The source rectangle comes from the index without flip bits, and the flip bits are
			// turned into SpriteEffects instead.
			Rectangle sourceRect = (Rectangle)ComputeSourceRect(tileSetIndex);

			Rectangle destRect = new Rectangle(tileMapX * THConstants.TILE_WIDTH_PIXELS,
												tileMapY * THConstants.TILE_HEIGHT_PIXELS,
												THConstants.TILE_WIDTH_PIXELS,
												THConstants.TILE_HEIGHT_PIXELS);

			// Set up the flips
			SpriteEffects effects = SpriteEffects.None;

			if ((tileIndex & THConstants.FLIP_H) != 0)
				effects |= SpriteEffects.FlipHorizontally;

			if ((tileIndex & THConstants.FLIP_V) != 0)
				effects |= SpriteEffects.FlipVertically;

			// Draw
			spriteBatch.Draw(tileSetTexture, destRect, sourceRect, tileColor, 0.0f, Vector2.Zero, effects, 0.0f);
		}

		//---------------------------------------------------------------------------
		// Draws a specific tiles layer, given a particular bounds
		internal unsafe void Draw(
			SpriteBatch spriteBatch,
			Texture2D tileSetTexture,
			Effect effect,
			THRenderLayer renderLayer,
			ref Rectangle drawBounds,
			ref Color tileColor)
		{
			// Builds one quad per visible tile in drawBounds, given in tile units with Right and
			// Bottom exclusive, then uploads and draws them in a single indexed call per effect
			// pass. Tile coordinates are not clamped, so drawBounds must lie within the map.
			if (!mTileLayers.ContainsKey(renderLayer))
				return;

			THTileLayer layer = mTileLayers[renderLayer];
			// The layer position is a pixel offset. It is added to every vertex, and drawBounds is
			// moved back by the same amount in tiles.
			Point transformCenter = layer.GetPosition().ToPoint();

			// Normalize the transform so we don't slide off the screen
			if (transformCenter != Point.Zero)
			{
				// drawBounds is passed by ref, so the caller's rectangle is shifted too. With
				// 16-pixel tiles a layer at X 40 moves the bounds 40 / 16 = 2 tiles left, and
				// integer division drops the extra 8 pixels.
				drawBounds.X -= transformCenter.X / THConstants.TILE_WIDTH_PIXELS;
				drawBounds.Y -= transformCenter.Y / THConstants.TILE_HEIGHT_PIXELS;
			}

			uint[] tiles = layer.mTiles;
			GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
			int numVertices = 0;
			float texWidth = tileSetTexture.Width;
			float texHeight = tileSetTexture.Height;
			VertexPositionColorTexture vertex = new VertexPositionColorTexture();
			
			// The blend state comes from the layer's render type and is set on the device before
			// any geometry is built.
			BlendState blendState = DalviLin.mGraphics.GetBlendState(layer.mRenderType);
			graphicsDevice.BlendState = blendState;

			// The vertices are written straight into mVertices through a pinned pointer, with no
			// per-write bounds check. The array holds MAX_RENDER_QUADS * 4 = 1972 vertices, so at most 493
			// non-empty tiles in drawBounds may be emitted in one call. Tiles beyond that are
			// not drawn.
			fixed (VertexPositionColorTexture* pVertices = mVertices)
			{
				// Fill render buffers
				for (int tileY = drawBounds.Y; tileY < drawBounds.Bottom; ++tileY)
				{
					// The capacity check is made before each tile. Every tile adds exactly four
					// vertices and the capacity is a multiple of four, so a full array stops the
					// row.
					for (int tileX = drawBounds.X; tileX < drawBounds.Right && numVertices < mVertices.Length; ++tileX)
					{
						int actualTileMapIndex = tileY * mWidthTiles + tileX;

						uint tileIndex = tiles[actualTileMapIndex];
						if (tileIndex == uint.MaxValue)
							continue;

						THCollisionTile collision = mCollisionTiles[actualTileMapIndex];

						// Only the FG layer is filtered by the collision tile's hidden and
						// alternate-render flags. Other layers draw every non-empty cell.
						if (renderLayer == THRenderLayer.FG)
						{
							// Don't render hidden or "damaged" FG layer tiles, which have their own
							// technique in order to make backups look different from spoofed tiles
							if (collision.GetHidden() || collision.GetAlternateRender())
								continue;
						}

						uint tileSetIndex = tileIndex & ~(THConstants.FLIP_H | THConstants.FLIP_V);

						// The rectangle measures the tile on the texture in pixels. Its corners
						// are divided by the texture size to give texture coordinates from 0 to 1.
						Rectangle catRect = (Rectangle)ComputeSourceRect(tileSetIndex);

						int renderX = transformCenter.X + tileX * THConstants.TILE_WIDTH_PIXELS;
						int renderY = transformCenter.Y + tileY * THConstants.TILE_HEIGHT_PIXELS;

						// The four vertices go in top-left, top-right, bottom-left, bottom-right
						// order, which is the order the index pattern from InitializeResources
						// expects.
						vertex.Position.X = renderX;
						vertex.Position.Y = renderY;
						vertex.TextureCoordinate.X = catRect.X / texWidth;
						vertex.TextureCoordinate.Y = catRect.Y / texHeight;
						vertex.Color = tileColor;

						pVertices[numVertices] = vertex;
						++numVertices;

						vertex.Position.X = renderX + catRect.Width;
						vertex.Position.Y = renderY;
						vertex.TextureCoordinate.X = catRect.Right / texWidth;
						vertex.TextureCoordinate.Y = catRect.Y / texHeight;
						vertex.Color = tileColor;

						pVertices[numVertices] = vertex;
						++numVertices;

						vertex.Position.X = renderX;
						vertex.Position.Y = renderY + catRect.Height;
						vertex.TextureCoordinate.X = catRect.X / texWidth;
						vertex.TextureCoordinate.Y = catRect.Bottom / texHeight;
						vertex.Color = tileColor;

						pVertices[numVertices] = vertex;
						++numVertices;

						vertex.Position.X = renderX + catRect.Width;
						vertex.Position.Y = renderY + catRect.Height;
						vertex.TextureCoordinate.X = catRect.Right / texWidth;
						vertex.TextureCoordinate.Y = catRect.Bottom / texHeight;
						vertex.Color = tileColor;

						pVertices[numVertices] = vertex;
						++numVertices;

						// Set the tile flip flags
						if ((tileIndex & THConstants.FLIP_H) != 0)
						{
							// A horizontal flip swaps the U coordinates of the left and right
							// vertices in each row: vertices 0 and 1, then 2 and 3.
							float tSwapToReplace = pVertices[numVertices - 4].TextureCoordinate.X;
							pVertices[numVertices - 4].TextureCoordinate.X = pVertices[numVertices - 3].TextureCoordinate.X;
							pVertices[numVertices - 3].TextureCoordinate.X = tSwapToReplace;

							tSwapToReplace = pVertices[numVertices - 2].TextureCoordinate.X;
							pVertices[numVertices - 2].TextureCoordinate.X = pVertices[numVertices - 1].TextureCoordinate.X;
							pVertices[numVertices - 1].TextureCoordinate.X = tSwapToReplace;
						}

						// Set the tile flip flags
						if ((tileIndex & THConstants.FLIP_V) != 0)
						{
							// A vertical flip swaps the V coordinates of the top and bottom
							// vertices in each column: vertices 0 and 2, then 1 and 3. When both
							// flips are set, the effects add up.
							float tSwapToReplace = pVertices[numVertices - 4].TextureCoordinate.Y;
							pVertices[numVertices - 4].TextureCoordinate.Y = pVertices[numVertices - 2].TextureCoordinate.Y;
							pVertices[numVertices - 2].TextureCoordinate.Y = tSwapToReplace;

							tSwapToReplace = pVertices[numVertices - 3].TextureCoordinate.Y;
							pVertices[numVertices - 3].TextureCoordinate.Y = pVertices[numVertices - 1].TextureCoordinate.Y;
							pVertices[numVertices - 1].TextureCoordinate.Y = tSwapToReplace;
						}
					}
				}
			}

			// No work if we didn't touch any tiles
			if (numVertices == 0)
				return;

			// Update vertex buffer
			mVertexBuffer.SetData(0, mVertices, 0, numVertices, VertexPositionColorTexture.VertexDeclaration.VertexStride);

			// Update index buffer
			mIndexBuffer.SetData(mIndices);

			// The whole index pattern is uploaded each call, but only the indices for the vertices
			// written this time are drawn.
			graphicsDevice.Indices = mIndexBuffer;
			graphicsDevice.SetVertexBuffer(mVertexBuffer);
			graphicsDevice.Textures[0] = tileSetTexture;
			// The tile set is bound both to texture slot 0 and to the effect's "ScreenTexture"
			// parameter before the passes run.
			THGraphics.SetEffectParameter(effect, "ScreenTexture", tileSetTexture);

			foreach (EffectPass pass in effect.CurrentTechnique.Passes)
			{
				// The primitive count is numVertices / 2 because each quad has four vertices and
				// two triangles. For example, 10 tiles give 40 vertices and 20 triangles.
				pass.Apply();

				// Draw the quads
				graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numVertices / 2);
			}

			// Unset buffer
			graphicsDevice.SetVertexBuffer(null);
		}

		//---------------------------------------------------------------------------
		internal unsafe void DrawCollision(
			SpriteBatch spriteBatch,
			Texture2D tileSetTexture,
			Effect effect,
			ref Rectangle drawBounds,
			ref Color tileColor)
		{
			// Draws solid tiles in drawBounds as flat quads in tileColor using alpha blending. The
			// vertex texture coordinates are never set, so they keep the value of the freshly
			// created vertex.
			GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
			int numVertices = 0;

			VertexPositionColorTexture vertex = new VertexPositionColorTexture();

			// Alpha blending is fixed here, unlike Draw, which takes the blend state from the
			// layer's render type.
			BlendState blendState = DalviLin.mGraphics.GetBlendState(THRenderType.Alpha);
			graphicsDevice.BlendState = blendState;

			fixed (VertexPositionColorTexture* pVertices = mVertices)
			{
				for (int tileY = drawBounds.Y; tileY < drawBounds.Bottom; ++tileY)
				{
					for (int tileX = drawBounds.X; tileX < drawBounds.Right && numVertices < mVertices.Length; ++tileX)
					{
						int tileIndex = tileY * mWidthTiles + tileX;

						// Passable cells add no geometry. Solid cells whose shape is neither
						// SQUARE nor LINE_FILLED are also skipped.
						if (!mCollisionTiles[tileIndex].GetPassable())
						{
							Rectangle catRect = new Rectangle(tileX * THConstants.TILE_WIDTH_PIXELS, tileY * THConstants.TILE_HEIGHT_PIXELS, THConstants.TILE_WIDTH_PIXELS, THConstants.TILE_HEIGHT_PIXELS);

							// A SQUARE tile fills its whole cell, with corners written in the same
							// top-left, top-right, bottom-left, bottom-right order as Draw.
							if (mCollisionTiles[tileIndex].CollisionShape == THTileCollisionShape.SQUARE)
							{
								// Setup quad
								vertex.Position.X = catRect.X;
								vertex.Position.Y = catRect.Y;
								vertex.Color = tileColor;

								pVertices[numVertices] = vertex;
								++numVertices;

								vertex.Position.X = catRect.Right;
								vertex.Position.Y = catRect.Y;
								vertex.Color = tileColor;

								pVertices[numVertices] = vertex;
								++numVertices;

								vertex.Position.X = catRect.X;
								vertex.Position.Y = catRect.Bottom;
								vertex.Color = tileColor;

								pVertices[numVertices] = vertex;
								++numVertices;

								vertex.Position.X = catRect.Right;
								vertex.Position.Y = catRect.Bottom;
								vertex.Color = tileColor;

								pVertices[numVertices] = vertex;
								++numVertices;
							}
							else if (mCollisionTiles[tileIndex].CollisionShape == THTileCollisionShape.LINE_FILLED)
							{
								// The dictionary indexer throws if a solid LINE_FILLED tile in the
								// range has no stored segment, so every such tile must have one.
								THLineSegment lineSegment = mLineSegmentDictionary[tileIndex];
								// A normal that is mostly vertical means a floor or ceiling line,
								// filled up or down. Otherwise the line is a wall, filled to the
								// left or right.
								if (Math.Abs(lineSegment.mNormal.Y) > Math.Abs(lineSegment.mNormal.X))
								{
									// Draw a horizontal line filled in on the top or bottom (N, S)
									if (lineSegment.mPoint1.X < lineSegment.mPoint2.X)
									{
										// Setup quad
										vertex.Position.X = lineSegment.mPoint1.X;
										// With point 1 left of point 2, the vertex order (p1, p2,
										// bottom-left, bottom-right) gives triangles that fill
										// from the line down to the cell's bottom edge.
										vertex.Position.Y = lineSegment.mPoint1.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = lineSegment.mPoint2.X;
										vertex.Position.Y = lineSegment.mPoint2.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = catRect.X;
										vertex.Position.Y = catRect.Bottom;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = catRect.Right;
										vertex.Position.Y = catRect.Bottom;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;
									}
									else
									{
										// Setup quad
										vertex.Position.X = catRect.X;
										// With the points reversed, the order (top-left,
										// top-right, p2, p1) fills from the cell's top edge down
										// to the line.
										vertex.Position.Y = catRect.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = catRect.Right;
										vertex.Position.Y = catRect.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = lineSegment.mPoint2.X;
										vertex.Position.Y = lineSegment.mPoint2.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = lineSegment.mPoint1.X;
										vertex.Position.Y = lineSegment.mPoint1.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;
									}
								}
								else
								{
									// Draw a vertical line filled in on the left or right side (E, W)
									if (lineSegment.mPoint1.Y > lineSegment.mPoint2.Y)
									{
										// Setup quad
										vertex.Position.X = lineSegment.mPoint1.X;
										// When point 1 is lower than point 2, the order (p1, p2,
										// bottom-right, top-right) fills the area between the line
										// and the cell's right edge.
										vertex.Position.Y = lineSegment.mPoint1.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = lineSegment.mPoint2.X;
										vertex.Position.Y = lineSegment.mPoint2.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = catRect.Right;
										vertex.Position.Y = catRect.Bottom;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = catRect.Right;
										vertex.Position.Y = catRect.Top;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;
									}
									else
									{
										// Setup quad
										vertex.Position.X = catRect.X;
										// Otherwise the order (bottom-left, top-left, p2, p1)
										// fills the area between the cell's left edge and the
										// line.
										vertex.Position.Y = catRect.Bottom;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = catRect.X;
										vertex.Position.Y = catRect.Top;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = lineSegment.mPoint2.X;
										vertex.Position.Y = lineSegment.mPoint2.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;

										vertex.Position.X = lineSegment.mPoint1.X;
										vertex.Position.Y = lineSegment.mPoint1.Y;
										vertex.Color = tileColor;

										pVertices[numVertices] = vertex;
										++numVertices;
									}
								}
							}
						}
					}
				}
			}

			// No work if we didn't touch any tiles
			if (numVertices == 0)
				return;

			// Update vertex buffer
			mVertexBuffer.SetData(0, mVertices, 0, numVertices, VertexPositionColorTexture.VertexDeclaration.VertexStride);

			// Update index buffer
			mIndexBuffer.SetData(mIndices);

			graphicsDevice.Indices = mIndexBuffer;
			graphicsDevice.SetVertexBuffer(mVertexBuffer);
			graphicsDevice.Textures[0] = tileSetTexture;
			THGraphics.SetEffectParameter(effect, "ScreenTexture", tileSetTexture);

			foreach (EffectPass pass in effect.CurrentTechnique.Passes)
			{
				// As in Draw, the quads are drawn once per effect pass with numVertices / 2
				// triangles, and the vertex buffer is unbound afterwards.
				pass.Apply();

				// Draw the quads
				graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numVertices / 2);
			}

			// Unset buffer
			graphicsDevice.SetVertexBuffer(null);
		}
	}
}
