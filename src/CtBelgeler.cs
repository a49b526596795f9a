/*
 * Renders three documents through a BelgeYazici: a monthly activity report, a site-visit record
 * and a facility's twelve-month legal calendar. Each method reads its main Kayit, looks up related
 * records and lists through Uygulama, and builds table rows. It then writes a title, boxes, a note
 * and, for the first two, signature blocks, in that order. Free text from records passes through K
 * before it is written. The only shared static state is the read-only Inv culture; YasalTakvim
 * also switches the writer to landscape.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>Faaliyet raporu, saha ziyareti tutanağı ve yıllık yasal takvim belgeleri.</summary>
public static class CtBelgeler
{
    /// <summary>
    /// Used for every integer written with ToString, so counts and numbers do not depend on the
    /// current thread culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Short alias for BelgeBicim.Kacis, applied to record text before it goes into paragraphs and
    /// tables.
    /// </summary>
    private static string K(string x) => BelgeBicim.Kacis(x);

    /// <summary>
    /// For long free-text fields. Empty text, as judged by Ct.Metin, becomes an em dash; anything
    /// else is converted with Cevir.Metin and then escaped.
    /// </summary>
    private static string Uzun(object? x) => Ct.Metin(x).Length > 0 ? K(Cevir.Metin(x)) : "—";

    /// <summary>Aylık faaliyet raporu (aynı zamanda EÇBS yükleme belgesi).</summary>
    public static void FaaliyetRaporu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // A missing facility becomes an empty Kayit, so the many later field reads on t need no
        // null checks.
        var t = app.Bul("tesis", kayit.Tam("tesis_id")) ?? new Kayit();
        // An id of 0 means no preparer; the null then flows through ?. into an unnamed signature.
        var hazirlayan = kayit.Tam("hazirlayan_id") != 0 ? app.Bul("personel", kayit.Tam("hazirlayan_id")) : null;
        var d = kayit.Metin("donem");

        var ziyaretler = new List<IReadOnlyList<string>>();
        decimal toplamDk = 0;
        // Visits are queried only for a valid period; otherwise the table stays empty and the
        // total stays zero. The window runs from the first day at 00:00:00 to Ct.AySon's last day
        // at 23:59:59, limited to completed visits of this facility.
        if (Ct.DonemGecerli(d))
        {
            foreach (var z in app.Listele("ziyaret",
                new Kosul { ["tesis_id"] = kayit.Tam("tesis_id"), ["durum"] = "tamamlandi", ["giris_zamani >="] = d + "-01 00:00:00", ["giris_zamani <="] = Ct.AySon(d) + " 23:59:59" },
                "giris_zamani ASC"))
            {
                // Raw minutes are summed here and converted once with Ct.SaatHesap for the total
                // line.
                toplamDk += z.Tam("sure_dk");
                var gir = z.Metin("giris_zamani"); var cik = z.Metin("cikis_zamani");
                // The time column uses characters 11–15 (HH:mm) of each timestamp only when it has
                // at least 16 characters. A visit with no exit time shows the entry time followed
                // by an empty exit side.
                ziyaretler.Add(new[]
                {
                    Tr.TarihBicim(gir.Substring(0, 10)), (gir.Length >= 16 ? gir.Substring(11, 5) : string.Empty) + " – " + (cik.Length >= 16 ? cik.Substring(11, 5) : string.Empty),
                    Ct.SaatMetin(Ct.SaatHesap(z.Ondalik("sure_dk"))), app.Goster("ziyaret", "ziyaret_turu", z["ziyaret_turu"]), K(Tr.Kisalt(Ct.Metin(z["ozet"]), 140)),
                });
            }
        }

        b.Paragraf("**AYLIK ÇEVRE YÖNETİMİ FAALİYET RAPORU**", Hiza.Orta, false, 14);
        b.Paragraf("**" + Ct.DonemAdi(d) + "** · Rapor no: " + K(kayit.Metin("rapor_no")), Hiza.Orta);

        // Permit summary: the known status label, then the document number and the end date, each
        // prefixed with " · " only when present.
        var izin = (Ct.IzinDurumu.TryGetValue(t.Metin("izin_durumu"), out var iz) ? iz : string.Empty)
            + (Ct.Metin(t["izin_belge_no"]).Length > 0 ? " · " + t.Metin("izin_belge_no") : string.Empty)
            + (!Cevir.Bos(t["izin_bitis"]) ? " · bitiş " + Tr.TarihBicim(t["izin_bitis"]) : string.Empty);
        b.Kutu("Tesis bilgileri", k => k.TanimTablosu(new[]
        {
            ("Tesis", K(t.Metin("tesis_adi") + " (" + t.Metin("tesis_kodu") + ")")),
            ("Müşteri firma", K(app.GorunumAdi("musteri_firma", t.Tam("musteri_firma_id")))),
            ("EÇBS tesis no", K(t.Metin("ecbs_tesis_no"))),
            ("Kapsam / faaliyet", (Ct.Kapsam.TryGetValue(t.Metin("cil_kapsam"), out var kp) ? kp : string.Empty) + " · " + K(t.Metin("faaliyet_konusu"))),
            ("İzin durumu", K(izin)),
            ("Adres", K((t.Metin("adres") + " " + t.Metin("ilce") + " / " + t.Metin("il")).Trim())),
        }));

        b.Kutu("Saha ziyaretleri", k =>
        {
            // When no visit falls in the period, a sentence replaces the table, but the total line
            // below is still written.
            if (ziyaretler.Count == 0) k.Paragraf("Dönem içinde tamamlanmış ziyaret yok.");
            else k.Tablo(new[] { "Tarih", "Giriş – çıkış", "Süre", "Tür", "Özet" }, ziyaretler, new[] { 2 });
            // The visit count comes from the report's own ziyaret_sayisi field, not from the rows
            // listed above. Duration comes from the summed minutes. The contractual minimum is
            // appended only when asgari_saat is set.
            k.Paragraf("Toplam: **" + kayit.Tam("ziyaret_sayisi").ToString(Inv) + "** ziyaret, **" + Ct.SaatMetin(Ct.SaatHesap(toplamDk)) + "**"
                + (!Cevir.NullVeyaBos(kayit["asgari_saat"]) ? " (sözleşmedeki aylık asgari " + Ct.SaatMetin(kayit["asgari_saat"]) + ")" : string.Empty));
        });
        b.Kutu("Yapılan çalışmalar", k => k.Paragraf(Uzun(kayit["yapilan_calismalar"])));
        b.Kutu("Tespitler ve uygunsuzluklar", k => k.Paragraf(Uzun(kayit["tespitler"])));
        b.IkiSutun(sol => sol.Kutu("Ölçüm ve analizler", k => k.Paragraf(Uzun(kayit["olcum_ozeti"]))),
                   sag => sag.Kutu("Atık yönetimi", k => k.Paragraf(Uzun(kayit["atik_ozeti"]))));
        b.Kutu("Öneriler", k => k.Paragraf(Uzun(kayit["oneriler"])));

        var durum = kayit.Metin("durum");
        // For status ecbs_yuklendi the note shows the upload date and, if present, the approval
        // number. Any other status shows its Ct.AfrDurum label, or the raw code when it is
        // unmapped.
        b.Not("EÇBS son yükleme günü: " + Tr.TarihBicim(kayit["son_yukleme_tarihi"])
            + (durum == "ecbs_yuklendi" ? " · Yüklendi: " + Tr.TarihBicim(kayit["ecbs_yukleme_tarihi"])
                + (Ct.Metin(kayit["ecbs_onay_no"]).Length > 0 ? " · Onay no: " + K(kayit.Metin("ecbs_onay_no")) : string.Empty)
              : " · Durum: " + (Ct.AfrDurum.TryGetValue(durum, out var afd) ? afd : durum)));
        b.Imzalar(new Imza("Çevre görevlisi", hazirlayan?.Metin("ad_soyad"), hazirlayan?.MetinVeyaNull("cevre_gorevlisi_belge_no")),
                  new Imza("Tesis yetkilisi", t.MetinVeyaNull("tesis_yetkilisi")));
    }

    /// <summary>Saha ziyareti tutanağı.</summary>
    public static void ZiyaretTutanagi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var t = app.Bul("tesis", kayit.Tam("tesis_id")) ?? new Kayit();
        var g = kayit.Tam("gorevli_id") != 0 ? app.Bul("personel", kayit.Tam("gorevli_id")) : null;

        // Maps checklist result codes to labels; "not compliant" is bold. Unknown codes are shown
        // as stored.
        var sonucAd = new Dictionary<string, string>
        {
            ["uygun"] = "Uygun", ["uygun_degil"] = "**UYGUN DEĞİL**",
            ["gozlemlenmedi"] = "Gözlemlenmedi", ["uygulanmaz"] = "Uygulanmaz",
        };
        // Rows are numbered from 1 in the order Kalemler returns them. Category and result fall
        // back to raw codes. A linked nonconformity's display name is appended in parentheses when
        // its id is nonzero.
        var kontrol = app.Kalemler("ziyaret", kayit.Id).Select((k, i) => new[]
        {
            (i + 1).ToString(Inv), K(k.Metin("kontrol_maddesi")),
            Ct.UygKategori.TryGetValue(k.Metin("kategori"), out var kat) ? kat : k.Metin("kategori"),
            sonucAd.TryGetValue(k.Metin("sonuc"), out var sonuc) ? sonuc : k.Metin("sonuc"),
            K(Ct.Metin(k["aciklama"]) + (k.Tam("uygunsuzluk_id") != 0 ? " (" + app.GorunumAdi("uygunsuzluk", k.Tam("uygunsuzluk_id")) + ")" : string.Empty)),
        }).ToList();

        // The distance is formatted with 0 decimals and labelled by konum_uygun. Any stated
        // justification is appended on a new line, including when no distance was recorded.
        var konum = !Cevir.NullVeyaBos(kayit["tesise_uzaklik_m"])
            ? Tr.SayiBicim(kayit["tesise_uzaklik_m"], 0) + " m (" + (kayit.Bool("konum_uygun") ? "tolerans içinde" : "tolerans dışında") + ")"
            : "Konum alınmadı";
        if (Ct.Metin(kayit["konum_gerekce"]).Length > 0)
            konum += "\n" + K(kayit.Metin("konum_gerekce"));

        b.Paragraf("**SAHA ZİYARETİ VE TESPİT TUTANAĞI**", Hiza.Orta, false, 14);
        b.Paragraf(K(kayit.Metin("ziyaret_no")), Hiza.Orta);

        b.IkiSutun(
            sol => sol.Kutu("Tesis", k => k.TanimTablosu(new[]
            {
                ("Tesis", K(t.Metin("tesis_adi"))),
                ("Firma", K(app.GorunumAdi("musteri_firma", t.Tam("musteri_firma_id")))),
                ("EÇBS tesis no", K(t.Metin("ecbs_tesis_no"))),
                ("Görüşülen", K(Ct.Metin(kayit["gorusulen_kisi"]))),
            })),
            sag => sag.Kutu("Ziyaret", k => k.TanimTablosu(new[]
            {
                ("Tür", app.Goster("ziyaret", "ziyaret_turu", kayit["ziyaret_turu"])),
                ("Giriş", Tr.TarihSaatBicim(kayit["giris_zamani"])),
                ("Çıkış", !Cevir.Bos(kayit["cikis_zamani"]) ? Tr.TarihSaatBicim(kayit["cikis_zamani"]) : "—"),
                ("Süre", !Cevir.NullVeyaBos(kayit["sure_dk"]) ? kayit.Tam("sure_dk").ToString(Inv) + " dk" : "—"),
                ("Konum", konum),
            })));

        // The training box appears only for visits of type egitim.
        if (kayit.Metin("ziyaret_turu") == "egitim")
            b.Kutu("Eğitim", new[] { "Konu: " + K(Ct.Metin(kayit["egitim_konusu"])) + " · Katılımcı: " + kayit.Tam("katilimci_sayisi").ToString(Inv) });

        b.Kutu("Kontrol listesi", k =>
        {
            if (kontrol.Count == 0) k.Paragraf("Kontrol listesi doldurulmadı.");
            else k.Tablo(new[] { "#", "Madde", "Kategori", "Sonuç", "Açıklama" }, kontrol, new[] { 0 });
        });
        b.Kutu("Yapılan çalışmalar / özet", k => k.Paragraf(Uzun(kayit["ozet"])));

        b.Not("Bu tutanak ziyaret sırasında kaydedilen giriş/çıkış saati ve giriş konumuna dayanır. \"Uygun değil\" maddeler için düzeltici faaliyet takibi açılmıştır.");
        var gorusulen = Ct.Metin(kayit["gorusulen_kisi"]);
        // The facility-side signer prefers the person met during the visit and falls back to the
        // facility's stored official.
        b.Imzalar(new Imza("Çevre görevlisi", g?.Metin("ad_soyad")),
                  new Imza("Tesis yetkilisi", gorusulen.Length > 0 ? gorusulen : t.MetinVeyaNull("tesis_yetkilisi")));
    }

    /// <summary>Tesisin 12 aylık yasal takvimi (yatay).</summary>
    public static void YasalTakvim(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Landscape page, since the schedule table has two text columns plus twelve month columns.
        b.Yatay = true;
        // Twelve consecutive periods, starting with the current month.
        var aylar = Enumerable.Range(0, 12).Select(i => Ct.DonemEkle(Ct.BuAy(), i)).ToList();
        // The first list holds non-cancelled deadlines from the first day of the first month
        // through the end of the twelfth. The second holds still-open deadlines due before that
        // window, shown separately as overdue.
        var terminler = app.Listele("termin", new Kosul { ["tesis_id"] = kayit.Id, ["durum !="] = "iptal", ["son_tarih >="] = aylar[0] + "-01", ["son_tarih <="] = Ct.AySon(aylar[11]) }, "son_tarih ASC");
        var gecikmis = app.Listele("termin", new Kosul { ["tesis_id"] = kayit.Id, ["durum"] = "acik", ["son_tarih <"] = aylar[0] + "-01" }, "son_tarih ASC");

        var satirlar = new List<IReadOnlyList<string>>();
        var mevzTarihleri = new List<string>();

        var gruplar = new Dictionary<string, (List<Kayit> Liste, Kayit? Sablon, string Ad)>();
        var sira = new List<string>();
        foreach (var t in terminler)
        {
            // Deadlines from the same template share one row, and the rest group by title. The
            // "s"/"b" prefixes keep an id key from ever matching a title key. sira keeps
            // first-seen order, which follows the ascending due dates.
            var anah = t.Tam("sablon_id") != 0 ? "s" + t.Metin("sablon_id") : "b" + t.Metin("baslik");
            if (!gruplar.ContainsKey(anah))
            {
                // The template is fetched once per group. Its name labels the row, with the
                // deadline title used when there is no template.
                var sab = t.Tam("sablon_id") != 0 ? app.Bul("yukumluluk_sablon", t.Tam("sablon_id")) : null;
                gruplar[anah] = (new List<Kayit>(), sab, sab?.Metin("ad") ?? t.Metin("baslik"));
                sira.Add(anah);
            }
            gruplar[anah].Liste.Add(t);
        }
        foreach (var anah in sira)
        {
            var gr = gruplar[anah];
            // Collects verification dates only from groups that have a template with that date
            // filled.
            if (gr.Sablon is not null && !Cevir.Bos(gr.Sablon["mevzuat_teyit_tarihi"])) mevzTarihleri.Add(gr.Sablon.Metin("mevzuat_teyit_tarihi"));
            var hucreler = new List<string> { K(gr.Ad), K(gr.Sablon?.Metin("mevzuat_dayanagi") ?? string.Empty) };
            // Each month cell lists the day (characters 8–9) of every deadline whose first seven
            // characters match the period, joined by spaces. Example: days 05 and 20 in one month,
            // the second completed, give "05 20 (tamam)".
            foreach (var ay in aylar)
                hucreler.Add(string.Join(" ", gr.Liste.Where(t => t.Metin("son_tarih").Substring(0, 7) == ay)
                    .Select(t => t.Metin("son_tarih").Substring(8, 2) + (t.Metin("durum") == "tamamlandi" ? " (tamam)" : string.Empty))));
            satirlar.Add(hucreler);
        }

        b.Paragraf("**TESİS YILLIK YASAL TAKVİMİ**", Hiza.Orta, false, 14);
        b.Paragraf("**" + K(kayit.Metin("tesis_adi")) + "** · " + (Ct.Kapsam.TryGetValue(kayit.Metin("cil_kapsam"), out var kp) ? kp : string.Empty) + " · " + Ct.DonemAdi(aylar[0]) + " – " + Ct.DonemAdi(aylar[11]), Hiza.Orta);
        b.Kutu("Tesis", k => k.TanimTablosu(new[]
        {
            ("Müşteri firma", K(app.GorunumAdi("musteri_firma", kayit.Tam("musteri_firma_id")))),
            ("EÇBS tesis no", K(kayit.Metin("ecbs_tesis_no"))),
            ("İzin konuları", app.Goster("tesis", "izin_konulari", kayit["izin_konulari"])),
            ("İzin durumu", (Ct.IzinDurumu.TryGetValue(kayit.Metin("izin_durumu"), out var iz) ? iz : string.Empty)
                + (!Cevir.Bos(kayit["izin_bitis"]) ? " · bitiş " + Tr.TarihBicim(kayit["izin_bitis"]) : string.Empty)),
            ("Sorumlu görevli", kayit.Tam("sorumlu_gorevli_id") != 0 ? K(app.GorunumAdi("personel", kayit.Tam("sorumlu_gorevli_id"))) : "—"),
        }, 2));
        if (gecikmis.Count > 0)
            b.Kutu("Gecikmiş yükümlülükler", gecikmis.Select(t => "• " + Tr.TarihBicim(t["son_tarih"]) + " — " + K(t.Metin("baslik"))));
        b.Bolum("Termin çizelgesi (ayın günü; \"tamam\" tamamlandı)");
        // With no deadlines in the window, a sentence replaces the table; overdue items above are
        // still shown.
        if (satirlar.Count == 0) b.Paragraf("Önümüzdeki 12 ay için planlanmış termin yok.");
        else
        {
            var basliklar = new List<string> { "Yükümlülük", "Dayanak" };
            // Month headers come from the period's month number, characters 5–6, indexing Ct.Aylar
            // and cut to three characters.
            basliklar.AddRange(aylar.Select(a => Tr.AltMetin(Ct.Aylar[int.Parse(a.Substring(5, 2), Inv)], 0, 3)));
            // Columns 2 to 13 are the twelve month columns.
            BelgeServisi.TabloYaz(b, basliklar, satirlar, Enumerable.Range(2, 12));
        }
        b.Not("Süreler mevzuata göre hazırlanmış varsayılan değerlerdir; son kontrol sorumluluğu kullanıcıdadır."
            + (mevzTarihleri.Count > 0 ? " Kullanılan şablonların en eski mevzuat teyit tarihi: " + Tr.TarihBicim(mevzTarihleri.Min(StringComparer.Ordinal)) + "." : string.Empty)
            + " Son güne hafta sonu ya da resmî tatil denk gelirse işlemin önceki iş gününe kadar tamamlanması önerilir.");
    }
}
