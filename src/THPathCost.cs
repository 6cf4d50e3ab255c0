/*
 * Pairs a path link with a cost and length that start at zero.
 */
namespace WelveRex
{
    struct THPathCost
    {
        internal float mCost;
        internal int mLength;
        internal THPathLink mLink;

        internal THPathCost(THPathLink link)
        {
            mCost = 0.0f;
            mLength = 0;
            mLink = link;
        }
    }
}
