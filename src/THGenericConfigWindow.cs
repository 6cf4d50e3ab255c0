/*
 * A plain framed window with a one-pixel border in the game's frame colors, opening and closing
 * with a vertical rollout.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex {
	internal class THGenericConfigWindow : THWindow {
		public THGenericConfigWindow(ContentManager content, RectangleF bounds, bool startOpen) :
				base( content, bounds, startOpen, false ) {
			SetStyle(
				1,
				DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
				DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
				THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
				THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
				0,
				0 );
		}

		public virtual void Initialize() { }

		/// <summary>
		/// The base version reports DONE immediately.
		/// </summary>
		public virtual THConfigWindowResult GetInput(float elapsedFrames) {
			return THConfigWindowResult.DONE;
		}
	}
}
