/*
 * Renders registered document templates through BelgeServisi for records saved via Uygulama:
 * Olustur returns the HTML, DosyayaYaz writes a file and Sunulur tells whether the template is
 * offered. The HTML is then read back with regular expressions. Visits are stored by the Ziyaret
 * helper with default entry coordinates. The Cizelge helper turns the n-th table into rows of cell
 * strings, so whole rows can be compared. Tests cover period totals in the activity report, the
 * visit record with nonconformity numbers and location check, escaping of user text, and the
 * twelve-month legal calendar.
 */
using System.IO;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;
using Xunit;
using static CevreTerminPro.Tests.Ortak;

namespace CevreTerminPro.Tests;

/// <summary>Kayıtlı belge yazıcıları, Uygulama üzerinden kaydedilmiş kayıtlar için, programın çağrısıyla.</summary>
public class BelgeTestleri
{
    /// <summary>Tesisin ~28 m yakınında girişli ziyaret; <paramref name="ek"/> üzerine yazılır.</summary>
    static long Ziyaret(Uygulama app, long tesis, string gun, string giris, string cikis, Kayit? ek = null, params Kayit[] kontrol) =>
        app.Kaydet("ziyaret", new Kayit
        {
            ["tesis_id"] = tesis, ["ziyaret_turu"] = "rutin", ["giris_zamani"] = gun + " " + giris + ":00", ["cikis_zamani"] = gun + " " + cikis + ":00",
            ["giris_enlem"] = 40.1953m, ["giris_boylam"] = 29.2265m, ["durum"] = "tamamlandi",
        }.Birlestir(ek), kalemler: kontrol);

    /// <summary>Belgedeki n'inci çizelgenin satırları, hücre içerikleriyle (başlık satırı ilk).</summary>
    static List<List<string>> Cizelge(string html, int n = 0) =>
        Regex.Matches(Regex.Matches(html, "<table class=\"tablo\">(.*?)</table>", RegexOptions.Singleline)[n].Groups[1].Value, "<tr>(.*?)</tr>", RegexOptions.Singleline)
            .Select(r => Regex.Matches(r.Groups[1].Value, "<t[hd][^>]*>(.*?)</t[hd]>", RegexOptions.Singleline).Select(c => c.Groups[1].Value).ToList()).ToList();

    /// <summary>
    /// The report month is the period before the current one. Of the four visits, only the two
    /// completed ones inside it should appear; the cancelled visit on day 20 and the visit in the
    /// earlier period are seeded to be left out.
    /// </summary>
    [Fact]
    public void FaaliyetRaporu_DonemZiyaretleriToplamVeOtomatikBolumler_DosyaFirmaKlasorunde()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        var tid = Tesis(app);
        var donem = Ct.DonemEkle(Ct.BuAy(), -1);
        Ziyaret(app, tid, donem + "-05", "09:00", "11:30", new Kayit { ["ozet"] = "Atık sahası kontrolü" },
            new Kayit { ["kontrol_maddesi"] = "Varil etiketleri", ["kategori"] = "atik", ["sonuc"] = "uygun_degil" });
        Ziyaret(app, tid, donem + "-12", "13:00", "14:00");
        Ziyaret(app, tid, donem + "-20", "08:00", "10:00", new Kayit { ["durum"] = "iptal" });
        Ziyaret(app, tid, Ct.DonemEkle(donem, -1) + "-10", "08:00", "12:00");
        // Saving a visit with an uygun_degil checklist item is expected to create a nonconformity.
        // The [0] index throws if it did not, and its number is looked for in the report below.
        var uno = app.Listele("uygunsuzluk", new Kosul { ["tesis_id"] = tid })[0].Metin("uygunsuzluk_no");

        var rid = app.Kaydet("faaliyet_raporu", new Kayit { ["tesis_id"] = tid, ["donem_ayi"] = donem + "-01", ["durum"] = "hazir" });
        var html = BelgeServisi.Olustur(app, "faaliyet_raporu", rid, "faaliyet-raporu");

