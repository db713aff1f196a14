/*
 * Runs FENVITIXPreprocessor through the IReportEventPreprocessor interface on pipe-delimited,
 * quoted CSV written to a fresh temp folder, then reads back the ".out" file beside it. Expected
 * cells are rebuilt with the same SHA-512 scheme, so each test checks which columns pass through
 * and which salt the input file name selects. Failure and success tests also read only the log
 * text each run appends.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Evmeria.FENVITIX.EventPreprocessor;
using SQLSuiteEventLib;
using Xunit;

// Every run appends to the one log file, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evmeria.FENVITIX.EventPreprocessor.Tests
{
    public class FENVITIXPreprocessorTests
    {
        // Off Windows, .NET takes this whole name as one file in the working folder.
        const string LogFile = @"C:\FENVITIXPreprocessor\FENVITIXPreprocessor.log";

        /// <summary>
        /// Builds an expected hashed cell: SHA-512 of the UTF-8 bytes of text followed by salt, as
        /// uppercase hex inside double quotes. "Ann" with salt S hashes the string "AnnS".
        /// </summary>
        static string Hash(string text, string salt)
        {
            return "\"" + Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(text + salt))) + "\"";
        }

        static string InputFile(string fileName, string content)
        {
            // A new GUID folder per call lets tests reuse a file name, which picks the rules,
            // without their inputs or outputs colliding.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string inputFileName = Path.Combine(folder, fileName);
            File.WriteAllText(inputFileName, content);
            return inputFileName;
        }

        // Runs the plug-in as the host does, writing inputFileName + ".out".
        static void ProcessFile(string inputFileName)
        {
            IReportEventPreprocessor preprocessor = new FENVITIXPreprocessor();
            // The output path is always the input path plus ".out", and each run gets a fresh GUID
            // string as its third argument.
            preprocessor.ProcessFile(inputFileName, inputFileName + ".out", Guid.NewGuid().ToString());
        }

        static string[] Process(string fileName, string content)
        {
            string inputFileName = InputFile(fileName, content);
            ProcessFile(inputFileName);
            return File.ReadAllLines(inputFileName + ".out");
        }

        static string NewLogText(Action run)
        {
            // Remembers the log's length before the run, or 0 if it does not exist yet, so only
            // text written by this run is returned.
            long start = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            run();
            // FileMode.Open throws if the run left no log file behind.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read))
            {
                stream.Seek(start, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void PatientFileKeepsItsColumnsAndHashesTheRestAcrossLines()
        {
            // The quoted value "Bob\nSmith" spans two input lines but is one field, so its hash,
            // newline included, yields a single output line.
            string[] lines = Process("ReportPatient.csv",
                "\"CARERECORDID\"|\"NAME\"|\"AGE\"\n\"1\"|\"Ann\"|\"40\"\n\"2\"|\"Bob\nSmith\"|\"50\"\n");

            // The header row is copied unchanged; CARERECORDID and AGE stay plain while NAME is
            // hashed.
            Assert.Equal(new[]
            {
                "\"CARERECORDID\"|\"NAME\"|\"AGE\"",
                "\"1\"|" + Hash("Ann", "SALT_PLACEHOLDER_1") + "|\"40\"",
                "\"2\"|" + Hash("Bob\nSmith", "SALT_PLACEHOLDER_1") + "|\"50\"",
            }, lines);
        }

        [Fact]
        public void DemographicAndStaffFilesKeepTheirOwnColumnsAndShareASalt()
        {
            string[] demographic = Process("ReportDemographic.csv",
                "\"CARERECORDID\"|\"POSTCODE\"|\"STAFFROLE\"\n\"1\"|\"AB1 2CD\"|\"Nurse\"\n");
            string[] staff = Process("ReportStaff.csv",
                "\"STAFFID\"|\"POSTCODE\"|\"STAFFROLE\"\n\"7\"|\"AB1 2CD\"|\"Nurse\"\n");

            // Demographic files keep POSTCODE and hash STAFFROLE, Staff files do the reverse, and
            // both use the same salt.
            Assert.Equal("\"1\"|\"AB1 2CD\"|" + Hash("Nurse", "SALT_PLACEHOLDER_2"), demographic[1]);
            Assert.Equal("\"7\"|" + Hash("AB1 2CD", "SALT_PLACEHOLDER_2") + "|\"Nurse\"", staff[1]);
        }

        [Fact]
        public void AnyOtherFileNameHashesEveryColumnWithTheDefaultSalt()
        {
            // Equal values hash equally in every column, so the output is deterministic per salt.
            string[] lines = Process("Other.csv", "\"A\"|\"B\"\n\"x\"|\"x\"\n\"y\"|\"y\"\n");

            Assert.Equal(new[]
            {
                "\"A\"|\"B\"",
                Hash("x", "DEFAULT_SALT_PLACEHOLDER") + "|" + Hash("x", "DEFAULT_SALT_PLACEHOLDER"),
                Hash("y", "DEFAULT_SALT_PLACEHOLDER") + "|" + Hash("y", "DEFAULT_SALT_PLACEHOLDER"),
            }, lines);
        }

        [Theory]
        [InlineData("A|B\n\"1\"|\"2\"\n", "Failed to parse header")]
        [InlineData("\"A\"|\"B\"\n\"1\"|\"2\"|\"3\"\n", "contains a substring that is a valid csvString")]
        [InlineData("\"A\"|\"B\"\n\"1\"|\"2\n", "Reached end of input without completing line 2.")]
        public void MalformedInputThrowsAndIsLogged(string content, string message)
        {
            string inputFileName = InputFile("Other.csv", content);

            Exception ex = null;
            // Assert.Throws matches the exact type Exception, not a subclass; the lambda stores it
            // for the message checks.
            string log = NewLogText(() => ex = Assert.Throws<Exception>(() => ProcessFile(inputFileName)));

            Assert.Contains(message, ex.Message);
            // The log must hold the exception in its ToString form, type name first.
            Assert.Contains("System.Exception: " + ex.Message, log);
        }

        [Fact]
        public void GoodRunIsAppendedToTheLog()
        {
            string inputFileName = InputFile("Other.csv", "\"A\"\n\"x\"\n");

            string log = NewLogText(() => ProcessFile(inputFileName));

            Assert.Contains("FENVITIXPreprocessor Log Started!", log);
            Assert.Contains("Package completed successfully for input " + inputFileName, log);
        }
    }
}
