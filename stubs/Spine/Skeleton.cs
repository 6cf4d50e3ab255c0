// Stand-in for the Spine skeletal-animation runtime (namespace Spine), written from the calls in
// src/THSpineSprite.cs, src/THIndrasHeli.cs and the THBullDrone / THHunterDrone parts. No registry
// serves Spine. Bones, slots, attachments, animations and bounds are rebuilt as far as the game
// reads them; drawing is not (SkeletonRenderer.cs), and animations carry no mixing.
//
// This file: Skeleton, Bone, Slot, SkeletonData and its reader. The skeleton file is a small
// JSON file of this stand-in's own format (not Spine's export format). SkeletonJson reads
// "<path>.json" and SkeletonBinary reads "<path>.skel", both the same JSON text; the path is
// opened through TitleContainer (relative to the game's folder), e.g. "Content/Spine/IndrasHeli.json".
//
// {
//   "bones": [                                  parents before children; the first bone is the root
//     { "name": "root" },
//     { "name": "bodybone", "parent": "root", "x": 0, "y": 40, "rotation": 0, "scaleX": 1, "scaleY": 1 }
//   ],
//   "slots": [                                  draw order; one attachment (or none) per slot
//     { "name": "CollisionBounds", "bone": "root",
//       "attachment": { "type": "boundingbox", "vertices": [-20, 0, 20, 0, 20, 40, -20, 40] } },
//     { "name": "main_body", "bone": "bodybone",
//       "attachment": { "type": "region", "x": 0, "y": 0, "width": 32, "height": 32 } },
//     { "name": "LaserMuzzle", "bone": "bodybone",
//       "attachment": { "type": "point", "x": 12, "y": 0, "rotation": 0 } }
//   ],
//   "animations": {
//     "Idle": { "duration": 1.0,
//               "events": [ { "name": "Whump", "time": 0.5 } ],
//               "bones": { "bodybone": [ { "time": 0, "y": 200 }, { "time": 1.0, "y": 40 } ] } }
//   }
// }
//
// Units are pixels and degrees, seconds for times. Local coordinates are y-up with rotation
// counter-clockwise, as in Spine; the world is the game's y-down space: a point (x, y) of the root
// lands at (Skeleton.X + x, Skeleton.Y - y), mirrored in x when FlipX is set. Missing numbers are
// 0 (scale 1). An attachment's "name" defaults to its slot's name; a bounding box's name is what
// THSpineSprite keys its collision boxes on ("CollisionBounds", "HurtBounds", "HitBounds",
// "VisualBounds", ...), and "vertices" are x,y pairs. An animation's "duration" is its length; its
// bone keys set "x", "y" and "rotation" of the bone (a value a key leaves out keeps the setup
// value), interpolated linearly between keys.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;

namespace Spine
{
	#region Skeleton data

	public class SkeletonData
	{
		internal List<BoneData> mBones = new List<BoneData>();
		internal List<SlotData> mSlots = new List<SlotData>();
		internal List<Animation> mAnimations = new List<Animation>();

		internal Animation FindAnimation(string name)
		{
			foreach (Animation animation in mAnimations)
			{
				if (animation.Name == name)
				{
					return animation;
				}
			}
			return null;
		}
	}

	internal class BoneData
	{
		internal string mName;
		internal BoneData mParent;
		internal int mIndex;
		internal float mX;
		internal float mY;
		internal float mRotation;
		internal float mScaleX = 1f;
		internal float mScaleY = 1f;
	}

	internal class SlotData
	{
		internal string mName;
		internal BoneData mBone;
		internal Attachment mAttachment;
	}

	/// <summary>
	/// Reads the JSON skeleton file described at the top of this file.
	/// </summary>
	public class SkeletonJson
	{
		private Atlas[] mAtlases;

		public float Scale = 1f;

		public SkeletonJson(Atlas[] atlases)
		{
			mAtlases = atlases;
		}

		public SkeletonData ReadSkeletonData(string path)
		{
			using (Stream stream = TitleContainer.OpenStream(path))
			using (JsonDocument document = JsonDocument.Parse(stream))
			{
				return Read(document.RootElement);
			}
		}

