/*
 * Builds the app's shared WPF pieces. These are summary sections for a firm and a facility,
 * activity-report warnings, dashboard cards for EÇBS uploads, compliance scores and staff
 * capacity, and small helpers for badges, labels, toolbars and error handling. Section methods
 * read data through Uygulama (Say, Listele, Db queries) and Ct helpers, then assemble elements
 * from Ui factories. Sayac and MaddeListesi are reused by the EÇBS card and the compliance
 * section. Buttons and table rows capture a record id and open pages through Gezgin. Dene and
 * HataMetni turn DogrulamaHatasi and Hata exceptions into a notification or a returned message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using CY.Arayuz;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>Uygulamanın ortak arayüz parçaları (mini kartlar, doluluk çubuğu, rozetler).</summary>
public static class CtArayuz
{
    /* ---------- Bölümler ---------- */

    public static object FirmaOzeti(Kayit k, Uygulama app)
    {
        // The facility count is shown to every role and counts only this firm's active facilities.
        var kartlar = new List<UIElement>
        {
            Ui.Istatistik("Tesis", app.Say("tesis", new Kosul { ["musteri_firma_id"] = k.Id, ["aktif"] = 1 }).ToString(Ct.Inv), "fabrika", "mavi")
        };
        // The three money cards are added for every role except cevre_gorevlisi.
        if (Ct.Rol(app) != "cevre_gorevlisi")
        {
            // COALESCE turns the SUM into 0 instead of NULL when the firm has no active contract.
            var aylik = app.Db.DegerOndalik("SELECT COALESCE(SUM(`aylik_ucret`),0) FROM `hizmet_sozlesme` WHERE `musteri_firma_id` = ? AND `durum` = 'aktif'", k.Id);
            kartlar.Add(Ui.Istatistik("Aylık hizmet bedeli", Tr.ParaBicim(aylik), "kitap", "mor", "Aktif sözleşmeler, KDV hariç"));

            // A "bakiye" column already on the record is used as is; only when it is absent does
            // Ct.FirmaBakiye compute the balance.
            var bakiye = k.Var("bakiye") ? k.Ondalik("bakiye") : Ct.FirmaBakiye(app, k.Id);
            // The 0.01 threshold treats sub-cent amounts as settled: 0.005 shows green, 0.02 shows
            // orange.
            kartlar.Add(Ui.Istatistik("Cari bakiye", Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0.01m ? "turuncu" : "yesil"));

            var gecen = Ct.FirmaVadesiGecen(app, k.Id);
            // Same threshold as the balance card, but an overdue amount turns the card red instead
            // of orange.
            kartlar.Add(Ui.Istatistik("Vadesi geçen", Tr.ParaBicim(gecen), "uyari", gecen > 0.01m ? "kirmizi" : "gri"));
        }
        return Ui.Bolum("Özet", Ui.Izgara(kartlar, 2));
    }

    /// <summary>
    /// Builds the compliance section from Ct.Uyum's score and colour, counts of deadlines due
    /// within 30 days and open nonconformities, and this month's visits against the active
    /// contract.
    /// </summary>
    public static object TesisUyumu(Kayit k, Uygulama app)
    {
        var u = Ct.Uyum(app, k.Id);
        var bu = Ct.BuAy();
        var ziyaret = Ct.AyZiyaret(app, k.Id, bu);
        var sozlesme = Ct.AktifSozlesme(app, k.Id);

        // With a contract the visit card reads like "3 / 4" and its caption adds the contract's
        // minimum hours; without one it reads "3 / —" and the caption shows only the visited
        // hours.
        var ozet = new List<UIElement>
        {
            Ui.Istatistik("Uyum puanı", u.Puan.ToString(Ct.Inv), "kalkan", u.Renk),
            Ui.Istatistik("Açık termin (30 gün)", app.Say("termin", new Kosul { ["tesis_id"] = k.Id, ["durum"] = "acik", ["son_tarih <="] = ":+30gun" }).ToString(Ct.Inv), "takvim", "mavi"),
            Ui.Istatistik("Açık uygunsuzluk", app.Say("uygunsuzluk", new Kosul { ["tesis_id"] = k.Id, ["durum"] = Ct.UygAcik }).ToString(Ct.Inv), "uyari", "turuncu"),
            Ui.Istatistik("Bu ay ziyaret", ziyaret.Sayi + " / " + (sozlesme != null ? sozlesme.Tam("aylik_ziyaret_sayisi").ToString(Ct.Inv) : "—"),
                "konum", "turkuaz", Ct.SaatMetin(ziyaret.Saat) + (sozlesme != null ? " / " + Ct.SaatMetin(sozlesme["aylik_asgari_saat"]) : "")),
        };
        var gov = Ui.Dikey(10d, Ui.Izgara(ozet, 2));
        // Reasons are listed in the normal text brush and warnings in WarnBrush; when both are
        // empty, a plain "no open issues" line takes their place.
        if (u.Nedenler.Count + u.Uyarilar.Count > 0)
        {
            gov.Children.Add(MaddeListesi(u.Nedenler, u.Uyarilar));
        }
        else
        {
            gov.Children.Add(Ui.Yazi("Puanı düşüren açık konu yok.", true, 13));
        }

        // Users with the musteri or muhasebe role get no navigation buttons.
        if (Ct.Rol(app) is not "musteri" and not "muhasebe")
        {
            // The id is copied to a local so both button lambdas capture the value instead of the
            // record.
            var id = k.Id;
            gov.Children.Add(Ui.Yatay(8d, Ui.Buton("Yasal takvim ve öneriler", "ikincil", "takvim",
                    () => Gezgin.Sayfa("yasal-takvim", new { tesis = id })),
                Ui.Buton("Saha ziyareti", "hayalet", "konum", () => Gezgin.Sayfa("saha", new { tesis = id }))));
        }
        return Ui.Bolum("Uyum durumu", gov);
    }

    /// <summary>Tesisin faaliyet raporu / saha ziyareti eksikliğine göre uyarılar; yoksa null.</summary>
    public static object? FaaliyetUyarilari(Kayit r, Uygulama app)
    {
        // Warnings accumulate in this panel, and it is returned only if something was added.
        var panel = Ui.Dikey(8d);
        if (r.Ondalik("eksik_saat") > 0)
        {
            panel.Children.Add(Ui.Uyari($"Bu dönemde sözleşmedeki asgari ziyaret saatinin {Tr.SayiBicim(r["eksik_saat"])} saat altında kalındı ({Tr.SayiBicim(r.Ondalik("toplam_saat"))} / {Tr.SayiBicim(r.Ondalik("asgari_saat"))} sa).", "uyari"));
        }
        // The upload-deadline warning appears only while the report is not yet in ecbs_yuklendi
        // state and a deadline date is set.
        if (r.Metin("durum") != "ecbs_yuklendi" && !Cevir.Bos(r["son_yukleme_tarihi"]))
        {
            // Per the message branches, kalan >= 0 is days remaining and a negative value is days
            // overdue. For example, 5 gives an info note "5 gün var", and -3 gives an error "3 gün
            // önce geçti".
            var kalan = Ct.GunFarki(Ct.Bugun(), r.Metin("son_yukleme_tarihi"));
            panel.Children.Add(Ui.Uyari(kalan >= 0
                    ? $"EÇBS'ye son yükleme gününe {kalan} gün var ({Tr.TarihBicim(r["son_yukleme_tarihi"])})."
                    : $"Son yükleme günü {Math.Abs(kalan)} gün önce geçti; rapor henüz yüklenmedi.",
                kalan >= 0 ? "bilgi" : "hata"));
        }
        // Returning null lets the caller omit the section entirely.
        return panel.Children.Count > 0 ? panel : null;
    }

    /* ---------- Mini kartlar, rozetler, çubuklar ---------- */

    /// <summary>Sayacı olan, renkli mini gösterge kartı.</summary>
    public static Border Sayac(string renk, string buyuk, string alt, params UIElement[] govde)
    {
        // Card layout: a fixed 84-wide left column holds the big number and its caption, and a
        // star column holds the body elements.
        var kutu = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
        };
        // Brushes are dynamic resource references keyed by RenkPaleti.Anahtar with an optional
        // suffix, so they update when the resource dictionary changes.
        kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        kutu.SetResourceReference(Border.BorderBrushProperty, RenkPaleti.Anahtar(renk));

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var deger = new TextBlock { Text = buyuk, FontSize = 34, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        deger.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        var altYazi = new TextBlock { Text = alt, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        altYazi.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk, "Metin"));
        sol.Children.Add(deger);
        sol.Children.Add(altYazi);
        izgara.Children.Add(sol);

        // Body elements stack with 8 spacing; the 12 left margin separates them from the number
        // column.
        var sag = Ui.Dikey(8d, govde);
        sag.VerticalAlignment = VerticalAlignment.Center;
        sag.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(sag, 1);
        izgara.Children.Add(sag);

        kutu.Child = izgara;
        return kutu;
    }

    public static StackPanel MaddeListesi(IEnumerable<string> maddeler, IEnumerable<string>? uyarilar = null)
    {
        var dikey = new StackPanel();
        // The local function closes over dikey and appends one bulleted, wrapping line per item.
        void Madde(string m, string? firca)
        {
            var satir = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.8, Margin = new Thickness(0, 1, 0, 1) };
            satir.Inlines.Add(new Run("• "));
            satir.Inlines.Add(new Run(m));
            // A null brush key falls back to the TextBrush resource.
            satir.SetResourceReference(TextBlock.ForegroundProperty, firca ?? "TextBrush");
            dikey.Children.Add(satir);
        }

        foreach (var m in maddeler)
        {
            Madde(m, null);
        }

        // A null warnings list is treated as empty, and warnings always follow the ordinary items.
        foreach (var m in uyarilar ?? new List<string>())
        {
            Madde(m, "WarnBrush");
        }
        return dikey;
    }

    /// <summary>EÇBS raporlama kartı.</summary>
    public static object PanoEcbs(Uygulama app)
    {
        // Measures the period one month before the current one; its upload deadline comes from
        // Ct.SonYukleme.
        var donem = Ct.DonemEkle(Ct.BuAy(), -1);
        var sonYukleme = Ct.SonYukleme(donem);
        var kalan = Ct.GunFarki(Ct.Bugun(), sonYukleme);
        var tesisIdleri = Ct.AfrTesisler(app).Select(t => t.Id).ToList();
        // Returns before any IN clause is built when no facility has the monthly report
        // obligation.
        if (tesisIdleri.Count == 0)
        {
            return Ui.Bos("Aylık faaliyet raporu yükümlülüğü olan tesis yok.", "belge");
        }

        var sqlIn = Ct.In(tesisIdleri);
        // Facility ids are inlined into the IN list through Ct.In, while the period is bound as a
        // parameter.
        var yuklenen = app.Db.DegerTam("SELECT COUNT(*) FROM `faaliyet_raporu` WHERE `donem` = ? AND `durum` = 'ecbs_yuklendi' AND `tesis_id` IN (" + sqlIn + ")", donem);
        // Reports in hazir or musteri_onayinda state count as prepared but not yet uploaded.
        var hazirlanan = app.Db.DegerTam("SELECT COUNT(*) FROM `faaliyet_raporu` WHERE `donem` = ? AND `durum` IN ('hazir','musteri_onayinda') AND `tesis_id` IN (" + sqlIn + ")", donem);

        // Colour precedence: everything uploaded is green whatever the days; otherwise overdue is
        // red, 5 or fewer days left is yellow, else blue. For example, 3 of 5 uploaded with 4 days
        // left gives sari.
        var renk = yuklenen >= tesisIdleri.Count ? "yesil" : kalan < 0 ? "kirmizi" : kalan <= 5 ? "sari" : "mavi";
        var baslik = yuklenen >= tesisIdleri.Count ? "Tüm raporlar yüklendi"
            : kalan >= 0 ? $"Son yüklemeye {kalan} gün" : $"Süre {Math.Abs(kalan)} gün önce doldu — {tesisIdleri.Count - yuklenen} rapor gecikti";

        // Upload ratio fills the progress bar; 3 of 5 gives 0.6.
        var oran = tesisIdleri.Count > 0 ? (double)yuklenen / tesisIdleri.Count : 0;
        // The big number is the days left, or "!" with the caption "gecikme" once the deadline has
        // passed.
        var kart = Sayac(renk, kalan >= 0 ? kalan.ToString(Ct.Inv) : "!", kalan >= 0 ? "gün" : "gecikme",
            Ui.ZenginYazi((Ct.DonemAdi(donem), true), " raporları: ", (yuklenen + " / " + tesisIdleri.Count, true), " EÇBS'ye yüklendi" + (hazirlanan > 0 ? $", {hazirlanan} rapor hazır / müşteri onayında" : "")),
            Ui.IlerlemeCubugu(oran, renk),
            Ui.Ipucu($"Son yükleme günü {Tr.TarihBicim(sonYukleme)} · {baslik}"));
        // The button passes the measured period to the report center page.
        return Ui.Dikey(12d, kart, Ui.Yatay(8d,
            Ui.Buton("Rapor merkezini aç", "ikincil", "belge", () => Gezgin.Sayfa("rapor-merkezi", new { donem }))));
    }

    /// <summary>Tesislerin uyum puanının özeti.</summary>
    public static object PanoUyum(Uygulama app)
    {
        var tesisler = Ct.TesisListesi(app);
        if (tesisler.Count == 0)
        {
            return Ui.Bos("Görüntülenecek tesis yok.", "yaprak");
        }

        var puanlanan = new List<(Kayit Tesis, Ct.UyumSonucu Uyum)>();
        // Counts are keyed by the colour name Ct.Uyum returns.
        var sayac = new Dictionary<string, int> { ["yesil"] = 0, ["sari"] = 0, ["kirmizi"] = 0 };
        foreach (var t in tesisler)
        {
            var uyum = Ct.Uyum(app, t.Id, false);
            sayac[uyum.Renk]++;
            puanlanan.Add((t, uyum));
        }

        // Picks the six lowest scores, worst first.
        var sirali = puanlanan.OrderBy(x => x.Uyum.Puan).Take(6).ToList();
        var satirlar = sirali.Select(x =>
        {
            // At most two causes per row, with reasons taking priority over warnings.
            var nedenler = x.Uyum.Nedenler.Concat(x.Uyum.Uyarilar).Take(2).ToList();
            var id = x.Tesis.Id;
            return new object[]
            {
                Ui.Baglanti(x.Tesis.Metin("tesis_adi"), () => Gezgin.Ac("tesis", id)),
                Ui.Rozet(x.Uyum.Puan.ToString(Ct.Inv), x.Uyum.Renk),
                nedenler.Count > 0 ? Ui.Yazi(string.Join(" · ", nedenler), false, 12.5, false, true) : Ui.Yazi("Sorun yok", true, 12.5, false, true),
            };
        }).ToList();

        // The legend ranges on these cards are display text; the bucketing itself is the colour
        // from Ct.Uyum.
        var kartlar = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Yeşil", sayac["yesil"].ToString(Ct.Inv), "onay", "yesil", "85 ve üzeri"),
            Ui.Istatistik("Sarı", sayac["sari"].ToString(Ct.Inv), "uyari", "sari", "60 – 84"),
            Ui.Istatistik("Kırmızı", sayac["kirmizi"].ToString(Ct.Inv), "uyari", "kirmizi", "60 altı"),
        }, 3, 16d, 170d);
        kartlar.Margin = new Thickness(16, 4, 16, 12);

        // The row-click index i points into sirali, the same list the rows were built from, so
        // both must keep the same order.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Tesis", false, "2*"), new TabloSutunu("Puan", true, "Auto"), new TabloSutunu("Puanı düşüren nedenler", false, "3*", 0d, true),
        }, satirlar, null, i => Gezgin.Ac("tesis", sirali[i].Tesis.Id));

        return Ui.Dikey(0d, kartlar, tablo);
    }

    /// <summary>Personel kapasite doluluk özeti.</summary>
    public static object PanoKapasite(Uygulama app)
    {
        // Only active staff with a positive maximum capacity are listed, sorted by name.
        var personel = app.Listele("personel", new Kosul { ["aktif"] = 1, ["azami_kapasite_puani >"] = 0 }, "ad_soyad ASC");
        if (personel.Count == 0)
        {
            return Ui.Bos("Kapasite tanımlı görevli yok.", "kullanicilar");
        }

        var satirlar = personel.Select(p =>
        {
            var kap = Ct.Kapasite(app, p.Id);
            var azami = p.Ondalik("azami_kapasite_puani");
            // Load as a percentage of maximum, rounded to 0 decimals. For example, 34 of 40 gives
            // 85 (sari), and 46 of 40 gives 115 (kirmizi) while the bar is capped at full.
            var yuzde = azami > 0 ? Ct.Yuvarla(kap / azami * 100m, 0) : 0m;
            // One count query runs per staff row.
            var tesisSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `tesis` WHERE `sorumlu_gorevli_id` = ? AND `aktif` = 1", p.Id);
            var renk = yuzde > 100 ? "kirmizi" : yuzde >= 85 ? "sari" : "yesil";
            var cubuk = Ui.IlerlemeCubugu((double)Math.Min(100m, yuzde) / 100d, renk, 8d);
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.MinWidth = 60;
            var yuzdeRozet = Ui.Rozet("%" + Tr.SayiKisa(yuzde), renk);
            yuzdeRozet.Margin = new Thickness(8, 0, 0, 0);
            // The bar takes the star column and the percent badge the auto column to its right.
            var doluluk = new Grid();
            doluluk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            doluluk.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            doluluk.Children.Add(cubuk);
            Grid.SetColumn(yuzdeRozet, 1);
            doluluk.Children.Add(yuzdeRozet);

            return new object[] { p.Metin("ad_soyad"), tesisSayisi.ToString(Ct.Inv), Tr.SayiKisa(kap) + " / " + Tr.SayiKisa(azami), doluluk };
        }).ToList();

        // Row index i maps back into personel, whose order matches the rows.
        return Ui.Tablo(new[]
        {
            new TabloSutunu("Görevli", false, "1.6*"), new TabloSutunu("Tesis", true, "Auto"),
            new TabloSutunu("Puan", true, "Auto"), new TabloSutunu("Doluluk", false, "2*"),
        }, satirlar, null, i => Gezgin.Ac("personel", personel[i].Id));
    }

    /* ---------- Ortak etkileşim yardımcıları ---------- */

    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger) => Ui.SecimRozeti(app, varlik, alan, deger);

    public static TextBlock Etiket(string metin)
    {
        var t = Ui.Yazi(metin, false, 13, true, false);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// Null items are skipped; each framework element gets a uniform 0,4,10,4 margin so wrapped
    /// items stay spaced.
    /// </summary>
    public static WrapPanel Cubuk(params UIElement?[] ogeler)
    {
        var kap = new WrapPanel();
        foreach (var oge in ogeler)
        {
            if (oge is FrameworkElement fe)
            {
                fe.Margin = new Thickness(0, 4, 10, 4);
            }
            if (oge != null)
            {
                kap.Children.Add(oge);
            }
        }
        return kap;
    }

    /// <summary>İşlemi dener; başarısızlığı hata bildirimiyle gösterir. Başarıysa true.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // Only DogrulamaHatasi and Hata are caught; any other exception propagates to the caller.
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi h)
        {
            // Validation failures show all field messages joined with " · " in one error
            // notification.
            app.Bildir("hata", string.Join(" · ", h.Hatalar.Values));
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
        }
        return false;
    }

    /// <summary>İşlemi dener; hata iletisini geri verir, başarı null döner (sihirbaz adımları için).</summary>
    public static string? HataMetni(Action islem)
    {
        // Same catching as Dene, but the message is returned instead of shown, with field errors
        // joined by ", ".
        try
        {
            islem();
            return null;
        }
        catch (DogrulamaHatasi h)
        {
            return string.Join(", ", h.Hatalar.Values);
        }
        catch (Hata h)
        {
            return h.Message;
        }
    }
}
