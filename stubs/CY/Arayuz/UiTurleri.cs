// Stand-in for the CY framework's UI factory types (CY.Arayuz); the real framework is not part of this repository.
// Written from the callers in src/: only the members they use, as plain WPF elements.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Renk adının (kirmizi, yesil, ...) kaynak anahtarı: "Renk.ad" ya da "Renk.ad.Zemin" / "Renk.ad.Metin".</summary>
public static class RenkPaleti
{
    public static string Anahtar(string renk, string? tur = null) => tur is null ? "Renk." + renk : $"Renk.{renk}.{tur}";
}

public enum AlanGenisligi { Yarim, Tam }

public sealed record SecimOgesi(string Deger, string Ad);

/// <summary>Tablo sütunu. Genişlik: "Auto", "*", "2.4*" ya da piksel ("34").</summary>
public sealed class TabloSutunu(string baslik, bool sagaYasli = false, string genislik = "Auto", double enAzGenislik = 0,
    bool sar = false, bool hucredeYatayKaydirma = true)
{
    public string Baslik { get; } = baslik;
    public bool SagaYasli { get; } = sagaYasli;
    public string Genislik { get; } = genislik;
    public double EnAzGenislik { get; } = enAzGenislik;
    public bool Sar { get; } = sar;
    public bool HucredeYatayKaydirma { get; } = hucredeYatayKaydirma;
}

/// <summary>Sayfa sonucu: içerik, başlık, alt başlık ve başlık çubuğundaki düğmeler.</summary>
public sealed class SayfaIcerigi(object icerik, string baslik)
{
    public object Icerik { get; } = icerik;
    public string Baslik { get; } = baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Öğeleri aralarında boşlukla üst üste (ya da yan yana) dizen yığın.</summary>
public class Yigin : StackPanel
{
    public double Bosluk { get; init; }
    bool Yatay => Orientation == Orientation.Horizontal;

    protected override Size MeasureOverride(Size alan)
    {
        var sinir = Yatay ? new Size(double.PositiveInfinity, alan.Height) : new Size(alan.Width, double.PositiveInfinity);
        double boy = 0, en = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(sinir);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            boy += (n++ > 0 ? Bosluk : 0) + (Yatay ? d.Width : d.Height);
            en = Math.Max(en, Yatay ? d.Height : d.Width);
        }
        return Yatay ? new Size(boy, en) : new Size(en, boy);
    }

    protected override Size ArrangeOverride(Size son)
    {
        double konum = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            c.Arrange(Yatay ? new Rect(konum, 0, d.Width, son.Height) : new Rect(0, konum, son.Width, d.Height));
            konum += (Yatay ? d.Width : d.Height) + Bosluk;
        }
        return son;
    }
}

/// <summary>
/// Eşit genişlikte hücreli ızgara: en çok <see cref="Sutun"/> sütun; hücre <see cref="EnAzGenislik"/>ten
/// darsa sütun azalır. Dengeli ızgarada satırlar eşit doldurulur (4 öğe, 3 sütun → 2 + 2).
/// </summary>
public sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; init; } = 1;
    public double Bosluk { get; init; }
    public double EnAzGenislik { get; init; }
    public bool Dengeli { get; init; }

    List<UIElement> Gorunen => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    int Sutunlar(double genislik, int n)
    {
        int s = Math.Max(1, Sutun);
        if (!double.IsInfinity(genislik) && EnAzGenislik > 0)
            s = Math.Clamp((int)((genislik + Bosluk) / (EnAzGenislik + Bosluk)), 1, s);
        if (Dengeli && n > 0)
        {
            int satir = (n + s - 1) / s;
            s = (n + satir - 1) / satir;
        }
        return s;
    }

    double HucreGenisligi(double genislik, int s) => Math.Max(0, (genislik - Bosluk * (s - 1)) / s);

    protected override Size MeasureOverride(Size alan)
    {
        var ogeler = Gorunen;
        int s = Sutunlar(alan.Width, ogeler.Count);
        double hucre = double.IsInfinity(alan.Width) ? double.PositiveInfinity : HucreGenisligi(alan.Width, s);
        double enGenis = 0, boy = 0;
        for (int i = 0; i < ogeler.Count; i += s)
        {
            double satir = 0;
            foreach (var c in ogeler.Skip(i).Take(s))
            {
                c.Measure(new Size(hucre, double.PositiveInfinity));
                satir = Math.Max(satir, c.DesiredSize.Height);
                enGenis = Math.Max(enGenis, c.DesiredSize.Width);
            }
            boy += satir + (i > 0 ? Bosluk : 0);
        }
        double en = double.IsInfinity(alan.Width) ? Math.Max(enGenis, EnAzGenislik) * s + Bosluk * (s - 1) : alan.Width;
        return new Size(en, boy);
    }

    protected override Size ArrangeOverride(Size son)
    {
        var ogeler = Gorunen;
        int s = Sutunlar(son.Width, ogeler.Count);
        double hucre = HucreGenisligi(son.Width, s), y = 0;
        for (int i = 0; i < ogeler.Count; i += s)
        {
            var satir = ogeler.Skip(i).Take(s).ToList();
            double boy = satir.Max(c => c.DesiredSize.Height);
            for (int j = 0; j < satir.Count; j++) satir[j].Arrange(new Rect(j * (hucre + Bosluk), y, hucre, boy));
            y += boy + Bosluk;
        }
        return son;
    }
}

