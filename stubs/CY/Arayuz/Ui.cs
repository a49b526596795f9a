// Stand-in for the CY framework's UI factory (CY.Arayuz.Ui); the real framework is not part of this repository.
// Written from the callers in src/: it builds plain WPF elements, and colours come from resource keys.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Ui
{
    /* ---------- Yazılar ---------- */

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool bold = false, bool sar = false)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontSize = boyut,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return t;
    }

    public static TextBlock Kalin(string metin) => Yazi(metin, bold: true);

    public static TextBlock Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    public static StackPanel IkiSatir(string ust, string alt, bool kalin = true)
    {
        var a = Yazi(ust, false, 13, kalin);
        var b = Yazi(alt, true, 12);
        a.TextTrimming = b.TextTrimming = TextTrimming.CharacterEllipsis;
        return new StackPanel { Children = { a, b } };
    }

    /// <summary>Parçalar: metin ya da (metin, kalın) ikilisi.</summary>
    public static TextBlock ZenginYazi(params object?[] parcalar)
    {
        var t = Yazi("", sar: true);
        foreach (var p in parcalar)
        {
            if (p is ValueTuple<string, bool> k) t.Inlines.Add(new Run(k.Item1) { FontWeight = k.Item2 ? FontWeights.SemiBold : FontWeights.Normal });
            else if (p is not null) t.Inlines.Add(new Run(p.ToString()));
        }
        return t;
    }

    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var t = Yazi(metin);
        t.TextDecorations = TextDecorations.Underline;
        t.Cursor = Cursors.Hand;
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return t;
    }

    public static Border Rozet(string metin, string renk, bool kucuk = false)
    {
        var t = Yazi(metin, false, kucuk ? 11 : 12, true);
        t.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        var b = new Border
        {
            Child = t,
            CornerRadius = new CornerRadius(kucuk ? 8 : 10),
            Padding = kucuk ? new Thickness(6, 1, 6, 1) : new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        return b;
    }

    /// <summary>Seçim alanının değeri, şemadaki seçenek rengiyle rozet olarak (renk yoksa gri).</summary>
    public static Border SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        var renk = app.Varlik(varlik).Alanlar.TryGetValue(alan, out var a) && a.Renkler is { } r
            && r.TryGetValue(Cevir.Metin(deger), out var rk) ? rk : "gri";
        return Rozet(app.Goster(varlik, alan, deger), renk, true);
    }

    /* ---------- Kutular ---------- */

    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? ek = null)
    {
        var kart = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(16) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (baslik is null && ek is null) { kart.Child = icerik; return kart; }
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true };
        if (ek is not null) { DockPanel.SetDock(ek, Dock.Right); ust.Children.Add(ek); }
        var b = Yazi(baslik ?? "", false, 15, true);
        b.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(b);
        kart.Child = Dikey(0, ust, icerik);
        return kart;
    }

    public static Yigin Bolum(string baslik, UIElement icerik) => Dikey(10, Yazi(baslik, false, 15, true), icerik);

    public static Border Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        var simge = Yazi(Simge(ikon), false, 18);
        simge.HorizontalAlignment = HorizontalAlignment.Center;
        simge.VerticalAlignment = VerticalAlignment.Center;
        simge.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        var daire = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Child = simge, VerticalAlignment = VerticalAlignment.Top };
        daire.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));

        var metin = Dikey(2, Yazi(baslik, true, 12.5), Yazi(deger, false, 22, true), alt is null ? null : Yazi(alt, true, 12, false, true));
        metin.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(daire, Dock.Left);

        var kart = Kart(new DockPanel { Children = { daire, metin } });
        kart.Padding = new Thickness(14);
        return kart;
    }

    /// <summary>Bilgi kutusu; tür "bilgi", "uyari" ya da "hata".</summary>
    public static Border Uyari(string metin, string tur = "bilgi")
    {
        var (renk, isaret) = tur switch { "uyari" => ("sari", "⚠"), "hata" => ("kirmizi", "⛔"), _ => ("mavi", "ℹ") };
        var i = Yazi(isaret, false, 14);
        var t = Yazi(metin, false, 13, false, true);
        i.Margin = new Thickness(0, 0, 8, 0);
        i.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        t.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        DockPanel.SetDock(i, Dock.Left);
        var kutu = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10, 12, 10),
            Child = new DockPanel { Children = { i, t } },
        };
        kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        kutu.SetResourceReference(Border.BorderBrushProperty, RenkPaleti.Anahtar(renk));
        return kutu;
    }

    public static Yigin Bos(string metin, string ikon)
    {
        var s = Yazi(Simge(ikon), true, 28);
        var t = Yazi(metin, true, 13, false, true);
        s.HorizontalAlignment = t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
        var y = Dikey(6, s, t);
        y.Margin = new Thickness(16, 20, 16, 20);
        return y;
    }

    public static Border IlerlemeCubugu(double oran, string renk, double yukseklik = 6)
    {
        oran = double.IsNaN(oran) ? 0 : Math.Clamp(oran, 0, 1);
        var dolu = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        dolu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
        var izgara = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) },
            },
            Children = { dolu },
        };
        var iz = new Border { Height = yukseklik, CornerRadius = new CornerRadius(yukseklik / 2), Child = izgara };
        iz.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        return iz;
    }

    /* ---------- Yerleşim ---------- */

    public static Yigin Dikey(double bosluk, params UIElement?[] ogeler) => Yiginla(Orientation.Vertical, bosluk, ogeler);

    public static Yigin Yatay(double bosluk, params UIElement?[] ogeler) => Yiginla(Orientation.Horizontal, bosluk, ogeler);

    static Yigin Yiginla(Orientation yon, double bosluk, UIElement?[] ogeler)
    {
        var y = new Yigin { Orientation = yon, Bosluk = bosluk };
        foreach (var o in ogeler) if (o is not null) y.Children.Add(o);
        return y;
    }

    public static IzgaraPaneli Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 16, double enAzGenislik = 180) =>
        IzgaraKur(ogeler, new IzgaraPaneli { Sutun = sutun, Bosluk = bosluk, EnAzGenislik = enAzGenislik });

    /// <summary>Izgara; taşan öğeler satırlara eşit dağıtılır.</summary>
    public static IzgaraPaneli DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 16, double enAzGenislik = 180) =>
        IzgaraKur(ogeler, new IzgaraPaneli { Sutun = sutun, Bosluk = bosluk, EnAzGenislik = enAzGenislik, Dengeli = true });

    static IzgaraPaneli IzgaraKur(IEnumerable<UIElement> ogeler, IzgaraPaneli p)
    {
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    /// <summary>Form: yarım genişlikteki alanlar ikişer yan yana, tam genişliktekiler tek başına.</summary>
    public static Grid Form(params (UIElement oge, AlanGenisligi genislik)[] alanlar)
    {
        var g = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        int satir = -1, sutun = 2;
        foreach (var (oge, genislik) in alanlar)
        {
            bool tam = genislik == AlanGenisligi.Tam;
            if (tam || sutun >= 2) { g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); satir++; sutun = 0; }
            var kap = new Border { Child = oge, Margin = new Thickness(sutun == 1 ? 6 : 0, 0, !tam && sutun == 0 ? 6 : 0, 10) };
            Grid.SetRow(kap, satir);
            Grid.SetColumn(kap, sutun);
            if (tam) Grid.SetColumnSpan(kap, 2);
            g.Children.Add(kap);
            sutun += tam ? 2 : 1;
        }
        return g;
    }

    /* ---------- Tablo ---------- */

    /// <summary>Hücre: metin, WPF öğesi ya da null. <paramref name="satir"/> tıklanan satırın sırasını alır.</summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? son = null, Action<int>? satir = null, string? bos = null, bool sikisik = false) =>
        new(sutunlar.ToList(), satirlar.Select(s => (IReadOnlyList<object?>)s.ToList()).ToList(), son?.ToList(), satir, bos ?? "Kayıt yok.", sikisik);

    /// <summary>Tabloyu en az <paramref name="enAzGenislik"/> genişlikte tutar; dar alanda yatay kaydırılır.</summary>
    public static ScrollViewer GenisTablo(TabloGorunumu tablo, double enAzGenislik)
    {
        var sv = new YatayKaydirici { Content = tablo };
        tablo.MinWidth = enAzGenislik;
        sv.SizeChanged += (_, e) => tablo.Width = Math.Max(enAzGenislik, e.NewSize.Width);
        return sv;
    }

    /* ---------- Düğme ve girdiler ---------- */

    /// <summary>Düğme; biçim "ana", "ikincil" ya da "hayalet".</summary>
    public static Button Buton(string metin, string bicim, string? ikon, Action tikla, string? ipucu = null)
    {
        var yazi = new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center };
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        if (ikon is not null) icerik.Children.Add(new TextBlock { Text = Simge(ikon), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        icerik.Children.Add(yazi);
        var b = new Button { Content = icerik, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, ToolTip = ipucu };
        if (bicim == "hayalet")
        {
            b.Background = b.BorderBrush = Brushes.Transparent;
            b.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        }
        else
        {
            bool ana = bicim == "ana";
            b.SetResourceReference(Control.BackgroundProperty, ana ? "AccentBrush" : "CardBrush");
            b.SetResourceReference(Control.BorderBrushProperty, ana ? "AccentBrush" : "LineBrush");
            b.SetResourceReference(Control.ForegroundProperty, ana ? "AccentTextBrush" : "TextBrush");
        }
        b.Click += (_, _) => tikla();
        return b;
    }

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false) =>
        new(etiket, deger, ipucu, zorunlu, false);

    public static MetinAlani UzunMetin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false) =>
        new(etiket, deger, ipucu, zorunlu, true);

    /// <summary>Sayı kutusu; boş bırakılırsa <paramref name="varsayilan"/> döner.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int ondalik = 2, string? birim = null, string? ipucu = null,
        bool zorunlu = false, decimal? enAz = null, decimal? varsayilan = null) =>
        new(etiket, deger, ondalik, birim, ipucu, zorunlu, enAz, varsayilan);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null, bool zorunlu = false) => new(etiket, deger, zorunlu);

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? yerTutucu = null, bool zorunlu = false) =>
        new(etiket, ogeler, secili, yerTutucu, zorunlu);

    internal static void EtiketEkle(Panel p, string? etiket, bool zorunlu)
    {
        if (etiket is null) return;
        var t = Yazi(zorunlu ? etiket + " *" : etiket, true, 12.5, true);
        t.Margin = new Thickness(0, 0, 0, 4);
        p.Children.Add(t);
    }

    /* ---------- Simgeler ---------- */

    static readonly Dictionary<string, string> Simgeler = new()
    {
        ["artis"] = "↗", ["belge"] = "📄", ["cikis"] = "⇥", ["cuzdan"] = "👛", ["fabrika"] = "🏭", ["filtre"] = "⚲",
        ["fis"] = "🧾", ["geri"] = "←", ["gonder"] = "➤", ["hesap"] = "🧮", ["ileri"] = "→", ["indir"] = "⭳",
        ["izgara"] = "▦", ["kalkan"] = "🛡", ["kapat"] = "✕", ["kitap"] = "📖", ["konum"] = "📍", ["kullanici"] = "👤",
        ["kullanicilar"] = "👥", ["liste"] = "☰", ["onay"] = "✓", ["para"] = "₺", ["takvim"] = "📅", ["uyari"] = "⚠",
        ["yaprak"] = "🍃", ["yazdir"] = "🖶", ["yenile"] = "↻", ["yildiz"] = "★", ["yuzde"] = "%",
    };

    static string Simge(string ad) => Simgeler.GetValueOrDefault(ad, "•");
}
