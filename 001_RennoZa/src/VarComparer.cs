using System;
using System.Collections.Generic;
using System.Linq;

namespace RennoZa
{
    // the service returns a list of variables we need to create an MDF; we want a unique list for header/detail value retrieval
    // use this object to compare variables from the service, leave out duplicates, and build a unique list
    public class VarComparer : IEqualityComparer<MellavexAppsServiceReference.reporterVar>
    {
        /// <summary>
        /// Variables with a colon past the first character match on the text before the first
        /// colon. Otherwise the whole strings must match, so one with a colon never equals one
        /// without. The C, T and A modifier values must also agree.
        /// </summary>
        public bool Equals(RennoZa.MellavexAppsServiceReference.reporterVar x, RennoZa.MellavexAppsServiceReference.reporterVar y)
        {
            if (x.variable.IndexOf(":") > 0 && y.variable.IndexOf(":") > 0)
            {
                if (x.variable.Substring(0, x.variable.IndexOf(":")) != y.variable.Substring(0, y.variable.IndexOf(":")))
                {
                    return false;
                }
            }
            else
            { 
                if (x.variable != y.variable) 
                {
                    return false;
                }
            }
            if (ProviderEnrollmentHelper.getModifierValues(x.variable, "C") != ProviderEnrollmentHelper.getModifierValues(y.variable, "C"))
            {
                return false;
            }
            if (ProviderEnrollmentHelper.getModifierValues(x.variable, "T") != ProviderEnrollmentHelper.getModifierValues(y.variable, "T"))
            {
                return false;
            }
            if (ProviderEnrollmentHelper.getModifierValues(x.variable, "A") != ProviderEnrollmentHelper.getModifierValues(y.variable, "A"))
            {
                return false;
            }
            return true;
        }//Equals

        /// <summary>
        /// A constant hash sends every item to Equals. A hash of the whole string would split
        /// variables that Equals treats as equal.
        /// </summary>
        public int GetHashCode(RennoZa.MellavexAppsServiceReference.reporterVar x)
        {
            return 0;
        }
    }//class VarComparer

}
