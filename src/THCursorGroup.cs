/*
 * Keeps an ordered list of selectable UI components and one cursor sprite, and moves the cursor to
 * a stop by index. Each stop is added to the parent window when it is registered, and by default
 * only the selected stop is enabled. Initialize must be called before any method that uses the
 * cursor sprite.
 */
namespace WelveRex
{
using Microsoft.Xna.Framework;
using System.Collections.Generic;

internal class THCursorGroup
{
    /// <summary>
    /// -1 means no stop is selected yet; Update picks stop 0 once stops exist, and GetCurrentStop
    /// needs a valid index.
    /// </summary>
    protected int mCursorIndex = -1;
	
    private THUISprite mCursor;
    protected List<THUIComponent> mCursorStops; // These stops can be any world or ui element with a position, visibility, and enabled state.
    private THWindow mParentWindow;
    /// <summary>
    /// When true, new stops start disabled and SetCursorAtStop enables only the chosen one.
    /// </summary>
    private bool mEnableDisableSelections = true;
    public THCursorGroup(THWindow parentWindow)
    {
        mCursorStops = new List<THUIComponent>();
        mParentWindow = parentWindow;
    }

    public void SetVisible(bool onoff)
    {
        mCursor.SetVisible(onoff);
        for (int i = 0; i < mCursorStops.Count; i++)
        {
            mCursorStops[i].SetVisible(onoff);
        }
    }

    internal void SetEnableDisableSelections(bool onoff)
    {
        mEnableDisableSelections = onoff;
    }

    internal void AddStop(THUIComponent stop)
    {
        mCursorStops.Add(stop);
        if (mEnableDisableSelections)
        {
            stop.SetEnabled(false);
        }
        mParentWindow.AddComponent(stop);
    }

    public int NumStops()
    {
        return mCursorStops.Count;
    }

    internal void Initialize(string animation)
    {
        // The cursor is built from the UI sprite sheet, plays the named animation, follows the
        // beat and is added to the parent window.
        THSprite newSprite = new THSprite(DalviLin.mGame.GetUISpriteSheet().mSpriteData, DalviLin.mGame.GetUISpriteTexture());
        newSprite.PlayAnimation(animation, true);
        newSprite.SetLockToBeat(true);
        mCursor = new THUISprite(newSprite, Vector2.Zero);
        mParentWindow.AddComponent(mCursor);
    }

    public THUISprite GetCursor()
    {
        return mCursor;
    }

    internal void SetCursorAtStop(int index)
    {
        SetCursorAtStop(index, false);
    }
    /// <summary>
    /// Does no range check, so index must be within the stop list. The cursor is moved to the
    /// stop's cursor position, with an optional select sound.
    /// </summary>
    internal void SetCursorAtStop(int index, bool playSound)
    {
        mCursorIndex = index;
        if (mEnableDisableSelections)
        {
            for (int i = 0; i < mCursorStops.Count; i++)
            {
                mCursorStops[i].SetEnabled(false);
            }
            mCursorStops[index].SetEnabled(true);
        }

        Vector2 pos = mCursorStops[index].GetCursorPosition();
        mCursor.SetPosition(pos);
        if (playSound)
        {
            DalviLin.mGame.mAudio.mGenericSelectSound.Play();
        }
    }

    public THUIComponent GetCurrentStop()
    {
        return mCursorStops[mCursorIndex];
    }

    public THUIComponent GetStop(int index)
    {
        return mCursorStops[index];
    }

    public int GetCurrentIndex()
    {
        return mCursorIndex;
    }

    internal void SetCursorVisible(bool onoff)
    {
        mCursor.SetVisible(onoff);
    }

    public virtual void Update(float elapsedFrames)
    {
        if (mCursorStops.Count > 0 && mCursorIndex == -1)
        {
            SetCursorAtStop(0);
        }
    }
}

} //namespace WelveRex