		private SkeletonData Read(JsonElement root)
		{
			SkeletonData data = new SkeletonData();
			Dictionary<string, BoneData> bones = new Dictionary<string, BoneData>();
			foreach (JsonElement boneElement in Array(root, "bones"))
			{
				BoneData bone = new BoneData();
				bone.mName = boneElement.GetProperty("name").GetString();
				string parentName = String(boneElement, "parent");
				if (parentName != null)
				{
					bone.mParent = bones[parentName];
				}
				bone.mIndex = data.mBones.Count;
				bone.mX = Number(boneElement, "x", 0f) * Scale;
				bone.mY = Number(boneElement, "y", 0f) * Scale;
				bone.mRotation = Number(boneElement, "rotation", 0f);
				bone.mScaleX = Number(boneElement, "scaleX", 1f);
				bone.mScaleY = Number(boneElement, "scaleY", 1f);
				bones[bone.mName] = bone;
				data.mBones.Add(bone);
			}
			foreach (JsonElement slotElement in Array(root, "slots"))
			{
				SlotData slot = new SlotData();
				slot.mName = slotElement.GetProperty("name").GetString();
				slot.mBone = bones[slotElement.GetProperty("bone").GetString()];
				JsonElement attachmentElement;
				if (slotElement.TryGetProperty("attachment", out attachmentElement))
				{
					slot.mAttachment = ReadAttachment(attachmentElement, slot.mName);
				}
				data.mSlots.Add(slot);
			}
			JsonElement animationsElement;
			if (root.TryGetProperty("animations", out animationsElement))
			{
				foreach (JsonProperty animationProperty in animationsElement.EnumerateObject())
				{
					data.mAnimations.Add(ReadAnimation(animationProperty.Name, animationProperty.Value, bones));
				}
			}
			return data;
		}

		private Attachment ReadAttachment(JsonElement element, string slotName)
		{
			string name = String(element, "name") ?? slotName;
			string type = String(element, "type") ?? "region";
			switch (type)
			{
				case "point":
				{
					PointAttachment point = new PointAttachment(name);
					point.mX = Number(element, "x", 0f) * Scale;
					point.mY = Number(element, "y", 0f) * Scale;
					point.mRotation = Number(element, "rotation", 0f);
					return point;
				}
				case "boundingbox":
				{
					BoundingBoxAttachment box = new BoundingBoxAttachment(name);
					List<float> vertices = new List<float>();
					foreach (JsonElement value in Array(element, "vertices"))
					{
						vertices.Add(value.GetSingle() * Scale);
					}
					box.mVertices = vertices.ToArray();
					return box;
				}
				case "region":
				{
					RegionAttachment region = new RegionAttachment(name);
					region.X = Number(element, "x", 0f) * Scale;
					region.Y = Number(element, "y", 0f) * Scale;
					int width = (int)(Number(element, "width", 0f) * Scale);
					int height = (int)(Number(element, "height", 0f) * Scale);
					region.RendererObject = mAtlases[0].CreateRegion(width, height);
					return region;
				}
				default:
					throw new InvalidDataException("Unknown attachment type: " + type);
			}
		}

		private Animation ReadAnimation(string name, JsonElement element, Dictionary<string, BoneData> bones)
		{
			Animation animation = new Animation(name, Number(element, "duration", 0f));
			foreach (JsonElement eventElement in Array(element, "events"))
			{
				Event e = new Event(new EventData(eventElement.GetProperty("name").GetString()), Number(eventElement, "time", 0f));
				animation.mEvents.Add(e);
			}
			animation.mEvents.Sort((a, b) => a.mTime.CompareTo(b.mTime));
			JsonElement bonesElement;
			if (element.TryGetProperty("bones", out bonesElement))
			{
				foreach (JsonProperty boneProperty in bonesElement.EnumerateObject())
				{
					BoneData bone = bones[boneProperty.Name];
					BoneTimeline timeline = new BoneTimeline();
					timeline.mBoneIndex = bone.mIndex;
					foreach (JsonElement keyElement in boneProperty.Value.EnumerateArray())
					{
						BoneKey key = new BoneKey();
						key.mTime = Number(keyElement, "time", 0f);
						key.mX = Number(keyElement, "x", bone.mX / Scale) * Scale;
						key.mY = Number(keyElement, "y", bone.mY / Scale) * Scale;
						key.mRotation = Number(keyElement, "rotation", bone.mRotation);
						timeline.mKeys.Add(key);
					}
					timeline.mKeys.Sort((a, b) => a.mTime.CompareTo(b.mTime));
					animation.mTimelines.Add(timeline);
				}
			}
			return animation;
		}

