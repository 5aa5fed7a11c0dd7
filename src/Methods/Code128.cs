using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Encodes text as a Code 128 barcode: its symbol values (start, data, check value, stop) and the
    /// widths of their bars and spaces.
    /// </summary>
    internal static class Code128
    {
        /// <summary>
        /// The bar and space widths of each symbol value, 0 to 105, and of Stop (106).
        /// </summary>
        private static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        /// <summary>The value a function is sent as in the code set it is sent in.</summary>
        public static int FunctionValue(CodeFunction function, CodeSet codeSet)
        {
            switch (function)
            {
                case CodeFunction.FNC1: return 102;
                case CodeFunction.FNC2: return 97;
                case CodeFunction.FNC3: return 96;
                case CodeFunction.FNC4: return codeSet == CodeSet.CodeA ? 101 : 100;
                case CodeFunction.CodeA: return 101;
                case CodeFunction.CodeB: return 100;
                case CodeFunction.CodeC: return 99;
                case CodeFunction.ShiftA:
                case CodeFunction.ShiftB: return 98;
                case CodeFunction.StartA: return 103;
                case CodeFunction.StartB: return 104;
                case CodeFunction.StartC: return 105;
                default: return 106;
            }
        }

        /// <summary>
        /// Splits the text into runs of one code set: an even run of four or more digits goes in
        /// Code C, control characters in Code A, the rest in Code B.
        /// </summary>
        public static List<CodeSetEntry> Split(string text)
        {
            var entries = new List<CodeSetEntry>();
            int i = 0;
            while (i < text.Length)
            {
                int digits = 0;
                while (i + digits < text.Length && char.IsDigit(text[i + digits]))
                {
                    digits++;
                }
                CodeSetEntry entry;
                if (digits >= 4)
                {
                    // An odd run leaves its first digit to the code set before it.
                    if (digits % 2 == 1)
                    {
                        Add(entries, CodeSet.CodeB, text[i] - 32);
                        i++;
                        digits--;
                    }
                    entry = entries.LastOrDefault();
                    if (entry == null || entry.CodeSet != CodeSet.CodeC)
                    {
                        entry = new CodeSetEntry(CodeSet.CodeC, false);
                        entries.Add(entry);
                    }
                    for (int end = i + digits; i < end; i += 2)
                    {
                        entry.Values.Add(int.Parse(text.Substring(i, 2)));
                    }
                }
                else
                {
                    char c = text[i];
                    if (c < 32)
                    {
                        Add(entries, CodeSet.CodeA, c + 64);
                    }
                    else
                    {
                        Add(entries, CodeSet.CodeB, c - 32);
                    }
                    i++;
                }
            }
            return entries;
        }

        /// <summary>
        /// The symbol values of the text: start, data (with a code switch between runs), the check
        /// value (modulo 103) and Stop.
        /// </summary>
        public static List<int> Encode(string text)
        {
            List<CodeSetEntry> entries = Split(text);
            var values = new List<int>();
            CodeSet current = entries.Count > 0 ? entries[0].CodeSet : CodeSet.CodeB;
            values.Add(FunctionValue(current == CodeSet.CodeA ? CodeFunction.StartA : current == CodeSet.CodeC ? CodeFunction.StartC : CodeFunction.StartB, current));
            foreach (CodeSetEntry entry in entries)
            {
                if (entry.CodeSet != current)
                {
                    values.Add(FunctionValue(entry.CodeSet == CodeSet.CodeA ? CodeFunction.CodeA : entry.CodeSet == CodeSet.CodeC ? CodeFunction.CodeC : CodeFunction.CodeB, current));
                    current = entry.CodeSet;
                }
                if (entry.SetFNC1)
                {
                    values.Add(FunctionValue(CodeFunction.FNC1, current));
                }
                values.AddRange(entry.Values);
            }
            int check = values[0];
            for (int position = 1; position < values.Count; position++)
            {
                check += position * values[position];
            }
            values.Add(check % 103);
            values.Add(FunctionValue(CodeFunction.Stop, current));
            return values;
        }

        /// <summary>The widths of the bars and spaces, bar first, of the symbol values in turn.</summary>
        public static string Bars(IEnumerable<int> values)
        {
            var bars = new StringBuilder();
            foreach (int value in values)
            {
                bars.Append(Patterns[value]);
            }
            return bars.ToString();
        }

        private static void Add(List<CodeSetEntry> entries, CodeSet codeSet, int value)
        {
            CodeSetEntry entry = entries.LastOrDefault();
            if (entry == null || entry.CodeSet != codeSet)
            {
                entry = new CodeSetEntry(codeSet, false);
                entries.Add(entry);
            }
            entry.Values.Add(value);
        }
    }
}