/// <summary>Fare tekerini kendisi tüketmeyen yatay kaydırıcı; dikey kaydırma sayfaya geçer.</summary>
internal sealed class YatayKaydirici : ScrollViewer
{
    public YatayKaydirici()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e) { }
}

/// <summary>Tablo: başlık satırı, veri satırları (satıra tıklanınca satır sırası bildirilir), isteğe bağlı toplam satırı.</summary>
public sealed class TabloGorunumu : Border
{
    internal TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IReadOnlyList<IReadOnlyList<object?>> satirlar,
        IReadOnlyList<object?>? son, Action<int>? satir, string bos, bool sikisik)
    {
        var izgara = new Grid();
        var donustur = new GridLengthConverter();
        foreach (var s in sutunlar)
            izgara.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = (GridLength)donustur.ConvertFromInvariantString(s.Genislik)!,
                MinWidth = s.EnAzGenislik,
            });
        var dolgu = new Thickness(8, sikisik ? 4 : 8, 8, sikisik ? 4 : 8);

        // Başlık ve veri satırlarının altında, toplam satırının (kalın) üstünde çizgi; tıklanan veri satırında el imleci.
        void Satir(IReadOnlyList<object?> hucreler, bool baslik, bool kalin)
        {
            int r = izgara.RowDefinitions.Count;
            var imlec = satir is not null && !baslik && !kalin ? Cursors.Hand : null;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { Background = Brushes.Transparent, BorderThickness = kalin ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1), Cursor = imlec };
            zemin.SetResourceReference(BorderBrushProperty, "LineBrush");
            Grid.SetRow(zemin, r);
            Grid.SetColumnSpan(zemin, Math.Max(1, sutunlar.Count));
            izgara.Children.Add(zemin);
            for (int c = 0; c < sutunlar.Count && c < hucreler.Count; c++)
            {
                if (hucreler[c] is not { } deger) continue;
                var s = sutunlar[c];
                var oge = deger as UIElement ?? Hucre(HucreMetni(deger), s, baslik, kalin);
                if (oge is FrameworkElement fe)
                {
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    if (s.SagaYasli) fe.HorizontalAlignment = HorizontalAlignment.Right;
                }
                var kap = new Border
                {
                    Padding = dolgu, Cursor = imlec,
                    Child = s.HucredeYatayKaydirma && !s.Sar && !baslik ? new YatayKaydirici { Content = oge } : oge,
                };
                Grid.SetRow(kap, r);
                Grid.SetColumn(kap, c);
                izgara.Children.Add(kap);
            }
        }

        Satir(sutunlar.Select(s => s.Baslik).ToList(), true, false);
        foreach (var s in satirlar) Satir(s, false, false);
        if (satirlar.Count == 0)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var yazi = Ui.Yazi(bos, true, 13, false, true);
            yazi.Margin = new Thickness(8, 16, 8, 16);
            yazi.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(yazi, 1);
            Grid.SetColumnSpan(yazi, Math.Max(1, sutunlar.Count));
            izgara.Children.Add(yazi);
        }
        if (son is not null) Satir(son, false, true);

        if (satir is not null && satirlar.Count > 0)
        {
            // Rozet, düğme ve bağlantılar olayı kendileri işler (Handled); kalan tıklamalar satırı açar.
            izgara.MouseLeftButtonUp += (_, e) =>
            {
                var d = e.OriginalSource as DependencyObject;
                while (d is not null && Ust(d) is var u && u != izgara) d = u;
                if (d is UIElement oge && Grid.GetRow(oge) is var r && r >= 1 && r <= satirlar.Count)
                {
                    e.Handled = true;
                    satir(r - 1);
                }
            };
        }
        Child = izgara;
    }

    static DependencyObject? Ust(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    static string HucreMetni(object deger) => deger as string ?? Convert.ToString(deger, CultureInfo.CurrentCulture) ?? "";

    static TextBlock Hucre(string metin, TabloSutunu s, bool baslik, bool kalin)
    {
        var t = Ui.Yazi(metin, baslik, baslik ? 12 : 13, baslik || kalin, s.Sar);
        if (!s.Sar) t.TextTrimming = TextTrimming.CharacterEllipsis;
        if (s.SagaYasli) t.TextAlignment = TextAlignment.Right;
        return t;
    }
}

