/*
 * Base for per-buffer particle passes; its Update does nothing unless overridden.
 */
namespace WelveRex
{
    internal class THParticlePlugin
    {
        public THParticlePlugin()
        {
        }

        public virtual void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false) { }
    }
}
