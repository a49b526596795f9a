/*
 * Opens a database with demo: true and checks three things. The CevreTerminProSektoru screen
 * scenarios must point at records that exist. The demo hooks must have produced specific record
 * states. Reopening the same file with demo on must not load the data a second time.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace CevreTerminPro.Tests;

/// <summary>Demo firma: yeni veritabanına bir kez yüklenir ve ekran senaryoları var olan kayıtları gösterir.</summary>
public class DemoTestleri
{
    [Fact]
    public void DemoYuklenirVeSenaryolarVarOlanKayitlariGosterir()
    {
        using var db = new TestVeritabani(demo: true);
        var app = db.App;
        var senaryolar = new CevreTerminProSektoru().EkranSenaryolari(app).ToList();
        Assert.Equal(6, senaryolar.Count);
        foreach (var s in senaryolar)
            foreach (var (ad, deger) in SayfaBaglami.Ozellikler(s.Parametreler))
            {
                // A donem parameter must be a valid period string. tesis and gorevli must resolve
                // to tesis and personel records, and any other parameter name fails the test with
                // the scenario name.
                if (ad == "donem") { Assert.True(deger is string d && Ct.DonemGecerli(d), s.Ad); continue; }
                var varlik = ad switch { "tesis" => "tesis", "gorevli" => "personel", _ => throw new Xunit.Sdk.XunitException(s.Ad + ": " + ad) };
                Assert.True(app.Bul(varlik, Cevir.Tam(deger)) is not null, s.Ad + " → " + varlik + " #" + deger);
            }
        var kestel = senaryolar.Single(s => s.Ad == "rapor-atik-beyan-kestel");
        Assert.Equal("Kestel", app.Bul("tesis", Cevir.Tam(SayfaBaglami.Ozellikler(kestel.Parametreler)["tesis"]))!.Metin("ilce"));

        // Kancaların doldurduğu durumlar: onaya düşen kısa ziyaret, sınır aşımı, zamanında / geç rapor, kesilmiş tahakkuk.
        Assert.Equal(1, app.Say("ziyaret", new Kosul { ["durum"] = "onay_bekliyor" }));
        Assert.Equal(1, app.Say("olcum_analiz", new Kosul { ["genel_sonuc"] = Ct.AsimVar }));
        Assert.Equal(1, app.Say("faaliyet_raporu", new Kosul { ["durum"] = Ct.EcbsYuklendi, ["zamaninda_mi"] = 0 }));
        Assert.Equal(1, app.Say("tahakkuk", new Kosul { ["durum"] = "odendi" }));
        Assert.Equal(0, app.Say("tahakkuk", new Kosul { ["durum"] = Ct.Taslak }));
    }

    [Fact]
    public void IkinciAcilistaDemoYenidenYuklenmez()
    {
        using var db = new TestVeritabani(demo: true);
        int tesis = db.App.Say("tesis");
        Assert.True(tesis > 0);
        // The first instance is disposed before Uygulama.Ac opens the same file again. An
        // unchanged facility count shows the demo data is loaded only once per database.
        db.App.Dispose();
        using var app = Uygulama.Ac(db.Dosya, new CevreTerminProSektoru(), demo: true);
        Assert.Equal(tesis, app.Say("tesis"));
    }
}
