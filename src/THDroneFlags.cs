/*
 * Holds fixed float tuning values for running, jumping, falling, aiming, regeneration and the zip
 * and flight powers, as compile-time constants visible within the assembly.
 */
namespace WelveRex
{
    class THDroneFlags
    {
        internal const float RUN_SPEED = 2.0f;

        internal const float BASE_JUMP_TIME = 28.0f;
        internal const float BASE_JUMP_HEIGHT = 56.0f;
        internal const float LIRU_JUMP_HEIGHT = 104.0f;

        internal const float MAX_FALL_SPEED = 5.0f;
        internal const float JUMP_RELEASE_GRAVITY = 0.625f;
        internal const float LIRU_RELEASE_GRAVITY = 0.75f;

        internal const float AIMING_SMOOTH_FRAMES = 8.0f;

        /// <summary>
        /// Folds at compile time to 0.5, so sixty frames add thirty hit points.
        /// </summary>
        internal const float HP_REGEN_PER_FRAME = 1.0f / 2.0f;

        // Turbo Glitch Circle Powers
        internal const float ZIP_TURBO_SPEED_PER_LEVEL = 0.33f;
        /// <summary>
        /// The zip thresholds rise in order: vortex at 15, turbo speed from 30 to 60, strobe from
        /// 40 to 60, so strobing begins inside the turbo-speed span.
        /// </summary>
        internal const float ZIP_CHARGING_VORTEX_BEGIN = 15.0f;
        internal const float ZIP_TURBO_SPEED_BEGIN = 30.0f;
        internal const float ZIP_TURBO_SPEED_END = 60.0f;
        internal const float ZIP_STROBE_BEGIN = 40.0f;
        internal const float ZIP_STROBE_END = 60.0f;
        internal const float ZIP_STROBE_RATE_MIN = 0.0025f;
        internal const float ZIP_STROBE_RATE_MAX = 0.125f;
        internal const float ZIP_TURBO_DAMAGE_BEGIN = 40.0f;
        internal const float ZIP_TURBO_DAMAGE_FRAMES = 120.0f;
        internal const float ZIP_GRAVITY = 0.3f;
        internal const float TURBO_ZIP_GRAVITY = 0.2f;

        internal const float FLIGHT_FRAMES = 180.0f;
    }
}
