/*
 * Drives a continuous beam weapon built from two sprites, an end cap at the muzzle and a stretched
 * body beyond it, instead of spawning projectiles. Update watches for changes in canFire.
 * Switching on plays the fire sound and shows both sprites. Switching off starts a sixty-frame
 * taper in which the beam narrows in stepped jumps and is then hidden. On every update while the
 * beam is on or tapering, UpdateBeam scales, rotates and places the sprites, then applies
 * character and tile damage over their hit bounds. DrawFG renders the pair with an additive tinted
 * technique only during those same periods.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactoryAttribute(typeof(THNPCFatBeam))]
    class THNPCFatBeam : THWeapon
    {
        public THSprite mBeamEndCapSprite;
        public THSprite mBeamBodySprite;
        private const float COOLDOWN_DURATION = 60.0f;//frames
        /// <summary>
        /// Frames left in the post-fire taper. Zero means the beam is fully off; Update and DrawFG
        /// both check whether it is above zero.
        /// </summary>
        private float mTaperOffFrames = 0.0f;

        public static void AddToFactory()
        {
            // Registers the same Create delegate under two weapon names, so either name yields a
            // THNPCFatBeam built from whatever data the factory passes in.
            THWeaponFactory.AddDelegate("ElsenovaFatBeam", Create);
            THWeaponFactory.AddDelegate("RoborbBigLaser", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THNPCFatBeam(content, weaponData, spriteData, texture);
        }

        public THNPCFatBeam(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            // Both sprites share the weapon's sprite data and texture, start hidden and take the
            // projectile tint from the weapon data. They become visible only when Update sees
            // firing switch on.
            mBeamEndCapSprite = new THSprite(mSpriteData, mSpriteTexture);
            mBeamEndCapSprite.PlayAnimation("FatBeamEndCap", true);
            mBeamEndCapSprite.SetVisible(false);
            mBeamEndCapSprite.SetTint(this.mWeaponData.mProjectileTint);

            mBeamBodySprite = new THSprite(mSpriteData, mSpriteTexture);
            mBeamBodySprite.PlayAnimation("FatBeamBody", true);
            mBeamBodySprite.SetVisible(false);
            mBeamBodySprite.SetTint(this.mWeaponData.mProjectileTint);
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Left empty so calls through the base firing path spawn nothing; this weapon deals
            // damage only through UpdateBeam.
            return;
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            // Reacts only to edges. mIsFiring still holds last update's state here, so the sound
            // plays once per switch-on rather than every frame.
            if (canFire != mIsFiring)
            {
                mIsFiring = canFire;
                if (mIsFiring)
                {
                    DalviLin.mGame.mAudio.mFatBeamFireSound.Play();
                    mBeamBodySprite.SetVisible(true);
                    mBeamEndCapSprite.SetVisible(true);
                }
                else
                {
                    // Restarts the taper at its full length, even if an earlier taper was still
                    // running.
                    mTaperOffFrames = COOLDOWN_DURATION;
                }
            }

            if (mIsFiring) // while the weapon is on, keep the beam at full width
            {
                UpdateBeam(elapsedFrames, character, position, angle, GetWidth());
            }
            else
            {
                if (mTaperOffFrames > 0.0f)
                {
                    mTaperOffFrames -= elapsedFrames;

                    if (mTaperOffFrames <= 0.0f)
                    {
                        mTaperOffFrames = 0.0f;
                        mBeamBodySprite.SetVisible(false);
                        mBeamEndCapSprite.SetVisible(false);
                    }
                    else
                    {
                        // Example: 50 frames left gives 50/60 = 0.833, and 0.833 % 0.15 = 0.083,
                        // so the width factor snaps down to 0.75 and holds there until the next
                        // step, which produces the sputter. Once the factor is 0.15 or below it is
                        // left unsnapped and shrinks smoothly toward zero.
                        float lerp = mTaperOffFrames / COOLDOWN_DURATION;
                        
                        //sputter
                        if ( lerp > SPUTTER_INCREMENT )
                        {
                            float remainder = lerp % SPUTTER_INCREMENT;
                            lerp -= remainder;
                        }

                        UpdateBeam(elapsedFrames, character, position, angle, GetWidth()*lerp);
                    }
                }
            }

            return mIsFiring;
        }

        private const float SPUTTER_INCREMENT = 0.15f;

        internal void UpdateBeam(float elapsedFrames, THCharacter character, Vector2 position, float angle, float width)
        {
            // adjust beam length
            THFrameData frameData = mBeamBodySprite.GetCurrentFrame();
            float length = GetLength();
            // The body is scaled so its frame spans the full beam length in X and the requested
            // width in Y. The end cap reuses the Y scale but keeps its native X size.
            Vector2 scale = new Vector2(length / frameData.mUVWidth, width / frameData.mUVHeight);
            mBeamBodySprite.SetScale(scale);
            scale.X = 1.0f;
            mBeamEndCapSprite.SetScale(scale);

            // set angle
            mBeamEndCapSprite.SetAngle(angle);
            mBeamBodySprite.SetAngle(angle);

            //set endcap position
            mBeamEndCapSprite.SetPosition(position);

            //set body position
            //need to slightly offset because of corner rounding in middle
            frameData = mBeamEndCapSprite.GetCurrentFrame();
            // The body starts where the end cap ends, pulled back two units so their rounded
            // corners overlap. The offset is built along +X and then rotated by the beam angle.
            // Example: a cap 16 wide at angle 0 puts the body 14 units ahead of position.
            Vector2 offset = new Vector2(frameData.mUVWidth - 2, 0);
            Matrix rotationMatrix = Matrix.CreateRotationZ(angle);
            offset = Vector2.Transform(offset, rotationMatrix);
            mBeamBodySprite.SetPosition(position + offset);

            // update
            mBeamBodySprite.Update(elapsedFrames);
            mBeamEndCapSprite.Update(elapsedFrames);

            // do collisions
            ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), mBeamEndCapSprite.GetWorldHitBounds());
            // Hit bounds are read only after both sprites have been repositioned, scaled and
            // updated for this frame. Damage is applied once for the cap bounds and once for the
            // body bounds.
            ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), mBeamBodySprite.GetWorldHitBounds());

            // do tile damage
            DamageTilesInBounds(mBeamEndCapSprite.GetWorldHitBounds());
            DamageTilesInBounds(mBeamBodySprite.GetWorldHitBounds());
        }

        public override void DrawFG(SpriteBatch spriteBatch, THCamera camera)
        {
            // Nothing is drawn after the taper has run out, matching the point where Update hides
            // both sprites.
            if (mIsFiring || mTaperOffFrames > 0.0f)
            {
                Effect effect = DalviLin.mGame.GetSpriteEffect();
                effect.CurrentTechnique = effect.Techniques["TintedAdditiveTechnique"];

                // Opens its own batch with non-premultiplied blending and the tinted additive
                // technique, and closes it before returning.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect, null);

                mBeamEndCapSprite.Draw(spriteBatch);
                mBeamBodySprite.Draw(spriteBatch);

                spriteBatch.End();
            }
        }
    }
}
