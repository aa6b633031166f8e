/*
 * Builds an in-memory index of a contractor's price worksheet and looks up estimate lines in it,
 * plus a helper that converts legacy .xls files to .xlsx with LibreOffice. Build reads the sheet
 * top to bottom. Rows whose first cell is an integer become price items. Other rows can switch the
 * current block, and that block sets each item's category and resource group. Resolve first tries
 * the normalized name and then a fuzzy match on digits and consonant skeletons. It then prefers
 * rows from the wanted resource group and leaves the final choice to Units.Pick.
 */
using System.Diagnostics;
using System.Text;
using ClosedXML.Excel;

namespace Fensario.Core;

/// <summary>Позиции прайса подрядчика: имя → строки, цена, ед. изм., категория.</summary>
public sealed class PriceIndex
{
    public PriceLayout Layout => _layout;

    /// <summary>
    /// Normalized name → worksheet row numbers in sheet order. A name repeated in the price adds
    /// rows to the same list.
    /// </summary>
    private readonly Dictionary<string, List<int>> _byName = new();
    private readonly Dictionary<string, string> _rawName = new();  // Имя в верхнем рег. → исходное имя из файла
    private readonly Dictionary<int, string> _unit  = new();   // Строка → Ед.изм.
    private readonly Dictionary<int, string> _unitRaw  = new();// Строка → Ед.изм. как в файле
    private readonly Dictionary<int, string> _code  = new();   // Строка → код позиции
    private readonly Dictionary<int, double> _price = new(); // Строка → Цена руб.
    private readonly Dictionary<int, string> _cat   = new(); // Строка → внутренняя категория
    /// <summary>
    /// Block.None marks items that come before any recognized header or after a total row. Resolve
    /// lets such rows match any resource group.
    /// </summary>
    private readonly Dictionary<int, Block>  _block = new(); // Строка → в каком блоке позиция

    /// <summary>
    /// Abc4 stays in effect unless Build receives another layout.
    /// </summary>
    private PriceLayout _layout = PriceLayout.Abc4;
    /// <summary>
    /// Filled once, on the first Loose call. It holds only names that contain digits, with their
    /// digit runs and skeletons precomputed.
    /// </summary>
    private List<(List<int> Rows, string Name, List<string> Dims, HashSet<string> Skel)>? _loose;
    public const int PriceCol = 6; // колонка F

    /// <summary>
    /// Single pass in which the block state carries over from row to row. For an empty sheet, last
    /// is 0, the loop never runs and the index is empty.
    /// </summary>
    public static PriceIndex Build(IXLWorksheet rs, MaterialKeywords mat, PriceLayout? layout = null)
    {
        var index = new PriceIndex { _layout = layout ?? PriceLayout.Abc4 };
        var cols  = index._layout;
        var last  = rs.LastRowUsed()?.RowNumber() ?? 0;

        var block = Block.None;
        for (var r = 1; r <= last; r++)
        {
            var no   = Cells.S(rs.Cell(r, 1));
            var code = Cells.S(rs.Cell(r, cols.Code));
            var name = Cells.S(rs.Cell(r, cols.Name));

            // «1 2 3» — заголовочный ряд, не позиция, даже если №№ совпал с порядковым.
            var header = no == "1" && Cells.S(rs.Cell(r, 2)) == "2" && Cells.S(rs.Cell(r, 3)) == "3";
            // A blank or missing price cell is stored as 0.0, so such a row can still be matched.
            if (Cells.IsInt(no) && !header)
            {
                // Позиция прайса: №п/п — целое, и не номерной ряд в шапке.
                index._price[r] = Cells.Num(rs.Cell(r, cols.Price)) ?? 0.0;
                index._cat[r]   = Categorize(block, name, mat);
                index._block[r] = block;
                index._unit[r]  = Units.Norm(Cells.S(rs.Cell(r, cols.Unit)));
                index._unitRaw[r]  = Cells.S(rs.Cell(r, cols.Unit));
                index._code[r]  = code;

                if (name.Length > 0)
                {
                    // The first spelling seen for a normalized key is kept as its raw name. Later
                    // duplicates only add their row.
                    var norm = Cells.NormName(name);
                    if (!index._byName.TryGetValue(norm, out var bucket))
                    {
                        index._byName[norm] = bucket = new List<int>();
                        index._rawName[norm] = name;
                    }
                    bucket.Add(r);
                }
            }
            else
            {
                // Заголовок группы ресурсов / Итого / примечание к смете
                var row = new[] { no, code, name, Cells.S(rs.Cell(r, cols.Unit)) };
                // The order of checks matters. A row such as "ИТОГО по материальным ресурсам" hits
                // ИТОГО first and resets the block to None rather than starting Materials. A row
                // that matches no keyword leaves the current block unchanged.
                var t   = Cells.Fold(string.Join(' ', row).ToUpperInvariant());
                if (t.Contains("ИТОГО") || t.Contains("ВСЕГО") ||
                    t.Contains("ТРАНСПОРТН") || t.Contains("ЗАГОТОВИТЕЛЬН"))
                    block = Block.None;
                else if (t.Contains("ТРУДОВЫЕ РЕСУРСЫ"))            block = Block.Labour;
                else if (t.Contains("СТРОИТЕЛЬНЫЕ МАШИНЫ") ||
                         t.Contains("МАШИНЫ И МЕХАНИЗМ"))           block = Block.Machines;
                else if (t.Contains("ИНЕРТН"))                      block = Block.Inert;
                else if (t.Contains("КАБЕЛЬ") || t.Contains("ПРОВОДНИК")) block = Block.Cable;
                else if (t.Contains("МЕТАЛЛОКОНСТРУКЦ"))             block = Block.Metal;
                else if (t.Contains("ОБОРУДОВАНИЕ"))                 block = Block.Equipment;
                else if (t.Contains("МАТЕРИАЛЬНЫЕ РЕСУРСЫ") ||
                         t.Contains("МАТЕРИАЛЫ И КОНСТРУКЦИИ") ||
                         t.Contains("СТРОИТЕЛЬНЫЕ МАТЕРИАЛЫ"))      block = Block.Materials;
            }
        }
        return index;
    }

