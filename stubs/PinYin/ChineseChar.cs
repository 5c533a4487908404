// Stands in for ChineseChar of the Visual Studio International Pack (ChnCharInfo.dll): a character's pinyin readings
// ("ZHONG1"; neutral tone 5), read from Debian's rime-data-terra-pinyin. That table is for traditional script and lists
// most readings unweighted, so readings are ordered by the syllable weights of rime-data-pinyin-simp (toneless, for
// simplified script; a dependency of rime-data-wubi), then by terra's weights. A reading only pinyin-simp gives a
// character comes with the neutral tone.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.International.Converters.PinYinConverter
{
    public class ChineseChar
    {
        public ChineseChar(char ch)
        {
            if (!ChnCharInfo.PinyinTable.Readings.TryGetValue(ch, out ReadOnlyCollection<string> pinyins))
                throw new System.NotSupportedException("Not a known Chinese character: " + ch);
            Pinyins = pinyins;
        }

        public ReadOnlyCollection<string> Pinyins { get; }
    }
}

namespace ChnCharInfo
{
    static class PinyinTable
    {
        internal static readonly Dictionary<char, ReadOnlyCollection<string>> Readings = Load();

        static Dictionary<char, ReadOnlyCollection<string>> Load()
        {
            var simp = Rows("pinyin_simp").Where(f => f.Length > 2).ToDictionary(f => f[0] + f[1], f => double.Parse(f[2], CultureInfo.InvariantCulture));
            var rows = Rows("terra_pinyin").Select(f => (c: f[0][0], py: f[1], w: f.Length > 2 ? double.Parse(f[2].TrimEnd('%'), CultureInfo.InvariantCulture) : 100)).ToList();
            var known = new HashSet<string>(rows.Select(r => r.c + r.py.TrimEnd('1', '2', '3', '4', '5')));
            rows.AddRange(simp.Keys.Where(k => !known.Contains(k)).Select(k => (c: k[0], py: k.Substring(1), w: 100.0)));
            return rows.GroupBy(r => r.c).ToDictionary(g => g.Key, g => g
                .OrderByDescending(r => simp.TryGetValue(r.c + r.py.TrimEnd('1', '2', '3', '4', '5'), out double s) ? s : 0)
                .ThenByDescending(r => r.w)
                .Select(r => (char.IsDigit(r.py[^1]) ? r.py : r.py + "5").ToUpperInvariant()).ToList().AsReadOnly());
        }

        // single-character entries of a rime dictionary: text, code, weight
        static IEnumerable<string[]> Rows(string dict)
        {
            return File.ReadLines("/usr/share/rime-data/" + dict + ".dict.yaml").SkipWhile(l => l != "...")
                .Select(l => l.Split('\t')).Where(f => f.Length > 1 && f[0].Length == 1);
        }
    }
}
