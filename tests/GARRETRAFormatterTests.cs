/*
 * Checks the formatter's output for character and numeric values under a format name, width and
 * decimals, through its static Format calls and through string.Format with a composite format
 * item. The helpers build the value and format objects, so each case reads as value, name, width
 * and decimals. Tests that depend on the formatter's static state (its first start, a failed
 * start, and Dispose) run their bodies in a separate AppDomain, so that state begins fresh there
 * and is unloaded afterwards. The temporary folders these tests create are deleted in finally
 * blocks whether the assertions pass or throw.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using GARRETRA.UV.Utility;
using Microsoft.Win32;
using Xunit;

namespace GARRETRA.UV.IMVA.Formats.Tests
{
    public class GARRETRAFormatterTests
    {
        /// <summary>
        /// Character formats here are always built with zero decimals.
        /// </summary>
        private static string Character(string value, string name, int width)
        {
            return GARRETRAFormatter.Format(new GARRETRACharacter(value), new GARRETRAFormat(name, width, 0));
        }

        private static string Numeric(double value, string name, int width, int decimals)
        {
            return GARRETRAFormatter.Format(new GARRETRANumeric(value), new GARRETRAFormat(name, width, decimals));
        }

        /// <summary>
        /// A new GUID names each folder, so repeated or concurrent runs get separate folders under
        /// the temp path.
        /// </summary>
        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Runs a test in a new AppDomain, for the formatter's static state (first use, Dispose)
        /// starts there afresh and dies with it.
        /// </summary>
        private static void InNewDomain(string applicationBase, CrossAppDomainDelegate test)
        {
            // The new domain loads assemblies from applicationBase, so a test can point it at a
            // folder that lacks the native library.
            AppDomain domain = AppDomain.CreateDomain("test", null, new AppDomainSetup { ApplicationBase = applicationBase });
            try
            {
                // The callback runs inside the new domain and touches that domain's copy of the
                // formatter's static state.
                domain.DoCallBack(test);
            }
            finally
            {
                // Unloading in finally discards that state even when an assertion in the callback
                // throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void CharacterValueTakesTheDollarFormat()
        {
            Assert.Equal("abc", Character("abcdef", "$", 3));
            // With no name and width zero, ten characters come back as eight.
            Assert.Equal("abcdefgh", Character("abcdefghij", null, 0));
            Assert.Null(Character(null, "$", 3));
        }

        [Fact]
        public void NumericValueTakesFOrBest()
        {
            // Eight wide with two decimals: 3.14 is four characters, padded on the left with four
            // blanks.
            Assert.Equal("    3.14", Numeric(3.14159, "F", 8, 2));
            // BEST at width 6 keeps as many decimals as fit: 3.1416 is six characters.
            Assert.Equal("3.1416", Numeric(3.14159, "BEST", 6, 0));
            // With no name and width zero, the result is twelve characters: five blanks and
            // 3.14159.
            Assert.Equal("     3.14159", Numeric(3.14159, null, 0, 0));
            // An empty name, width 4 and no decimals gives the whole number, padded on the left to
            // four characters.
            Assert.Equal("   3", Numeric(3.14159, "", 4, 0));
            // A missing value ignores the format and comes back as its own text.
            Assert.Equal(".A", GARRETRAFormatter.Format(new GARRETRANumeric(".A"), new GARRETRAFormat("F", 8, 2)));
        }

        [Fact]
        public void UnknownFormatGivesPlainText()
        {
            // An unknown name drops the trailing blanks but not the leading ones, and width 3 does
            // not cut the text.
            Assert.Equal("  abc", Character("  abc  ", "NOSUCH", 3));
            Assert.Equal("2.5", Numeric(2.5, "NOSUCH", 8, 2));
        }

        [Fact]
        public void AnyObjectIsFormattedByItsKind()
        {
            Assert.Equal("ab", GARRETRAFormatter.Format((object)new GARRETRACharacter("abc"), new GARRETRAFormat("$", 2, 0)));
            Assert.Equal("  2.5", GARRETRAFormatter.Format((object)new GARRETRANumeric(2.5), new GARRETRAFormat("F", 5, 1)));
            // A plain int is neither wrapper and comes back as its own text.
            Assert.Equal("42", GARRETRAFormatter.Format((object)42, new GARRETRAFormat("F", 5, 1)));
        }

        [Fact]
        public void ServesStringFormat()
        {
            GARRETRAFormatter formatter = GARRETRAFormatter.GetGARRETRAFormatter();
            // The part after the colon is read as name, width and decimals.
            Assert.Equal("[    2.50]", string.Format(formatter, "[{0:F,8,2}]", new GARRETRANumeric(2.5)));
            // With only a name and a width, the plain text is expected.
            Assert.Equal("2.5", string.Format(formatter, "{0:F,8}", new GARRETRANumeric(2.5)));
        }

        [Fact]
        public void ValueTheLibraryCannotFormatThrows()
        {
            // Widths the native library rejects surface as ExternalException, not as text.
            Assert.Throws<ExternalException>(() => Numeric(1, "F", 33, 0));
            Assert.Throws<ExternalException>(() => Character("abc", "$", 32768));
        }

        [Fact]
        public void FormatsLoadAgainAfterEmptyCache()
        {
            // The first call loads the format; after EmptyCache the same request must still give
            // the padded result.
            Numeric(2.5, "BEST", 8, 0);
            GARRETRAFormatter.EmptyCache();
            Assert.Equal("     2.5", Numeric(2.5, "BEST", 8, 0));
        }

        [Fact]
        public void FirstUsePutsTheFormatPathAtTheFrontOfPath()
        {
            // The new domain keeps its registry in this folder, whose path also serves as the format path.
            string folder = NewFolder();
            // Environment variables belong to the whole process, so FirstUse in the new domain
            // reads this same value.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            try
            {
                InNewDomain(AppDomain.CurrentDomain.BaseDirectory, FirstUse);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void FirstUse()
        {
            string formats = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            // The path is written before the first format call, which the test expects to read it
            // and put it on PATH.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\GARRETRA Institute Inc.\Common Data\Shared Files\Formats", "Path", formats);
            Numeric(1, "F", 4, 1);
            // PATH must begin with the format path followed by the platform's path separator.
            Assert.StartsWith(formats + Path.PathSeparator, Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void FailedStartThrowsAndLeavesValuesUnformatted()
        {
            // A folder of the assemblies without the native library, so the start fails.
            string folder = NewFolder();
            // Only top-level *.dll files are copied.
            foreach (string assembly in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(assembly, Path.Combine(folder, Path.GetFileName(assembly)));
            try
            {
                InNewDomain(folder, FailedStart);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void FailedStart()
        {
            Assert.Throws<ExternalException>(() => Numeric(2.5, "F", 8, 2));
            // The second call must not throw again; it gives the plain text instead.
            Assert.Equal("2.5", Numeric(2.5, "F", 8, 2));
        }

        [Fact]
        public void ValuesComeBackUnformattedAfterDispose()
        {
            InNewDomain(AppDomain.CurrentDomain.BaseDirectory, DisposeThenFormat);
        }

        private static void DisposeThenFormat()
        {
            Assert.Equal("    2.50", Numeric(2.5, "F", 8, 2));
            GARRETRAFormatter.GetGARRETRAFormatter().Dispose();
            // After Dispose the same request gives plain text with no padding.
            Assert.Equal("2.5", Numeric(2.5, "F", 8, 2));
            // Character values are no longer cut to the width either.
            Assert.Equal("abcd", Character("abcd", "$", 2));
        }
    }
}
