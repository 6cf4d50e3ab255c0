using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Root element deserialized from an NPC XML file; each THNPCData element becomes one entry in
    /// the list.
    /// </summary>
    public class THNPCSettings
    {
        [System.Xml.Serialization.XmlElement("THNPCData")]
        public List<THNPCData> mNPCDataList;
    }

    class THNPCFactory
    {
        /// <summary>
        /// Shared by every factory instance and keyed by class name, so registering once makes a
        /// creator available to all levels.
        /// </summary>
        public static Dictionary<string, THNPCCreationDelegate> mCreationDelegates = new Dictionary<string, THNPCCreationDelegate>();

        // Various NPC settings
        private Dictionary<string, THNPCData> mNPCData;     // NPC data for NPC creation
        private int mNumGlitchableNPCs;     // How many NPCs in this level can be glitched

        public static void AddDelegate(string name, THNPCCreationDelegate creator)
        {
            // Guards against the static field having been cleared to null; the initializer
            // otherwise always sets it.
            if (mCreationDelegates == null)
            {
                mCreationDelegates = new Dictionary<string, THNPCCreationDelegate>();
            }

            // Warn about accidentally overriding settings
            if (mCreationDelegates.ContainsKey(name))
            {
                // The first registration wins; a later delegate under the same name is ignored.
                THDebug.PrintVerbose("NPC factory already contains a creation delegate for npc " + name);
                return;
            }

            mCreationDelegates[name] = creator;
        }

        //
        // Constructor
        //

        internal THNPCFactory()
        {
            mNPCData = new Dictionary<string, THNPCData>();
        }

        /// <summary>
        /// Later entries with the same name replace earlier ones, even across files, but the
        /// glitchable count still rises for each hackable entry, so duplicates are counted twice.
        /// </summary>
        internal void LoadNPCs(string xmlFile)
        {
            // Deserialize the settings file and add NPC settings to this factory
            {
                THNPCSettings settings = (THNPCSettings)THXMLDataLoader.Deserialize(xmlFile, typeof(THNPCSettings));
                foreach (THNPCData npcData in settings.mNPCDataList)
                {
                    // Add to the dictionary of available NPCs
                    mNPCData[npcData.mName] = npcData;

                    // If NPC has a melee weapon, add it to the factory
                    if (npcData.mMeleeWeapon != null)
                    {
                        // Owner and type are forced here so the XML never has to state them for
                        // NPC melee weapons.
                        npcData.mMeleeWeapon.mOwnerType = THOwnerType.NPC;
                        npcData.mMeleeWeapon.mType = THWeaponType.MELEE;
                        // Built with no owner; the weapon is only registered with the weapon
                        // factory here, not bound to an NPC.
                        THWeapon meleeWeapon = new THWeapon(null, npcData.mMeleeWeapon, null, null);
                        DalviLin.GetGameplay().GetWeaponFactory().AddWeapon(meleeWeapon);
                    }

                    // Indirect properties
                    THLocomotorData locomotorData = npcData.mLocomotorData;
                    if (locomotorData != null)
                    {
                        // Cache NPC pathing for optimization
                        DalviLin.GetGameplay().GetPathManager().CachePathParams(locomotorData);
                    }

                    if (npcData.mHackable)
                    {
                        ++mNumGlitchableNPCs;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name rather than throwing.
        /// </summary>
        public THNPCData GetNPCData(string name)
        {
            if (mNPCData.ContainsKey(name))
            {
                return mNPCData[name];
            }

            return null;
        }

        public int GetNumGlitchableNPCs()
        {
            return mNumGlitchableNPCs;
        }

        public THNPC Create(ContentManager content, THMapObject mapObject)
        {
            // The spawn position is the bottom center of the placed object, after the editor's
            // flip and rotation are applied.
            RectangleF mapObjBounds = mapObject.GetBounds();
            Vector2 bottomCenter = mapObjBounds.GetBottomCenter();

            // If NPC was placed with vertical flip, flip it about its center instead of its top left
            if (mapObject.mFlipV)
            {
                // Translate bottom center to origin
                Vector2 trans = bottomCenter - mapObjBounds.GetTopLeft();
                // Flip it
                trans.Y = mapObjBounds.Height - trans.Y;
                // Translate back to map coordinates
                bottomCenter = mapObjBounds.GetTopLeft() + trans;
            }

            // If NPC was placed with rotation in the editor, rotate around its bottom left corner
            if (mapObject.mRotation != 0.0f)
            {
                // Translate bottom center to origin
                Vector2 trans = bottomCenter - mapObjBounds.GetBottomLeft();

                // Rotation pivots on the bottom-left corner. For a 32-wide object turned 90
                // degrees, the offset (16, 0) becomes about (0, 16) from that corner.
                Matrix rotM = Matrix.CreateRotationZ(THUtil.DegreesToRadians(mapObject.mRotation));

                // Rotate the translated point
                trans = Vector2.Transform(trans, rotM);

                // Translate back to map coordinates
                bottomCenter = mapObjBounds.GetBottomLeft() + trans;
            }

            return Create(content, mapObject, mapObject.mName, bottomCenter, mapObject.mFlipH, mapObject.mFlipV);
        }

        // Use the given map object data, but spawn the named NPC at the specified position
        public THNPC Create(ContentManager content, THMapObject mapObject, string name, Vector2 position,
                            bool flipH = false, bool flipV = false)
        {
            if (mNPCData.ContainsKey(name))
            {
                THNPCData npcData = mNPCData[name];

                // Check to see if this NPC respawns
                if (npcData.mPersistent && mapObject != null)
                {
                    // Save data is looked up by map object ID, so persistence only works for NPCs
                    // spawned from the map.
                    THNPCSaveData saveData = DalviLin.mGame.GetCurrentSave().GetNPCSaveData(mapObject.mID);
                    if (saveData != null && !saveData.mIsAlive)
                    {
                        // NPC is dead which means it was killed before playing, drop any item bag contents
                        string dropName = mapObject.GetProperty("ItemBagDrop");
                        if (dropName != null)
                        {
                            THItemBag itemBag = DalviLin.mGame.GetItemFactory().CreateItemBag(dropName);
                            if (itemBag != null)
                            {
                                RectangleF bounds = mapObject.GetBounds();
                                // Half the larger side, with a floor of 16. A 40x24 object gives a
                                // radius of 20; an 8x8 one gives 8.
                                float spawnRadius = Math.Max(Math.Max(bounds.Width, bounds.Height), 16.0f) * 0.5f;
                                itemBag.SpawnContents(content, bounds.Center, spawnRadius);
                            }
                        }

                        // A dead persistent NPC never spawns; only its loot is dropped, and that
                        // happens every time the map loads.
                        return null;
                    }
                }

                // Create the NPC
                return Create(content, mapObject, npcData, position, flipH, flipV);
            }

            return null;
        }

        // Fully specify data for NPC creation, managed mostly by classes and methods derived from THNPC
        public THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position,
                            bool flipH, bool flipV)
        {
            string npcCreationClassName;

            // An explicit class lets several NPC definitions share one creation delegate;
            // otherwise the NPC's own name is used.
            if (!String.IsNullOrEmpty(npcData.mClass))
            {
                npcCreationClassName = npcData.mClass;
            }
            else
            {
                npcCreationClassName = npcData.mName;
            }

            if (mCreationDelegates.ContainsKey(npcCreationClassName))
            {
                // The delegate may itself return null; callers must handle a null result from
                // every Create overload.
                return mCreationDelegates[npcCreationClassName](content, mapObject, npcData, position, flipH, flipV);
            }

            return null;
        }

        public THNPC CorruptNPC(THNPC sourceNPC)
        {
            THNPC newNPC = null;
            THNPCData sourceData = sourceNPC.GetNPCData();

            // Throws if the source has no glitch NPC name or that name isn't loaded. The data is
            // copied so changes don't leak into the shared definition.
            THNPCData corruptedData = new THNPCData(mNPCData[sourceData.mGlitchNPC]);

            bool isFlipH = sourceNPC.GetSprite().GetFlip() == SpriteEffects.FlipHorizontally;
            // Only one flag can be true, because a combined horizontal and vertical flip matches
            // neither comparison.
            bool isFlipV = sourceNPC.GetSprite().GetFlip() == SpriteEffects.FlipVertically;

            newNPC = Create(DalviLin.GetGameplay().GetContent(), null, corruptedData, sourceNPC.GetPosition(), isFlipH, isFlipV);
            if (newNPC == null)
            {
                return null;
            }

            newNPC.SetGlitched(true, THGlitchType.ADDRESS);

            // Set texture to use the older texture
            THSprite newSprite = newNPC.GetSprite() as THSprite;
            if (newSprite != null)
            {
                THSprite oldSprite = sourceNPC.GetSprite() as THSprite;
                // Assumes the source sprite is also a THSprite; otherwise oldSprite is null and
                // this throws.
                newSprite.SetTexture(oldSprite.GetTexture());
            }

            // Make sure corrupted NPC doesn't have more health than the original
            newNPC.mHitPoints = Math.Min(sourceNPC.mHitPoints, newNPC.mHitPoints);

            // Don't allow another attack right away
            newNPC.SetGlitchCooldown(120.0f);

            // Preserve the glitch types of the original NPC
            newNPC.SetGlitchTypes(sourceNPC.GetGlitchTypes());

            return newNPC;
        }

        public bool Contains(string name)
        {
            return mNPCData.ContainsKey(name);
        }
    }
}
