using System;
using System.Collections;
using System.Collections.Generic;


namespace Routing
{
    /// <summary>
    /// Keeps char arrays sorted in comparer order so lookups can binary search. Intern returns the
    /// stored instance, so equal strings share one array.
    /// </summary>
    internal class CharArrayTable
    {
        char[][] entries;
        int count;

        int totalLength = 0;
        private const int GrowStep = 10000;

        CharArrayTable.CharArrayComparer comparer;

        /// <summary>
        /// Longer arrays sort first; equal lengths compare ordinally, e.g. "012" &lt; "12" and
        /// "001" &lt; "002". This must stay identical to CharArrayComparer, because AddRange and
        /// Merge drop duplicates using this method on data sorted or searched with the comparer.
        /// </summary>
        private int CompareChars(char[] char1, char[] char2)
        {
            if (char1.Length == char2.Length)
            {
                for (int i = 0; i < char1.Length; i++)
                {
                    if (char1[i] < char2[i])
                        return -1;//"001"< "002"
                    if (char1[i] > char2[i])
                        return 1;//"002"> "001"
                }
                return 0;
            }
            //char1.Length != char2.Length
            if (char1.Length >= char2.Length)
                return -1;//"012" < "12"
            return 1;//"12" > "012"
        }

        public CharArrayTable()
        {
            this.entries = new char[CharArrayTable.GrowStep][];
            this.count = 0;
            this.comparer = new CharArrayTable.CharArrayComparer();
        }

        /// <summary>
        /// Strings are taken in the given order without sorting, so callers must pass them already
        /// in comparer order for lookups to work.
        /// </summary>
        public CharArrayTable(string[] ss)
        {
            this.entries = new char[ss.Length][];
            this.count = ss.Length;
            for (int i = 0; i < ss.Length; i++)
            {
                this.entries[i] = ss[i].ToCharArray();
                this.totalLength += ss[i].Length;
            }
            this.comparer = new CharArrayTable.CharArrayComparer();
        }

        /// <summary>
        /// The array is adopted without copying, with no spare slots, and str is trusted as the
        /// total length.
        /// </summary>
        public CharArrayTable(char[][] cs, int str)
        {
            this.entries = cs;
            this.count = cs.Length;
            this.comparer = new CharArrayTable.CharArrayComparer();
            this.totalLength = str;
        }

        /// <summary>
        /// After Clear every method except Count and TotalLength throws until the table is rebuilt.
        /// </summary>
        public void Clear()
        {
            this.count = 0;
            this.comparer = null;
            this.entries = null;
        }

        public char[] Intern(char[] ch)
        {
            int index = Array.BinarySearch<char[]>(this.entries, 0, this.count, ch, this.comparer);
            if (index < 0)
            {
                index = ~index;
                // count is bumped before the capacity check so there is room for the shifted tail.
                // With 5 entries and insertion index 2, count becomes 6 and the 3 entries at 2..4
                // move to 3..5.
                if (++this.count >= this.entries.Length)
                    Array.Resize<char[]>(ref this.entries, this.entries.Length + CharArrayTable.GrowStep);
                Array.Copy(this.entries, index, this.entries, index + 1, this.count - index - 1);
                this.entries[index] = ch;
                this.totalLength += ch.Length;
                return ch;
            }
            return this.entries[index];
        }

        public char[] Intern(string st)
        {
            return this.Intern(st.ToCharArray());
        }

        /// <summary>
        /// chars is the number of arrays taken from chs, not a character count; null entries are
        /// skipped. Array.Sort is unstable, so which of two equal arrays survives deduplication is
        /// undefined, and an interned instance can be replaced.
        /// </summary>
        public void AddRange(char[][] chs, int chars)
        {
            if (chs == null || chs.Length == 0 || chars == 0)
                return;

            // Grows by chars, which may exceed what is needed once nulls are skipped.
            if (this.count + chars >= this.entries.Length)
                Array.Resize<char[]>(ref this.entries, this.entries.Length + chars);

            for (int i = 0; i < chars; i++)
                if (chs[i] != null)
                    this.entries[this.count++] = chs[i];

            Array.Sort<char[]>(this.entries, 0, this.count, this.comparer);
            int index = 0;
            this.totalLength = 0;
            for (int i = 0; i < this.count; i++)
            {
                if (i != 0 && CompareChars(entries[i], entries[i - 1]) == 0)
                    continue;

                this.entries[index++] = this.entries[i];
                this.totalLength += this.entries[i].Length;
            }
            this.count = index;
        }

        /// <summary>
        /// Both tables must be in comparer order. On ties this table's array is kept, and the
        /// result reserves GrowStep spare slots for later Intern calls. list is left unchanged.
        /// </summary>
        public void Merge(CharArrayTable list)
        {
            if (list == null || list.count == 0)
                return;

            char[][] res = new char[list.count + this.count + CharArrayTable.GrowStep][];
            int indexThis = 0, indexList = 0, index = 0, chars = 0;
            while (indexThis < this.count || indexList < list.count)
            {
                char[] temp = null;
                if (indexThis < this.count && indexList < list.count)
                {
                    int resultCompare = CompareChars(this.entries[indexThis], list.entries[indexList]);
                    if (resultCompare < 0)
                        temp = this.entries[indexThis++];
                    else if (resultCompare > 0)
                        temp = list.entries[indexList++];
                    else
                        temp = this.entries[indexThis++];
                }
                else if (indexThis < this.count)
                    temp = this.entries[indexThis++];
                else if (indexList < list.count)
                    temp = list.entries[indexList++];

                if (index != 0 && (CompareChars(res[index - 1], temp) == 0))
                    continue;
                res[index++] = temp;
                chars += temp.Length;
            }
            this.entries = res;
            this.totalLength = chars;
            this.count = index;
        }

        public int Count() { return count; }

        /// <summary>
        /// Returns the internal array itself, including unused slots past Count.
        /// </summary>
        public char[][] GetEntries()
        {
            return entries;
        }

        public int TotalLength() { return totalLength; }

        public int IndexOf(string st)
        {
            return this.IndexOf(st.ToCharArray());
        }

        public int IndexOf(char[] ch)
        {
            // A miss returns -1 rather than the insertion point that BinarySearch encodes.
            int index = Array.BinarySearch<char[]>(this.entries, 0, this.count, ch, this.comparer);
            return index < 0 ? -1 : index;
        }

        public char[] Find(char[] ch)
        {
            int index = Array.BinarySearch<char[]>(this.entries, 0, this.count, ch, this.comparer);
            return index < 0 ? null : entries[index];
        }

        public string GetString(int index)
        {
            return new string(this.entries[index]);
        }

        public char[] this[int index]
        {
            get { return this.entries[index]; }
        }

        private class CharArrayComparer : IComparer<char[]>
        {
            public int Compare(char[] char1, char[] char2)
            {
                if (char1.Length == char2.Length)
                {
                    for (int i = 0; i < char1.Length; i++)
                    {
                        if (char1[i] < char2[i])
                            return -1;//"001"< "002"
                        if (char1[i] > char2[i])
                            return 1;//"002"> "001"
                    }
                    return 0;
                }
                //char1.Length != char2.Length
                if (char1.Length >= char2.Length)
                    return -1;//"012" < "12"
                return 1;//"12" > "012"
            }
        }
    }
}