    private enum Block { 
        None, 
        Labour, 
        Machines, 
        Materials, 
        Cable, 
        Inert, 
        Metal, 
        Equipment 
    }
    /// <summary>
    /// Inside a block, the block alone decides the category, except that labour rows naming
    /// МАШИНИСТ are split off. Outside any block, the keyword lists decide: cable is checked before
    /// inert, and the fallback is МАТ.
    /// </summary>
    private static string Categorize(Block block, string name, MaterialKeywords mat)
    {
        var u = name.ToUpperInvariant();
        return block switch
        {
            Block.Labour   => u.Contains("МАШИНИСТ") ? "МАШИНИСТ" : "ТРУД",
            Block.Machines => "МАШ",
            Block.Cable    => "КАБЕЛЬ",
            Block.Inert    => "ИНЕРТ",
            Block.Metal    => "МЕТАЛЛ",
            Block.Equipment=> "ОБОРУД",
            Block.Materials=> "МАТ",
            _ => mat.Cable.Any(k => u.Contains(k.ToUpperInvariant())) ? "КАБЕЛЬ"
               : mat.Inert.Any(k => u.Contains(k.ToUpperInvariant())) ? "ИНЕРТ"
               : "МАТ"
        };
    }

    /// <summary>
    /// Cable, Inert, Metal, Equipment, Materials and None all fall into the Material group.
    /// </summary>
    private static ResGroup GroupOfBlock(Block b) => b switch
    {
        Block.Labour   => ResGroup.Labour,
        Block.Machines => ResGroup.Machines,
        _              => ResGroup.Material
    };

    /// <summary>Группа строки сметы по ед. изм. (чел.-ч / маш.-ч) или по названию.</summary>
    public static ResGroup GroupOfLine(string name, string unit)
    {
        // The unit wins over the name. A line whose normalized unit is ЧЕЛЧ is Labour whatever its
        // name. Only when neither unit matches can a name whose normalized form starts with
        // ЗАТРАТЫТРУДА make it Labour.
        var u = Units.Norm(unit);
        if (u == "ЧЕЛЧ")  return ResGroup.Labour;
        if (u == "МАШЧ")  return ResGroup.Machines;
        if (Cells.NormName(name).StartsWith("ЗАТРАТЫТРУДА")) return ResGroup.Labour;
        return ResGroup.Material;
    }

    public static string GroupName(ResGroup g) => g switch
    {
        ResGroup.Labour   => "ТРУДОВЫЕ",
        ResGroup.Machines => "МАШИНЫ",
        _                 => "МАТЕРИАЛЫ/ОБОРУД."
    };

