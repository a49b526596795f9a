/*
 * Tests that create records through the application's normal save path in a fresh test database
 * and then check what the list views get back. They cover row colours and computed list fields,
 * which rows each role can see, write permissions, deadline date arithmetic and duplicate
 * rejection, and how obligation templates are seeded. The static helpers fill in required fields
 * and let a test override or add fields through an extra record merged with Birlestir. Each test
 * switches the signed-in user with Kimlik.Gir, so the user set just before each ListeSatirlari
 * call decides which rows come back.
 */
using CY.Veri;
using Xunit;
using static CevreTerminPro.Tests.Ortak;

namespace CevreTerminPro.Tests;

/// <summary>Liste satırları (renk, sanal alan, rol süzgeci), termin tarihleri ve şablon tohumlaması; WPF listesinin kullandığı satır kurucusuyla.</summary>
public class ListeTestleri
{
    /// <summary>
    /// Passes null as the third argument, where updates elsewhere pass an existing id, so every
    /// helper built on this creates a new record and returns its id; kalemler carries child line
    /// items such as measurement parameters or invoice lines.
    /// </summary>
    static long Kaydet(Uygulama app, string varlik, Kayit k, List<Kayit>? kalemler = null) => app.Kaydet(varlik, k, null, kalemler, S);
    static long Firma(Uygulama app, Kayit? ek = null) => Kaydet(app, "musteri_firma", new Kayit { ["unvan"] = "Firma", ["aktif"] = 1 }.Birlestir(ek));
    /// <summary>
    /// Defaults to an active facility with scope "ek2" and fixed coordinates; the ziyaret cases
    /// below compare visit coordinates against these.
    /// </summary>
    static long Tesis(Uygulama app, long firma, Kayit? ek = null) => Kaydet(app, "tesis", new Kayit
    {
        ["tesis_adi"] = "Tesis", ["musteri_firma_id"] = firma, ["cil_kapsam"] = "ek2", ["enlem"] = 40.1951m, ["boylam"] = 29.2263m, ["aktif"] = 1,
    }.Birlestir(ek));
    /// <summary>
    /// Looks up the template id from its code, reuses the code as the title and opens the deadline
    /// as "acik"; tesis may be null, and ek can override durum, sorumlu_id and so on.
    /// </summary>
    static long Termin(Uygulama app, long? tesis, string kod, string donem, string son, Kayit? ek = null) => Kaydet(app, "termin", new Kayit
    {
        ["tesis_id"] = tesis, ["sablon_id"] = Ct.SablonKod(app, kod).Id, ["baslik"] = kod, ["donem"] = donem, ["son_tarih"] = son, ["durum"] = "acik",
    }.Birlestir(ek));

    /// <summary>Satır kurucusunun verdiği satırlar, id'ye göre.</summary>
    static Dictionary<long, ListeSatiri> Satirlar(Uygulama app, string varlik) => app.ListeSatirlari(varlik).ToDictionary(s => s.Kayit.Id);
    /// <summary>
    /// Comparing sets of ids makes the role-filter assertions independent of row order.
    /// </summary>
    static HashSet<long> Idler(Uygulama app, string varlik) => Satirlar(app, varlik).Keys.ToHashSet();

    [Fact]
    public void Listeler_SatirRenkleriVeSanalAlanlar()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        long f = Firma(app);

        // tesis: pasif gri; üç gecikmiş yasal termin (−45) puanı 55'e, rengi kırmızıya düşürür.
        long temiz = Tesis(app, f), pasif = Tesis(app, f, new Kayit { ["aktif"] = 0 }), kotu = Tesis(app, f);
        // One legal deadline per period 2001 to 2003, each due 1, 2 and 3 days ago; at 15 points
        // each, 100 − 3 × 15 gives the 55 checked below.
        for (int i = 1; i <= 3; i++) Termin(app, kotu, "ATK-BEYAN", "200" + i, Gun(-i), new Kayit { ["yasal_mi"] = 1 });
        var ts = Satirlar(app, "tesis");
        // A facility with no overdue deadlines has no row colour but still reports a full score of
        // 100 and a green compliance colour.
        Assert.Equal(("gri", null as string, 100L, "yesil"), (ts[pasif].Renk, ts[temiz].Renk, ts[temiz].Kayit.Tam("uyum_puani"), ts[temiz].Kayit.Metin("uyum_rengi")));
        Assert.Equal(("kirmizi", 55L, "kirmizi"), (ts[kotu].Renk, ts[kotu].Kayit.Tam("uyum_puani"), ts[kotu].Kayit.Metin("uyum_rengi")));

