/*
 * Exercises the framework's shared utilities through xUnit: log output per level, argument checks
 * and their messages, passphrase encoding, XML and binary serialization, UNC path mapping, folder
 * and file deletion, and the single-instance guard. The constructor gives each test instance its
 * own temporary folder, and Dispose deletes it recursively, so tests that write files keep them
 * under m_Temp. The FwAssert and XAssert aliases keep the framework's Assert apart from xUnit's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObteZo.Framework;
using Xunit;
using FwAssert = ObteZo.Framework.Assert;
using XAssert = Xunit.Assert;

// The SMO tests share SQLSERVER_STANDIN_ROOT and the Smo singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteZo.Framework.Tests
{
    public class FrameworkTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without hyphens, so each test instance gets a
        /// folder that no earlier run can have left behind.
        /// </summary>
        private readonly string m_Temp = Path.Combine(Path.GetTempPath(), "fwtests-" + Guid.NewGuid().ToString("N"));

        public FrameworkTests()
        {
            Directory.CreateDirectory(m_Temp);
        }

        public void Dispose()
        {
            Directory.Delete(m_Temp, true);
        }

        [Fact]
        public void Logger_WritesEachLevelToTheLogFileInTheLogDirectory()
        {
            // The log files persist across runs and tests, so this marker ties the assertions to
            // the lines written here.
            string marker = Guid.NewGuid().ToString("N");
            Singleton<Logger>.Instance.LogTrace("trace {0}", marker);
            Singleton<Logger>.Instance.LogWarning("warning {0}", marker);
            Singleton<Logger>.Instance.LogError("error {0}", marker);
            // LogException is expected to write the context at ERROR level and the exception's own
            // message too, and both are checked below.
            Singleton<Logger>.Instance.LogException(new InvalidOperationException("inner " + marker), "context " + marker);
            // A format error is logged in place of the message.
            Singleton<Logger>.Instance.LogTrace("bad {1} " + marker, "only one");

            // All *.log files in the folder are read, so the test does not depend on the log
            // file's name.
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObteZoTool", "logs");
            string[] lines = Directory.GetFiles(logs, "*.log").SelectMany(File.ReadAllLines).ToArray();
            // Only lines holding the marker are kept, so entries from earlier runs can neither
            // satisfy nor break the checks.
            string text = string.Join("\n", lines.Where(l => l.Contains(marker)));
            XAssert.Contains("INFO trace " + marker, text);
            XAssert.Contains("WARN warning " + marker, text);
            XAssert.Contains("ERROR error " + marker, text);
            XAssert.Contains("ERROR context " + marker, text);
            XAssert.Contains("inner " + marker, text);
            // The template refers to a second argument that is never passed, and its raw text must
            // not reach the log.
            XAssert.DoesNotContain("bad {1} " + marker, text);
        }

        [Fact]
        public void Assert_EachFailedCheckThrowsItsExceptionWithItsMessage()
        {
            // Contains is used rather than Equal because ArgumentException and its subclasses can
            // append the parameter name to Message.
            XAssert.Contains("'value' must not be null", XAssert.Throws<ArgumentNullException>(() => FwAssert.NonNullReference(null, "value")).Message);
            XAssert.Contains("'text' must not be an empty string", XAssert.Throws<ArgumentException>(() => FwAssert.NonEmptyString(string.Empty, "text")).Message);
            XAssert.Contains("'arg' is not of the expected type 'System.String'", XAssert.Throws<ArgumentException>(() => FwAssert.ExpectedType(1, "arg", typeof(string))).Message);
            // 7 is cast to SmoAuthenticationMode but names none of its members, so the range check
            // throws.
            XAssert.Contains("'7' of the argument 'mode' is not defined in the enum 'ObteZo.Framework.SmoAuthenticationMode'",
                XAssert.Throws<ArgumentOutOfRangeException>(() => FwAssert.CheckEnumItemRange((SmoAuthenticationMode)7, "mode", typeof(SmoAuthenticationMode))).Message);
            XAssert.Contains("'Feature' is not implemented", XAssert.Throws<NotImplementedException>(() => FwAssert.NotImplemented("Feature")).Message);
            XAssert.Contains("value 6 is outside the range 1 to 5 of the argument 'n'", XAssert.Throws<ArgumentOutOfRangeException>(() => FwAssert.NotOutOfRange(6, 1, 5, "n")).Message);
            XAssert.Contains("condition 'x > 0' is not met", XAssert.Throws<ArgumentException>(() => FwAssert.Condition(false, "x > 0")).Message);
            XAssert.Contains("condition 'always' is not met", XAssert.Throws<ArgumentException>(() => FwAssert.RaiseError("always")).Message);
            // A false first argument is the case that makes NonDisposed throw.
            XAssert.Contains("'guard' has already been disposed", XAssert.Throws<ObjectDisposedException>(() => FwAssert.NonDisposed(false, "guard")).Message);

            // Passing checks: bounds are inclusive, a derived type is accepted.
            FwAssert.NotOutOfRange(5, 1, 5, "n");
            // ArgumentNullException derives from ArgumentException, so the check passes.
            FwAssert.ExpectedType(new ArgumentNullException(), "arg", typeof(ArgumentException));
            FwAssert.CheckEnumItemRange(SmoAuthenticationMode.SqlServerAuthentication, "mode", typeof(SmoAuthenticationMode));
            XAssert.Equal("Another instance of the application is already running.", Singleton<StringManager>.Instance.GetString("InstanceAlreadyExistText"));
        }

        [Fact]
        public void Passphrase_GivesPlainTextBackAndRoundTripsThroughBase64()
        {
            // The non-ASCII character checks that the text survives encoding unchanged.
            Passphrase passphrase = new Passphrase { Data = "S3cret pässword" };
            XAssert.Equal("S3cret pässword", passphrase.ToString());
            XAssert.True(passphrase.Password.IsReadOnly());

            string encoded = passphrase.EncodeBase64();
            XAssert.NotEqual("S3cret pässword", encoded);
            // A fresh Passphrase decodes the value, so decoding needs no state from the instance
            // that encoded it.
            XAssert.Equal("S3cret pässword", new Passphrase().DecodeBase64(encoded));
            // A null Data reads back as an empty string, not as null.
            XAssert.Equal(string.Empty, new Passphrase { Data = null }.Data);
        }

        [Fact]
        public void Tools_SerializeAndDeserializeRoundTripAndDeleteTheFile()
        {
            // A string past the reader's default quota of 8192 characters is read back too.
            var data = new List<string> { "a", new string('b', 10000) };
            // SerializeObject takes a folder and returns the path of the file it wrote there;
            // reading that file back deletes it.
            string xml = Tools.SerializeObject(data, Path.Combine(m_Temp, "xml"));
            XAssert.Equal(data, Tools.DeserializeObject<List<string>>(xml));
            XAssert.False(File.Exists(xml));

            string bin = Tools.SerializeObjectBinary(data, Path.Combine(m_Temp, "bin"));
            XAssert.EndsWith(".dat", bin);
            XAssert.Equal(data, Tools.DeserializeObjectBinary<List<string>>(bin));
            XAssert.False(File.Exists(bin));
            // Deserializing a file that no longer exists yields null instead of throwing.
            XAssert.Null(Tools.DeserializeObject<List<string>>(xml));
        }

        [Fact]
        public void Tools_MapsPathsAndChecksSaveTargets()
        {
            // An administrative share such as c$ maps to its drive letter, and the rest of the
            // path is kept with its spaces.
            XAssert.Equal(@"c:\Data\My File.txt", Tools.UncToLocalPath(@"\\server\c$\Data\My File.txt"));
            // A share of any other form has no local equivalent and gives an empty string, as
            // blank input does.
            XAssert.Equal(string.Empty, Tools.UncToLocalPath(@"\\server\share\file.txt"));
            XAssert.Equal(string.Empty, Tools.UncToLocalPath("   "));
            // A file URI with the space escaped as %20 maps back to the plain local path.
            XAssert.Equal(Path.Combine(m_Temp, "a b"), Tools.UncToLocalPath(new Uri(Path.Combine(m_Temp, "a b")).AbsoluteUri));

            XAssert.True(Tools.IsPathValidForSaveToDisk(m_Temp));
            XAssert.False(Tools.IsPathValidForSaveToDisk(@"\\server\share\folder"));
            XAssert.False(Tools.IsPathValidForSaveToDisk("relative"));
        }

        [Fact]
        public void Tools_PurgeDirectoryAndDeleteFileRemoveWhatExists()
        {
            string dir = Path.Combine(m_Temp, "purge");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "f.txt"), "x");
            Tools.PurgeDirectory(dir);
            XAssert.False(Directory.Exists(dir));
            // Purging a folder that is already gone must not throw, since xUnit fails the test on
            // any exception.
            Tools.PurgeDirectory(dir);

            string file = Path.Combine(m_Temp, "f.txt");
            File.WriteAllText(file, "x");
            Tools.DeleteFile(file);
            XAssert.False(File.Exists(file));
            // Deleting a file that is already gone must not throw either.
            Tools.DeleteFile(file);
        }

        [Fact]
        public void InstanceGuard_FirstCreatorWins()
        {
            InstanceGuard first = new InstanceGuard();
            // The second guard is made while the first is still alive, so it finds an existing
            // instance.
            InstanceGuard second = new InstanceGuard();
            try
            {
                XAssert.True(first.WasCreated);
                XAssert.False(second.WasCreated);
            }
            finally
            {
                // The finally block releases both guards even when an assertion fails, and it
                // disposes the second before the first.
                second.Dispose();
                first.Cancel();
                first.Dispose();
            }
        }
    }
}
