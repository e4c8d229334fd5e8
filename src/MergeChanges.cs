using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;

namespace ParseChanges
{
    class Program //PROGRAM STARTS HERE
    {
        /// <summary>
        /// Holds the tick keys of the stored sections, in the order they were added.
        /// </summary>
        static ArrayList alSecDates = new ArrayList();
        static string separatorLine = null; // Line with "-------------------------------"
        /// <summary>
        /// Maps tick key to Section. Its keys are the same values as in alSecDates.
        /// </summary>
        static Hashtable htSecs = new Hashtable();
        static void Main(string[] args)
        {
            if (args.Length == 0) // Without command line args display usage information
            {
                Console.WriteLine("Usage: MergeChanges [FullPath\\File1] [FullPath\\File2] ...");
                return;
            }
            // If one or more args are passed as command line args then loop through the changes files supplied
            for (int i = 0; i < args.Length; i++)
            {
                string changesFile = args[i];
                // Reset for each file. A section with no '@' line keeps the key of the previous
                // section in the same file.
                long lSecDate = 0;
                Section sec = null;

                StreamReader srCasaChanges;
                try
                {
                    srCasaChanges = new StreamReader(changesFile);
                }
                catch {
                    Console.Error.WriteLine("file does not exist");
                    // An unreadable file is reported and skipped, and the remaining files are
                    // still processed.
                    continue;
                }

                string line = srCasaChanges.ReadLine();

                while (line != null)
                {
                    if (line.StartsWith("---------------"))
                    {
                        // The first separator read from any file is printed once more after all
                        // sections.
                        if (separatorLine == null) { separatorLine = line; }
                        if (sec != null) // Add section object to hashtable
                        {
                            // The first section seen for a timestamp is kept. A later section with
                            // the same tick value, from the same or another file, is discarded.
                            if (!htSecs.Contains(lSecDate))
                            {  htSecs.Add(lSecDate, sec);
                               alSecDates.Add(lSecDate);
                            }
                        }

                        // Create new section object to hold lines until next separator and add separator line
                        sec = new Section();
                        sec.AddLine(line);
                        // Move past the separator so it is not handled again below. The new line
                        // may be null at end of file.
                        line = srCasaChanges.ReadLine();
                    }

                    if (line != null && line.Contains("@") && !sec.HasDateLine) // Detects the first email name line @username of a section
                    {
                        // The date is everything before the first '-'. It must split into at least
                        // six fields: weekday, month, day, time, zone, year. For example, "Mon Mar
                        // 4 10:15:00 CET 2013 " gives month "Mar", day "4", time "10:15:00", zone
                        // "CET" and year "2013".
                        string dateSegment = line.Substring(0, line.IndexOf("-"));
                        string[] dmy = dateSegment.Split(new string[] { " ", "  " }, StringSplitOptions.RemoveEmptyEntries);
                        string sMonth = dmy[1];
                        string sDay = dmy[2];
                        string sTime = dmy[3];
                        string sTZ = dmy[4];
                        string sYear = dmy[5];
                        string[] hms = sTime.Split(':');
                        // An unknown month name gives 0 from GetMonth, and DateTime then throws
                        // ArgumentOutOfRangeException.
                        DateTime dtCurr = new DateTime(int.Parse(sYear), GetMonth(sMonth), int.Parse(sDay), int.Parse(hms[0]), int.Parse(hms[1]), int.Parse(hms[2]));

                        // Work out local time to enhance the date time sorting
                        if (sTZ.Equals("IST"))
                        {
                            dtCurr = dtCurr.AddHours(-12);
                            dtCurr = dtCurr.AddMinutes(-30);
                        }
                        if (sTZ.Equals("CET"))  // UT 1hr ahead
                        {
                            dtCurr = dtCurr.AddHours(-8);
                        }

                        // The key is the adjusted time in ticks, so sorting and duplicate checks
                        // use the normalised time rather than the written one.
                        lSecDate = dtCurr.Ticks; // Do after datetime manipulation as this is used for hash table key and sorting
                    }
                    // A file must begin with a separator line, because sec is null until one has
                    // been read.
                    if (line != null) { sec.AddLine(line); }
                    line = srCasaChanges.ReadLine();
                }
                srCasaChanges.Close();
                // Store the last section of the file, which no separator follows, under the same rule
                if (sec != null && !htSecs.Contains(lSecDate))
                {  htSecs.Add(lSecDate, sec);
                   alSecDates.Add(lSecDate);
                }
            }

            WriteOutSections(htSecs); // Write out all sections in sorted descending order
            Console.WriteLine(separatorLine);
        }

        /// <summary>
        /// Sorts sections by date descending, gets each section in turn and writes
        /// out as formatted text to Standard Out (for easy file redirect).
        /// </summary>
        /// <param name="ht"></param>
        private static void WriteOutSections(Hashtable ht)
        { // Sort descending
            alSecDates.Sort();
            // Sorted ascending, so walking from the end prints the newest entry first.
            for (int i = alSecDates.Count; i > 0; i--)
            {
                Section sec = (Section)ht[alSecDates[i-1]];
                Console.WriteLine(sec.GetSection());
            }
        }

        /// <summary>
        /// Returns month number which corresponds to argument month string in 3 letter format
        /// </summary>
        /// <param name="sMon"></param>
        /// <returns></returns>
        private static int GetMonth(string sMon)
        {
            switch (sMon)
            {
                case "Jan": return 1;
                case "Feb": return 2;
                case "Mar": return 3;
                case "Apr": return 4;
                case "May": return 5;
                case "Jun": return 6;
                case "Jul": return 7;
                case "Aug": return 8;
                case "Sep": return 9;
                case "Oct": return 10;
                case "Nov": return 11;
                case "Dec": return 12;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Holds lines of a section of the commit file
    /// </summary>
    class Section
    {
        private StringBuilder sb = new StringBuilder(); // Holds the lines of a section (everything after a separator)

        /// <summary>
        /// True once the date line, the first '@' line, has been added. A later '@' line is a change line.
        /// </summary>
        public bool HasDateLine { get; private set; }

        /// <summary>
        /// Adds a line to the buffer making a section of the commit file
        /// </summary>
        /// <param name="line"></param>
        public void AddLine(String line)
        {
            // Empty lines are dropped, and the date line is followed by one blank line.
            if (line.Length > 0) { sb.AppendLine(line); }
            if (line.Contains("@") && !HasDateLine) { sb.AppendLine(); HasDateLine = true; } // Add blank line for formatting
        }

        /// <summary>
        /// Returns a string containing an entire section
        /// </summary>
        /// <returns></returns>
        public string GetSection()
        {
            return sb.ToString();
        }
    }
}
