/*
 * Holds compile-time tuning constants for the hero and nothing else: damage invincibility and stun
 * lengths, aiming smoothing, breath and drowning values, stamina recovery, low-health warning
 * beeps, stair movement and fall-speed caps.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THHeroFlags
    {
        internal const float DAMAGE_INVINCIBILITY_TICKS = 75.0f;
        internal const float DAMAGE_STUN_FRAMES = 8.0f;
		internal const float AIMING_SMOOTH_FRAMES = 8.0f;
		internal const int MAX_BREATH_POINTS = 600;
        internal const float DROWNING_PERIOD = 60.0f;
        internal const int DROWNING_OXYGEN_RATE = 15;
        internal const int DROWNING_DAMAGE = 200;
        internal const float STAMINA_RECOVER_RATE = 1.0f;
        internal const float STAMINA_RECOVER_COOLDOWN = 60.0f;
        internal const float STAMINA_RESERVE_SLIVER = 0.1f;
        internal const float LOW_HEALTH_PERCENT = 0.2f;
        internal const int NUM_LOW_HEALTH_FADEOUT_BEEPS = 8;
        internal const float LOW_HEALTH_BEEP_MIN_VOLUME = 0.33f;
        internal const float STAIR_SPEED_BOOST = 1.10f;
        internal const float STAIR_BLEND_FRAMES = 6.0f;
        /// <summary>
        /// The int literal 4 is implicitly widened, so this float constant holds 4.0f like its
        /// neighbours.
        /// </summary>
        internal const float FALLING_GRACE_FRAMES = 4;
        internal const float MAX_FALL_SPEED = 5.0f;
        internal const float MAX_GROUND_POUND_SPEED = 6.0f;
    }
}
