using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Lorvator.Languages
{
    public static class Strings
    {
        /// <summary>
        /// Each label's value is its string ID in the string table.
        /// </summary>
        public enum Label
        {
            Loading_presentations___ = 962,
        }
    }

    /// <summary>
    /// The string table shipped with the program (Strings.csv: ID,Label,English). Only English is
    /// shipped; other cultures fall back to it.
    /// </summary>
    public class ReadCsv
    {
        private static ReadCsv sharedLocalizer;
        private readonly Dictionary<int, string> strings = new Dictionary<int, string>();

        private ReadCsv(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split(new[] { ',' }, 3);
                int id;
                if (fields.Length == 3 && int.TryParse(fields[0], out id))
                    strings[id] = fields[2];
            }
        }

        public static ReadCsv SharedLocalizer
        {
            get
            {
                return sharedLocalizer ?? (sharedLocalizer = new ReadCsv(Path.Combine(ActionPoint.ActionPoint.AssemblyDirectory, "Strings.csv")));
            }
        }

        public static bool IsEnglish
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en"; }
        }

        public string GetStringID(int id)
        {
            string text;
            return strings.TryGetValue(id, out text) ? text : string.Empty;
        }

        public string this[Strings.Label label]
        {
            get { return GetStringID((int)label); }
        }
    }
}
