using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Root element deserialized from a weapon XML file; each THWeaponData element becomes one
    /// entry in the list.
    /// </summary>
    public class THWeaponSettings
    {
        [System.Xml.Serialization.XmlElement("THWeaponData")]
        public List<THWeaponData> mWeaponDataList;
    }

    /// <summary>
    /// Builds every weapon named in the weapon XML files once, and hands out those shared
    /// instances by name. A weapon whose name has no registered creation delegate is a plain
    /// THWeapon.
    /// </summary>
    class THWeaponFactory
    {
        /// <summary>
        /// Shared by every factory instance and keyed by weapon name, so registering once at
        /// start-up makes a creator available to every game.
        /// </summary>
        public static Dictionary<string, THWeaponCreationDelegate> mCreationDelegates = new Dictionary<string, THWeaponCreationDelegate>();

        private Dictionary<string, THWeaponData> mWeaponData;      // Weapon data for weapon creation
        private Dictionary<string, THWeapon> mWeapons;             // The shared weapon instances
        private Dictionary<string, THSpriteSheetData> mSpriteSheets; // Sprite sheets by file name
        private Dictionary<string, Texture2D> mTextures;           // Sprite sheet textures by file name

        public static void AddDelegate(string name, THWeaponCreationDelegate creator)
        {
            // Warn about accidentally overriding settings
            if (mCreationDelegates.ContainsKey(name))
            {
                // The first registration wins; a later delegate under the same name is ignored.
                THDebug.PrintVerbose("Weapon factory already contains a creation delegate for weapon " + name);
                return;
            }

            mCreationDelegates[name] = creator;
        }

        //
        // Constructor
        //

        internal THWeaponFactory(ContentManager content)
        {
            mWeaponData = new Dictionary<string, THWeaponData>();
            mWeapons = new Dictionary<string, THWeapon>();
            mSpriteSheets = new Dictionary<string, THSpriteSheetData>();
            mTextures = new Dictionary<string, Texture2D>();
        }

        /// <summary>
        /// Later entries with the same name replace earlier ones, even across files.
        /// </summary>
        internal void LoadWeapons(ContentManager content, string xmlFile)
        {
            THWeaponSettings settings = (THWeaponSettings)THXMLDataLoader.Deserialize(xmlFile, typeof(THWeaponSettings));
            if (settings.mWeaponDataList == null)
            {
                return;
            }

            foreach (THWeaponData weaponData in settings.mWeaponDataList)
            {
                mWeaponData[weaponData.mName] = weaponData;
                mWeapons[weaponData.mName] = CreateWeapon(content, weaponData.mName);
            }
        }

        /// <summary>
        /// Lets each weapon look up the other weapons it uses, once all are loaded.
        /// </summary>
        internal void InitWeapons()
        {
            foreach (THWeapon weapon in mWeapons.Values)
            {
                weapon.Init();
            }
        }

        /// <summary>
        /// Returns null for an unknown name rather than throwing.
        /// </summary>
        public THWeaponData GetWeaponData(string name)
        {
            if (name != null && mWeaponData.ContainsKey(name))
            {
                return mWeaponData[name];
            }

            return null;
        }

        /// <summary>
        /// Returns the shared instance of the named weapon, or null for an unknown name.
        /// </summary>
        public THWeapon GetWeapon(string name)
        {
            if (name != null && mWeapons.ContainsKey(name))
            {
                return mWeapons[name];
            }

            return null;
        }

        /// <summary>
        /// Builds a new instance of the named weapon, for users that need their own (such as
        /// lasers, which keep per-user sprites). Returns null for an unknown name.
        /// </summary>
        public THWeapon CreateWeapon(ContentManager content, string name)
        {
            THWeaponData weaponData = GetWeaponData(name);
            if (weaponData == null)
            {
                THDebug.Print(THLogPriority.WARN, "Weapon factory has no weapon data for weapon " + name);
                return null;
            }

            THSpriteData spriteData = null;
            Texture2D texture = null;
            if (!string.IsNullOrEmpty(weaponData.mSpriteSheet))
            {
                THSpriteSheetData spriteSheet;
                if (!mSpriteSheets.TryGetValue(weaponData.mSpriteSheet, out spriteSheet))
                {
                    spriteSheet = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/" + weaponData.mSpriteSheet, typeof(THSpriteSheetData));
                    mSpriteSheets[weaponData.mSpriteSheet] = spriteSheet;
                    mTextures[weaponData.mSpriteSheet] = content.Load<Texture2D>("Art/Sprites/Packed/" + spriteSheet.mSpriteData.mTextureName);
                }
                spriteData = spriteSheet.mSpriteData;
                texture = mTextures[weaponData.mSpriteSheet];
            }

            THWeaponCreationDelegate creator;
            if (mCreationDelegates.TryGetValue(name, out creator))
            {
                return creator(content, weaponData, spriteData, texture);
            }

            return new THWeapon(content, weaponData, spriteData, texture);
        }

        /// <summary>
        /// Adds a weapon built elsewhere (an NPC's melee weapon) under its data name.
        /// </summary>
        internal void AddWeapon(THWeapon weapon)
        {
            mWeaponData[weapon.mWeaponData.mName] = weapon.mWeaponData;
            mWeapons[weapon.mWeaponData.mName] = weapon;
        }

        internal void Shutdown()
        {
            foreach (THWeapon weapon in mWeapons.Values)
            {
                weapon.Shutdown();
            }
            mWeapons.Clear();
            mWeaponData.Clear();
        }
    }
}
