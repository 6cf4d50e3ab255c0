using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Text;

namespace WelveRex {
	// Encoding is hard-coded to Code Page 437.
	class THFont {
		protected int mCharWidth = 8;
		protected int mCharHeight = 8;
		protected int mSpaceWidth = 8;
		private Texture2D mFontTexture;
		private bool mUsesSpaces = true;
		protected Vector2 mOffset = Vector2.Zero;
		private Encoding mEncoding;
		private bool mIsPremultiplied = false;

		public THFont() { }

		public THFont(ContentManager content, String textureName, int charWidth, int charHeight) {
			mFontTexture = content.Load<Texture2D>( "Fonts/" + textureName );
			mCharWidth = charWidth;
			mCharHeight = charHeight;
			// Fixed-width font: spaces are as wide as every other character.
			mSpaceWidth = mCharWidth;
			mEncoding = System.Text.Encoding.GetEncoding( 437 );
		}

		/**
		 * Returns the texture object for the font.
		 */
		public Texture2D GetTexture() {
			return mFontTexture;
		}

		public int GetCharWidth() {
			return mCharWidth;
		}

		public virtual int GetLineHeight() {
			return mCharHeight;
		}

		/**
		 * Sets the width of characters, including spaces.
		 */
		public void SetCharWidth(int carWidth) {
			mCharWidth = carWidth;
			mSpaceWidth = carWidth;
		}

		public void SetCharHeight(int carHeight) {
			mCharHeight = carHeight;
		}

		/// <summary>
		/// Sets an offset into the font texture.  Useful when the font occupies only a portion
		/// of the texture rather than the whole thing.
		/// </summary>
		/// <param name="offset">The offset into the font texture in pixels.</param>
		public void SetOffset(Vector2 offset) {
			mOffset = offset;
		}

		/// <summary>
		/// Returns the offset into the font texture.
		/// </summary>
		public Vector2 GetOffset() {
			return mOffset;
		}

		public void SetIsPremultiplied(bool onoff) {
			mIsPremultiplied = onoff;
		}

		public bool IsPremultiplied() {
			return mIsPremultiplied;
		}

		public void SetUsesSpaces(bool onoff) {
			mUsesSpaces = onoff;
		}

		/// <summary>
		/// Returns true if the font uses spaces to devide words.  Asian languages do
		/// not and words can be wrapped anywhere.
		/// </summary>
		public bool GetUsesSpaces() {
			return mUsesSpaces;
		}

		/**
		 * Measures a string of text to see how wide it will be if drawn in this font.
		 */
		public virtual float MeasureWidth(String text) {
			// Every character is assumed to have the same width; subclasses override this for
			// other metrics.
			return text.Length * mCharWidth;
		}

		/**
		 * Word wraps a string of text (including spaces, line breaks, and punctuation)
		 * so that it does not extend beyond a certain maximum width.
		 * 
		 * It returns a vector of lines of text wrapped appropriately to the provided width.  The 
		 * caller can use these lines of text for future DrawLine() calls.  Note that just because this
		 * functions creates lines of a split-up string, it does not mean that the string will be split
		 * at the same point when drawn, since DrawLine() does not end lines at word boundaries.
		 */
		public List<string> WrapText(string text, int width) {
			List<string> ret = new List<string>();

			if (text != null) {
				int spaceWidth = mSpaceWidth;
				bool usesSpaces = true;
				// Kanji and Hangul languages always wrap per character whatever the font setting
				// says.
				switch (DalviLin.mGame.GetLanguage()) {
					case THLanguageOption.Japanese:
					case THLanguageOption.Chinese:
						usesSpaces = false;
						break;
					default:
						usesSpaces = mUsesSpaces;
						break;
				}
				if (!usesSpaces) {
					spaceWidth = 0;
				}

				// Explicit line breaks always end a wrapped line, and each one yields at least one
				// entry, so an empty line still produces an empty string in the result.
				string[] lines = text.Split( '\n' );
				foreach (string line in lines) {
					string[] words = null;
					if (usesSpaces) {
						words = line.Split( ' ' );
					}
					else {
						// For languages without spaces each character becomes its own word, except
						// that closing punctuation is appended to the word before it and opening
						// punctuation is joined to the character after it, so neither is left
						// alone at the start or end of a line.
						List<string> charsAndPunc = new List<string>( line.Length + 16 );
						string partial = null;
						int ptIndex = 0;
						bool separator = false;
						for (int i = 0; i < line.Length; i++) {
							char c = line[i];
							switch (c) {
								case '—':
								case '’':
								case '”':
								case '。':
								case '》':
								case '！':
								case '）':
								case '，':
								case '：':
								case '；':
								case '？':
									// A closing mark joins the previous piece; if the line starts
									// with one, it starts its own piece instead.
									if (partial != null) {
										partial += c;
										charsAndPunc[ptIndex] = partial;
									}
									else {
										partial = c.ToString();
										ptIndex = charsAndPunc.Count;
										charsAndPunc.Add( partial );
									}
									separator = false;
									break;
								case '‘':
								case '“':
								case '《':
								case '（':
									partial = c.ToString();
									ptIndex = charsAndPunc.Count;
									charsAndPunc.Add( partial );
									// Marks the opening mark so the next ordinary character is
									// glued onto it instead of starting a new piece.
									separator = true;
									break;
								default:
									if (separator) {
										partial += c;
										charsAndPunc[ptIndex] = partial;
									}
									else {
										partial = c.ToString();
										ptIndex = charsAndPunc.Count;
										charsAndPunc.Add( partial );
									}
									separator = false;
									break;
							}
						}
						words = charsAndPunc.ToArray();
					}
					string curLine = "";
					for (int i = 0; i < words.Length; i++) {
						string word = words[i];
						int curLength = (int)MeasureWidth( curLine );
						int wordLength = (int)MeasureWidth( word );
						// The first word on a line is always accepted even if wider than the wrap
						// width, so an overlong word produces a line that overflows rather than an
						// empty line.
						if (curLength == 0) {
							curLine = word;
						}
						else if (curLength + spaceWidth + wordLength <= width) {
							if (usesSpaces) {
								curLine = curLine + " " + word;
							}
							else {
								curLine = curLine + word;
							}
						}
						else {
							ret.Add( curLine );
							curLine = word;
						}
					}
					ret.Add( curLine );
				}
			}
			return ret;
		}

