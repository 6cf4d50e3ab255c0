/*
 * Shows one on-screen input prompt for the game object nearest the hero: a button icon or key
 * label plus a localized description. Objects call ReqestShow during a frame, and the one with the
 * smallest squared center distance is kept. Update asks that object for its description, action,
 * placement and offset, chooses icon or key text by input device, and converts the position to
 * screen space. It then clears the candidate so the next frame starts fresh. UpdateInput forwards
 * a press of the shown action to the object, and Draw renders the prompt in its own SpriteBatch
 * pass.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THButtonPrompt
    {
        #region Type Declarations

        enum THButtonPromptCenteringType
        {
            CENTER_ON_TOTAL_TEXTBLOCK_AND_ICON,
            CENTER_ON_ICON,
        }

        #endregion

		internal static int ITEM_MESSAGE_Y = 48;
		internal static int ITEM_MARGIN_TOP = 16;

		private THTextBlock mDescriptionTextBlock;
        private const int MAX_DESCRIPTION_HEIGHT = 128;
		private const int BUTTON_PROMPT_WRAP_WIDTH = 128;
        private const int SPACING_X = 4;
        private const int SPACING_Y = 4;

        private THUITexturedQuad mButtonQuad;
        private THTextBlock mButtonText;
		private ContentManager mContent;

        private string mText;
		private THInputActions mAction;
        private bool mVisible = true;

		/// <summary>
		/// With the default CENTER_ON_ICON, only the button graphic is centered on the object, and
		/// the description extends to its right.
		/// </summary>
		private THButtonPromptCenteringType mHorizontalCenteringType = THButtonPromptCenteringType.CENTER_ON_ICON;
        /// <summary>
        /// The candidate gathered from ReqestShow calls since the last Update. The current object
        /// outlives the reset and is what UpdateInput and Draw use. It becomes null on the first
        /// Update that had no requests.
        /// </summary>
        private DalviLinObject mNearestButtonPromptObject;
        private DalviLinObject mCurrentButtonPromptObject;
        private float mNearestButtonPromptDistance = float.MaxValue;

		internal THButtonPrompt(ContentManager content)
		{
			mContent = content;

			mButtonQuad = new THUITexturedQuad(content, "Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(THInputActions.Item1));

			mButtonText = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.mInput.GetKeyTextFromAction(THInputActions.Item1), Vector2.Zero, 64, false);
			mButtonText.SetColor(DalviLin.mGame.GetGameConstants().mKeyColor);
			mButtonText.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);

			THFont descriptionFont;
			// Chinese uses the medium font for descriptions, and every other language uses the
			// small one.
			switch (DalviLin.mGame.GetLanguage())
			{
				case THLanguageOption.Chinese:
					descriptionFont = DalviLin.mGame.GetMediumFont();
					break;
				default:
					descriptionFont = DalviLin.mGame.GetSmallFont();
					break;
			}

			mDescriptionTextBlock = new THTextBlock(descriptionFont, "", Vector2.Zero, BUTTON_PROMPT_WRAP_WIDTH, false);
			mDescriptionTextBlock.SetTextEffects(THTextEffectsEnum.FULL_OUTLINE);
		}
        internal void SetVisible(bool onoff)
        {
            mVisible = onoff;
        }

        internal bool GetVisible()
        {
            return mVisible;
        }

        internal void ReqestShow(DalviLinObject gameObject)
        {
            RectangleF heroBoundingRect = DalviLin.GetGameplay().GetHero().GetBoundingRect();
            RectangleF gameObjectBoundingRect = gameObject.GetBoundingRect();

            // Squared distance ranks candidates the same way as distance, without a square root.
            // Example: offsets (3,4) and (6,8) give 25 and 100, so the first object wins. On a
            // tie, the strict comparison keeps the earlier request.
            float distance = (heroBoundingRect.Center - gameObjectBoundingRect.Center).LengthSquared();

            if (distance < mNearestButtonPromptDistance)
            {
                mNearestButtonPromptObject = gameObject;
                mCurrentButtonPromptObject = gameObject;
                mNearestButtonPromptDistance = distance;
            }
        }

		internal THInputActions UpdateInput(THHero hero)
        {

            // mAction is the action recorded by the last Update, so only the button being shown
            // counts. It is reported only if the object's OnButtonPrompt accepts it.
            if (mCurrentButtonPromptObject != null && hero.GetInput().ActionDepressed(mAction))
            {
                if (mCurrentButtonPromptObject.OnButtonPrompt(mAction))
                {
                    return mAction;
                }
            }

            return THInputActions.NONE;
        }

        internal void Update(float elapsedFrames)
        {
			if (mNearestButtonPromptObject == null)
			{
				mCurrentButtonPromptObject = null;
			}
			else
			{
				THInputActions action;
				string descriptionString;
				THButtonPromptPositioningType type;
				Vector2 offset;
				mCurrentButtonPromptObject.GetButtonPromptInfo(out descriptionString, out action, out type, out offset);
						   
				mButtonQuad.SetVisible(false);
				mButtonText.SetVisible(false);
				THUIComponent buttonGraphic = null;
				// On an action change, both icon texture and key text are rebuilt, so either is
				// ready for the device in use. Otherwise only the choice between them follows the
				// device.
				if (mAction != action)
				{
					if (THInput.UsingGamepad())
					{
						mButtonQuad.SetTexture(mContent.Load<Texture2D>("Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(action)));
						mButtonText.SetText(DalviLin.mGame.mInput.GetKeyTextFromAction(action));
						buttonGraphic = mButtonQuad;
					}
					else
					{
						mButtonText.SetText(DalviLin.mGame.mInput.GetKeyTextFromAction(action));
						mButtonQuad.SetTexture(mContent.Load<Texture2D>("Art/Textures/UI/Input/" + DalviLin.mGame.mInput.GetButtonIconFromAction(action)));
						buttonGraphic = mButtonText;
					}
				}
				else if (THInput.UsingGamepad())
				{
					buttonGraphic = mButtonQuad;
				}
				else
				{
					buttonGraphic = mButtonText;
				}

				buttonGraphic.SetVisible(true);

				if (descriptionString == null)
				{
					mDescriptionTextBlock.SetVisible(false);
				}
				else
				{
					// The description is re-localized only when its key changes. String.CompareTo
					// returns a positive value for a null argument, so the first key after a null
					// always triggers it.
					if (descriptionString.CompareTo(mText) != 0)
					{
						mDescriptionTextBlock.SetText(DalviLin.mGame.GetText().GetText(descriptionString).ToUpperInvariant());
					}
					mDescriptionTextBlock.SetVisible(true);
				}
				Vector2 targetPosition = Vector2.Zero;
				RectangleF buttonPromptBoundingRect = mCurrentButtonPromptObject.GetButtonPromptBoundingRect();
				float iconHeight = buttonGraphic.GetBounds().Height;
				float promptWidth;
				if (mHorizontalCenteringType == THButtonPromptCenteringType.CENTER_ON_TOTAL_TEXTBLOCK_AND_ICON)
				{
					promptWidth = (buttonGraphic.GetBounds().Width + SPACING_X + mDescriptionTextBlock.GetBounds().Width);
				}
				else
				{
					promptWidth = buttonGraphic.GetBounds().Width;
				}

				// Example for ABOVE_OBJECT: top center (200, 100) and a 16 by 16 icon give x = 200
				// - 8 = 192 and y = 100 - 16 - 4 = 80. Any other type leaves the position at zero
				// before the offset.
				switch (type)
				{
					case THButtonPromptPositioningType.ABOVE_OBJECT:
						targetPosition = buttonPromptBoundingRect.GetTopCenter();
						targetPosition.X = (int)(targetPosition.X - promptWidth * 0.5f);
						targetPosition.Y = (int)(targetPosition.Y - iconHeight - SPACING_Y);
						break;
					case THButtonPromptPositioningType.BELOW_OBJECT:
						targetPosition = buttonPromptBoundingRect.GetBottomCenter();
						targetPosition.X = (int)(targetPosition.X - promptWidth * 0.5f);
						targetPosition.Y = (int)(targetPosition.Y + SPACING_Y);
						break;
				}

				// Adjust for the camera position
				targetPosition += offset;
				RectangleF cameraPixelBounds = (RectangleF)DalviLin.GetGameplay().GetCamera().GetPixelBounds();
				targetPosition -= cameraPixelBounds.Location;

				int x = (int)targetPosition.X;
				int y = (int)targetPosition.Y;

				buttonGraphic.SetPosition(new Vector2(x, y));
				x = x + (int)buttonGraphic.GetBounds().Width + SPACING_X;
				// Centers the description vertically on the icon: a 16-high icon and 8-high text
				// give +4. The cast comes before the division, so halving is integer.
				y = y + (int)(iconHeight - mDescriptionTextBlock.GetBounds().Height) / 2;
				mDescriptionTextBlock.SetPosition(new Vector2(x, y));

				mText = descriptionString;
				mAction = action;
			}

			// Because of this reset, an object must call ReqestShow every frame to keep its
			// prompt.
			mNearestButtonPromptDistance = float.MaxValue;
            mNearestButtonPromptObject = null;

            mButtonQuad.Update(elapsedFrames);
            mButtonText.Update(elapsedFrames);
            mDescriptionTextBlock.Update(elapsedFrames);
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
			if (!mVisible)
			{
				return;
			}

			if (mCurrentButtonPromptObject == null)
			{
				return;
			}

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);

            if (mButtonQuad.GetVisible())
            {
                mButtonQuad.Draw(spriteBatch);
            }
            else if (mButtonText.GetVisible())
            {
                mButtonText.Draw(spriteBatch);
            }

            if (mDescriptionTextBlock.GetVisible())
            {
                mDescriptionTextBlock.Draw(spriteBatch);
            }

            spriteBatch.End();
        }
    }
}
