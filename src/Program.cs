/*
 * Searches a text file for a pattern whose characters lie a fixed stride apart: with delta d,
 * consecutive pattern characters must be d + 1 positions apart in the file, counting newlines and
 * ignoring '\r'. The file is first dealt round-robin into d + 1 temporary files, so each holds one
 * residue class of positions, and an ordinary contiguous KMP search over one of them finds strided
 * matches that start in that class. A table of cumulative line ends, built during the split, turns
 * a file position back into a zero-based line and column. The sub-files are searched in batches of
 * at most the thread count, each batch joined before the next, and then deleted.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace MultiThreadedSearch
{
    class Program
    {
        static string pattern;
        static int numofThreads;
        static string filePath;
        /// <summary>
        /// Stride gap: pattern characters must be delta + 1 positions apart; 0 gives a plain
        /// contiguous search over a single temporary file.
        /// </summary>
        static int delta;
        /// <summary>
        /// KMP table of length pattern.Length + 1: T[j] is the pattern index to resume at after a
        /// mismatch at j, -1 means step to the next text character, and T[pattern.Length] is where
        /// to resume after a full match.
        /// </summary>
        static int[] T;

        static long lg_LineCounterInFile;
        static long lg_CharCounterInFile;
        /// <summary>
        /// Maps a zero-based line index to the count of characters, '\r' excluded, up to and
        /// including that line's '\n', which is the position where the next line starts. For
        /// "ab\ncd" it holds {0:3, 1:5}.
        /// </summary>
        static Dictionary<long, long> charsPerLine_dict;

        /// <summary>
        /// Set by any search thread that completes a match; it is only ever set to true and is read
        /// after every thread has been joined.
        /// </summary>
        static bool flag_found = false;
        /// <summary>
        /// Deals each character to sub-file position % (delta + 1) while recording line ends. With
        /// delta 1, "abcd" becomes "ac" in threadFile0 and "bd" in threadFile1. This must finish
        /// before any search thread starts, since the threads read both the files and
        /// charsPerLine_dict.
        /// </summary>
        static void createDeltaFiles()
        {
            StreamWriter[] arrayStreams = new StreamWriter[delta + 1];
            charsPerLine_dict = new Dictionary<long, long>();

            for (int i = 0; i < delta + 1; i++)
                arrayStreams[i] = new StreamWriter(Environment.CurrentDirectory + "/threadFile" + i + ".txt", false, Encoding.UTF8);

            using (StreamReader reader = new StreamReader(filePath))
            {
                char[] charArray = new char[1024];
                int count;
                while ((count = reader.ReadBlock(charArray, 0, charArray.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Dropping '\r' before counting makes CRLF and LF files give the same
                        // positions.
                        if (charArray[i] == '\r')
                        {
                            continue;
                        }
                        else if (charArray[i] == '\n')
                        {
                            // The newline takes a position and goes to a sub-file like any other
                            // character, so it shifts the positions of everything after it.
                            arrayStreams[(int)(lg_CharCounterInFile % (delta + 1))].Write('\n');
                            lg_CharCounterInFile++;
                            charsPerLine_dict.Add(lg_LineCounterInFile, lg_CharCounterInFile);
                            lg_LineCounterInFile++;

                        }
                        else
                        {
                            arrayStreams[(int)(lg_CharCounterInFile % (delta + 1))].Write(charArray[i]);
                            lg_CharCounterInFile++;
                        }

                    }
                }
                // Closes the final line, which has no trailing '\n'; an empty file records {0:0},
                // and a file ending in '\n' gets an extra entry for the empty last line.
                charsPerLine_dict.Add(lg_LineCounterInFile, lg_CharCounterInFile);

            }

            for (int i = 0; i < delta + 1; i++)
                arrayStreams[i].Close();


        }


        /// <summary>
        /// Sub-files are taken from delta down to 0 in batches of numofThreads; with delta 4 and
        /// two threads the batches are {4,3}, {2,1} and {0}, the last one stopping at the i &lt; 0
        /// break.
        /// </summary>
        static void searchPattern()
        {
            createDeltaFiles();
            createKmpTable();

            long charsperThread = lg_CharCounterInFile / numofThreads;

            Thread[] arrayThreads = new Thread[numofThreads];
            ThreadReader[] arrayReaders = new ThreadReader[numofThreads];

            int i = delta;

            while (i >= 0)
            {
                int threadIndex = 0;
                for (; threadIndex < numofThreads; threadIndex++)
                {
                    if (i < 0)
                    {
                        break;
                    }

                    // i-- hands the current file index to the reader as its start position, then
                    // moves on to the next file.
                    arrayReaders[threadIndex] = new ThreadReader(0, lg_CharCounterInFile, Environment.CurrentDirectory + "/threadFile" + i + ".txt", i--);
                    arrayThreads[threadIndex] = new Thread(new ParameterizedThreadStart(kmpSearch));
                }

                for (int j = 0; j < threadIndex; j++)
                    arrayThreads[j].Start(arrayReaders[j]);
            

                // Joining the whole batch before building the next keeps at most numofThreads
                // searches running and makes writes to flag_found visible to the check below.
                for (int j = 0; j < threadIndex; j++)
                    arrayThreads[j].Join();
                
             
            }

            if (flag_found == false)
                Console.WriteLine("Not Found");

            deleteDeltaFiles();
        }

        /// <summary>
        /// Each delete is attempted on its own, so one failure is printed and the remaining files
        /// are still removed.
        /// </summary>
        private static void deleteDeltaFiles()
        {
            for (int i = 0; i < delta + 1; i++)
            {
                try
                {
                    File.Delete(Environment.CurrentDirectory + "/threadFile" + i + ".txt");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message + "/threadFile" + i + ".txt");
                }
            }
        }

        /// <summary>
        /// Runs KMP over one sub-file, whose neighbouring characters are delta + 1 apart in the
        /// original, printing "[line,column]" (both zero-based) for each match's first character.
        /// Matches from different threads print in scheduling order, not file order.
        /// </summary>
        private static void kmpSearch(object threadReader)
        {
            ThreadReader reader = (ThreadReader)threadReader;
            int i = 0;
            // i indexes the current block and j the pattern; j carries over between blocks, so a
            // match straddling a 1024-character read is still found.
            int j = 0;

            long lineIndex = 0;

            // charPosition is the position in the whole file, '\r' excluded, of the next
            // character read. This file's first character is startIndex, and each later one is
            // delta + 1 further on.
            long charPosition = reader.startIndex;

            bool flag_boundsAchieved = false;

            StreamReader sr;


            // Line and column of each currently matched pattern character, shifted along with j so
            // that index 0 holds the first character of the current match.
            long[] arr_line = new long[pattern.Length + 1];
            long[] arr_column = new long[pattern.Length + 1];


            using (sr = new StreamReader(new FileStream(reader.GetFilePath(), FileMode.Open, FileAccess.Read, FileShare.Read)))
            {

                char[] charArray = new char[1024];
                int count;

                while ((count = sr.ReadBlock(charArray, 0, charArray.Length)) > 0)
                {


                    while (i < count)
                    {


                        // Moves lineIndex to the line holding global position charPosition:
                        // the first line whose cumulative end count is above it. The Count check
                        // stops it past the last line.
                        while (charPosition >= charsPerLine_dict.GetValueOrDefault(lineIndex) && lineIndex < charsPerLine_dict.Count)
                        {
                            lineIndex++;
                        }

                        if (!(i < count))
                            break;

                        // Raises the reader's lower bound by delta + 1 when this position equals
                        // the cumulative end of lineIndex and the character is a newline; once
                        // that bound meets the upper bound, checkBounds enables the early exit
                        // below.
                        if (charPosition == charsPerLine_dict.GetValueOrDefault(lineIndex) && charArray[i] == '\n')
                            reader.lowerIncrement(delta + 1);

                        if (!(i < count))
                            break;

                        if (reader.checkBounds())
                            flag_boundsAchieved = true;

                        if (pattern[j] == charArray[i])
                        {
               
                            arr_line[j] = lineIndex;
                            arr_column[j] = charPosition - charsPerLine_dict.GetValueOrDefault(lineIndex - 1);

                            j++;
                            i++;

                            charPosition += delta + 1;

                            if (j == pattern.Length)
                            {
                                flag_found = true;

                                Console.WriteLine("[" + arr_line[0] + "," + arr_column[0] + "]");
                                // Keeps the positions of the pattern's longest proper border so
                                // overlapping matches continue: for "abab", T[4] is 2 and entries
                                // 2 and 3 move to 0 and 1.
                                for (int k = 0; k < T[j]; k++)
                                {
                                    arr_line[k] = arr_line[j - T[j] + k];
                                    arr_column[k] = arr_column[j - T[j] + k];
                                }

                                j = T[j];

                            }
                        }
                        else
                        {
                            // The same shift happens on a mismatch; i is not advanced, so the same
                            // text character is retried against the shorter prefix.
                            for (int k = 0; k < T[j]; k++)
                            {
                                arr_line[k] = arr_line[j - T[j] + k];
                                arr_column[k] = arr_column[j - T[j] + k];
                            }

                            j = T[j];

                            // -1 means no prefix can continue with this character, so it is
                            // skipped and the pattern restarts at 0.
                            if (j < 0)
                            {
                                i++;
                                charPosition += delta + 1;
                                j++;
                            }
                            // Once the bounds have met, the thread ends at the first mismatch that
                            // leaves no partial match pending.
                            if (flag_boundsAchieved == true && j == 0)
                            {
                                return;
                            }
                        }


                    }

                    // The inner loop only exits with i equal to count, so this resets i to 0 for
                    // the next block.
                    i -= count;

                }

            }
        }

        /// <summary>
        /// Builds T in one pass, with cnd trailing pos as the current border length. For "abab" it
        /// gives [-1, 0, -1, 0, 2].
        /// </summary>
        static void createKmpTable()
        {
            T = new int[pattern.Length + 1];

            T[0] = -1;
            int pos = 1;
            int cnd = 0;

            while (pos < pattern.Length)
            {
                // When pos extends the border, its fallback equals cnd's, because a mismatch here
                // would also mismatch there.
                if (pattern[pos] == pattern[cnd])
                    T[pos] = T[cnd];
                else
                {
                    T[pos] = cnd;
                    while (cnd >= 0)
                    {
                        if (pattern[pos] == pattern[cnd])
                            break;

                        cnd = T[cnd];
                    }

                }
                pos++;
                cnd++;
            }

            // The final entry is the border length of the whole pattern, used after a complete
            // match.
            T[pos] = cnd;

        }


        /// <summary>
        /// Argument order is file, pattern, thread count, delta. A thread count that fails to parse,
        /// or is below 1, runs one thread.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");
            pattern = args[1];
            filePath = Path.Combine(Environment.CurrentDirectory, args[0]);
            Int32.TryParse(args[2], out numofThreads);
            if (numofThreads < 1)
                numofThreads = 1;

            // A delta that fails to parse is left at 0, which gives a contiguous search.
            Int32.TryParse(args[3], out delta);

            searchPattern();
        }
        class ThreadReader
        {
            public long upperBound_line;
            public long lowerBound_line;
            public long lineNumber;
            public int startIndex { get; } 

            protected string filepath { get; }

            public ThreadReader(long lowerBound_line, long upperBound_line, string filepath, int startIndex)
            {

                this.upperBound_line = upperBound_line;
                this.lowerBound_line = lowerBound_line;
                this.filepath = filepath;
                lineNumber = 0;
                this.startIndex = startIndex;
            }

            public void lowerIncrement(long bytes)
            {
                lowerBound_line += bytes;
            }
            public void lineIncrement()
            {
                lineNumber++;
            }
            public long getLineNumber()
            {
                return lineNumber;
            }
            public long getLowerBound()
            {
                return lowerBound_line;
            }
            public long getUpperBound()
            {
                return upperBound_line;
            }
            /// <summary>
            /// True when the lower bound, raised only by lowerIncrement, has reached the upper
            /// bound set at construction.
            /// </summary>
            public bool checkBounds()
            {
                return lowerBound_line == upperBound_line;
            }

            public string GetFilePath()
            {
                return filepath;
            }



        }
    }
}
