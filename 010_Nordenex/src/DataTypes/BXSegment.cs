/*
 * A serializable integer span with a start and a length, whose * operator and Intersect return the
 * overlap of two spans.
 */
using System;
namespace Nordenex.DataTypes
{
    [Serializable]
    public class BXSegment
    {
        public int Start;
        public int Length;

        public BXSegment()
        {
        }

        public BXSegment(int start, int length)
        {
            this.Start = start;
            this.Length = length;
        }

        /// <summary>
        /// The overlap runs from the later start to the earlier end: (2,5)*(4,10) gives start 4,
        /// end min(7,14)=7, length 3. Touching or disjoint spans give null.
        /// </summary>
        public static BXSegment operator *(BXSegment a, BXSegment b)
        {
            int maxStart = Math.Max(a.Start, b.Start);
            int minEnd = Math.Min(a.Start + a.Length, b.Start + b.Length);

            int length = minEnd - maxStart;

            if (length > 0)
            {
                BXSegment c = new BXSegment(maxStart, length);
                return c;
            }

            return null;
        }

        public BXSegment Intersect(BXSegment a)
        {
            return this * a;
        }
    }
}
