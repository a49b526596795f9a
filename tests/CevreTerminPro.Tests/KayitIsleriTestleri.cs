/*
 * Exercises rules that Uygulama applies when records are saved or deleted: contract assignee and
 * capacity checks, terms opened for staff, permit and measurement changes, customer-reported
 * nonconformities, clearing of links on delete, payment distribution over invoices, the facility
 * compliance score and the yearly fee increase. Every test opens its own TestVeritabani and writes
 * through app.Kaydet, app.Sil or Ct calls. It then reads the effects back with Bul, Listele,
 * ListeSatirlari, Kalemler, Ct.AcikTermin or Ct.Uyum. The helpers build staff, contracts, invoices
 * and payments with fixed values, so each assertion depends only on the fields the test varies.
 */
using CevreTerminPro;
using CY.Veri;
using Xunit;
using static CevreTerminPro.Tests.Ortak;

namespace CevreTerminPro.Tests;

/// <summary>Kayıt işleri: sözleşme, personel, belge, uygunsuzluk, silme, tahsilat, uyum puanı, yıllık artış.</summary>
public class KayitIsleriTestleri
{
    /// <summary>
    /// Creates a staff member with a capacity ceiling, which the contract capacity check compares
    /// against.
    /// </summary>
    static long Personel(Uygulama app, string ad, decimal azami) =>
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = ad, ["azami_kapasite_puani"] = azami }, kaydet: S);

    /// <summary>
    /// Builds an active contract spanning today at 5000 a month. gorevli may be null for a contract
    /// with no assignee.
    /// </summary>
    static Kayit Sozlesme(long tesis, long? gorevli) => new()
    {
        ["tesis_id"] = tesis, ["gorevli_id"] = gorevli, ["baslangic_tarihi"] = Ct.AyEkle(Ct.Bugun(), -3),
        ["bitis_tarihi"] = Ct.AyEkle(Ct.Bugun(), 9), ["aylik_ucret"] = 5000, ["durum"] = "aktif"
    };

    /// <summary>
    /// Creates an invoice with a single item at 0% VAT, so its total equals tutar. The state and
    /// due date are chosen per test.
    /// </summary>
    static long Fatura(Uygulama app, long firma, decimal tutar, string durum, string vade) =>
        app.Kaydet("tahakkuk", new Kayit { ["musteri_firma_id"] = firma, ["tahakkuk_tarihi"] = Gun(-60), ["vade_tarihi"] = vade, ["durum"] = durum },
            kalemler: new[] { new Kayit { ["aciklama"] = "Hizmet", ["miktar"] = 1, ["birim_fiyat"] = tutar, ["kdv_orani"] = 0 } }, kaydet: S);

    /// <summary>
    /// Creates a payment dated today. fatura links it to one invoice; null leaves it to be
    /// distributed over open invoices.
    /// </summary>
    static long Tahsilat(Uygulama app, long firma, decimal tutar, long? fatura = null) =>
        app.Kaydet("tahsilat", new Kayit { ["musteri_firma_id"] = firma, ["tahakkuk_id"] = fatura, ["tarih"] = Ct.Bugun(), ["tutar"] = tutar }, kaydet: S);

    /// <summary>
    /// Reads back the invoice state and paid amount after payments have been applied.
    /// </summary>
    static (string Durum, decimal Odenen) Odeme(Uygulama app, long fatura) { var t = app.Bul("tahakkuk", fatura)!; return (t.Metin("durum"), t.Ondalik("odenen")); }

    [Fact]
    public void SozlesmeGorevliDegisikligiFesihTarihVeKapasite()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long p1 = Personel(app, "Ayşe Demir", 12), p2 = Personel(app, "Can Yılmaz", 12);
        long tid = Tesis(app, new Kayit { ["sorumlu_gorevli_id"] = p1 });
        long sid = app.Kaydet("hizmet_sozlesme", Sozlesme(tid, p1), kaydet: S);
        // A fresh contract has no assignee change date.
        Assert.True(app.Bul("hizmet_sozlesme", sid)!["gorevli_degisiklik_tarihi"].Bos());

        // Changing the assignee moves the facility's responsible staff to p2 and stamps today as
        // the change date. It also opens a GRV-DEG term for p2 due at Gun(30).
        app.Kaydet("hizmet_sozlesme", new Kayit { ["gorevli_id"] = p2 }, sid, kaydet: S);
        Assert.Equal(p2, app.Bul("tesis", tid)!.Tam("sorumlu_gorevli_id"));
        Assert.Equal(Ct.Bugun(), app.Bul("hizmet_sozlesme", sid)!.Metin("gorevli_degisiklik_tarihi"));
        var grv = Ct.AcikTermin(app, tid, Ct.SablonKod(app, "GRV-DEG").Id)!;
        Assert.Equal((Gun(30), p2), (grv.Metin("son_tarih"), grv.Tam("sorumlu_id")));

        // Termination stamps fesih_tarihi. After that, an end date far in the past is refused with
        // a message that names the end date.
        app.Kaydet("hizmet_sozlesme", new Kayit { ["durum"] = "feshedildi" }, sid, kaydet: S);
        Assert.Equal(Ct.Bugun(), app.Bul("hizmet_sozlesme", sid)!.Metin("fesih_tarihi"));
        var h = Assert.Throws<Hata>(() => app.Kaydet("hizmet_sozlesme", new Kayit { ["bitis_tarihi"] = Gun(-200) }, sid, kaydet: S));
        Assert.Contains("bitiş tarihi", h.Message);

        // 0,5 puanlık görevliye 1 puanlık Ek-2 tesis: onay kutusu ve yönetici gerekir.
        long p3 = Personel(app, "Deniz Ak", 0.5m), t2 = Tesis(app);
        // Without kapasite_onay the save fails. With it, a koordinator is still refused. The zero
        // count shows that neither failed attempt left a contract behind.
        Assert.Contains("kapasite aşılıyor", Assert.Throws<Hata>(() => app.Kaydet("hizmet_sozlesme", Sozlesme(t2, p3), kaydet: S)).Message);
        app.Kimlik.Gir(Kullanici(app, "koordinator"));
        Assert.Contains("yalnızca yönetici", Assert.Throws<Hata>(() => app.Kaydet("hizmet_sozlesme", Sozlesme(t2, p3).Birlestir(new Kayit { ["kapasite_onay"] = 1 }), kaydet: S)).Message);
        Assert.Equal(0, app.Say("hizmet_sozlesme", new Kosul { ["tesis_id"] = t2 }));
        app.Kimlik.Gir(Kullanici(app, "yonetici"));
        // A yonetici may confirm the capacity overrun; the facility gets p3 as responsible. The
        // stored kapasite_onay reads 0 after the save, so the confirmation does not stay set.
        long s2 = app.Kaydet("hizmet_sozlesme", Sozlesme(t2, p3).Birlestir(new Kayit { ["kapasite_onay"] = 1 }), kaydet: S);
        Assert.Equal((p3, 0L), (app.Bul("tesis", t2)!.Tam("sorumlu_gorevli_id"), app.Bul("hizmet_sozlesme", s2)!.Tam("kapasite_onay")));
    }

    [Fact]
    public void YeterlikKadrosuDegisikligiFirmaDuzeyindePrsDegAcar()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long prs = Ct.SablonKod(app, "PRS-DEG").Id;
        // Returns all PRS-DEG terms, earliest deadline first.
        List<Kayit> Terminler() => app.Listele("termin", new Kosul { ["sablon_id"] = prs }, "son_tarih ASC");
        long p = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Ece Kaya", ["firma_yeterlik_kadrosunda"] = 1, ["ise_giris_tarihi"] = Gun(-10) }, kaydet: S);
        // Adding a staff member on the firm's competence roster opens one firm-level term
        // (tesis_id null), due at Gun(20), which is 30 steps after the Gun(-10) start.
        var t = Assert.Single(Terminler());
        Assert.Equal((null, Gun(20)), (t["tesis_id"], t.Metin("son_tarih")));

        // A departure at Gun(-61) and a new staff member outside the roster add no term. Moving
        // the departure to Gun(-60) adds one at Gun(-30), again 30 later, so -60 is the edge that
        // still counts.
        app.Kaydet("personel", new Kayit { ["ayrilis_tarihi"] = Gun(-61) }, p, kaydet: S);
        app.Kaydet("personel", new Kayit { ["ad_soyad"] = "Kadro dışı", ["ise_giris_tarihi"] = Gun(-5) }, kaydet: S);
        Assert.Single(Terminler());
        app.Kaydet("personel", new Kayit { ["ayrilis_tarihi"] = Gun(-60) }, p, kaydet: S);
        Assert.Equal(new[] { Gun(-30), Gun(20) }, Terminler().Select(x => x.Metin("son_tarih")));
    }

    [Fact]
    public void ResmiBelgeTesisIzniniIleriTasirVeTarihBagliTerminleriYeniler()
    {
        using var db = new TestVeritabani(); var app = db.App;
        // The facility starts with an older permit, and PlanUret must create exactly one IZN-YEN
        // term for it.
        long tid = Tesis(app, new Kayit { ["izin_bitis"] = Gun(200), ["izin_belge_no"] = "ESKİ-1" });
        long izn = Ct.SablonKod(app, "IZN-YEN").Id;
        Assert.Equal(1, Ct.PlanUret(app, tid, new[] { izn }));
        long eskiTermin = Ct.AcikTermin(app, tid, izn)!.Id;

        string bitis = Ct.DonemEkle(Ct.BuAy(), 60) + "-10";
        // A newer permit document copies its end date, type and number onto the facility. It
        // closes the old term with kaynak_kayit pointing at the document, and opens a new term
        // whose deadline is computed from the document's end date.
        long bid = app.Kaydet("belge", new Kayit { ["tesis_id"] = tid, ["tur"] = "cevre_izin_lisans", ["belge_no"] = "ÇİL-2031", ["gecerlilik_bitis"] = bitis }, kaydet: S);
        var tesis = app.Bul("tesis", tid)!;
        Assert.Equal((bitis, "cevre_izin_lisans", "ÇİL-2031"), (tesis.Metin("izin_bitis"), tesis.Metin("izin_durumu"), tesis.Metin("izin_belge_no")));
        var eski = app.Bul("termin", eskiTermin)!;
        Assert.Equal(("tamamlandi", "belge:" + bid), (eski.Metin("durum"), eski.Metin("kaynak_kayit")));
        var yeni = Ct.AcikTermin(app, tid, izn)!;
        Assert.Equal(Ct.GunEkle(bitis, -120), yeni.Metin("son_tarih"));

        // Daha eski tarihli belge ve süresiz belge tesisi ve terminleri değiştirmez.
        app.Kaydet("belge", new Kayit { ["tesis_id"] = tid, ["tur"] = "cevre_izni", ["belge_no"] = "ESKİ-2", ["gecerlilik_bitis"] = Gun(400) }, kaydet: S);
        long suresizId = app.Kaydet("belge", new Kayit { ["tesis_id"] = tid, ["tur"] = "gfb", ["suresiz"] = 1, ["gecerlilik_bitis"] = Gun(3000) }, kaydet: S);
        // The check uses whole-record equality with the earlier facility snapshot and confirms
        // that the open term keeps its id.
        Assert.Equal(tesis, app.Bul("tesis", tid));
        Assert.Equal(yeni.Id, Ct.AcikTermin(app, tid, izn)!.Id);
        // In list rows, an open-ended document shows no end date and no days left, although a date
        // was entered.
        var suresiz = app.ListeSatirlari("belge", new Kosul { ["id"] = suresizId }).Single().Kayit;
        Assert.Equal((null, null), (suresiz["gecerlilik_bitis"], suresiz["kalan_gun"]));

        // Bitiş aynı ay içinde ileri düzeltilince de yeni tarihe termin açılır.
        string duzeltme = bitis[..8] + "20";
        // bitis[..8] keeps the year-month prefix, so the day moves from 10 to 20 within the same
        // month. The open term must follow the new date.
        app.Kaydet("belge", new Kayit { ["gecerlilik_bitis"] = duzeltme }, bid, kaydet: S);
        Assert.Equal(Ct.GunEkle(duzeltme, -120), Ct.AcikTermin(app, tid, izn)?.Metin("son_tarih"));
    }

    [Fact]
    public void OlcumBosSonucAsimSayilmazAylikPeriyotErkenYapilincaSonrakiTerminAcilir()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long tid = Tesis(app), ats = Ct.SablonKod(app, "ATS-ANL").Id;
        long Olcum(string numune, params Kayit[] kalemler) => app.Kaydet("olcum_analiz",
            new Kayit { ["tesis_id"] = tid, ["tur"] = "atiksu", ["numune_tarihi"] = numune, ["periyot_ay"] = 1 }, kalemler: kalemler, kaydet: S);
        // pH has limits but no result, so there is no nonconformity and asim is 0. With periyot_ay
        // 1, the next ATS-ANL term is due one month after the sample: 2025-11-20 → 2025-12-20.
        long oid = Olcum("2025-11-20", new Kayit { ["parametre"] = "pH", ["alt_sinir"] = 6, ["ust_sinir"] = 9 });
        Assert.Equal((0, 0L), (app.Say("uygunsuzluk", new Kosul { ["olcum_analiz_id"] = oid }), app.Kalemler("olcum_analiz", oid).Single().Tam("asim")));
        Assert.Equal("2025-12-20", Ct.AcikTermin(app, tid, ats)!.Metin("son_tarih"));
        // Vadesinden önceki ay alınan numune termini kapatır; bir ay sonrası aynı aya düşse de yeni termin açılır.
        Olcum("2025-11-28");
        // Worked: 2025-11-28 plus one month gives the new deadline 2025-12-28.
        Assert.Equal("2025-12-28", Ct.AcikTermin(app, tid, ats)?.Metin("son_tarih"));
    }

    [Fact]
    public void UygunsuzlukMusteriBildirimiHedefTarihKapanisVeCeza()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long tid = Tesis(app), firma = app.Bul("tesis", tid)!.Tam("musteri_firma_id");
        // A portal user is linked to the facility's firm, and the nonconformity below is saved
        // while logged in as that user.
        long mu = Kullanici(app, "musteri");
        app.Kaydet("musteri_firma", new Kayit { ["portal_kullanici"] = mu }, firma, kaydet: S);
        app.Kimlik.Gir(mu);
        long uid = app.Kaydet("uygunsuzluk", new Kayit
        {
            ["tesis_id"] = tid, ["tanim"] = "Koku şikâyeti", ["tespit_tarihi"] = Gun(-2), ["kaynak"] = "saha_ziyareti",
            ["durum"] = "kapandi", ["musteriye_gorunur"] = 0, ["idari_para_cezasi"] = 1, ["ceza_tutari"] = 5000
        }, kaydet: S);
        // The customer's values are overridden: the source becomes musteri_bildirimi, it is
        // visible to the customer, the state is acik and there is no fine amount. The target date
        // is Gun(28), 30 after the Gun(-2) detection.
        var u = Assert.Single(app.ListeSatirlari("uygunsuzluk")).Kayit;
        Assert.Equal((uid, "musteri_bildirimi", 1L, "acik", null, Gun(28)),
            (u.Id, u.Metin("kaynak"), u.Tam("musteriye_gorunur"), u.Metin("durum"), u["ceza_tutari"], u.Metin("hedef_tarih")));

        // A customer cannot close the nonconformity directly. Moving it to dogrulama_bekliyor is
        // allowed and stores the comment, while the changed tanim and oncelik are ignored, so the
        // priority stays orta.
        Assert.Contains("Doğrulama bekliyor", Assert.Throws<Hata>(() => app.Kaydet("uygunsuzluk", new Kayit { ["durum"] = "kapandi" }, uid, kaydet: S)).Message);
        app.Kaydet("uygunsuzluk", new Kayit { ["durum"] = "dogrulama_bekliyor", ["musteri_yorumu"] = "Filtre değişti", ["tanim"] = "Sorun yok", ["oncelik"] = "dusuk" }, uid, kaydet: S);
        u = app.Bul("uygunsuzluk", uid)!;
        Assert.Equal(("dogrulama_bekliyor", "Filtre değişti", "Koku şikâyeti", "orta"), (u.Metin("durum"), u.Metin("musteri_yorumu"), u.Metin("tanim"), u.Metin("oncelik")));

        // While logged out, the low-priority period is set to 45. A kritik item detected at
        // Gun(-1) gets Gun(6) and a dusuk item gets Gun(44), that is 7 and 45 after detection.
        app.Kimlik.Gir(null);
        app.AyarYaz("oncelik_dusuk_gun", "45");
        long Yeni(string oncelik) => app.Kaydet("uygunsuzluk", new Kayit { ["tesis_id"] = tid, ["oncelik"] = oncelik, ["tespit_tarihi"] = Gun(-1), ["idari_para_cezasi"] = 1, ["ceza_tutari"] = 900 }, kaydet: S);
        long kritik = Yeni("kritik"), dusuk = Yeni("dusuk");
        Assert.Equal((Gun(6), Gun(44)), (app.Bul("uygunsuzluk", kritik)!.Metin("hedef_tarih"), app.Bul("uygunsuzluk", dusuk)!.Metin("hedef_tarih")));

        // Closing stamps today's date and keeps the 900 fine. Reopening with the fine flag off
        // clears the close date, the fine amount and the notification date, even the date given in
        // that same save.
        app.Kaydet("uygunsuzluk", new Kayit { ["durum"] = "kapandi" }, dusuk, kaydet: S);
        Assert.Equal((Ct.Bugun(), 900m), (app.Bul("uygunsuzluk", dusuk)!.Metin("kapanis_tarihi"), app.Bul("uygunsuzluk", dusuk)!.Ondalik("ceza_tutari")));
        app.Kaydet("uygunsuzluk", new Kayit { ["durum"] = "acik", ["idari_para_cezasi"] = 0, ["ceza_teblig_tarihi"] = Gun(-1) }, dusuk, kaydet: S);
        u = app.Bul("uygunsuzluk", dusuk)!;
        Assert.Equal((null, null, null), (u["kapanis_tarihi"], u["ceza_tutari"], u["ceza_teblig_tarihi"]));
    }

    [Fact]
    public void SilmelerBaglariKoparirVeEngeller()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long tid = Tesis(app), firma = app.Bul("tesis", tid)!.Tam("musteri_firma_id");
        long zid = app.Kaydet("ziyaret", new Kayit { ["tesis_id"] = tid, ["giris_zamani"] = Gun(-1) + " 09:00:00", ["durum"] = "sahada" }, kalemler: new[]
        {
            new Kayit { ["kontrol_maddesi"] = "Atık etiketleri", ["kategori"] = "atik", ["sonuc"] = "uygun_degil" },
            new Kayit { ["kontrol_maddesi"] = "Arıtma defteri", ["kategori"] = "atiksu", ["sonuc"] = "uygun_degil" }
        }, kaydet: S);
        // Each of the visit's two failing items produces a nonconformity linked by ziyaret_id.
        var uyg = app.Listele("uygunsuzluk", new Kosul { ["ziyaret_id"] = zid });
        Assert.Equal(2, uyg.Count);
        // Deleting a nonconformity leaves its checklist line with uygunsuzluk_id read as 0.
        // Deleting the visit keeps the other nonconformity but clears its ziyaret_id.
        app.Sil("uygunsuzluk", uyg[0].Id);
        Assert.Equal(new long[] { 0, uyg[1].Id }, app.Kalemler("ziyaret", zid).Select(k => k.Tam("uygunsuzluk_id")));
        app.Sil("ziyaret", zid);
        Assert.Null(app.Bul("uygunsuzluk", uyg[1].Id)!["ziyaret_id"]);

        // KOİ 450 over the 400 limit creates a nonconformity. Deleting the measurement clears that
        // link rather than removing the nonconformity.
        long oid = app.Kaydet("olcum_analiz", new Kayit { ["tesis_id"] = tid, ["tur"] = "atiksu", ["olcum_noktasi"] = "Çıkış", ["numune_tarihi"] = Gun(-5) },
            kalemler: new[] { new Kayit { ["parametre"] = "KOİ", ["sonuc"] = 450, ["ust_sinir"] = 400 } }, kaydet: S);
        long ouid = app.Listele("uygunsuzluk", new Kosul { ["olcum_analiz_id"] = oid }).Single().Id;
        app.Sil("olcum_analiz", oid);
        Assert.Null(app.Bul("uygunsuzluk", ouid)!["olcum_analiz_id"]);

        long kesik = Fatura(app, firma, 1000, "kesildi", Gun(-10)), taslak = Fatura(app, firma, 400, "taslak", Gun(-5));
        // A cut invoice cannot be deleted, nor can a draft with a linked payment. The 100 paid
        // against the draft lands on the cut invoice instead (kismi_odendi, 100). Deleting the
        // payment returns that invoice to kesildi with 0 paid, after which the draft can be
        // deleted.
        Assert.Contains("Kesilmiş tahakkuk silinemez", Assert.Throws<Hata>(() => app.Sil("tahakkuk", kesik)).Message);
        long bagli = Tahsilat(app, firma, 100, taslak);
        Assert.Contains("bağlı tahsilat", Assert.Throws<Hata>(() => app.Sil("tahakkuk", taslak)).Message);
        Assert.Equal(("kismi_odendi", 100m), Odeme(app, kesik));
        app.Sil("tahsilat", bagli);
        Assert.Equal(("kesildi", 0m), Odeme(app, kesik));
        app.Sil("tahakkuk", taslak);
        Assert.Null(app.Bul("tahakkuk", taslak));
    }

    [Fact]
    public void TahsilatFirmayiFaturadanAlirVeFifoDagitilir()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long a = app.Bul("tesis", Tesis(app))!.Tam("musteri_firma_id"), b = app.Bul("tesis", Tesis(app))!.Tam("musteri_firma_id");
        long eski = Fatura(app, a, 1000, "kesildi", Gun(-30)), yeni = Fatura(app, a, 500, "kesildi", Gun(-10)), fb = Fatura(app, b, 800, "kesildi", Gun(-20));

        // The payment's firm is taken from its linked invoice, so it belongs to a. Of the 700, 500
        // settles yeni first and the remaining 200 goes to eski.
        long bagli = Tahsilat(app, b, 700, yeni);
        Assert.Equal(a, app.Bul("tahsilat", bagli)!.Tam("musteri_firma_id"));
        Assert.Equal((("odendi", 500m), ("kismi_odendi", 200m)), (Odeme(app, yeni), Odeme(app, eski)));

        // An unlinked 300 goes to the oldest open invoice, taking eski from 200 to 500. Moving the
        // payment to firm b takes it back off eski (200 again) and applies it to fb (300).
        long serbest = Tahsilat(app, a, 300);
        Assert.Equal(("kismi_odendi", 500m), Odeme(app, eski));
        app.Kaydet("tahsilat", new Kayit { ["musteri_firma_id"] = b }, serbest, kaydet: S);
        Assert.Equal((("kismi_odendi", 200m), ("kismi_odendi", 300m)), (Odeme(app, eski), Odeme(app, fb)));

        long taslak = Fatura(app, a, 400, "taslak", Gun(-40));
        // A payment linked to a draft skips the draft and goes to eski (600). The balance counts
        // only cut invoices, 1000+500, minus a's payments of 700+400.
        Tahsilat(app, a, 400, taslak);
        Assert.Equal((("kismi_odendi", 600m), ("taslak", 0m)), (Odeme(app, eski), Odeme(app, taslak)));
        Assert.Equal(1500m - 1100m, Ct.FirmaBakiye(app, a));
    }

    [Fact]
    public void UyumPuaniKesintileriRenkVeNedenler()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long tid = Tesis(app);
        Kayit Satir() => app.ListeSatirlari("tesis", new Kosul { ["id"] = tid }).Single().Kayit;
        void Termin(string kod, string donem) => app.Kaydet("termin", new Kayit
        {
            ["tesis_id"] = tid, ["sablon_id"] = Ct.SablonKod(app, kod).Id, ["donem"] = donem, ["son_tarih"] = Gun(-5),
            ["durum"] = "acik", ["yasal_mi"] = Ct.SablonKod(app, kod).Tam("yasal_mi")
        }, kaydet: S);
        // A new facility starts at 100 points, green.
        Assert.Equal((100L, "yesil"), (Satir().Tam("uyum_puani"), Satir().Metin("uyum_rengi")));

        // Geciken aylık rapor yasal termindir (−15, 85 yeşil olurdu, renk sarıya iner); iç kural (ACL-TAT) puan düşmez.
        Termin("CYH-AFR", Ct.DonemEkle(Ct.BuAy(), -2));
        Termin("ACL-TAT", Ct.Bugun()[..4]);
        Assert.Equal((85L, "sari"), (Satir().Tam("uyum_puani"), Satir().Metin("uyum_rengi")));
        Assert.Contains(Ct.Uyum(app, tid).Nedenler, n => n.Contains("renk en iyi sarı"));

        app.Kaydet("hizmet_sozlesme", Sozlesme(tid, null).Birlestir(new Kayit { ["aylik_asgari_saat"] = 4 }), kaydet: S);
        // Süresiz kutusu verilmeyen zorunlu belge (−20); A noktasının son sonucu uygun, yalnız B aşımda (−10); 200 günlük tehlikeli atık (−10); geçen ay ziyaret yok (−5).
        app.Kaydet("belge", new Kayit { ["tesis_id"] = tid, ["tur"] = "atik_yonetim_plani", ["zorunlu_belge"] = 1, ["gecerlilik_bitis"] = Gun(-1) }, kaydet: S);
        void Olcum(string nokta, int gun, decimal sonuc) => app.Kaydet("olcum_analiz", new Kayit { ["tesis_id"] = tid, ["tur"] = "atiksu", ["olcum_noktasi"] = nokta, ["numune_tarihi"] = Gun(gun) },
            kalemler: new[] { new Kayit { ["parametre"] = "KOİ", ["sonuc"] = sonuc, ["ust_sinir"] = 400 } }, kaydet: S);
        Olcum("Çıkış A", -20, 420); Olcum("Çıkış A", -10, 300); Olcum("Çıkış B", -10, 420);
        app.Kaydet("atik_hareket", new Kayit { ["tesis_id"] = tid, ["tarih"] = Gun(-200), ["hareket_turu"] = "uretim", ["atik_kodu"] = "15-01-10", ["miktar"] = 10 }, kaydet: S);

        var sonuc = Ct.Uyum(app, tid);
        // Worked: 100 − 15 − 20 − 10 − 10 − 5 = 40, shown as red. The reasons come in the same
        // order as the deductions, and the third one names a single measuring point.
        Assert.Equal((40L, "kirmizi"), (Satir().Tam("uyum_puani"), Satir().Metin("uyum_rengi")));
        Assert.Equal(new[] { "(−15)", "(−20)", "(−10)", "(−10)", "(−5)" }, sonuc.Nedenler.Select(n => n[n.LastIndexOf('(')..]));
        Assert.Contains("1 ölçüm noktasında", sonuc.Nedenler[2]);
    }

    [Fact]
    public void YillikArtisIlkTahakkuktaBirKezUygulanir()
    {
        using var db = new TestVeritabani(); var app = db.App;
        long tid = Tesis(app);
        string ym = Ct.BuAy(), onceki = Ct.DonemEkle(ym, -1), sonraki = Ct.DonemEkle(ym, 1);
        long sid = app.Kaydet("hizmet_sozlesme", new Kayit
        {
            ["tesis_id"] = tid, ["baslangic_tarihi"] = Ct.AyEkle(ym + "-01", -12), ["bitis_tarihi"] = Ct.AyEkle(ym + "-01", 24),
            ["aylik_ucret"] = 10000, ["yillik_artis_orani"] = 12.5m, ["kdv_orani"] = 20, ["durum"] = "aktif"
        }, kaydet: S);
        // Returns the single item of the single invoice for the period; Single throws if a period
        // gets more than one.
        Kayit Kalem(string donem) => app.Kalemler("tahakkuk", app.Listele("tahakkuk", new Kosul { ["donem"] = donem }).Single().Id).Single();

        // The earlier period is billed at 10000 and leaves the fee unchanged. In the current
        // period the 12,5% increase applies once: 10000 × 1,125 = 11250. That amount is stored on
        // the contract with son_artis_tarihi on the first of the month, and the item text mentions
        // it.
        Assert.Equal(1, Ct.TahakkukOlustur(app, onceki, new[] { sid }));
        Assert.Equal((10000m, 10000m), (Kalem(onceki).Ondalik("birim_fiyat"), app.Bul("hizmet_sozlesme", sid)!.Ondalik("aylik_ucret")));
        Assert.Equal(1, Ct.TahakkukOlustur(app, ym, new[] { sid }));
        var s = app.Bul("hizmet_sozlesme", sid)!;
        Assert.Equal((11250m, ym + "-01"), (s.Ondalik("aylik_ucret"), s.Metin("son_artis_tarihi")));
        Assert.Equal(11250m, Kalem(ym).Ondalik("birim_fiyat"));
        Assert.Contains("%12,5 yıllık artış uygulandı", Kalem(ym).Metin("aciklama"));

        // The next period keeps 11250, with no second increase and no increase text.
        Assert.Equal(1, Ct.TahakkukOlustur(app, sonraki, new[] { sid }));
        Assert.Equal(11250m, app.Bul("hizmet_sozlesme", sid)!.Ondalik("aylik_ucret"));
        Assert.Equal(11250m, Kalem(sonraki).Ondalik("birim_fiyat"));
        Assert.DoesNotContain("artış", Kalem(sonraki).Metin("aciklama"));
    }
}
