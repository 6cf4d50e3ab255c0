namespace WelveRex
{
    /// <summary>
    /// An NPC marked by the hacking tool, with its HUD reticle and the frames left before the mark
    /// expires.
    /// </summary>
    internal struct THHackingToolNPCEntry
    {
        public THNPC mNPC;
        public THNPCReticleEntry mReticleEntry;
        public float mTartingExitFrames;
    }
}
