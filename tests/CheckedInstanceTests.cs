/*
 * Checks that pam_create_checked_instance gives a handle only when the file's MD5 digest appears
 * in the given list with exactly matching bytes; every other case returns IntPtr.Zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Ps3Interpreter.Tests
{
    public class CheckedInstanceTests
    {
        [Fact]
        public void CreatesTheInstanceOnlyForAFileWhoseDigestIsListed()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, WrapperTests.Description);
                // The digest is taken from the bytes on disk, so it matches what the instance will
                // hash.
                byte[] digest = MD5.HashData(File.ReadAllBytes(path));

                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(null, new[] { digest }));
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance("", new[] { digest }));
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(path + ".missing", new[] { digest }));
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(path, new List<byte[]>()));
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(path, ChecksumManager.PossibleGHashKeys));
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(path, ChecksumManager.PossibleWHashKeys));
                // A 15-byte prefix and a 17-byte extension both fail, so the length has to match
                // as well as the bytes.
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(path, new[] { digest.Take(15).ToArray() }));
                Assert.Equal(IntPtr.Zero, Wrapper.pam_create_checked_instance(path, new[] { digest.Append((byte)0).ToArray() }));

                // A null entry before the digest does not prevent the match.
                IntPtr pam = Wrapper.pam_create_checked_instance(path, new[] { null, digest });
                Assert.NotEqual(IntPtr.Zero, pam);
                Assert.True(Wrapper.load_device_description(pam));
                Wrapper.pam_destroy_instance(pam);
            }
            finally
            {
                // Runs even when an assertion fails, so the temporary file is always removed.
                File.Delete(path);
            }
        }
    }
}
