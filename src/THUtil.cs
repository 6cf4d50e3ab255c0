/*
 * Static math and conversion helpers for a 2D game built on Microsoft.Xna.Framework types. They
 * cover angle and vector conversion with aim clamping, tile and pixel rectangles at 16 pixels per
 * tile, float comparison with a tolerance, rounding to an increment, range wrapping, time
 * formatting at 60 frames per second, URI-based path conversion and hex colour parsing.
 * ClampAimingVector builds on GetVectorFromAngle, GetAngleFromVector and the two normal helpers.
 * The other methods stand alone and share only the two constants.
 */
using System;
using Microsoft.Xna.Framework;
using System.Linq;
using System.IO;

namespace WelveRex
{
	internal class THUtil
	{
		/// <summary>
		/// Default tolerance used by the IsEqualFloat and IsEqualVector2 overloads that take no
		/// explicit precision.
		/// </summary>
		internal const float mEpsilon = 0.001f;
		/// <summary>
		/// Multiplier for degrees, e.g. 90 * DEGREES_TO_RADIANS gives π/2.
		/// </summary>
		internal const float DEGREES_TO_RADIANS = MathHelper.Pi / 180f;

		/// <summary>
		/// minNormal points out of the arc past min and maxNormal past max, so a positive dot
		/// product means the input lies beyond that limit. The closer limit is tested first, and
		/// the result is then that limit's unit vector with false. Example: limits -45° and 45°,
		/// facing right, input (0,1) at 90°: deltaMax 45° beats deltaMin 135°, the dot with
		/// maxNormal (-0.707, 0.707) is 0.707, so max is returned.
		/// </summary>
		internal static bool ClampAimingVector(Vector2 inVector, float minAngle, float maxAngle, THFacingDirs facing, out Vector2 outVector)
		{
		    Vector2 min = THUtil.GetVectorFromAngle(minAngle);
		    Vector2 max = THUtil.GetVectorFromAngle(maxAngle);
		    
		    // Mirroring flips the order of the limits, so they are swapped to keep min on the
		    // decreasing-angle side of the arc.
		    if (facing == THFacingDirs.Left)
		    {
		        Vector2 swapMin = new Vector2(-min.X, min.Y);
		        Vector2 swapMax = new Vector2(-max.X, max.Y);
		        
		        min = swapMax;
		        max = swapMin;
		    }
		    
		    Vector2 minNormal =  THUtil.GetLeftHandNormal(min);
		    Vector2 maxNormal =  THUtil.GetRightHandNormal(max);
		    
		    float inputAngle = THUtil.GetAngleFromVector(inVector);
		    
		    // WrapAngle keeps each difference in [-π, π], so closeness is measured correctly
		    // across the ±π seam.
		    float deltaMin = Math.Abs(MathHelper.WrapAngle(inputAngle - THUtil.GetAngleFromVector(min)));
		    float deltaMax = Math.Abs(MathHelper.WrapAngle(inputAngle - THUtil.GetAngleFromVector(max)));
		    
		    if (deltaMin < deltaMax)
		    {
		        if (Vector2.Dot(inVector, minNormal) > 0.0f)
		        {
		            outVector = min;
		            return false;
		        }
		        else if (Vector2.Dot(inVector, maxNormal) > 0.0f)
		        {
		            outVector = max;
		            return false;   
		        }
		    }
		    else
		    {
		        if (Vector2.Dot(inVector, maxNormal) > 0.0f)
		        {
		            outVector = max;
		            return false;   
		        }
		        else if (Vector2.Dot(inVector, minNormal) > 0.0f)
		        {
		            outVector = min;
		            return false;
		        }
		    }
		    
		    outVector = inVector;
		    return true;
		}
		
		/// <summary>
		/// Negates X through a unit vector, so the result is in Atan2's range: 30° becomes 150° and
		/// 0 becomes π.
		/// </summary>
		internal static float FlipAngleHorizontally(float angle)
		{
		    Vector2 dir = GetVectorFromAngle(angle);
		    
		    dir.X = -dir.X;
		    angle = GetAngleFromVector(dir);
		    
		    return angle;
		}

        /// <summary>
        /// Max is applied last, so if min exceeds max the result is min.
        /// </summary>
        internal static int ClampTile(int value, int min, int max)
        {
            value = Math.Min(value, max);
            value = Math.Max(value, min);

            return value;
        }
        
        /// <summary>
        /// Integer division truncates toward zero, so partial tiles are dropped: width 20 becomes 1
        /// tile.
        /// </summary>
        internal static Rectangle PixelBoundsToTileBounds(Rectangle bounds)
        {
            bounds.X /= 16;
            bounds.Y /= 16;
            bounds.Width /= 16;
            bounds.Height /= 16;
            
            return bounds;
        }
        
