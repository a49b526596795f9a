/*
 * Builds the legal calendar page, either for one facility or as a list of all facilities. Ciz
 * resolves the facility from the "tesis" page parameter or from the page's own record. It falls
 * back to the list view when there is no facility, the lookup fails, or access is denied. In the
 * facility view, Ct.OnerileriBul is computed once and drives the statistics, the suggestion table,
 * the active-plan table and the not-applied table. Plan generation and the Karar toggle write
 * through the app and then call b.Yenile to redraw the page. Git navigates between the two views
 * by rewriting the shared page parameters and refreshing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>
/// Yasal takvim planlayıcı: tesis kartındaki kapsam + izin konuları + tehlikeli atık + atık
/// kütüphanesindeki koşullar buluşur. Tesis seçilmezse uyum paneli; seçilince yükümlülük önerileri,
/// aktif planı, 12 aylık matris ve uygulanmayanlar listelenir. İşaretlenen öneriler için 12 aylık plan
/// bu sayfadan oluşturulur; uygulanmayacak olanlar tek tıkla "Uygulanmaz" olur.
/// </summary>
public static class YasalTakvimSayfasi
{
    /// <summary>
    /// Ids written into page parameters and counts shown on screen use invariant formatting, so a
    /// value such as 1234 never gains a culture-specific group separator that Cevir.SayisalMi would
    /// then reject.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Chooses between the two views; a facility counts only if its id is non-zero, the record
    /// exists, and the access list allows it.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        string tesisMetni = Ct.Metin(b.Al("tesis"));
        long tesis = Cevir.SayisalMi(tesisMetni) ? Cevir.Tam(tesisMetni) : 0;
        // With no usable "tesis" parameter, a page opened on a facility record uses that record's
        // id; a null Id still leaves 0.
        if (tesis == 0 && b.Varlik == "tesis") tesis = b.Id ?? 0;
        List<long>? erisim = Ct.ErisimTesisler(app);
        Kayit? t = tesis != 0 ? app.Bul("tesis", tesis) : null;
        // A null access list skips the check entirely; a list that lacks the id silently drops to
        // the all-facilities view instead of showing an error.
        if (t != null && erisim != null && !erisim.Contains(t.Id)) t = null;
        return t == null ? Genel(app, b) : TesisGorunumu(app, b, t);
    }

    /// <summary>
    /// Clears every parameter first so nothing from the previous view carries over; passing 0
    /// leaves "tesis" unset, which makes Ciz render Genel.
    /// </summary>
    static void Git(SayfaBaglami b, long tesis)
    {
        b.Parametreler.Clear();
        if (tesis != 0) b.Parametreler["tesis"] = tesis.ToString(Inv);
        b.Yenile();
    }

    /// <summary>
    /// One summary row per facility: active and suggested obligation counts, overdue open
    /// deadlines, and the nearest upcoming open deadline.
    /// </summary>
    static object Genel(Uygulama app, SayfaBaglami b)
    {
        List<Kayit> tesisler = Ct.TesisListesi(app);
        var satirlar = new List<object[]>();
        foreach (Kayit t in tesisler)
        {
            Ct.Oneriler o = Ct.OnerileriBul(app, t);
            // Overdue means still open with a due date before today; the ":bugun" value is passed
            // to the query layer as a token.
            int geciken = app.Say("termin", new Kosul
            {
                ["tesis_id"] = t.Id, ["durum"] = "acik", ["son_tarih <"] = ":bugun",
            });
            // Earliest open deadline due today or later; LIMIT 1 with ascending order gives the
            // next one, and no match yields null, shown as a dash.
            Kayit? siradaki = app.Db.Satir(
                "SELECT `baslik`, `son_tarih` FROM `termin` WHERE `tesis_id` = ? AND `durum` = 'acik' "
              + "AND `son_tarih` >= ? ORDER BY `son_tarih` ASC LIMIT 1", t.Id, Ct.Bugun());
            satirlar.Add(new object[]
            {
                Ui.IkiSatir(t.Metin("tesis_adi"),
                    app.GorunumAdi("musteri_firma", t.Tam("musteri_firma_id")), true),
                app.Goster("tesis", "cil_kapsam", t["cil_kapsam"]),
                o.Aktif.Count.ToString(Inv),
                o.Uygun.Count > 0 ? Ui.Rozet(o.Uygun.Count.ToString(Inv) + " yeni öneri", "turuncu", true) : Ui.Yazi("—", true, 13, false, false),
                geciken > 0 ? Ui.Rozet(geciken.ToString(Inv), "kirmizi", true) : "0",
                siradaki != null ? Ui.IkiSatir(Tr.TarihBicim(siradaki["son_tarih"]), Tr.Kisalt(siradaki.Metin("baslik"), 60), false) : Ui.Yazi("—", true, 13, false, false),
            });
        }
        // The row-click index maps straight into tesisler because rows were added in the same
        // order as that list.
        TabloGorunumu tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Tesis", false, "2.4*"), new TabloSutunu("Kapsam", false, "Auto"),
            new TabloSutunu("Aktif yükümlülük", true, "Auto"), new TabloSutunu("Öneri", false, "Auto"),
            new TabloSutunu("Geciken", true, "Auto"), new TabloSutunu("Sıradaki termin", false, "2*"),
        }, satirlar, null, i => Git(b, tesisler[i].Id), "Görüntülenecek tesis yok.", false);
        return new SayfaIcerigi(Ui.Dikey(16,
            Ui.Uyari("Bir tesis seçin: program tesis kartındaki Ek-1/Ek-2 kapsamı, izin konuları, tehlikeli atık, sıfır atık, sera gazı ve ambalaj alanlarını mevzuat kütüphanesindeki koşullarla karşılaştırır. \"Yeni öneri\" rozeti, koşulu sağlayan ama henüz planlanmamış yükümlülükleri gösterir.", "bilgi"),
            Ui.Kart(Ui.GenisTablo(tablo, 860), "Tesisler")), "Yasal takvim ve planlayıcı");
    }

    /// <summary>
    /// Facility view; yazabilir controls whether checkboxes, plan generation and the not-applied
    /// buttons are active or present.
    /// </summary>
    static object TesisGorunumu(Uygulama app, SayfaBaglami b, Kayit tesis)
    {
        long tid = tesis.Id;
        bool yazabilir = app.Kimlik.Izin("termin", "yaz");

        // Uygulanmaz işaretleme / geri alma
        void Karar(string islem, string kod)
        {
            // Karar checks the permission again itself, so a stale button can never write without
            // rights.
            if (!yazabilir) { app.Bildir("hata", "Termin planlama yetkiniz yok."); return; }
            kod = Tr.TrBuyuk(kod);
            // Reads a fresh copy of the facility rather than the tesis argument, so edits made
            // since render are not overwritten by the older list.
            Kayit? tk = app.Bul("tesis", tid);
            // The stored value is a comma list of codes; trimming and dropping empty items turns "
            // A, ,B" into [A, B].
            List<string> liste = Ct.Metin(tk?["haric_yukumlulukler"]).Split(',')
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // "haric" appends the code and de-duplicates, so marking B on [A, B] stays [A, B]; any
            // other action removes every occurrence of the code.
            liste = islem == "haric" ? liste.Append(kod).Distinct().ToList() : liste.Where(x => x != kod).ToList();
            // Only the exclusion field is saved. The success message and Duyur run only when the
            // save succeeds, while the page refreshes either way.
            if (CtArayuz.Dene(app, () => app.Kaydet("tesis", new Kayit
            {
                ["haric_yukumlulukler"] = string.Join(",", liste),
            }, tid)))
            {
                app.Bildir("basari", islem == "haric" ? kod + " bu tesis için uygulanmaz olarak işaretlendi."
                                                      : kod + " yeniden öneriler arasına alındı.");
                KayitIslemleri.Duyur("tesis", 0);
            }
            b.Yenile();
        }

        Ct.Oneriler o = Ct.OnerileriBul(app, tesis);
        // The compliance score shown in the first statistic comes from Ct.Uyum for this facility
        // id.
        Ct.UyumSonucu uyum = Ct.Uyum(app, tid, false);

        var ana = Ui.Dikey(16,
            Ui.DengeliIzgara(new UIElement[]
            {
                Ui.Istatistik("Uyum puanı", uyum.Puan.ToString(Inv), "kalkan", uyum.Renk),
                Ui.Istatistik("Aktif yükümlülük", o.Aktif.Count.ToString(Inv), "onay", "mavi"),
                Ui.Istatistik("Yeni öneri", o.Uygun.Count.ToString(Inv), "yildiz",
                    o.Uygun.Count > 0 ? "turuncu" : "gri"),
                Ui.Istatistik("Uygulanmayan", (o.Uygulanmaz.Count + o.Haric.Count).ToString(Inv), "kapat", "gri"),
            }, 4, 16, 200));

        // Henüz planlanmamış aktif öneriler — ziyaretçide plan düğmesi yok.
        if (o.Uygun.Count > 0)
        {
            // Each checkbox is collected in row order and carries its template id in Tag, which
            // the plan button reads back later.
            var secimler = new List<CheckBox>();
            List<object[]> oneriler = o.Uygun.Select(r =>
            {
                Kayit sablon = r.Sablon;
                // Every suggestion starts selected; without write permission the boxes are shown
                // disabled.
                var cb = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Seç", Tag = sablon.Id, IsEnabled = yazabilir };
                secimler.Add(cb);
                string kod = sablon.Metin("kod");
                return new object[]
                {
                    cb, Ui.Kalin(kod), Ui.IkiSatir(sablon.Metin("ad"), sablon.Metin("mevzuat_dayanagi"), false),
                    Ct.KuralOzeti(sablon),
                    sablon.Bool("yasal_mi") ? Ui.Rozet("Yasal", "kirmizi", true) : Ui.Rozet("İç kural", "gri", true),
                    yazabilir ? Ui.Buton("Uygulanmaz", "hayalet", "kapat", () => Karar("haric", kod),
                        "Bu tesis için uygulanmaz olarak işaretle") : null,
                };
            }).ToList();
            // The narrow 34-wide first column holds the checkbox.
            TabloGorunumu tabloOner = Ui.Tablo(new[]
            {
                new TabloSutunu(string.Empty, false, "34"), new TabloSutunu("Kod"), new TabloSutunu("Yükümlülük", false, "3*"),
                new TabloSutunu("Son gün kuralı", false, "2*", 0, true), new TabloSutunu("Tür"),
                new TabloSutunu(string.Empty),
            }, oneriler, null, null, "Kayıt bulunamadı.", true);
            var icOner = Ui.Dikey(12, Ui.GenisTablo(tabloOner, 860));
            if (yazabilir)
            {
                // Lists active staff by name and preselects the facility's responsible officer
                // when that id is non-zero; otherwise the placeholder is shown.
                var sorumlu = Ui.Secim("Sorumlu görevli",
                    app.Listele("personel", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC")
                       .Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad_soyad"))),
                    tesis.Tam("sorumlu_gorevli_id") != 0 ? tesis.Tam("sorumlu_gorevli_id").ToString(Inv) : null,
                    "Seçiniz…", false);
                sorumlu.Width = 280;
                Button uret = Ui.Buton("Seçilenler için 12 aylık planı oluştur", "ana", "takvim", () =>
                {
                    // Tag always holds the long template id set above, so the unboxing cast
                    // matches.
                    var secili = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
                    // Stops before any database work when nothing is selected.
                    if (secili.Count == 0)
                    { app.Bildir("uyari", "Plan için en az bir yükümlülük seçin."); return; }
                    // A non-numeric or zero selection becomes null, meaning the plan is created
                    // without a responsible person.
                    long? sorumluId = Cevir.SayisalMi(sorumlu.SeciliDeger) && Cevir.Tam(sorumlu.SeciliDeger) != 0
                        ? Cevir.Tam(sorumlu.SeciliDeger) : null;
                    int uretilen = 0;
                    // Ct.PlanUret runs inside a database transaction wrapped by CtArayuz.Dene. On
                    // failure the handler returns without a message or refresh, and uretilen keeps
                    // the count assigned inside the lambda.
                    if (!CtArayuz.Dene(app, () => app.Db.Islem(() => uretilen = Ct.PlanUret(app, tid, secili, sorumluId, null))))
                        return;
                    app.Bildir("basari", uretilen.ToString(Inv) + " termin oluşturuldu (12 aylık plan). Aynı dönemde zaten olan terminler atlandı.");
                    KayitIslemleri.Duyur("termin");
                    b.Yenile();
                });
                uret.VerticalAlignment = VerticalAlignment.Bottom;
                icOner.Children.Add(Ui.Yatay(12, sorumlu, uret));
            }
            ana.Children.Add(Ui.Kart(icOner, "Tesis kartına göre önerilen yükümlülükler"));
        }
        else ana.Children.Add(Ui.Kart(Ui.Bos("Koşulu sağlayıp henüz planlanmamış yükümlülük yok. Tesis kartı değişirse yeni öneriler burada görünür.", "onay"), "Önerilen yükümlülükler"));

        // --- Aktif plan ---
        List<object[]> aktifSat = o.Aktif.Select(r =>
        {
            Kayit sablon = r.Sablon;
            long sid = sablon.Id;
            // When the template's condition no longer holds for the facility, the reason is shown
            // as a yellow badge, shortened to 70 characters.
            UIElement kosulBicim = r.KosulUyuyor
                ? Ui.Yazi(sablon.Metin("ad"), false, 12.8, false, true)
                : Ui.Dikey(3, Ui.Yazi(sablon.Metin("ad"), false, 12.8, false, true),
                    Ui.Rozet("Koşul artık sağlanmıyor: " + Tr.Kisalt(r.Gerekce, 70), "sari", true));
            return new object[]
            {
                Ui.Kalin(sablon.Metin("kod")), kosulBicim, Ct.KuralOzeti(sablon),
                (r.Ozet?.Toplam ?? 0).ToString(Inv),
                r.Ozet?.AcikIlk is { Length: > 0 } ai ? Tr.TarihBicim(ai) : (object)Ui.Yazi("—", true, 13, false, false),
                Ui.Baglanti("Terminler", () => Gezgin.Liste("termin",
                    new { tesis_id = tid, sablon_id = sid })),
            };
        }).ToList();
        TabloGorunumu tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Kod"), new TabloSutunu("Yükümlülük", false, "3*"),
            new TabloSutunu("Son gün kuralı", false, "2*", 0, true), new TabloSutunu("Termin", true),
            new TabloSutunu("Sıradaki"), new TabloSutunu(string.Empty),
        }, aktifSat, null, null, "Henüz planlanmış yükümlülük yok.", true);
        ana.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 820), "Aktif yükümlülükler"));

        // --- 12 aylık matris ---
        ana.Children.Add(TakvimMatrisi(app, tid));

        // --- Uygulanmayanlar ---
        var uygulanmayanlar = new List<object[]>();
        // Excluded, not-applicable and event-driven items share one table; membership in Haric and
        // Olay is tested on the row object to pick the label.
        foreach (Ct.OneriSatiri r in o.Haric.Concat(o.Uygulanmaz).Concat(o.Olay))
        {
            Kayit sablon = r.Sablon;
            bool haric = o.Haric.Contains(r);
            bool olay = o.Olay.Contains(r);
            string kod = sablon.Metin("kod");
            // Label precedence: event-driven first, then manual exclusion, then a valid reason as
            // plain text, otherwise the reason as a red badge.
            UIElement gerekce = olay
                ? Ui.Yatay(6, Ui.Rozet("Olayla açılır", "mavi", true), Ui.Yazi(Ct.KuralOzeti(sablon), true, 12, false, true))
                : haric ? Ui.Rozet("Elle uygulanmaz işaretlendi", "gri", true)
                : r.Gecerli ? Ui.Yazi(r.Gerekce, false, 12.5, false, true) : Ui.Rozet(r.Gerekce, "kirmizi", true);
            uygulanmayanlar.Add(new object[]
            {
                Ui.Kalin(kod), sablon.Metin("ad"), gerekce,
                (haric && yazabilir) ? Ui.Buton("Geri al", "hayalet", "yenile", () => Karar("geri_al", kod)) : null,
            });
        }
        TabloGorunumu tabloUygulanmayan = Ui.Tablo(new[]
        {
            new TabloSutunu("Kod"), new TabloSutunu("Yükümlülük", false, "2*", 0, true),
            new TabloSutunu("Gerekçe", false, "3*", 0, true), new TabloSutunu(string.Empty),
        }, uygulanmayanlar, null, null, "Kayıt yok.", true);
        ana.Children.Add(Ui.Kart(Ui.GenisTablo(tabloUygulanmayan, 820), "Uygulanmayan yükümlülükler (gerekçesiyle)"));
        ana.Children.Add(Ui.Ipucu("Süreler mevzuat kütüphanesindeki varsayılan değerlere göre hesaplanır; son kontrol sorumluluğu kullanıcıdadır. Son güne hafta sonu ya da resmî tatil denk gelirse uyarılar önceki iş gününe (güvenli tarih) göre yapılır."));

        // The subtitle repeats the customer firm and scope; "Tüm tesisler" calls Git with 0 to
        // return to the list.
        return new SayfaIcerigi(ana, "Yasal takvim — " + tesis.Metin("tesis_adi"))
        {
            AltBaslik = app.GorunumAdi("musteri_firma", tesis.Tam("musteri_firma_id")) + " · "
                + app.Goster("tesis", "cil_kapsam", tesis["cil_kapsam"]),
            Aksiyonlar =
            {
                Ui.Buton("Tesis kartı", "ikincil", "fabrika", () => Gezgin.Ac("tesis", tid)),
                Ui.Buton("Tüm tesisler", "hayalet", "geri", () => Git(b, 0)),
            },
        };
    }

    /// <summary>
    /// 12 aylık matris: satırlar yükümlülükler, sütunlar önce + 12 ay. Termin varsa son günü hücrede;
    /// renk terminle aynı (Ct.ZamanRenk). "Geciken" sütunu bu aydan önce son günü olan açık terminleri gösterir.
    /// </summary>
    static UIElement TakvimMatrisi(Uygulama app, long tid)
    {
        // Twelve periods starting with the current month; each is later turned into a date by
        // appending "-01", so it must be a year-month string.
        List<string> aylar = Enumerable.Range(0, 12).Select(i => Ct.DonemEkle(Ct.BuAy(), i)).ToList();
        // All non-cancelled deadlines from the first day of the first month to the last day of the
        // twelfth month.
        List<Kayit> terminler = app.Listele("termin", new Kosul
        {
            ["tesis_id"] = tid, ["son_tarih >="] = aylar[0] + "-01",
            ["son_tarih <="] = Ct.AySon(aylar[11]), ["durum !="] = "iptal",
        }, "son_tarih ASC");
        // Before the window only open deadlines are taken; completed or cancelled earlier ones do
        // not appear in the Geciken column.
        List<Kayit> once = app.Listele("termin", new Kosul
        {
            ["tesis_id"] = tid, ["durum"] = "acik", ["son_tarih <"] = aylar[0] + "-01",
        }, "son_tarih ASC");

        var satirlar = new List<string>();
        var adlar = new Dictionary<string, string>();
        var hucre = new Dictionary<string, Dictionary<string, List<Kayit>>>();
        // Earlier deadlines are processed first, so obligations with overdue items get the top
        // rows; row order follows first appearance.
        foreach (Kayit t in once.Concat(terminler))
        {
            // Rows are keyed by template id or, for deadlines without a template, by title; the
            // "s" and "b" prefixes keep a numeric title from colliding with a template id.
            string sat = !Cevir.Bos(t["sablon_id"]) ? "s" + t.Metin("sablon_id") : "b" + t.Metin("baslik");
            if (!hucre.TryGetValue(sat, out Dictionary<string, List<Kayit>>? ay))
            {
                hucre[sat] = ay = new Dictionary<string, List<Kayit>>();
                satirlar.Add(sat);
                adlar[sat] = !Cevir.Bos(t["sablon_id"]) ? app.GorunumAdi("yukumluluk_sablon", t.Tam("sablon_id")) : t.Metin("baslik");
            }
            // The first seven characters of the due date give its year-month. An ordinal
            // comparison with the first period sends anything earlier to the "once" bucket, and
            // anything else goes to its own month.
            string donem = t.Metin("son_tarih")[..7];
            string sutun = string.CompareOrdinal(donem, aylar[0]) < 0 ? "once" : donem;
            if (!ay.TryGetValue(sutun, out List<Kayit>? yigin)) ay[sutun] = yigin = new List<Kayit>();
            yigin.Add(t);
        }

        var tabloSatirlari = new List<object[]>();
        foreach (string sat in satirlar)
        {
            var hucreler = new List<object?> { Ui.Yazi(Tr.Kisalt(adlar[sat], 55), false, 12, false, true) };
            foreach (string sut in new[] { "once" }.Concat(aylar))
            {
                // Empty cells get null, so each row keeps exactly 14 cells aligned with the
                // columns.
                if (!hucre[sat].TryGetValue(sut, out List<Kayit>? yigin)) { hucreler.Add(null); continue; }
                var kap = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
                foreach (Kayit t in yigin)
                {
                    string zaman = Ct.TerminZaman(t);
                    // Characters 8–10 of the due date are the day of month shown in the badge,
                    // coloured by the deadline's timing state.
                    var rozet = Ui.Rozet(t.Metin("son_tarih")[8..10], Ct.ZamanRenk[zaman], false);
                    rozet.Margin = new Thickness(2, 1, 0, 1);
                    rozet.ToolTip = t.Metin("baslik") + " — " + Ct.Zaman[zaman];
                    rozet.Cursor = Cursors.Hand;
                    // Copying the id into a loop-local variable gives each badge's click handler
                    // its own deadline.
                    long id = t.Id;
                    // Marking the event handled keeps the click from also reaching the table row.
                    rozet.MouseLeftButtonUp += (_, e) => { e.Handled = true; Gezgin.Ac("termin", id); };
                    kap.Children.Add(rozet);
                }
                hucreler.Add(kap);
            }
            tabloSatirlari.Add(hucreler.ToArray());
        }
        // Column order is name, Geciken (the "once" bucket), then the twelve months, matching the
        // cell order built above.
        var sutunlar = new List<TabloSutunu> { new("Yükümlülük", false, "*", 220, true), new("Geciken", true) };
        sutunlar.AddRange(aylar.Select(a => new TabloSutunu(Ct.KisaAy(a), true, "Auto")));
        TabloGorunumu tablo = Ui.Tablo(sutunlar, tabloSatirlari, null, null, "Önümüzdeki 12 ay için termin yok.", true);
        var yazdir = Ui.Buton("Yıllık takvimi yazdır", "hayalet", "yazdir",
            () => Gezgin.Yazdir("tesis", tid, "yasal-takvim"));
        return Ui.Kart(Ui.Dikey(10, Ui.GenisTablo(tablo, 1100),
            Ui.Ipucu("Hücredeki sayı son günü gösterir. Renkler: mavi bekliyor, sarı yaklaşan, kırmızı gecikti, yeşil zamanında, turuncu geç tamamlandı.")),
            "12 aylık yasal takvim", yazdir);
    }
}
