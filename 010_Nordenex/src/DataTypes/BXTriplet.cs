/*
 * A serializable, mutable triple with value equality over its three fields.
 */
using System;
namespace Nordenex.DataTypes
{
    [Serializable]
    public class BXTriplet<T1, T2, T3> : IEquatable<BXTriplet<T1, T2, T3>>
    {
        public T1 A;
        public T2 B;
        public T3 C;

        public BXTriplet()
        {
        }

        public BXTriplet(T1 a, T2 b, T3 c)
        {
            A = a;
            B = b;
            C = c;
        }

        #region IEquatable<BXTriplet<T1,T2,T3>> Members

        /// <summary>
        /// Compares field by field: two nulls match, a null field never matches a non-null one, and
        /// otherwise the field's own Equals decides. A null other gives false.
        /// </summary>
        public bool Equals(BXTriplet<T1, T2, T3> other)
        {
            if (other == null)
                return false;

            return ((A == null && other.A == null) || (A != null && A.Equals(other.A))) &&
                ((B == null && other.B == null) || (B != null && B.Equals(other.B))) &&
                ((C == null && other.C == null) || (C != null && C.Equals(other.C)));
        }

        #endregion
    }
}
