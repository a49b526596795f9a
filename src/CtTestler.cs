/*
 * Registers scenario tests on a Davranis instance, each a lambda that receives an app and runs
 * against it. Most scenarios create a fresh customer firm and facility through TestTesis, save
 * records with app.Kaydet, then read back derived fields, related rows or Ct results and check
 * them with app.Dogrula. Expected rejections are run through HataBekle, which turns a thrown
 * validation error into text that the test checks for null or for a key phrase. State carries over
 * through the static _sira counter and through data saved in app, so the template test switches
 * its own template off before it ends.
 */
using System;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>
/// Doğrulama testleri.
/// Kapsam: yükümlülük önerisi ve termin üretimi; sonraki termin tarihi; kanıt zorunluluğu;
/// ölçüm sınır aşımı ve uygunsuzluk açılması; saha ziyareti süre/konum doğrulaması; toplu
/// tahakkuk kısmi ay ve FIFO tahsilat; tehlikeli atık FIFO ve UATF; koşul dili.
/// </summary>
public static class CtTestler
{
    /// <summary>
    /// Fixes number formatting for the counter and counts, so names and messages do not depend on
    /// the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Passed as the kaydet: argument to every save in this file, so all saves here run with the
    /// same options.
    /// </summary>
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    /// <summary>
    /// Static counter that makes each generated firm and facility name unique. It is never reset,
    /// and it goes up even when the later facility save is rejected.
    /// </summary>
    private static int _sira;

    /// <summary>Test için temel tesis kaydı; <paramref name="ek"/> üzerine yazılır.</summary>
    private static long TestTesis(Uygulama app, Kayit? ek = null)
    {
        // Increment before use, so the first facility is numbered 1 and two calls never share a
        // name.
        _sira++;
        // Each facility gets its own new firm, so firm-level totals such as the balance check in
        // the accrual test see only that test's records.
        long firma = app.Kaydet("musteri_firma", new Kayit
        {
            ["unvan"] = "Test Kimya Sanayi A.Ş. " + _sira.ToString(Inv), ["il"] = "Bursa",
            ["odeme_vadesi_gun"] = 15, ["aktif"] = 1
        }, kaydet: S);
        // Baseline facility: Ek-2 scope, environmental permit, no permit topics, no hazardous
        // waste and no zero-waste level. Tests switch on only what they need through ek.
        var t = new Kayit
        {
            ["tesis_adi"] = "Test Tesisi " + _sira.ToString(Inv), ["musteri_firma_id"] = firma,
            ["cil_kapsam"] = "ek2", ["izin_konulari"] = "",
            ["izin_durumu"] = "cevre_izni", ["tehlikeli_atik_uretir"] = 0,
            ["sifir_atik_seviye"] = "yok", ["il"] = "Bursa", ["ilce"] = "Kestel",
            ["enlem"] = 40.1951m, ["boylam"] = 29.2263m, ["aktif"] = 1
        };
        // Values in ek replace the baseline keys. For example, {"cil_kapsam"="ek1"} turns the base
        // Ek-2 facility into an Ek-1 one.
        if (ek is not null) t = t.Birlestir(ek);
        return app.Kaydet("tesis", t, kaydet: S);
    }

    /// <summary>İşlem kayıt sırasında reddedilir mi; reddedilirse hata metni döndürülür.</summary>
    private static string? HataBekle(Action fn)
    {
        // Returns null when fn completes. DogrulamaHatasi is caught first and all its field
        // messages are joined with spaces, so a Contains check matches a phrase from any field.
        // Any other Hata gives its Message, and other exception types are not caught.
        try { fn(); return null; }
        catch (DogrulamaHatasi d) { return string.Join(" ", d.Hatalar.Values); }
        catch (Hata x) { return x.Message; }
    }

