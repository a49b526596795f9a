using System.IO;
using CY.Veri;

namespace CevreTerminPro.Tests;

/// <summary>Her test için, programın açtığı gibi, geçici klasörde yeni bir firma veritabanı.</summary>
public sealed class TestVeritabani : IDisposable
{
    readonly string _klasor = Path.Combine(Path.GetTempPath(), "ctp-test-" + Guid.NewGuid().ToString("N"));
    public Uygulama App { get; }
    public string Dosya => Path.Combine(_klasor, "firma.db");

    public TestVeritabani(bool demo = false)
    {
        Directory.CreateDirectory(_klasor);
        App = Uygulama.Ac(Dosya, new CevreTerminProSektoru(), demo);
    }

    public void Dispose()
    {
        App.Dispose();
        try { Directory.Delete(_klasor, true); } catch (IOException) { }
    }
}

/// <summary>Testlerin ortak kayıt yardımcıları.</summary>
internal static class Ortak
{
    internal static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    internal static string Gun(int n) => Ct.GunEkle(Ct.Bugun(), n);
    internal static long Kullanici(Uygulama app, string rol) => app.Kaydet("kullanici", new Kayit { ["ad"] = rol, ["rol"] = rol }, kaydet: S);
}
