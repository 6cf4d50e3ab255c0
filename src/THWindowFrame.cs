/*
 * Draws a rectangular UI window frame that animates open and closed, either by rolling out
 * vertically from its centre or by fading its alpha, with an optional pointed tail aimed at a
 * target point. The frame is built either from nine textured border pieces or from plain fills of
 * a blank texture, and InitOpenCloseStyle turns the chosen styles into frame counts and rates.
 * Each Update advances the state machine OPENING, PAUSE1, OPEN, CLOSING, CLOSED, moving mBounds
 * between zero height and mFinalBounds and setting mFadeVal, then recomputes the tail geometry
 * when a tail exists. Draw paints the background and then the borders through a SpriteBatch.
 * DrawTail separately fills a vertex buffer with up to eight triangles and renders them with a
 * caller-supplied effect.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
	internal class THWindowFrame : THUIComponent
	{
		public static int MESSAGE_Y = 48;
		protected static int DEFAULT_WIDTH = 256;

		private int					mBorderWidth;
		private Color				mBorderColor = Color.White;
		private Color				mInteriorColor = Color.White;

		/// <summary>
		/// The nine pieces below are set only by the texture-set constructor; when they are null,
		/// DrawBackground and DrawBorders fall back to solid fills of the blank texture.
		/// </summary>
		private Texture2D			mTopTexture;
		private Texture2D			mTopLeftTexture;
		private Texture2D			mTopRightTexture;
		private Texture2D			mLeftTexture;
		private Texture2D			mRightTexture;
		private Texture2D			mMiddleTexture;
		private Texture2D			mBottomTexture;
		private Texture2D			mBottomLeftTexture;
		private Texture2D			mBottomRightTexture;

		/// <summary>
		/// Created only when the frame is constructed with a tail; holds MAX_TAIL_TRIS triangles
		/// (24 vertices), the most DrawTail ever emits.
		/// </summary>
		private DynamicVertexBuffer mVertexBuffer = null;
		private VertexPositionColorTexture[]	mVertices = null;

		internal const float		DEFAULT_TAIL_LENGTH = 10.0f;
		internal const float		DEFAULT_TAIL_RADIUS = 3.0f;

		/// <summary>
		/// For VERTICAL_ROLLOUT these are pixels of height gained or lost per frame; for
		/// ALPHA_FADE, InitOpenCloseStyle replaces them with 1 / frame count.
		/// </summary>
		private float				mOpenRate = ROLLOUT_RATE;
		private float				mCloseRate = ROLLOUT_RATE;

		private float				mTailLength = DEFAULT_TAIL_LENGTH;
		private float				mTailRadius = DEFAULT_TAIL_RADIUS;
		private const int			MAX_TAIL_TRIS = 8;

		private const float			ROLLOUT_RATE = 12.0f;

		private static float		PAUSE_FRAMES = 12.0f;

		private THWindowFrameState	mState = THWindowFrameState.OPEN;

		/// <summary>
		/// The fully open rectangle, while mBounds is the rectangle currently drawn and is animated
		/// toward or away from this one.
		/// </summary>
		protected RectangleF		mFinalBounds;
		/// <summary>
		/// Counts up from zero while opening and down from mCloseFrames while closing, so that both
		/// the rollout height and the fade value are derived from it.
		/// </summary>
		private float				mFrameCount = 0.0f;
		private float				mOpenFrames = 0.0f;
		private float				mCloseFrames = 0.0f;
		/// <summary>
		/// Opacity multiplier from 0 to 1 that every draw applies to the colour alpha together with
		/// mAlpha.
		/// </summary>
		private float				mFadeVal = 0.0f;
		private float				mPauseCount = 0.0f;
		private bool				mFinished = false;
		private bool				mStartOpen = false;
		private bool				mHasTail = false;
		/// <summary>
		/// Tail geometry in the same space as mBounds: the base corners mTailLeft and mTailRight,
		/// the tip mTailEnd, and the unit direction mTailVector from the base toward mTailTarget.
		/// </summary>
		private Vector2				mTailTarget;
		private Vector2				mTailLeft;
		private Vector2				mTailRight;
		private Vector2				mTailEnd;
		private Vector2				mTailVector;
		private Vector2				mFrameTailNormal;
		private THCollisionDirs		mTailSide;

		private THWindowOpenCloseStyle	mOpenStyle;
		private THWindowOpenCloseStyle	mCloseStyle;
		private THSoundEffect			mOpenSound;
		private THSoundEffect			mCloseSound;

		/// <summary>
		/// Loads the nine frame pieces named frameSet plus a suffix and takes the border width from
		/// the height of the top piece. The style is then set to vertical rollout with the game's
		/// dialog sounds, and a closed frame starts at zero height.
		/// </summary>
		public THWindowFrame(ContentManager content, string frameSet, Rectangle bounds, bool startOpen)
			: base(bounds)
		{
			mTopTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_Top");
			mTopLeftTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_TopLeft");
			mTopRightTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_TopRight");
			mLeftTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_Left");
			mRightTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_Right");
			mMiddleTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_Middle");
			mBottomTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_Bottom");
			mBottomLeftTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_BottomLeft");
			mBottomRightTexture = content.Load<Texture2D>("Art/Textures/UI/Frames/" + frameSet + "_BottomRight");
			mBorderWidth = mTopTexture.Height;

			mFinalBounds = bounds;
			mStartOpen = startOpen;

			// Runs after mFinalBounds and mStartOpen are set, because InitOpenCloseStyle reads
			// both to compute the rollout frame counts and the starting state.
			InitOpenCloseStyle(THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle.VERTICAL_ROLLOUT, mOpenFrames, mCloseFrames, DalviLin.mGame.mAudio.mDialogOpenSound, DalviLin.mGame.mAudio.mDialogCloseSound);

			mBounds = bounds;
			// InitOpenCloseStyle may have set OPENING; this check overrides that so a frame that
			// does not start open stays CLOSED until Open is called.
			if (!startOpen)
			{
				mBounds.Height = 0.0f;
				mState = THWindowFrameState.CLOSED;
			}
			else
			{
				mState = THWindowFrameState.OPEN;
			}

			mFrameCount = 0.0f;
		}

		/// <summary>
		/// Builds a frame with no textures, so it draws with solid colour fills. Border width,
		/// colours, styles and sounds come from a later SetStyle call. The tail vertex buffer
		/// exists only when hasTail is true.
		/// </summary>
		public THWindowFrame(ContentManager content, Rectangle bounds, bool startOpen, bool hasTail = false)
			: base(bounds)
		{
			mFinalBounds = bounds;
			mBounds = bounds;
			mHasTail = hasTail;

			mStartOpen = startOpen;

			if (!startOpen)
			{
				mBounds.Height = 0.0f;
				mState = THWindowFrameState.CLOSED;
			}
			else
			{
				mState = THWindowFrameState.OPEN;
			}

			if (hasTail)
			{
				mVertices = new VertexPositionColorTexture[8 * 3];
				mVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, typeof(VertexPositionColorTexture), mVertices.Length, BufferUsage.WriteOnly);
			}

			mFrameCount = 0.0f;
		}

		/// <summary>
		/// Replaces the border width and colours and then rebuilds the open and close timing. Note
		/// that InitOpenCloseStyle also resets mState to OPEN or OPENING based on mStartOpen.
		/// </summary>
		internal void SetStyle(int borderWidth, Color borderColor, Color interiorColor, THWindowOpenCloseStyle openStyle, THWindowOpenCloseStyle closeStyle, float openFrames, float closeFrames, THSoundEffect dialogOpenSound, THSoundEffect dialogCloseSound)
		{
			mBorderWidth = borderWidth;
			mBorderColor = borderColor;
			mInteriorColor = interiorColor;
			InitOpenCloseStyle(openStyle, closeStyle, openFrames, closeFrames, dialogOpenSound, dialogCloseSound);
		}

		internal void SetStyle(int borderWidth, Color borderColor, Color interiorColor, THWindowOpenCloseStyle openStyle = THWindowOpenCloseStyle.VERTICAL_ROLLOUT, THWindowOpenCloseStyle closeStyle = THWindowOpenCloseStyle.VERTICAL_ROLLOUT, float openFrames = 0.0f, float closeFrames = 0.0f)
		{
			SetStyle(borderWidth, borderColor, interiorColor, openStyle, closeStyle, openFrames, closeFrames, DalviLin.mGame.mAudio.mDialogOpenSound, DalviLin.mGame.mAudio.mDialogCloseSound);
		}

		/// <summary>
		/// Stores the styles and sounds and derives the timing for each direction. For
		/// VERTICAL_ROLLOUT the frame count is height divided by rate; a height of 120 at rate 12
		/// gives 10 frames. For ALPHA_FADE the frame count passed in is kept and the rate becomes
		/// its reciprocal, so 20 frames gives a rate of 0.05 per frame.
		/// </summary>
		private void InitOpenCloseStyle(THWindowOpenCloseStyle openStyle, THWindowOpenCloseStyle closeStyle, float openFrames, float closeFrames, THSoundEffect openSound, THSoundEffect closeSound)
		{
			mOpenStyle = openStyle;
			mCloseStyle = closeStyle;
			mOpenSound = openSound;
			mCloseSound = closeSound;

			switch (openStyle)
			{
				case THWindowOpenCloseStyle.VERTICAL_ROLLOUT:
					if (mStartOpen)
					{
						mState = THWindowFrameState.OPEN;
					}
					else
					{
						mState = THWindowFrameState.OPENING;
					}

					mFadeVal = 1.0f;
					mOpenFrames = mFinalBounds.Height / mOpenRate;
					break;

				case THWindowOpenCloseStyle.ALPHA_FADE:
					if (mStartOpen)
					{
						mState = THWindowFrameState.OPEN;
					}
					else
					{
						mState = THWindowFrameState.OPENING;
					}

					mOpenFrames = openFrames;
					mOpenRate = 1.0f / mOpenFrames;
					break;
			}

			switch (closeStyle)
			{
				case THWindowOpenCloseStyle.VERTICAL_ROLLOUT:
					mCloseFrames = mFinalBounds.Height / mCloseRate;
					break;
				case THWindowOpenCloseStyle.ALPHA_FADE:
					mCloseFrames = closeFrames;
					mCloseRate = 1.0f / mCloseFrames;
					break;
			}
		}

		internal void SetStartOpen(bool onoff)
		{
			mStartOpen = onoff;
		}

		internal void SetTailTarget(Vector2 target)
		{
			mTailTarget = target;
		}

		internal void SetTailLength(float length)
		{
			mTailLength = length;
		}

		internal void SetTailRadius(float radius)
		{
			mTailRadius = radius;
		}

		public RectangleF GetFinalBounds()
		{
			return mFinalBounds;
		}

		/// <summary>
		/// Moves and resizes both the target and the current rectangle, then recomputes the rollout
		/// timing for the new height.
		/// </summary>
		internal void SetFinalBounds(RectangleF bounds)
		{
			mFinalBounds = bounds;
			mBounds = bounds;
			// Re-running the style setup recomputes the rollout frame counts for the new height.
			// The current mState is kept across that call.
			THWindowFrameState state = mState;
			InitOpenCloseStyle(mOpenStyle, mCloseStyle, mOpenFrames, mCloseFrames, mOpenSound, mCloseSound);
			mState = state;

			// A rollout frame that is not yet open must keep zero height, otherwise it would show
			// at full size until the next Update.
			if (mOpenStyle == THWindowOpenCloseStyle.VERTICAL_ROLLOUT)
			{
				if (mState == THWindowFrameState.CLOSED || mState == THWindowFrameState.OPENING)
				{
					mBounds.Height = 0.0f;
				}
			}
		}

		internal bool GetHasTail()
		{
			return mHasTail;
		}

		internal float GetOpenRate()
		{
			return mOpenRate;
		}

		internal float GetCloseRate()
		{
			return mCloseRate;
		}

		internal float GetCloseFrames()
		{
			return mCloseFrames;
		}

		/// <summary>
		/// Sets both rates and recomputes the frame counts. For ALPHA_FADE the given rate is
		/// overwritten by 1 / frames, and this call also resets mState through InitOpenCloseStyle.
		/// </summary>
		internal void SetOpenCloseRate(float rate)
		{
			mOpenRate = rate;
			mCloseRate = rate;
			InitOpenCloseStyle(mOpenStyle, mCloseStyle, mOpenFrames, mCloseFrames, mOpenSound, mCloseSound);
		}

		public override void SetPosition(Vector2 position)
		{
			mFinalBounds.Location = position;
			mBounds.Location = position;
		}

		public int GetTopBorderWidth()
		{
			return mBorderWidth;
		}

		public THWindowFrameState GetState()
		{
			return mState;
		}

		/// <summary>
		/// Restarts the opening animation from frame zero unless the frame is already fully OPEN. A
		/// frame in PAUSE1 or CLOSING therefore reopens from zero height.
		/// </summary>
		internal void Open(bool playSound)
		{
			if (mState != THWindowFrameState.OPEN)
			{
				mFrameCount = 0.0f;
				mState = THWindowFrameState.OPENING;

				if (playSound && mOpenSound != null)
				{
					mOpenSound.Play();
				}

				mFinished = false;
			}
		}

		/// <summary>
		/// Starts counting down from mCloseFrames, so the first rollout step begins at full height:
		/// 10 frames times rate 12 gives 120.
		/// </summary>
		internal void Close(bool playSound)
		{
			if (mState != THWindowFrameState.CLOSED)
			{
				mFrameCount = mCloseFrames;
				mState = THWindowFrameState.CLOSING;

				if (playSound && mCloseSound != null)
				{
					mCloseSound.Play();
				}
			}
		}

		/// <summary>
		/// Skips the animation and the pause and lands directly in the OPEN state at full bounds.
		/// </summary>
		internal void OpenImmediate()
		{
			mState = THWindowFrameState.OPEN;
			mBounds = mFinalBounds;
			mFrameCount = mOpenFrames;
			mFinished = false;
		}

		internal void CloseImmediate()
		{
			mState = THWindowFrameState.CLOSED;
			mBounds.Height = 0.0f;
			// Puts the collapsed rectangle at the same Y that a finished CLOSING rollout leaves it
			// at.
			mBounds.Y = mFinalBounds.Y - mFinalBounds.Height / 2;
			mFrameCount = 0.0f;
		}

		/// <summary>
		/// PAUSE1 and CLOSING report false here, even though the frame is still visible in both
		/// states.
		/// </summary>
		public bool IsOpen()
		{
			return ((mState == THWindowFrameState.OPEN) || (mState == THWindowFrameState.OPENING));
		}

		public bool IsFinished()
		{
			return mFinished;
		}

		internal override void Shutdown()
		{
			if (mVertexBuffer != null)
			{
				mVertexBuffer.Dispose();
			}
		}

		internal float GetFadeVal()
		{
			return mFadeVal;
		}

		/// <summary>
		/// Advances the animation by elapsedFrames, which may be fractional. Only the OPENING and
		/// CLOSING states change the geometry. The tail is recomputed every call, so it follows the
		/// animated bounds.
		/// </summary>
		public override void Update(float elapsedFrames)
		{
			THWindowFrameState state = mState;

			switch (state)
			{
				case THWindowFrameState.OPENING:
					mFrameCount += elapsedFrames;

					switch (mOpenStyle)
					{
						case THWindowOpenCloseStyle.VERTICAL_ROLLOUT:
							mFadeVal = 1.0f;
							// The height is truncated to whole pixels and kept centred on the
							// final rectangle. For example, frame 2.5 at rate 12 gives a height of
							// 30; with a final height of 120, Y becomes finalY + 45.
							mBounds.Height = (int)(mFrameCount * mOpenRate);
							mBounds.Y = mFinalBounds.Y + (mFinalBounds.Height - mBounds.Height) / 2;
							// Snaps to the exact final rectangle, because the truncated or
							// overshooting height rarely lands on it.
							if (mBounds.Height >= mFinalBounds.Height)
							{
								mBounds.Y = mFinalBounds.Y;
								mBounds.Height = mFinalBounds.Height;
								mState = THWindowFrameState.PAUSE1;
							}

							break;

						case THWindowOpenCloseStyle.ALPHA_FADE:
							if (mFrameCount >= mOpenFrames)
							{
								mFadeVal = 1.0f;
								mState = THWindowFrameState.PAUSE1;
							}
							else
							{
								mFadeVal = mFrameCount / mOpenFrames;
							}

							break;
					}

					break;
				case THWindowFrameState.PAUSE1:
					// mPauseCount adds up elapsed frames and moves the frame to OPEN once the
					// total passes PAUSE_FRAMES.
					mPauseCount += elapsedFrames;
					if (mPauseCount > PAUSE_FRAMES)
					{
						mState = THWindowFrameState.OPEN;
					}

					break;

				case THWindowFrameState.OPEN:
					mFadeVal = 1.0f;

					break;

				case THWindowFrameState.CLOSING:
					mFrameCount -= elapsedFrames;

					switch (mCloseStyle)
					{
						case THWindowOpenCloseStyle.VERTICAL_ROLLOUT:
							mFadeVal = 1.0f;
							// Mirrors the opening rollout with mFrameCount running down. For
							// example, with 4 frames left at rate 12 the height is 48, centred on
							// the final rectangle.
							mBounds.Height = (int)(mFrameCount * mCloseRate);
							mBounds.Y = mFinalBounds.Y + (mFinalBounds.Height - mBounds.Height) / 2;
							if (mBounds.Height <= 0.0f)
							{
								mFrameCount = 0.0f;
								mBounds.Height = 0.0f;
								mBounds.Y = mFinalBounds.Y - mFinalBounds.Height / 2;
								mState = THWindowFrameState.CLOSED;
							}

							break;

						case THWindowOpenCloseStyle.ALPHA_FADE:
							if (mFrameCount <= 0.0f)
							{
								mFrameCount = 0.0f;
								mFadeVal = 0.0f;
								mState = THWindowFrameState.CLOSED;
							}
							else
							{
								mFadeVal = mFrameCount / mCloseFrames;
							}

							break;
					}

					break;

				case THWindowFrameState.CLOSED:
					// Reported through IsFinished so that callers can tell a closing animation has
					// completed.
					mFinished = true;
					mFrameCount = 0.0f;
					break;
			}

			if (mHasTail)
			{
				ComputeTailCoords();
			}
		}

		/// <summary>
		/// Finds where a line from mTailTarget toward the frame crosses the frame edge and builds
		/// the tail triangle there. The aim point is the target clamped into mBounds and then moved
		/// a quarter of the way to the centre. For bounds (0,0,100,50) and target (50,100), the
		/// clamp gives (50,50) and the move gives (50,43.75). The ray therefore meets the bottom
		/// edge at (50,50), and with length 10 the tip lies at (50,60).
		/// </summary>
		internal void ComputeTailCoords()
		{
			Vector2 closestPoint = mTailTarget;
			closestPoint.X = MathHelper.Clamp(closestPoint.X, mBounds.Left, mBounds.Right);
			closestPoint.Y = MathHelper.Clamp(closestPoint.Y, mBounds.Top, mBounds.Bottom);

			closestPoint = Vector2.Lerp(closestPoint, mBounds.Center, 0.25f);

			THRay ray = new THRay(mTailTarget, closestPoint);
			float? dist = ray.IntersectsAny(mBounds, false, out mFrameTailNormal);
			// When the ray misses, every tail field keeps its previous value.
			if (dist != null)
			{
				Vector2 frameTailPos = ray.mStartPoint + ray.mDirection * dist.Value;
				Vector2 leftHand = THUtil.GetLeftHandNormal(mFrameTailNormal);
				Vector2 rightHand = THUtil.GetRightHandNormal(mFrameTailNormal);

				mTailVector = Vector2.Normalize(mTailTarget - frameTailPos);
				mTailEnd = frameTailPos + mTailVector * mTailLength;
				mTailLeft = frameTailPos + leftHand * mTailRadius;
				mTailRight = frameTailPos + rightHand * mTailRadius;

				// The base is slid along the hit edge so that its corners stay inside the frame
				// minus the border. The tip and the corners are then rebuilt from the shifted
				// point.
				RectangleF interior = mBounds;
				interior.Inflate(-mBorderWidth, -mBorderWidth);
				//Clamp to interior
				if (mFrameTailNormal.Y > 0)
				{
					if (mTailRight.X < interior.Left)
					{
						float diff = interior.Left - mTailRight.X;
						frameTailPos.X += diff;
					}
					else if(mTailLeft.X > interior.Right)
					{
						float diff = interior.Right - mTailLeft.X;
						frameTailPos.X += diff;
					}

					mTailSide = THCollisionDirs.Bottom;
				}
				else if (mFrameTailNormal.Y < 0)
				{
					if (mTailLeft.X < interior.Left)
					{
						float diff = interior.Left - mTailLeft.X;
						frameTailPos.X += diff;
					}
					else if (mTailRight.X > interior.Right)
					{
						float diff = interior.Right - mTailRight.X;
						frameTailPos.X += diff;
					}

					mTailSide = THCollisionDirs.Top;
				}
				else if (mFrameTailNormal.X < 0)
				{
					if (mTailRight.Y < interior.Top)
					{
						float diff = interior.Top - mTailRight.Y;
						frameTailPos.Y += diff;
					}
					else if (mTailLeft.Y > interior.Bottom)
					{
						float diff = interior.Bottom - mTailLeft.Y;
						frameTailPos.Y += diff;
					}

					mTailSide = THCollisionDirs.Left;
				}
				else
				{
					if (mTailLeft.Y < interior.Top)
					{
						float diff = interior.Top - mTailLeft.Y;
						frameTailPos.Y += diff;
					}
					else if (mTailRight.Y > interior.Bottom)
					{
						float diff = interior.Bottom - mTailRight.Y;
						frameTailPos.Y += diff;
					}

					mTailSide = THCollisionDirs.Right;
				}

				// Recomputed after the shift, because moving frameTailPos changes the direction to
				// the target and all three corners.
				mTailVector = Vector2.Normalize(mTailTarget - frameTailPos);
				mTailEnd = frameTailPos + mTailVector * mTailLength;
				mTailLeft = frameTailPos + leftHand * mTailRadius;
				mTailRight = frameTailPos + rightHand * mTailRadius;
			}
		}

		/// <summary>
		/// Fills the area between the top and bottom borders: the interior with the interior colour
		/// and the left and right edge strips with the border colour. Coordinates are offset by the
		/// parent's position when there is a parent.
		/// </summary>
		private void DrawBackground(SpriteBatch spriteBatch)
		{
			Color interiorColor = mInteriorColor;
			Color borderColor = mBorderColor;
			// Alpha scales with both the fade and the component alpha; for example, 255 × 0.5 × 1
			// gives 127.
			interiorColor.A = (byte)(mInteriorColor.A * mFadeVal * mAlpha);
			borderColor.A = (byte)(mBorderColor.A * mFadeVal * mAlpha);

			RectangleF r = mBounds;
			if (mParent != null)
			{
				r.Location = r.Location + mParent.GetBounds().Location;
			}

			RectangleF interior = r;
			interior.Height = r.Height - (mBorderWidth * 2);

			// During a rollout the height can be less than two border widths. In that case nothing
			// is drawn here, and only the capped top and bottom borders show.
			if(interior.Height > 0)
			{
				interior.X += mBorderWidth;
				interior.Width = r.Width - mBorderWidth * 2;

				interior.Y += mBorderWidth;
				if (mMiddleTexture != null)
				{
					spriteBatch.Draw(mMiddleTexture, (Rectangle)interior, interiorColor);

					RectangleF left = r;
					left.Y = interior.Top;
					left.Width = mLeftTexture.Width;
					left.Height = interior.Height;
					spriteBatch.Draw(mLeftTexture, (Rectangle)left, borderColor);

					RectangleF right = r;
					right.Y = interior.Top;
					right.X = r.Right - mRightTexture.Width;
					right.Width = mRightTexture.Width;
					right.Height = interior.Height;
					spriteBatch.Draw(mRightTexture, (Rectangle)right, borderColor);
				}
				else
				{
					Texture2D blank = DalviLin.mGraphics.GetBlankTexture();
					spriteBatch.Draw(blank, (Rectangle)interior, interiorColor);

					if (mBorderWidth > 0)
					{
						RectangleF left = r;
						left.Y = interior.Top;
						left.Width = mBorderWidth;
						left.Height = interior.Height;
						spriteBatch.Draw(blank, (Rectangle)left, borderColor);

						RectangleF right = r;
						right.Y = interior.Top;
						right.X = r.Right - mBorderWidth;
						right.Width = mBorderWidth;
						right.Height = interior.Height;
						spriteBatch.Draw(blank, (Rectangle)right, borderColor);
					}
				}
			}
		}

		/// <summary>
		/// Draws the top and bottom border strips with their corners. Each height is capped at the
		/// current height, so a nearly closed rollout does not draw borders outside its rectangle.
		/// The textured path is chosen by whether the corner texture is present.
		/// </summary>
		private void DrawBorders(SpriteBatch spriteBatch)
		{
			Color borderColor = mBorderColor;
			borderColor.A = (byte)(mBorderColor.A * mFadeVal * mAlpha);

			RectangleF r = mBounds;
			if (mParent != null)
			{
				r.Location = r.Location + mParent.GetBounds().Location;
			}

			if (mBottomLeftTexture != null)
			{
				RectangleF bottom = r;
				bottom.X += mBottomLeftTexture.Width;
				bottom.Width = r.Width - (mBottomLeftTexture.Width + mBottomRightTexture.Width);
				bottom.Height = Math.Min((float)mBottomTexture.Height, r.Height);
				bottom.Y = r.Bottom - bottom.Height;
				spriteBatch.Draw(mBottomTexture, (Rectangle)bottom, borderColor);

				RectangleF bottomLeft = r;
				bottomLeft.Width = mBottomLeftTexture.Width;
				bottomLeft.Height = Math.Min((float)mBottomLeftTexture.Height, r.Height);
				bottomLeft.Y = r.Bottom - bottomLeft.Height;
				spriteBatch.Draw(mBottomLeftTexture, (Rectangle)bottomLeft, borderColor);

				RectangleF bottomRight = r;
				bottomRight.X = r.Right - mBottomRightTexture.Width;
				bottomRight.Width = mBottomRightTexture.Width;
				bottomRight.Height = Math.Min((float)mBottomRightTexture.Height, r.Height);
				bottomRight.Y = r.Bottom - bottomRight.Height;
				spriteBatch.Draw(mBottomRightTexture, (Rectangle)bottomRight, borderColor);

				RectangleF top = r;
				top.X += mTopLeftTexture.Width;
				top.Width = r.Width - (mTopLeftTexture.Width + mTopRightTexture.Width);
				top.Height = Math.Min((float)mTopTexture.Height, r.Height);
				spriteBatch.Draw(mTopTexture, (Rectangle)top, borderColor);

				RectangleF topLeft = r;
				topLeft.Width = mTopLeftTexture.Width;
				topLeft.Height = Math.Min((float)mTopLeftTexture.Height, r.Height);
				spriteBatch.Draw(mTopLeftTexture, (Rectangle)topLeft, borderColor);

				RectangleF topRight = r;
				topRight.X = r.Right - mTopRightTexture.Width;
				topRight.Width = mTopRightTexture.Width;
				topRight.Height = Math.Min((float)mTopRightTexture.Height, r.Height);
				spriteBatch.Draw(mTopRightTexture, (Rectangle)topRight, borderColor);
			}
			else
			{
				Texture2D blank = DalviLin.mGraphics.GetBlankTexture();

				RectangleF bottom = r;
				bottom.Height = Math.Min((float)mBorderWidth, r.Height);
				bottom.Y = r.Bottom - bottom.Height;
				spriteBatch.Draw(blank, (Rectangle)bottom, borderColor);

				RectangleF top = r;
				top.Height = Math.Min((float)mBorderWidth, r.Height);
				spriteBatch.Draw(blank, (Rectangle)top, borderColor);

			}
		}

		/// <summary>
		/// Writes one coloured triangle (left, right, end) shifted by offset into vertices from
		/// vertIndex and returns the index after it. The effect parameter is not read here.
		/// </summary>
		private int BuildTailVerts(VertexPositionColorTexture[] vertices, int vertIndex, Vector2 left, Vector2 right, Vector2 end, Color color, Vector2 offset, Effect effect)
		{
			color.A = (byte)(color.A * mFadeVal * mAlpha);

			vertices[vertIndex].Position.X = left.X + offset.X;
			vertices[vertIndex].Position.Y = left.Y + offset.Y;
			vertices[vertIndex].TextureCoordinate = new Vector2(0, 0);
			vertices[vertIndex].Color = color;
			vertIndex++;

			vertices[vertIndex].Position.X = right.X + offset.X;
			vertices[vertIndex].Position.Y = right.Y + offset.Y;
			vertices[vertIndex].TextureCoordinate = new Vector2(1, 0);
			vertices[vertIndex].Color = color;
			vertIndex++;

			vertices[vertIndex].Position.X = end.X + offset.X;
			vertices[vertIndex].Position.Y = end.Y + offset.Y;
			vertices[vertIndex].TextureCoordinate = new Vector2(0, 1);
			vertices[vertIndex].Color = color;
			vertIndex++;

			return vertIndex;
		}

		/// <summary>
		/// Adds two interior-coloured triangles forming a quad from the tail base inward by one
		/// border width. The quad covers the stretch of frame border where the tail joins. Its
		/// corners are first clamped along the edge so the quad stays within the edge.
		/// </summary>
		private int BuildTailPatchVerts(VertexPositionColorTexture[] vertices, int vertIndex, Color color, Effect effect)
		{
			Vector2 offset = Vector2.Zero;

			Vector2 left = Vector2.Zero;
			Vector2 right = Vector2.Zero;
			Vector2 end = Vector2.Zero;
			Vector2 rightPatch = Vector2.Zero;

			Vector2 tempLeft = mTailLeft;
			Vector2 tempRight = mTailRight;

			switch(mTailSide)
			{
				case THCollisionDirs.Bottom:
					tempRight.X = Math.Max(tempRight.X, mBounds.X + mBorderWidth);
					tempLeft.X = Math.Min(tempLeft.X, mBounds.Right - mBorderWidth);
					left = new Vector2(tempLeft.X, tempLeft.Y - mBorderWidth);
					right = new Vector2(tempRight.X, tempRight.Y - mBorderWidth);
					end = tempLeft;
					rightPatch = tempRight;
					break;

				case THCollisionDirs.Top:
					tempLeft.X = Math.Max(tempLeft.X, mBounds.X + mBorderWidth);
					tempRight.X = Math.Min(tempRight.X, mBounds.Right - mBorderWidth);
					left = new Vector2(tempLeft.X, tempLeft.Y + mBorderWidth);
					right = new Vector2(tempRight.X, tempRight.Y + mBorderWidth);
					end = tempLeft;
					rightPatch = tempRight;
                    break;

				case THCollisionDirs.Left:
					tempLeft.Y = Math.Min(tempLeft.Y, mBounds.Bottom - mBorderWidth);
					tempRight.Y = Math.Max(tempRight.Y, mBounds.Top + mBorderWidth);
					left = new Vector2(tempLeft.X + mBorderWidth, tempLeft.Y);
					right = new Vector2(tempRight.X + mBorderWidth, tempRight.Y);
					end = tempLeft;
					rightPatch = tempRight;
					break;

				case THCollisionDirs.Right:
					// This side clamps one pixel in from the top and bottom rather than one border
					// width in.
					tempRight.Y = Math.Min(tempRight.Y, mBounds.Bottom - 1);
					tempLeft.Y = Math.Max(tempLeft.Y, mBounds.Top + 1);
					left = new Vector2(tempLeft.X - mBorderWidth, tempLeft.Y);
					right = new Vector2(tempRight.X - mBorderWidth, tempRight.Y);
					end = tempLeft;
					rightPatch = tempRight;
					break;
			}

			vertIndex = BuildTailVerts(vertices, vertIndex, left, right, end, color, offset, effect);

			vertIndex = BuildTailVerts(vertices, vertIndex, end, rightPatch, right, color, offset, effect);

			return vertIndex;
		}

		/// <summary>
		/// Renders the tail when the frame is not CLOSED. It needs the vertex buffer, which exists
		/// only for frames built with hasTail. With a border, the tail is drawn as up to five
		/// border-coloured copies shifted by the border width, followed by the interior triangle on
		/// top and the patch. This gives at most 4 + 1 + 1 + 2 = 8 triangles.
		/// </summary>
		public void DrawTail(Effect effect)
		{
			if (mState != THWindowFrameState.CLOSED)
			{
				GraphicsDevice graphics = DalviLin.mGame.GraphicsDevice;

				graphics.DepthStencilState = DepthStencilState.None;
				graphics.RasterizerState = RasterizerState.CullNone;
				graphics.BlendState = DalviLin.mGraphics.GetUIBlendState();

				graphics.SamplerStates[0] = SamplerState.PointWrap;
				graphics.Textures[0] = DalviLin.mGraphics.GetBlankTexture();
				THGraphics.SetEffectParameter(effect, "ScreenTexture", DalviLin.mGraphics.GetBlankTexture());

				int vertIndex = 0;
				if (mBorderWidth > 0)
				{
					vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(-mBorderWidth, 0), effect);
					vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(mBorderWidth, 0), effect);
					vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(0, -mBorderWidth), effect);
					vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(0, mBorderWidth), effect);

					// When the tail leans away from the edge normal, the diagonal shift fills the
					// gap that the four axis-aligned copies leave at the corner on the side the
					// tail points toward.
					if (Vector2.Dot(mFrameTailNormal, mTailVector) < 0.9f)
					{
						if (mTailVector.X < 0 && mTailVector.Y > 0)
						{
							vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(-mBorderWidth, mBorderWidth), effect);
						}
						else if (mTailVector.X > 0 && mTailVector.Y > 0)
						{
							vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(mBorderWidth, mBorderWidth), effect);
						}
						else if (mTailVector.X < 0 && mTailVector.Y < 0)
						{
							vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(-mBorderWidth, -mBorderWidth), effect);
						}
						else if (mTailVector.X > 0 && mTailVector.Y < 0)
						{
							vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mBorderColor, new Vector2(mBorderWidth, -mBorderWidth), effect);
						}
					}
				}

				// Drawn after the border copies so that it covers their middle, leaving only a
				// band of border colour around the outline.
				vertIndex = BuildTailVerts(mVertices, vertIndex, mTailLeft, mTailRight, mTailEnd, mInteriorColor, Vector2.Zero, effect);

				if (mBorderWidth > 0)
				{
					vertIndex = BuildTailPatchVerts(mVertices, vertIndex, mInteriorColor, effect);
				}

				// The whole array is uploaded, but only the first vertIndex / 3 triangles are
				// drawn, so stale vertices beyond vertIndex are never rendered.
				mVertexBuffer.SetData(mVertices, 0, mVertices.Length, SetDataOptions.Discard);

				graphics.SetVertexBuffer(mVertexBuffer);
				foreach (EffectPass pass in effect.CurrentTechnique.Passes)
				{
					pass.Apply();

					graphics.DrawPrimitives(PrimitiveType.TriangleList, 0, vertIndex / 3);
				}

				graphics.SetVertexBuffer(null);
			}
		}

		/// <summary>
		/// Skips drawing only in the CLOSED state. A collapsed rollout in another state still calls
		/// both draw steps, which then clip to its zero or small height.
		/// </summary>
		public override void Draw(SpriteBatch spriteBatch)
		{
			if (mState != THWindowFrameState.CLOSED)
			{
				DrawBackground(spriteBatch);

				DrawBorders(spriteBatch);
			}
		}
	}
}
