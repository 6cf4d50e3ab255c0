/*
 * Provides a UI component made of a window frame and child components drawn inside it.
 * AddComponent parents each child, and also lists it separately when it draws itself through
 * CustomDraw. Draw and CustomDraw draw the frame and clip to its interior with the device scissor
 * rectangle. They then draw ordinary children in one sprite batch and the custom-draw children
 * after them, and finally restore a full-screen scissor. Opening, closing and frame updates act
 * only while the frame is visible. Enabled state, alpha and shutdown pass on to every child.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THWindow : THUIComponent
	{
		protected THWindowFrame mWindowFrame;
        string mTitle = null;

        bool mPlayOpenSound = true;
        bool mPlayCloseSound = true;

        List<THUIComponent> mComponents = null;

        /// <summary>
        /// Holds children that also appear in mComponents; DrawContent skips them, so
        /// DrawCustomDrawContent draws each of them once.
        /// </summary>
        List<THUIComponent> mCustomDrawComponents = null;

        public THWindow(ContentManager content, string frameSet, RectangleF bounds, bool startOpen)  :
            base (bounds)
        {
            // The bounds are converted to an integer Rectangle for the frame. This constructor
            // takes a named frame set, while the one below takes the tail flag.
            mWindowFrame = new THWindowFrame(content, frameSet, (Rectangle)bounds, startOpen);
            mComponents = new List<THUIComponent>();
            mCustomDrawComponents = new List<THUIComponent>();
        }

		public THWindow(ContentManager content, RectangleF bounds, bool startOpen, bool hasTail = false) :
			base(bounds)
		{
			mWindowFrame = new THWindowFrame(content, (Rectangle)bounds, startOpen, hasTail);
			mComponents = new List<THUIComponent>();
            mCustomDrawComponents = new List<THUIComponent>();
		}

        internal void SetStyle(int borderWidth, Color borderColor, Color interiorColor, THWindowOpenCloseStyle openStyle, THWindowOpenCloseStyle closeStyle, float openFrames, float closeFrames, THSoundEffect openSound, THSoundEffect closeSound)
        {
            mWindowFrame.SetStyle(borderWidth, borderColor, interiorColor, openStyle, closeStyle, openFrames, closeFrames, openSound, closeSound);
        }

        /// <summary>
        /// Leaves the sounds to the dialog open and close sounds from the game's audio.
        /// </summary>
        internal void SetStyle(int borderWidth, Color borderColor, Color interiorColor, THWindowOpenCloseStyle openStyle = THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle closeStyle = THWindowOpenCloseStyle.VERTICAL_ROLLOUT, float openFrames = 0f, float closeFrames = 0f)
        {
            SetStyle(borderWidth, borderColor, interiorColor, openStyle, closeStyle, openFrames, closeFrames, DalviLin.mGame.mAudio.mDialogOpenSound, DalviLin.mGame.mAudio.mDialogCloseSound);       
        }

		internal override void Shutdown ()
		{
			mWindowFrame.Shutdown();

			// Only mComponents is walked; custom-draw children are in it too, so each child is
			// shut down once.
			foreach (THUIComponent comp in mComponents)
			{
				comp.Shutdown();
			}

			base.Shutdown ();
		}

		public override void SetBounds (RectangleF bounds)
		{
			base.SetBounds (bounds);
			this.mWindowFrame.SetFinalBounds (bounds);
		}

		public override void SetText(string text)
		{
			mTitle = text; 
		}

		public override string GetText ()
		{
			return mTitle;
		}

        internal bool GetHasTail() 
        {
            return mWindowFrame.GetHasTail();
        }

        internal void SetTailRadius(float radius)
        {
            mWindowFrame.SetTailRadius(radius);
        }

        internal void SetTailLength(float length)
        {
            mWindowFrame.SetTailLength(length);
        }


        internal void AddComponent(THUIComponent component)
        {
            mComponents.Add(component);
            component.SetParent(this);


            // The custom-draw check happens once, when the child is added.
            if (component.UsesCustomDraw())
            {
                mCustomDrawComponents.Add(component);
            }           
        }

        internal override void SetParent(THUIComponent parent)
        {
            base.SetParent(parent);
        }

        /// <summary>
        /// Returning true means a window nested in another window is drawn through its parent's
        /// custom-draw pass, not inside the parent's sprite batch.
        /// </summary>
        public override bool UsesCustomDraw()
        {
            return true;
        }

		/// <summary>
		/// Disabling also makes CustomDraw switch to the DisabledTechnique.
		/// </summary>
		public override void SetEnabled (bool onoff)
		{
			base.SetEnabled (onoff);

			foreach (THUIComponent comp in mComponents)
			{
				comp.SetEnabled(onoff);
			}
		}

		public override void SetAlpha (float alpha)
		{
			base.SetAlpha (alpha);

			mWindowFrame.SetAlpha (alpha);

			foreach (THUIComponent comp in mComponents)
			{
				comp.SetAlpha(alpha);
			}
		}

        internal void SetPlayOpenSound(bool onoff)
        {
            mPlayOpenSound = onoff;
        }

        internal void SetPlayCloseSound(bool onoff)
        {
            mPlayCloseSound = onoff;
        }

		public bool IsOpen()
		{
			return mWindowFrame.IsOpen ();
		}

		public virtual bool IsFinished()
		{
			return mWindowFrame.IsFinished ();	
		}

		internal void Open()
		{
            Open(mPlayOpenSound);
		}

        /// <summary>
        /// While the frame is hidden, Open, Close and their immediate forms do nothing, so the
        /// frame state stays as it was.
        /// </summary>
        internal void Open(bool playSound)
        {
            if (mWindowFrame.GetVisible())
            {
                mWindowFrame.Open(playSound);
            }
        }

		internal void OpenImmediate()
		{
            if (mWindowFrame.GetVisible())
            {
                mWindowFrame.OpenImmediate();
            }
		}

		internal void Close()
		{
            Close(mPlayCloseSound);
		}

        internal void Close(bool playSound)
        {
            if (mWindowFrame.GetVisible())
            {
                mWindowFrame.Close(playSound);
            }
        }

		internal void CloseImmediate()
		{
            if (mWindowFrame.GetVisible())
            {
                mWindowFrame.CloseImmediate();
            }
		}
        
		public THWindowFrame GetWindowFrame()
		{
			return mWindowFrame;
		}

		public THWindowFrameState GetWindowFrameState()
		{
			return mWindowFrame.GetState ();
		}

		internal void SetWindowFrameVisible(bool onoff)
		{
			mWindowFrame.SetVisible (onoff);
		}

		public override void Update(float elapsedFrames)
		{
            // The frame follows the window position each frame. Children are updated only while
            // the window is enabled, so a disabled window freezes them.
            if (mWindowFrame.GetVisible())
            {
                mWindowFrame.SetPosition(this.GetPosition());
                mWindowFrame.Update(elapsedFrames);
            }

            if (mEnabled)
            {
                foreach (THUIComponent comp in mComponents)
                {
                    comp.Update(elapsedFrames);
                }
            }
		}

        public virtual void DrawContent(SpriteBatch spriteBatch, Effect effect)
        {
            // Uses the UI blend state, the effect picked in CustomDraw and the graphics object's
            // scissor rasterizer state for all ordinary children.
            spriteBatch.Begin(SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointWrap, DepthStencilState.None, DalviLin.mGraphics.GetScissorRasterizerState(), effect);

			foreach (THUIComponent comp in mComponents)
			{
                if (!comp.UsesCustomDraw() && comp.GetVisible())
                {
                    comp.Draw(spriteBatch);
                }
			}
			
			spriteBatch.End();
        }

        public virtual void DrawCustomDrawContent(SpriteBatch spriteBatch)
        {
            foreach (THUIComponent comp in mCustomDrawComponents)
            {
                if (comp.GetVisible())
                {
                    comp.CustomDraw(spriteBatch, DalviLin.mGraphics.GetScissorRasterizerState());
                }
            }
        }

        public override void CustomDraw (SpriteBatch spriteBatch, RasterizerState rasterizerState)
		{
			if (!mVisible)
            {
                return;
            }

            // A visible frame that is fully closed draws nothing, children included.
            if (mWindowFrame.GetVisible() && mWindowFrame.GetState() == THWindowFrameState.CLOSED)
            {
                return;
            }

			Effect effect = DalviLin.mGame.GetUIEffect ();

            if (mEnabled)
            {
                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
            }
            else
            {
                effect.CurrentTechnique = effect.Techniques["DisabledTechnique"];
            }
			
            DalviLin.mGraphics.SetUIViewport(effect);

            Rectangle scissor;

			// The frame is drawn with CullNone before the scissor rectangle is set, so its own
			// interior rectangle never clips it.
			if (mWindowFrame.GetVisible ())
			{
				spriteBatch.Begin (SpriteSortMode.Deferred, DalviLin.mGraphics.GetUIBlendState(), SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
				mWindowFrame.Draw (spriteBatch);
				spriteBatch.End ();

                if (mWindowFrame.GetHasTail())
                {
                    mWindowFrame.DrawTail(effect);
                }
                
                // The clip area is the frame bounds shortened by the top border width at both top
                // and bottom. Bounds (40, 30, 200, 100) with a border of 8 give (40, 38, 200, 84),
                // which is then intersected with the default screen bounds.
                scissor = (Rectangle)mWindowFrame.GetBounds();
                scissor.Y += mWindowFrame.GetTopBorderWidth ();
                scissor.Height -= mWindowFrame.GetTopBorderWidth () * 2;

                scissor = Rectangle.Intersect(THGraphics.DEFAULT_BOUNDS, scissor);
			}
			else
            {
                scissor = THGraphics.DEFAULT_BOUNDS;
			}

            // An empty or off-screen clip area ends drawing before the device scissor is changed.
            if (scissor.Height <= 0 || !scissor.Intersects(THGraphics.DEFAULT_BOUNDS))
            {
                return;
            }
            
            GraphicsDevice device = DalviLin.mGame.GraphicsDevice;
            device.ScissorRectangle = scissor;

            DrawContent(spriteBatch, effect);

            DrawCustomDrawContent(spriteBatch);


            // Resets the scissor to the whole draw area and restores the rasterizer state, so
            // drawing after this window is not clipped.
            device.ScissorRectangle = new Rectangle(0, 0, DalviLin.mGraphics.GetDrawWidth(), DalviLin.mGraphics.GetDrawHeight());
            device.RasterizerState = RasterizerState.CullNone;
		}

		public override void Draw (SpriteBatch spriteBatch)
		{
            // Plain drawing goes through the same custom-draw path.
            CustomDraw(spriteBatch, DalviLin.mGraphics.GetScissorRasterizerState());
		}
	}
}
