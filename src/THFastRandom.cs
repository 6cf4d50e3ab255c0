using System;

namespace WelveRex
{
    /// <summary>
    /// Small, fast pseudo-random generator (Marsaglia xorshift, 128 bits of state). The same seed
    /// always gives the same sequence, which rooms, spawners and drop tables rely on.
    /// </summary>
    class THFastRandom
    {
        #region Private Members

        private const double INT_TO_UNIT = 1.0 / ((double)int.MaxValue + 1.0);
        private const uint Y_SEED = 842502087;
        private const uint Z_SEED = 3579807591;
        private const uint W_SEED = 273326509;

        private uint mX;
        private uint mY;
        private uint mZ;
        private uint mW;

        #endregion

        #region Construction

        /// <summary>
        /// Seeds from the system tick count, so the sequence differs from run to run.
        /// </summary>
        public THFastRandom()
            : this(Environment.TickCount)
        {
        }

        public THFastRandom(int seed)
        {
            Reinitialise(seed);
        }

        /// <summary>
        /// Restarts the sequence as if newly made with this seed.
        /// </summary>
        public void Reinitialise(int seed)
        {
            mX = (uint)seed;
            mY = Y_SEED;
            mZ = Z_SEED;
            mW = W_SEED;
        }

        #endregion

        #region Generation

        private uint NextUInt()
        {
            uint t = mX ^ (mX << 11);
            mX = mY;
            mY = mZ;
            mZ = mW;
            mW = (mW ^ (mW >> 19)) ^ (t ^ (t >> 8));
            return mW;
        }

        /// <summary>
        /// A value from 0 to int.MaxValue - 1.
        /// </summary>
        public int Next()
        {
            uint value = NextUInt() & 0x7FFFFFFF;
            if (value == 0x7FFFFFFF)
            {
                return Next();
            }
            return (int)value;
        }

        /// <summary>
        /// A value from 0 to maxValue - 1 (0 when maxValue is 0).
        /// </summary>
        public int Next(int maxValue)
        {
            return (int)((NextUInt() & 0x7FFFFFFF) * INT_TO_UNIT * maxValue);
        }

        /// <summary>
        /// A value from minValue to maxValue - 1 (minValue when they are equal).
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            long range = (long)maxValue - minValue;
            return minValue + (int)((NextUInt() & 0x7FFFFFFF) * INT_TO_UNIT * range);
        }

        /// <summary>
        /// A value from 0.0 up to but not including 1.0.
        /// </summary>
        public double NextDouble()
        {
            return (NextUInt() & 0x7FFFFFFF) * INT_TO_UNIT;
        }

        /// <summary>
        /// A value from 0.0 up to but not including 1.0.
        /// </summary>
        public float NextFloat()
        {
            return (float)NextDouble();
        }

        /// <summary>
        /// A value from min up to max.
        /// </summary>
        public float NextFloat(float min, float max)
        {
            return min + (max - min) * (float)NextDouble();
        }

        /// <summary>
        /// Fills the whole buffer with random bytes.
        /// </summary>
        public void NextBytes(byte[] buffer)
        {
            int i = 0;
            while (i < buffer.Length)
            {
                uint value = NextUInt();
                for (int b = 0; b < 4 && i < buffer.Length; b++, i++)
                {
                    buffer[i] = (byte)value;
                    value >>= 8;
                }
            }
        }

        #endregion
    }
}