        string T(string gun) => Tr.TarihBicim(donem + "-" + gun);
        var satirlar = Cizelge(html).Skip(1).ToList();
        Assert.Equal(new[] { T("05"), T("12") }, satirlar.Select(s => s[0]));
        // Durations come from entry and exit times: 09:00–11:30 is 2,5 h and 13:00–14:00 is 1,0 h,
        // printed with a decimal comma. The total line adds them up to 3,5.
        Assert.Equal(new[] { "2,5 sa", "1,0 sa" }, satirlar.Select(s => s[2]));
        Assert.Equal("Atık sahası kontrolü", satirlar[0][4]);
        Assert.Contains("Toplam: <strong>2</strong> ziyaret, <strong>3,5 sa</strong>", html);
        Assert.Contains("Rapor no: FAR-TS9-" + donem.Replace("-", ""), html);
        // RaporDoldur'un yazdığı bölümler, satır sonları korunarak.
        Assert.Contains("• " + T("05") + " — Rutin denetim, 2,5 sa: Atık sahası kontrolü<br>• " + T("12") + " — Rutin denetim, 1,0 sa", html);
        Assert.Contains("• " + uno + " (", html);
        Assert.Contains("Dönem içinde ölçüm / analiz yapılmadı.", html);
        Assert.Contains("Dönem içinde atık hareketi kaydı yok.", html);