        // personel: varsayılan azami puan ayardan; %100 kırmızı değil, üstü kırmızı.
        app.AyarYaz("azami_kapasite", "3");
        // The setting is written before this save, so the new staff record takes a maximum
        // capacity of 3 from it.
        long p = Kaydet(app, "personel", new Kayit { ["ad_soyad"] = "Ayşe Yılmaz" });
        Assert.Equal(3m, app.Bul("personel", p)!.Ondalik("azami_kapasite_puani"));
        Tesis(app, f, new Kayit { ["cil_kapsam"] = "ek1", ["sorumlu_gorevli_id"] = p });
        Tesis(app, f, new Kayit { ["sorumlu_gorevli_id"] = p });
        var ps = Satirlar(app, "personel")[p];
        // An "ek1" facility and a default "ek2" facility together use 3 points; 3 of 3 is 100%,
        // which is not yet red.
        Assert.Equal((null as string, 3m, 100m), (ps.Renk, ps.Kayit.Ondalik("kullanilan_kapasite"), ps.Kayit.Ondalik("doluluk_yuzde")));
        // The third assignment carries kapasite_onay = 1; it adds 1 point (so "ek2" counts 1 and
        // "ek1" counts 2), and 4 / 3 = 133.3% with one decimal turns the row red.
        Tesis(app, f, new Kayit { ["sorumlu_gorevli_id"] = p, ["kapasite_onay"] = 1 });
        ps = Satirlar(app, "personel")[p];
        Assert.Equal(("kirmizi", 4m, 133.3m), (ps.Renk, ps.Kayit.Ondalik("kullanilan_kapasite"), ps.Kayit.Ondalik("doluluk_yuzde")));

        // hizmet_sozlesme: 60 gün içinde biten sarı, aktif olmayan gri; KDV varsayılanı ayardan.
        app.AyarYaz("kdv_orani", "10");
        long Sozlesme(string bitis, string durum) => Kaydet(app, "hizmet_sozlesme", new Kayit { ["tesis_id"] = temiz, ["baslangic_tarihi"] = Gun(-100), ["bitis_tarihi"] = bitis, ["durum"] = durum });
        // End dates 30 and 200 days ahead fall inside and outside the 60-day window; the
        // terminated contract is gray even though its end date is far off.
        long biten = Sozlesme(Gun(30), "aktif"), uzun = Sozlesme(Gun(200), "aktif"), fesih = Sozlesme(Gun(200), "feshedildi");
        var ss = Satirlar(app, "hizmet_sozlesme");
        Assert.Equal(("sari", null as string, "gri"), (ss[biten].Renk, ss[uzun].Renk, ss[fesih].Renk));
        // kdv_orani was never given on the contract, so 10 comes from the setting written just
        // above.
        Assert.Equal(10m, ss[biten].Kayit.Ondalik("kdv_orani"));

        // yukumluluk_sablon: koşul hatası kırmızı; teyitsiz ya da bir yıldan eski teyit sarı; kural özeti.
        long Sablon(string kosul, string? teyit) => Kaydet(app, "yukumluluk_sablon", new Kayit { ["kod"] = "tst", ["ad"] = "Deneme", ["periyot_tipi"] = "aylik", ["uygulama_kosulu"] = kosul, ["mevzuat_teyit_tarihi"] = teyit });
        // The first condition refers to a field that does not exist, which makes the row red; the
        // second has an empty condition and no confirmation date.
        long hatali = Sablon("olmayan_alan = 1", Gun(0)), teyitsiz = Sablon("", null);
        var ys = Satirlar(app, "yukumluluk_sablon");
        long Kod(string k) => Ct.SablonKod(app, k).Id;
        // Seeded templates get the same colour rules: AMB-BEYAN is shown as unconfirmed or stale,
        // while CYH-AFR is not.
        Assert.Equal(("kirmizi", "sari", "sari", null as string), (ys[hatali].Renk, ys[teyitsiz].Renk, ys[Kod("AMB-BEYAN")].Renk, ys[Kod("CYH-AFR")].Renk));
        Assert.Equal("Her ay, izleyen ayın 15'i", ys[Kod("CYH-AFR")].Kayit["kural_ozeti"]);

