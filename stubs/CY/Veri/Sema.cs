// Stand-in for the CY framework's schema model, errors and save options (CY.Veri).
// The real framework is not part of this repository; this is written from its callers in src/.
using System.Text.Json;

namespace CY.Veri;

public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan → ileti; zorunlu alan ve değer türü denetimi.</summary>
public class DogrulamaHatasi : Hata
{
    public Dictionary<string, string> Hatalar { get; }
    public DogrulamaHatasi(Dictionary<string, string> hatalar) : base(string.Join(", ", hatalar.Values)) { Hatalar = hatalar; }
}

public class KaydetSecenek
{
    /// <summary>Bildirim ve duyuru yapılmaz.</summary>
    public bool Sessiz { get; set; }
    /// <summary>Zorunlu alan ve tür denetimi.</summary>
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}

public class AlanTanim
{
    public string Ad { get; init; } = "";
    public string Tip { get; init; } = "metin";
    public string Etiket { get; init; } = "";
    public Dictionary<string, string>? Secenekler { get; init; }
    public IReadOnlyDictionary<string, string>? Renkler { get; init; }
    public string? Iliski { get; init; }
    public string? Onek { get; init; }
    public bool Zorunlu { get; init; }
    public object? Varsayilan { get; init; }
    public bool SaltOkunur { get; init; }
    public bool Sanal { get; init; }
}

public class VarlikTanim
{
    public string Ad { get; init; } = "";
    public string Etiket { get; init; } = "";
    public string? Gorunum { get; init; }
    public List<string> Yazanlar { get; init; } = new();
    public string? KalemVarlik { get; init; }
    public string? KalemBag { get; init; }
    public Dictionary<string, string> Belgeler { get; init; } = new();
    public Dictionary<string, AlanTanim> Alanlar { get; init; } = new();
}

/// <summary>Sektörün veri tanımı (Sema.json).</summary>
public class Sema
{
    public Dictionary<string, VarlikTanim> Varliklar { get; } = new();
    public Dictionary<string, string> Sayfalar { get; } = new();
    public Dictionary<string, string> Raporlar { get; } = new();
    public Dictionary<string, string> Ayarlar { get; } = new();

    public static Sema Oku(string json)
    {
        var s = new Sema();
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var kok = doc.RootElement;
        foreach (var v in kok.GetProperty("varliklar").EnumerateObject())
        {
            var e = v.Value;
            var alanlar = new Dictionary<string, AlanTanim>();
            foreach (var a in e.GetProperty("alanlar").EnumerateObject())
            {
                var x = a.Value;
                alanlar[a.Name] = new AlanTanim
                {
                    Ad = a.Name, Tip = Metin(x, "tip") ?? "metin", Etiket = Metin(x, "etiket") ?? a.Name,
                    Secenekler = Sozluk(x, "secenekler"), Renkler = Sozluk(x, "renkler"), Iliski = Metin(x, "iliski"), Onek = Metin(x, "onek"),
                    Zorunlu = Bayrak(x, "zorunlu"), SaltOkunur = Bayrak(x, "saltOkunur"), Sanal = Bayrak(x, "sanal"),
                    Varsayilan = x.TryGetProperty("varsayilan", out var d) ? Deger(d) : null,
                };
            }
            s.Varliklar[v.Name] = new VarlikTanim
            {
                Ad = v.Name, Etiket = Metin(e, "etiket") ?? v.Name, Gorunum = Metin(e, "gorunum"),
                Yazanlar = e.TryGetProperty("yazanlar", out var y) ? y.EnumerateArray().Select(r => r.GetString()!).ToList() : new(),
                KalemVarlik = e.TryGetProperty("kalem", out var k) ? Metin(k, "varlik") : null,
                KalemBag = e.TryGetProperty("kalem", out var k2) ? Metin(k2, "bag") : null,
                Belgeler = Sozluk(e, "belgeler") ?? new(), Alanlar = alanlar,
            };
        }
        foreach (var (ad, hedef) in new[] { ("sayfalar", s.Sayfalar), ("raporlar", s.Raporlar), ("ayarlar", s.Ayarlar) })
            foreach (var (a, b) in Sozluk(kok, ad) ?? new()) hedef[a] = b;
        return s;
    }

    static string? Metin(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static bool Bayrak(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.True;
    static Dictionary<string, string>? Sozluk(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var v) ? v.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "") : null;
    static object? Deger(JsonElement d) => d.ValueKind switch
    {
        JsonValueKind.Number => d.TryGetInt64(out var l) ? l : d.GetDecimal(),
        JsonValueKind.String => d.GetString(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };
}
