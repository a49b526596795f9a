// Stand-in for the CY framework's window shell (CY.Arayuz): the WPF application and its colours, the login
// window, the main window (menu, dashboard, lists, pages, reports, settings, self-tests) and the yes/no dialog.
// The real framework is not part of this repository; this is a plain shell with only what src/ needs.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

internal static class Pencereler
{
    internal static AnaPencere? Ana;

    /// <summary>WPF uygulamasını kurar: senaryo verildiyse ana pencere doğrudan onu açar, yoksa giriş penceresi.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int Calistir(ArayuzSektoru sektor, Uygulama? app, string? firma, EkranSenaryosu? senaryo)
    {
        var uyg = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        TemaKur(uyg.Resources, sektor.Marka.Renk);
        uyg.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            if (e.Exception is Hata h && Gezgin.Acik is { } a) a.Bildir("hata", h.Message);
            else MessageBox.Show(e.Exception.Message, e.Exception.GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error);
        };
        if (app == null || senaryo == null) return uyg.Run(new GirisPenceresi(sektor));
        var ana = new AnaPencere(app, firma ?? "");
        var hedef = senaryo.Hedef.Length > 2 ? senaryo.Hedef[2..] : "";
        if (senaryo.Hedef.StartsWith("s:", StringComparison.Ordinal)) Gezgin.Sayfa(hedef, senaryo.Parametreler);
        else if (senaryo.Hedef.StartsWith("r:", StringComparison.Ordinal)) Gezgin.Rapor(hedef, senaryo.Parametreler);
        return uyg.Run(ana);
    }

    /// <summary>Renk paletinin ve fırçaların kaynak anahtarları.</summary>
    static void TemaKur(ResourceDictionary r, string vurgu)
    {
        static SolidColorBrush F(string renk)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));
            b.Freeze();
            return b;
        }
        foreach (var (ad, ana, zemin, metin) in new[]
        {
            ("mavi", "#2563EB", "#DBEAFE", "#1E40AF"), ("sari", "#CA8A04", "#FEF3C7", "#854D0E"),
            ("kirmizi", "#DC2626", "#FEE2E2", "#991B1B"), ("yesil", "#16A34A", "#DCFCE7", "#166534"),
            ("turuncu", "#EA580C", "#FFEDD5", "#9A3412"), ("gri", "#6B7280", "#F3F4F6", "#374151"),
            ("mor", "#7C3AED", "#EDE9FE", "#5B21B6"), ("turkuaz", "#0D9488", "#CCFBF1", "#115E59"),
        })
        {
            r[RenkPaleti.Anahtar(ad)] = F(ana);
            r[RenkPaleti.Anahtar(ad, "Zemin")] = F(zemin);
            r[RenkPaleti.Anahtar(ad, "Metin")] = F(metin);
        }
        r["TextBrush"] = F("#1F2937");
        r["MutedBrush"] = F("#6B7280");
        r["LineBrush"] = F("#E5E7EB");
        r["CardBrush"] = F("#FFFFFF");
        r["SayfaBrush"] = F("#F4F6F5");
        r["AccentBrush"] = F(vurgu);
        r["AccentTextBrush"] = F("#FFFFFF");
        r["WarnBrush"] = F("#B45309");
        r["DangerBrush"] = F("#DC2626");
    }

    /// <summary>Sonucu olduğu gibi gösterir: WPF öğesi ya da metin.</summary>
    internal static UIElement Oge(object? sonuc) => sonuc as UIElement ?? Ui.Yazi(Cevir.Metin(sonuc), sar: true);

    /// <summary>Etkin pencere; diyalogların sahibi.</summary>
    internal static Window? Etkin() => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Ana;

    static AnaPencere AnaPenceresi()
    {
        var a = Ana ?? throw new Hata("Ana pencere açık değil.");
        a.Activate();
        return a;
    }

    /// <summary>Kayıtlı sayfa ya da raporu çizer; bağlamın Yenile'si aynı parametre sözlüğüyle yeniden çizer.</summary>
    internal static void Ciz(Uygulama app, string ad, Dictionary<string, Func<Uygulama, SayfaBaglami, object>> kayitli,
        Dictionary<string, string> etiketler, object? parametreler)
    {
        if (!kayitli.TryGetValue(ad, out var ciz)) { app.Bildir("hata", "\"" + ad + "\" ekranı kayıtlı değil."); return; }
        var ana = AnaPenceresi();
        var etiket = etiketler.GetValueOrDefault(ad, ad);
        SayfaBaglami? b = null;
        void Goster() => ana.Goster(etiket, () => ciz(app, b!), ekran: true);
        b = new SayfaBaglami(app, parametreler, Goster);
        Goster();
    }

    /// <summary>Varlığın listesi: ortak liste satırları, sanal alanlar sütun, satır rengi zemin; çift tıklama kaydı açar.</summary>
    internal static void Liste(Uygulama app, string varlik, Kosul kosul, bool suzgecli)
    {
        var v = app.Varlik(varlik);
        AnaPenceresi().Goster(v.Etiket, () =>
        {
            var satirlar = app.ListeSatirlari(varlik, kosul, "`id` DESC");
            var sayfa = new SayfaIcerigi(ListeTablosu(app, varlik, satirlar), v.Etiket)
            {
                AltBaslik = satirlar.Count.ToString(CultureInfo.InvariantCulture) + " kayıt" + (suzgecli ? " · süzgeçli" : ""),
            };
            if (app.Kimlik.Izin(varlik, "yaz")) sayfa.Aksiyonlar.Add(Ui.Buton("Yeni", "ana", null, () => Gezgin.Duzenle(varlik, 0)));
            return sayfa;
        }, varlik);
    }

    public sealed class ListeOgesi(long id, string? renk, string[] hucreler)
    {
        public long Id { get; } = id;
        public string? Renk { get; } = renk;
        public string[] Hucreler { get; } = hucreler;
    }

    static DataGrid ListeTablosu(Uygulama app, string varlik, List<ListeSatiri> satirlar)
    {
        var alanlar = app.Varlik(varlik).Alanlar.Values.ToList();
        var dg = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserSortColumns = false, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            ItemsSource = satirlar.Select(s => new ListeOgesi(s.Kayit.Id, s.Renk,
                alanlar.Select(a => Tr.Kisalt(app.Goster(varlik, a.Ad, s.Kayit[a.Ad]), 80)).ToArray())).ToList(),
        };
        dg.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
        dg.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "LineBrush");
        for (int i = 0; i < alanlar.Count; i++)
            dg.Columns.Add(new DataGridTextColumn { Header = alanlar[i].Etiket, Binding = new Binding("Hucreler[" + i + "]") });
        // Satırlar yeniden kullanılır: renk her yüklemede konur ya da kaldırılır.
        dg.LoadingRow += (_, e) =>
        {
            if (e.Row.Item is ListeOgesi { Renk: { } r }) e.Row.SetResourceReference(Control.BackgroundProperty, RenkPaleti.Anahtar(r, "Zemin"));
            else e.Row.ClearValue(Control.BackgroundProperty);
        };
        dg.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(dg, d) is DataGridRow { Item: ListeOgesi o })
                Gezgin.Ac(varlik, o.Id);
        };
        return dg;
    }

    /// <summary>Evet / hayır sorusu.</summary>
    internal static bool Sor(string soru, string baslik, string evet, string hayir)
    {
        var w = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, MaxWidth = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Etkin(), ShowInTaskbar = false,
        };
        w.SetResourceReference(Window.BackgroundProperty, "CardBrush");
        var e = Ui.Buton(evet, "ana", null, () => w.DialogResult = true);
        var h = Ui.Buton(hayir, "ikincil", null, () => w.DialogResult = false);
        e.IsDefault = true;
        h.IsCancel = true;
        var dugmeler = Ui.Yatay(8, e, h);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        var govde = Ui.Dikey(18, Ui.Yazi(soru, false, 13.5, false, true), dugmeler);
        govde.Margin = new Thickness(20);
        w.Content = govde;
        return w.ShowDialog() == true;
    }
}

