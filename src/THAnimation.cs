/*
 * Keyframe channels read from XML and evaluated at a frame: float and Vector2 channels interpolate
 * linearly between the two keys around the frame, while bool channels hold the earlier key's
 * value. Frames before the first key give its value, frames after the last give the last, and an
 * empty list gives the type's default.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace WelveRex
{
	public class THAnimationChannel
	{
		public THAnimationChannel() {}
	}
	
	public class THFloatChannel : THAnimationChannel
	{
		[XmlElement("TFloatKey")]
		public List<THFloatKey> mKeys;


		public float Evaluate(float frame)
		{
			return Evaluate(frame, mKeys);
		}
		/// <summary>
		/// Scans consecutive key pairs, assuming keys ordered by mT: with keys (0, 0) and (10, 5),
		/// frame 4 gives t = 0.4 and 2, and frame 12 runs past the last pair and returns 5.
		/// </summary>
		public static float Evaluate(float frame, List<THFloatKey> keys)
		{
			if(keys.Count == 1){ return keys[0].mVal; }
			if(keys.Count > 1){
				int i = 0; int j = 1;
				while(i < keys.Count) {
					if(j >= keys.Count){ return keys[i].mVal; }
					if(frame >= keys[i].mT && frame <= keys[j].mT){
						float t = (frame-keys[i].mT)/(keys[j].mT - keys[i].mT);
						return MathHelper.Lerp(keys[i].mVal, keys[j].mVal, t);
					}
					if(frame < keys[0].mT){ return keys[0].mVal; }
					i++; j++;
				}
			}
			return 0;
		}
		
	}
	
	public class THVector2Channel : THAnimationChannel
	{
		[XmlElement("THVector2Key")]
		public List<THVector2Key> mKeys;

		public Vector2 Evaluate(float frame)
		{
			return Evaluate(frame, mKeys);
		}
		public static Vector2 Evaluate(float frame, List<THVector2Key> keys)
		{	
			if(keys.Count == 1) { return keys[0].mVal; }
			if(keys.Count > 1)
			{
				int i = 0; int j = 1;
				while(i < keys.Count) {
					if(j >= keys.Count){ return keys[i].mVal; }
					if(frame >= keys[i].mT && frame <= keys[j].mT){
						float t = (frame-keys[i].mT)/(keys[j].mT - keys[i].mT);
						return Vector2.Lerp(keys[i].mVal, keys[j].mVal, t);
					}
					if(frame < keys[0].mT){ return keys[0].mVal; }
					i++; j++;
				}
			}
			return Vector2.Zero;
		}
	}
	
	public class THBoolChannel : THAnimationChannel
	{
		[XmlElement("THBoolKey")]
		public List<THBoolKey> mKeys;

		public bool Evaluate(float frame)
		{
			return Evaluate(frame, mKeys);
		}
		/// <summary>
		/// A frame equal to a later key's time still matches the pair before it, so keys (0, true)
		/// and (10, false) give true at frame 10.
		/// </summary>
		public static bool Evaluate(float frame, List<THBoolKey> keys)
		{
			if(keys.Count == 1){ return keys[0].mVal; }
			if(keys.Count > 1){
				int i = 0; int j = 1;
				while(i < keys.Count) {
					if(j >= keys.Count){ return keys[i].mVal; }
					if(frame >= keys[i].mT && frame <= keys[j].mT){
						return keys[i].mVal;
					}
					if(frame < keys[0].mT){ return keys[0].mVal; }
					i++; j++;
				}
			}
			return false;
		}
	}
}
