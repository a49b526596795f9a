// Stand-in for the CY framework's window shell (CY.Arayuz): the record view and the generic edit form built
// from the schema. The real framework is not part of this repository; this is a plain shell with only what
// src/ needs.
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt görünümü: alanlar, sanal alanlar, kalemler, detay bölümleri; düzenle, sil ve belge düğmeleri.</summary>
internal sealed class KayitPenceresi : Window
{
    readonly Uygulama _app;
    readonly string _varlik;
    readonly long _id;

    internal static void Ac(Uygulama app, string varlik, long id)
    {
        var w = new KayitPenceresi(app, varlik, id);
        if (w.Ciz()) w.Show();
    }

    /// <summary>Kalem varlığının gösterilen ve düzenlenen alanları: sanal alanlar ve başlığa bağ alanı dışında.</summary>
    internal static List<AlanTanim> KalemAlanlari(Uygulama app, VarlikTanim v) =>
        app.Varlik(v.KalemVarlik!).Alanlar.Values.Where(a => !a.Sanal && a.Ad != v.KalemBag).ToList();

    KayitPenceresi(Uygulama app, string varlik, long id)
    {
        (_app, _varlik, _id) = (app, varlik, id);
        Width = 900;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "SayfaBrush");
    }

    bool Ciz(string? hata = null)
    {
        var v = _app.Varlik(_varlik);
        var k = _app.Bul(_varlik, _id);
        if (k == null) { _app.Bildir("hata", v.Etiket + " kaydı bulunamadı."); return false; }
        _app.SatirHazirla(_varlik)(k);
        Title = v.Etiket + " — " + _app.GorunumAdi(_varlik, _id);

        var dugmeler = Ui.Yatay(8);
        if (_app.Kimlik.Izin(_varlik, "yaz"))
        {
            dugmeler.Children.Add(Ui.Buton("Düzenle", "ana", null, () => { if (Gezgin.Duzenle(_varlik, _id)) Ciz(); }));
            dugmeler.Children.Add(Ui.Buton("Sil", "ikincil", "kapat", Sil));
        }
        foreach (var (belge, etiket) in v.Belgeler)
            if (BelgeServisi.Sunulur(_app, _varlik, k, belge))
                dugmeler.Children.Add(Ui.Buton(etiket, "ikincil", "yazdir", () => Gezgin.Yazdir(_varlik, _id, belge)));

        var alanlar = v.Alanlar.Values.Select(a => ((UIElement)Ui.Dikey(2, Ui.Yazi(a.Etiket, true, 12),
            Ui.Yazi(_app.Goster(_varlik, a.Ad, k[a.Ad]) is { Length: > 0 } d ? d : "—", false, 13, false, true)), AlanGenisligi.Yarim));
        var govde = Ui.Dikey(16, Ui.Yazi(Title, false, 20, true), hata == null ? null : Ui.Uyari(hata, "hata"), dugmeler, Ui.Kart(Ui.Form(alanlar.ToArray())));
        if (v.KalemVarlik is { } kv)
        {
            var kalemAlanlari = KalemAlanlari(_app, v);
            govde.Children.Add(Ui.Kart(Ui.Tablo(kalemAlanlari.Select(a => new TabloSutunu(a.Etiket)),
                _app.Kalemler(_varlik, _id).Select(x => kalemAlanlari.Select(a => _app.Goster(kv, a.Ad, x[a.Ad]))),
                sikisik: true), _app.Varlik(kv).Etiket));
        }
        foreach (var ek in _app.Davranis.DetayEkleri(_varlik))
        {
            object? bolum;
            try { bolum = ek(k, _app); }
            catch (Exception e) { bolum = Ui.Uyari(e.Message, "hata"); }
            if (bolum != null) govde.Children.Add(Pencereler.Oge(bolum));
        }
        govde.Margin = new Thickness(24);
        Content = new ScrollViewer { Content = govde, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        return true;
    }

    void Sil()
    {
        var etiket = _app.Varlik(_varlik).Etiket;
        if (!Ileti.Sor(etiket + " kaydı silinsin mi?", "Sil", "Sil", "Vazgeç")) return;
        try
        {
            _app.Sil(_varlik, _id);
            _app.Bildir("basari", etiket + " silindi.");
            Close();
        }
        catch (Hata h) { Ciz(h.Message); }
    }
}