    /// <summary>
    /// Only registers the tests with d.Test. Nothing runs until the Davranis instance runs them.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // ------------------------------------------------------------------
        d.Test("Tesis kartından koşula dayalı yükümlülük önerisi ve 12 aylık plan", app =>
        {
            // Emisyon izni olan, tehlikeli atık üreten tesis; atıksu, gürültü ve sıfır atık yok.
            long tid = TestTesis(app, new Kayit
            {
                ["cil_kapsam"] = "ek1",
                ["izin_konulari"] = "hava_emisyon",
                ["tehlikeli_atik_uretir"] = 1,
                ["yillik_tehlikeli_atik_kg"] = 2500
            });
            // The facility is reloaded with app.Bul rather than built from the Kayit, so
            // suggestions see the saved values.
            var oneriler = Ct.OnerileriBul(app, app.Bul("tesis", tid));
            // Only template codes are compared, so the test checks which templates land in each
            // group, not their order.
            var uygun = oneriler.Uygun.Select(x => x.Sablon.Metin("kod")).ToList();
            var dusen = oneriler.Uygulanmaz.Select(x => x.Sablon.Metin("kod")).ToList();
            // Each expected code is checked on its own, and the message lists every suggested code
            // to show what was found instead.
            foreach (string k in new[] { "CYH-AFR", "EMS-OLC", "IMS-OLC", "ATK-BEYAN" })
                app.Dogrula(uygun.Contains(k), $"{k} önerilmeli; önerilenler: {string.Join(", ", uygun)}");
            // These four must be in the not-applicable group, not just missing from the applicable
            // one.
            foreach (string k in new[] { "ATS-ANL", "GRL-OLC", "SFR-VERI", "AYP-YEN" })
                app.Dogrula(dusen.Contains(k), $"{k} uygulanmaz olmalı (atıksu/gürültü yok, sıfır atık yok, AYP tarihi boş)");

            var cyh = Ct.SablonKod(app, "CYH-AFR");
            // The fourth argument is passed as null here and omitted on the repeat call. The test
            // expects twelve monthly deadlines for this template.
            int say = Ct.PlanUret(app, tid, new[] { cyh.Id }, null);
            // Fails unless exactly 12 are created, so a plan that is one month short or long is
            // caught.
            app.Dogrula(say == 12, "12 aylık faaliyet raporu termini üretilmeli, üretilen: " + say.ToString(Inv));
            // Son tarih bir sonraki ayın 15'i olmalı.
            var ilk = app.Listele("termin", new Kosul { ["tesis_id"] = tid, ["sablon_id"] = cyh.Id },
                "son_tarih ASC", 1)[0];
            // Substring(8, 2) reads the day from a yyyy-MM-dd string. The second condition
            // compares the whole date with the next period plus "-15", so both the day and the
            // month must match.
            app.Dogrula(ilk.Metin("son_tarih").Substring(8, 2) == "15"
                        && ilk.Metin("son_tarih") == Ct.DonemEkle(ilk.Metin("donem"), 1) + "-15",
                "Son tarih izleyen ayın 15'i olmalı: " + ilk.Metin("donem") + " → " + ilk.Metin("son_tarih"));
            // Running the same plan again must create nothing, which shows that planning is
            // idempotent for an existing template and facility.
            app.Dogrula(Ct.PlanUret(app, tid, new[] { cyh.Id }) == 0,
                "Plan ikinci kez üretilince mükerrer termin açılmamalı");

            // Tesis kartında izin konusu eklenince öneriler yeniden hesaplanır.
            app.Kaydet("tesis", new Kayit { ["izin_konulari"] = "hava_emisyon,atiksu_desarj" },
                tid, kaydet: S);
            // The facility is read again after the update, so the recomputation works from the new
            // izin_konulari list.
            var uygun2 = Ct.OnerileriBul(app, app.Bul("tesis", tid)).Uygun
                .Select(x => x.Sablon.Metin("kod")).ToList();
            // Only the newly enabled wastewater code is checked. The earlier codes are not checked
            // again.
            app.Dogrula(uygun2.Contains("ATS-ANL"), "Atıksu deşarjı eklenince ATS-ANL önerilmeli");
        });

        // ------------------------------------------------------------------
        d.Test("Kanıt zorunlu termin kanıtsız kapanmaz; n ayda bir yükümlülükte sonraki termin açılır", app =>
        {
            // Only the air emission topic is set, which is enough for the test to expect EMS-OLC
            // to be planned.
            long tid = TestTesis(app, new Kayit { ["izin_konulari"] = "hava_emisyon" });
            var ems = Ct.SablonKod(app, "EMS-OLC");
            // Unlike the monthly report, this template is expected to give exactly one open
            // deadline.
            app.Dogrula(Ct.PlanUret(app, tid, new[] { ems.Id }) == 1, "Emisyon ölçümü için tek açık termin üretilmeli");
            // The null-forgiving operator relies on the count of 1 checked just above.
            var termin = Ct.AcikTermin(app, tid, ems.Id)!;

            // Marks the deadline complete without ecbs_onay_no. The rejection text must contain
            // "kanıt".
            string? h = HataBekle(() => app.Kaydet("termin",
                new Kayit { ["durum"] = "tamamlandi", ["tamamlanma_tarihi"] = Ct.Bugun() }, termin.Id, kaydet: S));
            // Ordinal comparison, so the Turkish "ı" in the phrase must match exactly.
            app.Dogrula(h != null && h.Contains("kanıt", StringComparison.Ordinal),
                "Kanıtsız kapatma engellenmeli");

            // 24 ayda bir: tamamlanınca bir sonraki terminin son tarihi bugün + 24 ay olmalı.
            app.Kaydet("termin",
                new Kayit { ["durum"] = "tamamlandi", ["tamamlanma_tarihi"] = Ct.Bugun(), ["ecbs_onay_no"] = "LAB-2026-118" },
                termin.Id, kaydet: S);
            // Called after the completing save. The result must be a different record from the one
            // just closed.
            var sonraki = Ct.AcikTermin(app, tid, ems.Id);
            // Comparing Ids tells a new deadline apart from the closed one being returned again.
            app.Dogrula(sonraki is not null && sonraki.Id != termin.Id, "Tamamlanınca sonraki emisyon ölçümü termini açılmalı");
            // Expects today plus 24 months, counted from the completion date and not from the old
            // due date.
            app.Dogrula(sonraki?.Metin("son_tarih") == Ct.AyEkle(Ct.Bugun(), 24),
                "Sonraki termin bugün + 24 ay olmalı, bulunan: " + sonraki?.Metin("son_tarih"));
        });