        // termin: gecikmiş kırmızı, yaklaşan sarı, tamamlanan (zamanında ya da geç) yeşil, iptal gri.
        long tt = Tesis(app, f);
        // Six deadlines on one facility using the same template, each with its own period, so no
        // duplicate is rejected.
        var terminler = new[]
        {
            Termin(app, tt, "LST-SZL", "a", Gun(-5)), Termin(app, tt, "LST-SZL", "b", Gun(5)), Termin(app, tt, "LST-SZL", "c", Gun(100)),
            Termin(app, tt, "LST-SZL", "d", Gun(10), new Kayit { ["durum"] = "tamamlandi" }),
            Termin(app, tt, "LST-SZL", "e", Gun(-10), new Kayit { ["durum"] = "tamamlandi", ["tamamlanma_tarihi"] = Gun(0) }),
            Termin(app, tt, "LST-SZL", "f", Gun(5), new Kayit { ["durum"] = "iptal" }),
        };
        var tr = Satirlar(app, "termin");
        Assert.Equal(new[] { "kirmizi", "sari", null, "yesil", "yesil", "gri" }, terminler.Select(id => tr[id].Renk));
        // Deadline e was finished today, 10 days after it was due, so its zaman is "gec", yet it
        // is still green like an on-time completion.
        Assert.Equal(new[] { "gecikti", "yaklasan", "bekliyor", "zamaninda", "gec", "kapali" }, terminler.Select(id => tr[id].Kayit["zaman"]));

        // ziyaret: onay bekleyen sarı, sahada mavi, tolerans dışında tamamlanan sarı, tolerans içinde renksiz.
        long Ziyaret(string durum, int dk, decimal enlem, string? gerekce = null) => Kaydet(app, "ziyaret", new Kayit
        {
            ["tesis_id"] = tt, ["durum"] = durum, ["giris_zamani"] = "2024-05-02 09:00:00", ["cikis_zamani"] = durum == "sahada" ? null : "2024-05-02 " + (9 + dk / 60).ToString("00") + ":" + (dk % 60).ToString("00") + ":00",
            ["giris_enlem"] = enlem, ["giris_boylam"] = 29.2263m, ["konum_gerekce"] = gerekce,
        });
        // The 5-minute visit is flagged for approval; a latitude of 40.25 is about 0.055 degrees
        // (roughly 6 km) from the facility, so it is yellow despite the reason given, while
        // 40.1952 is about 11 m away and gets no colour.
        long kisa = Ziyaret("tamamlandi", 5, 40.1951m), sahada = Ziyaret("sahada", 0, 40.1951m), uzak = Ziyaret("tamamlandi", 60, 40.25m, "Tesis girişi kapalıydı"), yakin = Ziyaret("tamamlandi", 60, 40.1952m);
        var zs = Satirlar(app, "ziyaret");
        Assert.Equal(new[] { "sari", "mavi", "sari", null }, new[] { kisa, sahada, uzak, yakin }.Select(id => zs[id].Renk));
        Assert.Equal("onay_bekliyor", zs[kisa].Kayit["durum"]);

        // faaliyet_raporu: yükleme günü geçmiş kırmızı, eksik saat sarı, geç yüklenmiş sarı.
        Kaydet(app, "hizmet_sozlesme", new Kayit { ["tesis_id"] = tt, ["baslangic_tarihi"] = Gun(0), ["bitis_tarihi"] = Gun(365), ["aylik_asgari_saat"] = 8 });
        long Rapor(int ay, Kayit? ek = null) => Kaydet(app, "faaliyet_raporu", new Kayit { ["tesis_id"] = tt, ["donem_ayi"] = Ct.DonemEkle(Ct.BuAy(), ay) + "-01" }.Birlestir(ek));
        // The report from three months back was never uploaded, this month's report has no hours
        // logged, and the one from four months back was uploaded only today.
        long gecmis = Rapor(-3), eksik = Rapor(0), gec = Rapor(-4, new Kayit { ["durum"] = "ecbs_yuklendi", ["ecbs_yukleme_tarihi"] = Gun(0) });
        var fs = Satirlar(app, "faaliyet_raporu");
        Assert.Equal(new[] { "kirmizi", "sari", "sari" }, new[] { gecmis, eksik, gec }.Select(id => fs[id].Renk));
        // With no hours logged, the whole 8-hour minimum shows as missing.
        Assert.Equal(8m, fs[eksik].Kayit.Ondalik("eksik_saat"));

