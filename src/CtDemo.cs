/*
 * Seeds a new company database with linked demo records, all dated relative to today (`bugun`) and
 * to the two preceding months (`ay1`, `ay2`). The order of the calls matters because later records
 * store ids returned by earlier ones. Users come before staff, firms before sites, and sites
 * before visits, measurements, waste movements, documents and reports. Accruals are generated only
 * after the contracts exist, and the single payment is saved last against one of those accruals.
 * The local helper functions close over `app` and `S`, so each seeded table has one place where
 * its fixed field values are set.
 */
using System.Linq;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>
/// Demo firmanın (Yeşilvadi Çevre Danışmanlık) örnek verisi. Kayıtlar app.Kaydet ile girilir, böylece
/// kancalar hesaplanan alanları doldurur; tarihler bugüne göredir. Framework bunu yeni demo veritabanında
/// bir kez, tek işlem içinde ve sistem kipinde çalıştırır.
/// </summary>
public static class CtDemo
{
    /// <summary>
    /// The save option passed as `kaydet` to every `app.Kaydet` call in `Yukle`; `Ct.PlanUret` and
    /// `Ct.TahakkukOlustur` are called without any option from here.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    public static void Yukle(Uygulama app)
    {
        // `ay1` and `ay2` are used as year-month prefixes: later code appends "-08", "-12" and so
        // on to build day dates, and "-01" to build report periods.
        string bugun = Ct.Bugun(), ay1 = Ct.DonemEkle(Ct.BuAy(), -1), ay2 = Ct.DonemEkle(Ct.BuAy(), -2);

        // ── kullanıcılar: her rolden biri, iki çevre görevlisi, bir müşteri portal kullanıcısı ──
        long Kullanici(string ad, string rol) => app.Kaydet("kullanici", new Kayit { ["ad"] = ad, ["rol"] = rol }, kaydet: S);
        // The ids of the first three users are not kept because no other record refers to them;
        // they exist only so each of these roles has an account.
        Kullanici("Hakan Yeşil", "yonetici");
        Kullanici("Ayşe Korkmaz", "koordinator");
        Kullanici("Derya Şahin", "muhasebe");
        // These two ids become `kullanici_id` of the matching staff records, linking each field
        // officer to a login.
        long uElif = Kullanici("Elif Aydın", "cevre_gorevlisi"), uMurat = Kullanici("Murat Demir", "cevre_gorevlisi");
        // This customer account is later set as `portal_kullanici` of the Marmara firm only.
        long uMusteri = Kullanici("Serkan Uçar", "musteri");

        // ── personel: görevliler kullanıcılarına bağlı ──
        long Personel(string ad, long? kullanici, decimal kapasite, decimal saatlik, Kayit? ek = null) => app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = ad, ["kullanici_id"] = kullanici, ["unvan_meslek"] = "cevre_muhendisi", ["azami_kapasite_puani"] = kapasite,
            ["saatlik_maliyet"] = saatlik, ["km_maliyeti"] = 9.5m, ["aktif"] = 1
        }.Birlestir(ek), kaydet: S);
        // Only Elif gets the extra fields merged in through `ek`: a staff-qualification flag, a
        // hire date 38 months back and a certificate number.
        long elif = Personel("Elif Aydın", uElif, 12, 650, new Kayit
        {
            ["firma_yeterlik_kadrosunda"] = 1, ["ise_giris_tarihi"] = Ct.AyEkle(bugun, -38), ["cevre_gorevlisi_belge_no"] = "ÇG-16-0871"
        });
        // Murat reuses the shared defaults from `Personel`: capacity 10, hourly cost 550 and a km
        // cost of 9.5.
        long murat = Personel("Murat Demir", uMurat, 10, 550);
        // Selin has no user account (`kullanici_id` null), yet she is still set as the responsible
        // officer of the Osmangazi site below.
        long selin = Personel("Selin Kaya", null, 6, 500);

        // ── müşteri firmalar ──
        long Firma(string unvan, string ilce, string vkn, int vade, long? portal = null) => app.Kaydet("musteri_firma", new Kayit
        {
            ["unvan"] = unvan, ["il"] = "Bursa", ["ilce"] = ilce, ["adres"] = ilce + " / Bursa", ["vkn_tckn"] = vkn, ["vergi_dairesi"] = ilce,
            ["muhasebe_eposta"] = "muhasebe@" + vkn + ".example", ["odeme_vadesi_gun"] = vade, ["portal_kullanici"] = portal, ["aktif"] = 1
        }, kaydet: S);
        // Marmara gets a 30-day payment term and the portal user; the other two firms use 15 days
        // and have no portal login.
        long marmara = Firma("Marmara Metal Kaplama San. ve Tic. A.Ş.", "Kestel", "6120458731", 30, uMusteri);
        long uludag = Firma("Uludağ Süt Ürünleri Gıda A.Ş.", "İnegöl", "8840217765", 15);
        long yildiz = Firma("Yıldız Dokuma Tekstil Ltd. Şti.", "Osmangazi", "9630184422", 15);

        // ── tesis, aktif sözleşmesi ve önerilerden yasal takvimi ──
        long Tesis(Kayit t, long gorevli, int basAy, decimal ucret, int ziyaret, decimal saat, decimal? artis = null)
        {
            // The shared defaults are merged with the caller's record `t` through `Birlestir`, so
            // each site supplies only its own fields.
            long id = app.Kaydet("tesis", new Kayit
            {
                ["il"] = "Bursa", ["izin_durumu"] = "cevre_izni", ["tehlikeli_atik_uretir"] = 0, ["sifir_atik_seviye"] = "yok",
                ["sorumlu_gorevli_id"] = gorevli, ["aktif"] = 1
            }.Birlestir(t), kaydet: S);
            // Example: `basAy` 14 gives a start 14 months ago; the end date is start + 24 months −
            // 1 day, so about 10 months of the contract remain.
            string bas = Ct.AyEkle(bugun, -basAy);
            app.Kaydet("hizmet_sozlesme", new Kayit
            {
                ["tesis_id"] = id, ["gorevli_id"] = gorevli, ["baslangic_tarihi"] = bas, ["bitis_tarihi"] = Ct.GunEkle(Ct.AyEkle(bas, 24), -1),
                ["aylik_ucret"] = ucret, ["yillik_artis_orani"] = artis, ["kdv_orani"] = 20, ["aylik_ziyaret_sayisi"] = ziyaret,
                ["aylik_asgari_saat"] = saat, ["durum"] = "aktif"
            }, kaydet: S);
            // The site is read back with `Bul` so `OnerileriBul` sees the stored record, and the
            // template ids of its suitable suggestions are passed to `PlanUret` to build the legal
            // calendar; this is why the site must be saved before this line.
            Ct.PlanUret(app, id, Ct.OnerileriBul(app, app.Bul("tesis", id)!).Uygun.Select(o => o.Sablon.Id));
            return id;
        }
        // Kestel is the only site in `ek1` scope with a yearly hazardous-waste amount, and the
        // only contract with a yearly increase rate (25); its other contract values are 12000
        // monthly, 2 visits and 4 hours.
        long kestel = Tesis(new Kayit
        {
            ["tesis_adi"] = "Kestel Galvaniz ve Kaplama Tesisi", ["tesis_kodu"] = "MMK-01", ["musteri_firma_id"] = marmara, ["cil_kapsam"] = "ek1",
            ["izin_konulari"] = "hava_emisyon,atiksu_desarj", ["tehlikeli_atik_uretir"] = 1, ["yillik_tehlikeli_atik_kg"] = 4200,
            ["sifir_atik_seviye"] = "temel", ["ilce"] = "Kestel", ["osb_adi"] = "Kestel OSB", ["enlem"] = 40.1982m, ["boylam"] = 29.2139m,
            ["faaliyet_konusu"] = "Sıcak daldırma galvaniz", ["tesis_yetkilisi"] = "Serkan Uçar"
        }, elif, 14, 12000, 2, 4, artis: 25);
        // Nilüfer is also assigned to Elif, so she carries two sites; its contract started 6
        // months ago.
        long nilufer = Tesis(new Kayit
        {
            ["tesis_adi"] = "Nilüfer Boya Hattı", ["tesis_kodu"] = "MMK-02", ["musteri_firma_id"] = marmara, ["cil_kapsam"] = "ek2",
            ["izin_konulari"] = "hava_emisyon,gurultu", ["tehlikeli_atik_uretir"] = 1, ["ilce"] = "Nilüfer", ["enlem"] = 40.2130m, ["boylam"] = 28.9870m,
            ["tesis_yetkilisi"] = "Gökhan Er"
        }, elif, 6, 6500, 1, 3);
        // The İnegöl site's id is kept because the visits, measurement, waste movement and permit
        // document below refer to it.
        long inegol = Tesis(new Kayit
        {
            ["tesis_adi"] = "İnegöl Süt İşleme Fabrikası", ["tesis_kodu"] = "USG-01", ["musteri_firma_id"] = uludag, ["cil_kapsam"] = "ek2",
            ["izin_konulari"] = "atiksu_desarj", ["ilce"] = "İnegöl", ["enlem"] = 40.0780m, ["boylam"] = 29.5100m, ["tesis_yetkilisi"] = "Nurcan Ak"
        }, murat, 8, 8000, 2, 4);
        // The Gürsu site is out of scope, exempt and has an empty permit-topic list; its id is not
        // kept and nothing else refers to it.
        Tesis(new Kayit
        {
            ["tesis_adi"] = "Gürsu Soğuk Hava Deposu", ["tesis_kodu"] = "USG-02", ["musteri_firma_id"] = uludag, ["cil_kapsam"] = "kapsam_disi",
            ["izin_konulari"] = "", ["izin_durumu"] = "muaf", ["ilce"] = "Gürsu", ["enlem"] = 40.2170m, ["boylam"] = 29.1920m
        }, murat, 5, 2500, 1, 2);
        // The Osmangazi site has the shortest contract history (3 months) and, being Selin's, is
        // the one site whose officer has no login.
        Tesis(new Kayit
        {
            ["tesis_adi"] = "Osmangazi Dokuma Tesisi", ["tesis_kodu"] = "YDT-01", ["musteri_firma_id"] = yildiz, ["cil_kapsam"] = "ek2",
            ["izin_konulari"] = "gurultu", ["ilce"] = "Osmangazi", ["enlem"] = 40.1950m, ["boylam"] = 29.0600m
        }, selin, 3, 5500, 1, 3);

        // ── saha ziyaretleri: kontrol listesi tesis kartından; konum tesisin ~35 m yakınında ──
        void Ziyaret(long tesis, string gun, string giris, string cikis, string ozet, decimal km, string? uygunDegil = null)
        {
            // The site is re-read to get its checklist items, coordinates and contact person.
            var t = app.Bul("tesis", tesis)!;
            // Every checklist item starts as "uygun"; at most one is changed below.
            var kalemler = Ct.KontrolMaddeleri(t).Select(m => new Kayit { ["kontrol_maddesi"] = m.Madde, ["kategori"] = m.Kat, ["sonuc"] = "uygun" }).ToList();
            if (uygunDegil != null)
            {
                // `First` throws when no item text starts with "Tehlikeli atık", so `uygunDegil`
                // is passed only for Kestel, whose site is saved with `tehlikeli_atik_uretir` = 1.
                var k = kalemler.First(x => x.Metin("kontrol_maddesi").StartsWith("Tehlikeli atık", StringComparison.Ordinal));
                k["sonuc"] = "uygun_degil"; k["aciklama"] = uygunDegil;
            }
            // Times become "date HH:mm:00"; for example `ay2` + "-12" with "09:30" gives the `ay2`
            // date on day 12 followed by " 09:30:00".
            app.Kaydet("ziyaret", new Kayit
            {
                ["tesis_id"] = tesis, ["ziyaret_turu"] = "rutin", ["giris_zamani"] = gun + " " + giris + ":00", ["cikis_zamani"] = gun + " " + cikis + ":00",
                ["giris_enlem"] = t.Ondalik("enlem") + 0.0003m, ["giris_boylam"] = t.Ondalik("boylam") + 0.0002m, ["durum"] = "tamamlandi",
                ["ozet"] = ozet, ["gorusulen_kisi"] = t["tesis_yetkilisi"], ["yol_km"] = km
            }, kalemler: kalemler, kaydet: S);
        }
        // Kestel is visited once in each of the two past months.
        Ziyaret(kestel, ay2 + "-12", "09:30", "12:45", "Aylık rutin denetim, baca ve arıtma kayıtları incelendi.", 36);
        // This visit lasts 4 h 10 min and records the hazardous-waste item as not compliant, with
        // the missing-label note.
        Ziyaret(kestel, ay1 + "-08", "09:00", "13:10", "Tehlikeli atık depolama alanı denetlendi.", 36, uygunDegil: "Varil etiketleri eksik");
        Ziyaret(nilufer, ay2 + "-20", "13:00", "15:00", "Boya kabini filtreleri ve gürültü önlemleri kontrol edildi.", 18);
        // İnegöl's visit records 92 km of travel each way, the longest trip of all the visits.
        Ziyaret(inegol, ay1 + "-14", "09:30", "13:45", "Arıtma tesisi işletme defteri ve deşarj noktası kontrol edildi.", 92);
        Ziyaret(inegol, ay1 + "-22", "10:00", "10:09", "Kısa kontrol; yetkili bulunamadı.", 92); // 15 dk altı: onaya düşer

        // ── ölçümler: biri sınır aşımı (kritik uygunsuzluk açar), biri sınır içinde ──
        app.Kaydet("olcum_analiz", new Kayit
        {
            ["tesis_id"] = kestel, ["tur"] = "baca_emisyon", ["olcum_noktasi"] = "Galvaniz banyosu bacası (B-1)", ["laboratuvar"] = "Ekosis Çevre Lab.",
            ["numune_tarihi"] = ay1 + "-10", ["rapor_tarihi"] = ay1 + "-17", ["periyot_ay"] = 24, ["maliyet"] = 9500, ["musteriye_yansit"] = 0
        }, kalemler: new[]
        {
            new Kayit { ["parametre"] = "Toz", ["birim"] = "mg/Nm³", ["sonuc"] = 65, ["ust_sinir"] = 50 },
            new Kayit { ["parametre"] = "SO₂", ["birim"] = "mg/Nm³", ["sonuc"] = 120, ["ust_sinir"] = 400 }
        }, kaydet: S);
        // Both İnegöl values are inside their limits (KOİ 180 ≤ 400; pH 7.2 between 6 and 9),
        // unlike Kestel's dust reading of 65 against a limit of 50 above.
        app.Kaydet("olcum_analiz", new Kayit
        {
            ["tesis_id"] = inegol, ["tur"] = "atiksu", ["olcum_noktasi"] = "Arıtma çıkışı", ["laboratuvar"] = "Ekosis Çevre Lab.",
            ["numune_tarihi"] = ay1 + "-18", ["rapor_tarihi"] = ay1 + "-25", ["periyot_ay"] = 3, ["maliyet"] = 3200, ["musteriye_yansit"] = 0
        }, kalemler: new[]
        {
            new Kayit { ["parametre"] = "KOİ", ["birim"] = "mg/L", ["sonuc"] = 180, ["ust_sinir"] = 400 },
            new Kayit { ["parametre"] = "pH", ["birim"] = "—", ["sonuc"] = 7.2m, ["alt_sinir"] = 6, ["ust_sinir"] = 9 }
        }, kaydet: S);

        // ── atık hareketleri: en çoğu Kestel'de (tehlikeli üretim ve UATF'li çıkış) ──
        void Atik(long tesis, string tarih, string tur, string kod, decimal miktar, string birim = "kg", string? uatf = null, string? alici = null) =>
            app.Kaydet("atik_hareket", new Kayit
            {
                ["tesis_id"] = tesis, ["tarih"] = tarih, ["hareket_turu"] = tur, ["atik_kodu"] = kod,
                ["miktar"] = miktar, ["birim"] = birim, ["uatf_no"] = uatf, ["alici_tesis"] = alici
            }, kaydet: S);
        // Geçen yılın hareketleri: yıllık atık beyanı (ATK-BEYAN) önceki yılı bildirir.
        string gy = (Saat.Bugun.Year - 1).ToString(Ct.Inv);
        // In the previous year the Kestel balances close to zero: for 15-01-10, 60 kg carried over
        // + 540 kg produced = 600 kg, and 600 kg leaves with a UATF number; for 15-01-01, 2.4 t is
        // produced and 2.4 t leaves.
        Atik(kestel, gy + "-01-01", "devir", "15-01-10", 60);
        Atik(kestel, gy + "-05-20", "uretim", "15-01-10", 540);
        Atik(kestel, gy + "-07-15", "uretim", "15-01-01", 2.4m, "ton");
        // `gy[2..]` keeps the last two digits of the four-digit year in the UATF number.
        Atik(kestel, gy + "-09-02", "cikis", "15-01-10", 600, uatf: "UATF-" + gy[2..] + "-0031552", alici: "Bursa Lisanslı Atık Bertaraf A.Ş.");
        Atik(kestel, gy + "-10-11", "cikis", "15-01-01", 2.4m, "ton", alici: "Kestel Geri Dönüşüm Ltd.");
        // Recent Kestel movements: for 15-01-10, 320 + 210 = 530 kg produced and 320 kg shipped
        // leaves 210 kg on site; 15-01-01 produces 1.2 t and ships all of it; 13-02-05 produces
        // 180 kg with no exit.
        Atik(kestel, Ct.GunEkle(bugun, -75), "uretim", "15-01-10", 320);
        Atik(kestel, Ct.GunEkle(bugun, -60), "uretim", "13-02-05", 180);
        Atik(kestel, Ct.GunEkle(bugun, -45), "uretim", "15-01-01", 1.2m, "ton");
        Atik(kestel, Ct.GunEkle(bugun, -30), "uretim", "15-01-10", 210);
        Atik(kestel, Ct.GunEkle(bugun, -20), "cikis", "15-01-10", 320, uatf: "UATF-16-0045871", alici: "Bursa Lisanslı Atık Bertaraf A.Ş.");
        Atik(kestel, Ct.GunEkle(bugun, -15), "cikis", "15-01-01", 1.2m, "ton", alici: "Kestel Geri Dönüşüm Ltd.");
        // The other two sites each get one production entry and no exit.
        Atik(nilufer, Ct.GunEkle(bugun, -40), "uretim", "08-01-11", 90);
        Atik(inegol, Ct.GunEkle(bugun, -25), "uretim", "19-08-14", 2.5m, "ton");

        // ── resmî belgeler: izin ve 30 gün içinde süresi dolan zorunlu belge ──
        app.Kaydet("belge", new Kayit
        {
            ["tesis_id"] = kestel, ["personel_id"] = elif, ["tur"] = "cevre_izin_lisans", ["belge_no"] = "ÇİL-16-4471",
            ["verilis_tarihi"] = Ct.AyEkle(bugun, -26), ["gecerlilik_bitis"] = Ct.AyEkle(bugun, 34), ["suresiz"] = 0, ["zorunlu_belge"] = 1
        }, kaydet: S);
        // İnegöl's permit ends 21 days from today, while Kestel's license above ends 34 months
        // ahead.
        app.Kaydet("belge", new Kayit
        {
            ["tesis_id"] = inegol, ["personel_id"] = murat, ["tur"] = "cevre_izni", ["belge_no"] = "Çİ-16-2291",
            ["verilis_tarihi"] = Ct.AyEkle(bugun, -59), ["gecerlilik_bitis"] = Ct.GunEkle(bugun, 21), ["suresiz"] = 0, ["zorunlu_belge"] = 1
        }, kaydet: S);

        // ── faaliyet raporları: zamanında yüklenen, geç yüklenen, taslak ──
        void Rapor(long tesis, string donem, string durum, string? yukleme = null) => app.Kaydet("faaliyet_raporu", new Kayit
        {
            ["tesis_id"] = tesis, ["donem_ayi"] = donem + "-01", ["durum"] = durum, ["ecbs_yukleme_tarihi"] = yukleme,
            ["ecbs_onay_no"] = yukleme != null ? "EÇBS-AFR-" + tesis.ToString(Ct.Inv) + donem.Replace("-", "") : null
        }, kaydet: S);
        // The approval number joins the site id with the period with its dashes removed; reports
        // without an upload date get a null number.
        Rapor(kestel, ay2, Ct.EcbsYuklendi, ay1 + "-12");
        Rapor(nilufer, ay2, Ct.EcbsYuklendi, ay1 + "-22");
        // Kestel's `ay1` report stays a draft with no upload date.
        Rapor(kestel, ay1, Ct.Taslak);

        // ── geçen ayın tahakkukları kesilir; Marmara Metal faturasını öder ──
        Ct.TahakkukOlustur(app, ay1, app.Listele("hizmet_sozlesme", new Kosul { ["durum"] = "aktif" }).Select(s => s.Id));
        // Each `ay1` accrual is then updated by its id to the issued state.
        foreach (var t in app.Listele("tahakkuk", new Kosul { ["donem"] = ay1 }))
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = Ct.Kesildi }, t.Id, kaydet: S);
        // Marmara owns two sites (Kestel and Nilüfer), so `First` takes whichever of its accruals
        // is listed first; this throws if none was generated.
        var fatura = app.Listele("tahakkuk", new Kosul { ["musteri_firma_id"] = marmara }).First();
        // The amount is read from the saved accrual's `genel_toplam`, so the payment matches
        // whatever total the accrual holds after it was saved.
        app.Kaydet("tahsilat", new Kayit
        {
            ["musteri_firma_id"] = marmara, ["tahakkuk_id"] = fatura.Id, ["tarih"] = bugun, ["tutar"] = fatura.Ondalik("genel_toplam"), ["odeme_sekli"] = "havale_eft"
        }, kaydet: S);
    }
}
