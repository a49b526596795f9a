// Stand-in for the CY framework's sector registration types (CY.Arayuz): ArayuzSektoru, Marka, EkranSenaryosu,
// SayfaBaglami, KayitIslemleri and the self-test runner. The real framework is not part of this repository.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir sektör programının markası, giriş metinleri, davranışları ve ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => "";
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string? DemoFirmaAdi => null;
    public abstract void Davranislar(Davranis d);
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Enumerable.Empty<EkranSenaryosu>();
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#2f6b3f";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>"ikon|metin" biçiminde giriş ekranı maddeleri.</summary>
    public string[] GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>Adı verilen ekran: hedef "s:sayfa" ya da "r:rapor", parametreleri bir nesnenin özellikleri.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler = null);

/// <summary>Sayfa ya da rapor çiziminin bağlamı.</summary>
public sealed class SayfaBaglami
{
    readonly Action _yenile;
    public Uygulama App { get; }
    public Dictionary<string, object?> Parametreler { get; }
    public string? Varlik { get; init; }
    public long? Id { get; init; }

    public SayfaBaglami(Uygulama app, object? parametreler, Action yenile)
    {
        App = app; _yenile = yenile;
        Parametreler = Ozellikler(parametreler);
    }

    /// <summary>Nesnenin özellik adları ve değerleri, yazıldığı gibi.</summary>
    public static Dictionary<string, object?> Ozellikler(object? nesne) => nesne switch
    {
        null => new(),
        IDictionary<string, object?> s => new(s),
        _ => nesne.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(nesne)),
    };

    public object? Al(string ad, object? varsayilan = null) => Parametreler.TryGetValue(ad, out var v) && v != null ? v : varsayilan;
    public void Yenile() => _yenile();
}

/// <summary>Kayıt değişikliklerini açık listelere duyurur.</summary>
public static class KayitIslemleri
{
    public static event Action<string, long>? Degisti;
    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(varlik, id);
}

/// <summary>Sektörün kaydettiği doğrulama testlerini her biri yeni bir veritabanında çalıştırır.</summary>
public static class TestKosucu
{
    public static IReadOnlyList<string> Adlar(ArayuzSektoru sektor)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        return d.Testler.Select(t => t.Ad).ToList();
    }

    /// <summary>Testi çalıştırır; geçerse null, kalırsa hata iletisi.</summary>
    public static string? Calistir(ArayuzSektoru sektor, string ad)
    {
        var klasor = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        try
        {
            using var app = Uygulama.Ac(Path.Combine(klasor, "test.db"), sektor);
            var test = app.Davranis.Testler.First(t => t.Ad == ad).Test;
            try { test(app); return null; }
            catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
        }
        finally { try { Directory.Delete(klasor, true); } catch (IOException) { } }
    }
}
