// Stand-in for the Spine runtime's SkeletonBounds and Polygon (namespace Spine), written from
// THSpineSprite.UpdateCollisionBounds: the bounding boxes that slots show, in draw order, with
// their polygons in world coordinates.

namespace Spine
{
	public class Polygon
	{
		/// <summary>
		/// Interleaved x,y world coordinates; Count is the number of floats in use.
		/// </summary>
		public float[] Vertices = new float[0];
		public int Count;
	}

	public class SkeletonBounds
	{
		private ExposedList<Polygon> mPolygonPool = new ExposedList<Polygon>();

		public ExposedList<BoundingBoxAttachment> BoundingBoxes = new ExposedList<BoundingBoxAttachment>();
		public ExposedList<Polygon> Polygons = new ExposedList<Polygon>();

		/// <summary>
		/// Collects the bounding boxes from the skeleton's current world transform. No
		/// axis-aligned box is kept, so updateAabb changes nothing.
		/// </summary>
		public void Update(Skeleton skeleton, bool updateAabb)
		{
			BoundingBoxes.Clear();
			Polygons.Clear();
			ExposedList<Slot> drawOrder = skeleton.DrawOrder;
			for (int i = 0; i < drawOrder.Count; i++)
			{
				Slot slot = drawOrder.Items[i];
				BoundingBoxAttachment boundingBox = slot.Attachment as BoundingBoxAttachment;
				if (boundingBox == null)
				{
					continue;
				}
				// Polygons are reused from frame to frame, one per box in the same position.
				if (mPolygonPool.Count <= Polygons.Count)
				{
					mPolygonPool.Add(new Polygon());
				}
				Polygon polygon = mPolygonPool.Items[Polygons.Count];
				float[] local = boundingBox.mVertices;
				if (polygon.Vertices.Length < local.Length)
				{
					polygon.Vertices = new float[local.Length];
				}
				for (int v = 0; v + 1 < local.Length; v += 2)
				{
					slot.Bone.LocalToWorld(local[v], local[v + 1], out polygon.Vertices[v], out polygon.Vertices[v + 1]);
				}
				polygon.Count = local.Length;
				BoundingBoxes.Add(boundingBox);
				Polygons.Add(polygon);
			}
		}
	}
}