        // ------------------------------------------------------------------
        d.Test("Ölçüm sınır aşımı kritik uygunsuzluk açar; kritik uygunsuzluk kanıtsız kapanmaz", app =>
        {
            // A wastewater facility is used so that measurement results have limits to exceed.
            long tid = TestTesis(app, new Kayit { ["izin_konulari"] = "atiksu_desarj" });
            // The sample date is ten days in the past, and the next measurement date is derived
            // from it.
            string numune = Ct.GunEkle(Ct.Bugun(), -10);
            // Header and result rows are saved together through kalemler. The pH row has both a
            // lower and an upper limit and stays inside them.
            long aid = app.Kaydet("olcum_analiz", new Kayit
            {
                ["tesis_id"] = tid, ["tur"] = "atiksu", ["olcum_noktasi"] = "Arıtma çıkışı",
                ["periyot_ay"] = 3, ["laboratuvar"] = "Test Lab", ["numune_tarihi"] = numune
            }, kalemler: new[]
            {
                // %20 aşım → kritik
                new Kayit { ["parametre"] = "KOİ", ["birim"] = "mg/L", ["sonuc"] = 480, ["ust_sinir"] = 400 },
                new Kayit { ["parametre"] = "pH", ["birim"] = "—", ["sonuc"] = 7.4m, ["alt_sinir"] = 6, ["ust_sinir"] = 9 }
            }, kaydet: S);
            // Reloaded so that fields computed on save, genel_sonuc and sonraki_olcum_tarihi, can
            // be read.
            var analiz = app.Bul("olcum_analiz", aid);
            app.Dogrula(analiz.Metin("genel_sonuc") == "asim_var", "Genel sonuç \"Sınır aşımı\" olmalı");
            // periyot_ay is 3, so the next measurement must be the sample date plus three months.
            app.Dogrula(analiz.Metin("sonraki_olcum_tarihi") == Ct.AyEkle(numune, 3),
                "Sonraki ölçüm numune + 3 ay olmalı");

            // Picks the KOİ row by parameter name; [0] expects such a row to exist.
            var kalem = app.Listele("olcum_sonuc", new Kosul { ["olcum_analiz_id"] = aid, ["parametre"] = "KOİ" })[0];
            // 480 against an upper limit of 400 gives (480 − 400) / 400 = 20%. The 0.01 tolerance
            // allows for decimal rounding.
            app.Dogrula(kalem.Tam("asim") == 1 && Math.Abs(kalem.Ondalik("asim_orani") - 20m) < 0.01m,
                "KOİ aşım oranı %20 olmalı: " + kalem.Metin("asim_orani"));

            // Only nonconformities linked to this analysis are counted, even though pH is inside
            // its limits.
            var satirlar = app.Listele("uygunsuzluk", new Kosul { ["olcum_analiz_id"] = aid });
            app.Dogrula(satirlar.Count == 1, "Aşımda tek uygunsuzluk açılmalı, bulunan: " + satirlar.Count.ToString(Inv));
            var u = satirlar[0];
            // A 20% exceedance must be classed as critical and tagged as coming from a
            // measurement.
            app.Dogrula(u.Metin("oncelik") == "kritik" && u.Metin("kaynak") == "olcum_asimi",
                "%20 aşım kritik öncelik olmalı");
            // For a critical item the target date is the detection date plus seven days, computed
            // from the stored tespit_tarihi.
            app.Dogrula(u.Metin("hedef_tarih") == Ct.GunEkle(u.Metin("tespit_tarihi"), 7),
                "Kritik hedef tarih tespit + 7 gün olmalı");

            // Closing with no evidence attached is rejected. Only the fact of rejection is
            // checked, not the text.
            string? h = HataBekle(() => app.Kaydet("uygunsuzluk", new Kayit { ["durum"] = "kapandi" }, u.Id, kaydet: S));
            app.Dogrula(h is not null, "Kritik uygunsuzluk kanıt fotoğrafı olmadan kapatılamamalı");

            // Ölçüm yeniden kaydedilince aynı açık uygunsuzluk yenilenmeli, çoğalmamalı.
            app.Kaydet("olcum_analiz", new Kayit { ["laboratuvar"] = "Test Lab (revize)" }, aid, kaydet: S);
            // Only laboratuvar is changed on the re-save, yet the count must stay 1. This shows
            // the open nonconformity is updated instead of duplicated.
            app.Dogrula(app.Say("uygunsuzluk", new Kosul { ["olcum_analiz_id"] = aid }) == 1,
                "Ölçüm yeniden kaydedilince ikinci uygunsuzluk açılmamalı");

            // Sınır içinde kalan ölçüm uygun sayılır, uygunsuzluk açmaz.
            long aid2 = app.Kaydet("olcum_analiz", new Kayit
            {
                ["tesis_id"] = tid, ["tur"] = "atiksu", ["olcum_noktasi"] = "Deşarj-1",
                ["periyot_ay"] = 3, ["numune_tarihi"] = Ct.Bugun()
            }, kalemler: new[] { new Kayit { ["parametre"] = "KOİ", ["birim"] = "mg/L", ["sonuc"] = 210, ["ust_sinir"] = 400 } }, kaydet: S);
            // 210 is below the limit of 400, so the result must be "uygun" and no nonconformity
            // may be linked to this analysis.
            app.Dogrula(app.Bul("olcum_analiz", aid2).Metin("genel_sonuc") == "uygun"
                        && app.Say("uygunsuzluk", new Kosul { ["olcum_analiz_id"] = aid2 }) == 0,
                "Sınır içindeki ölçüm uygun olmalı, uygunsuzluk açılmamalı");
        });