		private static IEnumerable<JsonElement> Array(JsonElement element, string name)
		{
			JsonElement value;
			if (element.TryGetProperty(name, out value))
			{
				return value.EnumerateArray();
			}
			return new JsonElement[0];
		}

		private static string String(JsonElement element, string name)
		{
			JsonElement value;
			if (element.TryGetProperty(name, out value))
			{
				return value.GetString();
			}
			return null;
		}

		private static float Number(JsonElement element, string name, float defaultValue)
		{
			JsonElement value;
			if (element.TryGetProperty(name, out value))
			{
				return value.GetSingle();
			}
			return defaultValue;
		}
	}

	/// <summary>
	/// The binary skeleton format is not rebuilt: a ".skel" file holds the same JSON as SkeletonJson
	/// reads.
	/// </summary>
	public class SkeletonBinary
	{
		private SkeletonJson mJson;

		public float Scale
		{
			get { return mJson.Scale; }
			set { mJson.Scale = value; }
		}

		public SkeletonBinary(Atlas[] atlases)
		{
			mJson = new SkeletonJson(atlases);
		}

		public SkeletonData ReadSkeletonData(string path)
		{
			return mJson.ReadSkeletonData(path);
		}
	}

	#endregion

	#region Skeleton

	public class Skeleton
	{
		internal Bone[] mBones;
		internal Slot[] mSlots;

		public SkeletonData Data { get; private set; }
		public ExposedList<Slot> DrawOrder = new ExposedList<Slot>();

		public float X;
		public float Y;
		public float R = 1f;
		public float G = 1f;
		public float B = 1f;
		public float A = 1f;
		public bool FlipX;

		public Skeleton(SkeletonData data)
		{
			Data = data;
			mBones = new Bone[data.mBones.Count];
			for (int i = 0; i < mBones.Length; i++)
			{
				BoneData boneData = data.mBones[i];
				mBones[i] = new Bone(boneData, boneData.mParent == null ? null : mBones[boneData.mParent.mIndex], this);
			}
			mSlots = new Slot[data.mSlots.Count];
			for (int i = 0; i < mSlots.Length; i++)
			{
				SlotData slotData = data.mSlots[i];
				mSlots[i] = new Slot(slotData, mBones[slotData.mBone.mIndex]);
				DrawOrder.Add(mSlots[i]);
			}
		}

		/// <summary>
		/// Computes every bone's world transform from its local values, parents first.
		/// </summary>
		public void UpdateWorldTransform()
		{
			foreach (Bone bone in mBones)
			{
				bone.UpdateWorldTransform();
			}
		}

		public Bone FindBone(string boneName)
		{
			foreach (Bone bone in mBones)
			{
				if (bone.mData.mName == boneName)
				{
					return bone;
				}
			}
			return null;
		}

		public Slot FindSlot(string slotName)
		{
			foreach (Slot slot in mSlots)
			{
				if (slot.mData.mName == slotName)
				{
					return slot;
				}
			}
			return null;
		}

		/// <summary>
		/// The slots whose names start with the prefix, in draw order.
		/// </summary>
		public List<Slot> GetSlotsMatching(string prefix)
		{
			List<Slot> slots = new List<Slot>();
			for (int i = 0; i < DrawOrder.Count; i++)
			{
				if (DrawOrder.Items[i].mData.mName.StartsWith(prefix, StringComparison.Ordinal))
				{
					slots.Add(DrawOrder.Items[i]);
				}
			}
			return slots;
		}
	}

