/*
 * Holds named constants for Trace's movement, jumping, teleporting, overclocking, grappling, force
 * shield and trophy distances. The class has no fields or methods besides these constants.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THTraceFlags
    {
        internal const float RUN_SPEED = 2.0f;

        internal const float CRAWL_SPEED = 0.67f;

        internal const float MINIMUM_Z = 64.0f;

        internal const float BASE_JUMP_TIME = 24.0f;

        /// <summary>
        /// The high jump is 104 against the base 72, which is 32 higher.
        /// </summary>
        internal const float BASE_JUMP_HEIGHT = 72.0f;
		
		internal const float HIGH_JUMP_HEIGHT = 104.0f;

        /// <summary>
        /// The high-jump value of 0.75 is larger than this base value of 0.625.
        /// </summary>
        internal const float JUMP_RELEASE_GRAVITY = 0.625f;
		
		//the higher the jump, the less releasing the button stops the jump, this counteracts it
		internal const float HIGH_JUMP_RELEASE_GRAVITY = 0.75f;

        internal const float AIMING_SMOOTH_FRAMES = 8.0f;

        internal const float WALL_TELEPORT_CHARGE_FRAMES = 60.0f;

        internal const float WALL_TELEPORT_VISUAL_COOLDOWN_RATE = 4.0f;
        
        /// <summary>
        /// The air teleport's cooldown and its visual cooldown have the same length, 35.
        /// </summary>
        internal const float AIR_TELEPORT_COOLDOWN_FRAMES = 35.0f;
        
        internal const float AIR_TELEPORT_VISUAL_COOLDOWN_FRAMES = 35.0f;

        internal const float TELEPORT_VISUAL_UPDATE_INTERVAL = 1.0f;

        internal const float AIR_TELEPORT_DISTANCE = 52.0f;
		
		internal const float OVERCLOCK_DISTANCE = 68.0f;
		
		internal const float OVERCLOCK_INVINCIBILITY_TICKS = 25.0f;
		
		internal const float OVERCLOCK_DAMAGE_EXPANSION = 6.0f;

        /// <summary>
        /// This is an overclock multiplier, like the distance, invincibility and damage-expansion
        /// values above.
        /// </summary>
        internal const float OVERCLOCK_SPEED_MULTIPLIER = 2.0f;

        internal const float OVERCLOCK_GHOST_DAMAGE_END_AGE = 0.25f;
        
        internal const float STATIC_OFFSET_RANDOMIZE_FRAMES = 8.0f;
        
        internal const float WALL_TELEPORT_DISTANCE = 16.0f;
        
        internal const float GRAPPLE_CLIMB_SPEED = 1.0f;
        
        internal const float FORCE_SHIELD_FADE_TICKS = 30.0f;

        internal const float TROPHY_BOUNDLESS_HEIGHT = 300.0f;

        internal const float TROPHY_SPELUNKER_DISTANCE = 640.0f;
    }
}
