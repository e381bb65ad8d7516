/*
 * Decides whether a file is approved by hashing its whole contents with MD5 and accepting it if
 * the 16-byte digest equals any entry of the supplied list. The file is opened only after the path
 * is found to be non-empty and existing. Both the hasher and the stream are disposed before the
 * result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Ps3Interpreter
{
    internal class ChecksumValidator
    {
        /// <summary>
        /// Returns false, rather than throwing, for a null or empty path, a missing file, or an
        /// empty key list; errors raised while opening or reading the file still propagate.
        /// </summary>
        public static bool ValidateChecksum(string dllPath, IEnumerable<byte[]> dKeys)
        {
            bool isValid = false;

            if (!String.IsNullOrEmpty(dllPath))
            {
                if (File.Exists(dllPath))
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        using (FileStream stream = File.OpenRead(dllPath))
                        {
                            byte[] hash = md5.ComputeHash(stream);

                            foreach (var key in dKeys)
                            {
                                // Stops at the first matching key; a null entry in the list counts
                                // as no match.
                                if (SequenceEqual(key, hash, null))
                                {
                                    isValid = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Compares element by element in order, so a key of 15 or 17 bytes never matches a 16-byte
        /// hash.
        /// </summary>
        private static bool SequenceEqual(IEnumerable<byte> first, IEnumerable<byte> second, IEqualityComparer<byte> comparer)
        {
            if (comparer == null)
            {
                comparer = EqualityComparer<byte>.Default;
            }

            if (first == null || second == null)
            {
                return false;
            }

            using (IEnumerator<byte> firstEnumerator = first.GetEnumerator())
            {
                using (IEnumerator<byte> secondEnumerator = second.GetEnumerator())
                {
                    while (firstEnumerator.MoveNext())
                    {
                        if (!secondEnumerator.MoveNext() || !comparer.Equals(firstEnumerator.Current, secondEnumerator.Current))
                        {
                            return false;
                        }
                    }

                    // Catches the case where second is longer than first, for example when first
                    // has 15 bytes and second has 16.
                    if (secondEnumerator.MoveNext())
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
