/*
 * Provides an extension that returns the single element of a sequence, throwing FormatException
 * when it holds none or more than one.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrateVex.Core.Helper
{
    public static class Util
    {
        public static T ExistOrThrow<T>(this IEnumerable<T> list, string itemTypeSearched, string itemNameSearched)
        {
            // Count() is called twice and may enumerate the sequence each time.
            if (list.Count() == 0)
            {
                // A null or empty name gives the shorter "is empty" message.
                if(string.IsNullOrEmpty(itemNameSearched))
                {
                    throw new System.FormatException(itemTypeSearched + " is empty");
                }
                throw new System.FormatException("No " + itemTypeSearched + " found with name '" + itemNameSearched + "'");
            }
            if (list.Count() > 1)
            {
                throw new System.FormatException(itemTypeSearched + " '" + itemNameSearched + "' is not unique ; please fix in EvnoVo");
            }
            // Reached only when exactly one element exists.
            return list.First();
        }
    }
}
