/*
 * Reads and writes plain text files of numbers, one value per line. SavePoints writes each point
 * as two lines, X then Y, and LoadPoints pairs values back in that order, so the two form a round
 * trip. Load reads a flat list of numbers instead and also turns boolean lines into 1 or 0. The
 * point methods catch any exception, print it to the console and return false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TELVAREN.Tools.Maths;
using System.Globalization;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public class ListLoader
    {
        public static bool SavePoints(IList<EVector> list, string path)
        {
            try
            {
                // FileMode.Create empties an existing file first, so afterwards the file holds
                // only this list.
                using (var sw = new StreamWriter(new FileStream(path, FileMode.Create)))
                    foreach (var vector in list)
                    {
                        // The doubles are formatted with the writer's default culture, so a comma
                        // may be the decimal mark; LoadPoints turns commas into dots before
                        // parsing.
                        sw.WriteLine(vector.X);
                        sw.WriteLine(vector.Y);
                    }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }
        public static IList<EVector> LoadPoints(string path)
        {
            var result = new List<EVector>();
            try
            {
                string line = "";
                using (
                    StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
                {

                    var vector = new EVector();
                    int counter = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        double currentValue;
                        // Parsing is invariant after the comma swap, so "1,5" and "1.5" both give
                        // 1.5; lines that fail are skipped but still counted.
                        if (Double.TryParse(line.Replace(",", ".").Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out currentValue))
                        {
                            if (counter % 2 == 0)
                            {
                                vector.X = currentValue;
                            }
                            else
                            {
                                vector.Y = currentValue;
                                result.Add(vector);
                                vector = new EVector();
                            }

                        }
                        // The counter advances on every line, parsed or not, so position decides
                        // the role: lines "1", "x", "2", "3" give one point (2, 3), and a final
                        // unpaired X is dropped.
                        counter++;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Reads a simple list of numbers, one per line; boolean lines are read as 1 or 0.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static IList<double> Load(string path)
        {
            // A missing file gives null; other I/O errors are not caught here and reach the
            // caller.
            if (!System.IO.File.Exists(path)) return null;

            var result = new List<double>();

            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    double currentValue;

                    if (Double.TryParse(line.Replace(",", ".").Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out currentValue))
                    {
                        result.Add(currentValue);
                    }
                    else
                    {
                        bool boolValue = false;

                        // Lines that are neither a number nor true or false add nothing.
                        if (bool.TryParse(line, out boolValue))
                        {
                            if (boolValue)
                                result.Add(1);
                            else
                                result.Add(0);
                        }
                    }

                }
            }


            return result;
        }
    }

}
