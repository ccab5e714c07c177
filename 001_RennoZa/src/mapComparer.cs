/*
 * Treats two maps as equal when any one of three field matches holds, checked in order.
 */
using System.Collections.Generic;

namespace RennoZa
{
    public class mapComparer : IEqualityComparer<map>
    {
        public bool Equals(map x, map y)
        {
            if (y.dbfName != "" && y.colName != "" && x.dbfName == y.dbfName && x.colName == y.colName &&
                x.echoappsVal == y.echoappsVal)
            {
                return true;
            }
            else if (x.codeConvVal != "" && x.codeConvVal == y.codeConvVal)
            {
                return true;
            }
            else if (y.dbfName != "" && y.echoappsVal != "" && x.dbfName == y.dbfName && x.echoappsVal == y.echoappsVal)
            {
                return true;
            }

            return false;
        }//Equals

        /// <summary>
        /// Returning 0 for every map puts all maps in one hash bucket, so hashed collections call
        /// Equals on every pair.
        /// </summary>
        public int GetHashCode(map x)
        {
            // during equals, compare on what we want
            return 0;
        }//GetHashCode
    }//mapComparer
}
