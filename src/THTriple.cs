/*
 * Immutable three-value struct with value equality, usable as a dictionary or set key.
 */
using System;

namespace WelveRex
{
    struct THTriple<T,U,W> : IEquatable<THTriple<T,U,W>>
	{

		private readonly T first;
		private readonly U second;
        private readonly W third;

        public THTriple(T first, U second, W third)
        {
			this.first = first;
			this.second = second;
            this.third = third;
		}

		public T First { get { return first; } }
		public U Second { get { return second; } }
        public W Third { get { return third; } }

		/// <summary>
		/// XORs the three component hashes, counting null as 0, so triples that Equals matches get
		/// equal hashes.
		/// </summary>
		public override int GetHashCode()
        {
			return (first == null   ? 0 : first.GetHashCode()) ^
                   (second == null  ? 0 : second.GetHashCode()) ^ 
                   (third == null   ? 0 : third.GetHashCode()) ;
		}

		/// <summary>
		/// Only a boxed triple with exactly the same type arguments can compare equal; components
		/// compare through object.Equals, so two nulls match.
		/// </summary>
		public override bool Equals(object obj)
        {
			if (obj == null || GetType() != obj.GetType())
            {
				return false;
			}
			return Equals((THTriple<T,U,W>)obj);
		}

		public bool Equals(THTriple<T,U,W> other)
        {
			return object.Equals(other.first, this.first) &&
                   object.Equals(other.second, this.second) &&
                   object.Equals(other.third, this.third);
		}

	}
}
