/*
 * Orders strings by the current culture's rules, so the sort order can change between cultures.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObteZo.Framework
{
    public class StringComparer : IComparer<string>
    {
        public int Compare(string xiS1, string xiS2)
        {
            return string.Compare(xiS1, xiS2, StringComparison.CurrentCulture);
        }
    };
}
