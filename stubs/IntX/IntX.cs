// Stand-in for the Oyster.Math IntX big-integer library: the arithmetic is done by
// System.Numerics.BigInteger. Only the members that 015 PerfectNumbers uses.
using System.Numerics;

namespace Oyster.Math
{
    /// <summary>
    /// An integer of any size.
    /// </summary>
    public class IntX
    {
        private readonly BigInteger value;

        public IntX(int value)
        {
            this.value = value;
        }

        private IntX(BigInteger value)
        {
            this.value = value;
        }

        public static IntX operator *(IntX a, IntX b)
        {
            return new IntX(a.value * b.value);
        }

        public static IntX operator *(IntX a, int b)
        {
            return new IntX(a.value * b);
        }

        public static IntX operator -(IntX a, int b)
        {
            return new IntX(a.value - b);
        }

        public static IntX operator %(IntX a, IntX b)
        {
            return new IntX(a.value % b.value);
        }

        public static bool operator ==(IntX a, int b)
        {
            return a.value == b;
        }

        public static bool operator !=(IntX a, int b)
        {
            return a.value != b;
        }

        public static bool operator >(IntX a, int b)
        {
            return a.value > b;
        }

        public static bool operator <(IntX a, int b)
        {
            return a.value < b;
        }

        /// <summary>
        /// The value in base 10.
        /// </summary>
        public override string ToString()
        {
            return value.ToString();
        }
    }
}