/// <summary>Etiketli tek satırlı ya da çok satırlı metin kutusu.</summary>
public sealed class MetinAlani : StackPanel
{
    readonly TextBox kutu;
    public string Deger => kutu.Text;

    internal MetinAlani(string? etiket, string? deger, string? ipucu, bool zorunlu, bool cokSatir)
    {
        Ui.EtiketEkle(this, etiket, zorunlu);
        kutu = new TextBox { Text = deger ?? "", Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center };
        if (cokSatir)
        {
            kutu.AcceptsReturn = true;
            kutu.TextWrapping = TextWrapping.Wrap;
            kutu.MinHeight = 72;
            kutu.VerticalContentAlignment = VerticalAlignment.Top;
            kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        if (ipucu is null) { Children.Add(kutu); return; }
        // Kutu boşken görünen soluk yer tutucu yazı.
        var yer = Ui.Yazi(ipucu, true, 12.5);
        yer.IsHitTestVisible = false;
        yer.Margin = new Thickness(8, 4, 8, 4);
        yer.VerticalAlignment = cokSatir ? VerticalAlignment.Top : VerticalAlignment.Center;
        void Guncelle() => yer.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        kutu.TextChanged += (_, _) => Guncelle();
        Guncelle();
        Children.Add(new Grid { Children = { kutu, yer } });
    }
}

/// <summary>Etiketli sayı kutusu; "12,5" ve "12.5" okunur, boşsa varsayılan değer döner.</summary>
public sealed class SayiAlani : StackPanel
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly TextBox kutu;
    readonly int ondalik;
    readonly decimal? enAz, varsayilan;

    public decimal? Deger
    {
        get
        {
            if (!decimal.TryParse(Cozulebilir(kutu.Text), NumberStyles.Float, Inv, out var d)) return varsayilan;
            d = Math.Round(d, ondalik, MidpointRounding.AwayFromZero);
            return enAz is { } a && d < a ? a : d;
        }
    }

    /// <summary>Yazılan sayıyı değişmez kültürde çözülebilir yapar: "1.234,5" → "1234.5", "12.5" olduğu gibi.</summary>
    internal static string Cozulebilir(string metin)
    {
        var m = metin.Trim().Replace(" ", "");
        return m.Contains(',') ? m.Replace(".", "").Replace(',', '.') : m;
    }

    internal SayiAlani(string? etiket, decimal? deger, int ondalik, string? birim, string? ipucu, bool zorunlu, decimal? enAz, decimal? varsayilan)
    {
        (this.ondalik, this.enAz, this.varsayilan) = (Math.Max(0, ondalik), enAz, varsayilan);
        Ui.EtiketEkle(this, etiket, zorunlu);
        kutu = new TextBox
        {
            Text = deger?.ToString(Inv).Replace('.', ',') ?? "",
            Padding = new Thickness(4, 3, 4, 3),
            TextAlignment = TextAlignment.Right,
            ToolTip = ipucu,
        };
        if (birim is null) { Children.Add(kutu); return; }
        var b = Ui.Yazi(birim, true, 12.5);
        b.Margin = new Thickness(6, 0, 0, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(b, Dock.Right);
        Children.Add(new DockPanel { Children = { b, kutu } });
    }
}

/// <summary>Etiketli tarih seçici.</summary>
public sealed class TarihAlani : StackPanel
{
    readonly DatePicker secici;
    public DateTime? Deger => secici.SelectedDate;

    internal TarihAlani(string? etiket, DateTime? deger, bool zorunlu)
    {
        Ui.EtiketEkle(this, etiket, zorunlu);
        secici = new DatePicker { SelectedDate = deger, SelectedDateFormat = DatePickerFormat.Short };
        Children.Add(secici);
    }
}

/// <summary>Etiketli açılır seçim. Yer tutucu seçiliyken <see cref="SeciliDeger"/> null'dır.</summary>
public sealed class SecimAlani : StackPanel
{
    readonly ComboBox kutu;
    public event EventHandler? Degisti;
    public string? SeciliDeger => (kutu.SelectedItem as SecimOgesi)?.Deger is { Length: > 0 } d ? d : null;

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? yerTutucu, bool zorunlu)
    {
        Ui.EtiketEkle(this, etiket, zorunlu);
        var liste = ogeler.ToList();
        if (yerTutucu is not null) liste.Insert(0, new SecimOgesi("", yerTutucu));
        kutu = new ComboBox { ItemsSource = liste, DisplayMemberPath = nameof(SecimOgesi.Ad), Padding = new Thickness(6, 3, 6, 3) };
        kutu.SelectedItem = liste.FirstOrDefault(o => o.Deger == (secili ?? "")) ?? (yerTutucu is not null ? liste[0] : null);
        kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(kutu);
    }
}
