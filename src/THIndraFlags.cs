/*
 * Holds shared tuning constants for running, crawling, jumping, teleporting, overclock, shields
 * and trophy thresholds.
 */
namespace WelveRex
{
    class THIndraFlags
    {
		internal const float RUN_SPEED = 2f;
		internal const float CRAWL_SPEED = 0.67f;
		internal const float MINIMUM_Z = 64f; // 4 tiles
		/// <summary>
		/// Jump constants come in time and height pairs for the base, enhanced and nano jumps; the
		/// liru jump has only a height plus its own release gravity.
		/// </summary>
		internal const float BASE_JUMP_TIME = 24f;
		internal const float BASE_JUMP_HEIGHT = 40f;
		internal const float ENHANCED_JUMP_TIME = 28f;
		internal const float ENHANCED_JUMP_HEIGHT = 56f;
		internal const float NANO_JUMP_TIME = 32f;
		internal const float NANO_JUMP_HEIGHT = 72f;
		internal const float LIRU_JUMP_HEIGHT = 104f;
		internal const float JUMP_RELEASE_GRAVITY = 0.625f;
		internal const float LIRU_RELEASE_GRAVITY = 0.75f;
		
		internal const float AIMING_SMOOTH_FRAMES = 8f;
		internal const float WALL_TELEPORT_CHARGE_FRAMES = 60f; // one second
		internal const float WALL_TELEPORT_VISUAL_COOLDOWN_RATE = 4; // 15 frame flicker cycle
		internal const float AIR_TELEPORT_COOLDOWN_FRAMES = 35f;
		internal const float AIR_TELEPORT_VISUAL_COOLDOWN_FRAMES = 35;
		internal const float TELEPORT_VISUAL_UPDATE_INTERVAL = 1;
		/// <summary>
		/// The air teleport, overclock and wall teleport distances are 52, 68 and 16, so an
		/// overclock reaches 16 further than an air teleport.
		/// </summary>
		internal const float AIR_TELEPORT_DISTANCE = 52f;
		internal const float OVERCLOCK_DISTANCE = 68f;
		internal const float OVERCLOCK_INVINCIBILITY_TICKS = 25f;
		internal const float OVERCLOCK_DAMAGE_EXPANSION = 6f;
		internal const float OVERCLOCK_SPEED_MULTIPLIER = 2f;
		internal const float OVERCLOCK_GHOST_DAMAGE_END_AGE = 0.25f;
		internal const float STATIC_OFFSET_RANDOMIZE_FRAMES = 8f;
		internal const float WALL_TELEPORT_DISTANCE = 16f;
		
		internal const float GRAPPLE_CLIMB_SPEED = 1f;
		
		internal const float FORCE_SHIELD_FADE_TICKS = 30f;
		
		internal const float TROPHY_BOUNDLESS_HEIGHT = 300f;
		internal const float TROPHY_SPELUNKER_DISTANCE = 640f;
    }
}
