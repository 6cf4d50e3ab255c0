using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Builds an NPC for a factory name (THNPCFactory); each NPC class registers its static Create.
    /// </summary>
    internal delegate THNPC THNPCCreationDelegate(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV);

    /// <summary>
    /// Builds a weapon for a factory name (THWeaponFactory).
    /// </summary>
    internal delegate THWeapon THWeaponCreationDelegate(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture);

    /// <summary>
    /// Builds an AI action for its data's class name (THAIActionFactory).
    /// </summary>
    internal delegate THAIAction THAIActionCreationDelegate(THAIActionData actionData, THAINPC npc, ContentManager content);

    /// <summary>
    /// Builds a game state for a name (DalviLinStateFactory).
    /// </summary>
    internal delegate DalviLinState DalviLinStateCreationDelegate(ContentManager content);

    /// <summary>
    /// Called by a sprite when an animation finishes or fires an event; name is the animation or
    /// event name.
    /// </summary>
    internal delegate void THSpriteDelegate(THBaseSprite sprite, string name);

    /// <summary>
    /// Applied to one tile of a tile map group (THTileMapGroup.ApplyTileDelegate).
    /// </summary>
    internal delegate void THTileDelegate(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index);

    /// <summary>
    /// Callback for a stage of an AI action (OnBegin, OnExecute, OnEnd).
    /// </summary>
    internal delegate void THAIActionDelegate(THAIAction action);
}
