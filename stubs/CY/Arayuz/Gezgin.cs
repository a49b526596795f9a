// Stand-in for the CY framework's navigation and window shell (CY.Arayuz): Gezgin, Ileti and Baslat.
// The real framework is not part of this repository. The windows themselves are in Pencereler.cs and
// KayitPencereleri.cs; this file keeps the work that needs no WPF type in methods of its own.
using System.Diagnostics;
using System.IO;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfaların kullandığı gezinme: liste, kayıt, düzenleme formu, sayfa, rapor ve belge.</summary>
public static class Gezgin
{
    /// <summary>Açık firmanın uygulaması; Baslat kurar.</summary>
    internal static Uygulama? Acik;

    static Uygulama App => Acik ?? throw new Hata("Açık firma yok.");

    /// <summary>Varlığın listesi; süzgeç nesnesinin özellikleri alan süzgeçleridir.</summary>
    public static void Liste(string varlik, object? filtre = null)
    {
        var kosul = new Kosul();
        foreach (var (alan, deger) in SayfaBaglami.Ozellikler(filtre)) kosul[alan] = deger;
        Pencereler.Liste(App, varlik, kosul, filtre != null);
    }

    public static void Ac(string varlik, long id) => KayitPenceresi.Ac(App, varlik, id);

    /// <summary>Şemadan kurulan form; id 0 yeni kayıttır. Kaydedilince true.</summary>
    public static bool Duzenle(string varlik, long id) => DuzenlePenceresi.Ac(App, varlik, id);

    public static void Sayfa(string ad, object? parametreler = null) =>
        Pencereler.Ciz(App, ad, App.Davranis.Sayfalar, App.Sema.Sayfalar, parametreler);

    public static void Rapor(string ad, object? parametreler = null) =>
        Pencereler.Ciz(App, ad, App.Davranis.Raporlar, App.Sema.Raporlar, parametreler);

    /// <summary>Belgeyi firma klasörüne yazar ve varsayılan programla açar.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        var app = App;
        try
        {
            var yol = BelgeServisi.DosyayaYaz(app, varlik, id, belge);
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        }
        catch (Hata h) { app.Bildir("hata", h.Message); }
        catch (System.ComponentModel.Win32Exception e) { app.Bildir("hata", "Belge açılamadı: " + e.Message); }
    }
}

public static class Ileti
{
    /// <summary>Evet / hayır sorusu; evet seçilirse true.</summary>
    public static bool Sor(string soru, string baslik, string evet = "Evet", string hayir = "Hayır") => Pencereler.Sor(soru, baslik, evet, hayir);
}

/// <summary>Programın girişi: önce WPF'siz işler (argümanlar, firma dosyası), sonra pencereler.</summary>
public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        int i = Array.IndexOf(args, "--ekran");
        if (i < 0) return Pencereler.Calistir(sektor, null, null, null);
        if (i + 1 >= args.Length) { Console.Error.WriteLine("Kullanım: --ekran <ad>"); return 2; }

        var firma = sektor.DemoFirmaAdi ?? IlkFirma(sektor.Marka);
        if (firma == null) { Console.Error.WriteLine("Açılacak firma yok; önce programı açıp bir firma kurun."); return 2; }
        var app = FirmaAc(sektor, firma, sektor.DemoFirmaAdi != null);
        var senaryolar = sektor.EkranSenaryolari(app).ToList();
        var senaryo = senaryolar.FirstOrDefault(s => s.Ad == args[i + 1]);
        if (senaryo == null)
        {
            Console.Error.WriteLine("Ekran senaryosu yok: " + args[i + 1] + ". Olanlar: "
                + string.Join(", ", senaryolar.Select(s => s.Ad)));
            app.Dispose();
            return 2;
        }
        app.Kimlik.Gir(null);
        return Pencereler.Calistir(sektor, app, firma, senaryo);
    }

    /// <summary>Firmanın veritabanı dosyası: LocalApplicationData / Marka.AsciiAd / güvenli firma adı / veri.db.</summary>
    public static string FirmaDosyasi(Marka marka, string firma)
    {
        var yasak = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var ad = new string(firma.Trim().Select(c => char.IsControl(c) || yasak.Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        if (ad.Length == 0) throw new Hata("Firma adı boş olamaz.");
        return Path.Combine(Kok(marka), ad, "veri.db");
    }

    /// <summary>Firmanın veritabanını açar (yoksa kurar); demo firma yeniyse demo verisi yüklenir.</summary>
    public static Uygulama FirmaAc(ArayuzSektoru sektor, string firma, bool demo = false)
    {
        var dosya = FirmaDosyasi(sektor.Marka, firma);
        Directory.CreateDirectory(Path.GetDirectoryName(dosya)!);
        return Uygulama.Ac(dosya, sektor, demo);
    }

    static string Kok(Marka marka) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), marka.AsciiAd);

    /// <summary>Veritabanı olan ilk firma klasörünün adı; yoksa null.</summary>
    static string? IlkFirma(Marka marka) => Directory.Exists(Kok(marka))
        ? Directory.GetDirectories(Kok(marka)).Order(StringComparer.Ordinal)
            .FirstOrDefault(k => File.Exists(Path.Combine(k, "veri.db"))) is { } k ? Path.GetFileName(k) : null
        : null;
}