    /// <summary>
    /// info starts with the wanted group as both wanted and got, zero candidates and a flag for an
    /// empty code. These are the values the caller sees when the name is empty or nothing matches.
    /// </summary>
    public PriceHit? Resolve(string code, string name, string unit, out MatchInfo info)
    {
        var want = GroupOfLine(name, unit);
        info = new MatchInfo(want, want, 0, string.IsNullOrWhiteSpace(code));
        if (name.Length == 0) return null;

        var norm = Cells.NormName(name);
        string? looseFrom = null;
        if (!_byName.TryGetValue(norm, out var rows))
        {
            // Fuzzy fallback. looseFrom records the raw price name that was matched, so the caller
            // can tell this hit from an exact one.
            if (ByContainedName(name) is not { } loose) return null;
            (rows, looseFrom) = loose;
        }

        Block BlockOf(int r) => _block.TryGetValue(r, out var b) ? b : Block.None;
        bool Group(int r) => BlockOf(r) == Block.None || GroupOfBlock(BlockOf(r)) == want;

        var onGroup = rows.Where(Group).ToList();
        // If no row belongs to the wanted group, all rows with that name are used instead of
        // failing.
        var src     = onGroup.Count > 0 ? onGroup : rows;

        string U(int r) => _unit[r];
        // A code match counts only when the estimate line has a code, so two empty codes never
        // count as exact.
        bool Exact(int r) => code.Length > 0 && _code[r] == code;
        var hit = Units.Pick(src, unit, U, Exact);
        if (hit is null) return null;

        var hitBlock = BlockOf(hit.Row);
        // A hit without a block reports got = want, so it never shows up as a group mismatch.
        var got = hitBlock == Block.None ? want : GroupOfBlock(hitBlock);
        var hitUnit = _unit[hit.Row];
        // Candidates counts rows in src that share the hit's normalized unit. Example: three rows
        // with the name, two in М and one in Т, and a hit on М gives 2.
        info = info with
        {
            Got        = got,
            Candidates = src.Count(r => _unit[r] == hitUnit),
            LooseFrom  = looseFrom
        };
        return hit;
    }

    /// <summary>
    /// Нестрогий поиск по названию: позиция прайса с теми же числами в названии,
    /// все «скелеты» слов которой (согласные) входят в название строки сметы.
    /// Побеждает позиция с наибольшей суммарной длиной скелетов; при равенстве — null.
    /// </summary>
    private (List<int> Rows, string Name)? ByContainedName(string name)
    {
        // Both names must contain digits, and the digit runs must be equal in order. A normalized
        // name with 12, then a letter, then 3 gives [12, 3] and does not match [3, 12].
        var dims = Dims(name);
        if (dims.Count == 0) return null;
        var skel = Skeletons(name);
        if (skel.Count == 0) return null;

        (List<int>, string)? best = null;
        var bestLen = 0;
        var tie     = false;
        // A tie is noted only against the current best. For example, lengths 10 and 10 set the
        // tie, but a later 12 clears it and wins.
        foreach (var (rows, raw, rDims, rSkel) in Loose())
        {
            if (rows.Count == 0) continue;
            if (!rDims.SequenceEqual(dims)) continue;
            // A candidate with no skeletons is skipped, so shared numbers alone never make a
            // match.
            if (rSkel.Count == 0 || !rSkel.All(skel.Contains)) continue;
            var len = rSkel.Sum(w => w.Length);
            if (len > bestLen)
            {
                best = (rows, raw);
                bestLen = len;
                tie = false;
            } else if (len == bestLen) {
                tie = true;
            }
        }
        return tie ? null : best;
    }

    private static List<string> Dims(string name)
    {
        var norm = Cells.NormName(name);
        var dims = new List<string>();
        // Collects maximal runs of digits. Other characters only separate runs.
        for (var i = 0; i < norm.Length;)
        {
            if (!char.IsDigit(norm[i])) { i++; continue; }
            var j = i;
            while (j < norm.Length && char.IsDigit(norm[j])) j++;
            dims.Add(norm[i..j]);
            i = j;
        }
        return dims;
    }

    private static readonly char[] WordBreaks = { ' ', '\t', '\n', '\r', ',', '.', ';', ':', '/', '\\', '(', ')', '"', '\'', '«', '»', '-', '–' };
    
