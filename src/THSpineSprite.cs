/*
 * Wraps a Spine skeleton as a game sprite: it loads atlas and skeleton data, advances animation on
 * track 0, draws through a skeleton renderer and derives collision boxes from the skeleton's
 * bounding-box attachments. Each Update call advances the animation state, applies it to the
 * skeleton, recomputes world transforms and then rebuilds the collision dictionary, so bounds
 * always follow the latest pose. Position, flip and facing all write into the same skeleton, and
 * flip and facing are both read back from the skeleton's FlipX. Bone and slot lookups are cached
 * by name, and animation callbacks are forwarded to the base sprite's finish and event hooks.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Spine;

namespace WelveRex
{
	internal class THSpineSprite : THBaseSprite
	{
		public THSpineSprite(ContentManager content, string path, bool useBinary)
		{
			// Loads path + ".atlas" first; skeleton data then comes from path + ".skel" or path +
			// ".json", both read at scale 1.
			GraphicsDevice graphicsDevice = DalviLin.mGame.GraphicsDevice;
			this.SetEffect(DalviLin.mGame.GetSpineEffect());
			this.mSkeletonRenderer = new SkeletonRenderer(graphicsDevice);
			this.mSkeletonRenderer.PremultipliedAlpha = false;
			Atlas atlas = new Atlas(path + ".atlas", new XnaTextureLoader(graphicsDevice));
			float scale = 1f;
			SkeletonData skeletonData;
			if (useBinary)
			{
				SkeletonBinary skeletonBinary = new SkeletonBinary(new Atlas[]
				{
					atlas
				});
				skeletonBinary.Scale = scale;
				skeletonData = skeletonBinary.ReadSkeletonData(path + ".skel");
			}
			else
			{
				SkeletonJson skeletonJson = new SkeletonJson(new Atlas[]
				{
					atlas
				});
				skeletonJson.Scale = scale;
				skeletonData = skeletonJson.ReadSkeletonData(path + ".json");
			}
			// The skeleton and animation state must exist before UpdateCollisionBounds runs at the
			// end, because that call reads the skeleton's bounding boxes.
			this.mSkeleton = new Skeleton(skeletonData);
			// Only the texture that the atlas's GetTexture returns is kept for GetTexture.
			this.mTexture = (Texture2D)atlas.GetTexture();
			AnimationStateData data = new AnimationStateData(this.mSkeleton.Data);
			this.mState = new AnimationState(data);
			// Start and End are empty handlers; Complete and Event forward names to the base
			// sprite.
			this.mState.Start += new AnimationState.TrackEntryDelegate(this.Start);
			this.mState.End += new AnimationState.TrackEntryDelegate(this.End);
			this.mState.Complete += new AnimationState.TrackEntryDelegate(this.Complete);
			this.mState.Event += new AnimationState.TrackEntryEventDelegate(this.Event);
			this.UpdateCollisionBounds();
		}

		public override void SetPosition(Vector2 position)
		{
			// Unchanged positions skip the transform and bounds rebuild.
			if (this.mPosition != position)
			{
				this.mPosition = position;
				this.mSkeleton.X = position.X;
				this.mSkeleton.Y = position.Y;
				// World transforms are refreshed before bounds are rebuilt so the boxes match the
				// new position.
				this.mSkeleton.UpdateWorldTransform();
				this.UpdateCollisionBounds();
			}
		}

		/// <summary>
		/// Only FlipHorizontally sets FlipX; any other value, including vertical flip, clears it.
		/// </summary>
		public override void SetFlip(SpriteEffects flip)
		{
			if (flip == SpriteEffects.FlipHorizontally)
			{
				this.mSkeleton.FlipX = true;
				return;
			}
			this.mSkeleton.FlipX = false;
		}

		internal override void SetFacing(THFacingDirs facing)
		{
			if (facing == THFacingDirs.Right)
			{
				this.mSkeleton.FlipX = false;
			}
			else
			{
				this.mSkeleton.FlipX = true;
			}
			base.SetFacing(facing);
		}

		internal override SpriteEffects GetFlip()
		{
			if (this.mSkeleton.FlipX)
			{
				return SpriteEffects.FlipHorizontally;
			}
			return SpriteEffects.None;
		}

		internal override THFacingDirs GetFacing()
		{
			if (this.mSkeleton.FlipX)
			{
				return THFacingDirs.Left;
			}
			return THFacingDirs.Right;
		}

		internal override Vector2 GetAttachmentPoint(string name)
		{
			Vector2 result;
			float angle;
			this.GetAttachmentPointAndAngle(name, out result, out angle);
			return result;
		}

		/// <summary>
		/// Returns the attachment point relative to the sprite position, e.g. a point at (130, 80)
		/// with the sprite at (100, 100) gives (30, -20).
		/// </summary>
		public override Vector2 GetAttachmentOffset(string name)
		{
			Vector2 offset;
			float angle;
			this.GetAttachmentPointAndAngle(name, out offset, out angle);
			offset -= this.mPosition;
			return offset;
		}

		/// <summary>
		/// A point attachment in a slot of this name wins; otherwise a bone of the same name is
		/// used, and if neither exists the outputs are zero.
		/// </summary>
		internal override void GetAttachmentPointAndAngle(string name, out Vector2 position, out float angle)
		{
			bool found = this.GetPointAttachmentPosAndAngle(name, out position, out angle);
			if (!found)
			{
				this.GetBonePositionAndAngle(name, out position, out angle);
			}
		}

		/// <summary>
		/// Only bones that are found are cached, so a missing name is searched again on every call.
		/// </summary>
		internal Bone GetBone(string boneName)
		{
			Bone result;
			if (!this.mBoneCache.ContainsKey(boneName))
			{
				Bone bone = this.mSkeleton.FindBone(boneName);
				if (bone != null)
				{
					this.mBoneCache[boneName] = bone;
				}
				result = bone;
			}
			else
			{
				result = this.mBoneCache[boneName];
			}
			return result;
		}

		internal bool GetBonePositionAndAngle(string boneName, out Vector2 position, out float angle)
		{
			bool result;
			Bone bone = this.GetBone(boneName);
			if (bone != null)
			{
				// Position and rotation come from the bone's world transform, so they reflect the
				// last UpdateWorldTransform.
				position = new Vector2(bone.WorldX, bone.WorldY);
				angle = bone.WorldRotationX;
				result = true;
			}
			else
			{
				position = Vector2.Zero;
				angle = 0f;
				result = false;
			}
			return result;
		}

		internal bool GetPointAttachmentPosAndAngle(string slotName, out Vector2 position, out float angle)
		{
			Slot slot;
			if (!this.mSlotCache.ContainsKey(slotName))
			{
				slot = this.mSkeleton.FindSlot(slotName);
				if (slotName != null)
				{
					this.mSlotCache[slotName] = slot;
				}
			}
			else
			{
				slot = this.mSlotCache[slotName];
			}
			if (slot != null)
			{
				// Only a point attachment counts. Any other attachment, or none, falls through.
				PointAttachment pointAttachment = slot.Attachment as PointAttachment;
				if (pointAttachment != null)
				{
					pointAttachment.ComputeWorldPosition(slot.Bone, out position.X, out position.Y);
					angle = pointAttachment.ComputeWorldRotation(slot.Bone);
					return true;
				}
			}
			position = Vector2.Zero;
			angle = 0f;
			return false;
		}

		internal void DoSpriteShatter(THParticleManager particleManager, THSpriteShatterData explosionData, Effect effect)
		{
			// Slots are visited in the skeleton's current draw order.
			for (int i = 0; i < this.mSkeleton.DrawOrder.Items.Length; i++)
			{
				Slot slot = this.mSkeleton.DrawOrder.Items[i];
				this.DoSlotShatter(slot, particleManager, explosionData, effect);
			}
		}

		internal void DoSpriteShatter(THParticleManager particleManager, THSpriteShatterData explosionData, Effect effect, string prefix)
		{
			List<Slot> slotsMatching = this.mSkeleton.GetSlotsMatching(prefix);
			for (int i = 0; i < slotsMatching.Count; i++)
			{
				Slot slot = slotsMatching[i];
				this.DoSlotShatter(slot, particleManager, explosionData, effect);
			}
		}

		private void DoSlotShatter(Slot slot, THParticleManager particleManager, THSpriteShatterData explosionData, Effect effect)
		{
			Bone bone = slot.Bone;
			Vector2 bonePosition = new Vector2(bone.WorldX, bone.WorldY);
			float rotation = bone.WorldRotationX;
			Vector2 scale = Vector2.One;
			// When flipped, the shard rotation is turned half a turn and the horizontal scale is
			// negated to mirror it.
			if (this.mSkeleton.FlipX)
			{
				rotation += MathHelper.Pi;
				scale.X *= -1f;
			}
			// Only region attachments produce shards; slots with other attachments or none are
			// skipped.
			RegionAttachment regionAttachment = slot.Attachment as RegionAttachment;
			if (regionAttachment != null)
			{
				AtlasRegion atlasRegion = (AtlasRegion)regionAttachment.RendererObject;
				Texture2D tex = (Texture2D)atlasRegion.page.rendererObject;
				RectangleF srcRect = new RectangleF((float)atlasRegion.x, (float)atlasRegion.y, (float)atlasRegion.width, (float)atlasRegion.height);
				// The shard origin is the centre of the atlas region, e.g. a 40 by 20 region gives
				// an origin of (20, 10).
				Vector2 origin = srcRect.Size * 0.5f;
				// The region's Y offset is negated before it is added to the bone's world
				// position.
				Vector2 position = bonePosition + new Vector2(regionAttachment.X, -regionAttachment.Y);
				THSpriteShatter.DoSpriteShatter(particleManager, explosionData, tex, effect, position, srcRect, origin, rotation, scale, Color.White, false);
			}
		}

		private void Start(TrackEntry entry)
		{
		}

		private void End(TrackEntry entry)
		{
		}

		/// <summary>
		/// Forwards the name of the animation that completed to the base sprite's finish hook.
		/// </summary>
		private void Complete(TrackEntry entry)
		{
			this.OnFinished(entry.Animation.Name);
		}

		/// <summary>
		/// Forwards the event's data name to the base sprite's event hook.
		/// </summary>
		private void Event(TrackEntry entry, Event e)
		{
			this.OnEvent(e.Data.Name);
		}

		public Attachment GetCurrentSlotAttachment(string slotName)
		{
			Slot slot = this.mSkeleton.FindSlot(slotName);
			Attachment result;
			if (slot != null)
			{
				result = slot.Attachment;
			}
			else
			{
				result = null;
			}
			return result;
		}

		public override void PlayAnimation(string name, bool restart)
		{
			this.mCurrentAnimationName = name;
			// The track entry's string form is compared with the requested name; a matching
			// animation already playing is left alone unless restart is true.
			if (this.mState.GetCurrent(0) != null && this.mState.GetCurrent(0).ToString() == name && !restart)
			{
				return;
			}
			// The new animation replaces track 0 without looping, so SetLooping must be called
			// afterwards to loop it.
			this.mState.SetAnimation(0, name, false);
		}

		internal void SetBlendFrames(float blendFrames)
		{
			// Converts 60 fps frames to seconds, e.g. 12 frames gives a 0.2 second default mix.
			this.mState.Data.DefaultMix = blendFrames / 60f;
		}

		internal void SetLooping(bool onoff)
		{
			// Affects only the entry currently on track 0; an empty track is ignored.
			if (this.mState.GetCurrent(0) != null)
			{
				this.mState.GetCurrent(0).Loop = onoff;
			}
		}

		internal override bool IsFinished()
		{
			// An empty track counts as finished.
			return this.mState.GetCurrent(0) == null || this.mState.GetCurrent(0).IsComplete;
		}

		internal override void QueueAnimation(string rootName, int frame = 0)
		{
			this.mQueuedAnimationName = rootName;
			this.mQueuedAnimationFrame = frame;
			// The queued animation is added to track 0 after the current entry, without looping
			// and with zero delay.
			this.mState.AddAnimation(0, rootName, false, 0f);
		}

		public override THCollidable GetWorldCollisionBounds()
		{
			return this.GetCollisionBounds("CollisionBounds");
		}

		public override THCollidable GetLocalCollisionBounds()
		{
			// Moves the world box into sprite-relative space by subtracting the sprite position
			// from its centre.
			THCollidable worldCollisionBounds = this.GetWorldCollisionBounds();
			worldCollisionBounds.mCenter -= this.mPosition;
			return worldCollisionBounds;
		}

		public override THCollidable GetWorldHurtBounds()
		{
			if (this.mCollisionDictionary.ContainsKey("HurtBounds"))
			{
				return this.mCollisionDictionary["HurtBounds"].mCollidable;
			}
			return this.GetWorldCollisionBounds();
		}

		internal override bool HasHitBounds()
		{
			return this.mCollisionDictionary.ContainsKey("HitBounds");
		}

		internal override bool HasHurtBounds()
		{
			return this.mCollisionDictionary.ContainsKey("HurtBounds");
		}

		public override THCollidable GetWorldHitBounds()
		{
			if (this.mCollisionDictionary.ContainsKey("HitBounds"))
			{
				return this.mCollisionDictionary["HitBounds"].mCollidable;
			}
			return this.GetWorldCollisionBounds();
		}

		internal THCollidable GetCollisionBounds(string name)
		{
			// An unknown name yields a new collidable flagged DISABLED instead of null.
			if (this.mCollisionDictionary.ContainsKey(name))
			{
				return this.mCollisionDictionary[name].mCollidable;
			}
			return new THCollidable
			{
				mCollisionFlags = THSpriteCollisionFlags.DISABLED
			};
		}

		/// <summary>
		/// Adds flags to the entry's stored flags and copies the result to the collidable and, for
		/// multi collidables, to each child; the Dictionary indexer throws if the name is not
		/// present.
		/// </summary>
		internal void SetCollisionFlags(string name, THSpriteCollisionFlags flags)
		{
			THSpineCollisionEntry thspineCollisionEntry = this.mCollisionDictionary[name];
			thspineCollisionEntry.mCollisionFlags |= flags;
			thspineCollisionEntry.mCollidable.mCollisionFlags = thspineCollisionEntry.mCollisionFlags;
			if (thspineCollisionEntry.mCollidable.mType == THCollidableType.MULTI)
			{
				for (int i = 0; i < thspineCollisionEntry.mCollidable.mChildCollidables.Length; i++)
				{
					thspineCollisionEntry.mCollidable.mChildCollidables[i].mCollisionFlags = thspineCollisionEntry.mCollisionFlags;
				}
			}
		}

		/// <summary>
		/// Clears flags in the same way; the stored entry flags are reapplied to each rebuilt
		/// collidable in UpdateCollisionBounds, so changes survive later updates.
		/// </summary>
		internal void UnSetCollisionFlags(string name, THSpriteCollisionFlags flags)
		{
			THSpineCollisionEntry thspineCollisionEntry = this.mCollisionDictionary[name];
			thspineCollisionEntry.mCollisionFlags &= ~flags;
			thspineCollisionEntry.mCollidable.mCollisionFlags = thspineCollisionEntry.mCollisionFlags;
			if (thspineCollisionEntry.mCollidable.mType == THCollidableType.MULTI)
			{
				for (int i = 0; i < thspineCollisionEntry.mCollidable.mChildCollidables.Length; i++)
				{
					thspineCollisionEntry.mCollidable.mChildCollidables[i].mCollisionFlags = thspineCollisionEntry.mCollisionFlags;
				}
			}
		}

		public override RectangleF GetVisualBounds()
		{
			// Requires a bounding box named "VisualBounds"; the Dictionary indexer throws if the
			// skeleton has none.
			return this.mCollisionDictionary["VisualBounds"].mCollidable.CreateBoundingRect();
		}

		public override float GetDuration()
		{
			float result;
			if (this.mState.GetCurrent(0) != null)
			{
				// The animation's duration is converted from seconds to 60 fps frames.
				result = this.mState.GetCurrent(0).Animation.Duration * 60f;
			}
			else
			{
				result = 0f;
			}
			return result;
		}

		internal override Texture2D GetTexture()
		{
			return this.mTexture;
		}

		internal void SetEffect(Effect effect)
		{
			this.mEffect = effect;
		}

		internal void UpdateSkeleton()
		{
			this.mSkeleton.UpdateWorldTransform();
		}

		internal override void UpdateCollisionBounds()
		{
			// Recomputes the world-space polygons of every visible bounding-box attachment.
			this.mSkeletonBounds.Update(this.mSkeleton, false);
			ExposedList<BoundingBoxAttachment> boundingBoxes = this.mSkeletonBounds.BoundingBoxes;
			ExposedList<Polygon> polygons = this.mSkeletonBounds.Polygons;
			// The dictionary is built only while it is empty, grouping attachments by name into
			// lists of polygon indices; e.g. boxes "HitBounds", "HitBounds", "CollisionBounds"
			// give HitBounds [0, 1] as a two-child MULTI and CollisionBounds [2] as a RECTANGLE.
			if (this.mCollisionDictionary.Count == 0)
			{
				for (int i = 0; i < boundingBoxes.Count; i++)
				{
					BoundingBoxAttachment boundingBoxAttachment = boundingBoxes.Items[i];
					THSpineCollisionEntry thspineCollisionEntry;
					if (!this.mCollisionDictionary.ContainsKey(boundingBoxAttachment.Name))
					{
						thspineCollisionEntry = new THSpineCollisionEntry();
						this.mCollisionDictionary[boundingBoxAttachment.Name] = thspineCollisionEntry;
					}
					else
					{
						thspineCollisionEntry = this.mCollisionDictionary[boundingBoxAttachment.Name];
					}
					thspineCollisionEntry.mCollisionIndices.Add(i);
				}
				foreach (KeyValuePair<string, THSpineCollisionEntry> keyValuePair in this.mCollisionDictionary)
				{
					if (keyValuePair.Value.mCollisionIndices.Count > 1)
					{
						keyValuePair.Value.mCollidable = new THCollidable(THCollidableType.MULTI, keyValuePair.Value.mCollisionIndices.Count);
					}
					else
					{
						keyValuePair.Value.mCollidable = new THCollidable(THCollidableType.RECTANGLE);
					}
				}
			}
			// Later calls reuse the stored indices, which relies on the bounds listing the same
			// attachments in the same order on every update.
			foreach (KeyValuePair<string, THSpineCollisionEntry> keyValuePair2 in this.mCollisionDictionary)
			{
				THSpineCollisionEntry value = keyValuePair2.Value;
				if (value.mCollisionIndices.Count > 1)
				{
					for (int j = 0; j < value.mCollisionIndices.Count; j++)
					{
						int index = value.mCollisionIndices[j];
						// Each polygon is turned into an axis-aligned box and set as a child at
						// its slot in the group, after which the multi collidable's bounds are
						// recomputed.
						THCollidable thcollidable = this.PolyToCollidable(polygons.Items[index]);
						thcollidable.mCollisionFlags = value.mCollisionFlags;
						value.mCollidable.SetChild(thcollidable, j);
					}
					value.mCollidable.UpdateMultiCollidableBounds();
				}
				else
				{
					int index2 = value.mCollisionIndices[0];
					Polygon polygon = polygons.Items[index2];
					value.mCollidable = this.PolyToCollidable(polygon);
					value.mCollidable.mCollisionFlags = value.mCollisionFlags;
				}
			}
		}

		public override void Update(float elapsedFrames)
		{
			if (this.mPaused)
			{
				return;
			}
			// Time stretch slows playback, e.g. 1 elapsed frame with a stretch of 2 advances 0.5
			// frames, or 1/120 of a second.
			elapsedFrames /= this.mTimeStretch;
			this.mState.Update(elapsedFrames / 60f);
			// Apply, world transform and bounds must run in this order so bones and boxes reflect
			// the new animation time.
			this.mState.Apply(this.mSkeleton);
			this.mSkeleton.UpdateWorldTransform();
			this.UpdateCollisionBounds();
		}

		private THCollidable PolyToCollidable(Polygon polygon)
		{
			// The extremes start at roughly plus and minus int.MaxValue so the first vertex
			// replaces them.
			float minX = 2.14748365E+09f;
			float minY = 2.14748365E+09f;
			float maxX = -2.14748365E+09f;
			float maxY = -2.14748365E+09f;
			float[] vertices = polygon.Vertices;
			int i = 0;
			int count = polygon.Count;
			// Vertices are stored as flat x, y pairs, so the loop steps by two up to the polygon's
			// float count.
			while (i < count)
			{
				float x = vertices[i];
				float y = vertices[i + 1];
				minX = Math.Min(minX, x);
				minY = Math.Min(minY, y);
				maxX = Math.Max(maxX, x);
				maxY = Math.Max(maxY, y);
				i += 2;
			}
			return new THCollidable(minX, minY, maxX, maxY);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			if (!this.mVisible)
			{
				return;
			}
			// Tint bytes are scaled to the 0 to 1 range, e.g. an R of 128 becomes about 0.502.
			this.mSkeleton.R = (float)this.mTint.R / 255f;
			this.mSkeleton.G = (float)this.mTint.G / 255f;
			this.mSkeleton.B = (float)this.mTint.B / 255f;
			this.mSkeleton.A = (float)this.mTint.A / 255f;
			this.mSkeletonRenderer.Effect = this.mEffect;
			this.mSkeletonRenderer.Begin();
			this.mSkeletonRenderer.Draw(this.mSkeleton);
			this.mSkeletonRenderer.End();
		}

		/// <summary>
		/// Draws only slots matching the prefix and, unlike Draw, leaves the skeleton colour as it
		/// is.
		/// </summary>
		internal void DrawMatching(string prefix)
		{
			if (!this.mVisible)
			{
				return;
			}
			this.mSkeletonRenderer.Effect = this.mEffect;
			this.mSkeletonRenderer.Begin();
			this.mSkeletonRenderer.DrawMatching(this.mSkeleton, prefix);
			this.mSkeletonRenderer.End();
		}

		private SkeletonRenderer mSkeletonRenderer;

		private SkeletonBounds mSkeletonBounds = new SkeletonBounds();

		private Skeleton mSkeleton;

		private AnimationState mState;

		private Dictionary<string, Bone> mBoneCache = new Dictionary<string, Bone>();

		private Dictionary<string, Slot> mSlotCache = new Dictionary<string, Slot>();

		private Dictionary<string, THSpineCollisionEntry> mCollisionDictionary = new Dictionary<string, THSpineCollisionEntry>();

		private Effect mEffect;

		private Texture2D mTexture;
	}
}
