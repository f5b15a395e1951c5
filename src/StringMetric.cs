using System;

// Levenshtein distance
// based on the pseudocode of wikipedia:
// https://en.wikipedia.org/wiki/Levenshtein_distance#Computing_Levenshtein_distance
public static class StringMetric
{
    /// <summary>
    /// Counts the single-character inserts, deletes and substitutions that turn one string into the
    /// other: "kitten" to "sitting" is 3. Null counts as empty.
    /// </summary>
    public static int LevenshteinDistance(string stringA, string stringB)
    {
        // Handle special cases
        if (String.IsNullOrEmpty(stringA))
        {
            if (String.IsNullOrEmpty(stringB))
            {
                return 0;
            }
            return stringB.Length;
        }
        if (String.IsNullOrEmpty(stringB))
        {
            return stringA.Length;
        }
        // We always want stringA to be smaller
        if(stringA.Length > stringB.Length)
        {
            // swap
            string tmp = stringB;
            stringB = stringA;
            stringA = tmp;
        }
        // After the swap, each row is as wide as the longer string and the outer loop runs over
        // the shorter one. The answer ends up in row n & 1, so with n = 3 it is in row 1.
        int m = stringB.Length;
        int n = stringA.Length;
        // Instead of a 'height x length' matrix, we can reduce memory consumption down to
        // '2 x length' because we only ever two rows: the current one, and the previous one.
        // See wikipedia link above.
        int[,] v = new int[2, m + 1];
        int cost = 0;

        // Initalize first row by doing compairing an empty string with the initial characters in 'a'
        for (int i = 1; i <= m; i++)
        {
            // v[0, 0] stays 0 from array initialisation, which is the distance between two empty
            // prefixes.
            v[0, i] = i;
        }
        // index of the current row
        int idxCurrentRow = 0;
        // iterate over 'a'. Make sure to add '1' to all the idices since we're initalized the first row
        for (int i = 1; i <= n; i++)
        {
            // switch current row
            // reads:
            // 1 if index is odd or
            // 0 if index is even
            idxCurrentRow = i & 0x01;
            // initalize first column by doing compairing an empty string with the initial characters in 'b'
            v[idxCurrentRow, 0] = i;
            // the other row (index + 1) modulo 2
            int idxPreviousRowModulo2 = (idxCurrentRow + 1) & 0x01;
            // iterate over 'b'
            for (int j = 1; j <= m; j++)
            {
                cost = (stringB[j - 1] == stringA[i - 1]) ? 0 : 1;
                v[idxCurrentRow, j] = Math.Min(Math.Min(
                        v[idxPreviousRowModulo2, j] + 1, // prev row, current column + cost
                        v[idxCurrentRow, j - 1] + 1),    // current row, previous column + cost
                        v[idxPreviousRowModulo2, j - 1] + cost);
            }
        }
        // after iteration, we compaired the full length of stringA to the full lenght of stringB
        // This will give you the result exactly in v[idxCurrentRow, m]
        return v[idxCurrentRow, m];
    }
}
