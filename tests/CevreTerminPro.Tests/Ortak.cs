/*
 * Test support: TestVeritabani opens a fresh company database in a unique temporary folder for
 * each test and deletes the folder on disposal, while Ortak holds shared save options and helpers
 * that insert a customer firm with a facility, or a user.
 */
using System.IO;
using CY.Veri;

namespace CevreTerminPro.Tests;

/// <summary>Her test için, programın açtığı gibi, geçici klasörde yeni bir firma veritabanı.</summary>
public sealed class TestVeritabani : IDisposable
{
    /// <summary>
    /// The Guid in "N" format makes each instance's folder name unique, so tests never share a
    /// database file.
    /// </summary>
    readonly string _klasor = Path.Combine(Path.GetTempPath(), "ctp-test-" + Guid.NewGuid().ToString("N"));
    public Uygulama App { get; }
    public string Dosya => Path.Combine(_klasor, "firma.db");

    public TestVeritabani(bool demo = false)
    {
        // The folder must exist before Uygulama.Ac opens a file inside it.
        Directory.CreateDirectory(_klasor);
        App = Uygulama.Ac(Dosya, new CevreTerminProSektoru(), demo);
    }

    public void Dispose()
    {
        App.Dispose();
        // An IOException from the delete is ignored, so leftover files do not fail the test.
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }
}

/// <summary>Testlerin ortak kayıt yardımcıları.</summary>
internal static class Ortak
{
    internal static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    internal static string Gun(int n) => Ct.GunEkle(Ct.Bugun(), n);
    /// <summary>Kendi müşteri firmasıyla Bursa'da, Ek-2 kapsamında, çevre izinli bir tesis; <paramref name="ek"/> üzerine yazılır.</summary>
    internal static long Tesis(Uygulama app, Kayit? ek = null)
    {
        // Each call saves a new firm, so repeated calls give separate facilities with separate
        // firms.
        long firma = app.Kaydet("musteri_firma", new Kayit { ["unvan"] = "Test Kimya A.Ş.", ["odeme_vadesi_gun"] = 15, ["aktif"] = 1 }, kaydet: S);
        return app.Kaydet("tesis", new Kayit
        {
            ["tesis_adi"] = "Test Tesisi", ["tesis_kodu"] = "TS9", ["musteri_firma_id"] = firma, ["cil_kapsam"] = "ek2",
            ["izin_durumu"] = "cevre_izni", ["il"] = "Bursa", ["ilce"] = "Kestel", ["enlem"] = 40.1951m, ["boylam"] = 29.2263m, ["aktif"] = 1,
        }.Birlestir(ek), kaydet: S);
    }

    internal static long Kullanici(Uygulama app, string rol) => app.Kaydet("kullanici", new Kayit { ["ad"] = rol, ["rol"] = rol }, kaydet: S);
}
