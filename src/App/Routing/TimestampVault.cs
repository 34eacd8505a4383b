/*
 * Keeps one shared timestamp in two registry places, a key under the classes root hive and one
 * under the local machine hive, each holding an encrypted 16-byte record of ticks plus a fixed
 * signature. WriteStamps chooses the ticks and writes them to both keys. It uses the earlier of
 * any stored stamps, or otherwise the newest file time found by a directory scan.
 * ReadConsensusTime returns that time only when both records exist, carry the expected signatures
 * and agree; in every other case it returns floorDate. Key names come from DecodeName over packed
 * byte arrays, and records pass through ToBytes then Encrypt on the way out and Decrypt then
 * FromBytes on the way back.
 */
using Microsoft.Win32;
using Resources;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace App.Routing
{
    internal class TimestampVault
    {
        /// <summary>
        /// True only when both stamps are present; a missing user or machine value gives false.
        /// </summary>
        public bool HasAnyStamp() => HasUserStamp() && HasMachineStamp();

        /// <summary>
        /// Starts from the current local time and raises it to any later last-access or last-write
        /// time seen under the three directories, recursing into subfolders with the pattern from
        /// GetString336, so the result is never earlier than the clock at the call.
        /// </summary>
        private static DateTime GetLatestFileTime()
        {
            var dirs_to_check = new[] {
                StringTable.CachedString353(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.CachedString354()),
                Path.GetTempPath()
            };

            var now = DateTime.Now;

            foreach (var d in dirs_to_check)
            {
                // Directories that do not exist are skipped, so EnumerateFiles is only called on
                // paths that were present at the check.
                if (Directory.Exists(d))
                {
                    foreach (var f in Directory.EnumerateFiles(d, StringTable.GetString336(), SearchOption.AllDirectories))
                    {
                        var lastaccess = File.GetLastAccessTime(f);
                        var lastwrite = File.GetLastWriteTime(f);
                        // Example: with now at 10:00, a file accessed at 10:05 and written at
                        // 09:00 moves now to 10:05, and the write time is then ignored.
                        if (lastaccess > now)
                        {
                            now = lastaccess;
                        }

                        if (lastwrite > now)
                        {
                            now = lastwrite;
                        }
                    }

                }
            }
            return now;
        }


        /// <summary>
        /// Both stamps get the same ticks, which is what ReadConsensusTime later requires them to
        /// hold.
        /// </summary>
        internal void WriteStamps()
        {
            var has_hive_user = HasUserStamp();
            var has_hive_machine = HasMachineStamp();

            // MaxValue marks that no stored stamp was found yet.
            var compare_timestamp = DateTime.MaxValue;

            if (has_hive_user) compare_timestamp = new DateTime(ReadUserStamp().Ticks);
            // Min keeps the earlier stamp. Example: user 100 ticks and machine 80 gives 80. With
            // only the machine stamp, Min against MaxValue yields the machine ticks.
            if (has_hive_machine) compare_timestamp = new DateTime(Math.Min(ReadMachineStamp().Ticks, compare_timestamp.Ticks));

            // Reached only when neither stamp exists, so the first write is seeded from file times
            // rather than the clock alone.
            if (compare_timestamp == DateTime.MaxValue)
            {
                compare_timestamp = GetLatestFileTime();
            }

            WriteUserStamp(new TimestampRecord(compare_timestamp.Ticks, UserSignature));
            WriteMachineStamp(new TimestampRecord(compare_timestamp.Ticks, MachineSignature));
        }

        // read values from registry, verify them with current settings, and either return the stored date, or claim the first timestamp ever was stored
        internal DateTime ReadConsensusTime()
        {
            // Checking presence first keeps the readers from decrypting a missing value.
            if (!HasUserStamp() || !HasMachineStamp()) return floorDate;

            var d1 = ReadUserStamp();
            var d2 = ReadMachineStamp();

            // check for tampering
            if (d1.Signature != UserSignature) return floorDate;
            if (d2.Signature != MachineSignature) return floorDate;

            // The two copies must agree exactly, as WriteStamps always writes them with the same
            // ticks.
            if (d1.Ticks != d2.Ticks) return floorDate;

            return new DateTime(d1.Ticks);
        }

        /// <summary>
        /// Adds an allow rule for the world SID with ExecuteKey rights and writes the ACL back; the
        /// rule takes effect only at SetAccessControl.
        /// </summary>
        private void GrantEveryoneRead(RegistryKey rk)
        {
            RegistrySecurity rules = rk.GetAccessControl();

            rules.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                RegistryRights.ExecuteKey, AccessControlType.Allow));

            rk.SetAccessControl(rules);
        }

        // Make sure the registry object has been encrypted
        private void WriteUserStamp(TimestampRecord st)
        {
            // CreateSubKey opens the key if it already exists, so repeated writes overwrite the
            // same default value; the name comes from keyMaterial, whose first byte is the symbol
            // count.
            var rk_user = Registry.ClassesRoot.CreateSubKey(DecodeName(keyMaterial));


            GrantEveryoneRead(rk_user);

            var ser1 = ToBytes(st);
            var enc1 = Encrypt(ser1);


            // A null name targets the key's default value, the same value the readers and
            // HasUserStamp look up.
            rk_user.SetValue(null, enc1, RegistryValueKind.Binary);
        }

        // Read the registry:
        // read it as encrypted info, decrypt it, and translate it to a structure or return an empty structure if no conversion is necessary
        private TimestampRecord ReadUserStamp()
        {
            // A missing key yields signature -1, which never equals UserSignature because that is
            // a product of two non-negative ints.
            var rk_user = Registry.ClassesRoot.OpenSubKey(DecodeName(keyMaterial));
            if (rk_user == null)
            {
                return new TimestampRecord { Signature = -1, Ticks = floorDate.Ticks };
            }

            // The as cast turns a value that is not binary into null before decryption.
            var enc1 = rk_user.GetValue(null, null) as byte[];
            var dec1 = Decrypt(enc1);
            var ser1 = FromBytes(dec1);

            return ser1;
        }

        private bool HasUserStamp()
        {
            var rk_user = Registry.ClassesRoot.OpenSubKey(DecodeName(keyMaterial));
            // A key with no default value counts as absent.
            return rk_user != null && rk_user.GetValue(null, null) != null;
        }


        // Write in local machine
        private void WriteMachineStamp(TimestampRecord st)
        {
            // Same steps as WriteUserStamp, but in the local machine hive with the name decoded
            // from machinePathCode.
            var rk_user = Registry.LocalMachine.CreateSubKey(DecodeName(machinePathCode));


            GrantEveryoneRead(rk_user);

            var ser1 = ToBytes(st);
            var enc1 = Encrypt(ser1);


            rk_user.SetValue(null, enc1, RegistryValueKind.Binary);
        }

        // Read from local machine
        private TimestampRecord ReadMachineStamp()
        {
            var rk_user = Registry.LocalMachine.OpenSubKey(DecodeName(machinePathCode));
            if (rk_user == null)
            {
                return new TimestampRecord { Signature = -1, Ticks = floorDate.Ticks };
            }

            var enc1 = rk_user.GetValue(null, null) as byte[];
            var dec1 = Decrypt(enc1);
            var ser1 = FromBytes(dec1);

            return ser1;
        }

        private bool HasMachineStamp()
        {
            var rk_user = Registry.LocalMachine.OpenSubKey(DecodeName(machinePathCode));
            return rk_user != null && rk_user.GetValue(null, null) != null;
        }

        private long UserSignature
        {
            // Fixed seeds make each Random return the same first value on every run, so the
            // product is a constant the reader can compare against; both factors are non-negative
            // ints, so the product fits in a long.
            get { return (long) new Random(453427).Next() * (long) new Random(653820).Next(); }
        }

        private long MachineSignature
        {
            get { return (long) new Random(7539).Next() * (long) new Random(92745).Next(); }
        }


        /// <summary>
        /// 64 symbols, one for each 6-bit value, so every index DecodeName builds is in range.
        /// </summary>
        private char[] alphabet = new char[] { 'I', 'g', '4', 'N', 'M', 'R', 'L', '\\', 'p', '3', '6', 'E', '2',
            'B', 'n', 'v', '5', 'c', '8', 's', '7', 'T', 'D', 'd', 'K',
            'b', 'x', 'V', '0', 'j', 't', 'z', 'H', 'q', 'G', '_', 'Z',
            'Q', 'P', 'J', 'A', 'f', 'F', 'S', 'm', 'O', 'i', 'a', 'y',
            'l', 'X', 'r', '9', 'U', 'k', 'W', 'w', 'h', 'o', 'Y', 'C',
            'u', 'e', '1' };


        private byte GetBit(int n, byte[] o, int p)
        {
            // Reads bit n of o, counting from the least significant bit of o[n / 8], and moves it
            // to position p. Example: n = 10 reads bit 2 of o[1].
            return (byte) ((((o[n >> 3] & 1 << (n % 8)) > 0) ? 1 : 0) << p);
        }

        /// <summary>
        /// The first byte is the symbol count, and 6-bit indices follow from bit 8. Each index is
        /// mapped through alphabet and appended to the prefix from GetString113. Example: len 3
        /// reads bits 8–13, 14–19 and 20–25. t needs ceil((8 + 6·len) / 8) bytes or the indexer
        /// throws.
        /// </summary>
        private string DecodeName(byte[] t)
        {
            var len = t[0];
            var str = StringTable.GetString113();
            var bit = 8;
            for (var s = 0; s < len; s++)
            {
                byte get = 0;
                get |= GetBit(bit++, t, 0);
                get |= GetBit(bit++, t, 1);
                get |= GetBit(bit++, t, 2);
                get |= GetBit(bit++, t, 3);
                get |= GetBit(bit++, t, 4);
                get |= GetBit(bit++, t, 5);
                str += alphabet[get];
            }

            return str;
        }

        /// <summary>
        /// Key and IV come from DeriveKey with fixed seeds, so Decrypt recreates the same pair;
        /// both arrays are overwritten once the encryptor has been created from them.
        /// </summary>
        private byte[] Encrypt(byte[] v1)
        {
            MemoryStream ms = null;

            ms = new MemoryStream();
            SymmetricAlgorithm sa = null;
            byte[] xyz = null;
            byte[] abc = null;

            try
            {

                sa = new TripleDESCryptoServiceProvider();
                xyz = DeriveKey(sa.KeySize / 8, keySeed);
                // The IV seed is keySeed divided by pi and truncated to int; TripleDES defaults to
                // a 24-byte key and an 8-byte block.
                abc = DeriveKey(sa.BlockSize / 8, ((int) (keySeed / Math.PI)));
                var enc = sa.CreateEncryptor(xyz, abc);
                ScrubKey(xyz);
                ScrubKey(abc);


                using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                {
                    using (var bw = new BinaryWriter(cs))
                    {
                        bw.Write(v1);
                        // FlushFinalBlock pads and emits the last block; ms.ToArray still returns
                        // the bytes after the CryptoStream disposes the MemoryStream.
                        cs.FlushFinalBlock();
                    }
                }
            }
            finally
            {
                sa?.Clear();
                sa = null;
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Reverses Encrypt using the same derived key and IV.
        /// </summary>
        private byte[] Decrypt(byte[] v2)
        {
            SymmetricAlgorithm sa = null;
            byte[] result = null;
            byte[] xyz = null;
            byte[] abc = null;
            try
            {
                sa = new TripleDESCryptoServiceProvider();
                xyz = DeriveKey(sa.KeySize / 8, keySeed);
                abc = DeriveKey(sa.BlockSize / 8, ((int) (keySeed / Math.PI)));
                var dec = sa.CreateDecryptor(xyz, abc);
                ScrubKey(xyz);
                ScrubKey(abc);

                using (var ms = new MemoryStream(v2))
                {
                    using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                    {
                        using (var br = new BinaryReader(cs))
                        {
                            // A single Read of up to 1000 bytes, trimmed to the count returned; a
                            // record is 16 bytes.
                            result = new byte[1000];
                            var done = br.Read(result, 0, 1000);
                            Array.Resize(ref result, done);
                        }
                    }
                }
            }
            finally
            {
                sa?.Clear();
                sa = null;
            }

            return result;
        }

        // Strongly obfuscate the key [it is far from truly secure, but provides an ink of protection]
        // num is the requested length, seed is the random seed
        private byte[] DeriveKey(int num, int seed)
        {
            // Same seed gives the same sequence, so equal (num, seed) calls return equal bytes
            // while keyMaterial is unchanged.
            var r = new Random(seed);
            var key = keyMaterial.Clone() as byte[];

            for (var i = 0; i < key.Length; i++)
            {
                // Each byte is ORed with a large random int, reduced mod 240 and raised by 0–15,
                // giving 0–254 before the cast.
                key[i] = (byte) ((key[i] | (r.Next(97612, 3688722))) % 240 + r.Next(0, 16));
            }

            // produce result
            var result = new byte[num];
            // Only the first min(num, key.Length) bytes come from key. With 11 bytes of
            // keyMaterial, a 24-byte key gets 13 filler bytes and an 8-byte IV gets none.
            Array.Copy(key, result, Math.Min(num, key.Length));

            for (var i = key.Length; i < num; i++)
            {
                // Filler continues the same Random sequence, so it also repeats across calls.
                result[i] = (byte) ((r.Next(i, i * 823) + 469164 + r.Next(0, 1865997529)) % 255);
            }

            return result;
        }

        // overwrite the key
        private void ScrubKey(byte[] key)
        {
            if (key != null)
            {
                var r0 = new Random(scrubSeed);
                for (var i = 0; i < key.Length; i++)
                {
                    // scrubSeed is advanced once per byte and kept in the field, so each later
                    // scrub starts from a different seed.
                    key[i] = (byte) ((r0.Next(482, 9767433) + (++scrubSeed * i)) % 256);
                }
            }
        }

        private byte[] ToBytes(TimestampRecord net)
        {
            var managed = new byte[Marshal.SizeOf(net)];
            // Pinning fixes the array's address while Marshal writes into it; finally frees the
            // handle even if marshaling throws.
            var pin = GCHandle.Alloc(managed, GCHandleType.Pinned);

            try
            {
                Marshal.StructureToPtr(net, pin.AddrOfPinnedObject(), true);
                return managed;
            }
            finally
            {
                pin.Free();
            }
        }

        private TimestampRecord FromBytes(byte[] buffer)
        {
            // buffer must hold at least Marshal.SizeOf(TimestampRecord) bytes for PtrToStructure
            // to read a full record.
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return (TimestampRecord) Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(TimestampRecord));
            }
            finally
            {
                pin.Free();
            }
        }


        /// <summary>
        /// Sequential layout with Pack 2 puts ticks in bytes 0–7 and signature in bytes 8–15, 16
        /// bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct TimestampRecord
        {
            // timestamp in ticks
            private long ticks;

            // signature identifying the store
            private long signature;

            public long Ticks
            {
                get { return this.ticks; }
                set { this.ticks = value; }
            }

            public long Signature
            {
                get { return this.signature; }
                set { this.signature = value; }
            }

            public TimestampRecord(long a, long b)
            {
                this.ticks = a;
                this.signature = b;
            }
        }

        /// <summary>
        /// Seed for the key, and after division by pi for the IV, in both Encrypt and Decrypt.
        /// </summary>
        private int keySeed = 978346;
        // key material placeholder; its first byte also encodes the length of the user registry key name
        private readonly byte[] keyMaterial = new byte[11];
        /// <summary>
        /// First byte is the symbol count for DecodeName; the remaining bytes hold the packed 6-bit
        /// indices.
        /// </summary>
        private readonly byte[] machinePathCode = new byte[] {28, 107, 171, 86, 55, 90, 44, 135, 236, 205, 62, 235, 23, 122, 239, 249, 7, 224, 76, 222, 27, 199};
        /// <summary>
        /// Returned by ReadConsensusTime whenever the stamps are missing, carry the wrong signature
        /// or disagree.
        /// </summary>
        private DateTime floorDate = new DateTime(1980, 01, 01); // nothing created before this date will pass as legit
        /// <summary>
        /// Mutable: ScrubKey advances it for every byte it overwrites.
        /// </summary>
        private int scrubSeed = 39259;
    }
}