/// <summary>Giriş: marka, firma adı (ya da demo firma), sonra firmanın kullanıcısı ya da sistem yöneticisi. Parola yok.</summary>
internal sealed class GirisPenceresi : Window
{
    readonly ArayuzSektoru _sektor;
    readonly ContentControl _adim = new(), _hata = new();
    Uygulama? _app;
    string _firma = "";
    bool _devredildi;

    internal GirisPenceresi(ArayuzSektoru sektor)
    {
        _sektor = sektor;
        var m = sektor.Marka;
        Title = m.Ad;
        Width = 940;
        Height = 580;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "CardBrush");

        TextBlock Acik(string metin, double boyut, bool kalin)
        {
            var t = Ui.Yazi(metin, false, boyut, kalin, true);
            t.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            return t;
        }
        var sol = Ui.Dikey(14, Acik(m.Ad, 30, true), Acik(m.Slogan, 14, false));
        var maddeler = Ui.Dikey(8);
        maddeler.Margin = new Thickness(0, 18, 0, 0);
        foreach (var madde in m.GirisMaddeleri) maddeler.Children.Add(Acik("•  " + madde[(madde.IndexOf('|') + 1)..], 13, false));
        sol.Children.Add(maddeler);
        sol.Margin = new Thickness(36);
        var solKutu = new Border { Width = 400, Child = sol };
        solKutu.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        DockPanel.SetDock(solKutu, Dock.Left);