        // uygunsuzluk: kritik ya da hedefi geçmiş kırmızı, doğrulama bekleyen mavi, kapanan gri; gecikme_gun.
        long Uyg(string oncelik, string durum, string hedef) => Kaydet(app, "uygunsuzluk", new Kayit { ["tesis_id"] = tt, ["tanim"] = "x", ["tespit_tarihi"] = Gun(-20), ["oncelik"] = oncelik, ["durum"] = durum, ["hedef_tarih"] = hedef });
        // Critical priority is red even with a target 5 days ahead; a target 3 days past is red
        // while open, but gray once closed.
        var uyg = new[] { Uyg("kritik", "acik", Gun(5)), Uyg("orta", "acik", Gun(-3)), Uyg("orta", "dogrulama_bekliyor", Gun(5)), Uyg("orta", "kapandi", Gun(-3)), Uyg("orta", "acik", Gun(5)) };
        var us = Satirlar(app, "uygunsuzluk");
        Assert.Equal(new[] { "kirmizi", "kirmizi", "mavi", "gri", null }, uyg.Select(id => us[id].Renk));
        // gecikme_gun is 3 for both records whose target was 3 days ago, closed or not, and 0 for
        // targets still ahead.
        Assert.Equal(new[] { 0L, 3L, 0L, 3L, 0L }, uyg.Select(id => us[id].Kayit.Tam("gecikme_gun")));

        // olcum_analiz: sınır aşımı kırmızı.
        long Olcum(decimal sonuc) => Kaydet(app, "olcum_analiz", new Kayit { ["tesis_id"] = tt, ["tur"] = "diger", ["olcum_noktasi"] = "N" + sonuc, ["numune_tarihi"] = Gun(-2) },
            new List<Kayit> { new() { ["parametre"] = "KOİ", ["sonuc"] = sonuc, ["ust_sinir"] = 50m } });
        // A KOİ result of 65 exceeds the upper limit of 50 and turns the row red; 40 stays within
        // it.
        long asim = Olcum(65m), uygun = Olcum(40m);
        var os = Satirlar(app, "olcum_analiz");
        Assert.Equal(("kirmizi", null as string), (os[asim].Renk, os[uygun].Renk));

        // belge: 30 gün ve altı kırmızı, 90 ve altı sarı; kalan_gun, süresizde boş.
        long Belge(Kayit k) => Kaydet(app, "belge", new Kayit { ["tesis_id"] = tt, ["tur"] = "atik_yonetim_plani" }.Birlestir(k));
        var belgeler = new[] { Belge(new() { ["gecerlilik_bitis"] = Gun(30) }), Belge(new() { ["gecerlilik_bitis"] = Gun(90) }), Belge(new() { ["gecerlilik_bitis"] = Gun(91) }), Belge(new() { ["suresiz"] = 1, ["gecerlilik_bitis"] = Gun(5) }) };
        var bs = Satirlar(app, "belge");
        // The limits are inclusive: 30 days is red and 90 is yellow, while 91 has no colour; a
        // record marked without expiry stays uncoloured despite an end date 5 days ahead.
        Assert.Equal(new[] { "kirmizi", "sari", null, null }, belgeler.Select(id => bs[id].Renk));
        Assert.Equal(new long?[] { 30, 90, 91, null }, belgeler.Select(id => (long?)bs[id].Kayit["kalan_gun"]));

