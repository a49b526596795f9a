// Stand-in for the CY framework's application object (CY.Veri): one SQLite database per firm, opened for a sector.
// The real framework is not part of this repository; this is written from its callers in src/.
using System.Collections;
using System.IO;
using System.Globalization;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>Liste görünümünün bir satırı: sanal alanları hesaplanmış kayıt ve satır rengi.</summary>
public sealed record ListeSatiri(Kayit Kayit, string? Renk);

public sealed record Bildirim(string Tur, string Mesaj);

/// <summary>Oturumdaki kullanıcı; kullanıcı yoksa ya da sistem kipindeyse tam erişim.</summary>
public sealed class Kimlik
{
    readonly Uygulama _app;
    internal Kimlik(Uygulama app) { _app = app; }

    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string? Rol => Kullanici?.MetinVeyaNull("rol");
    public bool SistemKipinde { get; set; }

    /// <summary>Kullanıcı kimliğiyle oturum açar; null ile çıkar.</summary>
    public void Gir(long? kullaniciId) => Kullanici = kullaniciId is { } id ? _app.Bul("kullanici", id) ?? throw new Hata("Kullanıcı bulunamadı.") : null;

    public bool Izin(string varlik, string islem)
    {
        if (Kullanici == null || SistemKipinde || string.IsNullOrEmpty(Rol)) return true;
        return islem != "yaz" || _app.Sema.Varliklar.TryGetValue(varlik, out var v) && v.Yazanlar.Contains(Rol);
    }
}

