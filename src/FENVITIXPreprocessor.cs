using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SQLSuiteEventLib;


namespace Evmeria.FENVITIX.EventPreprocessor
{
    [Guid("DF8FF46E-F813-498C-A5BC-E5B5381BE0AB"),
    ProgId("EvmeriaFENVITIXEventPreprocessor.FENVITIXPreprocessor"),
    ClassInterface(ClassInterfaceType.None),
    ComVisible(true)]
    public class FENVITIXPreprocessor : IReportEventPreprocessor
    {
        /// <summary>
        /// Each field must be wrapped in double quotes and separated by '|', with inner quotes
        /// doubled. The header sets the column count and names. This method returns true or throws.
        /// </summary>
        private static bool ProcessCSV(String inputFileName, String outputFileName, List<String> unencrypedCols, string strSalt)
        {
            try
            {
                List<string> headerCols = new List<string>(20);
                string delimiter = "|";
                // The backslash makes the one-character delimiter literal inside the pattern and
                // the character class.
                String delimBlock = "\\" + delimiter;
                String quote = @"""";
                String subStrCSVRegEx;
                if (string.IsNullOrEmpty(quote)) { subStrCSVRegEx = String.Format(@"(([^{0}])*))(({0}(([^{0}])*))*", delimBlock); }
                else { subStrCSVRegEx = String.Format(@"({1}(([^{1}]|{1}{1})*){1})(({0}{1}(([^{1}]|{1}{1})*){1})*)", delimBlock, quote); };
                // Anchoring adds one outer group, so every group number is one higher than in
                // subStrCSVRegEx. In CSV, group 2 is the first field with its quotes, group 3 is
                // its inner text, group 6 is each later field with its leading delimiter and
                // quotes, and group 7 is that field's inner text.
                String CSVRegEx = @"(^" + subStrCSVRegEx + @")$";

                Regex subStrCSV;
                try
                {
                    subStrCSV = new Regex(subStrCSVRegEx);
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format(@"Failed to build a valid subStrCSVRegEx from the quote '{0}' and delim '{1}' strings generated Expression was /{3}/ returned error was: {4}", quote, delimiter, subStrCSVRegEx, ex.Message));
                };
                Regex CSV;
                try
                {
                    CSV = new Regex(CSVRegEx);
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format(@"Failed to build a valid RegEx from the quote '{0}' and delim '{1}' strings generated Expression was /{3}/ returned error was: {4}", quote, delimiter, CSVRegEx, ex.Message));
                };
                using (StreamWriter outputStreamWriter = new StreamWriter(outputFileName))
                using (StreamReader stream = new StreamReader(inputFileName))
                {
                    String header = null;
                    String nextInput = null;
                    int hdrCount;
                    /* Read in the header row and ensure that there are the correct number of columns */
                    header = stream.ReadLine() ?? "";
                    Match hdrMatches = CSV.Match(header);
                    /* Ensure a valid CSV line was found */
                    if (hdrMatches.Success)
                    {
                        outputStreamWriter.WriteLine(header);
                        hdrCount = hdrMatches.Groups[6].Captures.Count + 1 ; /* +1 as the first one is always contained outside the captures array */
                    }
                    else throw new Exception(String.Format("Failed to parse header\n\r\t{0}\n\rusing Regex\n\r\t{1}", header, CSVRegEx));
                    int lineNumber = 1;
                    // ComputeHash starts fresh on each call, so one instance serves every field.
                    SHA512Managed sha = new SHA512Managed();

                    /* read every line from input stream untill we reach the end of the file */
                    while ((nextInput = stream.ReadLine()) != null)
                    {
                        // This counts records, with the header as 1. Continuation lines read below
                        // are not counted.
                        lineNumber++;

                        string inputRead = nextInput;

                        /* Attempt to get enough lines for a valid csv line.  repeat until we have a valid line (might be only one line in input) */
                        while (true)
                        {
                            /* Test for a valid csv line of the correct number of csv colmns*/
                            Match lineMatches = CSV.Match(inputRead);
                            Match subColMatches = subStrCSV.Match(inputRead);
                            // A record is complete only when the whole text matches and has
                            // exactly as many fields as the header.
                            if (lineMatches.Success && lineMatches.Groups[6].Captures.Count + 1 == hdrCount)
                            {
                                /* We have the required number of csv fields, all we now need to do is hash them */

                                StringBuilder outputLine = new StringBuilder();
                                /* case match the first field */
                                if (unencrypedCols.Contains(hdrMatches.Groups[3].Value))
                                {
                                    outputLine.Append(lineMatches.Groups[2].Value);
                                }
                                else
                                {
                                    /* read the string, hash it, and write the binary value to the output file */
                                    byte[] hashedImportedBytes = sha.ComputeHash(UTF8Encoding.UTF8.GetBytes(lineMatches.Groups[3].Value + strSalt)); /* Deterministically hashed value - all uppercase*/
                                    // SHA-512 gives 64 bytes. BitConverter writes them as
                                    // "AB-CD-..." and removing the dashes leaves 128 uppercase hex
                                    // characters, which are then quoted.
                                    outputLine.Append(quote+BitConverter.ToString(hashedImportedBytes).Replace("-", "")+quote);
                                }
                                /* case match the remaining fields */
                                for (int hdrIndex = 0; hdrIndex < lineMatches.Groups[6].Captures.Count; hdrIndex++)
                                {
                                    // Columns are paired by position. The check above makes header
                                    // and data capture counts equal, so the indexes line up.
                                    if (unencrypedCols.Contains(hdrMatches.Groups[7].Captures[hdrIndex].Value))
                                    {
                                        // This capture already holds the leading '|' and the
                                        // quotes, so it is copied unchanged.
                                        outputLine.Append(lineMatches.Groups[6].Captures[hdrIndex].Value);
                                    }
                                    else
                                    {
                                        /* read the string, hash it, and write the binary value to the output file */

                                        byte[] hashedImportedBytes = sha.ComputeHash(UTF8Encoding.UTF8.GetBytes(lineMatches.Groups[7].Captures[hdrIndex].Value + strSalt));
                                        // Group 7 holds only the text between the quotes, with
                                        // doubled quotes kept as they are, so the delimiter is
                                        // added back here.
                                        outputLine.Append(delimiter + quote + BitConverter.ToString(hashedImportedBytes).Replace("-", "") + quote);
                                    }
                                }

                                /* write the completed line to output stream and move on to the next input line*/
                                outputStreamWriter.WriteLine(outputLine.ToString());
                                break;
                            }
                            
                            /* Test for more fields in the current line than the header has */
                            else if (subColMatches.Success && subColMatches.Groups[6].Captures.Count + 1 > hdrCount)
                            {
                                throw new Exception(String.Format(@"New line starting at line {0} contains a substring that is a valid csvString of {1} columns, so we definitly have an error", lineNumber, hdrCount));
                            }
                            else
                            {
                                /* Not got enough fields/columns in current line yet, so read in the next input line and append it */

                                if ((nextInput = stream.ReadLine()) != null)
                                {
                                    // ReadLine drops the line ending, so a field that spans lines
                                    // is rejoined with "\n" whatever the file used. Any hash of
                                    // that field covers the "\n".
                                    inputRead = inputRead + "\n" + nextInput;
                                }
                                else throw new Exception(String.Format("Reached end of input without completing line {0}.", lineNumber));
                                /* continue looping */
                            }
                        }
                    }
                }

                return true;
            }
            catch
            {
                throw;
            }
        }

        public void ProcessFile(string inputFileName, string outputFileName, string reportGuid)
        {

            // This section checks the name of the inputFileName, it then sets the 
            // unencryptedCols and salt variables appropriately 
            // This section is just a generic protocol for the FENVITIX project
            String strSalt = "DEFAULT_SALT_PLACEHOLDER";
            List<String> unencrypedCols;
            // The allow-list and salt are chosen by a case-sensitive file-name suffix. The names
            // are compared with the header names without their quotes.
            if (Path.GetFileName(inputFileName).EndsWith(@"Patient.csv"))
            {
                unencrypedCols = new List<string>(new[] { @"CARERECORDID", "AGE", "SEX", @"REGGP", @"USUALGP", @"REGDATE", @"REGSTATUS", @"DEREGDATE", @"DEREGREASON", @"DATEOFDEATH", @"PATTYPE", "ISCARER", "CARERREQUIRED", @"HEALTHAUTHORITY" });
                strSalt = "SALT_PLACEHOLDER_1";
            }
            else if (Path.GetFileName(inputFileName).EndsWith(@"Demographic.csv"))
            {
                unencrypedCols = new List<string>(new[] { @"CARERECORDID", @"ADDRESS1", @"POSTCODE", @"VALIDNHSNO", @"DATASHARINGFLAG" });
                strSalt = "SALT_PLACEHOLDER_2";
            }
            else if (Path.GetFileName(inputFileName).EndsWith(@"Staff.csv"))
            {
                unencrypedCols = new List<string>(new[] { @"STAFFID", @"STAFFROLE" });
                // Staff and Demographic share this salt, so equal text hashes to the same value in
                // both files.
                strSalt = @"SALT_PLACEHOLDER_2";
            }
            else
            {
                // For any other file name, every column is hashed with the default salt.
                unencrypedCols = new List<string>(0);
            }

            string logFileFolder = @"C:\FENVITIXPreprocessor";

            if (!Directory.Exists(logFileFolder))
            {
                Directory.CreateDirectory(logFileFolder);
            }
            // Opened for append, so entries from every run accumulate.
            StreamWriter logfile = new StreamWriter(logFileFolder + @"\FENVITIXPreprocessor.log",true);

            logfile.WriteLine(DateTime.Now + " FENVITIXPreprocessor Log Started!");

            try
            {
                logfile.WriteLine(DateTime.Now + " ProcessFile function called");
                // The timestamp becomes part of the format string, and {0} still takes the file
                // name.
                logfile.WriteLine(DateTime.Now + " input is : {0}", inputFileName);

                if (ProcessCSV(inputFileName, outputFileName, unencrypedCols, strSalt) == false)
                {
                    logfile.WriteLine(DateTime.Now + " Package failed to process file {0}", inputFileName);
                    try
                    {
                        System.IO.File.Delete(outputFileName);

                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    logfile.WriteLine(DateTime.Now + " Package completed successfully for input {0}", inputFileName);
                }
            }
            catch (Exception ex)
            {
                // The whole exception, including its stack trace, is logged before rethrowing so
                // the caller still sees the failure.
                logfile.WriteLine(DateTime.Now + @" "+ex);
                System.IO.File.Delete(outputFileName);
                throw;
            }
            finally
            {
                // Closing here flushes the log even when processing throws.
                logfile.Close();
            }
        }
    }
}
