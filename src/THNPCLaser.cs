/*
 * Continuous beam weapon registered under seven keys and driven only by Update's canFire flag.
 * While canFire is true, the beam takes the weapon data's width, deals damage and grows its length
 * from the muzzle through a 0-to-1 lerp. While it is false, damage is off and the width shrinks to
 * zero. UpdateLaser turns this state into the THLaser's endpoints, width and impact display, and
 * DrawFG draws it only while it has width.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    // ------------------------------------------------------------------------------

    [THFactory(typeof(THNPCLaser))]
    class THNPCLaser : THWeapon
    {
        // ------------------------------------------------------------------------------

        public THLaser mLaser;

        // ------------------------------------------------------------------------------

        private const float ACCELERATION                = 0.05f;
        /// <summary>
        /// Width lost per frame once canFire drops; a width of 6 is gone after about 9 frames.
        /// </summary>
        private const float DEELERATION                 = 0.66f;
        private const float LASER_START_SCROLL_RATE     = 4.0f;
        private const float LASER_END_SCROLL_RATE       = 4.0f;
        private const float LASER_START_BASE_SCALE      = 1.0f;
        private const float LASER_END_BASE_SCALE        = 0.4f;
        private const float LASER_LERP_POWER            = 8.0f;

        // ------------------------------------------------------------------------------

        private float mLaserLerp            = 0.0f;
        /// <summary>
        /// Snaps to the data width while firing, shrinks when not, and is clamped at zero; zero
        /// hides the beam and skips drawing.
        /// </summary>
        private float mWidth;
        private Vector2 mMuzzlePos = Vector2.Zero;
        /// <summary>
        /// Once SetLength runs, GetLength returns mLength instead of the base value.
        /// </summary>
        private bool mOverrideLength        = false;
        private float mLength               = 0.0f;

        // ------------------------------------------------------------------------------

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("WalkerDroneArmoredLaser", Create);
            THWeaponFactory.AddDelegate("WalkerDroneHeavyLaser", Create);
            THWeaponFactory.AddDelegate("CorruptedSearcherDroneLaser", Create);
            THWeaponFactory.AddDelegate("BullDroneLaser", Create);
            THWeaponFactory.AddDelegate("LaserCutterLaser", Create);
            THWeaponFactory.AddDelegate("RoborbSmallLaser", Create);
            THWeaponFactory.AddDelegate("AmashilamaLaser", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THNPCLaser(content, weaponData, spriteData, texture);
        }

        public THNPCLaser(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) :
            base(content, weaponData, spriteData, texture)
        {
            mWidth = 0.0f;

            // The beam texture is loaded by name from the effects folder. The beam starts hidden,
            // with the projectile tint applied to both beam and impact.
            Texture2D t = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());
            mLaser = new THLaser(this, content, t, mWidth, spriteData, texture, GetImpactName());
            mLaser.SetVisible(false);
            Color c = new Color(weaponData.mProjectileTint);
            mLaser.SetColor(c);
            mLaser.SetImpactColor(c);
        }

        public override void Shutdown()
        {
            // The laser is shut down before the base weapon.
            mLaser.Shutdown();

            base.Shutdown();
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
        }

        internal void SetLength(float length)
        {
            mOverrideLength = true;
            mLength = length;
        }

        public override float GetLength()
        {
            if (mOverrideLength)
            {
                return mLength;
            }

            return base.GetLength();
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            // The beam starts at the unsmoothed position but is aimed with the smoothed angle.
            mMuzzlePos = position; 

            // Update width
            if (canFire)
            {
                // At 0.05 per frame the lerp reaches full length after 20 frames of firing.
                mLaserLerp += elapsedFrames * ACCELERATION;
                mWidth = mWeaponData.mWidth;
                mLaser.ToggleDamage(true);
            }
            else
            {
                mLaser.ToggleDamage(false);
                // Zeroing the lerp means a fading beam keeps its full length and only its width
                // shrinks.
                mLaserLerp = 0;
                mWidth -= elapsedFrames * DEELERATION;
            }

            mLaserLerp = MathHelper.Clamp(mLaserLerp, 0.0f, 1.0f);
            mWidth = Math.Max(mWidth, 0.0f);

            if (mWidth > 0.0f)
            {
                mLaser.SetVisible(true);
                UpdateLaser(elapsedFrames, mMuzzlePos, smoothedAngle, character);
            }
            else
            {
                mLaser.SetVisible(false);
            }

            // Returns true on every update, whether or not the beam is visible.
            return true;
        }

        internal void UpdateLaser(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
        {
            // Compute our rotation transform once
            Matrix m = Matrix.CreateRotationZ(muzzleAngle);

            float value = mLaserLerp;
            // Start and end scroll rates are both 4, so the rate is 4 at any lerp value.
            float scrollRate = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, value);
            float width = 0.01f;
            float length;

            // Length grows from 0.01 to GetLength with the lerp; at 0.5 with a length of 200 it is
            // about 100. At lerp 0, which is the fading case, the full length is used.
            if (mLaserLerp > 0.0f)
            {
                length = MathHelper.Lerp(width, GetLength(), mLaserLerp);
            }
            else
            {
                length = GetLength();
            }

            Vector2 laserAmount = Vector2.Zero;
            laserAmount.X += length;

            mLaser.SetStartPos(muzzlePos);
            // The end point is (length, 0) rotated by the muzzle angle and added to the muzzle.
            mLaser.SetEndPos(muzzlePos + Vector2.Transform(laserAmount, m));

            // The impact shows only while the lerp is above zero, so it disappears as the beam
            // fades.
            if (mLaserLerp <= 0.0f)
            {
                mLaser.ShowImpact(false);
            }
            else
            {
                mLaser.ShowImpact(true);
            }

            mLaser.SetScrollRate(scrollRate);
            mLaser.SetWidth(mWidth);

            mLaser.Update(elapsedFrames, character);
        }

        public override void DrawFG(SpriteBatch spriteBatch, THCamera camera)
        {
            // Skips drawing once the width has shrunk to zero.
            if (mWidth == 0)
            {
                return;
            }

            mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
        }
    }
}
