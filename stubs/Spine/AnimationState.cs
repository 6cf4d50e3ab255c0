// Stand-in for the Spine runtime's animation playback (Animation, Event, EventData, TrackEntry,
// AnimationStateData, AnimationState; namespace Spine), written from THSpineSprite's calls. The
// animations come from the skeleton file (Skeleton.cs): a duration, timed events and optional
// bone keys.
//
// Update advances the current entry of each track and raises, in this order, the Event callbacks
// of the events passed, Complete when the end of the animation is reached (once per loop when
// looping), and, when a queued entry is due, End for the old entry and Start for the new one.
// SetAnimation replaces the track's entry at once (End, then Start) and drops the queue. A handler
// may set a new animation; the old entry's remaining callbacks are then dropped. There is no
// mixing: DefaultMix is kept but animations switch at once.

using System;
using System.Collections.Generic;

namespace Spine
{
	public class Animation
	{
		internal List<Event> mEvents = new List<Event>();
		internal List<BoneTimeline> mTimelines = new List<BoneTimeline>();

		public string Name { get; private set; }

		/// <summary>
		/// Length in seconds.
		/// </summary>
		internal float mDuration;

		public float Duration
		{
			get { return mDuration; }
		}

		internal Animation(string name, float duration)
		{
			Name = name;
			mDuration = duration;
		}

		/// <summary>
		/// Poses the keyed bones at the given time of the animation.
		/// </summary>
		internal void Apply(Skeleton skeleton, float time)
		{
			foreach (BoneTimeline timeline in mTimelines)
			{
				timeline.Apply(skeleton.mBones[timeline.mBoneIndex], time);
			}
		}
	}

	internal class BoneKey
	{
		internal float mTime;
		internal float mX;
		internal float mY;
		internal float mRotation;
	}

	internal class BoneTimeline
	{
		internal int mBoneIndex;
		internal List<BoneKey> mKeys = new List<BoneKey>();

		internal void Apply(Bone bone, float time)
		{
			if (mKeys.Count == 0)
			{
				return;
			}
			BoneKey previous = mKeys[0];
			if (time <= previous.mTime)
			{
				bone.SetLocal(previous.mX, previous.mY, previous.mRotation);
				return;
			}
			for (int i = 1; i < mKeys.Count; i++)
			{
				BoneKey next = mKeys[i];
				if (time < next.mTime)
				{
					float t = (time - previous.mTime) / (next.mTime - previous.mTime);
					bone.SetLocal(
						previous.mX + (next.mX - previous.mX) * t,
						previous.mY + (next.mY - previous.mY) * t,
						previous.mRotation + (next.mRotation - previous.mRotation) * t);
					return;
				}
				previous = next;
			}
			bone.SetLocal(previous.mX, previous.mY, previous.mRotation);
		}
	}

	public class EventData
	{
		public string Name { get; private set; }

		internal EventData(string name)
		{
			Name = name;
		}
	}

	public class Event
	{
		internal float mTime;

		public EventData Data { get; private set; }

		internal Event(EventData data, float time)
		{
			Data = data;
			mTime = time;
		}
	}

	public class TrackEntry
	{
		internal float mTrackTime;
		internal float mDelay;
		internal bool mCompleteRaised;
		internal TrackEntry mNext;

		public Animation Animation { get; private set; }
		public bool Loop;

		/// <summary>
		/// True once the animation has played to its end at least once.
		/// </summary>
		public bool IsComplete
		{
			get { return mTrackTime >= Animation.mDuration; }
		}

		internal TrackEntry(Animation animation, bool loop, float delay)
		{
			Animation = animation;
			Loop = loop;
			mDelay = delay;
		}

		/// <summary>
		/// The animation's name; THSpineSprite.PlayAnimation compares it with the requested name.
		/// </summary>
		public override string ToString()
		{
			return Animation.Name;
		}
	}

	public class AnimationStateData
	{
		public SkeletonData SkeletonData { get; private set; }

		/// <summary>
		/// Kept only: animations are not mixed.
		/// </summary>
		public float DefaultMix;

		public AnimationStateData(SkeletonData skeletonData)
		{
			SkeletonData = skeletonData;
		}
	}

	public class AnimationState
	{
		public delegate void TrackEntryDelegate(TrackEntry trackEntry);
		public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

		public event TrackEntryDelegate Start;
		public event TrackEntryDelegate End;
		public event TrackEntryDelegate Complete;
		public event TrackEntryEventDelegate Event;

		private List<TrackEntry> mTracks = new List<TrackEntry>();

		public AnimationStateData Data { get; private set; }

		public AnimationState(AnimationStateData data)
		{
			Data = data;
		}

		public TrackEntry GetCurrent(int trackIndex)
		{
			if (trackIndex >= mTracks.Count)
			{
				return null;
			}
			return mTracks[trackIndex];
		}

		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			TrackEntry entry = new TrackEntry(FindAnimation(animationName), loop, 0f);
			SetCurrent(trackIndex, entry);
			return entry;
		}

