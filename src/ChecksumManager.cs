/*
 * Holds the accepted file digests for two variants in static lists and exposes them through
 * getter-only properties; no hashing happens here.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Ps3Interpreter
{
    public class ChecksumManager
    {
        /// <summary>
        /// Each entry is 16 bytes, the length of an MD5 digest. Order does not matter, because the
        /// validator accepts a match against any entry.
        /// </summary>
        private static List<byte[]> possibleGHashKeys = new List<byte[]> { 
            new byte[]{ 0xE0, 0x2C, 0xA3, 0x4C, 0xE6, 0x87, 0x58, 0x91, 0x16, 0x75, 0x91, 0x2A, 0x9D, 0xBB, 0xA8, 0x29 },
            new byte[]{ 0x20, 0x6A, 0x14, 0x03, 0x6C, 0x6F, 0xFD, 0x7B, 0x67, 0x83, 0x63, 0x44, 0xA6, 0x28, 0xC5, 0xB4 },
            new byte[]{ 0x04, 0xD0, 0x07, 0x94, 0xC9, 0xFE, 0x6C, 0x27, 0x92, 0x17, 0xF5, 0xE2, 0x24, 0x74, 0x88, 0x3F },
        };
        private static List<byte[]> possibleWHashKeys = new List<byte[]> { 
            new byte[]{ 0x84, 0xCF , 0x78 , 0x05 , 0x29 , 0x39 , 0xA8 , 0x0E , 0x1C , 0xD8 , 0x19 , 0xBB , 0x6C , 0xC5 , 0x27 , 0x52 } 
        };

        /// <summary>
        /// Returns the static list itself, so every caller shares the same instance.
        /// </summary>
        public static List<byte[]> PossibleGHashKeys { get { return possibleGHashKeys; } }
        
        public static List<byte[]> PossibleWHashKeys { get { return possibleWHashKeys; } }
    }
}
