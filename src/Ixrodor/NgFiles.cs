/*
 * Keeps a table of MD5 hashes for unwanted files, loaded once from a Shift_JIS text file, and
 * checks downloaded data against it. Each line holds a 27-character encoded hash followed by a
 * comment, and a leading '*' on the comment sets Marked. NgFileSignature wraps the hash bytes with
 * value equality and a precomputed hash code so it can serve as a dictionary key. IsMatch hashes
 * the given data and returns the matching comment, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ixrodor
{
    struct NgFileRecord
    {
        public readonly NgFileSignature Signature;
        public readonly string Comment;
        public readonly bool Marked;

        public NgFileRecord(byte[] md5hash, string comment)
        {
            Signature = new NgFileSignature(md5hash);

            // A leading '*' is removed from the stored comment and recorded in Marked instead. The
            // comment must not be null.
            if (comment.StartsWith("*"))
            {
                Comment = comment.Substring(1);
                Marked = true;
            }
            else
            {
                Comment = comment;
                Marked = false;
            }
        }

        /// <summary>
        /// Equality uses only the hash bytes; the comment and the mark are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            var rec = (NgFileRecord)obj;

            return Utility.AreEqual(this.Signature.Hash, rec.Signature.Hash);
        }

        public override int GetHashCode()
        {
            return Signature.GetHashCode();
        }

        public static NgFileRecord ParseLine(string line)
        {
            // Lines shorter than 27 characters throw FormatException, which the loader catches so
            // it can skip the line.
            if (line.Length < 27)
                throw new FormatException();

            var md5 = Base32.FromBase32HexString(line.Substring(0, 27));

            return new NgFileRecord(md5, line.Substring(27));
        }
    }

    public static class NgFilesDatabase
    {
        private static readonly Dictionary<NgFileSignature, NgFileRecord> records;

        private static readonly MD5CryptoServiceProvider md5;

        /// <summary>
        /// Falls back to NGFiles.Default.txt when NGFiles.txt is absent. If a later line repeats a
        /// hash, it overwrites the earlier record. Any other failure stops loading and keeps
        /// whatever records were read before it.
        /// </summary>
        static NgFilesDatabase()
        {
            records = new Dictionary<NgFileSignature, NgFileRecord>();
            md5 = new MD5CryptoServiceProvider();
            try
            {
                var path = "NGFiles.txt";
                if (!File.Exists(path))
                    path = "NGFiles.Default.txt";
                using (var sr = new StreamReader(path, Encoding.GetEncoding("shift_jis")))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        try
                        {
                            var rec = NgFileRecord.ParseLine(line);
                            records[rec.Signature] = rec;
                        }
                        catch (FormatException) { }
                    }
                }
            }
            catch { }
        }

        public static int RecordCount
        {
            get { return records.Count; }
        }

        public static string IsMatch(byte[] data)
        {
            // Returns null without hashing when the table is empty.
            if (records.Count == 0)
                return null;

            var res = md5.ComputeHash(data);
            var sig = new NgFileSignature(res);
            NgFileRecord rec;
            if (records.TryGetValue(sig, out rec))
                return rec.Comment;

            return null;
        }
    }

    struct NgFileSignature
    {
        public readonly byte[] Hash;

        private readonly int hashCode;

        /// <summary>
        /// The hash code XORs four 32-bit words read from bytes 0–15, so the array must hold at
        /// least 16 bytes.
        /// </summary>
        public NgFileSignature(byte[] md5hash)
        {
            this.Hash = md5hash;

            this.hashCode = 0;
            hashCode ^= BitConverter.ToInt32(Hash, 0);
            hashCode ^= BitConverter.ToInt32(Hash, 4);
            hashCode ^= BitConverter.ToInt32(Hash, 8);
            hashCode ^= BitConverter.ToInt32(Hash, 12);
        }

        public override bool Equals(object obj)
        {
            var other = (NgFileSignature)obj;

            return Utility.AreEqual(this.Hash, other.Hash);
        }

        public override int GetHashCode()
        {
            return hashCode;
        }

        public override string ToString()
        {
            // Writes each byte as two uppercase hex digits joined by dashes, in the form
            // "0A-1B-…".
            return string.Join("-", Hash.Select(octet => octet.ToString("X2")).ToArray());
        }
    }
}
