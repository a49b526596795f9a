// Stand-in for the CY framework's database access (CY.Veri), on SQLite.
// The real framework is not part of this repository; this is written from its callers in src/.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// Programın SQL'ini yazıldığı gibi çalıştırır: ters tırnaklı adlar ve sırayla bağlanan "?" yer tutucuları.
/// </summary>
public sealed class Db : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly SqliteConnection _baglanti;
    SqliteTransaction? _islem;
    int _derinlik;

    public Db(string dosya)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        _baglanti.Open();
    }

    public void Dispose() => _baglanti.Dispose();

    /// <summary>Tırnak dışındaki "?" işaretlerini @p0, @p1 … adlı parametrelere çevirir.</summary>
    static string ParametreleriAdlandir(string sql)
    {
        var sb = new StringBuilder();
        char? tirnak = null;
        int n = 0;
        foreach (char c in sql)
        {
            if (tirnak != null) { if (c == tirnak) tirnak = null; sb.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; sb.Append(c); }
            else if (c == '?') sb.Append("@p").Append(n++.ToString(Inv));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static object Bagla(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        decimal d => (double)d,
        bool b => b ? 1L : 0L,
        DateTime t => Cevir.Metin(t),
        int i => (long)i,
        _ => v,
    };

    static object? Oku(object? v) => v switch
    {
        null or DBNull => null,
        double d => (decimal)d,
        byte[] b => b,
        _ => v,
    };

    SqliteCommand Komut(string sql, object?[] prm)
    {
        var k = _baglanti.CreateCommand();
        k.CommandText = ParametreleriAdlandir(sql);
        k.Transaction = _islem;
        for (int i = 0; i < prm.Length; i++) k.Parameters.AddWithValue("@p" + i.ToString(Inv), Bagla(prm[i]));
        return k;
    }

    /// <summary>Sonuç döndürmeyen komut; etkilenen satır sayısı.</summary>
    public int Sorgu(string sql, params object?[] prm) { using var k = Komut(sql, prm); return k.ExecuteNonQuery(); }

    public object? Deger(string sql, params object?[] prm) { using var k = Komut(sql, prm); return Oku(k.ExecuteScalar()); }
    public long DegerTam(string sql, params object?[] prm) => Cevir.Tam(Deger(sql, prm));
    public decimal DegerOndalik(string sql, params object?[] prm) => Cevir.Ondalik(Deger(sql, prm));
    public string? DegerMetin(string sql, params object?[] prm) => Deger(sql, prm) is { } v ? Cevir.Metin(v) : null;

    public List<long> KolonTam(string sql, params object?[] prm) => Satirlar(sql, prm).Select(s => Cevir.Tam(s.Values.FirstOrDefault())).ToList();
    public Kayit? Satir(string sql, params object?[] prm) => Satirlar(sql, prm).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] prm)
    {
        using var k = Komut(sql, prm);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r.GetValue(i));
            liste.Add(s);
        }
        return liste;
    }

    /// <summary>Kayıttaki alanları id'si verilen satıra yazar; kanca çalıştırmaz.</summary>
    public void Guncelle(string tablo, Kayit alanlar, long id)
    {
        if (alanlar.Count == 0) return;
        var prm = alanlar.Values.Append(id).ToArray();
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", alanlar.Keys.Select(a => "`" + a + "` = ?")) + " WHERE `id` = ?", prm);
    }

    public long Ekle(string tablo, Kayit alanlar)
    {
        Sorgu(alanlar.Count == 0 ? "INSERT INTO `" + tablo + "` DEFAULT VALUES"
            : "INSERT INTO `" + tablo + "` (" + string.Join(", ", alanlar.Keys.Select(a => "`" + a + "`")) + ") VALUES (" + string.Join(", ", alanlar.Keys.Select(_ => "?")) + ")",
            alanlar.Values.ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>İşlem içinde çalıştırır; iç içe çağrılar dıştakine katılır, hata bütün işlemi geri alır.</summary>
    public void Islem(Action is_)
    {
        if (_derinlik > 0) { _derinlik++; try { is_(); } finally { _derinlik--; } return; }
        _islem = _baglanti.BeginTransaction();
        _derinlik = 1;
        try { is_(); _islem.Commit(); }
        catch { _islem.Rollback(); throw; }
        finally { _islem.Dispose(); _islem = null; _derinlik = 0; }
    }
}
