/*
 * Builds five report pages: deadline compliance per facility, a twelve-month grid of monthly
 * report uploads, staff workload, a draft yearly waste declaration and per-facility profitability.
 * Each page method reads its filters from the page context, runs SQL with positional ? arguments,
 * totals the rows in dictionaries or arrays keyed by facility or period, and returns a vertical
 * stack of cards, stat tiles and tables. Filter controls call Git, which replaces the context
 * parameters and refreshes, so the page method runs again with the new values. Dates and periods
 * are compared with ordinal string comparison, which needs the yyyy-MM-dd and yyyy-MM text forms
 * used throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>Rapor sayfaları.</summary>
public static class CtRaporlar
{
    /// <summary>
    /// All numbers and dates are printed with the invariant culture, so the current thread culture
    /// has no effect on the output.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    internal static string TekHane(decimal x) => Tr.SayiBicim(x, 1);
    /// <summary>
    /// The value from Ct.Yuvarla is printed with exactly two decimals, and the dot is then swapped
    /// for a comma. For example, a rounded 3.5 prints as "3,50".
    /// </summary>
    internal static string IkiHane(decimal x) => Ct.Yuvarla(x, 2).ToString("0.00", Inv).Replace('.', ',');
    /// <summary>
    /// A missing id reads as zero, so a facility with no rows in one of the source dictionaries
    /// adds nothing to the sums.
    /// </summary>
    internal static decimal Al(Dictionary<long, decimal> s, long id) => s.TryGetValue(id, out var v) ? v : 0m;

    /// <summary>Sayfayı yeni parametrelerle yeniler; k ve s korunur.</summary>
    internal static void Git(SayfaBaglami b, params (string k, object? v)[] parametreler)
    {
        // k and s are read before Clear, which would otherwise drop them. Every other parameter is
        // discarded, so a caller must pass each filter it wants to keep, as the year and facility
        // handlers in AtikBeyan do.
        var k = b.Al("k");
        var s = b.Al("s");
        b.Parametreler.Clear();
        if (k is not null) b.Parametreler["k"] = k;
        if (s is not null) b.Parametreler["s"] = s;
        foreach (var (anahtar, deger) in parametreler)
        {
            // A null value, or one that converts to empty text, is not stored. Passing ("tesis",
            // null) therefore removes that filter instead of leaving an empty key.
            var metin = deger is null ? "" : Cevir.Metin(deger);
            if (metin.Length > 0) b.Parametreler[anahtar] = metin;
        }
        b.Yenile();
    }

    /// <summary>Dönem seçimi: son 24 ay - gelecek 3 ay (ad+kod).</summary>
    internal static SecimAlani DonemSecimi(string secili, int geri = 24, int ileri = 3)
    {
        var bu = Ct.BuAy();
        var liste = new List<SecimOgesi>();
        // The loop counts down from ileri to -geri, so the newest period comes first. With the
        // defaults this gives 3 future months, the current month and 24 past months, which is 28
        // entries.
        for (int i = ileri; i >= -geri; i--) { var d = Ct.DonemEkle(bu, i); liste.Add(new SecimOgesi(d, Ct.DonemAdi(d))); }
        // A selected period outside the window is inserted at the top, so the box can still show
        // it as selected.
        if (liste.All(a => a.Deger != secili)) liste.Insert(0, new SecimOgesi(secili, Ct.DonemAdi(secili)));
        var secim = Ui.Secim(null, liste, secili);
        secim.Width = 170;
        return secim;
    }

    static TextBlock Not(string metin) => Ui.Ipucu(metin);

    /// <summary>
    /// Zero or negative counts show as a plain "0". Only positive counts get the coloured badge.
    /// </summary>
    static UIElement Sayi(long n, string renk) => n <= 0 ? Ui.Yazi("0") : Ui.Rozet(n.ToString(Inv), renk);

    // ── Termin uyumu ─────────────────────────────────────────

    public static object TerminUyum(Uygulama app, SayfaBaglami b)
    {
        // An empty or unparseable start falls back to January 1 of the current year, and an empty
        // or unparseable end falls back to today.
        var bas = Alan.TarihCoz(Ct.Metin(b.Al("bas"))) ?? Saat.Bugun.Year.ToString("0000", Inv) + "-01-01";
        var bit = Alan.TarihCoz(Ct.Metin(b.Al("bit"))) ?? Ct.Bugun();
        var bugun = Ct.Bugun();
        // A null access list means no restriction. Otherwise the query is limited to the facility
        // ids the user can reach.
        var erisim = Ct.ErisimTesisler(app);
        // Only deadlines that have a facility, are open or completed, and fall due inside the
        // range are counted. Any other status is left out.
        var sql = "SELECT `tesis_id`, `durum`, `son_tarih`, `tamamlanma_tarihi` " +
                  "FROM `termin` WHERE `tesis_id` IS NOT NULL AND `son_tarih` >= ? AND `son_tarih` <= ? " +
                  "AND `durum` IN ('acik','tamamlandi')" +
                  (erisim is not null ? " AND `tesis_id` IN (" + Ct.In(erisim) + ")" : "");
        // Slots of each per-facility array: 0 is the total, 1 on time, 2 completed late, 3 open
        // and overdue, 4 open and not yet due, 5 the summed days late. sira keeps facilities in
        // the order they were first seen.
        var stat = new Dictionary<long, long[]>();
        var sira = new List<long>();
        foreach (var t in app.Db.Satirlar(sql, bas, bit))
        {
            var tid = t.Tam("tesis_id");
            if (!stat.TryGetValue(tid, out var s)) { stat[tid] = s = new long[6]; sira.Add(tid); }
            s[0]++;
            var son = t.Metin("son_tarih");
            var tam = t.Metin("tamamlanma_tarihi");
            // An open deadline whose due date is before today counts as overdue and adds the days
            // from its due date to today. An open deadline that is not yet due counts as pending.
            if (t.Metin("durum") == "tamamlandi")
            {
                // A completed deadline is late only when it has a completion date that sorts after
                // the due date. A blank completion date counts as on time. For example, due on day
                // 10 and done on day 12 counts as late and adds Ct.GunFarki of the two dates.
                if (tam.Length > 0 && string.CompareOrdinal(tam, son) > 0) { s[2]++; s[5] += Ct.GunFarki(son, tam); }
                else s[1]++;
            }
            else if (string.CompareOrdinal(son, bugun) < 0) { s[3]++; s[5] += Ct.GunFarki(son, bugun); }
            else s[4]++;
        }
        var toplam = new long[5];
        var satirlar = new List<(decimal oran, long id, object[] satir)>();
        foreach (var tid in sira)
        {
            var s = stat[tid];
            // Pending deadlines are left out of the denominator because they are not yet due. With
            // 6 on time, 1 late and 1 overdue, the rate is 6/8, which gives 75 and a yellow badge
            // (at least 70 but below 90). With nothing due, the rate is 100.
            var vadesi = s[1] + s[2] + s[3];
            var oran = vadesi > 0 ? Ct.Yuvarla((decimal)s[1] / vadesi * 100, 0) : 100m;
            // Only slots 0–4 are totalled. The late-day sum in slot 5 is used only for the
            // per-facility average in the last cell: 9 days over 3 late or overdue items gives 3.
            for (int i = 0; i < 5; i++) toplam[i] += s[i];
            satirlar.Add((oran, tid, new object[]
            {
                Ui.Baglanti(app.GorunumAdi("tesis", tid), () => Gezgin.Ac("tesis", tid)), s[0].ToString(Inv),
                s[1].ToString(Inv), s[2].ToString(Inv), Sayi(s[3], "kirmizi"), s[4].ToString(Inv),
                Ui.Rozet("%" + Tr.SayiKisa(oran, 4), oran >= 90 ? "yesil" : oran >= 70 ? "sari" : "kirmizi"),
                (s[2] + s[3]) > 0 ? Tr.SayiKisa(Ct.Yuvarla((decimal)s[5] / (s[2] + s[3]), 1), 4) : "0",
            }));
        }
        // The lowest rate is listed first. OrderBy is stable, so equal rates keep their first-seen
        // order. The row click handler indexes this same sorted list, so row i opens the matching
        // facility.
        satirlar = satirlar.OrderBy(s => s.oran).ToList();
        var toplamVade = toplam[1] + toplam[2] + toplam[3];
        var basGirdi = Ui.Tarih(null, Cevir.Tarih(bas));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, Cevir.Tarih(bit));
        bitGirdi.Width = 150;
        var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // An empty date box keeps the value currently in use. If the end is before the start,
            // the two are swapped before navigating.
            var a = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            var z = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            if (string.CompareOrdinal(z, a) < 0) (a, z) = (z, a);
            Git(b, ("bas", a), ("bit", z));
        });
        var filtreKart = Ui.Kart(CtArayuz.Cubuk(CtArayuz.Etiket("Son tarih aralığı"), basGirdi, Ui.Yazi("–", true), bitGirdi, goster));
        // The overall rate is computed from the summed counts, not by averaging the per-facility
        // rates.
        var ozet = Ui.DengeliIzgara(new UIElement[]
        {
            Ui.Istatistik("Termin", toplam[0].ToString(Inv), "takvim", "mavi"),
            Ui.Istatistik("Zamanında", toplam[1].ToString(Inv), "onay", "yesil"),
            Ui.Istatistik("Geç / geciken", (toplam[2] + toplam[3]).ToString(Inv), "uyari", "kirmizi"),
            Ui.Istatistik("Zamanında oranı", "%" + Tr.SayiKisa(toplamVade > 0 ? Ct.Yuvarla((decimal)toplam[1] / toplamVade * 100, 0) : 100m, 4), "yuzde", "turkuaz"),
        }, 4);
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Tesis", hucredeYatayKaydirma: false, genislik: "3*"),
                new TabloSutunu("Termin"), new TabloSutunu("Zamanında"), new TabloSutunu("Geç"),
                new TabloSutunu("Geciken"), new TabloSutunu("Bekleyen"), new TabloSutunu("Oran"),
                new TabloSutunu("Ort. gecikme (gün)"),
            },
            satirlar.Select(s => s.satir), satir: i => Gezgin.Ac("tesis", satirlar[i].id),
            bos: "Bu aralıkta termin yok.");
        return Ui.Dikey(16,
            filtreKart,
            ozet,
            Ui.Kart(Ui.GenisTablo(tablo, 820)));
    }

    // ── Aylık bildirim izleme ────────────────────────────────

    public static object EcbsMatris(Uygulama app, SayfaBaglami b)
    {
        // The last column is the previous month, and the twelve periods run oldest first, from
        // eleven months before it up to it.
        var son = Ct.DonemEkle(Ct.BuAy(), -1);
        var donemler = Enumerable.Range(0, 12).Select(i => Ct.DonemEkle(son, -(11 - i))).ToList();
        var tesisler = Ct.AfrTesisler(app);
        var tids = tesisler.Select(t => t.Id).ToList();
        // Reports are keyed by facility and period. If the same key comes back more than once, the
        // last row read wins. The query runs only when there are facility ids to put in the IN
        // list.
        var raporlar = new Dictionary<(long, string), Kayit>();
        if (tids.Count > 0)
            foreach (var r in app.Db.Satirlar(
                "SELECT `tesis_id`, `donem`, `durum`, `zamaninda_mi`, `ecbs_yukleme_tarihi` " +
                "FROM `faaliyet_raporu` WHERE `donem` >= ? AND `donem` <= ? AND `tesis_id` IN (" + Ct.In(tids) + ")",
                donemler[0], son))
                raporlar[(r.Tam("tesis_id"), r.Metin("donem"))] = r;
        // Yüklenmesi beklenen (sözleşmesi başlamamış tesis-dönem hücresi yok).
        var bugun = Ct.Bugun();
        // These per-period counters feed the percentage row at the bottom of the table.
        var zamaninda = donemler.ToDictionary(a => a, _ => 0);
        var beklenen = donemler.ToDictionary(a => a, _ => 0);
        var satirlar = new List<object[]>();
        foreach (var t in tesisler)
        {
            // This is the earliest start date among the facility's contracts that are not
            // terminated. It is empty when there is none, and then every month counts as expected.
            var baslangic = app.Db.DegerMetin(
                "SELECT MIN(`baslangic_tarihi`) FROM `hizmet_sozlesme` WHERE `tesis_id` = ? AND `durum` <> 'feshedildi'", t.Id) ?? "";
            var satir = new List<object?> { Ui.Baglanti(t.Metin("tesis_adi"), () => Gezgin.Sayfa("yasal-takvim", new { tesis = t.Id })) };
            foreach (var d in donemler)
            {
                raporlar.TryGetValue((t.Id, d), out var r);
                // A month whose last day is before the contract start shows a dot and is not
                // counted as expected. A contract that starts mid-month still makes that month
                // expected, because the month end comes after the start.
                if (baslangic.Length > 0 && string.CompareOrdinal(Ct.AySon(d), baslangic) < 0) { satir.Add(Ui.Yazi("·", true)); continue; }
                beklenen[d]++;
                // gecmis is true once the period's upload deadline is before today. It picks the
                // red or the neutral badge for reports that are not yet uploaded.
                var sonTarih = Ct.SonYukleme(d);
                var gecmis = string.CompareOrdinal(sonTarih, bugun) < 0;
                // An uploaded report shows a tick and counts toward the percentage only when
                // zamaninda_mi is true. Otherwise it shows an orange "Geç". A report that exists
                // but is not uploaded shows "!" past the deadline and "…" before it. With no
                // report, the cell shows ✗ or —.
                if (r is not null && r.Metin("durum") == "ecbs_yuklendi")
                {
                    if (r.Bool("zamaninda_mi")) zamaninda[d]++;
                    satir.Add(Ui.Rozet(r.Bool("zamaninda_mi") ? "✓" : "Geç", r.Bool("zamaninda_mi") ? "yesil" : "turuncu"));
                }
                else if (r is not null)
                {
                    satir.Add(Ui.Rozet(gecmis ? "!" : "…", gecmis ? "kirmizi" : "sari"));
                }
                else satir.Add(gecmis ? Ui.Rozet("✗", "kirmizi") : Ui.Rozet("—", "gri"));
            }
            satirlar.Add(satir.ToArray());
        }
        var sutunlar = new List<TabloSutunu> { new("Tesis", false, "*", 220) };
        sutunlar.AddRange(donemler.Select(a => new TabloSutunu(Ct.KisaAy(a))));
        var zamanindaSatiri = new List<object?> { Ui.Kalin("Zamanında") };
        // The footer percentage is on-time uploads divided by expected cells. For example, 8 of 10
        // gives %80. A month with nothing expected shows "—".
        zamanindaSatiri.AddRange(donemler.Select(a =>
            beklenen[a] <= 0 ? "—" : "%" + Ct.Yuvarla((decimal)zamaninda[a] / beklenen[a] * 100, 0).ToString("0", Inv)));
        var tablo = Ui.Tablo(sutunlar, satirlar, son: zamanindaSatiri, bos: "Ek-1/Ek-2 kapsamında tesis yok.");
        return Ui.Dikey(16,
            Ui.Uyari("✓ zamanında yüklendi · Geç: 15'inden sonra yüklendi · … hazırlanıyor · ! süresi geçti, yüklenmedi · ✗ rapor yok ve süre geçti · — süresi gelmedi · nokta: sözleşme öncesi"),
            Ui.Kart(Ui.GenisTablo(tablo, 1020)));
    }

    // ── Görev yükü dengesi ───────────────────────────────────

    public static object GorevliYuk(Uygulama app, SayfaBaglami b)
    {
        var ay = Ct.BuAy();
        var geriAy = Ct.DonemEkle(ay, -1);
        var satirlar = new List<object?[]>();
        var kimlikler = new List<long>();
        foreach (var k in app.Listele("personel", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC"))
        {
            var pid = k.Id;
            var tesisler = app.Listele("tesis", new Kosul { ["sorumlu_gorevli_id"] = pid, ["aktif"] = 1 });
            if (tesisler.Count == 0 && k.Ondalik("azami_kapasite_puani") <= 0) continue;
            var kapasite = Ct.Kapasite(app, pid);
            var azami = k.Ondalik("azami_kapasite_puani");
            // This month's count and minutes run from midnight on the first day of the month, with
            // no upper bound.
            var buAyZiyaret = app.Db.Satir(
                "SELECT COUNT(*) AS `n`, COALESCE(SUM(`sure_dk`),0) AS `dk` FROM `ziyaret` " +
                "WHERE `gorevli_id` = ? AND `durum` = 'tamamlandi' AND `giris_zamani` >= ?",
                pid, ay + "-01 00:00:00");
            // Geçen ay aktif sözleşmesi olup aylık asgari saati doldurulmamış tesisler.
            int eksikSaatli = 0;
            // For each facility with a contract active last month, the facility counts as short
            // when last month's visit hours fall more than 0.001 below the contract minimum. For
            // example, 7.9995 hours against a minimum of 8 is not counted.
            foreach (var tk in tesisler)
            {
                var tid = tk.Id;
                var sozlesme = Ct.AktifSozlesme(app, tid, geriAy + "-01", Ct.AySon(geriAy));
                if (sozlesme is null) continue;
                if (Ct.AyZiyaret(app, tid, geriAy).Saat + 0.001m < sozlesme.Ondalik("aylik_asgari_saat")) eksikSaatli++;
            }
            var sqlIn = Ct.In(tesisler.Select(t => t.Id));
            // The date bound has no lower limit, so overdue open deadlines are counted along with
            // those due within 30 days. A deadline matches if the person is responsible for it or
            // it belongs to one of their facilities.
            var termin = app.Db.DegerTam(
                "SELECT COUNT(*) FROM `termin` WHERE `durum` = 'acik' AND `son_tarih` <= ? " +
                "AND (`sorumlu_id` = ? OR `tesis_id` IN (" + sqlIn + "))", Ct.GunEkle(Ct.Bugun(), 30), pid);
            var acikUygunsuzluk = app.Db.DegerTam(
                "SELECT COUNT(*) FROM `uygunsuzluk` WHERE `durum` IN ('acik','musteride','dogrulama_bekliyor') AND `tesis_id` IN (" + sqlIn + ")");
            // Occupancy is capacity over the maximum, times 100. For example, 17 of 20 gives 85,
            // which is yellow. Anything above 100 is red. With no maximum set, occupancy is 0.
            var doluluk = azami > 0 ? Ct.Yuvarla(kapasite / azami * 100, 0) : 0m;
            // kimlikler is filled in step with satirlar, so the row click index maps to the right
            // person.
            kimlikler.Add(pid);
            satirlar.Add(new object?[]
            {
                Ui.Baglanti(k.Metin("ad_soyad"), () => Gezgin.Ac("personel", pid)), tesisler.Count.ToString(Inv),
                Tr.SayiKisa(kapasite, 4) + " / " + Tr.SayiKisa(azami, 4),
                Ui.Rozet("%" + Tr.SayiKisa(doluluk, 4), doluluk > 100 ? "kirmizi" : doluluk >= 85 ? "sari" : "yesil"),
                (buAyZiyaret?.Tam("n") ?? 0).ToString(Inv), Ct.SaatMetin(Ct.SaatHesap(buAyZiyaret?.Ondalik("dk") ?? 0)),
                Sayi(eksikSaatli, "kirmizi"), termin.ToString(Inv), acikUygunsuzluk.ToString(Inv),
            });
        }
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Görevli", hucredeYatayKaydirma: false, genislik: "2*"),
                new TabloSutunu("Tesis"), new TabloSutunu("Kapasite puanı"), new TabloSutunu("Doluluk"),
                new TabloSutunu("Bu ay ziyaret"), new TabloSutunu("Bu ay saat"), new TabloSutunu("Geçen ay eksik saatli tesis"),
                new TabloSutunu("30 gün içinde termin"), new TabloSutunu("Açık uygunsuzluk"),
            },
            satirlar, satir: i => Gezgin.Ac("personel", kimlikler[i]), bos: "Görevli yok.");
        // The note shows the capacity weights from the sector settings, using 2, 1 and 0.5 when a
        // setting is missing.
        var kapAyar = $"Kapasite puanı: Ek-1 tesis {Tr.SayiKisa(app.SektorAyarOndalik("kapasite_ek1", 2), 4)}, " +
                      $"Ek-2 {Tr.SayiKisa(app.SektorAyarOndalik("kapasite_ek2", 1), 4)}, " +
                      $"kapsam dışı {Tr.SayiKisa(app.SektorAyarOndalik("kapasite_diger", 0.5m), 4)} " +
                      $"(firma iç ölçütü; Ayarlar › Program ayarları sekmesinden değiştirilir).";
        return Ui.Dikey(12, Ui.Kart(Ui.GenisTablo(tablo, 1080)), Not(kapAyar));
    }

    // ── Yıllık atık beyanı ───────────────────────────────────

    /// <summary>Bir atık kodunun yıl içindeki hareketleri (kg).</summary>
    public sealed record AtikBeyanKodu(string Kod, decimal Devir, decimal Uretim, decimal Cikis)
    {
        /// <summary>
        /// Falls back to the bare code when the code table has no name for it.
        /// </summary>
        public string Ad => Ct.AtikKodlari.TryGetValue(Kod, out var a) ? a : Kod;
        public bool Tehlikeli => Ct.AtikTehlikeli(Kod);
        /// <summary>
        /// The balance can go negative when carry-over or production records are missing. The page
        /// marks such a balance in red.
        /// </summary>
        public decimal Bakiye => Devir + Uretim - Cikis;
    }

    /// <summary>Bir alıcı tesise yıl içindeki gönderimler.</summary>
    public sealed record AtikBeyanAlici(string Alici, int Gonderim, decimal Kg, List<string> Uatf);

    /// <summary>
    /// Holds the per-code totals and the per-receiver shipments that AtikBeyanHesapla returns to
    /// the page.
    /// </summary>
    public sealed record AtikBeyanOzeti(List<AtikBeyanKodu> Kodlar, List<AtikBeyanAlici> Alicilar);

    /// <summary>Tesisin yıl içindeki atık hareketleri: kod başına devir/üretim/çıkış, alıcı tesise göre gönderimler.</summary>
    public static AtikBeyanOzeti AtikBeyanHesapla(Uygulama app, long tesisId, int yil)
    {
        // The year bounds are text, and tarih is compared against them in SQL.
        var bas = yil.ToString("0000", Inv) + "-01-01";
        var bit = yil.ToString("0000", Inv) + "-12-31";
        // Amounts are read from miktar_kg, which AtikOnce fills with the unit converted to kg.
        var kodlar = app.Db.Satirlar(
            "SELECT `atik_kodu`, `hareket_turu`, COALESCE(SUM(`miktar_kg`),0) AS `kg` FROM `atik_hareket` " +
            "WHERE `tesis_id` = ? AND `tarih` >= ? AND `tarih` <= ? GROUP BY `atik_kodu`, `hareket_turu`", tesisId, bas, bit)
            .GroupBy(r => r.Metin("atik_kodu")).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Adds up the grouped sums for one movement type within the code's group. A type
                // with no rows gives 0, and types other than the three named are ignored.
                decimal Kg(string tur) => g.Where(r => r.Metin("hareket_turu") == tur).Sum(r => r.Ondalik("kg"));
                return new AtikBeyanKodu(g.Key, Kg("devir"), Kg("uretim"), Kg("cikis"));
            }).ToList();
        // Receivers are listed in the order of their first shipment in the year.
        var alicilar = app.Db.Satirlar(
            "SELECT `alici_tesis`, `uatf_no`, `miktar_kg` FROM `atik_hareket` WHERE `tesis_id` = ? AND `hareket_turu` = ? " +
            "AND `tarih` >= ? AND `tarih` <= ? ORDER BY `tarih` ASC, `id` ASC", tesisId, "cikis", bas, bit)
            .GroupBy(r => r.Metin("alici_tesis").Trim())
            .Select(g => new AtikBeyanAlici(g.Key, g.Count(), g.Sum(r => r.Ondalik("miktar_kg")),
                g.Select(r => r.Metin("uatf_no").Trim()).Where(u => u.Length > 0).Distinct().ToList())).ToList();
        // Codes are sorted by ordinal code. Receivers are grouped by trimmed name, so names that
        // differ only by surrounding spaces merge, and all blank names form one group, shown as
        // "(alıcı belirtilmemiş)". UATF numbers are trimmed, blanks are dropped and duplicates are
        // removed.
        return new AtikBeyanOzeti(kodlar, alicilar);
    }

    /// <summary>
    /// Renders the waste declaration draft for one facility and year. Without a valid facility,
    /// only the filter card and an empty-state message are shown, and no waste data is read.
    /// </summary>
    public static object AtikBeyan(Uygulama app, SayfaBaglami b)
    {
        var buYil = Saat.Bugun.Year;
        var yil = (int)Cevir.Tam(b.Al("yil"));
        // ATK-BEYAN declares the previous year, so a missing or implausible year falls back to it.
        if (yil < 2000 || yil > buYil) yil = buYil - 1;
        var secenekler = Ct.TesisSecenekleri(app);
        // The facility arrives as a long from the screen scenario and as text after Git. One that
        // is not among the options (inactive or outside the user's access) counts as not chosen.
        var tesisMetin = Cevir.Bos(b.Al("tesis")) ? "" : Cevir.Tam(b.Al("tesis")).ToString(Inv);
        var tesisId = secenekler.Any(s => s.Key == tesisMetin) ? Cevir.Tam(tesisMetin) : 0L;

        // With no valid facility selected, nothing is preselected and the placeholder text is
        // shown.
        var tesisSecim = Ui.Secim(null, secenekler.Select(s => new SecimOgesi(s.Key, s.Value)), tesisId > 0 ? tesisMetin : null, "Tesis seçin");
        tesisSecim.Width = 280;
        tesisSecim.Degisti += (_, _) =>
        {
            var yeni = tesisSecim.SeciliDeger;
            // Changing the facility keeps the current year, because Git clears every parameter it
            // is not given.
            if (yeni is not null && yeni != tesisMetin) Git(b, ("tesis", yeni), ("yil", yil));
        };
        // The list offers the current year and the five before it. A valid requested year older
        // than that is appended at the end so it can still be shown.
        var yillar = Enumerable.Range(0, 6).Select(i => buYil - i).ToList();
        if (!yillar.Contains(yil)) yillar.Add(yil);
        var yilSecim = Ui.Secim(null, yillar.Select(y => new SecimOgesi(y.ToString(Inv), y.ToString(Inv))), yil.ToString(Inv));
        yilSecim.Width = 110;
        yilSecim.Degisti += (_, _) =>
        {
            var yeni = yilSecim.SeciliDeger;
            // Changing the year keeps the facility only when it is valid. Otherwise null is passed
            // and Git drops the parameter.
            if (yeni is not null && yeni != yil.ToString(Inv)) Git(b, ("tesis", tesisId > 0 ? tesisMetin : null), ("yil", yeni));
        };
        var filtreKart = Ui.Kart(CtArayuz.Cubuk(CtArayuz.Etiket("Tesis"), tesisSecim, CtArayuz.Etiket("Beyan yılı"), yilSecim));
        if (tesisId == 0)
            return Ui.Dikey(16, filtreKart, Ui.Bos("Atık beyanı taslağı için bir tesis seçin.", "yaprak"));

        var o = AtikBeyanHesapla(app, tesisId, yil);
        // Storage data does not depend on the chosen year. It reflects the state as of today.
        var depo = Ct.Depolama(app, tesisId);
        // The totals row sums each column over all codes, so the balance total equals the
        // carry-over plus production minus output totals.
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Atık kodu / adı", hucredeYatayKaydirma: false, genislik: "3*"),
                new TabloSutunu("Devir (kg)", true), new TabloSutunu("Üretim (kg)", true),
                new TabloSutunu("Çıkış (kg)", true), new TabloSutunu("Bakiye (kg)", true),
            },
            o.Kodlar.Select(k => new object?[]
            {
                k.Ad, TekHane(k.Devir), TekHane(k.Uretim), TekHane(k.Cikis),
                k.Bakiye < 0 ? Ui.Rozet(TekHane(k.Bakiye), "kirmizi") : Ui.Kalin(TekHane(k.Bakiye)),
            }),
            son: new object?[]
            {
                Ui.Kalin("Toplam"), Ui.Kalin(TekHane(o.Kodlar.Sum(k => k.Devir))), Ui.Kalin(TekHane(o.Kodlar.Sum(k => k.Uretim))),
                Ui.Kalin(TekHane(o.Kodlar.Sum(k => k.Cikis))), Ui.Kalin(TekHane(o.Kodlar.Sum(k => k.Bakiye))),
            },
            bos: yil.ToString(Inv) + " yılında bu tesiste atık hareketi yok.");
        var aliciTablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Alıcı tesis", hucredeYatayKaydirma: false, genislik: "2*"), new TabloSutunu("Gönderim", true),
                new TabloSutunu("Miktar (kg)", true), new TabloSutunu("UATF no", false, "3*", sar: true),
            },
            o.Alicilar.Select(a => new object?[]
            {
                a.Alici.Length > 0 ? a.Alici : "(alıcı belirtilmemiş)", a.Gonderim.ToString(Inv), TekHane(a.Kg), string.Join(", ", a.Uatf),
            }),
            son: new object?[] { Ui.Kalin("Toplam"), Ui.Kalin(o.Alicilar.Sum(a => a.Gonderim).ToString(Inv)), Ui.Kalin(TekHane(o.Alicilar.Sum(a => a.Kg))), null },
            bos: "Bu yıl gönderim yok.");
        // The remaining-days badge is red when the limit has passed, yellow at 30 days or fewer,
        // and green otherwise.
        var depoTablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Atık kodu / adı", hucredeYatayKaydirma: false, genislik: "3*"), new TabloSutunu("Bekleyen (kg)", true),
                new TabloSutunu("En eski giriş"), new TabloSutunu("Süre sonu"), new TabloSutunu("Kalan gün", true),
            },
            depo.Select(d => new object?[]
            {
                Ct.AtikKodlari.TryGetValue(d.AtikKodu, out var ad) ? ad : d.AtikKodu, TekHane(d.KalanKg), Tr.TarihBicim(d.EnEski),
                Tr.TarihBicim(d.SonGun), Ui.Rozet(d.KalanGun.ToString(Inv), d.KalanGun < 0 ? "kirmizi" : d.KalanGun <= 30 ? "sari" : "yesil"),
            }),
            bos: "Geçici depolamada bekleyen tehlikeli atık yok.");
        return Ui.Dikey(16,
            filtreKart,
            Ui.DengeliIzgara(new UIElement[]
            {
                Ui.Istatistik("Üretim", TekHane(o.Kodlar.Sum(k => k.Uretim)) + " kg", "fabrika", "mavi", "Devir: " + TekHane(o.Kodlar.Sum(k => k.Devir)) + " kg"),
                Ui.Istatistik("Tehlikeli üretim", TekHane(o.Kodlar.Where(k => k.Tehlikeli).Sum(k => k.Uretim)) + " kg", "uyari", "turuncu"),
                Ui.Istatistik("Çıkış", TekHane(o.Kodlar.Sum(k => k.Cikis)) + " kg", "cikis", "yesil", o.Alicilar.Count.ToString(Inv) + " alıcı tesis"),
                Ui.Istatistik("Depoda bekleyen", TekHane(depo.Sum(d => d.KalanKg)) + " kg", "uyari", depo.Any(d => d.KalanGun < 0) ? "kirmizi" : "sari", "Tehlikeli, bugün itibarıyla"),
            }, 4),
            Ui.Kart(Ui.GenisTablo(tablo, 820), app.GorunumAdi("tesis", tesisId) + " — " + yil.ToString(Inv) + " atık hareketleri"),
            Ui.Kart(Ui.GenisTablo(aliciTablo, 760), "Gönderimler (alıcı tesise göre)"),
            Ui.Kart(Ui.GenisTablo(depoTablo, 760), "Geçici depolamada bekleyen tehlikeli atık"),
            Not("Miktarlar kg'dır (ton × 1000; litre ve adet 1:1). Devir: yıl içinde girilen önceki stok kaydı; bakiye = devir + üretim − çıkış. " +
                "* işaretli kodlar tehlikelidir. Negatif bakiye eksik devir ya da üretim kaydına işaret eder. Geçici depolama, yıl seçiminden " +
                "bağımsız olarak bugünkü durumu gösterir (FIFO, süre " + app.SektorAyarTam("tehlikeli_depolama_gun", 180).ToString(Inv) + " gün). " +
                "Taslaktır; beyan EÇBS'de yapılır."));
    }

    // ── Tesis karlılık ───────────────────────────────────────

    public static object Karlilik(Uygulama app, SayfaBaglami b)
    {
        // Margin thresholds in percent: 40 or more is green, at least 15 is yellow, and anything
        // lower is red.
        var yesilMarj = 40;
        var sariMarj = 15;
        var donem = Ct.Metin(b.Al("donem"));
        // A missing or invalid period falls back to the previous month.
        donem = Ct.DonemGecerli(donem) ? donem : Ct.DonemEkle(Ct.BuAy(), -1);
        // Tarih karşılaştırması dizge üzerinden olduğundan,
        // dönemin son gününün tüm saatlerini kapsayacak şekilde 23:59:59'a kadar alınır.
        var basT = donem + "-01 00:00:00";
        var bitT = Ct.AySon(donem) + " 23:59:59";
        // Revenue per facility is the sum of accrual items in the period whose accrual is not
        // cancelled. Items without a facility are excluded.
        var gelir = new Dictionary<long, decimal>();
        foreach (var r in app.Db.Satirlar(
            "SELECT k.`tesis_id`, COALESCE(SUM(k.`tutar`),0) AS `t` FROM `tahakkuk_kalem` k " +
            "JOIN `tahakkuk` t ON t.`id` = k.`tahakkuk_id` WHERE t.`donem` = ? AND t.`durum` <> 'iptal' " +
            "AND k.`tesis_id` IS NOT NULL GROUP BY k.`tesis_id`", donem))
            gelir[r.Tam("tesis_id")] = r.Ondalik("t");
        var iscilik = new Dictionary<long, decimal>();
        var yol = new Dictionary<long, decimal>();
        var saat = new Dictionary<long, decimal>();
        // Labour is minutes times the person's hourly cost divided by 60, and travel is km times
        // the per-km cost. With the LEFT JOIN, a visit with no matching staff row adds zero cost
        // but its minutes still count toward hours.
        foreach (var r in app.Db.Satirlar(
            "SELECT z.`tesis_id`, COALESCE(SUM(COALESCE(z.`sure_dk`,0) * COALESCE(p.`saatlik_maliyet`,0) / 60.0),0) AS `i`, " +
            "COALESCE(SUM(COALESCE(z.`yol_km`,0) * COALESCE(p.`km_maliyeti`,0)),0) AS `y`, " +
            "COALESCE(SUM(z.`sure_dk`),0) AS `dk` FROM `ziyaret` z " +
            "LEFT JOIN `personel` p ON p.`id` = z.`gorevli_id` WHERE z.`durum` = 'tamamlandi' " +
            "AND z.`giris_zamani` >= ? AND z.`giris_zamani` <= ? GROUP BY z.`tesis_id`", basT, bitT))
        {
            var tid = r.Tam("tesis_id");
            iscilik[tid] = r.Ondalik("i");
            yol[tid] = r.Ondalik("y");
            saat[tid] = Ct.SaatHesap(r.Ondalik("dk"));
        }
        // Only measurement costs not passed on to the customer are counted, selected by sample
        // date within the period.
        var analiz = new Dictionary<long, decimal>();
        foreach (var r in app.Db.Satirlar(
            "SELECT `tesis_id`, COALESCE(SUM(`maliyet`),0) AS `m` FROM `olcum_analiz` WHERE `musteriye_yansit` = 0 " +
            "AND `numune_tarihi` >= ? AND `numune_tarihi` <= ? GROUP BY `tesis_id`", donem + "-01", Ct.AySon(donem)))
            analiz[r.Tam("tesis_id")] = r.Ondalik("m");
        var satirlar = new List<(decimal sira, long id, object[] satir)>();
        decimal topGelir = 0, topMaliyet = 0;
        // Only active facilities are listed. Revenue or cost recorded for an inactive facility
        // does not appear in the rows or the totals.
        foreach (var t in app.Listele("tesis", new Kosul { ["aktif"] = 1 }, "tesis_adi ASC"))
        {
            var tid = t.Id;
            var tutar = Al(gelir, tid);
            var maliyet = Al(iscilik, tid) + Al(yol, tid) + Al(analiz, tid);
            // A facility with no revenue and no cost in the period is left out.
            if (tutar <= 0 && maliyet <= 0) continue;
            var kar = tutar - maliyet;
            // For example, revenue 1000 and cost 700 gives a margin of 30.0, which is yellow. With
            // no revenue the margin is null, and the sort key -999 puts those facilities at the
            // top with a "Gelir yok" badge.
            var marj = tutar > 0 ? Ct.Yuvarla(kar / tutar * 100, 1) : (decimal?)null;
            topGelir += tutar; topMaliyet += maliyet;
            satirlar.Add((marj ?? -999m, tid, new object[]
            {
                Ui.Baglanti(t.Metin("tesis_adi"), () => Gezgin.Ac("tesis", tid)),
                Tr.ParaBicim(tutar), Ct.SaatMetin(Al(saat, tid)), Tr.ParaBicim(Al(iscilik, tid)),
                Tr.ParaBicim(Al(yol, tid)), Tr.ParaBicim(Al(analiz, tid)), Ui.Kalin(Tr.ParaBicim(kar)),
                marj is { } mj ? Ui.Rozet("%" + Tr.SayiKisa(mj, 4),
                    mj >= yesilMarj ? "yesil" : mj >= sariMarj ? "sari" : "kirmizi") : Ui.Rozet("Gelir yok", "kirmizi"),
            }));
        }
        // Rows are sorted by ascending margin, and the row click handler indexes this sorted list.
        satirlar = satirlar.OrderBy(s => s.sira).ToList();
        var donemSecim = DonemSecimi(donem);
        donemSecim.Degisti += (_, _) =>
        {
            var yeni = donemSecim.SeciliDeger;
            // Only the period is passed on. Git keeps k and s and drops everything else.
            if (yeni is not null && yeni != donem) Git(b, ("donem", yeni));
        };
        var seciciKart = Ui.Kart(CtArayuz.Cubuk(CtArayuz.Etiket("Dönem"), donemSecim));
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Tesis", hucredeYatayKaydirma: false, genislik: "3*"), new TabloSutunu("Gelir"), new TabloSutunu("Ziyaret"),
                new TabloSutunu("İşçilik"), new TabloSutunu("Yol"), new TabloSutunu("Ölçüm (firmada)"),
                new TabloSutunu("Kâr"), new TabloSutunu("Marj"),
            },
            satirlar.Select(s => s.satir), satir: i => Gezgin.Ac("tesis", satirlar[i].id), bos: "Bu dönem için tahakkuk ya da ziyaret yok.");
        // The overall margin is computed from the summed revenue and cost, and it is shown only
        // when total revenue is positive.
        return Ui.Dikey(16,
            seciciKart,
            Ui.Izgara(new UIElement[]
            {
                Ui.Istatistik("Hizmet geliri", Tr.ParaBicim(topGelir), "para", "yesil", Ct.DonemAdi(donem)),
                Ui.Istatistik("Doğrudan maliyet", Tr.ParaBicim(topMaliyet), "hesap", "turuncu", "İşçilik + yol + ölçüm"),
                Ui.Istatistik("Kâr", Tr.ParaBicim(topGelir - topMaliyet), "artis", "mavi",
                    topGelir > 0 ? "Marj %" + Tr.SayiKisa(Ct.Yuvarla((topGelir - topMaliyet) / topGelir * 100, 1), 4) : null),
            }, 3),
            Ui.Kart(Ui.GenisTablo(tablo, 960)),
            Not("Gelir: dönemin iptal edilmemiş tahakkuk kalemleri (KDV hariç). İşçilik: ziyaret süresi × görevlinin " +
                "saatlik maliyeti; yol: km × km maliyeti; ölçüm: müşteriye yansıtılmayan ölçüm maliyeti. " +
                "Marjı en düşük tesisler üstte."));
    }
}
