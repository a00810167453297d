namespace MCSharp
{
    /// <summary>
    /// The state of a chord: one bit for waiting callers of its handler and one for each of its
    /// channels that holds messages. Changed in place.
    /// </summary>
    public struct BitMask
    {
        private int bits;

        public void set(int m)
        {
            bits |= m;
        }

        public void clear(int m)
        {
            bits &= ~m;
        }

        /// <summary>
        /// True when every bit of m is set.
        /// </summary>
        public bool match(int m)
        {
            return (bits & m) == m;
        }
    }
}
