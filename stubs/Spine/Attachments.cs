// Stand-in for the Spine runtime's attachments (namespace Spine): what a slot shows. Written from
// THSpineSprite's and THIndrasHeli's calls; the skeleton file format that creates them is
// described in Skeleton.cs. Local coordinates are the slot bone's y-up space.

using System;
using Microsoft.Xna.Framework;

namespace Spine
{
	public abstract class Attachment
	{
		public string Name { get; private set; }

		protected Attachment(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// A named point with a direction, for muzzles and other attachment points.
	/// </summary>
	public class PointAttachment : Attachment
	{
		internal float mX;
		internal float mY;
		internal float mRotation;

		public PointAttachment(string name)
			: base(name)
		{
		}

		public void ComputeWorldPosition(Bone bone, out float ox, out float oy)
		{
			bone.LocalToWorld(mX, mY, out ox, out oy);
		}

		/// <summary>
		/// The point's direction in the world, in degrees.
		/// </summary>
		public float ComputeWorldRotation(Bone bone)
		{
			float radians = MathHelper.ToRadians(mRotation);
			float cos = (float)Math.Cos(radians);
			float sin = (float)Math.Sin(radians);
			float x = bone.a * cos + bone.b * sin;
			float y = bone.c * cos + bone.d * sin;
			return MathHelper.ToDegrees((float)Math.Atan2(y, x));
		}
	}

	/// <summary>
	/// An image; RendererObject is its AtlasRegion on the atlas's blank page.
	/// </summary>
	public class RegionAttachment : Attachment
	{
		public object RendererObject;
		public float X;
		public float Y;

		public RegionAttachment(string name)
			: base(name)
		{
		}
	}

	/// <summary>
	/// A polygon (x,y pairs in the bone's space) that SkeletonBounds turns into world vertices.
	/// </summary>
	public class BoundingBoxAttachment : Attachment
	{
		internal float[] mVertices = new float[0];

		public BoundingBoxAttachment(string name)
			: base(name)
		{
		}
	}
}
