/*
 * Turns a map object into a group of particle spawners that emit on a shared time cycle and can
 * deal weapon damage. The constructor allocates one spawner per listed spawner name. It places
 * them all at the map object's rotated position with emission off, and reads the NumPeriods and
 * Period properties. Each update does one of two things: if NumPeriods is absent, every spawner
 * keeps emitting; otherwise a period counter advances and the spawners emit only during this
 * object's own period. Room entry and exit resume and pause a looping sound, and deactivation
 * removes the spawners from the particle manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// Deserialized from XML; each mParticleSpawner element adds one spawner name to
    /// mParticleSpawners.
    /// </summary>
    public class THParticleObjectData
    {
        [XmlAttribute("mName")]
        public string mName;

        [XmlElement("mParticleSpawner")]
        public List<string> mParticleSpawners;

        public string mWeapon;

        /// <summary>
        /// Length of one period in update frames; a value of -1 also selects a looping sound
        /// instead of a one-shot sound played at each period start.
        /// </summary>
        public float mPeriodLength=120;

        /// <summary>
        /// Passed unchanged to the first spawner's buffer in ComputeDamage on every update.
        /// </summary>
        public float mDamageEndAge = 0.85f;

        public string mSoundEffect;
    }

    class THParticleObject : DalviLinObject
    {
        private THParticleObjectData mParticleObjectData;
        private List<THParticleSpawner> mSpawners;
        private THWeapon mWeapon;

        /// <summary>
        /// Index of the period in which this object emits; stays 0 when the map object has no
        /// Period property.
        /// </summary>
        private int mMyPeriod;
        private float mPeriodTicks;
        /// <summary>
        /// -1 means no cycle, so the object emits on every update; otherwise this is the cycle
        /// length read from NumPeriods.
        /// </summary>
        private int mNumPeriods=-1;
        /// <summary>
        /// Starts at -1 so that the first period advance lands on period 0.
        /// </summary>
        private int mCurrentPeriod=-1;

        private THSoundEffect mSoundEffect;

        public THParticleObject(ContentManager content, THParticleObjectData objectData, THMapObject mapObject)
        {
            mParticleObjectData = objectData;
            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // Capacity only; the loop below fills the list in the same order as the spawner names.
            mSpawners = new List<THParticleSpawner>(objectData.mParticleSpawners.Count);

            for (var i = 0; i < objectData.mParticleSpawners.Count; i++)
            {
                THParticleSpawner spawner = particleManager.AllocateSpawner(
                    content,
                    particleManager.GetSpawnerData(objectData.mParticleSpawners[i]),
                    DalviLin.mGame.GetSpriteEffect());
                mSpawners.Add(spawner);
            }

            // apply map object rotation and origin to position
            float radians = THUtil.DegreesToRadians(mapObject.mRotation);
            RectangleF srcBounds = mapObject.GetBounds();
            Vector2 position = mapObject.GetBounds().Location;
            position.Y += 8.0f;
            Vector2 origin = srcBounds.GetBottomLeft();
            // Subtracting the origin, rotating and adding it back rotates the point about the
            // bounds' bottom-left corner; with rotation 0 the position stays at the bounds
            // location plus (0, 8).
            position -= origin;
            Matrix originMat = Matrix.CreateRotationZ(radians);
            position = Vector2.Transform(position, originMat);
            position += origin;
            mPosition = position;

            foreach (var spawner in mSpawners)
            {
                spawner.SetPosition(position);
                spawner.SetRotation(radians);
                // Emission starts at zero; UpdateInternal decides on each update whether the
                // spawners emit.
                spawner.SetEmissionScale(0.0f);
            }

            // When no weapon is returned, UpdateInternal computes no damage.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(objectData.mWeapon);

            string npString = mapObject.GetProperty("NumPeriods");
            string pString = mapObject.GetProperty("Period");
            if(npString!=null)
            {
                mNumPeriods = int.Parse(npString);
            }
            if(pString!=null)
            {
                mMyPeriod = int.Parse(pString);
            }
            
            // mPeriodTicks starts at a full period, so the first update already crosses a
            // boundary: with mPeriodLength 120 and a 1-frame update, ticks reach 121, drop to 1,
            // and the period moves from -1 to 0.
            mPeriodTicks = mParticleObjectData.mPeriodLength;

            if (!String.IsNullOrEmpty(objectData.mSoundEffect))
            {
                if (mParticleObjectData.mPeriodLength == -1)
                {
                    // A looping sound starts paused and is heard only between OnRoomEnter and
                    // OnRoomExit.
                    mSoundEffect = DalviLin.mGame.mAudio.CreateUniqueSoundEffect(objectData.mSoundEffect, 1);
                    mSoundEffect.SetLooped(true);
                    mSoundEffect.Pause();
                }
                else
                {
                    mSoundEffect = DalviLin.mGame.mAudio.CreateSoundEffect(objectData.mSoundEffect, 4);
                }
            }
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // Only the looping sound follows the room; one-shot sounds are played from
            // UpdateInternal at period starts.
            if(mSoundEffect!=null && mSoundEffect.GetLooped() == true)
            {
                mSoundEffect.Play(mPosition);
                mSoundEffect.Resume();
            }
        }

        public override void OnRoomExit(THRoom room)
        {
            base.OnRoomExit(room);
            if (mSoundEffect != null && mSoundEffect.GetLooped() == true)
            {
                mSoundEffect.Pause();
            }
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
            foreach(var spawner in mSpawners)
            {
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveBuffer(spawner.GetBuffer());
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(spawner);
            }
        }

        public override void Shutdown()
        {
            base.Shutdown();
            if (mSoundEffect != null)
            {
                mSoundEffect.Stop();
                mSoundEffect.Dispose();
            }
        }

        protected override void  UpdateInternal(float elapsedFrames)
        {
            if (mNumPeriods == -1)
            {
                foreach (var spawner in mSpawners)
                {
                    spawner.SetEmissionScale(1.0f);
                }
            }
            else
            {
                // Worked cycle with period length 120, NumPeriods 3 and Period 1: periods run 0,
                // 1, 2, 0, each lasting 120 frames, and the spawners emit only during period 1.
                mPeriodTicks += elapsedFrames;
                int previousPeriod = mCurrentPeriod;
                // At most one period is advanced per update, and the leftover frames stay in
                // mPeriodTicks.
                if (mPeriodTicks >= mParticleObjectData.mPeriodLength)
                {
                    mPeriodTicks -= mParticleObjectData.mPeriodLength;
                    mCurrentPeriod = ++mCurrentPeriod % mNumPeriods;
                }
                if (mCurrentPeriod == mMyPeriod)
                {
                    foreach (var spawner in mSpawners)
                    {
                        spawner.SetEmissionScale(1.0f);
                    }
                    // Comparing with previousPeriod makes the one-shot sound fire only on the
                    // update where the period changes into this object's period, not on every
                    // frame of it.
                    if(previousPeriod!=mCurrentPeriod && mSoundEffect != null)
                    {
                        mSoundEffect.Play(mPosition);
                    }
                }
                else
                {
                    foreach (var spawner in mSpawners)
                    {
                        spawner.SetEmissionScale(0.0f);
                    }
                }
            }

            if (mWeapon != null)
            {
                // Damage is computed from the first spawner's buffer only, with a null first
                // argument and foe allegiance.
                mSpawners[0].GetBuffer().ComputeDamage(null, THAllegiance.FOE, mWeapon, mParticleObjectData.mDamageEndAge);
            }
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Draws nothing itself.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }
    }
}