    /// <summary>
    /// Й, Ь and Ъ are dropped along with the vowels, so a word normalizing to КАБЕЛЬ gives the
    /// skeleton КБЛ.
    /// </summary>
    private const string Vowels = "АЕЁИОУЫЭЮЯЙЬЪAEIOUY";

    private static HashSet<string> Skeletons(string name)
    {
        var skels = new HashSet<string>(StringComparer.Ordinal);
        foreach (var word in name.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var s = Skeleton(word);
            // Skeletons shorter than three letters are dropped, so short words and prepositions do
            // not take part in matching.
            if (s.Length >= 3) skels.Add(s);
        }
        return skels;
    }

    private static string Skeleton(string word)
    {
        var sb   = new StringBuilder(word.Length);
        var norm = Cells.NormName(word);
        foreach (var c in norm)
            if (char.IsLetter(c) && !Vowels.Contains(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Names without a raw spelling or without digits are left out, since ByContainedName could
    /// never accept them.
    /// </summary>
    private List<(List<int>, string Name, List<string> Dims, HashSet<string> Skel)> Loose()
    {
        if (_loose is not null) return _loose;
        _loose = new List<(List<int>, string, List<string>, HashSet<string>)>();
        foreach (var (norm, rows) in _byName)
        {
            if (!_rawName.TryGetValue(norm, out var raw)) continue;
            var dims = Dims(raw);
            if (dims.Count == 0) continue;
            _loose.Add((rows, raw, dims, Skeletons(raw)));
        }
        return _loose;
    }

    /// <summary>
    /// Rows that are not items get defaults: price 0, an empty unit and category МАТ.
    /// </summary>
    public double PriceAt(int rsRow)    => _price.TryGetValue(rsRow, out var p) ? p : 0;
    /// <summary>Нормализованная единица позиции, иначе пустая строка.</summary>
    public string UnitAt(int rsRow)     => _unit.TryGetValue(rsRow, out var u)  ? u : "";
    /// <summary>Единица как написана в прайсе.</summary>
    public string UnitRawAt(int rsRow)   => _unitRaw.TryGetValue(rsRow, out var u)? u : "";
    public string CategoryAt(int rsRow) => _cat.TryGetValue(rsRow,  out var c)  ? c : "МАТ";
}

/// <summary>
/// Конвертирует .xls в .xlsx через LibreOffice (soffice) в headless-режиме.
/// </summary>
public static class SofficeConverter
{
    /// <summary>
    /// Converts into a unique temporary folder that also holds a private soffice user profile. The
    /// result is moved to destXlsx, and the method returns false on any failure instead of
    /// throwing.
    /// </summary>
    public static bool TryConvert(string srcXls, string destXlsx)
    {
        var outDir = Path.Combine(Path.GetTempPath(), "Fo2lo_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(outDir);
            var psi = new ProcessStartInfo
            {
                FileName = "soffice",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add("--headless");
            psi.ArgumentList.Add("--norestore");
            // The profile location is passed as a file URI, the form the -env:UserInstallation
            // option takes. Having a separate profile per call keeps the conversion apart from any
            // other soffice instance.
            psi.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(outDir, "profile")).AbsoluteUri);
            psi.ArgumentList.Add("--convert-to"); psi.ArgumentList.Add("xlsx");
            psi.ArgumentList.Add("--outdir");     psi.ArgumentList.Add(outDir);
            psi.ArgumentList.Add(srcXls);

            using var p = Process.Start(psi);
            if (p is null) return false;
            // After two minutes the whole process tree is killed and the conversion counts as
            // failed.
            if (!p.WaitForExit(TimeSpan.FromMinutes(2)))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            // soffice names the output after the source file's base name with the .xlsx extension.
            var produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(srcXls) + ".xlsx");
            if (p.ExitCode != 0 || !File.Exists(produced)) return false;
            // An existing file at destXlsx is replaced.
            File.Move(produced, destXlsx, overwrite: true);
            return true;
        }
        catch
        {
            // Any exception, including failure to start soffice, is reported as false.
            return false;
        }
        finally
        {
            // The temporary folder and the profile inside it are removed whatever the outcome.
            // Errors during deletion are ignored.
            try { if (Directory.Exists(outDir)) Directory.Delete(outDir, recursive: true); } catch { }
        }
    }
}