        // ------------------------------------------------------------------
        d.Test("Saha ziyareti süre ve konum doğrulaması; \"uygun değil\" maddesi uygunsuzluk açar", app =>
        {
            // The plain baseline facility is enough here, since location and duration checks use
            // its stored coordinates.
            long tid = TestTesis(app);
            // Yesterday, formatted as yyyy-MM-dd so that joined timestamps compare like the stored
            // values.
            string dun = Saat.Bugun.AddDays(-1).ToString("yyyy-MM-dd", Inv);
            // 09:00 to 11:30 is the 150 minutes checked below.
            string giris = dun + " 09:00:00", cikis = dun + " 11:30:00";
            // The entry point differs by 0.0002° in both latitude and longitude from the facility,
            // about 22 m north and 17 m east at this latitude, roughly 28 m in total.
            long zid = app.Kaydet("ziyaret", new Kayit
            {
                ["tesis_id"] = tid, ["ziyaret_turu"] = "rutin",
                ["giris_zamani"] = giris, ["cikis_zamani"] = cikis,
                ["giris_enlem"] = 40.1953m, ["giris_boylam"] = 29.2265m, ["durum"] = "tamamlandi"
            }, kalemler: new[]
            {
                new Kayit { ["kontrol_maddesi"] = "Tehlikeli atık geçici depolama alanı etiketlemesi", ["kategori"] = "atik",
                            ["sonuc"] = "uygun_degil", ["aciklama"] = "Varil etiketleri eksik" },
                new Kayit { ["kontrol_maddesi"] = "Atıksu arıtma tesisi işletme defteri", ["kategori"] = "atiksu", ["sonuc"] = "uygun" }
            }, kaydet: S);
            var z = app.Bul("ziyaret", zid);
            // sure_dk must be worked out from the entry and exit times: 2 h 30 min is 150.
            app.Dogrula(z.Tam("sure_dk") == 150, "Süre 150 dk olmalı: " + z.Metin("sure_dk"));
            // The distance must be under 50 m and marked as acceptable.
            app.Dogrula(z.Tam("konum_uygun") == 1 && z.Tam("tesise_uzaklik_m") < 50,
                "Konum tesise ~28 m, uygun olmalı: " + z.Metin("tesise_uzaklik_m"));
            // A completed visit with a good location and enough time keeps its status and does not
            // go to approval.
            app.Dogrula(z.Metin("durum") == "tamamlandi", "Konumlu ve süresi uygun ziyaret onaya düşmemeli");

            // Only the item marked "uygun_degil" should create a record. The "uygun" item must
            // not.
            var sat = app.Listele("uygunsuzluk", new Kosul { ["ziyaret_id"] = zid });
            app.Dogrula(sat.Count == 1 && sat[0].Metin("kaynak") == "saha_ziyareti",
                "\"Uygun değil\" madde için tek uygunsuzluk açılmalı");
            // First throws if no failing item comes back, so the back-link check always has a row
            // to read.
            var kontrol = app.Kalemler("ziyaret", zid).First(k => k.Metin("sonuc") == "uygun_degil");
            // sat.Count > 0 keeps sat[0] from raising an index exception when the count check
            // above has failed.
            app.Dogrula(sat.Count > 0 && kontrol.Tam("uygunsuzluk_id") == sat[0].Id,
                "Kontrol maddesi açılan uygunsuzluğa bağlanmalı");

            // Tesisten uzak konumda gerekçesiz ziyaret tamamlanamaz.
            string? h = HataBekle(() => app.Kaydet("ziyaret", new Kayit
            {
                ["tesis_id"] = tid, ["ziyaret_turu"] = "rutin",
                ["giris_zamani"] = giris, ["cikis_zamani"] = cikis,
                ["giris_enlem"] = 40.2600m, ["giris_boylam"] = 29.1000m, ["durum"] = "tamamlandi"
            }, kalemler: Array.Empty<Kayit>(), kaydet: S));
            // The distant point is several kilometres from the facility. Without a reason the
            // error text must mention "gerekçe".
            app.Dogrula(h != null && h.Contains("gerekçe", StringComparison.Ordinal),
                "Tesisten uzak konumda gerekçesiz ziyaret tamamlanamamalı");

            // 15 dakikadan kısa ziyaret koordinatör onayına düşer.
            long zid2 = app.Kaydet("ziyaret", new Kayit
            {
                ["tesis_id"] = tid, ["ziyaret_turu"] = "rutin",
                ["giris_zamani"] = giris, ["cikis_zamani"] = dun + " 09:08:00",
                ["giris_enlem"] = 40.1952m, ["giris_boylam"] = 29.2264m, ["durum"] = "tamamlandi"
            }, kalemler: Array.Empty<Kayit>(), kaydet: S);
            // 09:00 to 09:08 is 8 minutes, under 15, so a save asking for "tamamlandi" must come
            // back as "onay_bekliyor".
            app.Dogrula(app.Bul("ziyaret", zid2).Metin("durum") == "onay_bekliyor",
                "15 dakikadan kısa ziyaret koordinatör onayına düşmeli");
        });

