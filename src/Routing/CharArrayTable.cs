/*
 * Keeps a sorted, duplicate-free table of char arrays, so equal texts can share one array instance
 * and be found by binary search. CharArrayComparer sets the order: longer arrays sort before
 * shorter ones, and arrays of equal length compare by character code. Intern inserts one array at
 * its sorted place, AddRange appends many and then sorts and deduplicates, and Merge combines two
 * sorted tables. All three keep totalLength as the sum of the stored lengths, and lookups rely on
 * the first count slots being in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace Routing
{
    internal class CharArrayTable
    {
        /// <summary>
        /// The backing store is usually longer than count. Slots at count and beyond hold null or
        /// arrays left over from earlier compaction, so only the first Count() slots are
        /// meaningful. GetEntries returns this array as it is.
        /// </summary>
        char[][] entries;
        int count;

        int totalLength = 0;
        private const int GrowStep = 10000;

        CharArrayTable.CharArrayComparer comparer;

        /// <summary>
        /// Same ordering as CharArrayComparer. AddRange and Merge use it to find equal neighbours.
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
        /// Binary searches assume the strings already come in comparer order, because they are
        /// stored as given and not sorted. No spare slots are kept, so the first Intern resizes the
        /// array.
        /// </summary>
        public CharArrayTable(string[] strings)
        {
            this.entries = new char[strings.Length][];
            this.count = strings.Length;
            for (int i = 0; i < strings.Length; i++)
            {
                this.entries[i] = strings[i].ToCharArray();
                this.totalLength += strings[i].Length;
            }
            this.comparer = new CharArrayTable.CharArrayComparer();
        }

        /// <summary>
        /// The array is adopted without copying, with no spare slots, and totalLength is trusted as
        /// the total length.
        /// </summary>
        public CharArrayTable(char[][] arrays, int totalLength)
        {
            this.entries = arrays;
            this.count = arrays.Length;
            this.comparer = new CharArrayTable.CharArrayComparer();
            this.totalLength = totalLength;
        }

        /// <summary>
        /// Drops the arrays and the comparer so they can be collected. Afterwards Count is zero,
        /// and Intern and the lookups cannot be used on this instance.
        /// </summary>
        public void Clear()
        {
            this.count = 0;
            this.comparer = null;
            this.entries = null;
        }

        /// <summary>
        /// Returns the stored array equal to chars if there is one; otherwise stores chars itself
        /// and returns it.
        /// </summary>
        public char[] Intern(char[] chars)
        {
            int index = Array.BinarySearch<char[]>(this.entries, 0, this.count, chars, this.comparer);
            if (index < 0)
            {
                // ~index is the insertion point. count is raised first, then the tail moves up one
                // slot: with count 3 and index 1, count becomes 4 and entries 1 and 2 move to
                // slots 2 and 3. Resizing when count reaches the length keeps a free slot after
                // every insert.
                index = ~index;
                if (++this.count >= this.entries.Length)
                    Array.Resize<char[]>(ref this.entries, this.entries.Length + CharArrayTable.GrowStep);
                Array.Copy(this.entries, index, this.entries, index + 1, this.count - index - 1);
                this.entries[index] = chars;
                this.totalLength += chars.Length;
                return chars;
            }
            return this.entries[index];
        }

        public char[] Intern(string text)
        {
            return this.Intern(text.ToCharArray());
        }

        /// <summary>
        /// arrayCount is the number of arrays taken from arrays, not a character count; null
        /// entries are skipped. Array.Sort is unstable, so which of two equal arrays survives
        /// deduplication is undefined, and an interned instance can be replaced.
        /// </summary>
        public void AddRange(char[][] arrays, int arrayCount)
        {
            if (arrays == null || arrays.Length == 0 || arrayCount == 0)
                return;

            // Grows by arrayCount, which may exceed what is needed once nulls are skipped.
            if (this.count + arrayCount >= this.entries.Length)
                Array.Resize<char[]>(ref this.entries, this.entries.Length + arrayCount);

            for (int i = 0; i < arrayCount; i++)
                if (arrays[i] != null)
                    this.entries[this.count++] = arrays[i];

            // Sorting puts equal arrays next to each other, so one pass that skips any entry equal
            // to the one before it removes every duplicate. totalLength is rebuilt from the
            // entries that remain.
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
        /// result reserves GrowStep spare slots for later Intern calls. other is left unchanged.
        /// </summary>
        public void Merge(CharArrayTable other)
        {
            if (other == null || other.count == 0)
                return;

            // Sized for the case of no duplicates at all, plus GrowStep spare slots.
            char[][] merged = new char[other.count + this.count + CharArrayTable.GrowStep][];
            int indexThis = 0, indexOther = 0, index = 0, chars = 0;
            while (indexThis < this.count || indexOther < other.count)
            {
                char[] next = null;
                if (indexThis < this.count && indexOther < other.count)
                {
                    int resultCompare = CompareChars(this.entries[indexThis], other.entries[indexOther]);
                    // On a tie only this side advances, and the other copy is then dropped by the
                    // neighbour check below. Example: this holds abc and ab, and other holds abc
                    // and xy. The result is abc (this table's instance), ab, xy, with totalLength
                    // 7.
                    if (resultCompare < 0)
                        next = this.entries[indexThis++];
                    else if (resultCompare > 0)
                        next = other.entries[indexOther++];
                    else
                        next = this.entries[indexThis++];
                }
                else if (indexThis < this.count)
                    next = this.entries[indexThis++];
                else if (indexOther < other.count)
                    next = other.entries[indexOther++];

                if (index != 0 && (CompareChars(merged[index - 1], next) == 0))
                    continue;
                merged[index++] = next;
                chars += next.Length;
            }
            this.entries = merged;
            this.totalLength = chars;
            this.count = index;
        }

        public int Count() { return count; }

        public char[][] GetEntries()
        {
            return entries;
        }

        public int TotalLength() { return totalLength; }

        public int IndexOf(string text)
        {
            return this.IndexOf(text.ToCharArray());
        }

        /// <summary>
        /// Returns the position in sorted order, or -1 when chars is absent. The index is valid
        /// only until the next Intern, AddRange or Merge shifts the entries.
        /// </summary>
        public int IndexOf(char[] chars)
        {
            int index = Array.BinarySearch<char[]>(this.entries, 0, this.count, chars, this.comparer);
            return index < 0 ? -1 : index;
        }

        public char[] Find(char[] chars)
        {
            int index = Array.BinarySearch<char[]>(this.entries, 0, this.count, chars, this.comparer);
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
