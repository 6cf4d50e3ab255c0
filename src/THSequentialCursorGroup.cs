/*
 * Moves the cursor through the stops in list order, wrapping at both ends. Left or Up steps back
 * and Right or Down steps forward: with 4 stops, Right from index 3 goes to 0, and Left from 0
 * goes to 3.
 */
namespace WelveRex
{
using Microsoft.Xna.Framework;

internal class THSequentialCursorGroup : THCursorGroup
{
    public THSequentialCursorGroup(THWindow parentWindow) : base(parentWindow)
    {

    }

    public virtual void ScrollCursor()
    {
        if (mCursorStops.Count > 0)
        {
            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left) ||
                DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
            {
                mCursorIndex--;
                if (mCursorIndex < 0)
                {
                    mCursorIndex = mCursorStops.Count - 1;
                }
                SetCursorAtStop(mCursorIndex, true);
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right) ||
                DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
            {
                mCursorIndex = (mCursorIndex + 1) % mCursorStops.Count;
                SetCursorAtStop(mCursorIndex, true);
            }
        }
    }

    /// <summary>
    /// The base Update runs first, so the index is no longer -1 before scrolling.
    /// </summary>
    public override void Update(float elapsedFrames)
    {
        base.Update(elapsedFrames);
        if (mCursorStops.Count > 0)
        {
            ScrollCursor();
        }
    }
}

} //namespace WelveRex