        // The written file is expected under the database file's directory, with exactly the
        // string Olustur returned.
        var yol = BelgeServisi.DosyayaYaz(app, "faaliyet_raporu", rid, "faaliyet-raporu");
        Assert.StartsWith(Path.GetDirectoryName(Path.GetFullPath(db.Dosya))! + Path.DirectorySeparatorChar, yol);
        Assert.Equal(html, File.ReadAllText(yol));
    }

    [Fact]
    public void ZiyaretTutanagi_UygunsuzlukNumarasiVeKonum_IptalZiyaretteReddedilir()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        var tid = Tesis(app);
        // Yesterday's visit has one failing and one passing item. The failing item should get a
        // nonconformity whose id is stored on its checklist line as uygunsuzluk_id.
        var zid = Ziyaret(app, tid, Ct.GunEkle(Ct.Bugun(), -1), "09:00", "11:30", null,
            new Kayit { ["kontrol_maddesi"] = "Varil etiketleri", ["kategori"] = "atik", ["sonuc"] = "uygun_degil", ["aciklama"] = "Etiket eksik" },
            new Kayit { ["kontrol_maddesi"] = "İşletme defteri", ["kategori"] = "atiksu", ["sonuc"] = "uygun" });
        var uid = app.Kalemler("ziyaret", zid)[0].Tam("uygunsuzluk_id");
        var uno = app.Bul("uygunsuzluk", uid)!.Metin("uygunsuzluk_no");
        Assert.StartsWith("UY-", uno);

        var html = BelgeServisi.Olustur(app, "ziyaret", zid, "ziyaret-tutanagi");
        var satirlar = Cizelge(html).Skip(1).ToList();
        // A failing result is printed as bold capitals, and its explanation is followed by the
        // nonconformity number in brackets. The passing row has an empty last cell.
        Assert.Equal(new[] { "1", "Varil etiketleri", "Atık", "<strong>UYGUN DEĞİL</strong>", "Etiket eksik (" + uno + ")" }, satirlar[0]);
        Assert.Equal(new[] { "2", "İşletme defteri", "Atıksu", "Uygun", "" }, satirlar[1]);
        // The helper's default entry coordinates, which its summary puts about 28 m from the
        // facility, make the distance cell read as within tolerance.
        Assert.Matches(@"<td>\d+ m \(tolerans içinde\)</td>", html);

        // Once the visit is cancelled, the template is reported as not offered and both rendering
        // paths throw Hata instead of producing a document.
        app.Kaydet("ziyaret", new Kayit { ["durum"] = "iptal" }, zid);
        Assert.False(BelgeServisi.Sunulur(app, "ziyaret", app.Bul("ziyaret", zid)!, "ziyaret-tutanagi"));
        Assert.Throws<Hata>(() => BelgeServisi.Olustur(app, "ziyaret", zid, "ziyaret-tutanagi"));
        Assert.Throws<Hata>(() => BelgeServisi.DosyayaYaz(app, "ziyaret", zid, "ziyaret-tutanagi"));
    }

    [Fact]
    public void ZiyaretTutanagi_VeridekiIsaretlerAynenBasilir()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        // The name mixes HTML-special characters with asterisks. It must appear exactly once,
        // escaped once, with the asterisks kept as plain text.
        var tid = Tesis(app, new Kayit { ["tesis_adi"] = "A*B <C> & D" });
        // Tesisten uzak giriş; gerekçe iki satır ve işaret karakterleri içerir.
        var zid = Ziyaret(app, tid, Ct.GunEkle(Ct.Bugun(), -1), "09:00", "11:30", new Kayit
        {
            ["giris_enlem"] = 40.2600m, ["giris_boylam"] = 29.1000m, ["konum_gerekce"] = "Ana kapı **kapalı**\nArka kapı \\ <yan> & *",
            ["gorusulen_kisi"] = "**Ali** & Veli",
        });

        var html = BelgeServisi.Olustur(app, "ziyaret", zid, "ziyaret-tutanagi");
        Assert.Single(Regex.Matches(html, Regex.Escape("<td>A*B &lt;C&gt; &amp; D</td>")));
        Assert.Contains("<td>**Ali** &amp; Veli</td>", html);
        // The distant entry gives an out-of-tolerance distance. It is followed by the two-line
        // justification, with the newline turned into <br> and the characters escaped rather than
        // read as markup.
        Assert.Matches(@"<td>[\d.]+ m \(tolerans dışında\)<br>Ana kapı \*\*kapalı\*\*<br>Arka kapı \\ &lt;yan&gt; &amp; \*</td>", html);
        Assert.DoesNotContain("<strong>Ali", html);
        Assert.DoesNotContain("<strong>kapalı", html);
        // Together with the next line, this catches text escaped twice, where &amp; would become
        // &amp;amp;.
        Assert.DoesNotContain("&amp;amp;", html);
        Assert.DoesNotContain("&amp;lt;", html);
    }

    [Fact]
    public void YasalTakvim_OnIkiAyTamamlananVeGecikmis()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        var tid = Tesis(app);
        var ay = Ct.BuAy();
        // Builds a term for the test facility; only the title, deadline and state vary.
        Kayit Termin(string baslik, string son, string durum) => new() { ["tesis_id"] = tid, ["baslik"] = baslik, ["son_tarih"] = son, ["durum"] = durum };
        app.Kaydet("termin", Termin("Atık beyanı", Ct.DonemEkle(ay, 2) + "-10", "tamamlandi"));
        app.Kaydet("termin", Termin("Atık beyanı", Ct.DonemEkle(ay, 5) + "-20", "acik"));
        app.Kaydet("termin", Termin("Atık beyanı", Ct.DonemEkle(ay, 7) + "-01", "iptal"));
        var gecikmis = Ct.DonemEkle(ay, -1) + "-05";
        app.Kaydet("termin", Termin("Emisyon ölçümü", gecikmis, "acik"));

        var html = BelgeServisi.Olustur(app, "tesis", tid, "yasal-takvim");
        // The calendar page is set to landscape A4 through the page size rule in the HTML.
        Assert.Contains("size: A4 landscape", html);
        var cizelge = Cizelge(html);
        // The expected month headers start with the current month. For each of the 12 offsets,
        // characters 5–6 of the period string are parsed as the index into Ct.Aylar, and that name
        // is cut to three letters.
        var aylar = Enumerable.Range(0, 12).Select(i => Ct.Aylar[int.Parse(Ct.DonemEkle(ay, i).Substring(5, 2))][..3]);
        Assert.Equal(new[] { "Yükümlülük", "Dayanak" }.Concat(aylar), cizelge[0]);
        // The table has only the header and one Atık beyanı row. The overdue Emisyon ölçümü term
        // falls outside the twelve columns and is listed in the overdue box instead.
        Assert.Equal(2, cizelge.Count);
        // Each cell shows the deadline's day in that term's month column. The completed term
        // prints "10 (tamam)", the open one prints "20", and the cancelled one at index 7 stays
        // empty.
        var beklenen = Enumerable.Repeat("", 12).ToArray();
        beklenen[2] = "10 (tamam)";
        beklenen[5] = "20";
        Assert.Equal(new[] { "Atık beyanı", "" }.Concat(beklenen), cizelge[1]);
        Assert.Matches("Gecikmiş yükümlülükler</div><div class=\"kutu-govde\">\n<div class=\"satir\">• "
            + Regex.Escape(Tr.TarihBicim(gecikmis)) + " — Emisyon ölçümü</div>", html);
    }
}
