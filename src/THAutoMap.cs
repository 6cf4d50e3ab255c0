/*
 * Keeps the explored-map grid for one world layer. The grid holds one uint per screen-sized cell,
 * with the room index in the low 16 bits and cell flags above. Initialize parses the grid from
 * mCSVData and clears stored room indices; PreSave writes the grid back to that string, and
 * Initialize must run before any cell is read or written. AutoMapRoom and AutoMapCamBounds stamp
 * room ids into cells and set door flags by probing for passable tiles just outside a room's tile
 * bounds. VisitPosition and VisitCell set the visited flag and raise the save's screen counts.
 * THAutoMapRoom records each mapped room's cell rectangle, kept in mRooms and looked up by id in
 * mRoomDictionary; THAutoMapDoor records entrance markers that compare by value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    /// <summary>
    /// An entrance marker: a map cell plus the wall it sits on. Value equality over all three
    /// fields lets mEntrances.Contains reject duplicates in AutoMapEntrance.
    /// </summary>
    public class THAutoMapDoor : IEquatable<THAutoMapDoor>
    {
        [XmlAttribute("mX")]
        public int mX;

        [XmlAttribute("mY")]
        public int mY;

        /// <summary>
        /// Has no XmlAttribute, so the XmlSerializer writes it as a child element rather than an
        /// attribute like mX and mY.
        /// </summary>
        public THCollisionDirs mWall;

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create doors when reading the
        /// mEntrances list.
        /// </summary>
        public THAutoMapDoor()
        {
        }

        public THAutoMapDoor(int x, int y, THCollisionDirs wall)
        {
            mX = x;
            mY = y;
            mWall = wall;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // A non-door object gives null here, which the typed Equals turns into false.
            THAutoMapDoor door = obj as THAutoMapDoor;

            return Equals(door);
        }

        public bool Equals(THAutoMapDoor door)
        {
            if (door == null)
            {
                return false;
            }

            return mX == door.mX && mY == door.mY && mWall == door.mWall;
        }

        public override int GetHashCode()
        {
            // Uses the same three fields as Equals, so equal doors always hash the same. Large
            // coordinates can overlap bits, which only costs hash collisions.
            return (mX << 24) | (mY << 8) | ((int)mWall);
        }
    }

    /// <summary>
    /// A mapped room's rectangle in map cells, with its name, area data and the area's map colour.
    /// AutoMapRoom, AutoMapCamBounds and UpdateRoomBounds create and change these records.
    /// </summary>
    public class THAutoMapRoom
    {
        internal uint mID;
        internal string mName;
        internal THAreaData mAreaData;
        internal int mX;
        internal int mY;
        internal int mWidth;
        internal int mHeight;
        internal Color mColor;

        internal THAutoMapRoom()
        {
        }

        internal THAutoMapRoom(uint id, string name, THAreaData areaData, int x, int y, int width, int height, Color color)
        {
            mID = id;
            mName = name;
            mAreaData = areaData;
            mX = x;
            mY = y;
            mWidth = width;
            mHeight = height;
            mColor = color;
        }

        internal Rectangle GetBounds()
        {
            return new Rectangle(mX, mY, mWidth, mHeight);
        }
    }

    public class THAutoMapData
    {
        /// <summary>
        /// Tiles per map cell horizontally and vertically. The door probes turn a cell column or
        /// row into a tile range with these, e.g. column 2 covers tiles 54..80.
        /// </summary>
        internal const int SCREEN_TILE_WIDTH = 27;
        internal const int SCREEN_TILE_HEIGHT = 15;

        public const int MAX_REMINDERS = 2;

        // The low 16 bits of a cell hold the room index; THAutoMapCellFlags uses the bits above.
        public const uint ROOM_INDEX_FLAGS = 0x0000FFFF;

        public string mWorldName;
        public int mWidthScreens;
        public int mHeightScreens;
        /// <summary>
        /// Serialized form of the grid: comma-separated values with one text line per cell row.
        /// Initialize consumes it and sets it to null; PreSave rebuilds it.
        /// </summary>
        public string mCSVData;

        /// <summary>
        /// NONE means Initialize infers the type from mWorldName.
        /// </summary>
        public THWorldLayerType mWorldType = THWorldLayerType.NONE;

        [XmlElement("Entrance")]
        public List<THAutoMapDoor> mEntrances = new List<THAutoMapDoor>();

        /// <summary>
        /// Rooms in the order they were mapped. mRoomDictionary indexes the same objects by automap
        /// id.
        /// </summary>
        protected List<THAutoMapRoom> mRooms = new List<THAutoMapRoom>();
        protected Dictionary<uint, THAutoMapRoom> mRoomDictionary = new Dictionary<uint, THAutoMapRoom>();

        /// <summary>
        /// Row-major cell grid: index = row * mWidthScreens + col. The low 16 bits hold the room id
        /// and the rest hold THAutoMapCellFlags.
        /// </summary>
        private uint[] mData;

        public THAutoMapData()
        {
        }

        /// <summary>
        /// Copies the cell grid into a new array, but adds the same room and door objects to the
        /// new lists. Bounds changed through one instance's rooms therefore show in both.
        /// other.mData must already exist, through Initialize or SetData.
        /// </summary>
        public THAutoMapData(THAutoMapData other)
        {
            mWorldName = other.mWorldName;
            mWorldType = other.mWorldType;
            mWidthScreens = other.mWidthScreens;
            mHeightScreens = other.mHeightScreens;
            mCSVData = other.mCSVData;

            mData = new uint[other.mData.Length];
            other.mData.CopyTo(mData, 0);

            foreach (var anEntrance in other.mEntrances)
            {
                mEntrances.Add(anEntrance);
            }

            foreach (var anEntry in other.mRooms)
            {
                mRooms.Add(anEntry);
                mRoomDictionary[anEntry.mID] = anEntry;
            }
        }

        internal void Initialize()
        {
            // An explicit type is kept. A name other than the three listed leaves the type NONE.
            if (mWorldType == THWorldLayerType.NONE)
            {
                if (mWorldName == "Outside")
                {
                    mWorldType = THWorldLayerType.Outside;
                }
                else if (mWorldName == "Inside")
                {
                    mWorldType = THWorldLayerType.Inside;
                }
                else if (mWorldName == "Breach")
                {
                    mWorldType = THWorldLayerType.Breach;
                }
            }

            if (mCSVData != null)
            {
                // One cell per screen, e.g. a 10 x 8 world gives 80 cells.
                mData = new uint[mWidthScreens * mHeightScreens];

                int index = 0;
                int position = 0;
                uint data;
                // Parsing stops when the text runs out or the grid is full. Missing values leave
                // cells at zero, and extra values are ignored.
                while (THData.NextUInt32(mCSVData, ref position, out data) && index < mData.Length)
                {
                    // Drops the stored room index, so AutoMapRoom must stamp room ids again after
                    // a load.
                    data &= 0xFFFF0000;
                    // Also clears bits 20 to 23 of each loaded cell; the other flag bits survive
                    // the load.
                    data &= 0xFF0FFFFF;
                    mData[index] = data;
                    index++;
                }

                // Clearing the text stops a second Initialize call from parsing it again over live
                // data.
                mCSVData = null;
            }
        }

        internal void PreSave()
        {
            // Writes every cell followed by a comma, with a newline after each row. For example, a
            // 2 x 1 grid holding 5 and 3 becomes "5,3,\n". Room ids are written too, but
            // Initialize masks them off on load.
            mCSVData = "";

            int index = 0;
            for (int row = 0; row < mHeightScreens; row++)
            {
                for (int col = 0; col < mWidthScreens; col++)
                {
                    uint data = mData[index];
                    mCSVData += data + ",";

                    index++;
                }
                mCSVData += "\n";
            }
        }

        public Point GetCurrentLocation()
        {
            // The map cell under the current gameplay hero.
            return GetMapPosition(DalviLin.GetGameplay().GetHero().GetPosition());
        }

        public Point GetMapPosition(Vector2 position)
        {
            // Converts pixels to cells of 432 x 240 pixels with floor, e.g. (900, 250) gives (2,
            // 1) and (-10, 0) gives (-1, 0).
            return new Point((int)(Math.Floor(position.X / 432f)), (int)(Math.Floor(position.Y / 240f)));
        }

        internal void VisitPosition(Vector2 position)
        {
            THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();

            // Rooms that hide the map mark every cell of their automap bounds as visited at once,
            // wherever the position is.
            if (currentRoom.GetHideMap())
            {
                Rectangle autoMapBounds = currentRoom.GetAutoMapBounds();
                for (int row = autoMapBounds.Y; row < autoMapBounds.Bottom; row++)
                {
                    for (int col = autoMapBounds.X; col < autoMapBounds.Right; col++)
                    {
                        VisitCell(currentRoom, col, row);
                    }
                }
                return;
            }

            // Otherwise only the cell under the position is marked, and only while it lies inside
            // the current room's pixel bounds.
            if (currentRoom.GetPixelBoundsF().Contains(position))
            {
                Point mapPosition = GetMapPosition(position);
                VisitCell(currentRoom, mapPosition.X, mapPosition.Y);
                return;
            }
        }

        internal uint[] GetData()
        {
            return mData;
        }

        internal void VisitCell(THRoom room, int cellX, int cellY)
        {
            // Cells whose index falls at or past the end of the grid are ignored.
            int index = cellY * mWidthScreens + cellX;

            if (index < mData.Length)
            {
                uint data = mData[index];

                // Counting happens only on the first visit, because the visited flag is set below
                // in every case.
                if ((data & (uint)(THAutoMapCellFlags.VISITED)) == 0)
                {
                    THWorldLayerType worldType = room.GetWorldLayer().GetWorldType();
                    // Cells of the Inside layer are marked visited but never counted.
                    if (mWorldType != THWorldLayerType.Inside)
                    {
                        THSaveData saveData = DalviLin.mGame.GetCurrentSave();

                        THArea area = room.GetArea();

                        if (area != null)
                        {
                            THAreaData areaData = area.GetAreaData();
                            if (!areaData.mExcludedFromCount)
                            {
                                // Adds to both the per-area count for this layer and the save-wide
                                // total. Areas flagged as excluded, and rooms without an area, add
                                // to neither.
                                saveData.GetWorldLayerSaveData(mWorldType).CreateOrGetAreaSaveData(areaData.mName).mScreenCount++;
                                saveData.mScreenCount++;

                                // The Map100 trophy unlocks on the visit that brings the save-wide
                                // count up to mTotalScreenCount.
                                if (saveData.mScreenCount >= saveData.mTotalScreenCount && !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Map100))
                                {
                                    DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Map100);
                                }
                            }
                        }
                    }
                    mData[index] = data | (uint)(THAutoMapCellFlags.VISITED);
                }
            }
        }

        /// <summary>
        /// ORs the given flags into one cell and keeps everything already set. Out-of-range indices
        /// past the end are ignored.
        /// </summary>
        internal void AddCellFlags(THRoom room, int cellX, int cellY, THAutoMapCellFlags flags)
        {
            int index = cellY * mWidthScreens + cellX;

            if (index < mData.Length)
            {
                uint data = mData[index];
                data |= (uint)flags;
                mData[index] = data;
            }
        }

        /// <summary>
        /// A marker for the same cell and wall already in the list is not added again.
        /// </summary>
        internal void AutoMapEntrance(Point position, THCollisionDirs wall)
        {
            THAutoMapDoor door = new THAutoMapDoor(position.X, position.Y, wall);
            if (!mEntrances.Contains(door))
            {
                mEntrances.Add(door);
            }
        }

        public List<THAutoMapDoor> GetEntrances()
        {
            return mEntrances;
        }

        /// <summary>
        /// XOR flips the reminder flag, so a second call on the same cell removes it.
        /// </summary>
        internal void ToggleReminder(Point position)
        {
            int index = position.Y * mWidthScreens + position.X;
            
            if (index < mData.Length)
            {
                mData[index] ^= (uint)THAutoMapCellFlags.REMINDER1_PLACED;
            }
        }

        /// <summary>
        /// Records a room on the map. It stamps the room's id into every cell of autoMapBounds,
        /// then sets a door flag on each edge cell that has a passable tile just outside the room's
        /// tile bounds.
        /// </summary>
        internal void AutoMapRoom(THRoom room, Rectangle autoMapBounds, bool isUpdate = false)
        {
            uint id = room.GetAutoMapID();

            // For an id already known, isUpdate replaces the stored bounds and otherwise only
            // logs. In both cases the cells and door flags below are written again.
            if (mRoomDictionary.ContainsKey(id))
            {
                THAutoMapRoom autoMapRoom = mRoomDictionary[id];
                if (!isUpdate)
                {
                    THDebug.Print(THLogPriority.ERROR, "Attempted to automap room " + id +
                        " twice. Roomname: " + room.GetName());
                }
                else
                {
                    autoMapRoom.mX = autoMapBounds.X;
                    autoMapRoom.mY = autoMapBounds.Y;
                    autoMapRoom.mWidth = autoMapBounds.Width;
                    autoMapRoom.mHeight = autoMapBounds.Height;
                }
            }
            else
            {
                THArea area = room.GetArea();
                // A room with no area still gets its cells stamped but gets no THAutoMapRoom
                // entry.
                if (area != null)
                {
                    Color color = area.GetAreaData().mMapColor;
                    THAutoMapRoom autoMapRoom = new THAutoMapRoom(id, room.GetName(), area.GetAreaData(), autoMapBounds.X, autoMapBounds.Y, autoMapBounds.Width, autoMapBounds.Height, color);

                    mRooms.Add(autoMapRoom);
                    mRoomDictionary[id] = autoMapRoom;
                }
            }

            for (int row = autoMapBounds.Y; row < autoMapBounds.Bottom; row++)
            {
                for (int col = autoMapBounds.X; col < autoMapBounds.Right; col++)
                {
                    int index = row * mWidthScreens + col;

                    uint data = mData[index];
                    // Keeps the flag bits and replaces only the room-index bits with the id.
                    data &= 0xFFFF0000;
                    data |= id;
                    mData[index] = data;
                }
            }

            Rectangle tileBounds = room.GetTileBounds();
            THTileMapGroup tileMapGroup = room.GetTileMapGroup();

            // West doors are probed in the tile column just left of the room, one map row at a
            // time. Map row 3 checks tiles 45..59, and the first passable tile flags the room's
            // leftmost cell in that row.
            int cellX = autoMapBounds.Left;
            for (int row = autoMapBounds.Y; row < autoMapBounds.Bottom; row++)
            {
                int tileX = tileBounds.X - 1;
                int min = row * SCREEN_TILE_HEIGHT;
                int max = min + SCREEN_TILE_HEIGHT;
                for (int tileY = min; tileY < max; tileY++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[row * mWidthScreens + cellX] |= (uint)(THAutoMapCellFlags.AUTOMAP_WEST_DOOR);
                        break;
                    }
                }
            }

            // East doors use the tile column just right of the room and flag the rightmost cell of
            // each row.
            cellX = autoMapBounds.Right - 1;
            for (int row = autoMapBounds.Y; row < autoMapBounds.Bottom; row++)
            {
                int tileX = tileBounds.Right;
                int min = row * SCREEN_TILE_HEIGHT;
                int max = min + SCREEN_TILE_HEIGHT;
                for (int tileY = min; tileY < max; tileY++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[row * mWidthScreens + cellX] |= (uint)(THAutoMapCellFlags.AUTOMAP_EAST_DOOR);
                        break;
                    }
                }
            }

            // North doors use the tile row just above the room, 27 tiles per map column, and flag
            // the top cell of each column.
            int cellY = autoMapBounds.Top;
            for (int col = autoMapBounds.X; col < autoMapBounds.Right; col++)
            {
                int tileY = tileBounds.Y - 1;
                int min = col * SCREEN_TILE_WIDTH;
                int max = min + SCREEN_TILE_WIDTH;
                for (int tileX = min; tileX < max; tileX++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[cellY * mWidthScreens + col] |= (uint)(THAutoMapCellFlags.AUTOMAP_NORTH_DOOR);
                        break;
                    }
                }
            }

            // South doors use the tile row just below the room and flag the bottom cell of each
            // column.
            cellY = autoMapBounds.Bottom - 1;
            for (int col = autoMapBounds.X; col < autoMapBounds.Right; col++)
            {
                int tileY = tileBounds.Bottom;
                int min = col * SCREEN_TILE_WIDTH;
                int max = min + SCREEN_TILE_WIDTH;
                for (int tileX = min; tileX < max; tileX++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[cellY * mWidthScreens + col] |= (uint)(THAutoMapCellFlags.AUTOMAP_SOUTH_DOOR);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Like AutoMapRoom, but stamps only camBounds, a part of the room's full roomBounds. Door
        /// flags are set only on edges that camBounds shares with roomBounds, so inner edges of a
        /// partial camera area get no doors.
        /// </summary>
        internal void AutoMapCamBounds(THRoom room, Rectangle roomBounds, Rectangle camBounds)
        {
            uint id = room.GetAutoMapID();

            if (mRoomDictionary.ContainsKey(id))
            {
                THAutoMapRoom autoMapRoom = mRoomDictionary[id];
                THDebug.Print(THLogPriority.ERROR, "Attempted to automap room " + id +
                    " twice. Roomname: " + room.GetName());
            }
            else
            {
                THArea area = room.GetArea();
                if (area != null)
                {
                    Color color = area.GetAreaData().mMapColor;
                    THAutoMapRoom autoMapRoom = new THAutoMapRoom(id, room.GetName(), area.GetAreaData(), camBounds.X, camBounds.Y, camBounds.Width, camBounds.Height, color);

                    mRooms.Add(autoMapRoom);
                    mRoomDictionary[id] = autoMapRoom;
                }
            }

            for (int row = camBounds.Y; row < camBounds.Bottom; row++)
            {
                for (int col = camBounds.X; col < camBounds.Right; col++)
                {
                    int index = row * mWidthScreens + col;

                    uint data = mData[index];
                    data &= 0xFFFF0000;
                    data |= id;
                    mData[index] = data;
                }
            }

            Rectangle tileBounds = room.GetTileBounds();
            THTileMapGroup tileMapGroup = room.GetTileMapGroup();

            // The edge tests compare map-cell rectangles, so a shared edge means the camera area
            // reaches that side of the room.
            if (roomBounds.Left == camBounds.Left)
            {
                int cellX = camBounds.Left;
                for (int row = camBounds.Y; row < camBounds.Bottom; row++)
                {
                    int tileX = tileBounds.X - 1;
                    int min = row * SCREEN_TILE_HEIGHT;
                    int max = min + SCREEN_TILE_HEIGHT;
                    for (int tileY = min; tileY < max; tileY++)
                    {
                        if (tileMapGroup.GetPassable(tileX, tileY))
                        {
                            mData[row * mWidthScreens + cellX] |= (uint)(THAutoMapCellFlags.AUTOMAP_WEST_DOOR);
                            break;
                        }
                    }
                }
            }

            if (roomBounds.Right == camBounds.Right)
            {
                int cellX = camBounds.Right - 1;
                for (int row = camBounds.Y; row < camBounds.Bottom; row++)
                {
                    int tileX = tileBounds.Right;
                    int min = row * SCREEN_TILE_HEIGHT;
                    int max = min + SCREEN_TILE_HEIGHT;
                    for (int tileY = min; tileY < max; tileY++)
                    {
                        if (tileMapGroup.GetPassable(tileX, tileY))
                        {
                            mData[row * mWidthScreens + cellX] |= (uint)(THAutoMapCellFlags.AUTOMAP_EAST_DOOR);
                            break;
                        }
                    }
                }
            }

            if (roomBounds.Top == camBounds.Top)
            {
                int cellY = camBounds.Top;
                for (int col = camBounds.X; col < camBounds.Right; col++)
                {
                    int tileY = tileBounds.Y - 1;
                    int min = col * SCREEN_TILE_WIDTH;
                    int max = min + SCREEN_TILE_WIDTH;
                    for (int tileX = min; tileX < max; tileX++)
                    {
                        if (tileMapGroup.GetPassable(tileX, tileY))
                        {
                            mData[cellY * mWidthScreens + col] |= (uint)(THAutoMapCellFlags.AUTOMAP_NORTH_DOOR);
                            break;
                        }
                    }
                }
            }

            if (roomBounds.Bottom == camBounds.Bottom)
            {
                int cellY = camBounds.Bottom - 1;
                for (int col = camBounds.X; col < camBounds.Right; col++)
                {
                    int tileY = tileBounds.Bottom;
                    int min = col * SCREEN_TILE_WIDTH;
                    int max = min + SCREEN_TILE_WIDTH;
                    for (int tileX = min; tileX < max; tileX++)
                    {
                        if (tileMapGroup.GetPassable(tileX, tileY))
                        {
                            mData[cellY * mWidthScreens + col] |= (uint)(THAutoMapCellFlags.AUTOMAP_SOUTH_DOOR);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the four edge door flags that AutoMapRoom or AutoMapCamBounds would have set for
        /// these cells. It probes the same tiles, so only cells with a passable tile outside lose
        /// the flag. Room ids stamped into the cells are left in place.
        /// </summary>
        internal void ClearCamBounds(THRoom room, Rectangle camBounds)
        {
            uint id = room.GetAutoMapID();

            if (!mRoomDictionary.ContainsKey(id))
            {
                THDebug.Print(THLogPriority.ERROR, "Attempted to clear cam bounds of room " + id +
                    " but it was never mapped to begin with. Roomname: " + room.GetName());
            }

            // An id that was never mapped leaves this null, and the door flags below are still
            // cleared.
            THAutoMapRoom autoMapRoom;
            mRoomDictionary.TryGetValue(id, out autoMapRoom);

            Rectangle tileBounds = room.GetTileBounds();
            THTileMapGroup tileMapGroup = room.GetTileMapGroup();

            // Runs on all four edges of camBounds, whether or not they coincide with the room's
            // edges.
            int cellX = camBounds.Left;
            for (int row = camBounds.Y; row < camBounds.Bottom; row++)
            {
                int tileX = tileBounds.X - 1;
                int min = row * SCREEN_TILE_HEIGHT;
                int max = min + SCREEN_TILE_HEIGHT;
                for (int tileY = min; tileY < max; tileY++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[row * mWidthScreens + cellX] &= ~((uint)(THAutoMapCellFlags.AUTOMAP_WEST_DOOR));
                        break;
                    }
                }
            }

            cellX = camBounds.Right - 1;
            for (int row = camBounds.Y; row < camBounds.Bottom; row++)
            {
                int tileX = tileBounds.Right;
                int min = row * SCREEN_TILE_HEIGHT;
                int max = min + SCREEN_TILE_HEIGHT;
                for (int tileY = min; tileY < max; tileY++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[row * mWidthScreens + cellX] &= ~((uint)(THAutoMapCellFlags.AUTOMAP_EAST_DOOR));
                        break;
                    }
                }
            }

            int cellY = camBounds.Top;
            for (int col = camBounds.X; col < camBounds.Right; col++)
            {
                int tileY = tileBounds.Y - 1;
                int min = col * SCREEN_TILE_WIDTH;
                int max = min + SCREEN_TILE_WIDTH;
                for (int tileX = min; tileX < max; tileX++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[cellY * mWidthScreens + col] &= ~((uint)(THAutoMapCellFlags.AUTOMAP_NORTH_DOOR));
                        break;
                    }
                }
            }

            cellY = camBounds.Bottom - 1;
            for (int col = camBounds.X; col < camBounds.Right; col++)
            {
                int tileY = tileBounds.Bottom;
                int min = col * SCREEN_TILE_WIDTH;
                int max = min + SCREEN_TILE_WIDTH;
                for (int tileX = min; tileX < max; tileX++)
                {
                    if (tileMapGroup.GetPassable(tileX, tileY))
                    {
                        mData[cellY * mWidthScreens + col] &= ~((uint)(THAutoMapCellFlags.AUTOMAP_SOUTH_DOOR));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a door flag for a visible door, with the side chosen by where the door's top-left
        /// cell lies relative to the room's automap bounds. Hidden doors leave the map unchanged.
        /// </summary>
        internal void AutoMapUdugDoor(THRoom room, THUdugDoor door)
        {
            Rectangle autoMapBounds = room.GetAutoMapBounds();

            if (!door.GetVisible())
            {
                return;
            }

            Point position = GetMapPosition(door.GetLeftTopCoord());
            // For a horizontal door whose cell lies left of the room, the cell to its right gets a
            // west door; otherwise the door's own cell gets an east door.
            if (door.GetOrientation() == THDoorOrientation.HORIZONTAL)
            {
                if (position.X < autoMapBounds.X)
                {
                    mData[position.Y * mWidthScreens + position.X + 1] |= (uint)(THAutoMapCellFlags.AUTOMAP_WEST_DOOR);
                }
                else
                {
                    mData[position.Y * mWidthScreens + position.X] |= (uint)(THAutoMapCellFlags.AUTOMAP_EAST_DOOR);
                }
            }
            else if (door.GetOrientation() == THDoorOrientation.VERTICAL)
            {
                // For a vertical door above the room, the cell below gets a north door; otherwise
                // the door's own cell gets a south door.
                if (position.Y < autoMapBounds.Y)
                {
                    mData[(position.Y + 1) * mWidthScreens + position.X] |= (uint)(THAutoMapCellFlags.AUTOMAP_NORTH_DOOR);
                }
                else
                {
                    mData[position.Y * mWidthScreens + position.X] |= (uint)(THAutoMapCellFlags.AUTOMAP_SOUTH_DOOR);
                }
            }
        }

        /// <summary>
        /// Changes only the stored rectangle of a known room. Cells are not stamped again, and
        /// unknown ids are ignored.
        /// </summary>
        internal void UpdateRoomBounds(THRoom room, Rectangle autoMapBounds)
        {
            uint id = room.GetAutoMapID();

            if (mRoomDictionary.ContainsKey(id))
            {
                THAutoMapRoom autoMapRoom = mRoomDictionary[id];
                autoMapRoom.mX = autoMapBounds.X;
                autoMapRoom.mY = autoMapBounds.Y;
                autoMapRoom.mWidth = autoMapBounds.Width;
                autoMapRoom.mHeight = autoMapBounds.Height;
            }
        }

        internal List<THAutoMapRoom> GetRooms()
        {
            return mRooms;
        }

        internal Dictionary<uint, THAutoMapRoom> GetRoomDictionary()
        {
            return mRoomDictionary;
        }

        /// <summary>
        /// Coordinates outside the grid read as NONE. Inside it, the whole cell is returned,
        /// room-index bits included.
        /// </summary>
        public THAutoMapCellFlags GetDataAtCell(int x, int y)
        {
            if (y >= 0 && y < mHeightScreens &&
                x >= 0 && x < mWidthScreens)
            {
                int index = y * mWidthScreens + x;
                return (THAutoMapCellFlags)mData[index];
            }
            return THAutoMapCellFlags.NONE;
        }

        /// <summary>
        /// Pixel lookup through GetMapPosition, e.g. (900, 250) reads cell (2, 1).
        /// </summary>
        public THAutoMapCellFlags GetDataAtPixel(Vector2 position)
        {
            Point mapPosition = GetMapPosition(position);
            return GetDataAtCell(mapPosition.X, mapPosition.Y);
        }

        /// <summary>
        /// Replaces the grid with the given array itself; its length is not checked against the
        /// screen dimensions.
        /// </summary>
        internal void SetData(uint[] data)
        {
            mData = data;
        }
    }
}
