/*
 * Builds the report-centre page for one monthly period. For each facility it reads that period's
 * first activity report, the visit totals against the active contract's targets, and the open
 * nonconformity count, and turns them into a table row plus running counters. Rows are sorted by
 * urgency and then by name, and the counters feed a summary card counting days to or past the
 * upload deadline. Changing the period clears the page parameters and reloads. With write
 * permission, bulk buttons act on the ticked rows: they save each report silently, collect errors
 * per facility, then announce the changes and reload.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace CevreTerminPro;

/// <summary>
/// Rapor merkezi: aylık faaliyet raporu üretimi ve EÇBS'ye yükleme takibi.
/// EÇBS'ye yükleme işlemi bakanlık sisteminde kullanıcı tarafından yapılır; bu sayfa onu takip eder.
/// </summary>
public static class RaporMerkeziSayfasi
{
    /// <summary>
    /// Counts are formatted with the invariant culture so the cell text doesn't depend on locale;
    /// decimal hours use a separate formatter instead.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One table row. Sira is the sort priority, Kutu and OnayNo are null for uploaded rows, and
    /// Hucre holds the eight cells in the same order as the table columns.
    /// </summary>
    private sealed record Satir(
        int Sira, string Ad, long Tesis, Kayit? Rapor, CheckBox? Kutu, MetinAlani? OnayNo, object[] Hucre);

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // If the period parameter is missing or fails validation, the page falls back to the month
        // before the current one.
        var donem = Ct.Metin(b.Al("donem", null));
        if (!Ct.DonemGecerli(donem)) donem = Ct.DonemEkle(Ct.BuAy(), -1);

        var sonYukleme = Ct.SonYukleme(donem);
        // A negative gun means the last upload date has passed; the summary card and the "Rapor
        // yok" badge both rely on that sign.
        var gun = Ct.GunFarki(Ct.Bugun(), sonYukleme);
        var tesisler = Ct.AfrTesisler(app);
        // Captures donem and returns the report with the lowest id for that facility and period.
        // The bulk actions call it again so they act on the current record, not the one read when
        // the page was drawn.
        Kayit? Rapor(long tid) => app.Listele("faaliyet_raporu",
            new Kosul { ["tesis_id"] = tid, ["donem"] = donem }, siralama: "id ASC", sinir: 1).FirstOrDefault();
        var yetkili = app.Kimlik.Izin("faaliyet_raporu", "yaz");

        var satirlar = new List<Satir>();
        var hazir = 0;
        var taslak = 0;
        var yok = 0;
        var eksikZiyaret = 0;
        foreach (var tesis in tesisler)
        {
            var tid = tesis.Id;
            var rapor = Rapor(tid);
            var ziyOzet = Ct.AyZiyaret(app, tid, donem);
            var sozlesme = Ct.AktifSozlesme(app, tid, donem + "-01", Ct.AySon(donem));
            // Without an active contract both targets are zero, so a facility with no contract
            // never counts as short.
            var hedef = sozlesme is not null ? (int)sozlesme.Tam("aylik_ziyaret_sayisi") : 0;
            var saatHedef = sozlesme?.Ondalik("aylik_asgari_saat") ?? 0m;
            // The 0.001 tolerance keeps rounding from flagging hours as short: with 7.9995 hours
            // against a target of 8, 8.0005 is not below 8, so the row is not short.
            var saatEksik = sozlesme is not null &&
                (ziyOzet.Saat + 0.001m < saatHedef || ziyOzet.Sayi < hedef);
            var uygAcik = app.Say("uygunsuzluk", new Kosul { ["tesis_id"] = tid, ["durum"] = Ct.UygAcik });
            if (saatEksik) eksikZiyaret++;

            var yuklendi = rapor is not null && rapor.Metin("durum") == "ecbs_yuklendi";
            if (yuklendi) hazir++; else if (rapor is not null) taslak++; else yok++;

            // Priority 3 is uploaded (sorted last, even if hours are short), 0 is short hours or
            // count or no visits at all, 1 is no report, and 2 is a report not yet uploaded.
            var oncelik = yuklendi ? 3 : saatEksik || ziyOzet.Sayi == 0 ? 0 : rapor is null ? 1 : 2;

            // Uploaded rows get no checkbox, which keeps them out of the bulk actions. Users
            // without write permission see a disabled box.
            CheckBox? kutu = yuklendi ? null : new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Seç",
                IsEnabled = yetkili,
            };
            MetinAlani? onayNo = null;
            object sonHucre;
            if (yuklendi)
            {
                var no = Ct.Metin(rapor!["ecbs_onay_no"]);
                // Shows the stored approval number, or a dash when it is empty, above the upload
                // date.
                sonHucre = IkiSatir(no is { Length: > 0 } ? no : "—", Tr.TarihBicim(rapor["ecbs_yukleme_tarihi"]));
            }
            else
            {
                onayNo = Metin(null, null, "Onay no");
                onayNo.Width = 130;
                onayNo.IsEnabled = yetkili;
                sonHucre = onayNo;
            }

            // Unlike saatEksik, this checks hours only, so the hours cell turns red independently
            // of the visit count.
            var saatAz = sozlesme is not null && ziyOzet.Saat + 0.001m < saatHedef;
            // The visit cell turns red only when visits fall below the target. With a target of
            // zero it is never red.
            object ziyHucre = ziyOzet.Sayi >= hedef
                ? ziyOzet.Sayi.ToString(Inv) + " / " + hedef.ToString(Inv)
                : Rozet(ziyOzet.Sayi.ToString(Inv) + " / " + hedef.ToString(Inv), "kirmizi");
            object saatHucre = !saatAz
                ? Tr.SayiBicim(ziyOzet.Saat, 1) + " / " + Tr.SayiBicim(saatHedef, 1)
                : Rozet(Tr.SayiBicim(ziyOzet.Saat, 1) + " / " + Tr.SayiBicim(saatHedef, 1), "kirmizi");
            object uygHucre = uygAcik > 0 ? Rozet(uygAcik.ToString(Inv), "turuncu") : "0";

            UIElement raporHucre;
            if (rapor is not null)
            {
                var rid = rapor.Id;
                var durum = rapor.Metin("durum");
                var rozet = Rozet(Ct.AfrDurum.GetValueOrDefault(durum, durum),
                    Ct.AfrRenk.GetValueOrDefault(durum, "gri"));
                rozet.Cursor = Cursors.Hand;
                rozet.ToolTip = "Raporu aç";
                rozet.MouseLeftButtonUp += (_, e) =>
                {
                    // Marking the click handled stops it from reaching the row beneath the badge.
                    e.Handled = true;
                    Gezgin.Ac("faaliyet_raporu", rid);
                };
                // A "Geç" badge is added only for uploaded reports whose zamaninda_mi flag is
                // false.
                raporHucre = yuklendi && !rapor.Bool("zamaninda_mi")
                    ? Yatay(4, new UIElement[] { rozet, Rozet("Geç", "turuncu") })
                    : rozet;
            }
            else
            {
                // The missing-report badge turns red once the deadline has passed.
                raporHucre = Rozet("Rapor yok", gun < 0 ? "kirmizi" : "gri");
            }

            satirlar.Add(new Satir(oncelik, tesis.Metin("tesis_adi"), tid, rapor, kutu, onayNo, new object[]
            {
                kutu is null ? Yazi("✓", bold: true) : kutu,
                Baglanti(tesis.Metin("tesis_adi"), () => Gezgin.Ac("tesis", tid)),
                tesis.Tam("sorumlu_gorevli_id") != 0 ? app.GorunumAdi("personel", tesis.Tam("sorumlu_gorevli_id")) : "—",
                ziyHucre, saatHucre, uygHucre, raporHucre, sonHucre,
            }));
        }
        // The ordinal name comparison gives a fixed, culture-independent order within each
        // priority.
        satirlar = satirlar.OrderBy(x => x.Sira).ThenBy(x => x.Ad, StringComparer.Ordinal).ToList();

        var toplam = tesisler.Count;
        // Green when every facility is uploaded, which also holds when there are none; otherwise
        // red when overdue, yellow within five days and blue before that. For example, gun = 3
        // with some reports outstanding gives "sari".
        var yukTon = hazir >= toplam ? "yesil" : gun < 0 ? "kirmizi" : gun <= 5 ? "sari" : "mavi";
        // The absolute value is shown, and the caption switches between days left and days past
        // based on the sign.
        var ozet = CtArayuz.Sayac(yukTon, Math.Abs(gun).ToString(Inv), gun >= 0 ? "gün kaldı" : "gün geçti",
            ZenginYazi(new object?[]
            {
                (Ct.DonemAdi(donem), true), " faaliyet raporları · son yükleme ", (Tr.TarihBicim(sonYukleme), true),
            }),
            IlerlemeCubugu(toplam > 0 ? hazir / (double)toplam : 0, yukTon),
            Ipucu(hazir.ToString(Inv) + " / " + toplam.ToString(Inv) + " EÇBS'ye yüklendi · " + taslak.ToString(Inv)
                 + " hazırlıkta · " + yok.ToString(Inv) + " raporu yok · " + eksikZiyaret.ToString(Inv)
                 + " tesiste ziyaret saati ya da sayısı eksik"));

        var donemSecim = CtRaporlar.DonemSecimi(donem, 24, 3);
        donemSecim.Degisti += (_, _) =>
        {
            // Reloads only when a different period is picked, so selecting the current one again
            // does nothing.
            if (donemSecim.SeciliDeger is { } y && y != donem) DonemeGec(y);
        };

        void DonemeGec(string? yeni)
        {
            // Clearing first drops every other page parameter, so the reloaded page carries only
            // the new period.
            b.Parametreler.Clear();
            b.Parametreler["donem"] = yeni;
            b.Yenile();
        }

        var araCubuk = Kart(CtArayuz.Cubuk(CtArayuz.Etiket("Dönem"), donemSecim,
            Buton("Önceki ay", "hayalet", "geri", () => DonemeGec(Ct.DonemEkle(donem, -1))),
            Buton("Sonraki ay", "hayalet", "ileri", () => DonemeGec(Ct.DonemEkle(donem, +1)))));

        var tablo = Tablo(new[]
        {
            new TabloSutunu(string.Empty, false, "34"),
            new TabloSutunu("Tesis", false, "2.4*"),
            new TabloSutunu("Görevli", false, "1.4*"),
            new TabloSutunu("Ziyaret / hedef", true),
            new TabloSutunu("Saat / asgari", true),
            new TabloSutunu("Açık uyg.", true),
            new TabloSutunu("Rapor durumu"),
            new TabloSutunu("EÇBS onay no"),
        }, satirlar.Select(x => x.Hucre), null, null, "Ek-1/Ek-2 kapsamında erişebildiğiniz tesis yok.", true);
        var icerik = Dikey(12, GenisTablo(tablo, 980));

        if (yetkili)
        {
            var tarih = Tarih(null, Saat.Bugun);
            tarih.Width = 150;
            void Toplu(string islem)
            {
                // Only ticked checkboxes count; uploaded rows have no box and are never selected.
                var secililer = satirlar.Where(x => x.Kutu?.IsChecked == true).ToList();
                if (secililer.Count == 0)
                {
                    app.Bildir("uyari", "Önce tablodan en az bir tesis seçin.");
                    return;
                }
                // An empty date picker falls back to today, stored as yyyy-MM-dd.
                var yuklemeTarihi = tarih.Deger?.ToString("yyyy-MM-dd", Inv) ?? Ct.Bugun();
                int basarili = 0; var hatalar = new List<string>();
                foreach (var s in secililer)
                {
                    var r = Rapor(s.Tesis);
                    // A non-null result is recorded as that facility's failure and the loop moves
                    // on, so one bad record doesn't stop the rest.
                    var h = CtArayuz.HataMetni(() =>
                    {
                        if (islem == "taslak")
                        {
                            // A draft is created only where no report exists; existing reports are
                            // skipped and not counted.
                            if (r is null)
                            {
                                app.Kaydet("faaliyet_raporu", new Kayit
                                {
                                    ["tesis_id"] = s.Tesis,
                                    ["donem_ayi"] = donem + "-01",
                                    ["durum"] = "taslak",
                                }, null, null, KaydetSecenek.SessizSecenek);
                                basarili++;
                            }
                        }
                        else if (islem == "onaya")
                        {
                            // Only reports in taslak, hazir or iade status move to customer
                            // approval; others are left alone silently.
                            if (r is not null && r.Metin("durum") is "taslak" or "hazir" or "iade")
                            {
                                app.Kaydet("faaliyet_raporu", new Kayit { ["durum"] = "musteri_onayinda" }, r.Id, null,
                                    KaydetSecenek.SessizSecenek);
                                basarili++;
                            }
                        }
                        else if (islem == "yuklendi")
                        {
                            // The return leaves only this lambda, so a locked report is skipped
                            // without being counted or reported as an error.
                            if (r is not null && r.Bool("kilitli")) return; // Kilitli rapor değişmez
                            var no = Ct.Metin(s.OnayNo?.Deger);
                            var yaz = new Kayit
                            {
                                ["durum"] = "ecbs_yuklendi",
                                ["ecbs_yukleme_tarihi"] = yuklemeTarihi,
                                ["ecbs_onay_no"] = no.Length > 0 ? no : null,
                            };
                            // An existing report is updated in place. Otherwise a new one is
                            // created, with the period stored as its first day.
                            if (r is not null)
                            {
                                app.Kaydet("faaliyet_raporu", yaz, r.Id, null, KaydetSecenek.SessizSecenek);
                            }
                            else
                            {
                                yaz["tesis_id"] = s.Tesis;
                                yaz["donem_ayi"] = donem + "-01";
                                app.Kaydet("faaliyet_raporu", yaz, null, null, KaydetSecenek.SessizSecenek);
                            }
                            basarili++;
                        }
                    });
                    if (h is not null) hatalar.Add(s.Ad + ": " + h);
                }
                var etiket = islem switch
                {
                    "taslak" => "taslak rapor oluşturuldu (dönem verisi otomatik dolduruldu)",
                    "onaya" => "rapor müşteri onayına gönderildi",
                    "yuklendi" => "rapor EÇBS'ye yüklendi olarak işaretlendi, kilitlendi ve termini kapatıldı",
                    _ => "işlem yapıldı",
                };
                // The message is a success only when at least one row was changed; skipped rows
                // are not in the count.
                app.Bildir(basarili > 0 ? "basari" : "uyari", basarili.ToString(Inv) + " " + etiket + ".");
                // At most the first five error messages are shown, joined on one line.
                if (hatalar.Count > 0) app.Bildir("hata", string.Join(" · ", hatalar.Take(5)));
                // Both report and deadline listeners are notified, because marking a report as
                // uploaded also affects the deadline records.
                KayitIslemleri.Duyur("faaliyet_raporu");
                KayitIslemleri.Duyur("termin");
                b.Yenile();
            }
            icerik.Children.Add(CtArayuz.Cubuk(
                Buton("Seçililere taslak oluştur", "ikincil", "belge", () => Toplu("taslak")),
                Buton("Müşteri onayına gönder", "ikincil", "gonder", () => Toplu("onaya")),
                CtArayuz.Etiket("Yükleme tarihi"), tarih,
                Buton("EÇBS'ye yüklendi işaretle", "ana", "onay", () => Toplu("yuklendi"))));
        }

        return new SayfaIcerigi(Dikey(16, new UIElement[]
        {
            ozet,
            araCubuk,
            Kart(icerik, "Tesisler (önce eksik saatli ve raporu olmayanlar)"),
            Ipucu("Taslak oluşturulurken dönemin ziyaret özetleri, uygunsuzluklar, ölçüm ve atık hareketleri rapora "
                + "kendiliğinden aktarılır. \"EÇBS'ye yüklendi\" işaretlenen rapor kilitlenir, zamanında olup olmadığı "
                + "15'i ile karşılaştırılır ve aylık faaliyet raporu termini kapanır. EÇBS'ye yükleme işlemi bakanlık "
                + "sisteminde kullanıcı tarafından yapılır; program bu adımı takip eder."),
        }), "Rapor merkezi — " + Ct.DonemAdi(donem))
        {
            // The header action opens the upload matrix report.
            Aksiyonlar = { Buton("Yükleme matrisi", "hayalet", "izgara", () => Gezgin.Rapor("ecbs-matris")) },
        };
    }
}
