// Stand-in for the Spine runtime's SkeletonRenderer (namespace Spine), written from
// THSpineSprite's calls. A renderer is not rebuilt: Draw and DrawMatching (the latter not a stock
// method: only the slots whose names start with the prefix) draw nothing. The settings the game
// makes are kept.

using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
	public class SkeletonRenderer
	{
		private GraphicsDevice mGraphicsDevice;

		public bool PremultipliedAlpha;
		public Effect Effect;

		public SkeletonRenderer(GraphicsDevice graphicsDevice)
		{
			mGraphicsDevice = graphicsDevice;
		}

		public void Begin()
		{
		}

		public void Draw(Skeleton skeleton)
		{
		}

		public void DrawMatching(Skeleton skeleton, string prefix)
		{
		}

		public void End()
		{
		}
	}
}
