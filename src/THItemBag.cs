/*
 * Two XML types describe named bags of entries that spawn room contents. THItemBag copies a bag's
 * entries into a list that keeps order and a dictionary that maps names to entries. CreateItem
 * builds one object per entry, depending on the map object type and, for items, on the item type.
 * SpawnContents creates every entry at one position and adds NPCs and urns to the current room.
 * For drop items it calls CreateDrops with the entry's count and the given radius; other items are
 * added directly.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    public class THItemBagEntry
    {
        /// <summary>
        /// When attributes are absent, an entry defaults to an Item named "GudAnnaBombDrop".
        /// </summary>
        [XmlAttribute(AttributeName = "mMapObjectType")]
        public THMapObjectType mMapObjectType = THMapObjectType.Item;

        [XmlAttribute(AttributeName = "mName")]
        public string mName = "GudAnnaBombDrop";

        [XmlAttribute(AttributeName = "mContainedItemName")]
        public string mContainedItemName;

        /// <summary>
        /// Only used for health and nano drops, as the number of drops passed to CreateDrops.
        /// </summary>
        [XmlAttribute(AttributeName = "mCount")]
        public int mCount;

        public THItemBagEntry()
        {
        }

        /// <summary>
        /// Copies each field so a runtime bag holds its own entries, apart from the loaded settings
        /// data.
        /// </summary>
        public THItemBagEntry(THItemBagEntry other)
        {
            mMapObjectType = other.mMapObjectType;
            mName = other.mName;
            mContainedItemName = other.mContainedItemName;
            mCount = other.mCount;
        }
    }

    public class THItemBagData
    {
        [XmlAttribute(AttributeName = "mName")]
        public string mName;

        [XmlElement("THItemBagEntry")]
        public List<THItemBagEntry> mItemBagEntries;
    }

    class THItemBag
    {
        List<THItemBagEntry> mList;
        Dictionary<String, THItemBagEntry> mDictionary;

        /// <summary>
        /// Requires a non-null entry list. Duplicate names all stay in the list, but the dictionary
        /// keeps only the last one.
        /// </summary>
        internal THItemBag(THItemBagData data)
        {
            mDictionary = new Dictionary<String, THItemBagEntry>();
            mList = new List<THItemBagEntry>();

            for (int i = 0; i < data.mItemBagEntries.Count; i++)
            {
                THItemBagEntry newEntry = new THItemBagEntry(data.mItemBagEntries[i]);

                mList.Add(newEntry);
                // The indexer assignment overwrites an existing name instead of throwing as Add
                // would.
                mDictionary[newEntry.mName] = newEntry;
            }
        }

        internal int GetNumEntries()
        {
            return mList.Count;
        }

        internal List<THItemBagEntry> GetEntries()
        {
            return mList;
        }

        internal THItemBagEntry GetEntry(String name)
        {
            if (mDictionary.ContainsKey(name))
            {
                return mDictionary[name];
            }

            // An unknown name yields null.
            return null;
        }

        internal THItemBagEntry GetEntry(int index)
        {
            return mList[index];
        }

        internal int GetCount()
        {
            return mList.Count;
        }

        /// <summary>
        /// A linear scan; an unknown name returns 0, the same index as the first entry.
        /// </summary>
        internal int GetIndex(String name)
        {
            for (int i = 0; i < mList.Count; i++)
            {
                if (mList[i].mName == name)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns null in several cases: an urn whose item is already acquired, an item type not
        /// listed below, or a map object type with no case.
        /// </summary>
        internal DalviLinObject CreateItem(THItemBagEntry entry, Vector2 position, ContentManager content)
        {
            DalviLinObject result = null;
        
            switch (entry.mMapObjectType)
            {
            case THMapObjectType.ApocalypseUrn:
                // An urn is spawned only while the save has not yet acquired the item it holds.
                if (!DalviLin.mGame.GetCurrentSave().IsItemAcquired(entry.mContainedItemName))
                {
                    THNPCData npcData = DalviLin.GetGameplay().GetNPCFactory().GetNPCData(entry.mName);
                    // The factory result is cast to THApocalypseUrn to attach the contained item's
                    // name.
                    result = DalviLin.GetGameplay().GetNPCFactory().Create(content, null, npcData.mName, position, false, false);
                    (result as THApocalypseUrn).SetItem(entry.mContainedItemName);
                }
                break;
            case THMapObjectType.Item:

                THItemData itemData = DalviLin.mGame.GetItemFactory().GetItemData(entry.mName);

                switch (itemData.mItemRecord.mType)
                {
                // Drop types go through CreateConsumable; the node types below go through
                // CreateNonConsumable.
                case THItemType.NANO_DROP:
                case THItemType.HEALTH_DROP:

                    result = DalviLin.mGame.GetItemFactory().CreateConsumable(entry.mName, position);
                    break;

                case THItemType.HEALTH_NODE:
                case THItemType.HEALTH_NODE_FRAGMENT:
                case THItemType.POWER_NODE:
                case THItemType.POWER_NODE_FRAGMENT:
                case THItemType.RANGE_NODE:
                case THItemType.SIZE_NODE:

                    result = DalviLin.mGame.GetItemFactory().CreateNonConsumable(entry.mName, position);
                    break;
                }                
                break;
            case THMapObjectType.NPC:

                THNPCData npcData1 = DalviLin.GetGameplay().GetNPCFactory().GetNPCData(entry.mName);
                result = DalviLin.GetGameplay().GetNPCFactory().Create(content, null, npcData1.mName, position, false, false);
                break;

            }

            return result;
        }

        internal void SpawnContents(ContentManager content, Vector2 position, float radius = 0)
        {
            // Entries spawn in list order, all at the same position.
            foreach (THItemBagEntry entry in mList)
            {
                DalviLinObject item = CreateItem(entry, position, content);

                if (item != null)
                {
                    switch (entry.mMapObjectType)
                    {
                        case THMapObjectType.ApocalypseUrn:
                        case THMapObjectType.NPC:
                            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(item);
                            break;

                        case THMapObjectType.Item:

                            THItemType itemType = DalviLin.mGame.GetItemFactory().GetItemData(entry.mName).mItemRecord.mType;

                            // For drops, the object from CreateItem only serves as the non-null
                            // check. CreateDrops spawns mCount fresh drops around the position
                            // within the radius, which defaults to 0.
                            if (itemType == THItemType.HEALTH_DROP || itemType == THItemType.NANO_DROP)
                            {
                                DalviLin.mGame.GetItemFactory().CreateDrops(entry.mCount, position, radius, entry.mName);
                            }
                            else
                            {
                                DalviLin.GetGameplay().GetCurrentRoom().AddItem(item);
                            }
                            break;
                    }
                }
            }
        }
    }
}
