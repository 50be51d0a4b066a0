/*
 * Turns a dotted version string into its first two parts as numbers, e.g. "14.2.1" gives {14, 2}
 * and "13" gives {13, 0}; a blank string gives an empty array.
 */
using System;
using System.Linq;

namespace Gandalf
{
    public static class VersionNumberExtensions
    {
        public static int[] ToVersionNumbers(this string versionNumber)
        {
            if (string.IsNullOrWhiteSpace(versionNumber)) return new int[0];

            var splitted = versionNumber.Split('.');
            var cordovaVersion = Convert.ToInt16(splitted.ElementAtOrDefault(0));
            var cordovaBuildVersion = Convert.ToInt16(splitted.ElementAtOrDefault(1));

            return new int[]{ cordovaVersion, cordovaBuildVersion };
        }

    }
}