        var sag = Ui.Dikey(18, Ui.Yazi(sektor.GirisBasligi, false, 18, true, true), _hata, _adim);
        sag.Margin = new Thickness(40);
        sag.VerticalAlignment = VerticalAlignment.Center;
        Content = new DockPanel { Children = { solKutu, sag } };
        Closed += (_, _) => { if (!_devredildi) _app?.Dispose(); };
        FirmaAdimi();
    }

    void Hata(string? mesaj) => _hata.Content = mesaj == null ? null : Ui.Uyari(mesaj, "hata");

    void FirmaAdimi()
    {
        var firma = Ui.Metin(_sektor.FirmaEtiketi, _firma, _sektor.FirmaOrnegi, true);
        var devam = Ui.Buton("Devam", "ana", "ileri", () => Ac(firma.Deger.Trim(), false));
        devam.IsDefault = true;
        var demo = _sektor.DemoFirmaAdi is { } d ? Ui.Buton("Demo firmayı aç", "ikincil", "yildiz", () => Ac(d, true), d) : null;
        _adim.Content = Ui.Dikey(14, firma, Ui.Yatay(8, devam, demo),
            Ui.Ipucu("Her firmanın kendi veritabanı vardır; yeni bir firma adı yeni bir veritabanı kurar."));
    }

    void Ac(string firma, bool demo)
    {
        Hata(null);
        if (firma.Length == 0) { Hata(_sektor.FirmaEtiketi + " adını yazın."); return; }
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            _app = Baslat.FirmaAc(_sektor, firma, demo);
        }
        catch (Exception e) { Hata(e.Message); return; }
        finally { Mouse.OverrideCursor = null; }
        _firma = firma;
        KullaniciAdimi(_app);
    }

    void KullaniciAdimi(Uygulama app)
    {
        var ogeler = new List<SecimOgesi> { new("", "Sistem yöneticisi") };
        ogeler.AddRange(app.Listele("kullanici", null, "`ad` ASC").Select(k =>
            new SecimOgesi(k.Id.ToString(CultureInfo.InvariantCulture), k.Metin("ad") + " · " + app.Goster("kullanici", "rol", k["rol"]))));
        var secim = Ui.Secim("Kullanıcı", ogeler, "");
        var gir = Ui.Buton("Giriş", "ana", "onay", () => Gir(app, secim.SeciliDeger));
        gir.IsDefault = true;
        var geri = Ui.Buton("Başka firma", "hayalet", "geri", () => { app.Dispose(); _app = null; Hata(null); FirmaAdimi(); });
        _adim.Content = Ui.Dikey(14, Ui.ZenginYazi(_sektor.FirmaEtiketi + ": ", (_firma, true)), secim,
            Ui.Ipucu("Sistem yöneticisi tam yetkiyle girer; kullanıcılar rollerinin izinleriyle."), Ui.Yatay(8, gir, geri));
    }

    void Gir(Uygulama app, string? kullanici)
    {
        try { app.Kimlik.Gir(kullanici == null ? null : long.Parse(kullanici, CultureInfo.InvariantCulture)); }
        catch (Hata h) { Hata(h.Message); return; }
        var ana = new AnaPencere(app, _firma);
        Application.Current.MainWindow = ana;
        ana.Show();
        _devredildi = true;
        Close();
    }
}

/// <summary>Ana pencere: menü, başlık çubuğu (başlık, alt başlık, düğmeler), bildirim şeridi ve içerik.</summary>
internal sealed class AnaPencere : Window
{
    readonly Uygulama _app;
    readonly string _firma;
    readonly TextBlock _baslik = Ui.Yazi("", false, 20, true), _altBaslik = Ui.Yazi("", true, 13), _bildirimYazi = Ui.Yazi("", sar: true);
    readonly Yigin _aksiyonlar = Ui.Yatay(8);
    readonly ContentControl _icerik = new();
    readonly Border _bildirim = new() { Padding = new Thickness(24, 8, 24, 8), Visibility = Visibility.Collapsed, Cursor = Cursors.Hand };
    readonly DispatcherTimer _sure = new() { Interval = TimeSpan.FromSeconds(6) };
    Action? _yenile;
    string? _listeVarlik;
    bool _ekran;

