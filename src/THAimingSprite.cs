/*
 * Groups a sprite's animations by root name and aiming direction, and picks the animation to play
 * from a requested name plus the current aiming. For names containing "Ambulate" it also uses a
 * walk, jog or run intensity. Initialize parses every animation name into that lookup. SetAiming
 * and SetAmbulationSpeed re-play the current name without restart, so the chosen variant follows
 * direction and speed. While an ambulating animation plays, Update scales elapsed frames by a
 * factor derived from the speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THAimingSprite : THSprite
    {
        #region Type Declarations

        /// <summary>
        /// Walk, Jog and Run are chosen from speed when any root contains Walk or Jog, Mono
        /// otherwise; PlayAnimation plays Mono through the Run animations and NONE through the Walk
        /// ones.
        /// </summary>
        public enum THAmbulationIntensity
        {
            Walk,
            Jog,
            Run,
            Mono,
            NONE,
        }

        #endregion

        /// <summary>
        /// Speed bands: up to 1.4 is Walk; above 1.4 is Run, unless the speed is above 998 and no
        /// more than 999, which is Jog.
        /// </summary>
        internal const float MIN_WALK_SPEED = 1f;
        internal const float MAX_WALK_SPEED = 1.4f;

        internal const float MIN_JOG_SPEED = 998f;
        internal const float MAX_JOG_SPEED = 999f;

        internal const float MIN_RUN_SPEED = 1.4f;
        internal const float MAX_RUN_SPEED = 2f;

        internal const float MIN_MONO_SPEED = 0.67f;
        internal const float MAX_MONO_SPEED = 2f;

        /// <summary>
        /// Each intensity maps its speed band linearly onto these frame rate factors, clamped at
        /// both ends.
        /// </summary>
        private const float MIN_WALK_FRAME_RATE_SCALE = 1f;
        private const float MAX_WALK_FRAME_RATE_SCALE = 1.4f;

        private const float MIN_JOG_FRAME_RATE_SCALE = 1f;
        private const float MAX_JOG_FRAME_RATE_SCALE = 1.25f;

        private const float MIN_RUN_FRAME_RATE_SCALE = 0.8f;
        private const float MAX_RUN_FRAME_RATE_SCALE = 1.25f;

        private const float MIN_MONO_FRAME_RATE_SCALE = 0.5f;
        private const float MAX_MONO_FRAME_RATE_SCALE = 1f;

        /// <summary>
        /// Filled on the first Initialize of any instance, with index i holding the name of
        /// THAimingDirs value i for the first six values.
        /// </summary>
        private static string[] mAimingStrings = null;
        /// <summary>
        /// Maps the text after '_' in an animation name to a direction; any other suffix makes
        /// Initialize throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, THAimingDirs> mAimingDirLookup = new Dictionary<string, THAimingDirs>() {
		    { "NONE", THAimingDirs.NONE },
		    { "H",	  THAimingDirs.H },
		    { "UH",   THAimingDirs.UH },
		    { "U",    THAimingDirs.U },
		    { "DH",   THAimingDirs.DH },
		    { "D",    THAimingDirs.D }
	    };

        /// <summary>
        /// Direction requested through SetAiming; mEffectiveAimingDir holds the one actually played
        /// after FindBestMatch falls back.
        /// </summary>
        private THAimingDirs mCurrentAiming;
        private THAmbulationIntensity mAmbulationIntensity;
        private bool mIsAmbulating;
        /// <summary>
        /// Set once any root contains Walk or Jog; while false every ambulation uses Mono.
        /// </summary>
        private bool mHasWalkAndJogAnims;
        private Dictionary<string, Dictionary< THAimingDirs, THSpriteAnimation> > mAimingDictionary;
        public THAimingSprite(ContentManager content, string xmlFile)
            : this(content, xmlFile, (string)null)
        {
        }
        /// <summary>
        /// Initialize, reached from each constructor, overwrites this H start value with NONE.
        /// </summary>
        private THAimingDirs mEffectiveAimingDir = THAimingDirs.H;
        public THAimingSprite(THSpriteData spriteData, Texture2D texture)
            : base(spriteData, texture)
        {
            Initialize();
        }

        public THAimingSprite(ContentManager content, string xmlFile, string colorScheme)
            : base(content, xmlFile, colorScheme)
        {
            Initialize();
        }

        /// <summary>
        /// Splits each name at '_': "Shoot_UH" is filed under root "Shoot" as UH, and "Idle" under
        /// "Idle" as NONE. Names holding both '_' and '.' are skipped, only the first two '_' parts
        /// are used, and a later animation with the same root and direction replaces an earlier
        /// one.
        /// </summary>
        private void Initialize()
        {
            
            if (mAimingStrings == null)
            {
                mAimingStrings = new string[6];
                for (int i = 0; i < mAimingStrings.Length; i++)
                {
                    THAimingDirs dir = (THAimingDirs)i;
                    mAimingStrings[i] = dir.ToString();
                }
            }
            mCurrentAiming = THAimingDirs.NONE;
            mEffectiveAimingDir = THAimingDirs.NONE;
            mAimingDictionary = new Dictionary<string, Dictionary<THAimingDirs, THSpriteAnimation>>();
            foreach (THSpriteAnimationData animData in mSpriteData.mAnimations)
            {
                THSpriteAnimation newAnim = new THSpriteAnimation(animData);
                string root;
                string aimingStr;
                if (animData.mName.IndexOf('_') != -1)
                {
                    if (animData.mName.IndexOf('.') != -1)
                    {
                        continue;
                    }
                    string[] split = animData.mName.Split('_');
                    root = split[0];
                    aimingStr = split[1];
                }
                else
                {
                    root = animData.mName;
                    aimingStr = "NONE"; //Unaimed animation
                }
                if (!mHasWalkAndJogAnims)
                {
                    if(root.Contains("Jog") || root.Contains("Walk"))
                    {
                        mHasWalkAndJogAnims = true;
                    }
                }
                if (!(mAimingDictionary.ContainsKey(root)))
                {
                    mAimingDictionary[root] = new Dictionary<THAimingDirs, THSpriteAnimation>();
                }
                THAimingDirs aiming = mAimingDirLookup[aimingStr];
                mAimingDictionary[root][aiming] = newAnim;
            }
        }

        /// <summary>
        /// Re-plays the requested name without restart so the new direction's animation takes over;
        /// the queued name and finish delegate are saved and put back around the call so the switch
        /// keeps them.
        /// </summary>
        internal void SetAiming(THAimingDirs aiming)
        {
            if (aiming != mCurrentAiming)
            {
                mCurrentAiming = aiming;
                if (mCurrentAnimationName != null)
                {
                    string queuedAnimationName = mQueuedAnimationName;
                    THSpriteDelegate finishedDelegate = mOnFinishedDelegate;
                    PlayAnimation(mCurrentAnimationName, false);
                    mQueuedAnimationName = queuedAnimationName;
                    mOnFinishedDelegate = finishedDelegate;
                }
            }
        }
        private float mCurrentAmbulationSpeed = MIN_WALK_SPEED;
        private float mAmbulationFrameRateScale = MIN_WALK_FRAME_RATE_SCALE;
        /// <summary>
        /// Normalises speed within the intensity's band and interpolates: Walk at 1.2 gives (1.2 -
        /// 1) / 0.4 = 0.5, so a factor of 1.2; Run at 1.7 gives 0.5 and 1.025. NONE leaves the
        /// factor unchanged.
        /// </summary>
        private void UpdateAmbulationFrameRateScale() 
        {
            float scale;
            switch (mAmbulationIntensity)
            {
                case THAmbulationIntensity.Walk:
                    scale = MathHelper.Clamp((mCurrentAmbulationSpeed - MIN_WALK_SPEED) / (MAX_WALK_SPEED - MIN_WALK_SPEED), 0f, 1f);
                    mAmbulationFrameRateScale = MathHelper.Lerp(MIN_WALK_FRAME_RATE_SCALE, MAX_WALK_FRAME_RATE_SCALE, scale);
                    break;
                case THAmbulationIntensity.Jog:
                    scale = MathHelper.Clamp((mCurrentAmbulationSpeed - MIN_JOG_SPEED) / (MAX_JOG_SPEED - MIN_JOG_SPEED), 0f, 1f);
                    mAmbulationFrameRateScale = MathHelper.Lerp(MIN_JOG_FRAME_RATE_SCALE, MAX_JOG_FRAME_RATE_SCALE, scale);
                    break;
                case THAmbulationIntensity.Run:
                    scale = MathHelper.Clamp((mCurrentAmbulationSpeed - MIN_RUN_SPEED) / (MAX_RUN_SPEED - MIN_RUN_SPEED), 0f, 1f);
                    mAmbulationFrameRateScale = MathHelper.Lerp(MIN_RUN_FRAME_RATE_SCALE, MAX_RUN_FRAME_RATE_SCALE, scale);
                    break;
                case THAmbulationIntensity.Mono:
                    scale = MathHelper.Clamp((mCurrentAmbulationSpeed - MIN_MONO_SPEED) / (MAX_MONO_SPEED - MIN_MONO_SPEED), 0f, 1f);
                    mAmbulationFrameRateScale = MathHelper.Lerp(MIN_MONO_FRAME_RATE_SCALE, MAX_MONO_FRAME_RATE_SCALE, scale);
                    break;
            }
        }

        /// <summary>
        /// Returns true, after storing the new intensity and recomputing the factor, only when the
        /// speed selects a different intensity.
        /// </summary>
        private bool UpdateAmbulationIntensity()
        {
            bool ambulationIntensityChanged = false;
            THAmbulationIntensity effectiveIntensity = mAmbulationIntensity;
            if(mHasWalkAndJogAnims)
            {
                if(mCurrentAmbulationSpeed <= MAX_WALK_SPEED)
                {
                    effectiveIntensity = THAmbulationIntensity.Walk;
                }
                else if(mCurrentAmbulationSpeed > MIN_JOG_SPEED && mCurrentAmbulationSpeed <= MAX_JOG_SPEED)
                {
                    effectiveIntensity = THAmbulationIntensity.Jog;
                }
                else 
                {
                    effectiveIntensity = THAmbulationIntensity.Run;
                }
            }
            else
            {
                effectiveIntensity = THAmbulationIntensity.Mono;
            }

            if(effectiveIntensity != mAmbulationIntensity)
            {
                mAmbulationIntensity = effectiveIntensity;
                UpdateAmbulationFrameRateScale();
                ambulationIntensityChanged = true;
            }
            return ambulationIntensityChanged;            
        }

        /// <summary>
        /// Intensity is re-chosen only when the base reports a new frame, so a switch between
        /// variants lands on a frame boundary. Without a switch the factor tracks the speed; with
        /// one, an ambulating sprite re-plays its requested name, keeping the queued name.
        /// </summary>
        internal void SetAmbulationSpeed(float newSpeed)
        {
            mCurrentAmbulationSpeed = newSpeed;
            bool intensityChanged = false;
            if (IsNewFrame())
            {
                intensityChanged = UpdateAmbulationIntensity();
            }
                        
            if (!intensityChanged)
            {
                UpdateAmbulationFrameRateScale();
            }
            else
            {
                if (mIsAmbulating && mCurrentAnimationName != null)
                {
                    string queuedAnimationName = mQueuedAnimationName;
                    PlayAnimation(mCurrentAnimationName, false);
                    mQueuedAnimationName = queuedAnimationName;
                }
            }
        }

        /// <summary>
        /// Does not recompute the frame rate factor; the next intensity check can replace this
        /// value.
        /// </summary>
        public void SetAmbulationIntensity(THAmbulationIntensity intensity)
        {
            mAmbulationIntensity = intensity;
        }

        public THAmbulationIntensity GetAmbulationIntensity()
        {
            return mAmbulationIntensity;
        }

        public THAimingDirs GetAiming()
        {
            return mCurrentAiming;
        }

        public override THAimingDirs GetEffectiveAimingDir()
        {
            return mEffectiveAimingDir;
        }

        /// <summary>
        /// Returns the requested direction if present, otherwise H if present, with U preferring
        /// UH. A root holding H and UH answers U with UH and D with H. Otherwise NONE is returned,
        /// and if the root lacks NONE the lookup in PlayAnimation throws KeyNotFoundException.
        /// </summary>
        private THAimingDirs FindBestMatch(string root, THAimingDirs aiming)
        {
            if (mAimingDictionary.ContainsKey(root))
            {
                if (mAimingDictionary[root].ContainsKey(aiming))
                {
                    return aiming;
                }
                else
                {
                    THAimingDirs newAiming = THAimingDirs.NONE;
                    if (mAimingDictionary[root].ContainsKey(THAimingDirs.H))
                    {
                        newAiming = THAimingDirs.H;
                    }
                    if (aiming == THAimingDirs.U)
                    {
                        if (mAimingDictionary[root].ContainsKey(THAimingDirs.UH))
                        {
                            newAiming = THAimingDirs.UH;
                        }
                    }
                    if (mAimingDictionary[root].ContainsKey(newAiming))
                    {
                        return newAiming;
                    }
                }
            }
            return THAimingDirs.NONE;
        }

        /// <summary>
        /// "ToAmbulate" at Run plays "ToRun" and marks ambulating, "FromAmbulate" plays a From root
        /// and clears it, and any other Ambulate name plays "Walk", "Jog" or "Run". Other names
        /// clear ambulating, so Update stops scaling.
        /// </summary>
        public override void PlayAnimation(string rootName, bool restart)
        {
            // The unmapped name is kept so later re-plays go through the same mapping.
            mCurrentAnimationName = rootName;
            if (rootName.Contains("Ambulate"))
            {
                if (rootName.StartsWith("To"))
                {
                    rootName = "To";
                    mIsAmbulating = true;
                }
                else if (rootName.StartsWith("From"))
                {
                    rootName = "From";
                    mIsAmbulating = false;
                }
                else
                {
                    rootName = "";
                    mIsAmbulating = true;
                }
                
                // Intensity is re-chosen from speed only on a restarting ambulating play.
                if(mIsAmbulating & restart)
                {
                    UpdateAmbulationIntensity();
                }

                switch (mAmbulationIntensity)
                {
                    case THAmbulationIntensity.Jog:
                        rootName += "Jog";
                        break; 
                    case THAmbulationIntensity.Run:
                    case THAmbulationIntensity.Mono:
                        rootName += "Run";
                        break;
                    case THAmbulationIntensity.NONE:
                    case THAmbulationIntensity.Walk:
                        rootName += "Walk";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                mIsAmbulating = false;
            }
            // Every mapped root must exist as an animation root, or this throws.
            if (mAimingDictionary.ContainsKey(rootName))
            {
                THAimingDirs aiming = FindBestMatch(rootName, mCurrentAiming);
                mEffectiveAimingDir = aiming;
                THSpriteAnimation anim = mAimingDictionary[rootName][mEffectiveAimingDir];
                PlayAnimation(anim, restart);
            }
            else
            {
                throw new Exception(string.Format("The animation {0} is not found.", rootName));
            }
        }

        /// <summary>
        /// Uses the current aiming but none of the Ambulate rewriting; an unknown root gives null.
        /// </summary>
        public override THSpriteAnimation GetAnimation(string rootName)
        {
            if (mAimingDictionary.ContainsKey(rootName))
            {
                THAimingDirs aiming = FindBestMatch(rootName, mCurrentAiming);
                return mAimingDictionary[rootName][aiming];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// One elapsed frame at a factor of 1.2 advances an ambulating animation 1.2 frames.
        /// </summary>
        public override void Update(float elapsedFrames)
        {
            if (mIsAmbulating)
            {
                elapsedFrames *= mAmbulationFrameRateScale;
            }
            base.Update(elapsedFrames);
        }
    }
}
