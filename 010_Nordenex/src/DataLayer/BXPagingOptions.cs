/*
 * Holds a start row index and a row limit for paged data.
 */
namespace Nordenex.DataLayer
{
    public class BXPagingOptions
    {
        public int startRowIndex;
        public int maximumRows;

        public BXPagingOptions(int startRowIndex, int maximumRows)
        {
            this.startRowIndex = startRowIndex;
            this.maximumRows = maximumRows;
        }

        /// <summary>
        /// Clamps count to at least one: Top(-5) gives start 0 and one row.
        /// </summary>
        public static BXPagingOptions Top(int count)
        {
            return new BXPagingOptions(0, count > 0 ? count : 1);
        }
    }
}
