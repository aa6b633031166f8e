/*
 * Reads a resource-statement worksheet into row positions, then plans formula edits that make its
 * totals recalculate. Parse walks the sheet once. It indexes each numbered resource row by name,
 * unit, code keys and price, and groups those rows into blocks split by subheadings. It also
 * records where block subtotals, section totals, the footer chain and the header lines sit.
 * Resolve, the row lookups and CategoryAt answer questions about the indexed rows, and PlanEdits
 * turns the recorded positions into CellEdit values without touching the sheet. Parse must run
 * first, since every other member reads the state it fills.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Fensario.Core;

public sealed class TnRes
{
    /// <summary>
    /// Column G: row prices are read from it, and PlanEdits writes the header links into it.
    /// </summary>
    public const int PriceCol = 7;

    /// <summary>
    /// Each row field holds a worksheet row found by Parse, or 0 when the sheet had no such line;
    /// PlanEdits skips formulas that depend on a 0 row.
    /// </summary>
    public int VsegoMatRow;
    public int VsegoEquipRow;
    public int GrandRow;
    public int ProchieRow;
    public int ItogoBezRow;
    public int ItogoSRow;
    public int StrahRow;
    public int Itogo2Row;
    public int NdsRow;
    public int FinalRow;
    /// <summary>
    /// Header rows lie above the 1-2-3 numbering row and are matched on their column 2 text.
    /// </summary>
    public int HdrPryamye;
    public int HdrZarplata;
    public int HdrMashiny;
    public int HdrMaterialy;
    public int HdrOborud;

    /// <summary>
    /// Maps a normalized column-4 name to every resource row carrying it, in sheet order, so rows
    /// with duplicate names are all kept.
    /// </summary>
    private readonly Dictionary<string, List<int>> _byName = new();
    private readonly Dictionary<int, string> _unit = new();
    private readonly Dictionary<int, string> _unitRaw = new();
    /// <summary>
    /// Per row, [0] is the column-2 code with leading zeros stripped and [1] is the column-3 text
    /// normalized as a name; an empty cell gives an empty key.
    /// </summary>
    private readonly Dictionary<int, string[]> _keys = new();
    private readonly Dictionary<int, double> _price = new();

    public List<Block> Blocks { get; } = new();

    /// <summary>
    /// Trims the code and drops leading zeros, so " 00123" becomes "123"; an all-zero code such as
    /// "000" becomes "0" rather than empty.
    /// </summary>
    public static string Norm(string code) { string r = code.Trim().TrimStart('0'); return r.Length == 0 ? "0" : r; }

    public static TnRes Parse(IXLWorksheet res)
    {
        var tn = new TnRes();
        int lastUsed = res.LastRowUsed()?.RowNumber() ?? 0;
        int first = 1;
        // Data starts after the first row within the top 60 whose first three cells read 1, 2, 3;
        // without such a row, scanning starts at row 1 and no header rows are searched.
        for (int probe = 1; probe <= Math.Min(lastUsed, 60); probe++)
            if (Cells.S(res.Cell(probe, 1)) == "1" && Cells.S(res.Cell(probe, 2)) == "2" && Cells.S(res.Cell(probe, 3)) == "3") { first = probe + 1; break; }

        Block? cur = null;
        // Adds the open block, if any, to Blocks and clears it, so repeated calls never add the
        // same block twice.
        void CloseBlock() { if (cur != null) tn.Blocks.Add(cur); cur = null; }
        // equip stays true once an equipment subheading is seen; foot turns on at the equipment or
        // grand total and stops all block handling.
        bool equip = false, foot = false;
        string footSub = "";
        for (int r = first; r <= lastUsed; r++)
        {
            string no = Cells.S(res.Cell(r, 1));
            string marker = Cells.S(res.Cell(r, 4)).ToUpperInvariant();
            // An integer in column 1 marks a resource row; once the footer starts, numbered rows
            // are ignored.
            if (Cells.IsInt(no) && !foot)
            {
                string code = Cells.S(res.Cell(r, 2)), nm = Cells.S(res.Cell(r, 3)), name = Cells.S(res.Cell(r, 4));
                tn._price[r] = Cells.Num(res.Cell(r, 7)) ?? 0;
                tn._unit[r] = Units.Norm(Cells.S(res.Cell(r, 5)));
                tn._unitRaw[r] = Cells.S(res.Cell(r, 5));
                tn._keys[r] = new[] { code.Length > 0 ? Norm(code) : "", nm.Length > 0 ? Cells.NormName(nm) : "" };
                if (name.Length > 0) { string key = Cells.NormName(name); if (!tn._byName.TryGetValue(key, out var lst)) tn._byName[key] = lst = new(); lst.Add(r); }
                // A block is created at its first resource row and takes the label and equipment
                // flag of the latest subheading.
                cur ??= new Block { IsEquipment = equip, Label = footSub };
                if (cur.FirstRes == 0) cur.FirstRes = r;
                cur.LastRes = r;
                continue;
            }
            if (marker.Length > 0 && cur != null && !foot)
            {
                if (marker == "ИТОГО") { cur.ItogoRow = r; continue; }
                if (marker.StartsWith("ТРАНСПОРТН")) { cur.TransportRow = r; continue; }
                if (marker.StartsWith("ЗАГОТОВИТЕЛЬН")) { cur.ZsrRow = r; continue; }
                // A bare ВСЕГО closes the block only after a transport or procurement line;
                // otherwise it falls through and is taken as the grand total.
                if (marker == "ВСЕГО" && (cur.TransportRow != 0 || cur.ZsrRow != 0)) { cur.VsegoRow = r; CloseBlock(); continue; }
            }
            if (marker.StartsWith("ВСЕГО МАТЕРИАЛОВ")) { CloseBlock(); tn.VsegoMatRow = r; }
            else if (marker.StartsWith("ВСЕГО ОБОРУДОВАНИЯ")) { CloseBlock(); tn.VsegoEquipRow = r; foot = true; }
            else if (marker == "ВСЕГО" && tn.GrandRow == 0) { CloseBlock(); foot = true; tn.GrandRow = r; }
            else
            {
                if (foot || (cur == null && marker.Length > 0))
                {
                    if (marker.StartsWith("ПРОЧИЕ ЗАТРАТЫ")) { foot = true; tn.ProchieRow = r; continue; }
                    if (marker.StartsWith("ИТОГО БЕЗ ОБОРУД")) { tn.ItogoBezRow = r; continue; }
                    if (marker.StartsWith("ИТОГО С ОБОРУД")) { tn.ItogoSRow = r; continue; }
                    if (marker.StartsWith("СТРАХОВАНИЕ")) { tn.StrahRow = r; continue; }
                    // After ПРОЧИЕ ЗАТРАТЫ, an unlabeled ИТОГО seen before insurance fills
                    // ItogoBezRow first, then ItogoSRow; after insurance, only the first one
                    // becomes Itogo2Row.
                    if (marker == "ИТОГО" && tn.ProchieRow != 0) { if (tn.StrahRow != 0) { if (tn.Itogo2Row == 0) tn.Itogo2Row = r; continue; } if (tn.ItogoBezRow == 0) { tn.ItogoBezRow = r; continue; } if (tn.ItogoSRow == 0) tn.ItogoSRow = r; continue; }
                    if (marker.StartsWith("НДС")) { tn.NdsRow = r; continue; }
                    if (marker == "ВСЕГО") { tn.FinalRow = r; continue; }
                }
                // Other text in column 1 is a subheading that ends the current block and labels
                // the next; one starting with ОБОРУДОВАНИЕ marks every later block as equipment.
                string sub = no.ToUpperInvariant();
                if (sub.Length > 0 && !foot) { CloseBlock(); footSub = sub; if (sub.StartsWith("ОБОРУДОВАНИЕ")) equip = true; }
            }
        }
        // Flushes a block still open when the sheet ends without a closing total.
        CloseBlock();

        // When two header rows share a prefix, the later row wins.
        for (int r = 1; r < first; r++)
        {
            string d = Cells.S(res.Cell(r, 2)).ToUpperInvariant();
            if (d.StartsWith("ПРЯМЫЕ ЗАТРАТЫ")) tn.HdrPryamye = r;
            else if (d.StartsWith("ЗАРАБОТНАЯ ПЛАТА")) tn.HdrZarplata = r;
            else if (d.StartsWith("ЭКСПЛУАТАЦИЯ МАШИН")) tn.HdrMashiny = r;
            else if (d.StartsWith("СТОИМОСТЬ СТРОИТЕЛЬНЫХ МАТ")) tn.HdrMaterialy = r;
            else if (d.StartsWith("ОБОРУДОВАНИЕ")) tn.HdrOborud = r;
        }
        return tn;
    }

    public PriceHit? Resolve(string code, string name, string unit)
    {
        // A name match is required. The code only narrows the candidates through the predicate,
        // which Units.Pick receives along with the requested unit and each row's normalized unit.
        if (name.Length == 0 || !_byName.TryGetValue(Cells.NormName(name), out var rows)) return null;
        string nc = code.Length > 0 ? Norm(code) : "";
        string no = code.Length > 0 ? Cells.NormName(code) : "";
        // The code is compared in code form against column 2 and in name form against column 3; an
        // empty code makes the predicate false for every row.
        return Units.Pick(rows, unit, r => _unit[r], r => code.Length > 0 && (_keys[r][0] == nc || _keys[r][1] == no));
    }

    /// <summary>
    /// Rows never indexed as resources give an empty unit and a zero price.
    /// </summary>
    public string UnitAt(int row) => _unit.TryGetValue(row, out string? v) ? v : "";
    public string UnitRawAt(int row) => _unitRaw.TryGetValue(row, out string? v) ? v : "";
    public double PriceAt(int row) => _price.TryGetValue(row, out double v) ? v : 0;

    /// <summary>
    /// Uses the first block whose resource range holds the row. Equipment is checked before labour
    /// and machines, and other blocks are classed by words in their folded label; rows outside
    /// every block count as МАТ.
    /// </summary>
    public string CategoryAt(int row)
    {
        foreach (var b in Blocks)
            if (row >= b.FirstRes && row <= b.LastRes)
            {
                if (b.IsEquipment) return "ОБОРУД";
                if (b == LabourBlock) return "ТРУД";
                if (b == MachinesBlock) return "МАШ";
                string l = Cells.Fold(b.Label);
                if (l.Contains("КАБЕЛЬ") || l.Contains("ПРОВОДНИК")) return "КАБЕЛЬ";
                if (l.Contains("ИНЕРТ")) return "ИНЕРТ";
                if (l.Contains("МЕТАЛЛОКОНСТРУКЦ")) return "МЕТАЛЛ";
                return "МАТ";
            }
        return "МАТ";
    }

    public Block? EquipmentBlock => Blocks.FirstOrDefault(b => b.IsEquipment);
    /// <summary>
    /// Labour and machine blocks are the first ones matching a label prefix; MaterialBlocks holds
    /// whatever remains after them and equipment.
    /// </summary>
    public Block? LabourBlock => Blocks.FirstOrDefault(b => Cells.Fold(b.Label).StartsWith("ТРУДОВЫЕ"));
    public Block? MachinesBlock => Blocks.FirstOrDefault(b => Cells.Fold(b.Label).StartsWith("СТРОИТЕЛЬНЫЕ МАШИНЫ"));
    public IEnumerable<Block> MaterialBlocks => Blocks.Where(b => !b.IsEquipment && b != LabourBlock && b != MachinesBlock);

    /// <summary>
    /// Reads the sheet only to find text numbers and percent labels. qtyRefs maps a resource row to
    /// the cell references that are summed into its quantity.
    /// </summary>
    public List<CellEdit> PlanEdits(IXLWorksheet res, IReadOnlyDictionary<int, List<string>> qtyRefs)
    {
        var e = new List<CellEdit>();
        // Rewrites a cell as a real number only when it holds a number stored as text.
        void FixNum(int r, int col) { var c = res.Cell(r, col); if (Cells.IsTextNumber(c) && Cells.Num(c) is double v) e.Add(new CellEdit(r, col, null, Number: v)); }
        foreach (var b in Blocks)
        {
            for (int r = b.FirstRes; r <= b.LastRes; r++)
            {
                if (!Cells.IsInt(Cells.S(res.Cell(r, 1)))) continue;
                // If no references were given or the formula would be too long, the existing text
                // quantity is converted instead.
                if (qtyRefs.TryGetValue(r, out var refs) && SumOf(refs) is string f) e.Add(new CellEdit(r, 6, f));
                else FixNum(r, 6);
                FixNum(r, 7);
                // The amount is price times quantity; for example, row 12 gets G12*F12.
                e.Add(new CellEdit(r, 8, $"G{r}*F{r}"));
            }
            if (b.ItogoRow != 0) e.Add(new CellEdit(b.ItogoRow, 8, $"SUM(H{b.FirstRes}:H{b.LastRes})"));
            // These lines take a percent in their F cell from the block subtotal; with ИТОГО at
            // row 15 and transport at row 16, H16 becomes H15*F16/100.
            if (b.TransportRow != 0 && b.ItogoRow != 0) { FixNum(b.TransportRow, 6); e.Add(new CellEdit(b.TransportRow, 8, $"H{b.ItogoRow}*F{b.TransportRow}/100")); }
            if (b.ZsrRow != 0 && b.ItogoRow != 0) { FixNum(b.ZsrRow, 6); e.Add(new CellEdit(b.ZsrRow, 8, $"H{b.ItogoRow}*F{b.ZsrRow}/100")); }
            if (b.VsegoRow != 0 && b.ItogoRow != 0) { var parts = new List<string> { $"H{b.ItogoRow}" }; if (b.TransportRow != 0) parts.Add($"H{b.TransportRow}"); if (b.ZsrRow != 0) parts.Add($"H{b.ZsrRow}"); e.Add(new CellEdit(b.VsegoRow, 8, string.Join("+", parts))); }
        }
        var matSums = MaterialBlocks.Select(BlockTotal).OfType<string>().ToList();
        if (VsegoMatRow != 0 && matSums.Count > 0) e.Add(new CellEdit(VsegoMatRow, 8, string.Join("+", matSums)));
        var eq = EquipmentBlock;
        if (VsegoEquipRow != 0) { if (BlockTotal(eq) is string efin) e.Add(new CellEdit(VsegoEquipRow, 8, efin)); }
        var grandParts = new List<string>();
        // Labour and machines add only their ИТОГО subtotals. Materials and equipment fall back to
        // block totals when their section rows are missing.
        if (LabourBlock?.ItogoRow is > 0) grandParts.Add($"H{LabourBlock.ItogoRow}");
        if (MachinesBlock?.ItogoRow is > 0 && MachinesBlock != LabourBlock) grandParts.Add($"H{MachinesBlock.ItogoRow}");
        if (VsegoMatRow != 0) grandParts.Add($"H{VsegoMatRow}"); else grandParts.AddRange(matSums);
        if (VsegoEquipRow != 0) grandParts.Add($"H{VsegoEquipRow}"); else if (BlockTotal(eq) is string efinC) grandParts.Add(efinC);
        if (GrandRow != 0 && grandParts.Count > 0) e.Add(new CellEdit(GrandRow, 8, string.Join("+", grandParts)));

        // Without a "ВСЕГО ОБОРУДОВАНИЯ" row, the equipment block's own total stands in for it.
        string eqH = VsegoEquipRow != 0 ? $"H{VsegoEquipRow}" : BlockTotal(eq) is string eqT ? $"({eqT})" : "0";
        if (ProchieRow != 0 && GrandRow != 0)
        {
            // The percent comes from column 4 text such as "17,27%" on that row, else from the
            // built-in default, and is charged on the grand total minus equipment.
            double pct = PercentOf(res, ProchieRow, 4) ?? 17.27;
            string baseExpr = eqH != "0" ? $"(H{GrandRow}-{eqH})" : $"H{GrandRow}";
            e.Add(new CellEdit(ProchieRow, 8, $"{baseExpr}*{Inv(pct)}/100"));
        }
        if (ItogoBezRow != 0 && GrandRow != 0 && ProchieRow != 0)
            e.Add(new CellEdit(ItogoBezRow, 8, $"{(eqH != "0" ? $"H{GrandRow}-{eqH}" : $"H{GrandRow}")}+H{ProchieRow}"));
        // chain holds the latest running total, so each footer step builds on the one before it:
        // ItogoBez, then ItogoS, then Itogo2.
        int? chain = ItogoBezRow != 0 ? ItogoBezRow : null;
        if (ItogoSRow != 0 && ItogoBezRow != 0)
        {
            e.Add(new CellEdit(ItogoSRow, 8, eqH != "0" ? $"H{ItogoBezRow}+{eqH}" : $"H{ItogoBezRow}"));
            chain = ItogoSRow;
        }
        // Insurance applies to the total with equipment when that row exists, and otherwise to the
        // total without it.
        if (StrahRow != 0 && chain != null)
            e.Add(new CellEdit(StrahRow, 8, $"H{chain}*{Inv(PercentOf(res, StrahRow, 4) ?? 0.32)}/100"));
        if (Itogo2Row != 0 && chain != null)
        {
            e.Add(new CellEdit(Itogo2Row, 8, StrahRow != 0 ? $"H{chain}+H{StrahRow}" : $"H{chain}"));
            chain = Itogo2Row;
        }
        if (NdsRow != 0 && chain != null)
            e.Add(new CellEdit(NdsRow, 8, $"H{chain}*{Inv(PercentOf(res, NdsRow, 4) ?? 12)}/100"));
        // The final total is the last running total plus VAT, so it requires an НДС row.
        if (FinalRow != 0 && chain != null && NdsRow != 0)
            e.Add(new CellEdit(FinalRow, 8, $"H{chain}+H{NdsRow}"));

        // Header lines above the table are linked to the matching totals in column G, so the
        // summary follows them.
        if (HdrZarplata != 0 && LabourBlock?.ItogoRow is > 0) e.Add(new CellEdit(HdrZarplata, PriceCol, $"H{LabourBlock.ItogoRow}"));
        if (HdrMashiny != 0 && MachinesBlock?.ItogoRow is > 0) e.Add(new CellEdit(HdrMashiny, PriceCol, $"H{MachinesBlock.ItogoRow}"));
        if (HdrMaterialy != 0 && VsegoMatRow != 0) e.Add(new CellEdit(HdrMaterialy, PriceCol, $"H{VsegoMatRow}"));
        if (HdrOborud != 0 && VsegoEquipRow != 0) e.Add(new CellEdit(HdrOborud, PriceCol, $"H{VsegoEquipRow}"));
        if (HdrPryamye != 0 && GrandRow != 0) e.Add(new CellEdit(HdrPryamye, PriceCol, $"H{GrandRow}"));
        return e;
    }

    // одна ячейка сумматор: большие формулы Excel режет, суммируем частями и слепляем .SUM от SUM
    private static string? SumOf(List<string> refs)
    {
        // A single reference is used as is; 450 references give SUM(200)+SUM(200)+SUM(50). Past
        // 8000 characters, null is returned and the caller converts the plain number instead.
        if (refs.Count == 0) return null;
        if (refs.Count == 1) return refs[0];
        var chunks = new List<string>();
        for (int i = 0; i < refs.Count; i += 200)
            chunks.Add("SUM(" + string.Join(",", refs.Skip(i).Take(200)) + ")");
        string all = string.Join("+", chunks);
        return all.Length <= 8000 ? all : null;
    }

    /// <summary>
    /// Returns the block's ВСЕГО row when it exists, else ИТОГО plus the transport and procurement
    /// lines; a block with neither yields null and is left out of sums.
    /// </summary>
    internal static string? BlockTotal(Block? b)
    {
        if (b == null) return null;
        if (b.VsegoRow != 0) return $"H{b.VsegoRow}";
        if (b.ItogoRow == 0) return null;
        var parts = new List<string> { $"H{b.ItogoRow}" };
        if (b.TransportRow != 0) parts.Add($"H{b.TransportRow}");
        if (b.ZsrRow != 0) parts.Add($"H{b.ZsrRow}");
        return string.Join("+", parts);
    }

    internal static double? PercentOf(IXLWorksheet ws, int row, int col)
    {
        // Takes the first number before a percent sign, with dot or comma decimals: "12%" gives 12
        // and "0,32 %" gives 0.32; no match gives null.
        var m = Regex.Match(Cells.S(ws.Cell(row, col)), @"(\d+(?:[.,]\d+)?)\s*%");
        return m.Success ? double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// The invariant culture keeps a dot decimal separator in formula text whatever the machine
    /// culture.
    /// </summary>
    internal static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    public sealed class Block
    {
        /// <summary>
        /// FirstRes and LastRes bound the block's resource rows; each other row is 0 when that line
        /// was not found.
        /// </summary>
        public int FirstRes, LastRes, ItogoRow, TransportRow, ZsrRow, VsegoRow;
        public bool IsEquipment;
        public string Label = "";
    }
}