        // ------------------------------------------------------------------
        d.Test("Faaliyet raporu EÇBS'ye yüklenince kilitlenir ve dönem terminini kapatır", app =>
        {
            long tid = TestTesis(app);
            // Last month is used so that its report deadline is open and already reachable.
            string donem = Ct.DonemEkle(Ct.BuAy(), -1);
            var sablon = Ct.SablonKod(app, "CYH-AFR");
            // ilkDonem starts the plan at last month, so that month's deadline exists for the
            // lookup below.
            Ct.PlanUret(app, tid, new[] { sablon.Id }, ilkDonem: donem);
            // FirstOrDefault may give null, which the checks below handle instead of throwing.
            var termin = app.Listele("termin", new Kosul { ["tesis_id"] = tid, ["sablon_id"] = sablon.Id, ["donem"] = donem })
                .FirstOrDefault();
            app.Dogrula(termin is not null && termin.Metin("durum") == "acik", "Geçen ayın faaliyet raporu termini açık olmalı");

            // The report is created with only the facility, the first day of the month and a
            // status. The remaining fields are checked as filled in on save.
            long rid = app.Kaydet("faaliyet_raporu", new Kayit
            {
                ["tesis_id"] = tid, ["donem_ayi"] = donem + "-01", ["durum"] = "hazir"
            }, kaydet: S);
            var r = app.Bul("faaliyet_raporu", rid);
            // The upload deadline is the 15th of the month after the report period, and a report
            // that is only ready is not locked.
            app.Dogrula(r.Metin("son_yukleme_tarihi") == Ct.DonemEkle(donem, 1) + "-15" && r.Tam("kilitli") == 0,
                "Son yükleme günü izleyen ayın 15'i olmalı, rapor kilitsiz");
            // The number must carry the "FAR-" prefix and the summary must not be empty.
            app.Dogrula(r.Metin("rapor_no").StartsWith("FAR-", StringComparison.Ordinal)
                        && r.Metin("yapilan_calismalar").Length > 0,
                "Rapor no ve dönem özeti kendiliğinden dolmalı");

            // Aynı tesis ve dönem için ikinci rapor açılamaz.
            string? h2 = HataBekle(() => app.Kaydet("faaliyet_raporu", new Kayit
            {
                ["tesis_id"] = tid, ["donem_ayi"] = donem + "-10", ["durum"] = "taslak"
            }, kaydet: S));
            // A different day in the same month is still rejected, so uniqueness is per month, not
            // per exact date.
            app.Dogrula(h2 is not null, "Aynı tesis ve dönem için ikinci rapor açılamamalı");

            // Rapor son yükleme gününü geçmeden yüklenir; onay no kanıt olarak terminde durur.
            string sonGun = r.Metin("son_yukleme_tarihi");
            // Uses today if it is not past the deadline, otherwise the deadline itself. This keeps
            // zamaninda_mi at 1 whenever the test runs.
            string yukleme = string.CompareOrdinal(Ct.Bugun(), sonGun) <= 0 ? Ct.Bugun() : sonGun;
            app.Kaydet("faaliyet_raporu", new Kayit
            {
                ["durum"] = "ecbs_yuklendi", ["ecbs_yukleme_tarihi"] = yukleme, ["ecbs_onay_no"] = "EÇBS-AFR-77881"
            }, rid, kaydet: S);
            // Reloaded because locking and the on-time flag are set during the upload save.
            r = app.Bul("faaliyet_raporu", rid);
            app.Dogrula(r.Tam("kilitli") == 1 && r.Tam("zamaninda_mi") == 1, "Yüklenen rapor kilitli ve zamanında olmalı");
            // Guards against the deadline lookup having failed, so the check reports instead of
            // throwing.
            var kapanan = termin is not null ? app.Bul("termin", termin.Id) : null;
            // The deadline must be closed with the report's approval number and refer back to it
            // as "faaliyet_raporu:" plus the report Id.
            app.Dogrula(kapanan is not null && kapanan.Metin("durum") == "tamamlandi"
                        && kapanan.Metin("ecbs_onay_no") == "EÇBS-AFR-77881"
                        && kapanan.Metin("kaynak_kayit") == "faaliyet_raporu:" + rid.ToString(Inv),
                "Dönem termini EÇBS onay no ile kapanmalı");

            // A single field edit with no reason must be refused once locked.
            string? degisiklik = HataBekle(() => app.Kaydet("faaliyet_raporu",
                new Kayit { ["oneriler"] = "Sonradan değişiklik" }, rid, kaydet: S));
            app.Dogrula(degisiklik is not null, "Kilitli rapor gerekçesiz değiştirilememeli");
            // Deletion of the locked report must also be refused.
            string? silme = HataBekle(() => app.Sil("faaliyet_raporu", rid));
            app.Dogrula(silme is not null, "Kilitli rapor silinememeli");
        });

