/*
 * Moves the cursor to the nearest stop in the pressed direction, judged by the top-left corners of
 * the stops' bounds. It replaces the sequential ScrollCursor, and the inherited Update calls it
 * after the base Update has picked stop 0. When no stop lies in that direction, the cursor stays
 * where it is.
 */
using System;
using System.Collections.Generic;

namespace WelveRex
{
using Microsoft.Xna.Framework;

internal class THNearestCursorGroup : THSequentialCursorGroup
{
    private const float DIRECTION_EPSILON = 0.15f;

    public THNearestCursorGroup(THWindow parentWindow) : base(parentWindow)
    {
    
    }

    /// <summary>
    /// Needs mCursorIndex to be valid. Returns the index of the closest candidate stop, or -1 if
    /// there is none.
    /// </summary>
    private int GetNearestCursor(THInputActions action)
    {        
        RectangleF startRect = mCursorStops[mCursorIndex].GetBounds();

        Vector2 direction;
        if (action == THInputActions.Left)
        {
            direction = -Vector2.UnitX;
        }
        else if (action == THInputActions.Right)
        {
            direction = Vector2.UnitX;
        }
        else if (action == THInputActions.Up)
        {
            direction = -Vector2.UnitY;
        }
        else
        {
            direction = Vector2.UnitY;
        }

        List<int> possibleMoves = new List<int>();

        for (int i = 0; i < mCursorStops.Count; i++)
        {
            if (i == mCursorIndex)
            {
                continue;
            }

            RectangleF newRect = mCursorStops[i].GetBounds();
            Vector2 newDir = newRect.Location - startRect.Location;
            newDir.Normalize();
            float stopDot = Vector2.Dot(newDir, direction);
            // Left and Right accept only stops whose top edge is exactly level and ahead. Up and
            // Down accept any stop strictly above or below: from (10,10), a stop at (50,40) counts
            // for Down but not for Right.
            if (direction.X != 0)
            {
                if (newDir.Y == 0 && stopDot > 0)
                {
                    possibleMoves.Add(i);
                }
            }
            else if (direction.Y != 0)
            {
                if (stopDot > 0)
                {
                    possibleMoves.Add(i);
                }
            }
        }

        // Picks the smallest straight-line distance between corners; on a tie the earlier stop in
        // the list wins.
        int bestIndex = -1;
        float minDistance = Single.MaxValue;
        foreach (int move in possibleMoves)
        {
            RectangleF moveRect = mCursorStops[move].GetBounds();
            Vector2 moveDir = moveRect.Location - startRect.Location;
            float length = moveDir.Length();
            if (length < minDistance)
            {
                minDistance = length;
                bestIndex = move;
            }
        }
        return bestIndex;
    }

    public override void ScrollCursor()
    {
        if (mCursorStops.Count > 0)
        {
            int newCursor = -1;
            if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Left))
            {
                newCursor = GetNearestCursor(THInputActions.Left);
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Right))
            {
                newCursor = GetNearestCursor(THInputActions.Right);
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Up))
            {
                newCursor = GetNearestCursor(THInputActions.Up);
            }
            else if (DalviLin.mGame.mInput.ActionDepressed(THInputActions.Down))
            {
                newCursor = GetNearestCursor(THInputActions.Down);
            }

            // -1 means no candidate, so the selection is left unchanged.
            if (newCursor != -1)
            {
                SetCursorAtStop(newCursor, true);
            }
        }
    }
}

} //namespace WelveRex