        /// <summary>
        /// Exact inverse of PixelBoundsToTileBounds only when the pixel values were multiples of
        /// 16.
        /// </summary>
        internal static Rectangle TileBoundsToPixelBounds(Rectangle bounds)
        {
            bounds.X *= 16;
            bounds.Y *= 16;
            bounds.Width *= 16;
            bounds.Height *= 16;
            
            return bounds;
        }
		
		internal static float DegreesToRadians(float angle)
		{
			return (MathHelper.Pi * angle / 180.0f);
		}
		
		internal static float RadiansToDegrees(float radians)
		{
			return (radians * (180.0f / MathHelper.Pi));
		}
		
		internal static bool IsEqualFloat(float valueA, float valueB)
		{
		    return IsEqualFloat(valueA, valueB, mEpsilon);
		}
		
		internal static bool IsEqualVector2(Vector2 valueA, Vector2 valueB)
		{
		    return IsEqualFloat(valueA.X, valueB.X, mEpsilon) && IsEqualFloat(valueA.Y, valueB.Y, mEpsilon);
		}

		internal static bool IsEqualVector2(Vector2 valueA, Vector2 valueB, float epsilon)
		{
		    return IsEqualFloat(valueA.X, valueB.X, epsilon) && IsEqualFloat(valueA.Y, valueB.Y, epsilon);
		}
		
		internal static bool IsEqualVector2(Vector2 valueA, Vector2 valueB, Vector2 epsilon)
		{
		    return IsEqualFloat(valueA.X, valueB.X, epsilon.X) && IsEqualFloat(valueA.Y, valueB.Y, epsilon.Y);
		}
		
		/// <summary>
		/// Strict less-than, so a difference exactly equal to precision counts as unequal.
		/// </summary>
		internal static bool IsEqualFloat(float valueA, float valueB, float precision)
		{
		    if (Math.Abs(valueA - valueB) < precision)
		    {
		        return true;
		    }
		    
		    return false;
		}
		
		/// <summary>
		/// Assumes 60 frames per second. Example: 223450 frames gives 3724 seconds with 10 frames
		/// left, which is 1 hour, 2 minutes and 4 seconds: "01:02:04", or "01:02:04:10" with
		/// displayFrames.
		/// </summary>
		internal static string FramesToString(long totalFrames, bool displayFrames = false)
		{
		    long totalSeconds = totalFrames / 60;
		
            int frames = (int)(totalFrames % 60);

            int seconds = (int)(totalSeconds % 60);
            long totalMinutes = totalSeconds / 60;
            
            int minutes = (int)(totalMinutes % 60);
            int hours = (int)(totalMinutes / 60);
            
            string time;
            if (displayFrames)
            {
                time = hours.ToString("D2") + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2") + ":" + frames.ToString("D2");
            }
            else
            {
                time = hours.ToString("D2") + ":" + minutes.ToString("D2") + ":" + seconds.ToString("D2");
            }
            
            return time;
		}

        /// <summary>
        /// Snaps specified value with the specified increment. Assumes value is positive.
        /// </summary>
		internal static int SnapValue( int value, int increment )
		{
		    // Integer division drops the remainder, e.g. 37 with increment 16 gives 32. An
		    // increment of zero throws DivideByZeroException.
		    return (value / increment) * increment;
		}
		
		/// <summary>
		/// Rounds to the nearest increment with halves going up: 7.3 with increment 2 has remainder
		/// 1.3, drops to 6, and since 1.3 ≥ 1 returns 8.
		/// </summary>
		internal static float Round( float value, float increment )
		{
		    float remainder = value % increment;

            value -= remainder;
            
            if( remainder >= increment * 0.5f )
            {
                value += increment;
            }
            
            return value;
		}
		
		internal static float RoundBetter( float value, float increment )
		{
		    // Adding 0.5 before Floor makes halves round toward positive infinity, e.g. 7 with
		    // increment 2 gives floor(4.0) * 2 = 8.
		    return (float)Math.Floor( value / increment + 0.5 ) * increment;
		}
		
		/// <summary>
		/// Drops the remainder and adds one increment: 7.3 with increment 2 gives 6 + 2 = 8.
		/// </summary>
		internal static float Ceil( float value, float increment )
		{
		    float remainder = value % increment;
		    
		    value -= remainder;
		    value += increment;
		    
		    return value;
		}
		
		internal static void Swap<T>( ref T lhs, ref T rhs )
		{
		    T tmp = lhs;
		    
		    lhs = rhs;
		    rhs = tmp;
		}
		
		/// <summary>
		/// Targets the half-open range [min, max). With 0 and 360, 370 gives mod 10 and returns 10.
		/// -30 gives mod -30 and returns 360 - 30 = 330, because C# % keeps the dividend's sign.
		/// </summary>
		internal static float Wrap( float val, float min, float max )
		{
		    if( val < min || val >= max )
		    {
		        float range = max - min;
		        float mod = ( val - min ) % range;
		            
		        if( val < min )
		        {
		            return ( max - System.Math.Abs( mod ) );
		        }
		            
		        return ( min + mod );
		    }
		    
		    return val;
		}
		