        // ------------------------------------------------------------------
        d.Test("Toplu tahakkuk kısmi ay hesaplar, mükerrer tahakkuku engeller; tahsilat FIFO dağılır", app =>
        {
            long tid = TestTesis(app);
            var tesis = app.Bul("tesis", tid);
            long firma = tesis.Tam("musteri_firma_id");
            string ym = Ct.BuAy();
            // The contract starts on the 16th of this month, so this month is only partly covered.
            long sid = app.Kaydet("hizmet_sozlesme", new Kayit
            {
                ["tesis_id"] = tid, ["baslangic_tarihi"] = ym + "-16",
                ["bitis_tarihi"] = Ct.GunEkle(ym + "-15", 365),
                ["aylik_ucret"] = 3100, ["kdv_orani"] = 20, ["aylik_ziyaret_sayisi"] = 2,
                ["aylik_asgari_saat"] = 6, ["durum"] = "aktif"
            }, kaydet: S);

            int ayGun = Ct.AyGunSayisi(ym);
            // Expected partial amount. For a 31-day month: 3100 × 16 / 31 = 1600. For a 30-day
            // month: 3100 × 15 / 30 = 1550.
            decimal bekTutar = Ct.Yuvarla(3100m * (ayGun - 15) / ayGun, 2);

            // Exactly one accrual is expected for this one contract.
            app.Dogrula(Ct.TahakkukOlustur(app, ym, new[] { sid }) == 1, "Bir tahakkuk oluşmalı");
            var t = app.Listele("tahakkuk", new Kosul { ["musteri_firma_id"] = firma });
            app.Dogrula(t.Count == 1, "Firma için tek tahakkuk olmalı");
            // [0] reads the first line of the accrual, which must hold the prorated price.
            var kalem = app.Kalemler("tahakkuk", t[0].Id)[0];
            app.Dogrula(Math.Abs(kalem.Ondalik("birim_fiyat") - bekTutar) < 0.01m,
                "Kısmi ay tutarı " + bekTutar.ToString(Inv) + " olmalı, bulunan: " + kalem.Metin("birim_fiyat"));
            // With 20% VAT, 1600 becomes 1920. The wider 0.02 tolerance allows for rounding on
            // both lines.
            app.Dogrula(Math.Abs(t[0].Ondalik("genel_toplam") - Ct.Yuvarla(bekTutar * 1.2m, 2)) < 0.02m,
                "Genel toplam KDV dahil olmalı: " + t[0].Metin("genel_toplam"));
            // Repeating the same month for the same contract must create nothing.
            app.Dogrula(Ct.TahakkukOlustur(app, ym, new[] { sid }) == 0,
                "Aynı dönem ikinci kez tahakkuk edilmemeli");
            // A hand-made accrual with a monthly line for the same contract and month must be
            // rejected too, not just the bulk path.
            string? h = HataBekle(() => app.Kaydet("tahakkuk", new Kayit
            {
                ["musteri_firma_id"] = firma, ["donem_ayi"] = ym + "-01", ["tahakkuk_tarihi"] = Ct.Bugun(), ["durum"] = "taslak"
            }, kalemler: new[]
            {
                new Kayit { ["hizmet_sozlesme_id"] = sid, ["tesis_id"] = tid, ["hizmet_turu"] = "aylik_hizmet",
                            ["aciklama"] = "Elle mükerrer", ["miktar"] = 1, ["birim_fiyat"] = 3100, ["kdv_orani"] = 20 }
            }, kaydet: S));
            app.Dogrula(h is not null, "Elle mükerrer aylık hizmet kalemi engellenmeli");

            // Tahsilat FIFO dağılır; bakiye tahakkuktan tahsilatın düşülmesiyle bulunur.
            app.Kaydet("tahakkuk", new Kayit { ["durum"] = "kesildi" }, t[0].Id, kaydet: S);
            // The accrual was set to "kesildi" just before. This payment names only the firm, so
            // it must be applied to that open accrual.
            app.Kaydet("tahsilat", new Kayit
            {
                ["musteri_firma_id"] = firma, ["tarih"] = Ct.Bugun(), ["tutar"] = 1000, ["odeme_sekli"] = "havale_eft"
            }, kaydet: S);
            // Reloaded to see odenen and the status set by the payment.
            t[0] = app.Bul("tahakkuk", t[0].Id);
            // 1000 is less than the total, so the status must be partly paid and exactly 1000
            // recorded as paid.
            app.Dogrula(t[0].Metin("durum") == "kismi_odendi" && Math.Abs(t[0].Ondalik("odenen") - 1000m) < 0.01m,
                "Bağsız tahsilat açık tahakkuka dağıtılmalı (kısmi ödendi)");
            // The firm is new, so its balance holds only this accrual and this payment. For
            // example 1920 − 1000 = 920.
            app.Dogrula(Math.Abs(Ct.FirmaBakiye(app, firma) - (t[0].Ondalik("genel_toplam") - 1000m)) < 0.01m,
                "Cari bakiye = tahakkuk − tahsilat olmalı");
        });

