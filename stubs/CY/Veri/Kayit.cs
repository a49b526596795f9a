// Stand-in for the CY framework's record, condition and conversion types (CY.Veri).
// The real framework is not part of this repository; this is written from its callers in src/.
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>Alan adı → değer sözlüğü; olmayan anahtar null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    /// <summary>
    /// Records are dictionaries with ordinal keys whose indexer gives null for a missing field, and
    /// their typed getters go through Cevir, which turns null and DBNull into "", 0 or false and
    /// unparsable text into 0. Ondalik accepts a comma as the decimal point, so "3,5" reads as 3.5,
    /// and Tam truncates toward zero, so -2.7 gives -2. Kosul keeps items in insertion order, and a
    /// repeated key replaces the earlier value. Sql joins them with AND and appends each bound
    /// value to the caller's list in the order of its "?". An empty IN list gives 1=0, or 1=1 for
    /// "!=".
    /// </summary>
    public Kayit() : base(StringComparer.Ordinal) { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) { var m = Metin(alan); return m.Length > 0 ? m : null; }
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => Cevir.Bool(this[alan]);
    public bool Var(string alan) => ContainsKey(alan);

    /// <summary>Kopya döndürür; diğer kaydın anahtarları üstüne yazılır.</summary>
    public Kayit Birlestir(Kayit? diger)
    {
        var k = new Kayit(this);
        if (diger != null) foreach (var (a, v) in diger) k[a] = v;
        return k;
    }
}

public static class KayitUzantilari
{
    public static bool Bos(this object? x) => Cevir.Bos(x);
}

/// <summary>Değer çevirileri.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>null, DBNull, boş metin ve sayısal sıfır "boş" sayılır.</summary>
    public static bool Bos(object? x) => NullVeyaBos(x) || (SayiTuruMu(x!) && Ondalik(x) == 0m);
    public static bool NullVeyaBos(object? x) => x == null || x is DBNull || (x is string s && s.Trim().Length == 0);

    public static bool SayiTuruMu(object? x) => x is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    public static bool SayisalMi(object? x) => SayiTuruMu(x) || (x is string s && decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _));

    public static string Metin(object? x) => x switch
    {
        null or DBNull => "",
        string s => s,
        decimal d => d.ToString(Inv),
        double d => ((decimal)d).ToString(Inv),
        float f => ((decimal)f).ToString(Inv),
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => x.ToString() ?? "",
    };

    public static decimal Ondalik(object? x)
    {
        switch (x)
        {
            case null or DBNull: return 0m;
            case decimal d: return d;
            case double d: return double.IsFinite(d) ? (decimal)d : 0m;
            case float f: return (decimal)f;
            case bool b: return b ? 1m : 0m;
            case string s: return decimal.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out var v) ? v : 0m;
            case IConvertible c: try { return c.ToDecimal(Inv); } catch { return 0m; }
            default: return 0m;
        }
    }

    public static long Tam(object? x) => x switch
    {
        long l => l,
        int i => i,
        _ => (long)Math.Truncate(Ondalik(x)),
    };

    public static bool Bool(object? x) => x switch
    {
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "true" or "evet" or "e",
        _ => Ondalik(x) != 0m,
    };

    /// <summary>yyyy-MM-dd[ HH:mm[:ss]] ya da dd.MM.yyyy metni ya da DateTime; çözülemezse null.</summary>
    public static DateTime? Tarih(object? x)
    {
        if (x is DateTime t) return t;
        var s = Metin(x).Trim();
        if (s.Length == 0) return null;
        string[] bicimler = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm" };
        return DateTime.TryParseExact(s, bicimler, Inv, DateTimeStyles.None, out var d) ? d : null;
    }
}

/// <summary>
/// Sorgu koşulu: "alan" eşitlik (dizi → IN, null → IS NULL), "alan op" karşılaştırma, anahtarsız öğe ham SQL.
/// ":bugun" ve ":+Ngun" / ":-Ngun" bugüne göre tarih olur.
/// </summary>
public class Kosul : IEnumerable<KeyValuePair<string?, object?>>
{
    readonly List<KeyValuePair<string?, object?>> _ogeler = new();

    public void Add(string anahtar, object? deger) => this[anahtar] = deger;
    public void Add(string hamSql) => _ogeler.Add(new(null, hamSql));

    public object? this[string anahtar]
    {
        get => _ogeler.FirstOrDefault(o => o.Key == anahtar).Value;
        set
        {
            int i = _ogeler.FindIndex(o => o.Key == anahtar);
            if (i >= 0) _ogeler[i] = new(anahtar, value); else _ogeler.Add(new(anahtar, value));
        }
    }

    public static Kosul operator +(Kosul? a, Kosul? b)
    {
        var k = new Kosul();
        foreach (var o in (a?._ogeler ?? new()).Concat(b?._ogeler ?? new())) if (o.Key == null) k.Add((string)o.Value!); else k[o.Key] = o.Value;
        return k;
    }

    public IEnumerator<KeyValuePair<string?, object?>> GetEnumerator() => _ogeler.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    static readonly string[] Islecler = { "=", "!=", "<", "<=", ">", ">=" };

    /// <summary>WHERE metni (boşsa "1=1") ve sırasıyla bağlanacak değerler.</summary>
    public string Sql(List<object?> prm)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in _ogeler)
        {
            if (anahtar == null) { parcalar.Add("(" + ham + ")"); continue; }
            var bol = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string alan = "`" + bol[0] + "`", islec = bol.Length > 1 ? bol[1].Trim() : "=";
            if (!Islecler.Contains(islec)) throw new Hata("Geçersiz koşul işleci: " + anahtar);
            var deger = Ozel(ham);
            if (deger == null || deger is DBNull)
                parcalar.Add(alan + (islec == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                var yer = string.Join(", ", ogeler.Select(o => { prm.Add(Ozel(o)); return "?"; }));
                parcalar.Add(ogeler.Count == 0 ? (islec == "!=" ? "1=1" : "1=0") : alan + (islec == "!=" ? " NOT IN (" : " IN (") + yer + ")");
            }
            else { prm.Add(deger); parcalar.Add(alan + " " + islec + " ?"); }
        }
        return parcalar.Count > 0 ? string.Join(" AND ", parcalar) : "1=1";
    }

    static object? Ozel(object? v)
    {
        if (v is not string s || !s.StartsWith(':')) return v;
        if (s == ":bugun") return Tr.Bugun();
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^:([+-]\d+)gun$");
        return m.Success ? Tr.TarihEkle(Tr.Bugun(), int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), "day") : v;
    }
}
