/*
 * Builds the monthly bulk accrual page for one period, along with the e-invoice export that the
 * page calls. Ciz reads the period from the page parameters and takes rows from
 * Ct.TahakkukSatirlari. It totals only rows not yet accrued and lays out the draft creation table,
 * the finalize-drafts section, the overdue receivables table and the e-invoice section. Each
 * writing action checks the permission captured at render time, runs through CtArayuz.Dene, calls
 * KayitIslemleri.Duyur and then redraws the page. EFaturaDosyasi stores the exported record ids in
 * the efatura_son_aktarim setting, and the marking button reads that setting, so marking only has
 * something to match after an export.
 */
using CY.Arayuz;
using CY.Veri;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CevreTerminPro;

/// <summary>
/// Aylık toplu tahakkuk: aktif sözleşmelerden dönemin hizmet bedelini hesaplar,
/// taslak oluşturur ve kesinleştirir; vadesi geçen alacaklar ve e-Fatura aktarım
/// dosyası da buradan yönetilir.
/// </summary>
public static class TopluTahakkukSayfasi
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Aktarım dosyası için 2 ondalıklı, virgül ayraçlı tutar metni.</summary>
    internal static string TutarMetni(object? x) => Ct.Yuvarla(Cevir.Ondalik(x), 2).ToString("0.00", Inv).Replace('.', ',');

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // An invalid or missing period parameter falls back to the current month rather than
        // failing.
        var donem = Ct.Metin(b.Al("donem"));
        if (!Ct.DonemGecerli(donem)) donem = Ct.BuAy();
        // Read once per render; YetkiVar and the button visibility both use this captured value,
        // so a permission change only shows after the page is redrawn.
        var yazabilir = app.Kimlik.Izin("tahakkuk", "yaz");

        bool YetkiVar()
        {
            if (yazabilir) return true;
            app.Bildir("hata", "Tahakkuk yetkiniz yok.");
            return false;
        }

        // Matrah, VAT and the pending count cover only rows not already accrued, while the raise
        // count below includes every row.
        var satirlar = Ct.TahakkukSatirlari(app, donem);
        decimal matrah = 0, kdv = 0; int artisSayisi = 0, bekleyen = 0;
        var secimler = new List<CheckBox>();
        var satirlarIcerik = new List<object?[]>();
        foreach (var s in satirlar)
        {
            var k = s.S;
            if (!s.Zaten)
            {
                bekleyen++; matrah += s.Tutar;
                // VAT is rounded per row before summing, so total VAT can differ slightly from VAT
                // computed on the total matrah; for example, 1000 at rate 20 adds 200.00.
                kdv += Ct.Yuvarla(s.Tutar * k.Ondalik("kdv_orani") / 100m, 2);
            }
            if (s.Artis is not null) artisSayisi++;
            object onay;
            if (s.Zaten)
                onay = Ui.Rozet("Tahakkuk edildi", "gri", true);
            else
            {
                // Tag carries the contract id, which the create handler unboxes as long; boxes
                // start checked and are disabled without write permission.
                var cb = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", Tag = k.Id, IsEnabled = yazabilir };
                secimler.Add(cb); onay = cb;
            }
            var sid = k.Id;
            // When a yearly raise applies, the current fee is shown with a badge giving the raised
            // fee and its rate.
            UIElement ucret = s.Artis is null ? Ui.Yazi(Tr.ParaBicim(k["aylik_ucret"]), false, 12.8)
                : Ui.Dikey(3, Ui.Yazi(Tr.ParaBicim(k["aylik_ucret"]), false, 12.8), Ui.Rozet($"Artış: {Tr.ParaBicim(s.Ucret)} (%{Tr.SayiKisa(s.Artis.Oran, 4)})", "mor", true));
            satirlarIcerik.Add(new object?[] { onay,
                Ui.Baglanti(k.Metin("sozlesme_no"), () => Gezgin.Ac("hizmet_sozlesme", sid)),
                Ui.IkiSatir(app.GorunumAdi("musteri_firma", k.Tam("musteri_firma_id")), app.GorunumAdi("tesis", k.Tam("tesis_id"))),
                ucret,
                s.Aktif >= s.AyGun ? (object)$"{s.Aktif.ToString(Inv)} / {s.AyGun.ToString(Inv)}" : Ui.Rozet($"{s.Aktif.ToString(Inv)} / {s.AyGun.ToString(Inv)} gün", "sari", true),
                Ui.Kalin(Tr.ParaBicim(s.Tutar)) });
        }

        var donemSecim = CtRaporlar.DonemSecimi(donem, 24, 3);
        donemSecim.Degisti += (_, _) =>
        {
            var d = donemSecim.SeciliDeger;
            // Reselecting the current period does nothing; otherwise all page parameters are
            // cleared, so only the new period survives the redraw.
            if (d is null || d == donem) return;
            b.Parametreler.Clear(); b.Parametreler["donem"] = d;
            b.Yenile();
        };
        var indir = Ui.Buton("e-Fatura aktarım dosyası", "ikincil", "indir", () => EFaturaDosyasi(app));
        var cubuk = Ui.Dikey(16, Ui.Kart(CtArayuz.Cubuk(CtArayuz.Etiket("Dönem"), donemSecim)));

        // Counts drafts of this period only; a nonzero count adds the finalize section further
        // down.
        var taslakSayisi = app.Say("tahakkuk", new Kosul { ["donem"] = donem, ["durum"] = "taslak" });
        cubuk.Children.Add(Ui.DengeliIzgara(new UIElement[] {
            Ui.Istatistik("Sözleşme", satirlar.Count.ToString(Inv), "kitap", "mavi", bekleyen.ToString(Inv) + " tahakkuk bekliyor"),
            Ui.Istatistik("Matrah", Tr.ParaBicim(matrah), "hesap", "turuncu", "Bekleyen kalemler"),
            Ui.Istatistik("KDV dahil", Tr.ParaBicim(matrah + kdv), "para", "yesil", null),
            Ui.Istatistik("Yıllık artış", artisSayisi.ToString(Inv), "artis", artisSayisi > 0 ? "mor" : "gri", "Bu dönem uygulanacak")
        }, 4, 16, 200));

        // With no pending rows or no write permission the card gets a null action and shows no
        // create button.
        var olustur = bekleyen > 0 && yazabilir ? Ui.Buton("Seçililer için taslak tahakkuk oluştur", "ana", "onay", () =>
        {
            if (!YetkiVar()) return;
            var secili = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
            if (secili.Count == 0) { app.Bildir("uyari", "En az bir sözleşme seçin."); return; }
            var sayi = 0;
            // Dene returns false when the call fails, and the handler then stops without the
            // success message or redraw.
            if (!CtArayuz.Dene(app, () => { sayi = Ct.TahakkukOlustur(app, donem, secili); }))
                return;
            app.Bildir("basari", $"{sayi.ToString(Inv)} müşteri firma için taslak tahakkuk oluşturuldu. Kontrol edip \"Taslakları kes\" ile kesinleştirin.");
            KayitIslemleri.Duyur("tahakkuk", 0);
            b.Yenile();
        }) : null;
        var tablo = Ui.Tablo(new[] { new TabloSutunu(string.Empty), new TabloSutunu("Sözleşme"), new TabloSutunu("Müşteri / tesis", false, "3*"),
                new TabloSutunu("Aylık ücret"), new TabloSutunu("Aktif gün", true), new TabloSutunu("Tutar", true) },
            satirlarIcerik,
            new object?[] { null, null, null, null, Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(matrah)) },
            null, "Bu dönemle kesişen aktif sözleşme yok.", true);
        cubuk.Children.Add(Ui.Kart(Ui.GenisTablo(tablo, 860), $"{Ct.DonemAdi(donem)} hizmet bedelleri", olustur));

        if (taslakSayisi > 0)
        {
            var kes = Ui.Buton("Taslakları kes", "ana", "fis", () =>
            {
                if (!YetkiVar()) return;
                var kesim = 0;
                // Finalizes every draft of the period, not just the rows selected above, and the
                // whole loop runs inside app.Db.Islem; kesim counts each saved record.
                if (!CtArayuz.Dene(app, () => app.Db.Islem(() =>
                {
                    foreach (var t in app.Listele("tahakkuk", new Kosul { ["donem"] = donem, ["durum"] = "taslak" }))
                    {
                        // Only durum changes here, saved with the silent option for each record.
                        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "kesildi" }, t.Id, null, KaydetSecenek.SessizSecenek);
                        kesim++;
                    }
                }))) return;
                app.Bildir("basari", $"{kesim.ToString(Inv)} taslak tahakkuk kesildi; müşteri carilerine borç yazıldı.");
                KayitIslemleri.Duyur("tahakkuk", 0);
                b.Yenile();
            });
            cubuk.Children.Add(Ui.Uyari($"Bu dönemde {taslakSayisi.ToString(Inv)} taslak tahakkuk var. Kontrol ettikten sonra kesinleştirin; kesilen tahakkuk müşteri carisine borç yazar.", "uyari"));
            cubuk.Children.Add(Ui.Yatay(8, Ui.Buton("Taslakları gör", "hayalet", "liste", () => Gezgin.Liste("tahakkuk", new { durum = "taslak" })),
                yazabilir ? kes : null));
        }

        // Covers all periods, not only the selected one: finalized or partly paid accruals whose
        // due date is before the ":bugun" token, oldest due date first.
        var alacakListe = app.Listele("tahakkuk", new Kosul { ["durum"] = new[] { "kesildi", "kismi_odendi" }, ["vade_tarihi <"] = ":bugun" }, "vade_tarihi ASC");
        decimal toplamAlacak = 0;
        var alacakSatirlari = alacakListe.Select(t =>
        {
            var gecikme = Ct.GunFarki(t.Metin("vade_tarihi"), Ct.Bugun());
            // The total is summed as a side effect of Select, so ToList must run before the totals
            // row below reads toplamAlacak.
            toplamAlacak += t.Ondalik("kalan");
            var id = t.Id;
            return new object?[] {
                Ui.Baglanti(t.Metin("tahakkuk_no"), () => Gezgin.Ac("tahakkuk", id)),
                app.GorunumAdi("musteri_firma", t.Tam("musteri_firma_id")),
                Ct.DonemAdi(t.Metin("donem")),
                Tr.TarihBicim(t["vade_tarihi"]),
                Ui.Rozet(gecikme.ToString(Inv) + " gün", gecikme > 60 ? "kirmizi" : gecikme > 30 ? "turuncu" : "sari", true),
                Ui.Kalin(Tr.ParaBicim(t["kalan"])) };
        }).ToList();
        var alacakTablo = Ui.Tablo(new[] { new TabloSutunu("Tahakkuk"), new TabloSutunu("Müşteri", false, "2*"),
                new TabloSutunu("Dönem"), new TabloSutunu("Vade"), new TabloSutunu("Gecikme"), new TabloSutunu("Kalan", true) },
            alacakSatirlari,
            new object?[] { null, null, null, null, Ui.Kalin("Toplam"), Ui.Kalin(Tr.ParaBicim(toplamAlacak)) },
            i => Gezgin.Ac("tahakkuk", alacakListe[i].Id), "Vadesi geçen alacak yok.", true);
        cubuk.Children.Add(Ui.Kart(Ui.GenisTablo(alacakTablo, 760), "Vadesi geçen alacaklar"));

        // This filter (finalized, partly paid or paid, and e-invoice not issued) also appears in
        // the marking handler and in EFaturaDosyasi.
        var kesilmemis = app.Say("tahakkuk", new Kosul { ["durum"] = new[] { "kesildi", "kismi_odendi", "odendi" }, ["efatura_durumu"] = "kesilmedi" });
        var efatIcerik = Ui.Dikey(10, Ui.ZenginYazi(new object[] { "e-Faturası henüz kesilmemiş ", (kesilmemis.ToString(Inv), true),
            " tahakkuk var. Dosya kalem bazındadır; e-Fatura entegratörünüzün ya da muhasebe programınızın içe aktarma ekranında kullanın (doğrudan entegratör bağlantısı yol haritasındadır)." }));
        var efatButonlar = Ui.Yatay(8, indir);
        // The marking button appears only when there are unexported records and the user can
        // write; the download button is always present.
        if (kesilmemis > 0 && yazabilir)
        {
            // Marking re-queries the current records and marks only those that were in the last
            // file written; records added since then, or without items, stay unmarked.
            efatButonlar.Children.Add(Ui.Buton("İndirilenleri \"dışa aktarıldı\" işaretle", "hayalet", "onay", () =>
            {
                if (!YetkiVar()) return;
                var sayi = 0;
                // The setting holds comma-joined ids such as "12,15"; a missing setting splits
                // into one empty string, which matches no id, so nothing is marked.
                var indirilen = (app.AyarOku("efatura_son_aktarim") ?? "").Split(',');
                if (!CtArayuz.Dene(app, () =>
                {
                    foreach (var t in app.Listele("tahakkuk", new Kosul { ["durum"] = new[] { "kesildi", "kismi_odendi", "odendi" }, ["efatura_durumu"] = "kesilmedi" }).Where(t => indirilen.Contains(t.Id.ToString(Inv))))
                    {
                        // Moving efatura_durumu away from "kesilmedi" drops the record from the
                        // export filter, so later files leave it out.
                        app.Kaydet("tahakkuk", new Kayit { ["efatura_durumu"] = "disa_aktarildi" }, t.Id, null, KaydetSecenek.SessizSecenek);
                        sayi++;
                    }
                })) return;
                app.Bildir("basari", $"{sayi.ToString(Inv)} tahakkuk e-Fatura için dışa aktarıldı olarak işaretlendi.");
                KayitIslemleri.Duyur("tahakkuk", 0);
                b.Yenile();
            }));
        }
        efatIcerik.Children.Add(efatButonlar);
        cubuk.Children.Add(Ui.Kart(efatIcerik, "e-Fatura aktarımı"));
        cubuk.Children.Add(Ui.Ipucu("Kısmi ay: tutar = aylık ücret × sözleşmenin dönemdeki aktif günü / ayın gün sayısı. Yıllık artış: dönem sonuna kadar gelen son sözleşme yıl dönümünde artış uygulanmamışsa ücret artış oranıyla güncellenir ve eski ücret işlem kaydında kalır. Aynı sözleşme ve dönem için ikinci aylık kalem açılamaz."));
        // The header action runs the same export as the download button in the e-Fatura card.
        return new SayfaIcerigi(cubuk, $"Aylık toplu tahakkuk — {Ct.DonemAdi(donem)}")
        {
            Aksiyonlar = { Ui.Buton("e-Fatura dosyası", "hayalet", "indir", () => EFaturaDosyasi(app)) }
        };
    }

    /// <summary>e-Faturası kesilmemiş tahakkukların kalemlerini entegratöre aktarılacak tablo olarak dışa verir.</summary>
    public static void EFaturaDosyasi(Uygulama app)
    {
        // The 17 headers match, in order, the 17 values built for each item row below.
        var basliklar = new[] { "Tahakkuk no", "Tahakkuk tarihi", "Vade", "Müşteri", "VKN/TCKN", "Vergi dairesi", "Adres", "İlçe", "İl", "E-posta",
            "Kalem açıklaması", "Miktar", "Birim fiyat", "KDV oranı", "Tutar", "KDV", "Kalem toplamı" };
        var satirlar = new List<IReadOnlyList<object?>>();
        var aktarilan = new HashSet<long>();
        // Ordering by accrual date and then id keeps the file order stable between exports.
        foreach (var t in app.Listele("tahakkuk", new Kosul { ["durum"] = new[] { "kesildi", "kismi_odendi", "odendi" }, ["efatura_durumu"] = "kesilmedi" }, "tahakkuk_tarihi ASC, id ASC"))
        {
            var musteri = app.Bul("musteri_firma", t.Tam("musteri_firma_id"));
            // Prefers the accounting e-mail and falls back to the authorised contact e-mail; a
            // missing customer leaves every customer column null.
            var eposta = musteri?.MetinVeyaNull("muhasebe_eposta") ?? musteri?.Metin("yetkili_eposta");
            foreach (var kalem in app.Kalemler("tahakkuk", t.Id))
            {
                // The id is recorded inside the item loop, so an accrual is remembered for marking
                // only when it produced at least one row.
                aktarilan.Add(t.Id);
                satirlar.Add(new object?[] {
                    t.Metin("tahakkuk_no"), Tr.TarihBicim(t["tahakkuk_tarihi"]), Tr.TarihBicim(t["vade_tarihi"]),
                    musteri?.Metin("unvan"), musteri?.Metin("vkn_tckn"), musteri?.Metin("vergi_dairesi"),
                    musteri?.Metin("adres"), musteri?.Metin("ilce"), musteri?.Metin("il"), eposta,
                    kalem.Metin("aciklama"), Tr.SayiKisa(kalem["miktar"], 4), TutarMetni(kalem["birim_fiyat"]),
                    Tr.SayiKisa(kalem["kdv_orani"], 4), TutarMetni(kalem["tutar"]), TutarMetni(kalem["kdv"]),
                    TutarMetni(kalem.Ondalik("tutar") + kalem.Ondalik("kdv")) });
            }
        }
        // Returning here leaves the stored id list from the previous export untouched.
        if (satirlar.Count == 0)
        {
            app.Bildir("bilgi", "e-Faturası kesilmeyi bekleyen tahakkuk yok.");
            return;
        }
        DisaAktar.Tablo(app, "efatura-aktarim-" + Tr.Bugun(), "e-Fatura aktarımı", basliklar, satirlar);
        // The id list is written only after DisaAktar.Tablo returns, overwriting the previous list
        // with the accruals that produced rows in this export.
        app.AyarYaz("efatura_son_aktarim", string.Join(",", aktarilan));
    }
}