        // ------------------------------------------------------------------
        d.Test("Koşul dili ayrıştırma hatası şablonu işaretler, öneriye girmez", app =>
        {
            // The code is saved in lower case, and the condition refers to a field that does not
            // exist.
            long sid = app.Kaydet("yukumluluk_sablon", new Kayit
            {
                ["kod"] = "tst-kosul", ["ad"] = "Hatalı koşullu test şablonu", ["kategori"] = "diger",
                ["periyot_tipi"] = "yillik", ["uygulama_kosulu"] = "olmayan_alan = 1", ["aktif"] = 1
            }, kaydet: S);
            var s = app.Bul("yukumluluk_sablon", sid);
            // The stored code must come back upper-cased.
            app.Dogrula(s.Metin("kod") == "TST-KOSUL", "Kod büyük harfe çevrilmeli: " + s.Metin("kod"));
            // A bad condition does not block the save. The parse error is stored in kosul_hatasi
            // instead.
            app.Dogrula(s.Metin("kosul_hatasi").Contains("alanı yok", StringComparison.Ordinal),
                "Koşul hatası yazılmalı: " + s.Metin("kosul_hatasi"));
            // With no month or day given, a yearly template defaults to 31 December.
            app.Dogrula(s.Tam("yil_ay") == 12 && s.Tam("yil_gun") == 31, "Yıllık şablonda varsayılan 31.12 olmalı");

            long tid = TestTesis(app);
            var o = Ct.OnerileriBul(app, app.Bul("tesis", tid));
            // The template must be listed as not applicable with Gecerli false, which sets it
            // apart from templates whose condition simply evaluates to false.
            app.Dogrula(o.Uygulanmaz.Any(x => x.Sablon.Id == sid && !x.Gecerli),
                "Hatalı koşullu şablon uygulanmaz (geçersiz) grubunda olmalı");

            // Test sonrası temizlik: diğer testlerin öneri sayısını şaşırtmasın.
            app.Kaydet("yukumluluk_sablon", new Kayit { ["aktif"] = 0 }, sid, kaydet: S);
        });