    internal AnaPencere(Uygulama app, string firma)
    {
        _app = app;
        _firma = firma;
        Pencereler.Ana = this;
        Gezgin.Acik = app;
        Title = app.Sektor.Marka.Ad + " — " + firma + " · " + (app.Kimlik.Kullanici?.Metin("ad") ?? "Sistem yöneticisi");
        Width = 1280;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "SayfaBrush");

        var menu = new Menu { Padding = new Thickness(6, 3, 6, 3) };
        menu.Items.Add(Oge("Pano", Pano));
        menu.Items.Add(Oge("Kayıtlar", null, app.Sema.Varliklar.Values
            .Where(v => !app.Sema.Varliklar.Values.Any(u => u.KalemVarlik == v.Ad)).Select(v => Oge(v.Etiket, () => Gezgin.Liste(v.Ad)))));
        menu.Items.Add(Oge("Sayfalar", null, app.Davranis.Sayfalar.Keys.Select(ad => Oge(app.Sema.Sayfalar.GetValueOrDefault(ad, ad), () => Gezgin.Sayfa(ad)))));
        menu.Items.Add(Oge("Raporlar", null, app.Davranis.Raporlar.Keys.Select(ad => Oge(app.Sema.Raporlar.GetValueOrDefault(ad, ad), () => Gezgin.Rapor(ad)))));
        menu.Items.Add(Oge("Ayarlar", null, new[] { Oge("Program ayarları", Ayarlar), Oge("Doğrulama testleri", Testler) }));

