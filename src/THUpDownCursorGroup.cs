/*
 * Moves the cursor through the stops in list order using only Up and Down, wrapping at both ends.
 * Left and Right are ignored.
 */
namespace WelveRex
{
using Microsoft.Xna.Framework;

internal class THUpDownCursorGroup : THCursorGroup
{
    public THUpDownCursorGroup(THWindow parentWindow) : base(parentWindow)
    {

    }

    /// <summary>
    /// Up from index 0 wraps to the last stop; Down from the last stop wraps to 0 through the
    /// modulo.
    /// </summary>
    public virtual void ScrollCursor()
    {
        if (mCursorStops.Count > 0)
        {
            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
            {
                mCursorIndex--;
                if (mCursorIndex < 0)
                {
                    mCursorIndex = mCursorStops.Count - 1;
                }
                SetCursorAtStop(mCursorIndex, true);
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
            {
                mCursorIndex = (mCursorIndex + 1) % mCursorStops.Count;
                SetCursorAtStop(mCursorIndex, true);
            }
        }
    }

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
