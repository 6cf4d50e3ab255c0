/*
 * A door object that links two rooms and detects when the hero's bounds pass through it. The
 * constructor picks vertical or horizontal orientation from the bounds' shape and places an
 * animated sprite at each side. AddRoom sorts each adjoining room into the left/top or
 * right/bottom slot by comparing its edge with the door's. EnteredDoor uses those slots to name
 * the destination when the collision bounds cross the door, and EnterDoor then moves the hero and
 * pushes a room transition UI state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using log4net;
namespace WelveRex
{
    class THUdugDoor : DalviLinObject
    {
        protected THMapObject mMapObject;
        protected THDoorOrientation mOrientation;
        protected THCollidable mDoorBounds;
        protected THSprite mLeftSprite;
        protected THSprite mRightSprite;
        
        /// <summary>
        /// Set together with the map object's DestinationDoor and DestinationRoom properties by the
        /// override setters.
        /// </summary>
        protected string mDestinationDoorOverride;
        protected string mDestinationRoomOverride;
        
        /// <summary>
        /// Filled by AddRoom; null until a room on that side has been added.
        /// </summary>
        protected string mLeftTopRoomName;
        protected string mRightBottomRoomName;

        protected THRoom mLeftTopRoom;
        protected THRoom mRightBottomRoom;

        protected bool mIsVisible;

        public THUdugDoor(THMapObject mapObject, ContentManager content, THSpriteData spriteData, Texture2D texture) : base(mapObject.GetBounds().Location)
        {
            mMapObject = mapObject;
            RectangleF bounds = mapObject.GetBounds();
            mDoorBounds = new THCollidable(bounds);
            // A door taller than it is wide stands in a wall between a left and a right room.
            mOrientation = bounds.Height > bounds.Width ? THDoorOrientation.VERTICAL : THDoorOrientation.HORIZONTAL;
            // mIsVisible comes from the Hidden property and does not change after construction.
            mIsVisible = !mapObject.GetPropertyAsBool("Hidden");

            // One sprite on each side of the door, the right/bottom one mirrored.
            string animation = mapObject.GetProperty("IdleAnimation");
            mLeftSprite = new THSprite(spriteData, texture);
            mLeftSprite.SetPosition(GetLeftTopCoord());
            mLeftSprite.PlayAnimation(animation, true);
            mRightSprite = new THSprite(spriteData, texture);
            mRightSprite.SetPosition(GetRightBottomCoord());
            // The flip follows orientation: a horizontal flip for a vertical door and a vertical
            // flip for a horizontal one, so the two sprites mirror each other across the door.
            mRightSprite.SetFlip(mOrientation == THDoorOrientation.VERTICAL ? SpriteEffects.FlipHorizontally : SpriteEffects.FlipVertically);
            mRightSprite.PlayAnimation(animation, true);
        }

        public bool GetVisible()
        {
            return mIsVisible;
        }

        public THCollidable GetDoorBounds()
        {
            return mDoorBounds;
        }

        public THMapObject GetMapObject()
        {
            return mMapObject;
        }

        /// <summary>
        /// Only the two sprites change here; mIsVisible is set only by the constructor, so
        /// GetVisible does not follow this call.
        /// </summary>
        internal void SetVisible(bool onoff)
        {
            mLeftSprite.SetVisible(onoff);
            mRightSprite.SetVisible(onoff);
        }

        public virtual void AddRoom(THRoom room)
        {
            // Rooms are sorted by which side of the door their left or top edge lies on. For a
            // vertical door whose left edge is 480, a room starting at 0 goes in the left slot and
            // one starting at 480 goes in the right, because 480 is not less than 480. A later
            // room on the same side replaces the earlier one.
            if (mOrientation == THDoorOrientation.VERTICAL)
            {
                if (room.GetPixelBounds().Left < mDoorBounds.GetLeft())
                {
                    mLeftTopRoomName = room.GetName();
                    mLeftTopRoom = room;
                }
                else
                {
                    mRightBottomRoomName = room.GetName();
                    mRightBottomRoom = room;
                }


            }
            else
            {
                if (room.GetPixelBounds().Top < mDoorBounds.GetTop())
                {
                    mLeftTopRoomName = room.GetName();
                    mLeftTopRoom = room;
                }
                else
                {
                    mRightBottomRoomName = room.GetName();
                    mRightBottomRoom = room;
                }
            }
        }

        public override THCollidable GetWorldCollisionBounds()
        {
            return mDoorBounds;
        }

        public THDoorOrientation GetOrientation()
        {
            return mOrientation;
        }

        internal override string GetName()
        {
            return mMapObject.mName;
        }

        public string GetLeftTopRoomName()
        {
            return mLeftTopRoomName;
        }

        public string GetRightBottomRoomName()
        {
            return mRightBottomRoomName;
        }

        public THRoom GetLeftTopRoom()
        {
            return mLeftTopRoom;
        }

        public THRoom GetRightBottomRoom()
        {
            return mRightBottomRoom;
        }

        /// <summary>
        /// Midpoint of the left edge for a vertical door, or of the top edge for a horizontal one;
        /// GetRightBottomCoord gives the opposite edge.
        /// </summary>
        public Vector2 GetLeftTopCoord()
        {
            RectangleF cb = GetWorldCollisionBounds().CreateBoundingRect();
            if (mOrientation == THDoorOrientation.VERTICAL)
            {
                return new Vector2(cb.Left, cb.Center.Y);
            }
            else
            {
                return new Vector2(cb.Center.X, cb.Top);
            }
        }

        public Vector2 GetRightBottomCoord()
        {
            RectangleF cb = GetWorldCollisionBounds().CreateBoundingRect();
            if (mOrientation == THDoorOrientation.VERTICAL)
            {
                return new Vector2(cb.Right, cb.Center.Y);
            }
            else
            {
                return new Vector2(cb.Center.X, cb.Bottom);
            }
        }

        internal void SetDestinationRoomOverride(string room)
        {
            mDestinationRoomOverride = room;
            // Writing the property as well makes the override visible to code that reads the map
            // object rather than this door.
            mMapObject.SetProperty("DestinationRoom", room);
        }

        internal void SetDestinationDoorOverride(string door)
        {
            mDestinationDoorOverride = door;
            mMapObject.SetProperty("DestinationDoor", door);
        }

        public bool EnteredDoor(ref RectangleF collisionBounds, ref RectangleF totalBounds, bool fromAbove, out string sourceRoomName, out string destinationRoomName)
        {
            // sourceRoomName is filled whenever the collision bounds touch the door, even when no
            // crossing is found and false is returned.
            bool ret = false;
            sourceRoomName = null;
            destinationRoomName = null;
            THRoom destinationRoom = null;
            RectangleF cb = GetWorldCollisionBounds().CreateBoundingRect();
            // check if we collide with any
            if (collisionBounds.Intersects(cb))
            {
                sourceRoomName = DalviLin.GetGameplay().GetCurrentRoom().GetName();
                // check if we cross any
                if (mOrientation == THDoorOrientation.VERTICAL)
                {
                    // The crossing direction is judged from where totalBounds starts: starting
                    // left of the door means heading right, and both right corners must pass
                    // ContainsMore.
                    if (totalBounds.Left < cb.Left)
                    {
                        if (cb.ContainsMore(totalBounds.Right, totalBounds.Top) && cb.ContainsMore(totalBounds.Right, totalBounds.Bottom))
                        {
                            destinationRoomName = GetRightBottomRoomName();
                            destinationRoom = GetRightBottomRoom();
                            ret = true;
                        }
                    }
                    else
                    {
                        if (cb.ContainsMore(totalBounds.Left, totalBounds.Top) && cb.ContainsMore(totalBounds.Left, totalBounds.Bottom))
                        {
                            destinationRoomName = GetLeftTopRoomName();
                            destinationRoom = GetLeftTopRoom();
                            ret = true;
                        }
                    }
                }
                else
                {
                    // Moving down needs fromAbove and a top edge above the door; every other case
                    // is treated as an upward crossing into the left/top room, checked on the top
                    // corners.
                    if (fromAbove==true && totalBounds.Top < cb.Top)
                    {
                        if (cb.ContainsMore(totalBounds.Left, totalBounds.Bottom) && cb.ContainsMore(totalBounds.Right, totalBounds.Bottom))
                        {
                            destinationRoomName = GetRightBottomRoomName();
                            destinationRoom = GetRightBottomRoom();
                            ret = true;
                        }
                    }
                    else
                    {
                        if (cb.ContainsMore(totalBounds.Left, totalBounds.Top) && cb.ContainsMore(totalBounds.Right, totalBounds.Top))
                        {
                            destinationRoomName = GetLeftTopRoomName();
                            destinationRoom = GetLeftTopRoom();
                            ret = true;
                        }
                    }
                }
                
            }

            // verify that the door is open
            if (ret == true && DalviLin.GetGameplay().GetHero() == DalviLin.GetGameplay().GetDrone() && destinationRoom != null && destinationRoom.GetRoomType() == THRoomType.Boss)
            {
                string bossName = destinationRoom.GetProperty("BossName");
                if (DalviLin.mGame.GetCurrentSave().IsCompleted(bossName) == false)
                {
                    ret = false;
                }
            }
            return ret;
        }

        public virtual void EnterDoor(THHero character, Vector2 velocity, float elapsedFrames, string sourceRoom, string destinationRoom)
        {
            // The hero is advanced by one more step of its velocity before the transition takes
            // over.
            character.SetPosition(character.GetPosition() + (velocity * elapsedFrames));
            THTrace trace = character as THTrace;
            if (trace != null)
            {
                trace.RetractDrill();
            }
            // The transition receives the door's own name and the destination room name.
            THUdugDoorRoomTransition state = new THUdugDoorRoomTransition(this, GetName(), destinationRoom, character, true);
            DalviLin.mGame.AddUIState(state);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Sprite animations freeze while the door is paused.
            if (!mPaused)
            {
                mRightSprite.Update(elapsedFrames);
                mLeftSprite.Update(elapsedFrames);
            }
        }

        /// <summary>
        /// Each call opens its own batch with the UI blend state; the alpha is written into both
        /// sprites and stays set after drawing.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect, float alpha)
        {
            BlendState blend = DalviLin.mGraphics.GetUIBlendState();
            spriteBatch.Begin(SpriteSortMode.Deferred,
                      blend,
                      SamplerState.PointClamp,
                      DepthStencilState.None,
                      RasterizerState.CullNone,
                      effect);
            mRightSprite.SetAlpha(alpha);
            mRightSprite.Draw(spriteBatch);
            mLeftSprite.SetAlpha(alpha);
            mLeftSprite.Draw(spriteBatch);
            spriteBatch.End();
        }
    }
}