        // ------------------------------------------------------------------
        d.Test("Tehlikeli atık çıkışı UATF ister; geçici depolama FIFO hesaplanır", app =>
        {
            // Only the hazardous-waste flag is changed, so exits need a UATF.
            long tid = TestTesis(app, new Kayit { ["tehlikeli_atik_uretir"] = 1 });
            // An exit with no uatf_no must be rejected with "UATF" in the text.
            string? h = HataBekle(() => app.Kaydet("atik_hareket", new Kayit
            {
                ["tesis_id"] = tid, ["tarih"] = Ct.Bugun(), ["hareket_turu"] = "cikis",
                ["atik_kodu"] = "15-01-10", ["miktar"] = 50, ["birim"] = "kg"
            }, kaydet: S));
            app.Dogrula(h != null && h.Contains("UATF", StringComparison.Ordinal),
                "Tehlikeli çıkış UATF'siz kaydedilmemeli");

            // 0.2 ton is counted as 200 kg, so mixed units are converted before the FIFO totals.
            app.Kaydet("atik_hareket", new Kayit
            {
                ["tesis_id"] = tid, ["tarih"] = Ct.GunEkle(Ct.Bugun(), -100), ["hareket_turu"] = "uretim",
                ["atik_kodu"] = "15-01-10", ["miktar"] = 0.2m, ["birim"] = "ton"
            }, kaydet: S); // 200 kg, en eski
            app.Kaydet("atik_hareket", new Kayit
            {
                ["tesis_id"] = tid, ["tarih"] = Ct.GunEkle(Ct.Bugun(), -50), ["hareket_turu"] = "uretim",
                ["atik_kodu"] = "15-01-10", ["miktar"] = 150, ["birim"] = "kg"
            }, kaydet: S);
            // The 200 kg exit uses up the oldest 200 kg batch in full.
            app.Kaydet("atik_hareket", new Kayit
            {
                ["tesis_id"] = tid, ["tarih"] = Ct.GunEkle(Ct.Bugun(), -10), ["hareket_turu"] = "cikis",
                ["atik_kodu"] = "15-01-10", ["miktar"] = 200, ["birim"] = "kg",
                ["uatf_no"] = "UATF-T-1", ["alici_tesis"] = "Test Lisanslı"
            }, kaydet: S);
            // Storage is listed per waste code. A single code was used, so one row is expected.
            var dep = Ct.Depolama(app, tid);
            // 200 + 150 − 200 leaves 150 kg, and the oldest remaining entry is now the −50 day
            // batch.
            app.Dogrula(dep.Count == 1 && dep[0].KalanKg == 150m && dep[0].EnEski == Ct.GunEkle(Ct.Bugun(), -50),
                "FIFO: ilk 200 kg çıkmış, kalan 150 kg ve en eski giriş −50 gün olmalı");
            // With a 180-day limit, the −50 day entry leaves 180 − 50 = 130 days.
            app.Dogrula(dep.Count == 1 && dep[0].KalanGun == 130, "Kalan gün 180 − 50 = 130 olmalı");

            // Aynı UATF no + atık kodu tekrar kabul edilmez.
            string? dup = HataBekle(() => app.Kaydet("atik_hareket", new Kayit
            {
                ["tesis_id"] = tid, ["tarih"] = Ct.Bugun(), ["hareket_turu"] = "cikis",
                ["atik_kodu"] = "15-01-10", ["miktar"] = 10, ["birim"] = "kg",
                ["uatf_no"] = "UATF-T-1", ["alici_tesis"] = "Test Lisanslı"
            }, kaydet: S));
            // The second exit has a different amount and date but reuses UATF-T-1 with the same
            // waste code, and it must be refused.
            app.Dogrula(dup != null, "Aynı UATF + atık kodu ikinci kez girilememeli");
        });

        // ------------------------------------------------------------------
        d.Test("Görevli kapasitesi aşımı yönetici onayı ister", app =>
        {
            // A capacity of 2 points is enough for one Ek-1 facility only.
            long pid = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Görevli Kapasite", ["unvan_meslek"] = "cevre_muhendisi",
                ["azami_kapasite_puani"] = 2, ["aktif"] = 1
            }, kaydet: S);
            // The first facility uses the person's full 2 points.
            TestTesis(app, new Kayit { ["cil_kapsam"] = "ek1", ["sorumlu_gorevli_id"] = pid }); // Ek-1 = 2 puan

            // A second, Ek-2 facility would bring the total to 3. The error comes from the
            // facility save inside TestTesis.
            string? h = HataBekle(() => TestTesis(app, new Kayit
            {
                ["cil_kapsam"] = "ek2", ["sorumlu_gorevli_id"] = pid // 2 + Ek-2 1 = 3 > 2
            }));
            app.Dogrula(h != null && h.Contains("kapasite aşılıyor", StringComparison.Ordinal),
                "Kapasite aşan atama engellenmeli: " + h);

            // The same assignment with kapasite_onay set is accepted.
            long tid = TestTesis(app, new Kayit { ["cil_kapsam"] = "ek2", ["sorumlu_gorevli_id"] = pid, ["kapasite_onay"] = 1 });
            // The approval flag must not stay stored, so each new overload needs a fresh approval.
            app.Dogrula(app.Bul("tesis", tid).Tam("kapasite_onay") == 0, "Onay kutusu kayıttan sonra sıfırlanmalı");
            // The rejected attempt is not counted: 2 from Ek-1 plus 1 from the approved Ek-2 gives
            // 3.
            app.Dogrula(Ct.Kapasite(app, pid) == 3m, "Kullanılan kapasite 2 + 1 = 3 olmalı");
        });
    }
}