		internal static string AbsoluteToRelative(string base_path, string abs_path)
		{
		    Uri absolutePath = new Uri(abs_path, UriKind.Absolute); 
		    // The trailing slash makes MakeRelativeUri treat the base as a folder rather than
		    // dropping its last segment. Both inputs must be absolute, or Uri throws
		    // UriFormatException.
		    Uri basePath = new Uri(base_path + "/", UriKind.Absolute); 
		    
		    // Unescaping turns sequences like %20 back into characters before forward slashes
		    // become the platform separator.
		    return (Uri.UnescapeDataString(basePath.MakeRelativeUri(absolutePath).ToString()).Replace('/', Path.DirectorySeparatorChar));
		}

		internal static string RelativeToAbsolute(string basePath, string rel_path)
		{
		    // Without the trailing slash, resolving would replace the base's last segment instead
		    // of descending into it.
		    Uri baseUri = new Uri(basePath + "/", UriKind.Absolute);
		    Uri rel_pathUri = new Uri(rel_path, UriKind.Relative);

		    Uri finalUri = new Uri(baseUri, rel_path);
		    
		    // LocalPath gives the unescaped file-system form of the combined URI.
		    return finalUri.LocalPath;
		}
		
		internal static Vector2 GetVectorFromAngle(float angle)
		{
		    return new Vector2((float)Math.Cos(angle),(float)Math.Sin(angle));
		}
		
		internal static float GetAngleFromVector(Vector2 vector)
		{
		    return (float)Math.Atan2(vector.Y, vector.X);
		}
		
		/// <summary>
		/// Facing right, up is -90° and down is 90°. Facing left mirrors these into 135°–270°, and
		/// D stays 90°. NONE matches H, and any other value falls through to 0.
		/// </summary>
		internal static float GetAngleFromAimingAndFacing(THAimingDirs aimingDir, THFacingDirs facingDir)
		{
		    if (facingDir == THFacingDirs.Left)
		    {
		        switch (aimingDir)
		        {
		            case THAimingDirs.NONE:
		            case THAimingDirs.H:
		                return MathHelper.ToRadians(180.0f);
		                
		            case THAimingDirs.UH:
		                return MathHelper.ToRadians(225.0f);
		                
		            case THAimingDirs.U:
		                return MathHelper.ToRadians(270.0f);
		                
		            case THAimingDirs.DH:
		                return MathHelper.ToRadians(135.0f);
		                
		            case THAimingDirs.D:
		                return MathHelper.ToRadians(90.0f);
		        }
		    }
		    else
		    {
		        switch (aimingDir)
		        {
		            case THAimingDirs.NONE:
		            case THAimingDirs.H:
		                return 0.0f;
		                
		            case THAimingDirs.UH:
		                return MathHelper.ToRadians(-45.0f);
		                
		            case THAimingDirs.U:
		                return MathHelper.ToRadians(-90.0f);
		                
		            case THAimingDirs.DH:
		                return MathHelper.ToRadians(45.0f);
		                
		            case THAimingDirs.D:
		                return MathHelper.ToRadians(90.0f);
		        }
		    }
		    
		    return 0.0f;
		}
		
		/// <summary>
		/// Rotates the vector 90° toward decreasing Atan2 angle: (1,0) becomes (0,-1).
		/// </summary>
		internal static Vector2 GetLeftHandNormal(Vector2 vector)
		{
		    return new Vector2(vector.Y, -vector.X);
		}
		
		/// <summary>
		/// Rotates 90° toward increasing Atan2 angle: (1,0) becomes (0,1).
		/// </summary>
		internal static Vector2 GetRightHandNormal(Vector2 vector)
		{
		    return new Vector2(-vector.Y, vector.X);
		}

        internal static Color HTMLToColor(string htmlString)
        {

            // Drops the first character, the leading '#'. An empty string throws
            // ArgumentOutOfRangeException.
            htmlString = htmlString.Substring(1);

            uint hexValue;
            // The parse result is ignored, so an invalid string leaves hexValue at 0, giving
            // transparent black.
            uint.TryParse(htmlString, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out hexValue);

            // Bytes are read as AARRGGBB, so a six-digit string yields alpha 0.
            byte alpha = (byte)(hexValue >> 24);
            byte red = (byte)(hexValue >> 16);
            byte green = (byte)(hexValue >> 8);
            byte blue = (byte)hexValue;

            return new Color(red, green, blue, alpha);
        }
        
        /// <summary>
        /// Returns the name unchanged.
        /// </summary>
        internal static string PlatformPath(string name)
        {
            return name;
        }
	}
}
