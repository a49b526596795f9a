/*
 * Checks the e-invoice export from TopluTahakkukSayfasi.EFaturaDosyasi. Firms and invoices are
 * seeded through helpers, the export is run, and the file path is taken from the last success
 * notification. The file is decoded after its UTF-8 byte order mark and split by Oku, a small
 * semicolon CSV reader, so rows and selected columns can be compared. The second test shows that
 * when nothing is exportable, only an info notification is left and no csv file is written.
 */
using System.IO;
using System.Text;
using CY.Veri;
using Xunit;
using static CevreTerminPro.Tests.Ortak;

namespace CevreTerminPro.Tests;

/// <summary>e-Fatura aktarım dosyası: toplu tahakkuk sayfasının EFaturaDosyasi'ndan DisaAktar.Tablo'ya.</summary>
public class DisaAktarTestleri
{
    /// <summary>
    /// Creates a firm with fixed tax and address fields; the address contains a newline. muhasebe
    /// may be null or empty, so the test can check which of the two e-mails is used.
    /// </summary>
    static long Firma(Uygulama app, string unvan, string? muhasebe, string yetkili) => app.Kaydet("musteri_firma", new Kayit
    {
        ["unvan"] = unvan, ["vkn_tckn"] = "1234567890", ["vergi_dairesi"] = "Osmangazi", ["adres"] = "OSB 5. Cad. No:7\nKestel",
        ["ilce"] = "Kestel", ["il"] = "Bursa", ["muhasebe_eposta"] = muhasebe, ["yetkili_eposta"] = yetkili,
    }, kaydet: S);

    /// <summary>Taslak tahakkuk açar; <paramref name="durum"/> verilirse sayfanın yaptığı gibi ayrı kayıtla keser.</summary>
    static long Tahakkuk(Uygulama app, long firma, string tarih, string? durum, params (string aciklama, decimal miktar, decimal fiyat)[] kalemler)
    {
        // The invoice is always saved as taslak first, with every item at 20% VAT. Any other state
        // is applied by a second save.
        var id = app.Kaydet("tahakkuk", new Kayit { ["musteri_firma_id"] = firma, ["tahakkuk_tarihi"] = tarih, ["durum"] = "taslak" },
            kalemler: kalemler.Select(k => new Kayit { ["aciklama"] = k.aciklama, ["miktar"] = k.miktar, ["birim_fiyat"] = k.fiyat, ["kdv_orani"] = 20 }),
            kaydet: S);
        if (durum is not null) app.Kaydet("tahakkuk", new Kayit { ["durum"] = durum }, id, kaydet: S);
        return id;
    }

    /// <summary>Noktalı virgüllü CSV'yi tırnak kurallarıyla satır ve hücrelere ayırır.</summary>
    static List<List<string>> Oku(string metin)
    {
        var satirlar = new List<List<string>>();
        var satir = new List<string>();
        var hucre = new StringBuilder();
        bool tirnak = false;
        for (int i = 0; i < metin.Length; i++)
        {
            var c = metin[i];
            // Inside quotes, a doubled quote becomes one literal quote and a single quote closes
            // the field. Semicolons and newlines inside quotes stay in the cell, which is how the
            // multi-line address survives.
            if (tirnak)
            {
                if (c != '"') hucre.Append(c);
                else if (i + 1 < metin.Length && metin[i + 1] == '"') { hucre.Append('"'); i++; }
                else tirnak = false;
            }
            else if (c == '"') tirnak = true;
            else if (c == ';') { satir.Add(hucre.ToString()); hucre.Clear(); }
            else if (c == '\n') { satir.Add(hucre.ToString().TrimEnd('\r')); hucre.Clear(); satirlar.Add(satir); satir = new List<string>(); }
            else hucre.Append(c);
        }
        // A row is added only when its newline is read, so any text after the last newline is not
        // returned.
        return satirlar;
    }

    [Fact]
    public void KesilmisTahakkuklarinKalemleriBicimlenmisOlarakYazilir()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        // Firm a has no accounting e-mail, so its contact e-mail should be used. Its title
        // contains a quote and a semicolon, which forces CSV quoting.
        var a = Firma(app, "Anadolu \"Yeşil\" Kimya; Ltd.", null, "yetkili@anadolu.test");
        var b = Firma(app, "Marmara Döküm A.Ş.", "muhasebe@marmara.test", "yetkili@marmara.test");
        var ta = Tahakkuk(app, a, "2025-03-10", "kesildi", ("Mart hizmet bedeli", 2, 1234.5m), ("Ölçüm bedeli", 1, 800));
        var tb = Tahakkuk(app, b, "2025-03-12", "kesildi", ("Mart hizmet bedeli", 1, 3100));
        // Only ta and tb should be exported. The draft, the cut invoice with no items, and the one
        // already marked disa_aktarildi are left out.
        Tahakkuk(app, b, "2025-03-13", null, ("Taslak kalem", 1, 500));
        Tahakkuk(app, b, "2025-03-13", "kesildi");
        var aktarilmis = Tahakkuk(app, b, "2025-03-14", "kesildi", ("Aktarılmış kalem", 1, 700));
        app.Kaydet("tahakkuk", new Kayit { ["efatura_durumu"] = "disa_aktarildi" }, aktarilmis, kaydet: S);

