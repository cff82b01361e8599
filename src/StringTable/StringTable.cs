using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StringTable
{
    // The program's texts by id, read once from the embedded Strings.txt (one "id<TAB>text" a line,
    // with \r, \n, \t and \\ escaped).
    public static class StringTable
    {
        private static Dictionary<int, string> texts;

        public static string Resolve(int id)
        {
            if (texts == null)
            {
                throw new InvalidOperationException("The string table is not loaded.");
            }
            return texts[id];
        }

        internal static void Load()
        {
            if (texts != null)
            {
                return;
            }
            Dictionary<int, string> table = new Dictionary<int, string>();
            using (Stream stream = typeof(StringTable).Assembly.GetManifestResourceStream("StringTable.Strings.txt"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                    {
                        table[int.Parse(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                    }
                }
            }
            texts = table;
        }

        private static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'r' ? '\r' : c == 'n' ? '\n' : c == 't' ? '\t' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
