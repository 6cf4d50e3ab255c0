/*
 * Fires a short-lived web: two damaging cables spread from the muzzle and grow to the weapon's
 * length while swinging together, with twelve non-damaging strands stretched between them.
 * THWebSlicer forwards Fire and Update to a single THSlicerWeb, which owns the two THSlicerCable
 * objects and the strand lasers. Each web update moves the cables first and then places every
 * strand between matching points along them, so cables must be updated before strands within a
 * frame. The web stays active for MAX_AGE frames after firing, and the weapon reports firing only
 * while it does.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THWebSlicer : THWeapon
    {
        /// <summary>
        /// Cables and strands use scroll rates of opposite sign.
        /// </summary>
        const float CABLE_SCROLL_RATE = -4f;
        const float STRAND_SCROLL_RATE = 6;

        /// <summary>
        /// Number of frames a web lasts, which is also how many frames a cable takes to reach full
        /// length.
        /// </summary>
        const float MAX_AGE = 15f;

        /// <summary>
        /// Mirrors the web's active state after each Fire and Update.
        /// </summary>
        public bool mIsActive;
        float mWidth;

        THSlicerWeb mWeb;
        
        public THWebSlicer(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            :
            base(content, weaponData, spriteData, texture)
        {
            // Width comes from the weapon data and is shared by the cables and the strands.
            mWidth = GetWidth();
            mWeb = new THSlicerWeb(this, content, mWidth, spriteData, texture);
        }

        public override void Shutdown()
        {
            mWeb.Shutdown();
            base.Shutdown();
        }
        
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            base.Fire(character, muzzleName, allegiance, angle);   

            // The web starts at the muzzle attachment point, but later updates use the position
            // passed to Update.
            var muzzlePos = character.GetSprite().GetAttachmentPoint(muzzleName);
            mWeb.Fire(muzzlePos, angle, character);

            mIsActive = mWeb.IsActive();
        }
        
        public override bool RequiresUpdate()
        {
            // Updates happen only while the weapon is equipped, so an active web is not advanced
            // once it is unequipped.
            return IsEquipped();
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
        	base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            // An inactive web is not advanced, and mIsActive turns false on the update where the
            // web expires.
            if (mIsActive)
            {
                mWeb.Update(elapsedFrames, position, angle, character);
                mIsActive = mWeb.IsActive();
            }

            mIsFiring = mIsActive;
            return mIsActive;
        }
        
        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
            mWeb.Draw(spriteBatch, camera);
        }

        /// <summary>
        /// One edge of the web: a damaging laser from the muzzle with a head sprite at its tip.
        /// </summary>
        class THSlicerCable
        {
            THWeapon mWeapon;
            THSprite mSprite;
            THLaser mLaser;
            float mLength;
            float mAge;

            public THSlicerCable(THWeapon weapon, ContentManager content, float width, THSpriteData spriteData, Texture2D spriteTexture)
            {
                mWeapon = weapon;
                var laserTexture = content.Load<Texture2D>("Art/Textures/Effects/WebSlicer1");
                mLaser = new THLaser(weapon, content, laserTexture, width, null, null, null);
                mLaser.SetVisible(false);
                mLaser.ShowImpact(false);
                // Cables are the damaging part of the web; the strands call ToggleDamage(false).
                mLaser.ToggleDamage(true);
                mLaser.SetScrollRate(CABLE_SCROLL_RATE);
                mLaser.EnableCollision(false);
                mLaser.SetRenderType(THRenderType.Alpha);
                
                mSprite = new THSprite(spriteData, spriteTexture);
                mSprite.PlayAnimation("WebSlicerHead", true);
                mSprite.SetTint(new Color(243, 255, 77));
                mSprite.SetVisible(false);
            }

            internal void Shutdown()
            {
                mLaser.Shutdown();
            }

            internal void SetVisible(bool onoff)
            {
                mLaser.SetVisible(onoff);
                mSprite.SetVisible(onoff);
            }

            /// <summary>
            /// Restarts growth from zero length; the laser endpoints are set only on the next
            /// Update.
            /// </summary>
            internal void Fire(Vector2 muzzlePos, float muzzleAngle, THCharacter character)
            {
                mLength = 0;
                mSprite.SetPosition(muzzlePos);
                mSprite.SetAngle(muzzleAngle);
                mAge = 0;
            }

            public Vector2 GetStartPos()
            {
                return mLaser.GetStartPos();
            }

            public Vector2 GetEndPos()
            {
                return mLaser.GetEndPos();
            }

            public float GetLength()
            {
                return mLaser.GetLength();
            }

            public Vector2 GetDirection()
            {
                return mLaser.GetDirection();
            }

            
            /// <summary>
            /// Grows with age: length is the weapon length times mAge / MAX_AGE, capped at full
            /// length. After 5 one-frame updates the cable is a third of the weapon's length.
            /// </summary>
            internal void Update(float elapsedFrames, Vector2 muzzlePos, float angle, THCharacter character)
            {
                var age = mAge;
                mAge += elapsedFrames;
                if (mAge >= MAX_AGE)
                {
                    mAge = MAX_AGE;
                }
                var alpha = mAge / MAX_AGE;

                mLength = mWeapon.GetLength() * alpha;
                // The direction comes from the angle the web passes in, which changes each frame
                // as the cables close.
                var offset = THUtil.GetVectorFromAngle(angle);
                var endPos = muzzlePos + offset * mLength;
                mLaser.SetStartPos(muzzlePos);
                mLaser.SetEndPos(endPos);
                mLaser.Update(elapsedFrames, character);

                mSprite.SetAngle(angle);
                mSprite.SetPosition(endPos);
                mSprite.Update(elapsedFrames);
            }
            
            /// <summary>
            /// Draws the laser, then draws the head sprite in its own additive batch with the
            /// tinted technique and restores the default technique afterward. The caller must not
            /// have the sprite batch open, since Begin cannot be nested.
            /// </summary>
            internal void Draw(SpriteBatch spriteBatch, THCamera camera)
            {
                mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);

                DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["TintedAdditiveTechnique"];
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp,
                                        DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect());

                mSprite.Draw(spriteBatch);
                spriteBatch.End();
                DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["DefaultTechnique"];
            }
        }

        /// <summary>
        /// The two cables and twelve strands that make up one shot.
        /// </summary>
        class THSlicerWeb
        {
            THWeapon mWeapon;
            THSlicerCable[] mCables = new THSlicerCable[2];
            /// <summary>
            /// Sized to match NUM_STRANDS, which Update uses to space the strands.
            /// </summary>
            THLaser[] mLasers = new THLaser[12];
            const int NUM_STRANDS = 12;
            const float MAX_SPREAD_ANGLE = 90 * THUtil.DEGREES_TO_RADIANS;
            bool mActive;
            /// <summary>
            /// Counts down from MAX_AGE, while the cables' own ages count up from zero.
            /// </summary>
            float mAge;

            public THSlicerWeb(THWeapon weapon, ContentManager content, float width, THSpriteData spriteData, Texture2D spriteTexture)
            {
                mWeapon = weapon;
                var laserTexture = content.Load<Texture2D>("Art/Textures/Effects/WebSlicer2");

                for (var i = 0; i < mCables.Length; i++)
                {
                    mCables[i] = new THSlicerCable(weapon, content, width, spriteData, spriteTexture);
                }

                for (var i = 0; i < mLasers.Length; i++)
                {
                    mLasers[i] = new THLaser(weapon, content, laserTexture, width, null, null, null);
                    mLasers[i].SetVisible(false);
                    mLasers[i].ShowImpact(false);
                    mLasers[i].ToggleDamage(false);
                    mLasers[i].SetScrollRate(STRAND_SCROLL_RATE);
                    mLasers[i].EnableCollision(false);
                    mLasers[i].SetRenderType(THRenderType.Alpha);
                }
            }

            internal void Shutdown()
            {
                for (var i = 0; i < mCables.Length; i++)
                {
                    mCables[i].Shutdown();
                }

                for (var i = 0; i < mLasers.Length; i++)
                {
                    mLasers[i].Shutdown();
                }
            }

            /// <summary>
            /// Cables start 45 degrees either side of the aim angle, which is half of
            /// MAX_SPREAD_ANGLE.
            /// </summary>
            internal void Fire(Vector2 position, float angle, THCharacter character)
            {
                mActive = true;
                mAge = MAX_AGE;

                mCables[0].Fire(position, angle - 45 * THUtil.DEGREES_TO_RADIANS, character);
                mCables[1].Fire(position, angle + 45 * THUtil.DEGREES_TO_RADIANS, character);

                SetVisible(true);
            }

            public bool IsActive()
            {
                return mActive;
            }

            internal void SetVisible(bool onoff)
            {
                for (var i = 0; i < mCables.Length; i++)
                {
                    mCables[i].SetVisible(onoff);
                }

                for (var i = 0; i < mLasers.Length; i++)
                {
                    mLasers[i].SetVisible(onoff);
                }
            }

            internal void Update(float elapsedFrames, Vector2 position, float angle, THCharacter character)
            {
                if (!mActive)
                {
                    return;
                }
                mAge -= elapsedFrames;

                // At zero the web becomes inactive without hiding its lasers; Draw skips an
                // inactive web.
                if (mAge <= 0)
                {
                    mAge = 0;
                    mActive = false;
                    return;
                }

                // alpha falls from 1 to 0, closing each cable's offset from 45 degrees toward the
                // aim angle as the cables lengthen. Example: after 5 one-frame updates alpha is
                // 10/15, so each cable sits 30 degrees off the aim angle at a third of full
                // length.
                var alpha = mAge / MAX_AGE;
                var spread = Math.Min(alpha * 2, 1.0f);

                mCables[0].Update(elapsedFrames, position, angle - alpha * MAX_SPREAD_ANGLE * 0.5f, character);
                mCables[1].Update(elapsedFrames, position, angle + alpha * MAX_SPREAD_ANGLE * 0.5f, character);
              
                // Strands sit at fractions 1/13 through 12/13 along each cable, so none touches
                // the muzzle or the cable tips.
                var interp = 1 / (float)(NUM_STRANDS + 1);
                var t = interp;

                for (var i = 0; i < mLasers.Length; i++)
                {
                    // Each strand joins the points at the same fraction along both cables, read
                    // after the cables were updated this frame.
                    var start = mCables[0].GetStartPos() + mCables[0].GetDirection() * (mCables[0].GetLength() * t);
                    var end = mCables[1].GetStartPos() + mCables[1].GetDirection() * (mCables[1].GetLength() * t);

                    mLasers[i].SetStartPos(start);
                    mLasers[i].SetEndPos(end);
                    mLasers[i].Update(elapsedFrames, character);
                    t += interp;
                }

                
            }
            
            /// <summary>
            /// Cables are drawn before strands, so the strands appear on top.
            /// </summary>
            internal void Draw(SpriteBatch spriteBatch, THCamera camera)
            {
                if (!mActive)
                {
                    return;
                }    
                for (var i = 0; i < mCables.Length; i++)
                {
                    mCables[i].Draw(spriteBatch, camera);
                }
                for (var i = 0; i < mLasers.Length; i++)
                {
                    mLasers[i].Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
                }
            }
        }
    }
}