        TopluTahakkukSayfasi.EFaturaDosyasi(app);

        var mesaj = app.Bildirimler.Last(x => x.Tur == "basari").Mesaj;
        // The file path is the part of the success message after the first ": ".
        var yol = mesaj[(mesaj.IndexOf(": ", StringComparison.Ordinal) + 2)..];
        Assert.Equal("efatura-aktarim-" + Tr.Bugun() + ".csv", Path.GetFileName(yol));
        // The file is expected in a folder directly under the database's directory.
        Assert.Equal(Path.GetDirectoryName(db.Dosya), Path.GetDirectoryName(Path.GetDirectoryName(yol)));
        var bayt = File.ReadAllBytes(yol);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bayt[..3]);
        var metin = Encoding.UTF8.GetString(bayt, 3, bayt.Length - 3);
        Assert.Contains("\"Anadolu \"\"Yeşil\"\" Kimya; Ltd.\"", metin);

        var s = Oku(metin);
        // Expects one header row plus three item rows (two for ta, one for tb), each with 17
        // columns.
        Assert.Equal(4, s.Count);
        Assert.All(s, r => Assert.Equal(17, r.Count));
        Assert.Equal(new[] { "Tahakkuk no", "Müşteri", "E-posta", "Kalem açıklaması", "Birim fiyat", "Tutar", "KDV", "Kalem toplamı" },
            new[] { 0, 3, 9, 10, 12, 14, 15, 16 }.Select(i => s[0][i]));
        // Müşteri, adres (satır sonuyla), e-posta, kalem, miktar, birim fiyat, tutar, KDV, kalem toplamı.
        string[] Sec(List<string> r) => new[] { 3, 6, 9, 10, 11, 12, 14, 15, 16 }.Select(i => r[i]).ToArray();
        // Amounts use a decimal comma and two decimal places. 2 × 1234,50 = 2469,00, plus 20% VAT
        // of 493,80, gives 2962,80; the next rows give 800 → 160 → 960 and 3100 → 620 → 3720.
        Assert.Equal(new[] { "Anadolu \"Yeşil\" Kimya; Ltd.", "OSB 5. Cad. No:7\nKestel", "yetkili@anadolu.test", "Mart hizmet bedeli", "2", "1234,50", "2469,00", "493,80", "2962,80" }, Sec(s[1]));
        Assert.Equal(new[] { "Anadolu \"Yeşil\" Kimya; Ltd.", "OSB 5. Cad. No:7\nKestel", "yetkili@anadolu.test", "Ölçüm bedeli", "1", "800,00", "800,00", "160,00", "960,00" }, Sec(s[2]));
        Assert.Equal(new[] { "Marmara Döküm A.Ş.", "OSB 5. Cad. No:7\nKestel", "muhasebe@marmara.test", "Mart hizmet bedeli", "1", "3100,00", "3100,00", "620,00", "3720,00" }, Sec(s[3]));
        // The invoice number repeats on every item row of that invoice. The third cell,
        // 25.03.2025, is fifteen days after the 10.03.2025 invoice date, with no due date given.
        Assert.Equal(new[] { "TH-00001", "10.03.2025", "25.03.2025" }, s[1].Take(3));
        Assert.Equal(new[] { "TH-00001", "TH-00002" }, new[] { s[2][0], s[3][0] });
        // "İndirilenleri işaretle" yalnız dosyaya giren tahakkukları işaretler; kalemsiz kesilmiş tahakkuk dışarıda kalır.
        Assert.Equal($"{ta},{tb}", app.AyarOku("efatura_son_aktarim"));
    }

    [Fact]
    public void AktarilacakKalemYoksaBilgiVerirDosyaYazmaz()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        var b = Firma(app, "Marmara Döküm A.Ş.", "muhasebe@marmara.test", "");
        Tahakkuk(app, b, "2025-03-13", null, ("Taslak kalem", 1, 500));
        var aktarilmis = Tahakkuk(app, b, "2025-03-14", "kesildi", ("Aktarılmış kalem", 1, 700));
        app.Kaydet("tahakkuk", new Kayit { ["efatura_durumu"] = "disa_aktarildi" }, aktarilmis, kaydet: S);

        // With only a draft and an already exported invoice there is nothing to write. The test
        // expects a last notification of type bilgi and no csv file anywhere under the database
        // directory.
        TopluTahakkukSayfasi.EFaturaDosyasi(app);

        Assert.Equal("bilgi", app.Bildirimler.Last().Tur);
        Assert.DoesNotContain(app.Bildirimler, x => x.Tur == "basari");
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(db.Dosya)!, "*.csv", SearchOption.AllDirectories));
    }
}
