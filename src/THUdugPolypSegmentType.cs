/*
 * Polyp segment kinds: CAP or SPLIT.
 */
namespace WelveRex
{
    public enum THUdugPolypSegmentType
    {
        CAP,
        SPLIT,
    }
}