		/// <summary>
		/// Draws a line of text.  Note that this function does NOT stop at a certain point after
		/// the text extends beyond a certain width.  Use WrapText() to split the text at a certain width
		/// beforehand, or by maintaining an internal character count of the length of each line so far drawn.
		/// </summary>
		/// <param name="text">The line of text to draw.</param>
		/// <param name="position">The starting position to draw the text (top-left corner).</param>
		/// <param name="numChars">The total number of characters to draw in the line, useful to allow teletype of one line.</param>
		/// <param name="color">The color to tint the text characters.</param>
		public virtual void DrawLine(SpriteBatch spriteBatch, String text, Vector2 position, int numChars, Color color) {
			int texWidth = mFontTexture.Width;
			int texHeight = mFontTexture.Height;
			int columns = texWidth / mCharWidth;
			// Code Page 437 gives one byte per character, so byte index equals character index and
			// numChars counts glyphs; characters outside the code page are replaced by the
			// encoder's fallback byte.
			byte[] bytes = mEncoding.GetBytes( text );
			int charCount = Math.Min( numChars, bytes.Length );
			for (int c = 0; c < charCount; c++) {
				byte asciiVal = bytes[c];

				// The glyph grid is read row-major: with a 128-pixel-wide texture and 8-pixel
				// cells there are 16 columns, so byte 65 maps to column 1, row 4.
				int x = asciiVal % columns;
				int y = asciiVal / columns;
				Rectangle sourceRect = new Rectangle( x * mCharWidth + (int)mOffset.X, y * mCharHeight + (int)mOffset.Y, mCharWidth, mCharHeight );
				spriteBatch.Draw( mFontTexture, position, sourceRect, color );
				position.X += mCharWidth;
			}
		}

		/// <summary>
		/// Draws a positive number in this font.
		/// </summary>
		/// <param name="number">The number to draw.</param>
		/// <param name="padding">The minimum number of digits to draw, for spacing purposes.  Additional zeros will be added to the left of the number.</param>
		/// <param name="position">The top-left position of the number to draw.  The width of the number is variable based on the padding and the length of the number.</param>
		public virtual int DrawNumber(SpriteBatch spriteBatch, int number, int padding, Vector2 position, Color color) {
			int texWidth = mFontTexture.Width;
			int texHeight = mFontTexture.Height;
			int columns = texWidth / mCharWidth;

			// Compute the number of digits in the number
			int actual = (number == 0) ? 0 : (int)Math.Log10( number ) + 1;
			int total = Math.Max( padding, actual );

			// Digits are drawn right to left starting at the last column: with padding 2 and
			// number 7, the 7 goes at X + 8 and a padding zero at X.
			position.X += ((total - 1) * mCharWidth);

			// Draw the digits in the number
			for (int pos = 0; pos < actual; pos++) {
				int mod = (number % 10);
				number /= 10;
				int charCode = (int)('0' + mod);
				int ch = charCode % columns;
				int cv = charCode / columns;
				Rectangle sourceRect = new Rectangle( ch * mCharWidth + (int)mOffset.X, cv * mCharHeight + (int)mOffset.Y, mCharWidth, mCharHeight );
				spriteBatch.Draw( mFontTexture, position, sourceRect, color );
				position.X -= mCharWidth;
			}

			// Draw any additional padding zeros
			while (padding-- > actual) {
				int charCode = (int)('0');
				int ch = charCode % columns;
				int cv = charCode / columns;
				Rectangle sourceRect = new Rectangle( ch * mCharWidth + (int)mOffset.X, cv * mCharHeight + (int)mOffset.Y, mCharWidth, mCharHeight );
				spriteBatch.Draw( mFontTexture, position, sourceRect, color );
				position.X -= mCharWidth;
			}
			// Returns the digit count without padding, not the width drawn.
			return actual;
		}