	/// <summary>
	/// A bone's local values (x, y, Rotation, scale; y-up) and, after UpdateWorldTransform, its
	/// world matrix a b / c d and position in the game's y-down world. WorldRotationX is the angle
	/// of the bone's x axis in the world, in degrees.
	/// </summary>
	public class Bone
	{
		internal BoneData mData;
		internal Bone mParent;
		internal Skeleton mSkeleton;
		internal float mX;
		internal float mY;
		internal float mScaleX;
		internal float mScaleY;
		internal float a;
		internal float b;
		internal float c;
		internal float d;
		internal float worldX;
		internal float worldY;

		public float Rotation;

		public float WorldX { get { return worldX; } }
		public float WorldY { get { return worldY; } }

		public float WorldRotationX
		{
			get { return MathHelper.ToDegrees((float)Math.Atan2(c, a)); }
		}

		internal Bone(BoneData data, Bone parent, Skeleton skeleton)
		{
			mData = data;
			mSkeleton = skeleton;
			mParent = parent;
			mX = data.mX;
			mY = data.mY;
			Rotation = data.mRotation;
			mScaleX = data.mScaleX;
			mScaleY = data.mScaleY;
		}

		internal void UpdateWorldTransform()
		{
			Skeleton skeleton = mSkeleton;
			float pa, pb, pc, pd, px, py;
			if (mParent == null)
			{
				// The root's parent space maps y-up skeleton space into the y-down world.
				pa = skeleton.FlipX ? -1f : 1f;
				pb = 0f;
				pc = 0f;
				pd = -1f;
				px = skeleton.X;
				py = skeleton.Y;
			}
			else
			{
				pa = mParent.a;
				pb = mParent.b;
				pc = mParent.c;
				pd = mParent.d;
				px = mParent.worldX;
				py = mParent.worldY;
			}
			float radians = MathHelper.ToRadians(Rotation);
			float cos = (float)Math.Cos(radians);
			float sin = (float)Math.Sin(radians);
			float la = cos * mScaleX;
			float lb = -sin * mScaleY;
			float lc = sin * mScaleX;
			float ld = cos * mScaleY;
			a = pa * la + pb * lc;
			b = pa * lb + pb * ld;
			c = pc * la + pd * lc;
			d = pc * lb + pd * ld;
			worldX = pa * mX + pb * mY + px;
			worldY = pc * mX + pd * mY + py;
		}

		/// <summary>
		/// The local Rotation that points the bone's x axis along the given world angle (degrees),
		/// as of the last world transform of its parent.
		/// </summary>
		public float WorldToLocalRotation(float worldRotation)
		{
			float pa, pb, pc, pd;
			if (mParent == null)
			{
				pa = mSkeleton.FlipX ? -1f : 1f;
				pb = 0f;
				pc = 0f;
				pd = -1f;
			}
			else
			{
				pa = mParent.a;
				pb = mParent.b;
				pc = mParent.c;
				pd = mParent.d;
			}
			float worldRadians = MathHelper.ToRadians(worldRotation);
			float wcos = (float)Math.Cos(worldRadians);
			float wsin = (float)Math.Sin(worldRadians);
			float det = pa * pd - pb * pc;
			float x = (pd * wcos - pb * wsin) / det;
			float y = (pa * wsin - pc * wcos) / det;
			return MathHelper.ToDegrees((float)Math.Atan2(y, x));
		}

		internal void SetLocal(float x, float y, float rotation)
		{
			mX = x;
			mY = y;
			Rotation = rotation;
		}

		/// <summary>
		/// Maps a point of the bone's local (y-up) space into the world.
		/// </summary>
		internal void LocalToWorld(float localX, float localY, out float x, out float y)
		{
			x = a * localX + b * localY + worldX;
			y = c * localX + d * localY + worldY;
		}
	}

	public class Slot
	{
		internal SlotData mData;

		public Bone Bone { get; private set; }
		public Attachment Attachment { get; internal set; }

		internal Slot(SlotData data, Bone bone)
		{
			mData = data;
			Bone = bone;
			Attachment = data.mAttachment;
		}
	}

	#endregion
}
