/*
 * Defines a drone that repeatedly hands out one entry of an item bag named by map properties. Its
 * state machine runs IDLE → OPEN → DISPENSE → CLOSE → IDLE: on a timer it opens its door and
 * creates the object, adds it to the room once the door has opened, holds the door for a while,
 * then closes it. The drone waits while the entry's count is zero or while the last object it
 * created is still alive. An instant NEXT hack moves to the following bag entry. SetCurrentItem
 * also chooses the pulse color, and Draw renders the not-yet-added object and a black backing
 * behind the door.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex {
    // THDispenserDrone
    // Drone that periodically dispenses items or NPCs from an item bag; hacking it cycles to the next entry.
    [THFactory(typeof(THDispenserDrone))]
    internal class THDispenserDrone : THNPC {
        private enum THDispenserDroneState {
            IDLE,
            OPEN,
            DISPENSE,
            CLOSE
        };

        /// <summary>
        /// Starts as IDLE, the enum's first value.
        /// </summary>
        private THDispenserDroneState mState;

        private ContentManager mContent = null;

        /// <summary>
        /// IDLE countdown to the next spawn. It counts down only while no earlier spawn is alive,
        /// so the 180-frame SPAWN_INTERVAL runs from when that object is gone, not from when it
        /// appeared.
        /// </summary>
        private float mElapsedFrames = 0.0f;
        /// <summary>
        /// Frames the door stays open after the object joins the room.
        /// </summary>
        private float mDispenseFrames = 0.0f;

        private const float SPAWN_INTERVAL = 180.0f;
        private const float DISPENSE_FRAMES = 30.0f;

        private THItemBag mItemBag;
        private THItemBagEntry mCurrentItem;

        /// <summary>
        /// Type of the entry at the moment of the last spawn; AddItemToRoom and Draw use it instead
        /// of the current entry.
        /// </summary>
        private THMapObjectType mLastMapObjectType = THMapObjectType.Item;

        private int mCurrentItemIndex;

        private THItemType mItemType;

        /// <summary>
        /// Most recent spawn, or null. It blocks new spawns while alive and is drawn by the drone
        /// during OPEN.
        /// </summary>
        private DalviLinObject mLastObject;
        private bool mLastWasConsumable;

        /// <summary>
        /// Scaled by the pulse value in ComputePulseColor, so black gives no glow.
        /// </summary>
        private Color mPulseColor = Color.Black;
        /// <summary>
        /// Passed as 1 / rate to GetPulseValue; it is 3 while the spawn countdown runs and 1
        /// otherwise.
        /// </summary>
        private float mPulseRate = 1.0f;

        private THSprite mDoorSprite;

        public THDispenserDrone(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position) :
            base(content, npcData, position, null) {
            mContent = content;

            mSprite.PlayAnimation("Idle", true);

            // The door sprite shares the body's sprite data and texture and rides on attachment 0
            // of the body sprite.
            mDoorSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
            mDoorSprite.PlayAnimation("DoorIdle", true);

            ((THSprite)mSprite).AttachSprite(mDoorSprite, 0);

            mSprite.SetPosition(position);

            mSprite.SetLockToBeat(true);

            // Both the bag and its starting entry come from map object properties.
            string itemBagName = mapObject.GetProperty("ItemBag");
            string defaultItem = mapObject.GetProperty("DefaultItem");

            mItemBag = DalviLin.mGame.GetItemFactory().CreateItemBag(itemBagName);

            int index = mItemBag.GetIndex(defaultItem);

            SetCurrentItem(index);

            // Random first delay between 30 and 89 frames (Next's upper bound is exclusive), so
            // each drone gets its own starting point.
            mElapsedFrames = mRandom.Next((int)DISPENSE_FRAMES, 90);

            mSprite.SetSpriteCollisionFlags(THSpriteCollisionFlags.DISABLED);
        }

        public static void AddToFactory() {
            THNPCFactory.AddDelegate("THDispenserDrone", Create);
        }

        // Creates the item object according to the data in the map editor
        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV) {

            return new THDispenserDrone(content, mapObject, npcData, position);
        }

        protected override void ApplyInstantHack(THHackEffect hack) {
            base.ApplyInstantHack(hack);

            // OnApply runs before the hack's type is inspected.
            hack.OnApply(this);

            switch (hack.mData.mType) {
                case THHackEffectType.NEXT:
                    // Wraps to the first entry; with 3 entries, index 2 goes to 0. An object
                    // already spawned is unaffected.
                    mCurrentItemIndex = (mCurrentItemIndex + 1) % mItemBag.GetCount();
                    SetCurrentItem(mCurrentItemIndex);
                    break;
            }
        }

        // Computes the pulsing color
        internal override Vector4 ComputePulseColor() {
            // Result is the pulse color vector times the pulse value, with the rate taken from
            // mPulseRate and the drone's NPC index also passed in.
            float pulseValue = DalviLin.mGame.mAudio.GetPulseValue(1.0f / mPulseRate, 1.5f, (float)mNPCIndex + 0.5f);

            return mPulseColor.ToVector4() * pulseValue;
        }

        private void SetCurrentItem(int index) {
            // Reset to NONE so NPC entries, which set their color from NPC data, fall through the
            // item-type switch below.
            mItemType = THItemType.NONE;

            mCurrentItem = mItemBag.GetEntry(index);
            mCurrentItemIndex = index;

            switch (mCurrentItem.mMapObjectType) {
                case THMapObjectType.ApocalypseUrn:
                    // Urns are checked by the item they contain and items by their own name. An
                    // already acquired one gets count 0, so it is never dispensed and IDLE shows
                    // it black.
                    if (DalviLin.mGame.GetCurrentSave().IsItemAcquired(mCurrentItem.mContainedItemName)) {
                        mCurrentItem.mCount = 0;
                    } else {
                        THItemData data = DalviLin.mGame.GetItemFactory().GetItemData(mCurrentItem.mContainedItemName);
                        mItemType = data.mItemRecord.mType;
                    }
                    break;
                case THMapObjectType.Item:
                    if (DalviLin.mGame.GetCurrentSave().IsItemAcquired(mCurrentItem.mName)) {
                        mCurrentItem.mCount = 0;
                    } else {
                        THItemData data = DalviLin.mGame.GetItemFactory().GetItemData(mCurrentItem.mName);
                        mItemType = data.mItemRecord.mType;
                    }
                    break;
                case THMapObjectType.NPC:
                    {
                        THNPCData data = DalviLin.GetGameplay().GetNPCFactory().GetNPCData(mCurrentItem.mName);
                        // NPC data stores its pulse color as a Vector4 whose components are cast
                        // straight to bytes.
                        mPulseColor = new Color((byte)data.mPulseColor.X, (byte)data.mPulseColor.Y, (byte)data.mPulseColor.Z, (byte)data.mPulseColor.W);
                    }
                    break;
            }
            switch (mItemType) {
                case THItemType.HEALTH_NODE:
                case THItemType.HEALTH_NODE_FRAGMENT:
                    mPulseColor = new Color(255, 0, 0, 255);
                    break;
                case THItemType.HEALTH_DROP:
                    mPulseColor = new Color(192, 0, 0, 192);
                    break;
                case THItemType.APOCALYPSE_NODE:
                    mPulseColor = new Color(0, 209, 183, 255);
                    break;
                case THItemType.GUDANNA_BOMB_DROP:
                    break;
                case THItemType.NANO_DROP:
                    mPulseColor = new Color(10, 255, 224, 255);
                    break;
                case THItemType.LORE:
                    break;
                default:
                    break;
            }
        }

        private void SpawnItem() {
            mLastObject = null;
            mLastWasConsumable = false;
            // An empty entry dispenses nothing and leaves mLastObject null, which lets IDLE keep
            // showing black.
            if (mCurrentItem.mCount == 0)
                return;

            mLastObject = mItemBag.CreateItem(mCurrentItem, mPosition, mContent);
            mLastWasConsumable = false;
            // Only THItem results can be consumable; the flag picks the draw path in Draw.
            if (mLastObject is THItem && ((THItem)mLastObject).mItemData.mItemRecord.mConsumable) {
                mLastWasConsumable = true;
            }
            if (mLastObject != null) {
                mLastObject.SetPosition(mPosition);
                // align the bottom of the object with the drone's position

                RectangleF objBounds = mLastObject.GetSprite().GetWorldCollisionBounds().CreateBoundingRect();
                // Example: drone Y=200 and object bottom at 212 after first placement gives diff
                // 12, so the object moves to Y=188 and its bottom sits at 200.
                float diff = objBounds.Bottom - mPosition.Y;

                Vector2 objPos = mPosition;
                objPos.Y -= diff;
                mLastObject.SetPosition(objPos);
            }
            // Type and count update even when CreateItem returned null.
            mLastMapObjectType = mCurrentItem.mMapObjectType;
            mCurrentItem.mCount--;
        }

        private void AddItemToRoom() {
            // mLastObject may be null when CreateItem returned nothing; this switches on the
            // type recorded at spawn, which a hack during OPEN does not change.
            switch (mLastMapObjectType) {
                case THMapObjectType.ApocalypseUrn:
                case THMapObjectType.NPC:
                    DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mLastObject);
                    break;
                case THMapObjectType.Item:
                    // Consumables go to their own room list; other items are added as plain items.
                    if (mLastObject is THConsumableItem)
                        DalviLin.GetGameplay().GetCurrentRoom().AddConsumable(mLastObject);
                    else
                        DalviLin.GetGameplay().GetCurrentRoom().AddItem(mLastObject);
                    break;
            }
        }

        // Update this NPC
        protected override void UpdateInternal(float elapsedFrames) {
            // Dying or paused drones freeze their state machine, but the base update still runs.
            if (mIsAlive && !mIsDying && !mPaused) {
                switch (mState) {
                    case THDispenserDroneState.IDLE:
                        // IDLE has three cases: an empty entry goes dark, a living spawn pauses
                        // the timer, and otherwise it pulses faster and counts down.
                        if (mCurrentItem.mCount == 0) {
                            mPulseColor = Color.Black;
                            mPulseRate = 1.0f;
                        } else if (mLastObject != null && mLastObject.IsAlive()) {
                            mPulseRate = 1.0f;
                        } else {
                            mPulseRate = 3.0f;
                            mElapsedFrames -= elapsedFrames;
                            if (mElapsedFrames <= 0.0f) {
                                mPulseRate = 1.0f;
                                mState = THDispenserDroneState.OPEN;
                                mDoorSprite.PlayAnimation("DoorOpen", true);

                                PlayAdditionalSound("Open", mPosition, 1.0f);
                                // The object is created as the door starts opening so Draw can
                                // show it inside, but it joins the room only when the door
                                // finishes opening.
                                SpawnItem();
                                mElapsedFrames = SPAWN_INTERVAL;
                            }
                        }
                        break;
                    case THDispenserDroneState.OPEN:
                        // Once the door is open, the drone hands the object to the room and starts
                        // the DISPENSE hold.
                        if (mDoorSprite.IsFinished()) {
                            mState = THDispenserDroneState.DISPENSE;
                            mDispenseFrames = DISPENSE_FRAMES;
                            AddItemToRoom();
                        }
                        break;
                    case THDispenserDroneState.DISPENSE:
                        // Holds the door open for DISPENSE_FRAMES before the close sound and
                        // animation.
                        mDispenseFrames -= elapsedFrames;
                        if (mDispenseFrames <= 0.0f) {
                            PlayAdditionalSound("Close", mPosition, 1.0f);
                            mDoorSprite.PlayAnimation("DoorClose", true);
                            mState = THDispenserDroneState.CLOSE;
                        }
                        break;
                    case THDispenserDroneState.CLOSE:
                        // Returning to IDLE restarts the spawn countdown from the SPAWN_INTERVAL
                        // set at spawn time.
                        if (mDoorSprite.IsFinished()) {
                            mDoorSprite.PlayAnimation("DoorIdle", true);
                            mState = THDispenserDroneState.IDLE;
                        }
                        break;
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect) {
            // While the door is not idle, a black rectangle fills the door sprite's visual bounds,
            // drawn in its own immediate-mode batch.
            if (mIsAlive && mDoorSprite != null) {
                switch (mState) {
                    case THDispenserDroneState.OPEN:
                    case THDispenserDroneState.DISPENSE:
                    case THDispenserDroneState.CLOSE:
                        spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect());
                        spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(), (Rectangle)mDoorSprite.GetVisualBounds(), Color.Black);
                        spriteBatch.End();
                        break;
                }

                // The drone draws the spawned object only during OPEN, before AddItemToRoom adds
                // it to the room.
                if (mState == THDispenserDroneState.OPEN && mLastObject != null) {
                    switch (mLastMapObjectType) {
                        case THMapObjectType.Item:
                            Effect itemEffect = DalviLin.GetGameplay().GetItemEffect();
                            if (mLastWasConsumable) {
                                // Consumables get their own batch with the item effect and both
                                // PulseVal and WhiteFade set to 0; other items draw straight away
                                // with the item effect.
                                THGraphics.SetEffectParameter(itemEffect, "PulseVal", 0.0f);
                                THGraphics.SetEffectParameter(itemEffect, "WhiteFade", 0.0f);
                                spriteBatch.Begin(SpriteSortMode.Texture, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, itemEffect);
                                mLastObject.Draw(spriteBatch, camera, itemEffect);
                                spriteBatch.End();
                            } else mLastObject.Draw(spriteBatch, camera, itemEffect);
                            break;
                        case THMapObjectType.ApocalypseUrn:
                        case THMapObjectType.NPC:
                            mLastObject.Draw(spriteBatch, camera, effect);
                            break;
                    }
                }

                // Drawn last, so the drone body and its attached door appear over the backing and
                // the spawned object.
                base.Draw(spriteBatch, camera, effect);
            }
        }
    }
}
