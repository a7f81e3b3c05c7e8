using System.Collections.Generic;

namespace KHelperFunctions
{
    /// <summary>
    /// Orders addresses by their Bare form only, so two addresses that differ only beyond the bare
    /// part compare equal. A null sorts before any non-null value.
    /// </summary>
    public sealed class LockChatBareJidComparer : IComparer<LockChatJid>
    {
        public int Compare(LockChatJid x, LockChatJid y)      
        {
            if(null != x && null != y)
            {
                if (x.Bare == y.Bare) return 0;
                // Ordinal comparison, so case and culture are not ignored.
                return string.CompareOrdinal(x.Bare, y.Bare);                
            }
            else if (null == x)
            {
                if (null == y) return 0; // X is null and Y is null
                return -1;               // X is null but Y is not
            }

            // Only reached when x is null-free and y is null.
            return 1;
        }       
    }
}
