// Stand-in for the CY framework's Turkish formatting and clock helpers (CY.Veri).
// The real framework is not part of this repository; this is written from its callers in src/.
using System.Globalization;

namespace CY.Veri;

/// <summary>Saat: bugünün tarihi ve şu an.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Türkçe sayı, para ve tarih biçimleri; Türkçe büyük/küçük harf; tarih yardımcıları.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Binlik ayraçlı sabit basamaklı sayı: 1234.5 → "1.234,50".</summary>
    public static string SayiBicim(object? x, int basamak = 2) =>
        Math.Round(Cevir.Ondalik(x), basamak, MidpointRounding.AwayFromZero).ToString("N" + basamak, Sayi);

    /// <summary>En çok <paramref name="enFazla"/> basamaklı, sondaki sıfırları atılmış sayı: 12.50 → "12,5".</summary>
    public static string SayiKisa(object? x, int enFazla = 2)
    {
        var d = Math.Round(Cevir.Ondalik(x), enFazla, MidpointRounding.AwayFromZero);
        return d.ToString("#,0." + new string('#', Math.Max(1, enFazla)), Sayi);
    }

    public static string ParaBicim(object? x) => SayiBicim(x, 2) + " ₺";

    public static string TarihBicim(object? x) => Cevir.Tarih(x) is { } t ? t.ToString("dd.MM.yyyy", Inv) : "";
    public static string TarihSaatBicim(object? x) => Cevir.Tarih(x) is { } t ? t.ToString("dd.MM.yyyy HH:mm", Inv) : "";

    /// <summary>Tarihe birim kadar ekler ("day", "month", "year"); sonuç yyyy-MM-dd.</summary>
    public static string TarihEkle(string tarih, int miktar, string birim)
    {
        var t = Cevir.Tarih(tarih) ?? Saat.Bugun;
        t = birim switch { "year" => t.AddYears(miktar), "month" => t.AddMonths(miktar), _ => t.AddDays(miktar) };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>ISO haftanın günü: Pazartesi 1 … Pazar 7.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    public static string Kisalt(string? metin, int uzunluk)
    {
        metin ??= "";
        return metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";
    }

    public static string AltMetin(string? metin, int bas, int uzunluk)
    {
        metin ??= "";
        if (bas >= metin.Length) return "";
        return metin.Substring(bas, Math.Min(uzunluk, metin.Length - bas));
    }

    public static string TrBuyuk(string? metin) => (metin ?? "").Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();
    public static string TrKucuk(string? metin) => (metin ?? "").Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();
}

/// <summary>Alan girdisi çözümleri.</summary>
public static class Alan
{
    /// <summary>Kullanıcının yazdığı tarihi yyyy-MM-dd yapar; çözülemezse null.</summary>
    public static string? TarihCoz(string? metin) =>
        Cevir.Tarih(metin) is { } t ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
