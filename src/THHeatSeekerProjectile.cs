/*
 * Projectile that turns toward the enemy its firer was targeting at launch, at a per-frame turn
 * rate taken from its weapon, and then leaves movement to the base projectile.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    // ------------------------------------------------
    // Declaration
    // ------------------------------------------------
    class THHeatSeekerProjectile : THProjectile
    {
        private THCharacter mTarget;
        private float mAngularVelocity;

        public THHeatSeekerProjectile(THWeapon weapon) : base(weapon)
        {

        }

        public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
        {
            base.Fire(character, allegiance, position, angle);

            // The target is captured once at launch. When it is null, the desired heading equals
            // the current one and the projectile flies straight.
            mTarget = character.GetTargetEnemy();
            mAngularVelocity = mWeapon.GetProjectileAngularVelocity();
        }

        public override void Update(float elapsedFrames)
        {
            if (mIsAlive)
            {
                // Compute desired heading
                Vector2 desiredHeading;
                Vector2 currentHeading = Vector2.Normalize(mVelocity);
                Vector2 currentNormal = THUtil.GetLeftHandNormal(currentHeading);

                if (mTarget != null)
                {
                    desiredHeading = Vector2.Normalize(mTarget.GetWorldCollisionBounds().mCenter - mPosition);
                }
                else
                {
                    desiredHeading = currentHeading;
                }

                // Figure out way to turn us towards our target
                if ((float)Math.Abs(Math.Acos(Vector2.Dot(currentHeading, desiredHeading))) >= mAngularVelocity)
                {
                    // Reached only when the angle between the current and desired headings is at
                    // least the turn rate.
                    float rad;
                    // The sign comes from which side of the left-hand normal the target lies:
                    // positive dot gives a negative rotation.
                    if (Vector2.Dot(currentNormal, desiredHeading) > 0)
                    {
                        rad = -(elapsedFrames * mAngularVelocity);
                    }
                    else
                    {
                        rad = (elapsedFrames * mAngularVelocity);
                    }

                    // Rotating the velocity keeps its speed. A rate of 0.05 over 2 elapsed frames
                    // turns it by 0.1 radians.
                    Matrix m = Matrix.CreateRotationZ(rad);
                    mVelocity = Vector2.Transform(mVelocity, m);
                }
            }

            base.Update(elapsedFrames);
        }
    }
}
