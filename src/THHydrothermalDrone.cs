/*
 * Runs a drone that stays at its spawn point generating power and, once something has damaged it,
 * flees from that attacker while the attacker is alive, within FLEE_RADIUS and in line of sight.
 * Each update first works out a flee point and a threat flag from the attacker's position. A
 * three-state machine then uses them: IDLE generates power, FLEE moves away and counts down a
 * cooldown once the threat is gone, and RETURN steers back to the spawn point and goes idle on
 * arrival. MoveToPosition does the tile-collided movement for both flee and return.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THHydroThermalDrone))]
    internal class THHydroThermalDrone : THPowerCollectorDrone
    {
        #region Type Declarations

        enum THHydroThermalDroneState
        {
            IDLE,
            FLEE,
            RETURN,
        }

        #endregion

        private const float SPEED = 2f;

        private const float FLEE_RADIUS = 120f;

        private const float COOLDOWN_FRAMES = 120f;

        /// <summary>
        /// Frames left before a fleeing drone gives up and heads home. It is refilled to 120 on
        /// every update that still sees the threat, so it only runs down once the attacker is out
        /// of range or out of sight.
        /// </summary>
        private float mCooldownTicks;

        private THHydroThermalDroneState mState;

        /// <summary>
        /// Spawn point captured in the constructor; RETURN steers back here.
        /// </summary>
        private Vector2 mOriginalPosition;

        /// <summary>
        /// Last attacker that did positive damage. The flee check also requires it to be alive, so
        /// a dead attacker stops triggering flight.
        /// </summary>
        private THCharacter mFleeCharacter;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THHydroThermalDrone", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THHydroThermalDrone(content, npcData, position, mapObject);
        }

        public THHydroThermalDrone(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position)
        {
            this.EnterIdle();
            this.mOriginalPosition = position;
        }

        protected override THPowerCell CreatePowerCell(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            return (THPowerCell)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, "UnderwaterPowerCell", this.mSprite.GetAttachmentPoint("PowerCell"), false, false);
        }

        /// <summary>
        /// Records the attacker before the base class handles the hit, and only for weapons with
        /// positive damage, so zero-damage hits don't make the drone flee.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            if (weapon.GetDamage() > 0)
            {
                this.mFleeCharacter = attacker;
            }
            return base.TakeDamage(weapon, attacker, ref collisionResults);
        }

        private void EnterIdle()
        {
            this.mSprite.PlayAnimation("Idle", true);
            this.mVelocity = Vector2.Zero;
            this.mState = THHydroThermalDroneState.IDLE;
        }

        private void EnterFlee()
        {
            this.mVelocity = Vector2.Zero;
            this.mState = THHydroThermalDroneState.FLEE;
            // Flee plays the sprite at a time stretch of 0.5. EnterReturn restores 1, and
            // EnterIdle leaves the stretch unchanged.
            this.mSprite.SetTimeStretch(0.5f);
            this.mCooldownTicks = 120f;
        }

        private void EnterReturn()
        {
            this.mVelocity = Vector2.Zero;
            this.mState = THHydroThermalDroneState.RETURN;
            this.mSprite.SetTimeStretch(1f);
        }

        /// <summary>
        /// Steps toward targetPosition at 2 units per frame through tile collision. It returns true
        /// without moving once the target is within one step, that is 2 × elapsedFrames; e.g. at
        /// elapsedFrames 1, a target 1.5 away counts as reached. Only the position is taken from
        /// the collision result.
        /// </summary>
        internal bool MoveToPosition(Vector2 targetPosition, float elapsedFrames)
        {
            Vector2 vector = targetPosition - this.mPosition;
            float num = vector.Length();
            if (num <= 2f * elapsedFrames)
            {
                return true;
            }
            Vector2 value = vector / num;
            this.mVelocity = value * 2f;
            RectangleF rect = this.GetLocalCollisionBounds().CreateBoundingRect();
            THCollisionResults tHCollisionResults;
            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, rect, this.mVelocity, elapsedFrames, false, true, out tHCollisionResults);
            this.mPosition = tHCollisionResults.mNewPosition;
            return false;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (this.mIsAlive && !this.mPaused)
            {
                // While damage stun lasts, only knockback runs; the state machine and the cooldown
                // are frozen.
                if (this.mDamageStunFrames > 0f)
                {
                    this.UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    // Defaults to the current position, so when no flee is needed, MoveToPosition
                    // in FLEE reaches it at once and the drone holds still.
                    Vector2 vector = this.mPosition;
                    THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                    bool flag = false;
                    if (this.mFleeCharacter != null && this.mFleeCharacter.IsAlive())
                    {
                        Vector2 vector2 = this.mFleeCharacter.GetWorldHurtBounds().GetCenter() - this.mPosition;
                        float num = vector2.Length();
                        if (num < FLEE_RADIUS)
                        {
                            Vector2 vector3 = -vector2 / num;
                            if (THAIComponent.HasLineOfSight(this.mPosition, FLEE_RADIUS, currentTileMapGroup, this.mFleeCharacter.GetWorldCollisionBounds()) != null)
                            {
                                // The flee point is 121 units from the drone, directly away from
                                // the attacker's hurt-bounds centre, one unit past FLEE_RADIUS.
                                vector = this.mPosition + vector3 * 121f;
                                flag = true;
                                this.mCooldownTicks = COOLDOWN_FRAMES;
                            }
                        }
                    }
                    switch (this.mState)
                    {
                        case THHydroThermalDroneState.IDLE:
                            this.GeneratePower(elapsedFrames);
                            if (flag)
                            {
                                this.EnterFlee();
                                break;
                            }
                            break;
                        // The cooldown drains only on updates without a threat; e.g. with
                        // elapsedFrames 1, 120 threat-free updates pass before the drone turns
                        // back.
                        case THHydroThermalDroneState.FLEE:
                            if (!flag)
                            {
                                this.mCooldownTicks -= elapsedFrames;
                                if (this.mCooldownTicks <= 0f)
                                {
                                    this.mCooldownTicks = 0f;
                                    this.EnterReturn();
                                }
                            }
                            this.MoveToPosition(vector, elapsedFrames);
                            break;
                        // A renewed threat during the trip home switches straight back to flee,
                        // which refills the cooldown.
                        case THHydroThermalDroneState.RETURN:
                            if (flag)
                            {
                                this.EnterFlee();
                                break;
                            }
                            if (this.MoveToPosition(this.mOriginalPosition, elapsedFrames))
                            {
                                this.EnterIdle();
                            }
                            break;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
