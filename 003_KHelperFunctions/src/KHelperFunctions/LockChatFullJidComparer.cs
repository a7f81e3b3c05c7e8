/*
 * Orders LockChatJid values by their full string form, using ordinal comparison, so differences in
 * case count.
 */
using System.Collections.Generic;

namespace KHelperFunctions
{
    public sealed class LockChatFullJidComparer : IComparer<LockChatJid>
    {
        /// <summary>
		/// Compare Jids.
		/// </summary>
		/// <param name="x">object</param>
		/// <param name="y">object</param>
		/// <returns>-1 if smaller, 0 if equal, 1 if greater</returns>
		public int Compare(LockChatJid x, LockChatJid y)
        {
            // Two nulls compare equal, and a null sorts before any non-null value.
            if (x != null)
            {
                if (y != null)
                {
                    if (x.ToString() == y.ToString())
                    {
                        return 0;
                    }
                    else
                    {
                        // CompareOrdinal can return any negative or positive number, not only -1
                        // or 1.
                        return string.CompareOrdinal(x.ToString(), y.ToString());
                    }
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (y == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
        }
    }
}