		/// <summary>
		/// Queues the animation after the track's last entry. A delay of 0 or less counts from the
		/// end of that entry's animation (from the end of its current loop when it loops).
		/// </summary>
		public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
		{
			Animation animation = FindAnimation(animationName);
			TrackEntry last = GetCurrent(trackIndex);
			if (last == null)
			{
				TrackEntry first = new TrackEntry(animation, loop, delay);
				SetCurrent(trackIndex, first);
				return first;
			}
			while (last.mNext != null)
			{
				last = last.mNext;
			}
			if (delay <= 0f)
			{
				float duration = last.Animation.mDuration;
				if (last.Loop && duration > 0f)
				{
					delay += duration * (1 + (int)(last.mTrackTime / duration));
				}
				else
				{
					delay += duration;
				}
				if (delay < 0f)
				{
					delay = 0f;
				}
			}
			TrackEntry entry = new TrackEntry(animation, loop, delay);
			last.mNext = entry;
			return entry;
		}

		/// <summary>
		/// Advances every track by delta seconds and raises the callbacks that time passes.
		/// </summary>
		public void Update(float delta)
		{
			for (int trackIndex = 0; trackIndex < mTracks.Count; trackIndex++)
			{
				TrackEntry entry = mTracks[trackIndex];
				if (entry == null)
				{
					continue;
				}
				float last = entry.mTrackTime;
				entry.mTrackTime += delta;
				if (!RaiseTimeline(trackIndex, entry, last, entry.mTrackTime))
				{
					continue;
				}
				TrackEntry next = entry.mNext;
				if (next != null && entry.mTrackTime >= next.mDelay)
				{
					// The time past the delay is carried into the next entry.
					next.mTrackTime = entry.mTrackTime - next.mDelay;
					next.mDelay = 0f;
					SetCurrent(trackIndex, next);
				}
			}
		}

		/// <summary>
		/// Poses the skeleton's keyed bones from each track's current entry.
		/// </summary>
		public void Apply(Skeleton skeleton)
		{
			foreach (TrackEntry entry in mTracks)
			{
				if (entry == null)
				{
					continue;
				}
				float duration = entry.Animation.mDuration;
				float time = entry.mTrackTime;
				if (entry.Loop && duration > 0f)
				{
					time %= duration;
				}
				else if (time > duration)
				{
					time = duration;
				}
				entry.Animation.Apply(skeleton, time);
			}
		}

		private Animation FindAnimation(string animationName)
		{
			Animation animation = Data.SkeletonData.FindAnimation(animationName);
			if (animation == null)
			{
				throw new ArgumentException("Animation not found: " + animationName, "animationName");
			}
			return animation;
		}

		private void SetCurrent(int trackIndex, TrackEntry entry)
		{
			while (mTracks.Count <= trackIndex)
			{
				mTracks.Add(null);
			}
			TrackEntry previous = mTracks[trackIndex];
			mTracks[trackIndex] = entry;
			if (previous != null && End != null)
			{
				End(previous);
			}
			if (mTracks[trackIndex] == entry && Start != null)
			{
				Start(entry);
			}
		}

		/// <summary>
		/// Raises the events in [last, now) of the entry's timeline and Complete at its end.
		/// Answers false if a handler replaced the entry.
		/// </summary>
		private bool RaiseTimeline(int trackIndex, TrackEntry entry, float last, float now)
		{
			float duration = entry.Animation.mDuration;
			if (entry.Loop && duration > 0f)
			{
				// Each loop passed raises its events and one Complete.
				int loop = (int)(last / duration);
				float start = last - loop * duration;
				while (true)
				{
					float loopEnd = (loop + 1) * duration;
					float end = Math.Min(now, loopEnd) - loop * duration;
					if (!RaiseEvents(trackIndex, entry, start, end))
					{
						return false;
					}
					if (now < loopEnd)
					{
						return true;
					}
					if (!RaiseComplete(trackIndex, entry))
					{
						return false;
					}
					loop++;
					start = 0f;
				}
			}
			if (!RaiseEvents(trackIndex, entry, last, Math.Min(now, duration)))
			{
				return false;
			}
			if (now >= duration && !entry.mCompleteRaised)
			{
				entry.mCompleteRaised = true;
				return RaiseComplete(trackIndex, entry);
			}
			return true;
		}

		private bool RaiseEvents(int trackIndex, TrackEntry entry, float from, float to)
		{
			foreach (Event e in entry.Animation.mEvents)
			{
				if (e.mTime >= from && e.mTime < to)
				{
					if (Event != null)
					{
						Event(entry, e);
					}
					if (mTracks[trackIndex] != entry)
					{
						return false;
					}
				}
			}
			return true;
		}

		private bool RaiseComplete(int trackIndex, TrackEntry entry)
		{
			if (Complete != null)
			{
				Complete(entry);
			}
			return mTracks[trackIndex] == entry;
		}
	}
}
