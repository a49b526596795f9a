/*
 * Checks the yearly waste declaration figures that CtRaporlar.AtikBeyanHesapla returns. Movements
 * for one facility are stored through the Hareket helper. The result for a year is then compared
 * per waste code (carry-over, produced, shipped, balance) and per receiver (shipment count,
 * kilograms, UATF numbers). Movements from other years and from a second facility are also seeded,
 * so the test shows they are left out.
 */
using CY.Veri;
using Xunit;
using static CevreTerminPro.Tests.Ortak;

namespace CevreTerminPro.Tests;

/// <summary>Yıllık atık beyanı taslağının rakamları (CtRaporlar.AtikBeyanHesapla).</summary>
public class AtikBeyanTestleri
{
    /// <summary>
    /// Stores one atik_hareket row. The unit defaults to kg, and the UATF number and receiver are
    /// only given for outgoing (cikis) movements.
    /// </summary>
    static void Hareket(Uygulama app, long tesis, string tarih, string tur, string kod, decimal miktar, string birim = "kg", string? uatf = null, string? alici = null) =>
        app.Kaydet("atik_hareket", new Kayit
        {
            ["tesis_id"] = tesis, ["tarih"] = tarih, ["hareket_turu"] = tur, ["atik_kodu"] = kod,
            ["miktar"] = miktar, ["birim"] = birim, ["uatf_no"] = uatf, ["alici_tesis"] = alici,
        }, kaydet: S);

    [Fact]
    public void YilinHareketleriKodVeAliciyaGoreToplanir()
    {
        using var db = new TestVeritabani();
        var app = db.App;
        var t = Tesis(app, new Kayit { ["tehlikeli_atik_uretir"] = 1 });
        var baska = Tesis(app, new Kayit { ["tehlikeli_atik_uretir"] = 1 });
        // 2023: yalnız o yılın beyanına girer.
        Hareket(app, t, "2023-05-10", "uretim", "13-02-05", 500);
        Hareket(app, t, "2023-11-02", "cikis", "13-02-05", 300, uatf: "UATF-23-1", alici: "Eski Alıcı");
        // 2024
        Hareket(app, t, "2024-01-01", "devir", "13-02-05", 200);
        // This movement is given in tonnes. The expected 1500 for 13-02-05 shows that 1.5 t is
        // converted to kg before it is added up.
        Hareket(app, t, "2024-03-15", "uretim", "13-02-05", 1.5m, "ton");
        Hareket(app, t, "2024-04-01", "uretim", "15-01-02", 2, "ton");
        Hareket(app, t, "2024-06-01", "cikis", "13-02-05", 800, uatf: "UATF-24-1", alici: "Geri Kazanım A.Ş.");
        Hareket(app, t, "2024-09-01", "cikis", "13-02-05", 400, uatf: "UATF-24-2", alici: "Bertaraf Ltd.");
        Hareket(app, t, "2024-10-01", "cikis", "15-01-02", 1200, uatf: "UATF-24-3", alici: "Geri Kazanım A.Ş.");
        Hareket(app, t, "2025-01-05", "uretim", "15-01-02", 500);
        Hareket(app, baska, "2024-05-05", "uretim", "15-01-02", 900);

        var o = CtRaporlar.AtikBeyanHesapla(app, t, 2024);

        // Worked figures for 2024. For 13-02-05: carry-over 200, production 1500, shipments
        // 800+400=1200, balance 200+1500-1200=500. For 15-01-02: 2000 produced and 1200 shipped,
        // leaving 800; its 2025 row and the other facility's 900 are excluded.
        Assert.Equal(new[]
        {
            ("13-02-05", true, 200m, 1500m, 1200m, 500m),
            ("15-01-02", false, 0m, 2000m, 1200m, 800m),
        }, o.Kodlar.Select(k => (k.Kod, k.Tehlikeli, k.Devir, k.Uretim, k.Cikis, k.Bakiye)));
        Assert.StartsWith("13 02 05*", o.Kodlar[0].Ad);
        // Receivers are grouped by name. Geri Kazanım A.Ş. has two shipments totalling
        // 800+1200=2000 kg, with UATF numbers in movement order, and comes before Bertaraf Ltd.
        // with 400.
        Assert.Equal(new[]
        {
            ("Geri Kazanım A.Ş.", 2, 2000m, "UATF-24-1,UATF-24-3"),
            ("Bertaraf Ltd.", 1, 400m, "UATF-24-2"),
        }, o.Alicilar.Select(a => (a.Alici, a.Gonderim, a.Kg, string.Join(",", a.Uatf))));

        // For 2023 the carry-over is 0 and the balance is 500-300=200, and only that year's
        // receiver is listed.
        var onceki = CtRaporlar.AtikBeyanHesapla(app, t, 2023);
        Assert.Equal(new[] { ("13-02-05", 0m, 500m, 300m, 200m) }, onceki.Kodlar.Select(k => (k.Kod, k.Devir, k.Uretim, k.Cikis, k.Bakiye)));
        Assert.Equal(new[] { "Eski Alıcı" }, onceki.Alicilar.Select(a => a.Alici));
    }
}
