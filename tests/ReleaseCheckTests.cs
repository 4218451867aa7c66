/*
 * Checks VerifyReleasePayload against the built release folder. It must pass as built, and it must
 * throw InvalidDataException both for a payload file that no longer matches its SHA-256 in the
 * manifest and for a manifest path that climbs out of the folder.
 */
using System;
using System.IO;
using Xunit;

namespace SurrounDeadOnline.Tests
{
    public class ReleaseCheckTests
    {
        [Fact]
        public void BuiltReleaseFolderPassesVerifyReleasePayload()
        {
            Harness.Call(Harness.NewForm(), "VerifyReleasePayload");
        }

        [Fact]
        public void ChangedFileAndEscapingPathAreRefused()
        {
            var form = Harness.NewForm();
            string manifest = Path.Combine(Harness.Release, "release-manifest.sha256");
            string lua = Path.Combine(Harness.Release, "Payload", "ue4ss", "Mods", "SurrounDeadOnlineAutoLoad", "Scripts", "main.lua");
            byte[] original = File.ReadAllBytes(lua);
            string[] lines = File.ReadAllLines(manifest);
            try
            {
                byte[] changed = (byte[])original.Clone();
                // Flipping one bit of the first byte is enough to change the hash.
                changed[0] ^= 1;
                File.WriteAllBytes(lua, changed);
                var sha = Assert.Throws<InvalidDataException>(() => Harness.Call(form, "VerifyReleasePayload"));
                Assert.Contains("failed SHA-256 verification", sha.Message);

                File.WriteAllBytes(lua, original);
                // The appended line reuses the first line's hash, so only its ../.. path can make
                // the check refuse it.
                File.AppendAllText(manifest, lines[0].Split('\t')[0] + "\tPayload/../../outside.dll\n");
                var unsafePath = Assert.Throws<InvalidDataException>(() => Harness.Call(form, "VerifyReleasePayload"));
                Assert.Contains("Unsafe release manifest path", unsafePath.Message);
            }
            finally
            {
                File.WriteAllBytes(lua, original);
                File.WriteAllLines(manifest, lines);
            }
        }
    }
}
