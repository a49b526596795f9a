// Stand-in for the CY framework's table export (CY.Arayuz). The real framework is not part of this repository.
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>
    /// Tabloyu firma klasörünün "Dışa aktarım" alt klasörüne CSV olarak yazar (noktalı virgül ayraçlı, BOM'lu UTF-8):
    /// önce başlık satırı, sonra her öğe bir satır. Dosyanın yolu bildirilir.
    /// </summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var sb = new StringBuilder();
        void Satir(IEnumerable<object?> hucreler) => sb.Append(string.Join(";", hucreler.Select(Hucre))).Append("\r\n");
        Satir(basliklar);
        foreach (var s in satirlar) Satir(s);
        var yol = Path.Combine(app.Klasor("Dışa aktarım"), dosyaAdi + ".csv");
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        app.Bildir("basari", baslik + " dosyası yazıldı: " + yol);
    }

    /// <summary>Hücre olduğu gibi yazılır; ayraç, tırnak ya da satır sonu içeriyorsa tırnağa alınır, tırnaklar ikilenir.</summary>
    static readonly char[] Ozel = { ';', '"', '\r', '\n' };

    static string Hucre(object? deger)
    {
        var m = Cevir.Metin(deger);
        return m.IndexOfAny(Ozel) < 0 ? m : "\"" + m.Replace("\"", "\"\"") + "\"";
    }
}
