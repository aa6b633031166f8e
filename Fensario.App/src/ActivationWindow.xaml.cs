using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fensario.Core;
using Fensario.Licensing;
using Microsoft.Win32;

namespace Fensario.App;

/// <summary>The languages the switcher offers, in the order it shows them, and the stored choice.</summary>
public static class LanguageSetting
{
    const string KeyPath = @"Software\DrareVik";
    const string ValueName = "Language";

    public static IReadOnlyList<Lang> All { get; } =
    [
        Lang.UzCyrl, Lang.UzLatn, Lang.Ru
    ];

    /// <summary>The stored language, or the first one when it cannot be read.</summary>
    public static Lang Load()
    {
        try
        {
            // OpenSubKey returns null when the key is absent, and Loc.Parse then receives null.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return Loc.Parse(key?.GetValue(ValueName) as string);
        }
        catch { return Lang.UzCyrl; }
    }

    public static void Save(Lang lang)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key?.SetValue(ValueName, Loc.Tag(lang));
        }
        catch { /* a setting that cannot be kept is a restart lost, not a fault */ }
    }
}

/// <summary>The product's own version, read from the assembly's <c>InformationalVersion</c>,
/// falling back to the assembly version.</summary>
public static class AppInfo
{
    public static string Version { get; } = Read();

    /// <summary>The version with a lower-case <c>v</c>, or nothing when there is none.</summary>
    public static string VersionLabel => Version.Length > 0 ? "v" + Version : "";

    static string Read()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                          .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                          .FirstOrDefault()?.InformationalVersion;
            if (info is { Length: > 0 })
            {
                // A source-link suffix does not belong on the screen.
                int plus = info.IndexOf('+');
                // A '+' at index 0 leaves the whole string, so the label never becomes empty this
                // way.
                return plus > 0 ? info[..plus] : info;
            }
            return asm.GetName().Version?.ToString(3) ?? "";
        }
        catch { return ""; }
    }
}

/// <summary>
/// The licence window: what is granted, the machine code to send, the list of prices,
/// and where to enter a key.
/// </summary>
public partial class ActivationWindow : Window
{
    readonly LicenseManager _manager;
    bool _loaded;

    public LicenseState State { get; private set; }

    public ActivationWindow(LicenseManager manager, LicenseState state)
    {
        InitializeComponent();
        _manager = manager;
        State = state;

        LangBox.ItemsSource = LanguageSetting.All.Select(Loc.Name).ToList();
        // The index follows LanguageSetting.All, so the combo items and that list must keep the
        // same order; -1 when the current language is not listed leaves nothing selected.
        LangBox.SelectedIndex = LanguageSetting.All.ToList().IndexOf(Loc.Current);
        // Set only after the initial selection, so building the combo does not fire Lang_Changed
        // and re-save the language.
        _loaded = true;

        MachineBox.Text = state.MachineKey;
        // The storage path is shown only when the store cannot be used, so the user can report
        // where it lies.
        PathText.Text = state.Status == LicenseStatus.Error
            ? AppInfo.VersionLabel + "   ·   " + manager.StorePath
            : AppInfo.VersionLabel;
        PhoneText.Text = "+998 (00) 000-00-01  ·  +998 (00) 000-00-02";
        ShowPrices();
        Render(state);
        // The handler stays subscribed after the window closes; it re-renders from State rather
        // than the constructor's state so a later activation keeps its result.
        Loc.Changed += () => { ShowPrices(); Render(State); };
    }

    /// <summary>
    /// The licence prices as cards, one per tier. Built in code because their number follows
    /// the price list.
    /// </summary>
    void ShowPrices()
    {
        PriceList.ItemsSource =
            Fensario.Licensing.PriceList.Tiers.Select(t => new PriceCard(
                LicenseText.PriceDocs(t), Loc.T("PriceCardUnit"), LicenseText.PriceAmount(t))).ToList();
    }

    void Render(LicenseState state)
    {
        HeadText.Text = LicenseText.Head(state);
        NoticeText.Text = LicenseText.Notice(state);
        bool can = state.CanRun;
        NoticeCard.Background = (Brush)FindResource(can ? "OkBgBrush" : "WarnBgBrush");
        NoticeText.Foreground = (Brush)FindResource(can ? "OkBrush" : "WarnBrush");
        ContinueButton.Visibility = can ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = Loc.T(can ? "BtnClose" : "BtnExit");
    }

    void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the combo is empty or cleared, and indexing All with it would
        // throw.
        if (!_loaded || LangBox.SelectedIndex < 0) return;
        var lang = LanguageSetting.All[LangBox.SelectedIndex];
        Loc.Set(lang);
        LanguageSetting.Save(lang);
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MachineBox.Text);
        Say(Loc.T("MsgMachineCopied"), true);
    }

    void Load_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("DlgPickLic"),
            Filter = Loc.T("FilterLic")
        };
        if (dlg.ShowDialog() != true) return;
        // The key file is trimmed so a trailing newline from an editor does not reach Activate.
        try { KeyBox.Text = File.ReadAllText(dlg.FileName).Trim(); }
        catch (Exception ex) { Say(ex.Message, false); }
    }

    void Activate_Click(object sender, RoutedEventArgs e)
    {
        var state = _manager.Activate(KeyBox.Text);
        State = state;
        Render(state);
        // Only a licensed result closes the dialog; every other outcome stays open with the notice
        // shown as the error.
        if (state.Status == LicenseStatus.Licensed)
        {
            // Quota wins over expiry when a licence carries both, matching the order used in
            // LicenseText.Notice.
            var what = state.Quota is { } n ? Loc.T("MsgActivatedDocs", n)
                : state.Expiry is { } d ? Loc.T("MsgActivatedUntil", d.ToString("dd.MM.yyyy"))
                : Loc.T("MsgActivatedPerp");
            Say(what, true);
            // Setting DialogResult closes the window, so the message just set is seen only if the
            // owner shows it again.
            DialogResult = true;
        }
        else Say(LicenseText.Notice(state), false);
    }

    void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    /// <summary>
    /// Closing reports success only when the current state can still run, so an unlicensed close
    /// tells the owner to stop.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => DialogResult = State.CanRun;

    void Say(string text, bool ok)
    {
        ResultText.Text = text;
        ResultText.Foreground = (Brush)FindResource(ok ? "OkBrush" : "BadBrush");
    }

    /// <summary>One price as the list shows it — a count of documents, then what it costs.</summary>
    private sealed record PriceCard(string Docs, string Unit, string Price);
}

/// <summary>A markup extension that binds to a localized string by its key.</summary>
public sealed class TrExtension : System.Windows.Markup.MarkupExtension
{
    public string Key { get; set; } = "";
    public TrExtension() { }
    public TrExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding through the indexer makes the text follow a language switch without reopening
        // the window.
        var binding = new System.Windows.Data.Binding("[" + Key + "]")
        {
            Source = Strings.Current,
            Mode = System.Windows.Data.BindingMode.OneWay
        };
        return binding.ProvideValue(serviceProvider);
    }
}
