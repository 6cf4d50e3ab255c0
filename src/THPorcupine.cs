/*
 * Implements a porcupine that idles until its target enemy is within 128 units, then stays for
 * good in an attract state that steers toward the target. Movement is resolved against the tile
 * map: a wall hit turns its speed onto the other axis, and touching the target knocks it away at
 * bounce speed. On death it starts a damaging explosion with the weapon fetched on room entry.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex {
    [THFactory(typeof(THPorcupine))]
    class THPorcupine : THNPC {

        private const float MAX_SPEED = 2f;

        private const float ACCELERATION = 0.075f;

        private const float AGGRO_RANGE = 128f;

        private const float BOUNCE_SPEED = 3f;

        private THWeapon mDeathWeapon;

        private THPorcupine.THPorcupineState mState;

        private enum THPorcupineState {
            IDLE,
            ATTRACT
        }

        public static void AddToFactory() {
            // Registers Create under the name Porcupine; Create ignores the map object and flip
            // arguments.
            THNPCFactory.AddDelegate("Porcupine", new THNPCCreationDelegate(THPorcupine.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV) {
            return new THPorcupine(content, npcData, position);
        }

        public THPorcupine(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            this.mSprite.PlayAnimation("PorcupineIdle", true);
            this.mPosition = position;
            this.mSprite.SetPosition(this.mPosition);
            this.mState = THPorcupine.THPorcupineState.IDLE;
        }

        public override void OnRoomEnter(THRoom room) {
            base.OnRoomEnter(room);
            // Fetched again on every room entry, so Die uses the weapon from the latest entry.
            this.mDeathWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("PorcupineBomb");
        }

        public override void Glitch(THGlitchType glitchType) {
            base.Glitch(glitchType);
        }

        public override void Die() {
            base.Die();
            // The explosion is credited to this porcupine with no allegiance, and damage is
            // switched on only if an explosion was actually started.
            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion("PorcupineExplosion", this.mPosition, this.mDeathWeapon, this, THAllegiance.NONE);
            if (explosion != null) {
                explosion.SetCausesDamage(true);
            }
        }

        protected override void UpdateInternal(float elapsedFrames) {
            if (this.mIsAlive && !this.mPaused) {
                THCharacter target = this.GetTargetEnemy();
                Vector2 toTarget = target.GetPosition() - this.mPosition;
                // Aggro needs the porcupine to be unstunned and the target closer than
                // AGGRO_RANGE. Nothing in this class returns it to IDLE.
                if (this.mState == THPorcupine.THPorcupineState.IDLE && this.mDamageStunFrames == 0f && toTarget.Length() < 128f) {
                    this.mState = THPorcupine.THPorcupineState.ATTRACT;
                }
                if (this.mState == THPorcupine.THPorcupineState.ATTRACT) {
                    THCollisionResults collisionResults;
                    if (toTarget != Vector2.Zero) {
                        Vector2 direction = toTarget;
                        direction.Normalize();
                        float speedCap;
                        if (this.mVelocity != Vector2.Zero) {
                            // The cap never drops below MAX_SPEED but keeps any higher current
                            // speed, such as the 3 left by a bounce, so steering can bend that
                            // speed without adding to it.
                            speedCap = MathHelper.Max(2f, this.mVelocity.Length());
                        } else {
                            speedCap = 2f;
                        }
                        // Example: at (2, 0) with the target straight along +Y and elapsedFrames
                        // 1, steering adds (0, 0.075). The length becomes about 2.0014 and is cut
                        // back to the cap of 2, so the heading turns while the speed stays at 2.
                        Vector2 steering = direction * 0.075f * elapsedFrames;
                        this.mVelocity += steering;
                        float speed = MathHelper.Min(speedCap, this.mVelocity.Length());
                        if (speed != 0f) {
                            this.mVelocity = Vector2.Normalize(this.mVelocity) * speed;
                        }
                    } else {
                        this.mVelocity = Vector2.Zero;
                    }
                    if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, this.GetLocalCollisionBounds().CreateBoundingRect(), this.mVelocity, elapsedFrames, false, out collisionResults)) {
                        // On a side hit the pre-collision speed moves entirely onto Y, keeping Y's
                        // sign. If Y was exactly 0, Math.Sign gives 0 and the porcupine stops.
                        if ((collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != THCollisionDirs.None) {
                            float speed = this.mVelocity.Length();
                            this.mVelocity.X = 0f;
                            this.mVelocity.Y = (float)Math.Sign(this.mVelocity.Y) * speed;
                        } else if ((collisionResults.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != THCollisionDirs.None) {
                            float speed = this.mVelocity.Length();
                            this.mVelocity.Y = 0f;
                            this.mVelocity.X = (float)Math.Sign(this.mVelocity.X) * speed;
                        }
                    } else {
                        float maxDepth = 0f;
                        // Checked only when no tile was hit. Overlapping the target sets a
                        // BOUNCE_SPEED velocity along the collision normal, or straight back along
                        // the current heading when the normal is zero.
                        if (this.GetWorldCollisionBounds().ComputeDeepestCollision(target.GetWorldCollisionBounds(), ref maxDepth, ref collisionResults)) {
                            if (collisionResults.mNormal != Vector2.Zero) {
                                this.mVelocity = collisionResults.mNormal * 3f;
                            } else if (this.mVelocity != Vector2.Zero) {
                                this.mVelocity = -Vector2.Normalize(this.mVelocity) * 3f;
                            }
                        }
                    }
                    // Position comes from the collision results in both branches, so a velocity
                    // set by a bounce only moves the porcupine from the next update.
                    this.mPosition = collisionResults.mNewPosition;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