/// <summary>Şemadan kurulan düzenleme formu: alan türüne göre girdi, kalem varlığı için tablo. Kaydedilince true.</summary>
internal sealed class DuzenlePenceresi : Window
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly Uygulama _app;
    readonly string _varlik;
    readonly long _id;
    readonly List<(AlanTanim Alan, Func<object?> Oku)> _girdiler = new();
    readonly ContentControl _hata = new();
    DataTable? _kalemler;
    DataGrid? _kalemTablosu;
    List<AlanTanim> _kalemAlanlari = new();

    internal static bool Ac(Uygulama app, string varlik, long id)
    {
        var k = id != 0 ? app.Bul(varlik, id) : app.VarsayilanlariDoldur(varlik, new Kayit());
        if (k == null) { app.Bildir("hata", app.Varlik(varlik).Etiket + " kaydı bulunamadı."); return false; }
        return new DuzenlePenceresi(app, varlik, id, k).ShowDialog() == true;
    }

    DuzenlePenceresi(Uygulama app, string varlik, long id, Kayit k)
    {
        (_app, _varlik, _id) = (app, varlik, id);
        var v = app.Varlik(varlik);
        Title = id == 0 ? "Yeni " + v.Etiket : v.Etiket + " — " + app.GorunumAdi(varlik, id);
        Width = 860;
        Height = 720;
        Owner = Pencereler.Etkin();
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "SayfaBrush");

        var ogeler = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in v.Alanlar.Values.Where(a => !a.Sanal))
        {
            var (oge, oku) = Girdi(a, k[a.Ad]);
            if (a.SaltOkunur || a.Tip == "numara") oge.IsEnabled = false;
            else _girdiler.Add((a, oku));
            ogeler.Add((oge, a.Tip is "uzunmetin" or "coklusecim" ? AlanGenisligi.Tam : AlanGenisligi.Yarim));
        }
        var govde = Ui.Dikey(16, Ui.Kart(Ui.Form(ogeler.ToArray())));
        if (v.KalemVarlik is { } kv) govde.Children.Add(Ui.Kart(KalemTablosu(v, kv), app.Varlik(kv).Etiket));
        govde.Margin = new Thickness(24, 8, 24, 16);

        var kaydet = Ui.Buton("Kaydet", "ana", "onay", Kaydet);
        var vazgec = Ui.Buton("Vazgeç", "ikincil", null, () => DialogResult = false);
        kaydet.IsDefault = true;
        vazgec.IsCancel = true;
        var alt = Ui.Yatay(8, kaydet, vazgec);
        alt.HorizontalAlignment = HorizontalAlignment.Right;
        alt.Margin = new Thickness(24, 8, 24, 16);
        _hata.Margin = new Thickness(24, 16, 24, 0);
        var kok = new DockPanel();
        DockPanel.SetDock(_hata, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(_hata);
        kok.Children.Add(alt);
        kok.Children.Add(new ScrollViewer { Content = govde, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Content = kok;
    }

    /// <summary>Alan türüne göre girdi ve değerini okuyan işlev.</summary>
    (FrameworkElement, Func<object?>) Girdi(AlanTanim a, object? d)
    {
        string e = a.Etiket;
        bool z = a.Zorunlu;
        switch (a.Tip)
        {
            case "uzunmetin":
            {
                var m = Ui.UzunMetin(e, Cevir.Metin(d), null, z);
                return (m, () => m.Deger);
            }
            case "tam" or "ondalik" or "para":
            {
                var s = Ui.Sayi(e, Cevir.NullVeyaBos(d) ? null : Cevir.Ondalik(d), a.Tip == "tam" ? 0 : a.Tip == "para" ? 2 : 6, null, null, z);
                return (s, () => s.Deger);
            }
            case "tarih":
            {
                var t = Ui.Tarih(e, Cevir.Tarih(d), z);
                return (t, () => t.Deger?.ToString("yyyy-MM-dd", Inv));
            }
            case "tarihsaat":
            {
                // Saat kaybolmasın diye metin: gg.aa.yyyy ss:dd; çözülemeyen metin denetime olduğu gibi gider.
                var m = Ui.Metin(e, Tr.TarihSaatBicim(d), "gg.aa.yyyy ss:dd", z);
                return (m, () => Cevir.Tarih(m.Deger) is { } t ? t.ToString("yyyy-MM-dd HH:mm:ss", Inv) : m.Deger);
            }
            case "evethayir":
            {
                var c = new CheckBox { Content = e, IsChecked = Cevir.Bool(d), Margin = new Thickness(0, 22, 0, 0) };
                c.SetResourceReference(ForegroundProperty, "TextBrush");
                return (c, () => c.IsChecked == true ? 1L : 0L);
            }
            case "secim":
            {
                var s = Ui.Secim(e, Secenekler(a, d), Cevir.Metin(d), "—", z);
                return (s, () => s.SeciliDeger);
            }
            case "iliski" when a.Iliski != null:
            {
                var s = Ui.Secim(e, Secenekler(a, d), Cevir.Bos(d) ? null : Cevir.Tam(d).ToString(Inv), "—", z);
                return (s, () => s.SeciliDeger is { } x ? long.Parse(x, Inv) : null);
            }
            case "coklusecim":
            {
                var secili = Cevir.Metin(d).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                var kutular = (a.Secenekler ?? new()).Select(x => new CheckBox
                {
                    Content = x.Value, Tag = x.Key, IsChecked = secili.Contains(x.Key), Margin = new Thickness(0, 2, 16, 2),
                }).ToList();
                var panel = new WrapPanel();
                foreach (var c in kutular) { c.SetResourceReference(ForegroundProperty, "TextBrush"); panel.Children.Add(c); }
                var kap = new StackPanel();
                Ui.EtiketEkle(kap, e, z);
                kap.Children.Add(panel);
                return (kap, () => string.Join(",", kutular.Where(c => c.IsChecked == true).Select(c => (string)c.Tag)));
            }
            default:
            {
                var m = Ui.Metin(e, Cevir.Metin(d), null, z);
                return (m, () => m.Deger);
            }
        }
    }

    /// <summary>Seçim seçenekleri ya da ilişkili varlığın kayıtları (görünüm adıyla); kayıtlı değer listede yoksa eklenir.</summary>
    List<SecimOgesi> Secenekler(AlanTanim a, object? d)
    {
        var liste = a.Tip == "iliski" && a.Iliski != null
            ? _app.Listele(a.Iliski).Select(k => new SecimOgesi(k.Id.ToString(Inv), _app.GorunumAdi(a.Iliski, k)))
                .OrderBy(o => o.Ad, StringComparer.CurrentCulture).ToList()
            : (a.Secenekler ?? new()).Select(x => new SecimOgesi(x.Key, x.Value)).ToList();
        var deger = a.Tip == "iliski" ? (Cevir.Bos(d) ? "" : Cevir.Tam(d).ToString(Inv)) : Cevir.Metin(d);
        if (deger.Length > 0 && liste.All(o => o.Deger != deger)) liste.Insert(0, new SecimOgesi(deger, _app.Goster(_varlik, a.Ad, d)));
        return liste;
    }

    /// <summary>Kalem satırları tablosu: bağ alanı dışındaki alanlar; seçim ve ilişki açılır liste, evet/hayır onay kutusu.</summary>
    DataGrid KalemTablosu(VarlikTanim v, string kv)
    {
        _kalemAlanlari = KayitPenceresi.KalemAlanlari(_app, v);
        _kalemler = new DataTable();
        foreach (var a in _kalemAlanlari)
        {
            var c = _kalemler.Columns.Add(a.Ad, a.Tip == "evethayir" ? typeof(bool) : typeof(string));
            c.DefaultValue = a.Tip == "evethayir" ? Cevir.Bool(a.Varsayilan) : a.Varsayilan is { } x ? Cevir.Metin(x) : DBNull.Value;
        }
        if (_id != 0)
            foreach (var kalem in _app.Kalemler(_varlik, _id))
                _kalemler.Rows.Add(_kalemAlanlari.Select(a => a.Tip == "evethayir" ? Cevir.Bool(kalem[a.Ad])
                    : Cevir.NullVeyaBos(kalem[a.Ad]) ? DBNull.Value : (object)Cevir.Metin(kalem[a.Ad])).ToArray());

        var dg = new DataGrid
        {
            ItemsSource = _kalemler.DefaultView, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            CanUserSortColumns = false, HeadersVisibility = DataGridHeadersVisibility.All, MinHeight = 140, MaxHeight = 360,
        };
        foreach (var a in _kalemAlanlari)
        {
            DataGridColumn sutun = a.Tip switch
            {
                "evethayir" => new DataGridCheckBoxColumn { Binding = new Binding(a.Ad) },
                "secim" or "iliski" => new DataGridComboBoxColumn
                {
                    SelectedValueBinding = new Binding(a.Ad), SelectedValuePath = nameof(SecimOgesi.Deger),
                    DisplayMemberPath = nameof(SecimOgesi.Ad), ItemsSource = Secenekler(a, null),
                },
                _ => new DataGridTextColumn { Binding = new Binding(a.Ad) },
            };
            sutun.Header = a.Etiket;
            sutun.IsReadOnly = a.SaltOkunur;
            dg.Columns.Add(sutun);
        }
        _kalemTablosu = dg;
        return dg;
    }

    /// <summary>Tablodaki kalem satırları; sayılar "12,5" ya da "12.5" yazılabilir. Geçersiz sayıda hata iletisi.</summary>
    List<Kayit> Kalemler()
    {
        _kalemTablosu!.CommitEdit(DataGridEditingUnit.Row, true);
        var liste = new List<Kayit>();
        int sira = 0;
        foreach (var r in _kalemler!.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted))
        {
            sira++;
            var x = new Kayit();
            foreach (var a in _kalemAlanlari)
            {
                var d = r[a.Ad];
                if (d is DBNull) { x[a.Ad] = null; continue; }
                if (a.Tip is "tam" or "ondalik" or "para" or "iliski")
                {
                    var s = SayiAlani.Cozulebilir((string)d);
                    if (s.Length > 0 && !Cevir.SayisalMi(s)) throw new Hata(sira + ". satır: " + a.Etiket + " için geçersiz sayı: " + d);
                    d = s;
                }
                x[a.Ad] = a.Tip == "evethayir" ? (Cevir.Bool(d) ? 1L : 0L) : d;
            }
            if (_kalemAlanlari.Any(a => a.Tip != "evethayir" && !Cevir.NullVeyaBos(x[a.Ad]))) liste.Add(x);
        }
        return liste;
    }

    void Kaydet()
    {
        _hata.Content = null;
        try
        {
            var veri = new Kayit();
            foreach (var (a, oku) in _girdiler) veri[a.Ad] = oku();
            _app.Kaydet(_varlik, veri, _id == 0 ? null : _id, _kalemler != null ? Kalemler() : null);
            DialogResult = true;
        }
        catch (DogrulamaHatasi h) { _hata.Content = Ui.Uyari(string.Join("\n", h.Hatalar.Values), "hata"); }
        catch (Hata h) { _hata.Content = Ui.Uyari(h.Message, "hata"); }
    }
}
