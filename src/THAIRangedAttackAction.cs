/*
 * Ranged attack base. The static IsInRange asks whether a muzzle, with the NPC at a given position
 * and facing, could hit the current target. It checks the distance from the muzzle to the target's
 * last known center, the turret angle window widened by 5 degrees on each side, and line of sight
 * through the current tile maps. The instance override applies this to the NPC's current position
 * and the action's stored facing. The flying ranged subclass calls the static form for candidate
 * positions.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    // ============================================================================
    // ============================================================================
    internal class THAIRangedAttackAction : THAIAction {

        // ============================================================
        // ============================================================
        internal THAIRangedAttackAction( THAIActionData actionData , THAINPC npc , ContentManager content ) : base( actionData , npc , content ) {
        }

        // ============================================================
        // ============================================================
        internal static bool IsInRange( THAINPC npc , Vector2 position , Vector2 localMuzzlePos , float minRange , float maxRange , float minTurretAngle , float maxTurretAngle , THFacingDirs facing ) {
            THOpponentInfo enemy = npc.GetAIComponent().TargetEnemy;

            if ( enemy == null ) {
                return false;
            }

            // The local muzzle offset is mirrored in X when the tested facing differs from the
            // sprite's current one, so the offset matches the facing being tested.
            if ( facing != npc.GetSprite().GetFacing() ) {
                localMuzzlePos.X = -localMuzzlePos.X;
            }

            Vector2 worldMuzzlePos = position + localMuzzlePos;

            Vector2 enemyCenter = enemy.mLastKnownBounds.mCenter;

            Vector2 vectorToPlayer = enemyCenter - worldMuzzlePos;
            float distToPlayer = vectorToPlayer.Length();

            // determine whether the player should be seen as null range at this point, right away
            if ( distToPlayer < minRange ) {
                return false;
            }

            // determine whether the player is out of range based on how we've adjusted the turret locomotive.
            if ( distToPlayer > maxRange ) {
                return false;
            }

            vectorToPlayer = vectorToPlayer / distToPlayer;

            float angleToPlayer = THUtil.GetAngleFromVector( vectorToPlayer );

            float minWorldTurretAngle = MathHelper.ToRadians(minTurretAngle);
            float maxWorldTurretAngle = MathHelper.ToRadians( maxTurretAngle );

            // A 5 degree tolerance on each side. For example, turret angles of -30 to 10 degrees
            // are tested as -35 to 15.
            float angleEpsilonRadians = MathHelper.ToRadians( 5f );
            minWorldTurretAngle -= angleEpsilonRadians;
            maxWorldTurretAngle += angleEpsilonRadians;

            // A false result from the clamp means the direction lies outside the widened turret
            // window for this facing.
            if ( !THUtil.ClampAimingVector( vectorToPlayer , minWorldTurretAngle , maxWorldTurretAngle , facing , out vectorToPlayer ) ) {
                return false;
            }
           
            THCollidable targetBounds = enemy.mLastKnownBounds;
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            // Line of sight is cast from the muzzle out to maxRange against the current tile map
            // group; any returned value counts as a clear shot.
            if ( THAIComponent.HasLineOfSight( worldMuzzlePos , maxRange , tileMapGroup , targetBounds ).HasValue ) {
                return true;
            }

            return false;
        }


        // ============================================================
        // ============================================================
        internal override bool IsInRange() {
            // The window is widened by 4 on each side. For example, a range of 50–200 is tested as
            // 46–204, slightly looser than the 54–196 the flying search aims for.
            return IsInRange( mNPC , mNPC.GetPosition() , GetLocalMuzzlePos() , mMinRange - 4f , mMaxRange + 4f , mActionData.mMinTurretAngle , mActionData.mMaxTurretAngle , mFacing );
        }
    }
}
