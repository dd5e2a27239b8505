/*
 * Compare walks both strings with separate indexes, so a digit run of one length can match a run
 * of another, comparing each digit run as a number and any other character case-insensitively.
 */
using System.Collections.Generic;

/// Compares strings the way people read them: runs of digits by their value, everything
/// else letter by letter without regard to case.
internal sealed class NaturalOrder : IComparer<string>
{
    public int Compare(string a, string b)
    {
        int i = 0;
        int j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int startA = i;
                int startB = j;
                while (i < a.Length && char.IsDigit(a[i]))
                    i++;
                while (j < b.Length && char.IsDigit(b[j]))
                    j++;
                // Leading zeros are dropped, so "007" and "7" count as equal and the loop moves
                // on; comparing as text avoids any overflow on long runs.
                string numberA = a.Substring(startA, i - startA).TrimStart('0');
                string numberB = b.Substring(startB, j - startB).TrimStart('0');
                // A longer run is the larger number, so "12" beats "9".
                if (numberA.Length != numberB.Length)
                    return numberA.Length.CompareTo(numberB.Length);
                int byDigits = string.CompareOrdinal(numberA, numberB);
                if (byDigits != 0)
                    return byDigits;
            }
            else
            {
                int byChar = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (byChar != 0)
                    return byChar;
                i++;
                j++;
            }
        }
        // When one side runs out, the shorter remainder sorts first: "pet" before "pet2".
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
