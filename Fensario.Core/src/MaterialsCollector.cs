/*
 * Collects material lines from the estimate, merges repeats into one entry per key, and plans a
 * materials sheet whose quantity cells sum references to every occurrence. Add is called once per
 * occurrence and appends that occurrence's quantity cell reference. Build then groups the entries
 * in a fixed category order and emits title, header, section, item, subtotal and total rows with
 * their sheet row numbers. SumParts splits long reference lists into several formulas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fensario.Core;

public sealed class MaterialsSheetPlan
{
    public string SheetName { get; set; } = "Материалы";
    public List<MatPlanRow> Rows { get; } = new();
    public int LastRow { get; set; }
    public int ItemCount { get; set; }
}

/// <summary>Лист «Материалы» Ф2: материалы по подразделам категорий;
/// кол-во — формулой по ссылкам на все вхождения.</summary>
public sealed class MaterialsCollector
{
    /// <summary>
    /// The first occurrence fixes category, name, unit and price; later ones only add quantity
    /// references and may fill an empty code.
    /// </summary>
    private sealed class Entry
    {
        public string Category = "МАТ";
        public string Code = "";
        public string Name = "";
        public string UnitRaw = "";
        public string? PriceFormula;
        public double? PriceValue;
        public readonly List<string> QtyRefs = new();
    }

    /// <summary>
    /// _byKey finds an entry by its merge key, while _order keeps first-seen order, which Build
    /// keeps within each category.
    /// </summary>
    private readonly Dictionary<string, Entry> _byKey = new(StringComparer.Ordinal);
    private readonly List<Entry> _order = new();

    /// <summary>
    /// This order sets the section order on the sheet; a category with no entries gets no section.
    /// </summary>
    private static readonly (string Cat, string Title)[] Sections =
    {
        ("МАТ", "СТРОИТЕЛЬНЫЕ МАТЕРИАЛЫ"),
        ("КАБЕЛЬ", "КАБЕЛЬНО-ПРОВОДНИКОВАЯ ПРОДУКЦИЯ"),
        ("ИНЕРТ", "ИНЕРТНЫЕ МАТЕРИАЛЫ"),
        ("МЕТАЛЛ", "МЕТАЛЛОКОНСТРУКЦИИ"),
        ("ОБОРУД", "ОБОРУДОВАНИЕ"),
    };

    public static bool IsMaterialCategory(string cat) => cat is "МАТ" or "КАБЕЛЬ" or "ИНЕРТ" or "МЕТАЛЛ" or "ОБОРУД";

    public int Count => _order.Count;

    /// <summary>qtyRef — ссылка на ячейку количества, которую суммирует формула кол-ва
    /// на листе «Материалы».</summary>
    public void Add(string category, string code, string name, string unitRaw,
                    string qtyRef, double factor, int priceKey, string? priceFormula, double? priceValue)
    {
        if (!IsMaterialCategory(category)) return;
        // Priced lines merge by price key, normalised unit and factor, ignoring name and category;
        // unpriced lines merge by normalised name, unit and category. E.g. two occurrences with
        // priceKey 12 and the same unit and factor share one entry.
        string key = priceKey != 0
            ? $"№{priceKey}|{Units.Norm(unitRaw)}|{Units.Inv(factor)}"
            : $"{Cells.NormName(name)}|{Units.Norm(unitRaw)}|{category}";
        if (!_byKey.TryGetValue(key, out var ex))
            _order.Add(ex = _byKey[key] = new Entry { Category = category, Name = name, UnitRaw = unitRaw,
                                                      PriceFormula = priceFormula, PriceValue = priceValue });
        // The code comes from the first occurrence whose trimmed code is non-blank and is not a
        // scena code.
        if (ex.Code.Length == 0 && code.Trim().Length > 0 && !Cells.IsScena(code)) ex.Code = code.Trim();
        ex.QtyRefs.Add(qtyRef);
    }

    /// <summary>Префикс-ссылка на ячейку Ф2 с учётом квотированного имени листа.</summary>
    public static string SheetRef(string sheetName) =>
        "'" + sheetName.Replace("'", "''") + "'!";

    /// <summary>Структурный план листа «Материалы»: подразделы по категориям, итоги и общий итог.
    /// Сумма кол-ва раскладывается на SUM по ≤150 слагаемых.</summary>
    public MaterialsSheetPlan Build()
    {
        var plan = new MaterialsSheetPlan();
        // rr is the next sheet row: the title takes row 1 and row 2 stays blank, so the header
        // lands on row 3.
        int rr = 1;
        plan.Rows.Add(new MatPlanRow(rr, MatKind.Title, new() {
            new MatCell(1, "ВЕДОМОСТЬ МАТЕРИАЛОВ") })); rr += 2;
        plan.Rows.Add(new MatPlanRow(rr, MatKind.Header, new() {
            new MatCell(1, "№"), new MatCell(2, "Шифр"), new MatCell(3, "Наименование материала"),
            new MatCell(4, "Ед.изм."), new MatCell(5, "Кол-во"), new MatCell(6, "Цена"),
            new MatCell(7, "Сумма") })); rr++;

        int n = 0;
        var tots = new List<int>();
        foreach (var sec in Sections)
        {
            var grp = _order.Where(e => e.Category == sec.Cat).ToList();
            if (grp.Count == 0) continue;
            plan.Rows.Add(new MatPlanRow(rr, MatKind.Section, new() { new MatCell(3, sec.Title) })); rr++;
            int firstItem = rr;
            // Each formula part becomes its own numbered item row, so one material can take
            // several rows.
            foreach (var e in grp)
                foreach (var qe in SumParts(e.QtyRefs))
                {
                    var row = new List<MatCell> { new(1, null, null, ++n), new MatCell(2, e.Code), new MatCell(3, e.Name),
                        new MatCell(4, e.UnitRaw), new MatCell(5, null, qe) };
                    if (e.PriceFormula is not null) row.Add(new MatCell(6, null, e.PriceFormula));
                    else if (e.PriceValue is double pv) row.Add(new MatCell(6, null, null, pv));
                    // The sum formula is added only when there is a price, so unpriced items leave
                    // G blank, which SUM skips.
                    if (e.PriceFormula is not null || e.PriceValue is not null)
                        row.Add(new MatCell(7, null, $"E{rr}*F{rr}"));
                    plan.Rows.Add(new MatPlanRow(rr, MatKind.Item, row)); rr++;
                }
            plan.Rows.Add(new MatPlanRow(rr, MatKind.Subtotal, new() {
                new MatCell(3, "ИТОГО:"), new MatCell(7, null, $"SUM(G{firstItem}:G{rr - 1})") }));
            tots.Add(rr); rr++;
        }
        // The overall total appears only with two or more sections and adds their subtotal cells,
        // e.g. G12+G30.
        if (tots.Count > 1)
        {
            plan.Rows.Add(new MatPlanRow(rr, MatKind.Total, new() {
                new MatCell(3, "ВСЕГО:"), new MatCell(7, null, string.Join("+", tots.Select(r => $"G{r}"))) }));
            rr++;
        }
        // ItemCount counts item rows, which can exceed the number of distinct entries.
        plan.LastRow = rr - 1; plan.ItemCount = n;
        return plan;
    }

    /// <summary>Ссылки собираются в SUM по ≤150 слагаемых; эти суммы склеиваются через «+»
    /// в формулы не длиннее 7800 символов.</summary>
    private static List<string> SumParts(List<string> refs)
    {
        // A single reference is returned bare, without SUM.
        if (refs.Count == 1) return new() { refs[0] };
        var sums = new List<string>(); // SUM ≤150 слагаемых каждый
        // E.g. 320 references give three SUM groups of 150, 150 and 20.
        for (int i = 0; i < refs.Count; i += 150)
            sums.Add("SUM(" + string.Join(",", refs.Skip(i).Take(150)) + ")");
        var parts = new List<string>();
        string cur = "";
        // Groups are joined with + while the result stays within 7800 characters; a group that
        // would overflow starts a new part, and a single group is always kept whole.
        foreach (var ss in sums)
            if (cur.Length == 0) cur = ss;
            else if (cur.Length + 1 + ss.Length <= 7800) cur += "+" + ss;
            else { parts.Add(cur); cur = ss; }
        parts.Add(cur);
        return parts;
    }
}