		/**
		 * Draws a single character in this font.
		 */
		public virtual void DrawCharacter(SpriteBatch spriteBatch, char character, Vector2 position, Color color) {
			int texWidth = mFontTexture.Width;
			int texHeight = mFontTexture.Height;
			int columns = texWidth / mCharWidth;
			char asciiVal = character;
			int x = asciiVal % columns;
			int y = asciiVal / columns;
			Rectangle sourceRect = new Rectangle( x * mCharWidth + (int)mOffset.X, y * mCharHeight + (int)mOffset.Y, mCharWidth, mCharHeight );
			spriteBatch.Draw( mFontTexture, position, sourceRect, color );
			position.X += mCharWidth;
		}

		/**
		 * Draws a time string in this font.
		 */
		public virtual void DrawTime(SpriteBatch spriteBatch, long totalFrames, Vector2 position, Color color) {
			// Assumes 60 frames per second; 216,000 frames is exactly one hour, shown as
			// 01:00:00:00.
			const int tpf = 60;
			const int tps = 60;
			long seconds = totalFrames / tpf;
			int frames = (int)(totalFrames % tpf);
			int s = (int)(seconds % tps);
			long minutes = seconds / tps;
			int m = (int)(minutes % tps);
			// Hours are not wrapped and are cast to int; above 99 hours DrawNumber draws three
			// digits and overlaps the following colon.
			int h = (int)(minutes / tps);

			DrawNumber( spriteBatch, h, 2, position, color );
			position.X += mCharWidth * 2;
			DrawCharacter( spriteBatch, ':', position, color );
			position.X += mCharWidth;
			DrawNumber( spriteBatch, m, 2, position, color );
			position.X += mCharWidth * 2;
			DrawCharacter( spriteBatch, ':', position, color );
			position.X += mCharWidth;
			DrawNumber( spriteBatch, s, 2, position, color );
			position.X += mCharWidth * 2;
			DrawCharacter( spriteBatch, ':', position, color );
			position.X += mCharWidth;
			DrawNumber( spriteBatch, frames, 2, position, color );
		}

		/// <summary>
		/// Draws a list of lines of text as returned by WrapText.  This should only be used when a string
		/// is drawn in halves or thirds, or scanlines, such that alignment must be passed through
		/// all of them.
		/// </summary>
		/// <param name="spriteBatch">The spriteBatch.</param>
		/// <param name="lines">The lines of text as returned by WrapText.</param>
		/// <param name="startingLine">The index of the line to start drawing at.</param>
		/// <param name="endingLine">The index of the line to stop drawing at (exclusive).</param>
		/// <param name="startPosition">The top-left pixel position to draw the first line in.</param>
		/// <param name="wrapWidth">The width that lines were formatted to fit in previously.  This is used to align lines appropriately.</param>
		/// <param name="numChars">The total number of characters to draw in.  This is useful to prevent going over the maximum characters in a string.</param>
		/// <param name="spacing">The amount of line spacing to put between lines of text.</param>
		/// <param name="alignment">The alignment for all lines.</param>
		/// <param name="color">The tint color for all lines.</param>
		internal void DrawLines(SpriteBatch spriteBatch, List<String> lines, int startingLine, int endingLine, Vector2 startPosition, int wrapWidth, int numChars, float spacing, THTextAlignment alignment, Color color) {
			Vector2 position = startPosition;
			int actualChars = 0;
			for (int i = startingLine; i < endingLine; i++) {
				// numChars is a budget across all lines, so teletype reveals lines in order; once
				// it is used up no further lines are drawn.
				int curNumChars = Math.Min( lines[i].Length, numChars - actualChars );
				int lineWidth = (int)MeasureWidth( lines[i] );
				switch (alignment) {
					case THTextAlignment.Center:
						// Left alignment keeps the X already set; centering uses integer division
						// so odd leftover widths round down by one pixel.
						position.X = (int)(startPosition.X + (wrapWidth - lineWidth) / 2);
						break;
					case THTextAlignment.Right:
						position.X = (int)(startPosition.X + (wrapWidth - lineWidth));
						break;
				}
				DrawLine( spriteBatch, lines[i], position, curNumChars, color );
				actualChars += curNumChars;
				if (actualChars >= numChars) {
					break;
				}
				else {
					position.Y += (int)(spacing * GetLineHeight());
				}
			}
		}

		/// <summary>
		/// Draws text in this font.  This is useful for drawing debug text.
		/// </summary>
		internal void DrawText(SpriteBatch spriteBatch, String text, Vector2 position, Color color) {
			string[] lines = text.Split( '\n' );
			for (int i = 0; i < lines.Length; i++) {
				DrawLine( spriteBatch, lines[i], position, int.MaxValue, color );
				position.Y += mCharHeight;
			}
		}
	}
}
