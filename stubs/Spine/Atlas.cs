// Stand-in for the Spine runtime's texture atlas (Atlas, AtlasPage, AtlasRegion, TextureLoader,
// XnaTextureLoader; namespace Spine), written from THSpineSprite's calls. No renderer is rebuilt
// (see SkeletonRenderer.cs), so the .atlas file is not read and need not exist: the atlas has one
// page whose texture is a blank 1x1 white texture from XnaTextureLoader, and every region
// attachment of the skeleton gets a region on that page with the attachment's width and height.
// Atlas.GetTexture() (not a stock method) answers the page texture.

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Spine
{
	public interface TextureLoader
	{
		void Load(AtlasPage page, string path);
	}

	/// <summary>
	/// Gives the page a blank white texture on the graphics device.
	/// </summary>
	public class XnaTextureLoader : TextureLoader
	{
		private GraphicsDevice mGraphicsDevice;

		public XnaTextureLoader(GraphicsDevice graphicsDevice)
		{
			mGraphicsDevice = graphicsDevice;
		}

		public void Load(AtlasPage page, string path)
		{
			Texture2D texture = new Texture2D(mGraphicsDevice, 1, 1);
			texture.SetData(new Color[] { Color.White });
			page.rendererObject = texture;
		}
	}

	public class AtlasPage
	{
		public object rendererObject;
	}

	public class AtlasRegion
	{
		public AtlasPage page;
		public int x;
		public int y;
		public int width;
		public int height;
	}

	public class Atlas
	{
		private AtlasPage mPage = new AtlasPage();

		public Atlas(string path, TextureLoader textureLoader)
		{
			textureLoader.Load(mPage, path);
		}

		public object GetTexture()
		{
			return mPage.rendererObject;
		}

		internal AtlasRegion CreateRegion(int width, int height)
		{
			AtlasRegion region = new AtlasRegion();
			region.page = mPage;
			region.width = width;
			region.height = height;
			return region;
		}
	}
}
