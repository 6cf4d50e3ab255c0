/*
 * Shows a list of cutscene pages one at a time in a framed window, typing each page's text out
 * through a text block. Initialize resets the page index, sizes the window and loads the first
 * page. After that, Advance (driven by the player) and Update (driven by a page's duration) move
 * through the pages. mPageIndex names the next page to load, not the one on screen. Text height
 * can grow the window but never shrinks it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
	class THDialogueWindow : THWindow {
		/// <summary>
		/// Pixel gap between the window edge and the text on each side. The wrap width subtracts
		/// twice the X margin, and the minimum height adds twice the Y margin.
		/// </summary>
		public static float TEXT_MARGIN_Y = 8;
		public static float TEXT_MARGIN_X = 8;
		THTextBlock mTextBlock;
		private ContentManager mContent;
		private int mPageIndex;
		private List<THCutscenePage> mPages;
		private bool mUsePromptCursor;
		/// <summary>
		/// Frames left before the current page advances on its own; LoadPage sets it from the
		/// page's duration.
		/// </summary>
		float mPageDurationTicks;
		/// <summary>
		/// Page currently shown, kept so its text key can be looked up again when the language
		/// changes.
		/// </summary>
		THCutscenePage mPage;
		private bool mPlayTeletypeSound = true;

		public THDialogueWindow(ContentManager content, String frameSet) :
				base( content, frameSet, Rectangle.Empty, false ) {
			mContent = content;
			mTextBlock = new THTextBlock( DalviLin.mGame.GetMediumFont(), "", Vector2.Zero, int.MaxValue, true, 1.5f );
			AddComponent( mTextBlock );
		}

		public THDialogueWindow(ContentManager content, THFont font, bool startOpen, bool hasTail) :
				base( content, Rectangle.Empty, startOpen, hasTail ) {
			mContent = content;
			mTextBlock = new THTextBlock( font, "", Vector2.Zero, int.MaxValue, true, 1.5f );
			AddComponent( mTextBlock );
		}

		/// <summary>
		/// Applies the frame style through the base overload, then sets the text block's font,
		/// color and teletype mode.
		/// </summary>
		internal void SetStyle(int borderWidth, Color borderColor, Color interiorColor, Color textColor, THFont font, bool teletype, THWindowOpenCloseStyle openStyle, THWindowOpenCloseStyle closeStyle, float openFrames, float closeFrames, THSoundEffect openSound, THSoundEffect closeSound) {
			SetStyle( borderWidth, borderColor, interiorColor, openStyle, closeStyle, openFrames, closeFrames, openSound, closeSound );
			mTextBlock.SetFont( font );
			mTextBlock.SetColor( textColor );
			mTextBlock.SetTeletype( teletype );
		}

		internal void SetTailTarget(Vector2 target) {
			mWindowFrame.SetTailTarget( target );
		}

		/// <summary>
		/// Position and bounds are set before the first page is loaded, so the wrap width is in
		/// place when that page's text is measured. When the frame is not shown, it is opened at
		/// once so no open animation plays.
		/// </summary>
		internal void Initialize(RectangleF bounds, bool showWindow, List<THCutscenePage> pages, bool usePromptCursor) {
			THDebug.PrintVerbose( THLogPriority.DEBUG, "Initializing dialogue window." );
			mPageIndex = 0;
			mUsePromptCursor = usePromptCursor;
			SetWindowFrameVisible( showWindow );

			Vector2 textPosition = new Vector2( TEXT_MARGIN_X, TEXT_MARGIN_Y );
			mTextBlock.SetPosition( textPosition );
			SetBounds( bounds );

			mPages = pages;
			if (!showWindow) {
				mWindowFrame.OpenImmediate();
			}
			LoadNextPage();
		}

		internal float GetCloseFrames() {
			return mWindowFrame.GetCloseFrames();
		}

		/// <summary>
		/// Wraps text to the width minus both side margins, so a width of 200 gives a wrap of 184.
		/// The height is then raised to the text height plus twice the Y margin if the text is
		/// taller. The base bounds are set only when the result differs from the current bounds.
		/// </summary>
		public override void SetBounds(RectangleF bounds) {
			int wrapWidth = (int)(bounds.Width - TEXT_MARGIN_X * 2);

			mTextBlock.SetWrapWidth( wrapWidth, false );
			RectangleF textExtents = mTextBlock.GetBounds();
			bounds.Height = Math.Max( bounds.Height, textExtents.Height + TEXT_MARGIN_Y*2 );
			RectangleF temp = GetBounds();
			if (bounds != temp) {
				base.SetBounds( bounds );
			}

		}

		/// <summary>
		/// Reads mPage's text key, so a page must already have been loaded or updated.
		/// </summary>
		internal void OnLanguageChanged() {
			mTextBlock.SetFont( DalviLin.mGame.GetMediumFont() );
			String text = DalviLin.mGame.GetDialogueText().GetText( mPage.mTextKey );
			mTextBlock.SetText( text );
		}

		internal void OnPageTextUpdated(THCutscenePage page) {
			mPage = page;
			String text = DalviLin.mGame.GetDialogueText().GetText( page.mTextKey );
			mTextBlock.SetText( text );
		}

		/// <summary>
		/// After the text is set and typing restarted, the window is grown to fit the new text; its
		/// height is never reduced here.
		/// </summary>
		internal void LoadPage(THCutscenePage page) {
			mPage = page;
			mPageDurationTicks = page.mDuration;
			mTextBlock.SetUsePromptCursor( mUsePromptCursor );
			mTextBlock.SetSpacing( 1.25f );
			String text = DalviLin.mGame.GetDialogueText().GetText( page.mTextKey );
			mTextBlock.SetText( text );
			THDebug.PrintVerbose( THLogPriority.DEBUG, "Displaying page : " + page.mTextKey );
			mTextBlock.SetAlignment( page.mAlign );
			mTextBlock.SetFramesPerCharacter( page.mFramesPerCharacter );
			mTextBlock.SetCharsPerSoundBlip( page.mCharsPerSoundBlip );
			mTextBlock.StartTeletype();

			RectangleF mBounds = GetBounds();
			RectangleF orig = mBounds;
			RectangleF textExtents = mTextBlock.GetBounds();
			mBounds.Height = Math.Max( mBounds.Height, textExtents.Height + TEXT_MARGIN_Y * 2 );
			if (mBounds != orig) {
				SetBounds( mBounds );
			}
		}

		/// <summary>
		/// Past the last page, nothing is loaded: the text is emptied and the prompt cursor turned
		/// off.
		/// </summary>
		internal void LoadNextPage() {
			THDebug.PrintVerbose( THLogPriority.DEBUG, "Loading next page." );
			if (mPages.Count > 0 && mPageIndex < mPages.Count) {
				THCutscenePage page = mPages[mPageIndex];
				LoadPage( page );
				mPageIndex += 1;
			}
			else {
				THDebug.PrintVerbose( THLogPriority.DEBUG, "No text.  mPages.Count: " + mPages.Count + ", mPageIndex: " + mPageIndex );
				mTextBlock.SetUsePromptCursor( false );
				mTextBlock.SetText( "" );
			}
		}

		/**
		 * Returns true if the player advanced something, false if they're at the end.
		 */
		public bool Advance() {
			// The first press finishes typing out the current page. Only a press after typing has
			// finished loads the next page.
			if (!TeletypeFinished()) {
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Advancing past teletype." );
				SkipTeletype();
				return true;
			}
			else if (mPageIndex < mPages.Count) {
				THDebug.PrintVerbose( THLogPriority.DEBUG, "Advancing to next page." );
				LoadNextPage();
				StartTeletype();
				return true;
			}
			else {
				return false;
			}
		}

		internal void SetPlayTeletypeSound(bool onoff, THSoundEffect teletypeSound) {
			mPlayTeletypeSound = onoff;
			mTextBlock.SetPlayTeletypeSound( onoff );
			mTextBlock.SetTeletypeSound( teletypeSound );
		}

		internal void StartTeletype() {
			mTextBlock.StartTeletype();
		}

		internal void SkipTeletype() {
			mTextBlock.SkipTeletype();
		}

		public bool TeletypeStarted() {
			return mTextBlock.TeletypeStarted();
		}

		public bool TeletypeFinished() {
			return mTextBlock.TeletypeFinished();
		}

		public override void Update(float elapsedFrames) {
			// A zero or negative duration means the page waits for the player; a positive one
			// advances automatically once it runs down to zero or below.
			if (mPageDurationTicks > 0) {
				mPageDurationTicks -= elapsedFrames;
				if (mPageDurationTicks <= 0) {
					THDebug.PrintVerbose( THLogPriority.DEBUG, "Page duration over.  Loading next page." );
					LoadNextPage();
					StartTeletype();
				}
			}
			// The text's alpha follows the frame's fade value every frame, so it appears and
			// vanishes with the window.
			mTextBlock.SetAlpha( mWindowFrame.GetFadeVal() );
			base.Update( elapsedFrames );

		}

	}
}
