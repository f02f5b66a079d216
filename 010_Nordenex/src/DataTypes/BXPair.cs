/*
 * A serializable, mutable pair of public fields; the copy constructor reads source.A and source.B,
 * so source must not be null.
 */
using System;

namespace Nordenex.DataTypes
{
    [Serializable]
    public class BXPair<T1, T2>
    {
        public T1 A;
        public T2 B;

        public BXPair()
        {
        }

        public BXPair(T1 a, T2 b)
        {
            A = a;
            B = b;
        }

        public BXPair(BXPair<T1, T2> source)
            : this(source.A, source.B)
        {
        }
    }
}
