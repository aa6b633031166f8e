/*
 * Holds one user-interface language for the whole process and turns string keys into text in Uzbek
 * Cyrillic, Uzbek Latin or Russian. The chosen language lives in a single static field, and
 * Current and Set are the only ways to change it. Each real change raises Changed so listeners can
 * redraw their text. T picks the table that matches the field, falls back to the Latin table and
 * then to the key itself, and its formatting overload fills {n} placeholders using invariant
 * culture. Name, Tag and Parse turn a language into a display label or a short text tag, and turn
 * the tag back into a language.
 */
using System.Collections.Generic;

namespace Fensario.Core;

/// <summary>
/// Interface-ning uch tili: ўзбек кириллӣ (асосий), ўзбек лотинчаси ва рус.
/// Ҳар бир сатр UI тилида кўрсатилади — фойдаланувчи қайси алифбода ёзган
/// бўлса ҳам, табиий гап берсин.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Property view over the same state that Set manages. Reading it returns the stored field, and
    /// writing it goes through Set, so assigning Current and calling Set behave the same way. In
    /// particular, Changed fires only when the value actually differs, and a handler that throws
    /// escapes from the property setter just as it would from Set.
    /// </summary>
    public static Lang Current
    {
        // Returns the static field directly. There is no per-thread or per-window language, so
        // every caller in the process sees the same value, and it changes for all of them at once.
        get => _lang;
        // Routed through Set instead of writing the field, so a property assignment cannot skip
        // the equality check or the Changed notification.
        set => Set(value);
    }

    /// <summary>
    /// Switches the UI language for every later call to T. The order of the two steps matters. The
    /// field is written before the event fires, so any handler that calls T or reads Current during
    /// the notification already gets the new language. If the event fired first, handlers would
    /// redraw their text in the old language and would stay that way until the next change.
    /// </summary>
    public static void Set(Lang lang)
    {
        // Selecting the language that is already active does nothing: Changed is not raised, so
        // handlers that rebuild window text do not run for no reason. For example, calling
        // Set(Lang.UzCyrl) at startup while the initial value is still UzCyrl produces no
        // notification at all. Enum values are compared by their numeric value, so any two equal
        // Lang values count as a repeat.
        if (lang == _lang)
        {
            return;
        }

        // This is the only write to the field apart from its initializer. As a result, the table
        // that T reads can change only through this method or through the Current setter.
        _lang = lang;
        // The null-conditional call means a change with no subscribers passes silently instead of
        // throwing NullReferenceException. Handlers run synchronously, in subscription order,
        // before Set returns. If one handler throws, the later handlers do not run and the
        // exception propagates to the caller. By that point the field already holds the new
        // language, so T keeps returning text in the new language even though some listeners were
        // never told.
        Changed?.Invoke();
    }

    /// <summary>
    /// Static and without arguments: listeners learn only that the language changed, and they read
    /// Current or call T to get new text. Because the event is static, it keeps every handler, and
    /// the object that handler belongs to, reachable for the life of the process until the handler
    /// is removed with -=. This applies to objects such as windows that subscribe to redraw their
    /// labels.
    /// </summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Label for a language, written in that language's own script. It does not depend on the
    /// current UI language, so a picker shows the same three labels whatever language is active.
    /// Any value not matched explicitly, including UzCyrl itself, falls to the discard arm and gets
    /// the Cyrillic Uzbek label. An undefined Lang value cast from an integer therefore also gets
    /// that label instead of an exception.
    /// </summary>
    public static string Name(Lang lang) => lang switch
    {
        Lang.UzLatn => "O'zbekcha (lotin)",
        Lang.Ru => "Русский",
        _ => "Ўзбекча (кирилл)",
    };

    /// <summary>
    /// Short text tag for a language; Parse reverses it. For the three languages named here the
    /// round trip holds. Tag(Lang.Ru) gives "ru", and Parse("ru") gives back Lang.Ru.
    /// Tag(Lang.UzCyrl) comes from the discard arm as "uz-Cyrl", and Parse("uz-Cyrl") also reaches
    /// its discard arm, so it too returns UzCyrl.
    /// </summary>
    public static string Tag(Lang lang) => lang switch
    {
        Lang.UzLatn => "uz-Latn",
        Lang.Ru => "ru",
        _ => "uz-Cyrl",
    };

    /// <summary>
    /// Matches the two non-default tags exactly and case-sensitively. Any other input falls back to
    /// UzCyrl without throwing. For example, "uz-Latn" gives UzLatn, but "uz-latn", "RU", " ru"
    /// with a leading space, an empty string and null all give UzCyrl. A null string matches no
    /// constant pattern and so reaches the discard arm. Unreadable or stale stored text therefore
    /// always yields a usable language.
    /// </summary>
    public static Lang Parse(string? tag) => tag switch
    {
        "uz-Latn" => Lang.UzLatn,
        "ru" => Lang.Ru,
        _ => Lang.UzCyrl,
    };

    /// <summary>
    /// Looks up the text for a key in the current language. The formatting overload below calls
    /// this method first and then fills in the placeholders, so both overloads share the same
    /// lookup and fallback. A call with only a key, such as T("StatRows"), binds here rather than
    /// to the params overload, because C# prefers a method that needs no params expansion. In that
    /// case "{0}" stays in the result as literal text.
    /// </summary>
    public static string T(string key)
    {
        // The table is chosen from the field at the moment of the call, so the same key returns
        // different text once Set has run. Only UzLatn and Ru are matched explicitly; UzCyrl and
        // any unmatched value use the Cyrillic table, which keeps this choice in step with the
        // default in Name.
        var dict = _lang switch
        {
            Lang.UzLatn => Latn,
            Lang.Ru => Ru,
            _ => Cyrl,
        };

        // Three-step fallback: the current language's table, then the Latin table, then the key
        // string itself. For example, with Ru active and a key that exists only in the Latin
        // table, the Latin text is returned. A key found nowhere, such as "NoSuchKey", comes back
        // as "NoSuchKey", so a missing entry shows up on screen instead of throwing. The Cyrillic
        // and Russian tables are never used as fallbacks. Keys are compared ordinally, so
        // "btnfile" does not match "BtnFile". A null key makes TryGetValue throw
        // ArgumentNullException.
        return dict.TryGetValue(key, out var value) ? value
            : Latn.TryGetValue(key, out var fallback) ? fallback
            : key;
    }

    /// <summary>Форматли сатр: T(key) натижасини аргументлар билан InvariantCulture да тўлдиради.</summary>
    public static string T(string key, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, T(key), args);

    /// <summary>
    /// Starting language before any call to Set. Because Set ignores repeats, setting this same
    /// value again later raises no Changed event.
    /// </summary>
    private static Lang _lang = Lang.UzCyrl;

    /// <summary>
    /// Uzbek Cyrillic table. T also uses it for any Lang value not matched explicitly. Entries are
    /// added by indexer assignment in the initializer, so a repeated key silently keeps the last
    /// value instead of throwing as Add would. Callers pass the same arguments whatever the
    /// language, so each entry's {n} indexes must stay within those arguments: string.Format throws
    /// FormatException when an index is greater than or equal to the number of arguments. The order
    /// of placeholders can differ between languages. T("LicQuotaOf", 3, 10) gives "Лицензия: 10
    /// тадан 3 та Ф2 қолди" here but "Лицензия: осталось 3 из 10 Ф2" in Russian.
    /// </summary>
    private static readonly Dictionary<string, string> Cyrl = new(System.StringComparer.Ordinal)
    {
        ["WinTitleMain"] = "Ф2 Studio — Ф2 генератори",
        ["AppSubtitle"] = "_ЛРВ + _РС дан формулали Ф2 варағини генерация қилади (мавжуд Ф2 тўлдирилади, стиллар сақланади)",
        ["LabelInput"] = "СМЕТА ФАЙЛИ ЁКИ ПАПКАСИ (.xlsx / .xls)",
        ["BtnFile"] = "Файл",
        ["BtnFolder"] = "Папка",
        ["HintFiles"] = "Файл _ЛРВ ва _РС варақларини ўз ичига олиши керак. Улар икки алоҳида " +
            "файлда бўлса — папкани танланг (файл номи аҳамиятсиз, варақ номлари _ЛРВ/_РС бўлса бас).",
        ["HintFill"] = "• Ф2 варағи бўлса — формулалар билан тўлдирилади (ранг/стил/шрифт ўзгармайди).",
        ["HintCreate"] = "• Ф2 бўлмаса — нолдан ясалади (_ЛРВ кўринишида) ва ИТОГО жамламаси қўшилади.",
        ["HintFormOnly"] = "• Фақат Ф2 варағи бўлса (нархлар G устунида ёзилган) — формулалар қўйилиб, ҳисоблаб берилади.",
        ["HintSave"] = "• Натижа янги файлга сақланади — асл файллар ўзгармайди.",
        ["ChkEmbed"] = "Мустақил файл: нархлар — сон (РСга ҳавола йўқ)",
        ["ChkMaterials"] = "Материалларни алоҳида вараққа ажратиш",
        ["ChkCumulative"] = "Накопительный (даврлар бўйича):",
        ["ChkBalance"] = "охирги устун — қолдиқ",
        ["HintBalance"] = "Ёқилганда: охирги блокнинг КОЛ-ВО катагига «=E19-K19-Q19» формуласи ёзилади — смета ҳажмидан " +
            "бажарилгани айирилади. Шунда охирги устун «қанча иш қолди» деганни кўрсатиб туради. " +
            "Ёқилмаса — ҳамма блок бир хил, бўш.",
        ["HintPeriods"] = "Даврлар СОНИни ёзинг (масалан 4) ёки номларини вергул билан: " +
            "СЕНТЯБРЬ, ОКТЯБРЬ, НОЯБРЬ, ДЕКАБРЬ. Ҳар бир давр учун E..J блокининг нусхаси — " +
            "ўз формулалари билан — ўнг томонга қўшилади. Иш қаторларининг КОЛ-ВО катаги " +
            "бўш қолади: ўша даврда бажарилган ҳажмни ўзингиз ёзасиз.",
        ["BtnGenerate"] = "Генерация қил ва сақла",
        ["StatusInitial"] = "Excel файлни ташланг ёки танланг.",
        ["DlgPickFile"] = "Смета файлни танланг",
        ["FilterExcel"] = "Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls|Барча файллар (*.*)|*.*",
        ["DlgPickFolder"] = "_ЛРВ ва _РС файллари жойлашган папкани танланг",
        ["FoundSingle"] = "Топилди (ABC4): {0} (иккала варақ битта файлда). Тайёр.",
        ["FoundSplit"] = "Топилди (ABC4): _ЛРВ → {0}, _РС → {1}. Тайёр.",
        ["FoundTn"] = "Топилди (TN): {0}. Тайёр.",
        ["FolderEmpty"] = "Папкада _ЛРВ/_РС (ABC4) ёки LRV/RES (TN) варақли Excel файл топилмади.",
        ["FileChosen"] = "Файл танланди. Генерация қилишга тайёр.",
        ["Generating"] = "Генерация қилинмоқда…",
        ["ErrorPrefix"] = "Хато: {0}",
        ["ReadyPickSave"] = "Генерация тайёр. Сақлаш жойини танланг…",
        ["DlgSave"] = "Ф2 файлни қаерга сақлаш",
        ["SaveCancelled"] = "Сақлаш бекор қилинди (генерация тайёр эди).",
        ["PathLongTitle"] = "Йўл жуда узун",
        ["PathLongBody"] = "Йўл {0} белги — Excel {1} белгидан узун йўлни очмайди " +
            "(файл бор бўлса ҳам «топилмади» дейди).\n\n" +
            "Қисқароқ ном/жой танлаш учун «Yes», барибир шу ерга сақлаш учун «No» босинг.",
        ["Saving"] = "Сақланмоқда…",
        ["SaveFailed"] = "Сақлашда хато: {0} — бошқа жой танланг.",
        ["ModeFilled"] = "Ф2 тўлдирилди",
        ["ModeCreated"] = "Ф2 яратилди",
        ["StatSaved"] = "Сақланди: {0}",
        ["StatRows"] = "{0} қатор",
        ["StatUnmatched"] = "Топилмаган нарх: {0}",
        ["StatMaterials"] = "Материаллар: {0} позиция → «{1}» варағи",
        ["StatFormOnly"] = "RESда йўқ, жамига кирмайди: {0}",
        ["StatUnitConv"] = "Бирлик ўгирилди: {0}",
        ["StatUnitBad"] = "Бирлик мос эмас: {0}",
        ["StatGroup"] = "Гуруҳ мос эмас: {0}",
        ["StatCodeless"] = "Кодсиз мослик: {0}",
        ["StatSkipped"] = "ДИҚҚАТ: {0} та рақамланган қатор Ф2 га КИРМАДИ — файл тузилишини текширинг",
        ["StatLog"] = "Муаммоли қаторлар: {0} та → {1}",
        ["StatLogFailed"] = "Муаммолар логи ёзилмади: {0}",
        ["ErrFolderNoSheets"] = "Папкадаги Excel файлларда «_ЛРВ»/«_РС» (ABC4) ёки «LRV»/«RES» (TN) варақлари топилмади.",
        ["ErrNoLrv"] = "Файлда «_ЛРВ» варағи топилмади.",
        ["ErrNotSmeta"] = "НОТЎҒРИ ФОРМАТДАГИ EXCEL ЮКЛАНДИ.\n\n" +
            "Бу файлда дастур тушунадиган варақлар йўқ. Файлда қуйидагилардан БИРИ бўлиши керак:\n\n" +
            "1) «_ЛРВ» + «_РС» варақлари (ABC4 сметаси) — Ф2 тўлиқ ясалади;\n" +
            "2) «LRV» + «RES» варақлари (TN қурилиш сметаси) — Ф2 тўлиқ ясалади;\n" +
            "3) «{0}» варағининг ўзи, нархлари G устунига ёзилган — фақат формулалар қўйилади.\n\n" +
            "Варақ номларини текширинг (номидаги бўш жойлар аҳамиятсиз). _ЛРВ ва _РС икки алоҳида файлда " +
            "бўлса — файлни эмас, ПАПКАНИ танланг.",
        ["ModeFormOnly"] = "Формулалар қўйилди (нархлар ўзгартирилмади)",
        ["StatNoPrice"] = "Нархи ёзилмаган қатор: {0}",
        ["ErrNoRsSplit"] = "«_РС» варағи топилмади.",
        ["ErrNoRs"] = "Файлда «_РС» варағи топилмади.",
        ["ErrNoWorks"] = "«_ЛРВ» варағида ишлар/ресурслар топилмади — файл тузилишини текширинг.",
        ["WarnXlsStyles"] = "Эски .xls формати: манба стиллари сақланмади (Excel ўрнатилмаган).",
        ["LogTitle"] = "Ф2 ГЕНЕРАЦИЯ — МУАММОЛИ ҚАТОРЛАР",
        ["LogDate"] = "Сана",
        ["LogSheet"] = "Варақ",
        ["LogSource"] = "Манба",
        ["LogRows"] = "Қаторлар",
        ["LogTotal"] = "Жами муаммо",
        ["LogRowsValue"] = "{0} та ({1} иш, {2} ресурс)",
        ["LogCount"] = "{0} та",
        ["LogHint"] = "Қуйидаги қаторларни Ф2 да қўлда текширинг.",
        ["LogRowWord"] = "қатор",
        ["FldCode"] = "КОД",
        ["FldName"] = "НОМИ",
        ["FldUnit"] = "БИРЛИК",
        ["FldFormUnit"] = "ШАКЛДАГИ БИРЛИК",
        ["FldPriceUnit"] = "НАРХНОМАДАГИ",
        ["FldFactor"] = "КОЭФФИЦИЕНТ",
        ["FldRsRow"] = "_РС ҚАТОР",
        ["FldCandidates"] = "НОМЗОДЛАР",
        ["FldPriceName"] = "НАРХНОМАДАГИ НОМ",
        ["FldReason"] = "САБАБИ",
        ["KindNoPrice"] = "Нарх топилмади",
        ["KindUnitConv"] = "Бирлик ўгирилди",
        ["KindUnitBad"] = "Бирлик мос эмас",
        ["KindGroup"] = "Гуруҳ мос эмас",
        ["KindCodeless"] = "Код бўш — ном+бирлик бўйича",
        ["KindLooseName"] = "Ном тўлиқ мос эмас — ўлчами бўйича",
        ["KindFormOnly"] = "Нархномада йўқ, жамига кирмайди",
        ["ReasonNoPrice"] = "Бу ном нархномада (_РС) йўқ — G ва H бўш қолдирилди, нархни қўлда киритиш керак",
        ["ReasonUnitConv"] = "Нарх {0} учун берилган, қатор {1} да — нарх (ва TN да миқдор) ×{2} қилинди",
        ["ReasonUnitBad"] = "Ном бўйича топилди, лекин бирликлар боғланмайди ({0} ↔ {1}) — нарх ўзгартирилмай олинди, ТЕКШИРИНГ",
        ["ReasonGroup"] = "Қатор «{0}» гуруҳига тегишли, лекин бу ном _РС да фақат «{1}» блокида бор — нарх ўша қатордан олинди ва сумма шу блок жамига тушади. Гуруҳлар аралашмаслиги учун нархномани текширинг",
        ["ReasonCodeless"] = "Код устуни бўш; ном ва бирлик бўйича {0} та мос қатор топилди — биринчиси (_РС {1}-қатор) олинди. Бошқаси керак бўлса, кодни ёзинг",
        ["ReasonLooseName"] = "Бу ном нархномада айнан йўқ, лекин «{0}» номи қаторнинг номи ичида турибди ва ЎЛЧАМЛАРИ бир хил — нарх _РС {1}-қатордан олинди. Ўлчами фарқ қилса, ҳеч қачон боғланмайди",
        ["ReasonFormOnly"] = "Нарх шаклнинг ўзида ёзилган ва сақланди, аммо — манба ҳужжатдаги каби — RES жамига қўшилмайди",
        ["KindVolNone"] = "Ҳажм топилмади (E ҳам, F ҳам бўш)",
        ["KindVolBoth"] = "Ҳажм икки устунда ҳам (E ва F)",
        ["ReasonVolNone"] = "Қатор ҳажми на E, на F устунида — сумма 0 қилиб қўйилди. Ҳажмни киритиб, қайта генерация қилинг",
        ["ReasonVolBoth"] = "E ва F устунларининг иккисида ҳам сон бор — қайси бири ҳажм экани ноаниқ, сумма 0 қилиб қўйилди. Ортиқчасини ўчириб, қайта генерация қилинг",

        ["WinTitleAct"] = "Ф2 Studio — Активация",
        ["ActHeadTrial"] = "Синов режими — яна {0} та ҳужжат",
        ["ActHeadLicensed"] = "Лицензия фаол",
        ["ActHeadNeed"] = "Дастурни ишлатиш учун активация керак",
        ["ActStep1"] = "1) ШУ КОМПЬЮТЕРНИНГ КОДИ — бизга шуни юборинг",
        ["ActStep2"] = "2) БИЗДАН ОЛГАН ЛИЦЕНЗИЯ КАЛИТИНИ ШУ ЕРГА ҚЎЙИНГ",
        ["BtnCopy"] = "Нусха олиш",
        ["BtnActivate"] = "Активация қилиш",
        ["BtnLoadLic"] = "Файлдан юклаш (.lic)",
        ["BtnTrialContinue"] = "Синовда давом этиш",
        ["BtnExit"] = "Чиқиш",
        ["BtnClose"] = "Ёпиш",
        ["BtnLicense"] = "Лицензия",
        ["BtnActivateShort"] = "Активация",
        ["DlgPickLic"] = "Лицензия файлини танланг",
        ["FilterLic"] = "Лицензия (*.lic;*.txt)|*.lic;*.txt|Барча файллар (*.*)|*.*",
        ["MsgMachineCopied"] = "Компьютер коди нусхаланди — бизга юборинг.",
        ["MsgActivatedUntil"] = "Активация муваффақиятли — лицензия {0} гача.",
        ["MsgActivatedPerp"] = "Активация муваффақиятли — муддатсиз лицензия.",
        ["LicTrialLeft"] = "Синов режими: яна {0} та Ф2 яратиш мумкин",
        ["LicTrialOver"] = "Синов режими тугади ({0} та Ф2 яратилди). Давом этиш учун лицензия калити керак.",
        ["LicActive"] = "Лицензия фаол",
        ["LicActivePerp"] = "Лицензия фаол (муддатсиз)",
        ["LicBannerUntil"] = "Лицензия {0} гача ({1} кун)",
        ["LicExpiredOn"] = "Лицензия муддати тугаган ({0}). Янги калит керак.",
        ["LicKeyExpired"] = "Бу калитнинг муддати аллақачон тугаган ({0}).",
        ["LicTampered"] = "Лицензия маълумотлари бузилган ёки тизим вақти орқага сурилган. Давом этиш учун калит киритинг.",
        ["LicStoreError"] = "Лицензия базасини очиб бўлмади: {0}",
        ["LicStoredMismatch"] = "Сақланган лицензия бу компьютерга тўғри келмаяпти: {0}",
        ["LicBadKey"] = "Калит нотўғри ёки тўлиқ эмас — нусха олишда бир қисми тушиб қолган бўлиши мумкин.",
        ["LicWrongVersion"] = "Калит дастурнинг бошқа версияси учун чиқарилган.",
        ["LicWrongMachine"] = "Бу калит бошқа компьютер учун чиқарилган (ёки нотўғри киритилган).",
        ["LicUnverifiable"] = "Калитни текшириб бўлмади.",

        ["ActHeadQuota"] = "Лицензия — яна {0} та ҳужжат",
        ["LicQuotaLeft"] = "Лицензия: яна {0} та Ф2 яратиш мумкин",
        ["LicQuotaOf"] = "Лицензия: {1} тадан {0} та Ф2 қолди",
        ["LicQuotaSpent"] = "Лицензия бўйича {0} та Ф2 нинг ҳаммаси ишлатилди. Давом этиш учун янги калит керак.",
        ["MsgActivatedDocs"] = "Активация муваффақиятли — {0} та Ф2 яратиш мумкин.",
        ["PriceTitle"] = "НАРХЛАР",
        ["PriceRow"] = "{0} та Ф2",
        ["PriceIntro"] = "Биз билан боғланинг — хафа қилмаймиз. Керак бўлса бу нархларни янада арзонлаштириб берамиз, тўловни бўлиб тўлаш ҳам мумкин.",
        ["PriceCardUnit"] = "та Ф2 ҳужжат",
        ["PriceNote"] = "Бошқа ҳажм ҳам мумкин — компьютер кодини юборинг, нархини айтамиз.",
        ["ContactLabel"] = "Алоқа учун:",
    };

    /// <summary>
    /// Uzbek Latin table. It is also the second lookup in T for every language, so a key missing
    /// from the active table is answered from here. That makes this the table to extend first when
    /// a key is added. Sheet and form names such as _ЛРВ, _РС and Ф2 keep their Cyrillic spelling
    /// even in this script, matching the other two tables, so messages name the same literal sheets
    /// whatever the UI language. The filter entries are pipe-separated pairs of a description
    /// followed by a wildcard pattern. Only the description parts are translated, and each value
    /// keeps an even number of segments in the same order.
    /// </summary>
    private static readonly Dictionary<string, string> Latn = new(System.StringComparer.Ordinal)
    {
        ["WinTitleMain"] = "Ф2 Studio — Ф2 generatori",
        ["AppSubtitle"] = "_ЛРВ + _РС dan formulali Ф2 varag'ini generatsiya qiladi (mavjud Ф2 to'ldiriladi, stillar saqlanadi)",
        ["LabelInput"] = "SMETA FAYLI YOKI PAPKASI (.xlsx / .xls)",
        ["BtnFile"] = "Fayl",
        ["BtnFolder"] = "Papka",
        ["HintFiles"] = "Fayl _ЛРВ va _РС varaqlarini o'z ichiga olishi kerak. Ular ikki alohida " +
            "faylda bo'lsa — papkani tanlang (fayl nomi ahamiyatsiz, varaq nomlari _ЛРВ/_РС bo'lsa bas).",
        ["HintFill"] = "• Ф2 varag'i bo'lsa — formulalar bilan to'ldiriladi (rang/stil/shrift o'zgarmaydi).",
        ["HintCreate"] = "• Ф2 bo'lmasa — noldan yasaladi (_ЛРВ ko'rinishida) va ИТОГО jamlamasi qo'shiladi.",
        ["HintFormOnly"] = "• Faqat Ф2 varag'i bo'lsa (narxlar G ustunida yozilgan) — formulalar qo'yilib, hisoblab beriladi.",
        ["HintSave"] = "• Natija yangi faylga saqlanadi — asl fayllar o'zgarmaydi.",
        ["ChkEmbed"] = "Mustaqil fayl: narxlar — son (РСga havola yo'q)",
        ["ChkMaterials"] = "Materiallarni alohida varaqqa ajratish",
        ["ChkCumulative"] = "Накопительный (davrlar bo'yicha):",
        ["ChkBalance"] = "oxirgi ustun — qoldiq",
        ["HintBalance"] = "Yoqilganda: oxirgi blokning КОЛ-ВО katagiga «=E19-K19-Q19» formulasi yoziladi — smeta hajmidan " +
            "bajarilgani ayiriladi. Shunda oxirgi ustun «qancha ish qoldi» deganni ko'rsatib turadi. " +
            "Yoqilmasa — hamma blok bir xil, bo'sh.",
        ["HintPeriods"] = "Davrlar SONIni yozing (masalan 4) yoki nomlarini vergul bilan: " +
            "СЕНТЯБРЬ, ОКТЯБРЬ, НОЯБРЬ, ДЕКАБРЬ. Har bir davr uchun E..J blokining nusxasi — " +
            "o'z formulalari bilan — o'ng tomonga qo'shiladi. Ish qatorlarining КОЛ-ВО katagi " +
            "bo'sh qoladi: o'sha davrda bajarilgan hajmni o'zingiz yozasiz.",
        ["BtnGenerate"] = "Generatsiya qil va saqla",
        ["StatusInitial"] = "Excel faylni tashlang yoki tanlang.",
        ["DlgPickFile"] = "Smeta faylni tanlang",
        ["FilterExcel"] = "Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls|Barcha fayllar (*.*)|*.*",
        ["DlgPickFolder"] = "_ЛРВ va _РС fayllari joylashgan papkani tanlang",
        ["FoundSingle"] = "Topildi (ABC4): {0} (ikkala varaq bitta faylda). Tayyor.",
        ["FoundSplit"] = "Topildi (ABC4): _ЛРВ → {0}, _РС → {1}. Tayyor.",
        ["FoundTn"] = "Topildi (TN): {0}. Tayyor.",
        ["FolderEmpty"] = "Papkada _ЛРВ/_РС (ABC4) yoki LRV/RES (TN) varaqli Excel fayl topilmadi.",
        ["FileChosen"] = "Fayl tanlandi. Generatsiya qilishga tayyor.",
        ["Generating"] = "Generatsiya qilinmoqda…",
        ["ErrorPrefix"] = "Xato: {0}",
        ["ReadyPickSave"] = "Generatsiya tayyor. Saqlash joyini tanlang…",
        ["DlgSave"] = "Ф2 faylni qayerga saqlash",
        ["SaveCancelled"] = "Saqlash bekor qilindi (generatsiya tayyor edi).",
        ["PathLongTitle"] = "Yo'l juda uzun",
        ["PathLongBody"] = "Yo'l {0} belgi — Excel {1} belgidan uzun yo'lni ochmaydi " +
            "(fayl bor bo'lsa ham «topilmadi» deydi).\n\n" +
            "Qisqaroq nom/joy tanlash uchun «Yes», baribir shu yerga saqlash uchun «No» bosing.",
        ["Saving"] = "Saqlanmoqda…",
        ["SaveFailed"] = "Saqlashda xato: {0} — boshqa joy tanlang.",
        ["ModeFilled"] = "Ф2 to'ldirildi",
        ["ModeCreated"] = "Ф2 yaratildi",
        ["StatSaved"] = "Saqlandi: {0}",
        ["StatRows"] = "{0} qator",
        ["StatUnmatched"] = "Topilmagan narx: {0}",
        ["StatMaterials"] = "Materiallar: {0} pozitsiya → «{1}» varag'i",
        ["StatFormOnly"] = "RESda yo'q, jamiga kirmaydi: {0}",
        ["StatUnitConv"] = "Birlik o'girildi: {0}",
        ["StatUnitBad"] = "Birlik mos emas: {0}",
        ["StatGroup"] = "Guruh mos emas: {0}",
        ["StatCodeless"] = "Kodsiz moslik: {0}",
        ["StatSkipped"] = "DIQQAT: {0} ta raqamlangan qator Ф2 ga KIRMADI — fayl tuzilishini tekshiring",
        ["StatLog"] = "Muammoli qatorlar: {0} ta → {1}",
        ["StatLogFailed"] = "Muammolar logi yozilmadi: {0}",
        ["ErrFolderNoSheets"] = "Papkadagi Excel fayllarda «_ЛРВ»/«_РС» (ABC4) yoki «LRV»/«RES» (TN) varaqlari topilmadi.",
        ["ErrNoLrv"] = "Faylda «_ЛРВ» varag'i topilmadi.",
        ["ErrNotSmeta"] = "NOTO'G'RI FORMATDAGI EXCEL YUKLANDI.\n\n" +
            "Bu faylda dastur tushunadigan varaqlar yo'q. Faylda quyidagilardan BIRI bo'lishi kerak:\n\n" +
            "1) «_ЛРВ» + «_РС» varaqlari (ABC4 smetasi) — Ф2 to'liq yasaladi;\n" +
            "2) «LRV» + «RES» varaqlari (TN qurilish smetasi) — Ф2 to'liq yasaladi;\n" +
            "3) «{0}» varag'ining o'zi, narxlari G ustuniga yozilgan — faqat formulalar qo'yiladi.\n\n" +
            "Varaq nomlarini tekshiring (nomidagi bo'sh joylar ahamiyatsiz). _ЛРВ va _РС ikki alohida " +
            "faylda bo'lsa — faylni emas, PAPKANI tanlang.",
        ["ModeFormOnly"] = "Formulalar qo'yildi (narxlar o'zgartirilmadi)",
        ["StatNoPrice"] = "Narxi yozilmagan qator: {0}",
        ["ErrNoRsSplit"] = "«_РС» varag'i topilmadi.",
        ["ErrNoRs"] = "Faylda «_РС» varag'i topilmadi.",
        ["ErrNoWorks"] = "«_ЛРВ» varag'ida ishlar/resurslar topilmadi — fayl tuzilishini tekshiring.",
        ["WarnXlsStyles"] = "Eski .xls formati: manba stillari saqlanmadi (Excel o'rnatilmagan).",
        ["LogTitle"] = "Ф2 GENERATSIYA — MUAMMOLI QATORLAR",
        ["LogDate"] = "Sana",
        ["LogSheet"] = "Varaq",
        ["LogSource"] = "Manba",
        ["LogRows"] = "Qatorlar",
        ["LogTotal"] = "Jami muammo",
        ["LogRowsValue"] = "{0} ta ({1} ish, {2} resurs)",
        ["LogCount"] = "{0} ta",
        ["LogHint"] = "Quyidagi qatorlarni Ф2 da qo'lda tekshiring.",
        ["LogRowWord"] = "qator",
        ["FldCode"] = "KOD",
        ["FldName"] = "NOMI",
        ["FldUnit"] = "BIRLIK",
        ["FldFormUnit"] = "SHAKLDAGI BIRLIK",
        ["FldPriceUnit"] = "NARXNOMADAGI",
        ["FldFactor"] = "KOEFFITSIENT",
        ["FldRsRow"] = "_РС QATOR",
        ["FldCandidates"] = "NOMZODLAR",
        ["FldPriceName"] = "NARXNOMADAGI NOM",
        ["FldReason"] = "SABABI",
        ["KindNoPrice"] = "Narx topilmadi",
        ["KindUnitConv"] = "Birlik o'girildi",
        ["KindUnitBad"] = "Birlik mos emas",
        ["KindGroup"] = "Guruh mos emas",
        ["KindCodeless"] = "Kod bo'sh — nom+birlik bo'yicha",
        ["KindLooseName"] = "Nom to'liq mos emas — o'lchami bo'yicha",
        ["KindFormOnly"] = "Narxnomada yo'q, jamiga kirmaydi",
        ["ReasonNoPrice"] = "Bu nom narxnomada (_РС) yo'q — G va H bo'sh qoldirildi, narxni qo'lda kiritish kerak",
        ["ReasonUnitConv"] = "Narx {0} uchun berilgan, qator {1} da — narx (va TN da miqdor) ×{2} qilindi",
        ["ReasonUnitBad"] = "Nom bo'yicha topildi, lekin birliklar bog'lanmaydi ({0} ↔ {1}) — narx o'zgartirilmay olindi, TEKSHIRING",
        ["ReasonGroup"] = "Qator «{0}» guruhiga tegishli, lekin bu nom _РС da faqat «{1}» blokida bor — narx o'sha qatordan olindi va summa shu blok jamiga tushadi. Guruhlar aralashmasligi uchun narxnomani tekshiring",
        ["ReasonCodeless"] = "Kod ustuni bo'sh; nom va birlik bo'yicha {0} ta mos qator topildi — birinchisi (_РС {1}-qator) olindi. Boshqasi kerak bo'lsa, kodni yozing",
        ["ReasonLooseName"] = "Bu nom narxnomada aynan yo'q, lekin «{0}» nomi qator nomining ichida turibdi va O'LCHAMLARI bir xil — narx _РС {1}-qatordan olindi. O'lchami farq qilsa, hech qachon bog'lanmaydi",
        ["ReasonFormOnly"] = "Narx shaklning o'zida yozilgan va saqlandi, ammo — manba hujjatdagi kabi — RES jamiga qo'shilmaydi",
        ["KindVolNone"] = "Hajm topilmadi (E ham, F ham bo'sh)",
        ["KindVolBoth"] = "Hajm ikkala ustunda (E va F)",
        ["ReasonVolNone"] = "Qator hajmi na E, na F ustunida — summa 0 qilib qo'yildi. Hajmni kiritib, qayta generatsiya qiling",
        ["ReasonVolBoth"] = "E va F ustunlarining ikkisida ham son bor — qaysi biri hajm ekani noaniq, summa 0 qilib qo'yildi. Ortiqchasini o'chirib, qayta generatsiya qiling",

        ["WinTitleAct"] = "Ф2 Studio — Aktivatsiya",
        ["ActHeadTrial"] = "Sinov rejimi — yana {0} ta hujjat",
        ["ActHeadLicensed"] = "Litsenziya faol",
        ["ActHeadNeed"] = "Dasturni ishlatish uchun aktivatsiya kerak",
        ["ActStep1"] = "1) SHU KOMPYUTERNING KODI — bizga shuni yuboring",
        ["ActStep2"] = "2) BIZDAN OLGAN LITSENZIYA KALITINI SHU YERGA QO'YING",
        ["BtnCopy"] = "Nusxa olish",
        ["BtnActivate"] = "Aktivatsiya qilish",
        ["BtnLoadLic"] = "Fayldan yuklash (.lic)",
        ["BtnTrialContinue"] = "Sinovda davom etish",
        ["BtnExit"] = "Chiqish",
        ["BtnClose"] = "Yopish",
        ["BtnLicense"] = "Litsenziya",
        ["BtnActivateShort"] = "Aktivatsiya",
        ["DlgPickLic"] = "Litsenziya faylini tanlang",
        ["FilterLic"] = "Litsenziya (*.lic;*.txt)|*.lic;*.txt|Barcha fayllar (*.*)|*.*",
        ["MsgMachineCopied"] = "Kompyuter kodi nusxalandi — bizga yuboring.",
        ["MsgActivatedUntil"] = "Aktivatsiya muvaffaqiyatli — litsenziya {0} gacha.",
        ["MsgActivatedPerp"] = "Aktivatsiya muvaffaqiyatli — muddatsiz litsenziya.",
        ["LicTrialLeft"] = "Sinov rejimi: yana {0} ta Ф2 yaratish mumkin",
        ["LicTrialOver"] = "Sinov rejimi tugadi ({0} ta Ф2 yaratildi). Davom etish uchun litsenziya kaliti kerak.",
        ["LicActive"] = "Litsenziya faol",
        ["LicActivePerp"] = "Litsenziya faol (muddatsiz)",
        ["LicBannerUntil"] = "Litsenziya {0} gacha ({1} kun)",
        ["LicExpiredOn"] = "Litsenziya muddati tugagan ({0}). Yangi kalit kerak.",
        ["LicKeyExpired"] = "Bu kalitning muddati allaqachon tugagan ({0}).",
        ["LicTampered"] = "Litsenziya ma'lumotlari buzilgan yoki tizim vaqti orqaga surilgan. Davom etish uchun kalit kiriting.",
        ["LicStoreError"] = "Litsenziya bazasini ochib bo'lmadi: {0}",
        ["LicStoredMismatch"] = "Saqlangan litsenziya bu kompyuterga to'g'ri kelmayapti: {0}",
        ["LicBadKey"] = "Kalit noto'g'ri yoki to'liq emas — nusxa olishda bir qismi tushib qolgan bo'lishi mumkin.",
        ["LicWrongVersion"] = "Kalit dasturning boshqa versiyasi uchun chiqarilgan.",
        ["LicWrongMachine"] = "Bu kalit boshqa kompyuter uchun chiqarilgan (yoki noto'g'ri kiritilgan).",
        ["LicUnverifiable"] = "Kalitni tekshirib bo'lmadi.",

        ["ActHeadQuota"] = "Litsenziya — yana {0} ta hujjat",
        ["LicQuotaLeft"] = "Litsenziya: yana {0} ta Ф2 yaratish mumkin",
        ["LicQuotaOf"] = "Litsenziya: {1} tadan {0} ta Ф2 qoldi",
        ["LicQuotaSpent"] = "Litsenziya bo'yicha {0} ta Ф2 ning hammasi ishlatildi. Davom etish uchun yangi kalit kerak.",
        ["MsgActivatedDocs"] = "Aktivatsiya muvaffaqiyatli — {0} ta Ф2 yaratish mumkin.",
        ["PriceTitle"] = "NARXLAR",
        ["PriceRow"] = "{0} ta Ф2",
        ["PriceIntro"] = "Biz bilan bog'laning — xafa qilmaymiz. Kerak bo'lsa bu narxlarni yanada arzonlashtirib beramiz, to'lovni bo'lib to'lash ham mumkin.",
        ["PriceCardUnit"] = "ta Ф2 hujjat",
        ["PriceNote"] = "Boshqa hajm ham mumkin — kompyuter kodini yuboring, narxini aytamiz.",
        ["ContactLabel"] = "Aloqa uchun:",
    };

    /// <summary>
    /// Russian table, with the same keys and placeholder meanings expected as in the Uzbek tables.
    /// Text filled through the formatting overload uses invariant culture, so a numeric argument
    /// such as the factor 1.5 in ReasonUnitConv prints as "1.5", not with the comma that Russian
    /// culture would use. Arguments passed in as ready-made strings keep the caller's formatting.
    /// LogCount here is a bare "{0}", while both Uzbek tables add a counting word after it, so the
    /// same call prints "5" in Russian and "5 та" in Uzbek.
    /// </summary>
    private static readonly Dictionary<string, string> Ru = new(System.StringComparer.Ordinal)
    {
        ["WinTitleMain"] = "Ф2 Studio — генератор Ф2",
        ["AppSubtitle"] = "Создаёт лист Ф2 с живыми формулами из _ЛРВ + _РС " +
            "(существующий Ф2 заполняется, стили сохраняются)",
        ["LabelInput"] = "ФАЙЛ ИЛИ ПАПКА СМЕТЫ (.xlsx / .xls)",
        ["BtnFile"] = "Файл",
        ["BtnFolder"] = "Папка",
        ["HintFiles"] = "Файл должен содержать листы _ЛРВ и _РС. Если они в двух отдельных " +
            "файлах — выберите папку (имена файлов не важны, важны имена листов _ЛРВ/_РС).",
        ["HintFill"] = "• Если лист Ф2 есть — он заполняется формулами (цвет/стиль/шрифт не меняются).",
        ["HintCreate"] = "• Если Ф2 нет — он создаётся с нуля (в виде _ЛРВ) и добавляется сводка ИТОГО.",
        ["HintFormOnly"] = "• Если есть только лист Ф2 (цены в столбце G) — проставляются формулы и всё считается.",
        ["HintSave"] = "• Результат сохраняется в новый файл — исходные файлы не изменяются.",
        ["ChkEmbed"] = "Независимый файл: цены — числа (без ссылок на РС)",
        ["ChkMaterials"] = "Материалы на отдельный лист",
        ["ChkCumulative"] = "Накопительный (по периодам):",
        ["ChkBalance"] = "последний столбец — остаток",
        ["HintBalance"] = "Включено: в КОЛ-ВО последнего блока записывается «=E19-K19-Q19» — " +
            "объём по смете минус выполненное. Последний столбец показывает, сколько работ осталось. " +
            "Выключено — все блоки одинаковы, пустые.",
        ["HintPeriods"] = "ЧИСЛО периодов (например 4) или их названия через запятую: " +
            "СЕНТЯБРЬ, ОКТЯБРЬ, НОЯБРЬ, ДЕКАБРЬ. Для каждого периода справа добавляется копия блока E..J — " +
            "со своими формулами. КОЛ-ВО у строк работ остаётся пустым: объём, выполненный в этом " +
            "периоде, вводите сами.",
        ["BtnGenerate"] = "Сгенерировать и сохранить",
        ["StatusInitial"] = "Перетащите файл Excel или выберите его.",
        ["DlgPickFile"] = "Выберите файл сметы",
        ["FilterExcel"] = "Excel (*.xlsx;*.xlsm;*.xls)|*.xlsx;*.xlsm;*.xls|Все файлы (*.*)|*.*",
        ["DlgPickFolder"] = "Выберите папку с файлами _ЛРВ и _РС",
        ["FoundSingle"] = "Найдено (ABC4): {0} (оба листа в одном файле). Готово.",
        ["FoundSplit"] = "Найдено (ABC4): _ЛРВ → {0}, _РС → {1}. Готово.",
        ["FoundTn"] = "Найдено (TN): {0}. Готово.",
        ["FolderEmpty"] = "В папке не найден файл Excel с листами _ЛРВ/_РС (ABC4) или LRV/RES (TN).",
        ["FileChosen"] = "Файл выбран. Готово к генерации.",
        ["Generating"] = "Идёт генерация…",
        ["ErrorPrefix"] = "Ошибка: {0}",
        ["ReadyPickSave"] = "Генерация завершена. Выберите, куда сохранить…",
        ["DlgSave"] = "Куда сохранить файл Ф2",
        ["SaveCancelled"] = "Сохранение отменено (генерация была готова).",
        ["PathLongTitle"] = "Слишком длинный путь",
        ["PathLongBody"] = "Длина пути {0} символов — Excel не открывает пути длиннее {1} символов " +
            "(пишет «файл не найден», даже если он есть).\n\n" +
            "Нажмите «Yes», чтобы выбрать более короткое имя/место, " +
            "или «No», чтобы всё равно сохранить сюда.",
        ["Saving"] = "Сохранение…",
        ["SaveFailed"] = "Ошибка сохранения: {0} — выберите другое место.",
        ["ModeFilled"] = "Ф2 заполнен",
        ["ModeCreated"] = "Ф2 создан",
        ["StatSaved"] = "Сохранено: {0}",
        ["StatRows"] = "{0} строк",
        ["StatUnmatched"] = "Цена не найдена: {0}",
        ["StatMaterials"] = "Материалы: {0} поз. → лист «{1}»",
        ["StatFormOnly"] = "Нет в RES, в итог не входит: {0}",
        ["StatUnitConv"] = "Единица пересчитана: {0}",
        ["StatUnitBad"] = "Единица не совпадает: {0}",
        ["StatGroup"] = "Группа не совпадает: {0}",
        ["StatCodeless"] = "Совпадение без кода: {0}",
        ["StatSkipped"] = "ВНИМАНИЕ: нумерованных строк, НЕ вошедших в Ф2: {0} — проверьте структуру файла",
        ["StatLog"] = "Проблемные строки: {0} → {1}",
        ["StatLogFailed"] = "Журнал проблем не записан: {0}",
        ["ErrFolderNoSheets"] = "В файлах Excel этой папки не найдены листы «_ЛРВ»/«_РС» (ABC4) " +
            "или «LRV»/«RES» (TN).",
        ["ErrNoLrv"] = "В файле не найден лист «_ЛРВ».",
        ["ErrNotSmeta"] = "ЗАГРУЖЕН EXCEL НЕВЕРНОГО ФОРМАТА.\n\n" +
            "В этом файле нет листов, понятных программе. В файле должно быть ОДНО из:\n\n" +
            "1) листы «_ЛРВ» + «_РС» (смета ABC4) — Ф2 создаётся полностью;\n" +
            "2) листы «LRV» + «RES» (смета TN qurilish) — Ф2 создаётся полностью;\n" +
            "3) сам лист «{0}» с ценами в столбце G — проставляются только формулы.\n\n" +
            "Проверьте имена листов (пробелы в имени не важны). Если _ЛРВ и _РС в двух разных файлах — " +
            "выберите не файл, а ПАПКУ.",
        ["ModeFormOnly"] = "Формулы проставлены (цены не изменялись)",
        ["StatNoPrice"] = "Строк без цены: {0}",
        ["ErrNoRsSplit"] = "Лист «_РС» не найден.",
        ["ErrNoRs"] = "В файле не найден лист «_РС».",
        ["ErrNoWorks"] = "На листе «_ЛРВ» не найдены работы/ресурсы — проверьте структуру файла.",
        ["WarnXlsStyles"] = "Старый формат .xls: стили источника не сохранены (Excel не установлен).",
        ["LogTitle"] = "Ф2 ГЕНЕРАЦИЯ — ПРОБЛЕМНЫЕ СТРОКИ",
        ["LogDate"] = "Дата",
        ["LogSheet"] = "Лист",
        ["LogSource"] = "Источник",
        ["LogRows"] = "Строки",
        ["LogTotal"] = "Всего проблем",
        ["LogRowsValue"] = "{0} ({1} работ, {2} ресурсов)",
        ["LogCount"] = "{0}",
        ["LogHint"] = "Проверьте следующие строки на листе Ф2 вручную.",
        ["LogRowWord"] = "строка",
        ["FldCode"] = "КОД",
        ["FldName"] = "НАИМЕНОВАНИЕ",
        ["FldUnit"] = "ЕД. ИЗМ.",
        ["FldFormUnit"] = "ЕД. В ФОРМЕ",
        ["FldPriceUnit"] = "ЕД. В ПРАЙСЕ",
        ["FldFactor"] = "КОЭФФИЦИЕНТ",
        ["FldRsRow"] = "СТРОКА _РС",
        ["FldCandidates"] = "КАНДИДАТОВ",
        ["FldPriceName"] = "НАИМЕНОВАНИЕ В ПРАЙСЕ",
        ["FldReason"] = "ПРИЧИНА",
        ["KindNoPrice"] = "Цена не найдена",
        ["KindUnitConv"] = "Единица пересчитана",
        ["KindUnitBad"] = "Единица не совпадает",
        ["KindGroup"] = "Группа не совпадает",
        ["KindCodeless"] = "Код пуст — по наименованию и единице",
        ["KindLooseName"] = "Наименование не совпало полностью — по размеру",
        ["KindFormOnly"] = "Нет в прайсе, в итог не входит",
        ["ReasonNoPrice"] = "Такого наименования нет в прайсе (_РС) — G и H оставлены пустыми, цену нужно ввести вручную",
        ["ReasonUnitConv"] = "Цена дана за {0}, строка в {1} — цена (и количество в TN) умножены на {2}",
        ["ReasonUnitBad"] = "Найдено по наименованию, но единицы несопоставимы ({0} ↔ {1}) — цена взята без пересчёта, ПРОВЕРЬТЕ",
        ["ReasonGroup"] = "Строка относится к группе «{0}», но это наименование есть в _РС только в блоке " +
            "«{1}» — цена взята оттуда, и сумма попадёт в итог этого блока. " +
            "Проверьте прайс, чтобы группы не смешивались",
        ["ReasonCodeless"] = "Столбец кода пуст; по наименованию и единице найдено строк: {0} — взята первая " +
            "(_РС, строка {1}). Если нужна другая — укажите код",
        ["ReasonLooseName"] = "Такого наименования в прайсе нет дословно, но «{0}» целиком входит в наименование " +
            "строки и РАЗМЕРЫ совпадают — цена взята из _РС, строка {1}. При другом размере совпадения не будет никогда",
        ["ReasonFormOnly"] = "Цена записана в самой форме и сохранена, но — как и в исходном документе — в итог RES не входит",
        ["KindVolNone"] = "Объём не найден (пусто и в E, и в F)",
        ["KindVolBoth"] = "Объём в обоих столбцах (E и F)",
        ["ReasonVolNone"] = "Объём строки не найден ни в E, ни в F — сумма поставлена 0. Введите объём и повторите генерацию",
        ["ReasonVolBoth"] = "Числа стоят и в E, и в F — неясно, где объём, сумма поставлена 0. Уберите лишнее и повторите генерацию",

        ["WinTitleAct"] = "Ф2 Studio — Активация",
        ["ActHeadTrial"] = "Пробный режим — осталось документов: {0}",
        ["ActHeadLicensed"] = "Лицензия активна",
        ["ActHeadNeed"] = "Для работы программы нужна активация",
        ["ActStep1"] = "1) КОД ЭТОГО КОМПЬЮТЕРА — отправьте его нам",
        ["ActStep2"] = "2) ВСТАВЬТЕ СЮДА ПОЛУЧЕННЫЙ ОТ НАС ЛИЦЕНЗИОННЫЙ КЛЮЧ",
        ["BtnCopy"] = "Копировать",
        ["BtnActivate"] = "Активировать",
        ["BtnLoadLic"] = "Загрузить из файла (.lic)",
        ["BtnTrialContinue"] = "Продолжить пробный период",
        ["BtnExit"] = "Выход",
        ["BtnClose"] = "Закрыть",
        ["BtnLicense"] = "Лицензия",
        ["BtnActivateShort"] = "Активация",
        ["DlgPickLic"] = "Выберите файл лицензии",
        ["FilterLic"] = "Лицензия (*.lic;*.txt)|*.lic;*.txt|Все файлы (*.*)|*.*",
        ["MsgMachineCopied"] = "Код компьютера скопирован — отправьте его нам.",
        ["MsgActivatedUntil"] = "Активация выполнена — лицензия действует до {0}.",
        ["MsgActivatedPerp"] = "Активация выполнена — бессрочная лицензия.",
        ["LicTrialLeft"] = "Пробный режим: осталось документов — {0}",
        ["LicTrialOver"] = "Пробный режим закончился (создано документов: {0}). Для продолжения нужен лицензионный ключ.",
        ["LicActive"] = "Лицензия активна",
        ["LicActivePerp"] = "Лицензия активна (бессрочная)",
        ["LicBannerUntil"] = "Лицензия до {0} ({1} дн.)",
        ["LicExpiredOn"] = "Срок лицензии истёк ({0}). Нужен новый ключ.",
        ["LicKeyExpired"] = "Срок этого ключа уже истёк ({0}).",
        ["LicTampered"] = "Данные лицензии повреждены или системное время переведено назад. Для продолжения введите ключ.",
        ["LicStoreError"] = "Не удалось открыть базу лицензии: {0}",
        ["LicStoredMismatch"] = "Сохранённая лицензия не подходит этому компьютеру: {0}",
        ["LicBadKey"] = "Ключ неверный или неполный — возможно, часть потерялась при копировании.",
        ["LicWrongVersion"] = "Ключ выпущен для другой версии программы.",
        ["LicWrongMachine"] = "Этот ключ выпущен для другого компьютера (или введён неверно).",
        ["LicUnverifiable"] = "Не удалось проверить ключ.",

        ["ActHeadQuota"] = "Лицензия — осталось документов: {0}",
        ["LicQuotaLeft"] = "Лицензия: осталось Ф2 — {0}",
        ["LicQuotaOf"] = "Лицензия: осталось {0} из {1} Ф2",
        ["LicQuotaSpent"] = "Все {0} Ф2 по лицензии израсходованы. Для продолжения нужен новый ключ.",
        ["MsgActivatedDocs"] = "Активация успешна — доступно Ф2: {0}.",
        ["PriceTitle"] = "ЦЕНЫ",
        ["PriceRow"] = "{0} Ф2",
        ["PriceIntro"] = "Свяжитесь с нами — не обидим. При необходимости сделаем ещё дешевле, возможна и оплата частями.",
        ["PriceCardUnit"] = "документов Ф2",
        ["PriceNote"] = "Возможен любой другой объём — пришлите код компьютера, назовём цену.",
        ["ContactLabel"] = "Для связи:",
    };
}