        _bildirim.Child = _bildirimYazi;
        _bildirim.MouseLeftButtonUp += (_, _) => _bildirim.Visibility = Visibility.Collapsed;
        _sure.Tick += (_, _) => { _sure.Stop(); _bildirim.Visibility = Visibility.Collapsed; };
        _aksiyonlar.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_aksiyonlar, Dock.Right);
        var ust = new DockPanel { Margin = new Thickness(24, 16, 24, 12), Children = { _aksiyonlar, Ui.Dikey(2, _baslik, _altBaslik) } };
        var kok = new DockPanel();
        foreach (var o in new FrameworkElement[] { menu, _bildirim, ust }) { DockPanel.SetDock(o, Dock.Top); kok.Children.Add(o); }
        kok.Children.Add(_icerik);
        Content = kok;

        app.Bildirildi += Bildir;
        KayitIslemleri.Degisti += Degisti;
        Closed += (_, _) =>
        {
            KayitIslemleri.Degisti -= Degisti;
            app.Bildirildi -= Bildir;
            Pencereler.Ana = null;
            Gezgin.Acik = null;
            app.Dispose();
        };
        Pano();
    }

    static MenuItem Oge(string baslik, Action? tikla, IEnumerable<MenuItem>? alt = null)
    {
        var m = new MenuItem { Header = baslik };
        if (tikla != null) m.Click += (_, _) => tikla();
        foreach (var a in alt ?? Enumerable.Empty<MenuItem>()) m.Items.Add(a);
        return m;
    }

    /// <summary>İçeriği üretir ve gösterir; SayfaIcerigi başlığı, alt başlığı ve düğmeleri taşır. Liste kendisi kaydırır.</summary>
    internal void Goster(string baslik, Func<object?> uret, string? listeVarlik = null, bool ekran = false)
    {
        _yenile = () => Goster(baslik, uret, listeVarlik, ekran);
        _listeVarlik = listeVarlik;
        _ekran = ekran;
        object? sonuc;
        try { sonuc = uret(); }
        catch (Exception e) { sonuc = Ui.Uyari(e is Hata ? e.Message : e.GetType().Name + ": " + e.Message, "hata"); }
        var sayfa = sonuc as SayfaIcerigi;
        _baslik.Text = sayfa?.Baslik ?? baslik;
        _altBaslik.Text = sayfa?.AltBaslik ?? "";
        _altBaslik.Visibility = _altBaslik.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _aksiyonlar.Children.Clear();
        foreach (var a in sayfa?.Aksiyonlar ?? new List<UIElement>()) _aksiyonlar.Children.Add(a);
        var oge = Pencereler.Oge(sayfa != null ? sayfa.Icerik : sonuc);
        _icerik.Content = listeVarlik != null
            ? new Border { Margin = new Thickness(24, 0, 24, 24), Child = oge }
            : new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Border { Padding = new Thickness(24, 0, 24, 24), Child = oge },
            };
    }

    void Bildir(Bildirim b)
    {
        if (!Dispatcher.CheckAccess()) return;
        var renk = b.Tur switch { "basari" => "yesil", "hata" => "kirmizi", "uyari" => "sari", _ => "mavi" };
        _bildirim.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        _bildirimYazi.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        _bildirimYazi.Text = b.Mesaj;
        _bildirim.Visibility = Visibility.Visible;
        _sure.Stop();
        if (b.Tur != "hata") _sure.Start();
    }

    /// <summary>Açık liste kendi varlığındaki, açık sayfa ya da rapor her değişiklikte parametreleriyle yenilenir
    /// (başka iş parçacığındaki test kayıtları sayılmaz).</summary>
    void Degisti(string varlik, long id)
    {
        if (Dispatcher.CheckAccess() && (varlik == _listeVarlik || _ekran)) _yenile?.Invoke();
    }

    void Pano() => Goster("Pano", () => new SayfaIcerigi(Ui.Dikey(16, _app.Davranis.PanoKartlari.Select(Kart).ToArray()), "Pano")
    {
        AltBaslik = _firma + " · " + Tr.TarihBicim(Tr.Bugun()),
    });

    UIElement Kart(Func<Uygulama, object> kart)
    {
        try { return Ui.Kart(Pencereler.Oge(kart(_app))); }
        catch (Exception e) { return Ui.Uyari(e.Message, "hata"); }
    }

    /// <summary>Sektör ayarları şemadaki etiketleriyle; ayar tablosundan okunur ve yazılır.</summary>
    void Ayarlar() => Goster("Program ayarları", () =>
    {
        var alanlar = _app.Sema.Ayarlar.Select(a => (Anahtar: a.Key, Alan: Ui.Metin(a.Value, _app.AyarOku(a.Key)))).ToList();
        var kaydet = Ui.Buton("Kaydet", "ana", "onay", () =>
        {
            foreach (var (anahtar, alan) in alanlar) _app.AyarYaz(anahtar, alan.Deger.Trim() is { Length: > 0 } d ? d : null);
            _app.Bildir("basari", "Program ayarları kaydedildi.");
        });
        var form = Ui.Form(alanlar.Select(a => ((UIElement)a.Alan, AlanGenisligi.Yarim)).ToArray());
        return new SayfaIcerigi(Ui.Kart(Ui.Dikey(12, form, Ui.Ipucu("Boş bırakılan ayar için programın varsayılan değeri kullanılır."))), "Program ayarları")
        {
            Aksiyonlar = { kaydet },
        };
    });

    /// <summary>Sektörün doğrulama testleri; her biri yeni, geçici bir veritabanında çalışır.</summary>
    void Testler() => Goster("Doğrulama testleri", () =>
    {
        var sektor = _app.Sektor;
        var adlar = _app.Davranis.Testler.Select(t => t.Ad).ToList();
        var sonuc = new ContentControl();
        Button? dugme = null;
        async void Calistir()
        {
            dugme!.IsEnabled = false;
            sonuc.Content = Ui.Ipucu(adlar.Count + " test çalışıyor; her biri yeni, geçici bir veritabanında, firmanın verisine dokunmadan…");
            var sonuclar = await Task.Run(() => adlar.Select(ad => (Ad: ad, Ileti: TestKosucu.Calistir(sektor, ad))).ToList());
            sonuc.Content = Ui.Dikey(12,
                Ui.Yazi(sonuclar.Count(s => s.Ileti == null) + " / " + sonuclar.Count + " test geçti.", false, 14, true),
                Ui.Tablo(new[] { new TabloSutunu("Test", false, "2*"), new TabloSutunu("Sonuç"), new TabloSutunu("İleti", false, "3*", 0, true) },
                    sonuclar.Select(s => new object?[] { s.Ad, Ui.Rozet(s.Ileti == null ? "Geçti" : "Kaldı", s.Ileti == null ? "yesil" : "kirmizi", true), s.Ileti })));
            dugme.IsEnabled = true;
        }
        dugme = Ui.Buton("Yeniden çalıştır", "ikincil", "yenile", Calistir);
        Calistir();
        return new SayfaIcerigi(Ui.Kart(sonuc), "Doğrulama testleri") { Aksiyonlar = { dugme } };
    });
}
