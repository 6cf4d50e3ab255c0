/*
 * Adapts an XNA SpriteFont loaded through the content manager to the THFont drawing calls. Widths
 * come from MeasureString, and every draw is shifted by the inherited mOffset.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex{
	class THSpriteFont : THFont{

		SpriteFont mSpriteFont;

    StringBuilder mStringBuilder;

		public THSpriteFont(ContentManager content, string fontName)
		{
			//Loads sprite font. Sets space and char widths.
			mSpriteFont = content.Load<SpriteFont>(fontName);
			mSpaceWidth = (int)MeasureWidth(" ");
			// Character width is measured from "W".
			mCharWidth = (int)MeasureWidth("W");
			mCharHeight = mSpriteFont.LineSpacing;

      mStringBuilder = new StringBuilder(256);
		}

		public override float MeasureWidth(string text)
		{
			return mSpriteFont.MeasureString(text).X;
		}

		public override void DrawLine(SpriteBatch spriteBatch, string text, Vector2 position, int numChars, Color color)
		{
			// Draws the first numChars characters. Substring throws if numChars is larger than the
			// text length.
			spriteBatch.DrawString(mSpriteFont, text.Substring(0, numChars), position + mOffset, color);
		}

		public override int DrawNumber(SpriteBatch spriteBatch, int number, int padding, Vector2 position, Color color)
		{
      // Builds a "D" format string, so padding 3 draws 7 as "007". For a negative number, the
      // minus sign is part of the returned length. The builder is reused on every call.
      mStringBuilder.Clear();
      mStringBuilder.Append("D");
      mStringBuilder.Append(padding);
      string format = mStringBuilder.ToString();

      string text = number.ToString(format);
			spriteBatch.DrawString(mSpriteFont, text, position + mOffset, color);
			//return number of chars
			return text.Length;
		}

		public override void DrawCharacter(SpriteBatch spriteBatch, char character, Vector2 position, Color color)
		{
			spriteBatch.DrawString(mSpriteFont, character.ToString(), position + mOffset, color);
		}
	}
}
