/*
 * Sorts strings the way the Windows shell orders file names, comparing runs of digits by value so
 * "file2" comes before "file10".
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;


namespace MySystem
{
    public class MyFilenameComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(string x, string y);

        public int Compare(string x, string y)
        {
            //Use the StrCmpLogicalW, so as to get the desired string sort for 
            //letters and numbers.
            try
            {
                return StrCmpLogicalW(x, y);
            }
            catch
            {
                // If the native call cannot be made, the culture-sensitive string CompareTo is
                // used instead.
                return x.CompareTo(y);
            }
        }
    }
}