public sealed class Uygulama : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public Db Db { get; }
    public Sema Sema { get; }
    public Davranis Davranis { get; }
    public ArayuzSektoru Sektor { get; }
    public Kimlik Kimlik { get; }
    public string Dosya { get; }
    public List<Bildirim> Bildirimler { get; } = new();
    public event Action<Bildirim>? Bildirildi;

    Uygulama(string dosya, ArayuzSektoru sektor)
    {
        Dosya = dosya;
        Sektor = sektor;
        var asm = sektor.GetType().Assembly;
        var kaynak = asm.GetManifestResourceNames().First(n => n.EndsWith("Sema.json", StringComparison.Ordinal));
        using (var r = new StreamReader(asm.GetManifestResourceStream(kaynak)!)) Sema = Sema.Oku(r.ReadToEnd());
        Db = new Db(dosya);
        Kimlik = new Kimlik(this);
        Davranis = new Davranis();
    }

    /// <summary>
    /// Firmanın veritabanını sektör için açar: eksik tablo ve sütunları şemadan kurar, davranışları kaydeder,
    /// başlangıç kancalarını çalıştırır; <paramref name="demo"/> ise ve dosya yeniyse demo verisini yükler.
    /// </summary>
    public static Uygulama Ac(string dosya, ArayuzSektoru sektor, bool demo = false)
    {
        bool yeni = !File.Exists(dosya);
        var app = new Uygulama(dosya, sektor);
        app.SemaKur();
        sektor.Davranislar(app.Davranis);
        // Davranış ile kaydedilen sanal alanlar şemada yoksa da tanıma eklenir.
        foreach (var v in app.Sema.Varliklar.Values)
            foreach (var (alan, _) in app.Davranis.Sanallar(v.Ad))
                v.Alanlar.TryAdd(alan, new AlanTanim { Ad = alan, Etiket = alan, Sanal = true });
        foreach (var b in app.Davranis.Baslangiclar) b(app);
        if (yeni && demo) app.Db.Islem(() => { foreach (var d in app.Davranis.Demolar) d(app); });
        return app;
    }

    public void Dispose() => Db.Dispose();

    /// <summary>Firma klasörünün (veritabanı dosyasının klasörü) alt klasörü; yoksa kurulur.</summary>
    public string Klasor(string alt) => Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Dosya))!, alt)).FullName;

    static string SutunTuru(string tip) => tip switch
    {
        "tam" or "evethayir" or "iliski" => "INTEGER",
        "ondalik" or "para" => "NUMERIC",
        _ => "TEXT",
    };

    void SemaKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var v in Sema.Varliklar.Values)
        {
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `" + v.Ad + "` (`id` INTEGER PRIMARY KEY)");
            var mevcut = Db.Satirlar("PRAGMA table_info(`" + v.Ad + "`)").Select(s => s.Metin("name")).ToHashSet();
            foreach (var a in v.Alanlar.Values.Where(a => !a.Sanal && !mevcut.Contains(a.Ad)))
                Db.Sorgu("ALTER TABLE `" + v.Ad + "` ADD COLUMN `" + a.Ad + "` " + SutunTuru(a.Tip));
        }
    }

    public VarlikTanim Varlik(string ad)
    {
        if (!Sema.Varliklar.TryGetValue(ad, out var v)) throw new Hata("Şemada \"" + ad + "\" varlığı yok.");
        return v;
    }

    // ── sorgular: rol süzgeci uygulanmaz, sanal alan hesaplanmaz ──

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? siralama = null, int sinir = 0)
    {
        var prm = new List<object?>();
        var sql = "SELECT * FROM `" + Varlik(varlik).Ad + "` WHERE " + (kosul ?? new Kosul()).Sql(prm)
            + " ORDER BY " + (string.IsNullOrWhiteSpace(siralama) ? "`id` ASC" : siralama) + (sinir > 0 ? " LIMIT " + sinir.ToString(Inv) : "");
        return Db.Satirlar(sql, prm.ToArray());
    }

    public Kayit? Bul(string varlik, long id) => Db.Satir("SELECT * FROM `" + Varlik(varlik).Ad + "` WHERE `id` = ?", id);

    public int Say(string varlik, Kosul? kosul = null)
    {
        var prm = new List<object?>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM `" + Varlik(varlik).Ad + "` WHERE " + (kosul ?? new Kosul()).Sql(prm), prm.ToArray());
    }

    public List<Kayit> Kalemler(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (v.KalemVarlik == null) return new List<Kayit>();
        return Db.Satirlar("SELECT * FROM `" + v.KalemVarlik + "` WHERE `" + v.KalemBag + "` = ? ORDER BY `id` ASC", id);
    }

    /// <summary>
    /// Liste görünümünün satırları: oturumdaki rolün ListeKosul'u ve verilen süzgeç, ardından sanal alanlar,
    /// ardından satır rengi. WPF listesi ve testler bunu kullanır.
    /// </summary>
    public List<ListeSatiri> ListeSatirlari(string varlik, Kosul? suzgec = null, string? siralama = null)
    {
        var kosul = suzgec ?? new Kosul();
        foreach (var lk in Davranis.ListeKosullari(varlik)) kosul += lk(this);
        return Listele(varlik, kosul, siralama).Select(SatirHazirla(varlik)).ToList();
    }

    /// <summary>Tek kaydı liste satırı gibi hazırlar: sanal alanlar ve renk.</summary>
    public Func<Kayit, ListeSatiri> SatirHazirla(string varlik)
    {
        var sanallar = Davranis.Sanallar(varlik);
        var renkler = Davranis.SatirRenkleri(varlik);
        return k =>
        {
            foreach (var (alan, hesap) in sanallar) k[alan] = hesap(k, this);
            string? renk = null;
            foreach (var r in renkler) renk = r(k, this) ?? renk;
            return new ListeSatiri(k, renk);
        };
    }

    // ── kaydetme ──

    public long Kaydet(string varlik, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? kaydet = null)
    {
        var v = Varlik(varlik);
        kaydet ??= new KaydetSecenek();
        var kalemListe = kalemler?.Select(k => new Kayit(k)).ToList();
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit? eski = null;
            if (id is { } i && i != 0) eski = Bul(varlik, i) ?? throw new Hata(v.Etiket + " kaydı bulunamadı (#" + i.ToString(Inv) + ").");
            var k = eski != null ? eski.Birlestir(veri) : new Kayit(veri);
            if (eski == null) { k.Remove("id"); VarsayilanlariDoldur(varlik, k); }
            foreach (var once in Davranis.Oncekiler(varlik)) k = once(k, eski, this, kalemListe) ?? k;
            if (kaydet.Denetim) Denetle(v, k);

            var yaz = Saklanacak(v, k);
            long kid;
            if (eski != null) { kid = eski.Id; Db.Guncelle(v.Ad, yaz, kid); }
            else
            {
                kid = Db.Ekle(v.Ad, yaz);
                foreach (var a in v.Alanlar.Values.Where(a => a.Tip == "numara" && Cevir.NullVeyaBos(k[a.Ad])))
                    Db.Guncelle(v.Ad, new Kayit { [a.Ad] = (a.Onek ?? "") + kid.ToString("00000", Inv) }, kid);
            }
            if (v.KalemVarlik != null && kalemListe != null)
            {
                var kv = Varlik(v.KalemVarlik);
                Db.Sorgu("DELETE FROM `" + kv.Ad + "` WHERE `" + v.KalemBag + "` = ?", kid);
                foreach (var kalem in kalemListe)
                {
                    var ky = Saklanacak(kv, kalem);
                    ky[v.KalemBag!] = kid;
                    ky.Remove("id");
                    kalem["id"] = Db.Ekle(kv.Ad, ky);
                }
            }
            Hesapla(v, kid);

            var sonrakiler = Davranis.Sonrakiler(varlik);
            if (sonrakiler.Count > 0)
            {
                var son = Bul(varlik, kid)!;
                foreach (var sonra in sonrakiler) sonra(son, eski, this, kalemListe);
            }
            sonuc = kid;
        });
        if (!kaydet.Sessiz)
        {
            Bildir("basari", v.Etiket + " kaydedildi.");
            KayitIslemleri.Duyur(varlik, sonuc);
        }
        return sonuc;
    }

    /// <summary>Yeni kaydın boş alanlarını doldurur: önce kayıtlı Varsayilan'lar, sonra şemadaki varsayılanlar.</summary>
    public Kayit VarsayilanlariDoldur(string varlik, Kayit k)
    {
        foreach (var (alan, deger) in Davranis.Varsayilanlar(varlik)) if (Cevir.NullVeyaBos(k[alan])) k[alan] = deger(this);
        foreach (var a in Varlik(varlik).Alanlar.Values) if (a.Varsayilan != null && Cevir.NullVeyaBos(k[a.Ad])) k[a.Ad] = a.Varsayilan;
        return k;
    }

    /// <summary>Kaydın şemada saklanan alanları, saklama biçiminde.</summary>
    static Kayit Saklanacak(VarlikTanim v, Kayit k)
    {
        var yaz = new Kayit();
        foreach (var a in v.Alanlar.Values.Where(a => !a.Sanal && k.ContainsKey(a.Ad))) yaz[a.Ad] = Sakla(a, k[a.Ad]);
        return yaz;
    }

    /// <summary>Kalem tutarları (miktar × birim fiyat, KDV) ve üst kaydın genel toplamı.</summary>
    void Hesapla(VarlikTanim v, long id)
    {
        if (v.KalemVarlik == null) return;
        var kv = Varlik(v.KalemVarlik);
        if (!kv.Alanlar.ContainsKey("miktar") || !kv.Alanlar.ContainsKey("birim_fiyat")) return;
        decimal genel = 0;
        foreach (var kalem in Kalemler(v.Ad, id))
        {
            var tutar = Math.Round(kalem.Ondalik("miktar") * kalem.Ondalik("birim_fiyat"), 2, MidpointRounding.AwayFromZero);
            var kdv = Math.Round(tutar * kalem.Ondalik("kdv_orani") / 100m, 2, MidpointRounding.AwayFromZero);
            Db.Guncelle(kv.Ad, new Kayit { ["tutar"] = tutar, ["kdv"] = kdv }, kalem.Id);
            genel += tutar + kdv;
        }
        if (v.Alanlar.ContainsKey("genel_toplam")) Db.Guncelle(v.Ad, new Kayit { ["genel_toplam"] = genel }, id);
    }

    void Denetle(VarlikTanim v, Kayit k)
    {
        var hatalar = new Dictionary<string, string>();
        foreach (var a in v.Alanlar.Values.Where(a => !a.Sanal))
        {
            var d = k[a.Ad];
            if (a.Zorunlu && (a.Tip == "iliski" ? Cevir.Bos(d) : Cevir.NullVeyaBos(d))) { hatalar[a.Ad] = a.Etiket + " zorunludur."; continue; }
            if (Cevir.NullVeyaBos(d)) continue;
            bool uygun = a.Tip switch
            {
                "tam" or "ondalik" or "para" or "iliski" or "evethayir" => Cevir.SayisalMi(d) || d is bool,
                "tarih" or "tarihsaat" => Cevir.Tarih(d) != null,
                _ => true,
            };
            if (!uygun) hatalar[a.Ad] = a.Etiket + " için geçersiz değer: " + Cevir.Metin(d);
        }
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    /// <summary>Değeri alan türünün saklama biçimine çevirir.</summary>
    static object? Sakla(AlanTanim a, object? d)
    {
        if (d is IEnumerable e and not string) d = string.Join(",", e.Cast<object?>().Select(Cevir.Metin));
        if (Cevir.NullVeyaBos(d)) return null;
        return a.Tip switch
        {
            "tam" => Cevir.SayisalMi(d) ? Cevir.Tam(d) : d,
            "iliski" => Cevir.Bos(d) ? null : Cevir.SayisalMi(d) ? Cevir.Tam(d) : d,
            "evethayir" => Cevir.Bool(d) ? 1L : 0L,
            "ondalik" or "para" => Cevir.SayisalMi(d) || d is bool ? Cevir.Ondalik(d) : d,
            "tarih" => Cevir.Tarih(d) is { } t ? t.ToString("yyyy-MM-dd", Inv) : d,
            "tarihsaat" => Cevir.Tarih(d) is { } t ? t.ToString("yyyy-MM-dd HH:mm:ss", Inv) : d,
            _ => Cevir.Metin(d),
        };
    }

    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        Db.Islem(() =>
        {
            var k = Bul(varlik, id) ?? throw new Hata(v.Etiket + " kaydı bulunamadı.");
            foreach (var once in Davranis.SilOncekiler(varlik)) once(k, this);
            if (v.KalemVarlik != null) Db.Sorgu("DELETE FROM `" + v.KalemVarlik + "` WHERE `" + v.KalemBag + "` = ?", id);
            Db.Sorgu("DELETE FROM `" + v.Ad + "` WHERE `id` = ?", id);
            foreach (var sonra in Davranis.SilSonrakiler(varlik)) sonra(k, this);
        });
        KayitIslemleri.Duyur(varlik, id);
    }

    // ── gösterim ──

    /// <summary>Alan değerinin görünen metni: seçenek etiketi, Evet/Hayır, gg.aa.yyyy, ilişkili kaydın adı.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return "";
        if (!Varlik(varlik).Alanlar.TryGetValue(alan, out var a)) return Cevir.Metin(deger);
        string Etiket(string x) => a.Secenekler != null && a.Secenekler.TryGetValue(x, out var e) ? e : x;
        return a.Tip switch
        {
            "secim" => Etiket(Cevir.Metin(deger)),
            "coklusecim" => string.Join(", ", Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Etiket)),
            "evethayir" => Cevir.Bool(deger) ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(deger),
            "tarihsaat" => Tr.TarihSaatBicim(deger),
            "iliski" => a.Iliski != null ? GorunumAdi(a.Iliski, Cevir.Tam(deger)) : Cevir.Metin(deger),
            "para" => Tr.ParaBicim(deger),
            "ondalik" => Tr.SayiKisa(deger, 4),
            _ => Cevir.Metin(deger),
        };
    }

    /// <summary>Kaydın şemadaki görünüm alanı.</summary>
    public string GorunumAdi(string varlik, long id) =>
        id == 0 ? "" : Bul(varlik, id) is { } k ? GorunumAdi(varlik, k) : "#" + id.ToString(Inv);

    /// <summary>Elde olan kaydın görünüm adı; kaydı yeniden okumaz.</summary>
    public string GorunumAdi(string varlik, Kayit k)
    {
        var v = Varlik(varlik);
        var ad = v.Gorunum != null ? Goster(varlik, v.Gorunum, k[v.Gorunum]) : "";
        return ad.Length > 0 ? ad : v.Etiket + " #" + k.Id.ToString(Inv);
    }

    // ── sektör ayarları ──

    public string? AyarOku(string anahtar) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar);
    public void AyarYaz(string anahtar, string? deger) => Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, deger);

    public object? SektorAyar(string anahtar, object? varsayilan) => AyarOku(anahtar) is { Length: > 0 } m ? m : varsayilan;
    public long SektorAyarTam(string anahtar, long varsayilan) => AyarOku(anahtar) is { Length: > 0 } m && Cevir.SayisalMi(m) ? Cevir.Tam(m) : varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => AyarOku(anahtar) is { Length: > 0 } m && Cevir.SayisalMi(m.Replace(',', '.')) ? Cevir.Ondalik(m) : varsayilan;
    public string SektorAyarMetin(string anahtar, string varsayilan) => AyarOku(anahtar) ?? varsayilan;

    // ── bildirim ve doğrulama ──

    public void Bildir(string tur, string mesaj)
    {
        var b = new Bildirim(tur, mesaj);
        Bildirimler.Add(b);
        Bildirildi?.Invoke(b);
    }

    /// <summary>Doğrulama testlerinin iddiası: koşul yanlışsa hata fırlatır.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new DogrulamaBasarisiz(mesaj);
    }
}

public sealed class DogrulamaBasarisiz : Exception
{
    public DogrulamaBasarisiz(string mesaj) : base(mesaj) { }
}
