/*
 * A serializable, mutable holder for four values in public fields A to D, set by the constructor
 * or directly.
 */
using System;

namespace Nordenex.DataTypes
{
    [Serializable]
    public class BXQuad<T1, T2, T3, T4>
    {
        public T1 A;
        public T2 B;
        public T3 C;
        public T4 D;

        public BXQuad()
        {
        }

        public BXQuad(T1 a, T2 b, T3 c, T4 d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }
    }
}