        // tahakkuk: vadesi geçmiş kesilmiş ya da kısmi ödenmiş kırmızı, taslak sarı, iptal gri; firma satırında bakiye.
        long f2 = Firma(app);
        // Each invoice has one line: 1 × 100 plus 20% VAT gives 120.
        long Tahakkuk(string durum, string vade) => Kaydet(app, "tahakkuk", new Kayit { ["musteri_firma_id"] = f2, ["donem_ayi"] = Ct.BuAy() + "-01", ["tahakkuk_tarihi"] = Gun(-30), ["vade_tarihi"] = vade, ["durum"] = durum },
            new List<Kayit> { new() { ["aciklama"] = "Hizmet", ["miktar"] = 1, ["birim_fiyat"] = 100m, ["kdv_orani"] = 20m } });
        long kesik = Tahakkuk("kesildi", Gun(-5)), kismi = Tahakkuk("kesildi", Gun(-3)), vadeli = Tahakkuk("kesildi", Gun(10)), taslak = Tahakkuk("taslak", Gun(10)), iptal = Tahakkuk("iptal", Gun(-5));
        // A 50 payment against an issued invoice changes that invoice's status to kismi_odendi, as
        // the next assertion checks.
        Kaydet(app, "tahsilat", new Kayit { ["musteri_firma_id"] = f2, ["tahakkuk_id"] = kismi, ["tarih"] = Gun(0), ["tutar"] = 50m });
        var hs = Satirlar(app, "tahakkuk");
        Assert.Equal("kismi_odendi", hs[kismi].Kayit["durum"]);
        Assert.Equal(new[] { "kirmizi", "kirmizi", null, "sari", "gri" }, new[] { kesik, kismi, vadeli, taslak, iptal }.Select(id => hs[id].Renk));
        // 310 equals three 120 invoices less the 50 payment, so two of the five invoices do not
        // count toward the firm's balance.
        Assert.Equal(310m, Satirlar(app, "musteri_firma")[f2].Kayit["bakiye"]);
    }

    [Fact]
    public void RolSuzgecleri_GorevliVeMusteriYalnizKendiSatirlariniGorur()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        long f1 = Firma(app), f2 = Firma(app);
        long pGorevli = Kaydet(app, "personel", new Kayit { ["ad_soyad"] = "Görevli" }), pDiger = Kaydet(app, "personel", new Kayit { ["ad_soyad"] = "Diğer" });
        // The second field officer is never linked to a staff record; the customer user becomes
        // the portal user of f1 only.
        long uGorevli = Kullanici(app, "cevre_gorevlisi"), uKadrosuz = Kullanici(app, "cevre_gorevlisi"), uMusteri = Kullanici(app, "musteri");
        // Updates the existing staff record by id, linking it to the officer's login.
        app.Kaydet("personel", new Kayit { ["kullanici_id"] = uGorevli }, pGorevli, kaydet: S);
        app.Kaydet("musteri_firma", new Kayit { ["portal_kullanici"] = uMusteri }, f1, kaydet: S);

        // Görevlinin tesisleri: sorumlu olduğu, aktif sözleşmede görevli ve yedek görevli olduğu; feshedilmiş ve başkasının tesisi görünmez.
        long sorumlu = Tesis(app, f1, new Kayit { ["sorumlu_gorevli_id"] = pGorevli });
        long gorevli = Tesis(app, f1), yedek = Tesis(app, f1), fesih = Tesis(app, f1), baska = Tesis(app, f2, new Kayit { ["sorumlu_gorevli_id"] = pDiger });
        long gizli = Tesis(app, f1, new Kayit { ["musteriye_gorunur"] = 0 });
        void Sozlesme(long tesis, string durum, long asil, long? yedekId) => Kaydet(app, "hizmet_sozlesme", new Kayit
        {
            ["tesis_id"] = tesis, ["baslangic_tarihi"] = Gun(-30), ["bitis_tarihi"] = Gun(300), ["durum"] = durum, ["gorevli_id"] = asil, ["yedek_gorevli_id"] = yedekId,
        });
        Sozlesme(gorevli, "aktif", pGorevli, null);
        // The facility's responsible person is then switched to someone else, so the officer can
        // still see it only through the active contract.
        app.Kaydet("tesis", new Kayit { ["sorumlu_gorevli_id"] = pDiger }, gorevli, kaydet: S);
        Sozlesme(yedek, "aktif", pDiger, pGorevli);
        // The officer is backup on this contract too, but it is terminated, so the facility is
        // excluded from the officer's set at 166.
        Sozlesme(fesih, "feshedildi", pDiger, pGorevli);

        long uygSorumlu = Kaydet(app, "uygunsuzluk", new Kayit { ["tesis_id"] = sorumlu, ["tanim"] = "a" });
        long uygGizli = Kaydet(app, "uygunsuzluk", new Kayit { ["tesis_id"] = sorumlu, ["tanim"] = "b", ["musteriye_gorunur"] = 0 });
        long uygBaska = Kaydet(app, "uygunsuzluk", new Kayit { ["tesis_id"] = baska, ["tanim"] = "c" });
        long terBenim = Termin(app, sorumlu, "LST-SZL", "2030", Gun(40), new Kayit { ["sorumlu_id"] = pGorevli });
        long terDiger = Termin(app, sorumlu, "LST-SZL", "2031", Gun(40), new Kayit { ["sorumlu_id"] = pDiger });
        long terBaska = Termin(app, baska, "LST-SZL", "2030", Gun(40), new Kayit { ["sorumlu_id"] = pDiger });
        long thk1 = Kaydet(app, "tahakkuk", new Kayit { ["musteri_firma_id"] = f1, ["durum"] = "taslak" }), thk2 = Kaydet(app, "tahakkuk", new Kayit { ["musteri_firma_id"] = f2, ["durum"] = "taslak" });

        app.Kimlik.Gir(uGorevli);
        Assert.Equal(new HashSet<long> { sorumlu, gorevli, yedek }, Idler(app, "tesis"));
        // The officer also sees the nonconformity that is hidden from customers; that flag only
        // affects the customer view.
        Assert.Equal(new HashSet<long> { uygSorumlu, uygGizli }, Idler(app, "uygunsuzluk"));
        // Deadlines are filtered by their own sorumlu_id, not by facility, so terDiger is hidden
        // although it belongs to the officer's facility.
        Assert.Equal(new HashSet<long> { terBenim }, Idler(app, "termin"));
        var firmalar = Satirlar(app, "musteri_firma");
        Assert.Equal(new[] { f1 }, firmalar.Keys);
        // The officer sees the firm row but its balance is null, while the customer at 182 gets a
        // value.
        Assert.Null(firmalar[f1].Kayit["bakiye"]);

        app.Kimlik.Gir(uKadrosuz);
        // An officer login with no linked staff record gets no rows from any of these five lists.
        foreach (var v in new[] { "tesis", "uygunsuzluk", "termin", "musteri_firma", "tahakkuk" }) Assert.Empty(app.ListeSatirlari(v));

        app.Kimlik.Gir(uMusteri);
        // The customer sees every facility of its own firm, including the terminated-contract one,
        // but not the facility marked hidden from customers.
        Assert.Equal(new HashSet<long> { sorumlu, gorevli, yedek, fesih }, Idler(app, "tesis"));
        Assert.Equal(new HashSet<long> { uygSorumlu }, Idler(app, "uygunsuzluk"));
        Assert.Equal(new HashSet<long> { terBenim, terDiger }, Idler(app, "termin"));
        Assert.Equal(new HashSet<long> { f1 }, Idler(app, "musteri_firma"));
        Assert.Equal(new HashSet<long> { thk1 }, Idler(app, "tahakkuk"));
        Assert.NotNull(Satirlar(app, "musteri_firma")[f1].Kayit["bakiye"]);

        // With no signed-in user, hidden rows and other firms' rows are listed too; only
        // membership is checked here, not the full set.
        app.Kimlik.Gir(null);
        Assert.Contains(gizli, Idler(app, "tesis"));
        Assert.Contains(terBaska, Idler(app, "termin"));
        Assert.Contains(thk2, Idler(app, "tahakkuk"));
    }

    [Fact]
    public void YazmaIzni_SemadakiYazanRollereGore_SistemKipindeHerSey()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        app.Kimlik.Gir(Kullanici(app, "cevre_gorevlisi"));
        // A field officer may write deadlines and visits, but not invoices or facilities, and may
        // still read invoices.
        Assert.Equal((true, true, false, false), (app.Kimlik.Izin("termin", "yaz"), app.Kimlik.Izin("ziyaret", "yaz"), app.Kimlik.Izin("tahakkuk", "yaz"), app.Kimlik.Izin("tesis", "yaz")));
        Assert.True(app.Kimlik.Izin("tahakkuk", "oku"));
        app.Kimlik.Gir(Kullanici(app, "muhasebe"));
        Assert.Equal((true, false), (app.Kimlik.Izin("tahakkuk", "yaz"), app.Kimlik.Izin("faaliyet_raporu", "yaz")));
        app.Kimlik.Gir(Kullanici(app, "musteri"));
        Assert.Equal((true, false), (app.Kimlik.Izin("uygunsuzluk", "yaz"), app.Kimlik.Izin("termin", "yaz")));
        // Turning on system mode makes even the customer able to write deadlines and staff
        // records.
        app.Kimlik.SistemKipinde = true;
        Assert.True(app.Kimlik.Izin("termin", "yaz") && app.Kimlik.Izin("personel", "yaz"));
    }

    [Fact]
    public void TerminTarihleri_GuvenliTarihGecikmeVeMukerrerRet()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        long f = Firma(app), t = Tesis(app, f), t2 = Tesis(app, f);
        // "06-14" is a month-day entry that applies every year, while "2030-06-12" applies on that
        // date only.
        app.AyarYaz("resmi_tatiller", "06-14, 2030-06-12");
        // The period is set to the due date itself, so each call creates a distinct deadline.
        string Guvenli(string son) => app.Bul("termin", Termin(app, t, "LST-SZL", son, son))!.Metin("guvenli_tarih");
        // Pazar → Cuma; Cumartesi → (Cuma her yıl tatil) Perşembe; tam tarihli tatil Çarşamba → Salı; Pazartesi değişmez; AA-GG tatili her yıl geçerli.
        Assert.Equal(new[] { "2030-06-07", "2030-06-13", "2030-06-11", "2030-06-17", "2032-06-11" },
            new[] { "2030-06-09", "2030-06-15", "2030-06-12", "2030-06-17", "2032-06-14" }.Select(Guvenli));

        long gec = Termin(app, t, "LST-SZL", "g", "2030-06-17"), zamaninda = Termin(app, t, "LST-SZL", "z", "2030-06-17");
        app.Kaydet("termin", new Kayit { ["durum"] = "tamamlandi", ["tamamlanma_tarihi"] = "2030-06-20" }, gec, kaydet: S);
        app.Kaydet("termin", new Kayit { ["durum"] = "tamamlandi", ["tamamlanma_tarihi"] = "2030-06-10" }, zamaninda, kaydet: S);
        // Finishing on 06-20 against a due date of 06-17 gives 3 days late; finishing early on
        // 06-10 gives 0, not a negative value.
        Assert.Equal((3L, 0L), (app.Bul("termin", gec)!.Tam("gecikme_gun"), app.Bul("termin", zamaninda)!.Tam("gecikme_gun")));

        // Aynı şablon, tesis ve dönem ikinci kez açılamaz; başka tesiste ya da iptal edilmişin yerine açılabilir.
        var h = Assert.ThrowsAny<Hata>(() => Termin(app, t, "LST-SZL", "g", "2030-07-01"));
        Assert.Contains("zaten var", h.Message);
        Termin(app, t2, "LST-SZL", "g", "2030-07-01");
        app.Kaydet("termin", new Kayit { ["durum"] = "iptal" }, zamaninda, kaydet: S);
        // Only after "z" is cancelled can the same period be opened again; the count of 2 includes
        // the cancelled record.
        Termin(app, t, "LST-SZL", "z", "2030-07-01");
        Assert.Equal(2, app.Say("termin", new Kosul { ["tesis_id"] = t, ["donem"] = "z" }));
    }

    [Fact]
    public void SablonTohumlama_AcilistaOnSekiz_YenidenAcilistaEklenmez()
    {
        using var db = new TestVeritabani();
        // Counting distinct codes checks that a fresh database holds exactly 18 seeded templates.
        Assert.Equal(18, db.App.Listele("yukumluluk_sablon").Select(s => s.Metin("kod")).Distinct().Count());
        // The first instance is closed before the same file is opened again by path with a new
        // sector object.
        db.App.Dispose();
        // Yeniden açılış hiçbir şablon eklemez; kullanıcının sildiği hazır şablon da geri gelmez.
        using (var app2 = Uygulama.Ac(db.Dosya, new CevreTerminProSektoru()))
        {
            Assert.Equal(18, app2.Say("yukumluluk_sablon"));
            app2.Sil("yukumluluk_sablon", Ct.SablonKod(app2, "ACL-TAT").Id);
        }
        using var app3 = Uygulama.Ac(db.Dosya, new CevreTerminProSektoru());
        // 17 after the second reopening shows that the template deleted at 242 did not come back.
        Assert.Equal(17, app3.Say("yukumluluk_sablon"));
    }
}
