// Stand-in for the CY framework's behaviour registry (CY.Veri): what a sector registers through Davranis.
// The real framework is not part of this repository; this is written from its callers in src/.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// Keeps every sector registration in one dictionary of lists, keyed by a prefix plus the entity or
/// document name. Each registering method appends to its list, and its reading counterpart casts
/// that list back to the expected type in registration order. Each read returns a fresh list, and
/// an unknown key gives an empty one. Dashboard cards are sorted by their order number. Reports,
/// pages and document writers become dictionaries, where ToDictionary throws on a repeated name.
/// </summary>
public delegate Kayit KaydetOnceKanca(Kayit kayit, Kayit? eski, Uygulama app, List<Kayit>? kalemler);
public delegate void KaydetSonraKanca(Kayit kayit, Kayit? eski, Uygulama app, List<Kayit>? kalemler);

/// <summary>Sektörün kayıt kancaları, varsayılanlar, sanal alanlar, renkler, süzgeçler, ekranlar, belgeler ve testleri.</summary>
public sealed class Davranis
{
    readonly Dictionary<string, List<object>> _kayit = new();

    List<T> Liste<T>(string anahtar) => (_kayit.TryGetValue(anahtar, out var l) ? l : new List<object>()).Cast<T>().ToList();
    void Ekle(string anahtar, object deger) { if (!_kayit.TryGetValue(anahtar, out var l)) _kayit[anahtar] = l = new(); l.Add(deger); }

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesap) => Ekle("sanal:" + varlik, (alan, hesap));
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger) => Ekle("varsayilan:" + varlik, (alan, deger));
    public void KaydetOnce(string varlik, KaydetOnceKanca kanca) => Ekle("once:" + varlik, kanca);
    public void KaydetSonra(string varlik, KaydetSonraKanca kanca) => Ekle("sonra:" + varlik, kanca);
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Ekle("silonce:" + varlik, kanca);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> kanca) => Ekle("silsonra:" + varlik, kanca);
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> kosul) => Ekle("liste:" + varlik, kosul);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => Ekle("renk:" + varlik, renk);
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> bolum) => Ekle("detay:" + varlik, bolum);
    public void PanoOzel(int sira, Func<Uygulama, object> kart) => Ekle("pano", (sira, kart));
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Ekle("rapor", (ad, ciz));
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> ciz) => Ekle("sayfa", (ad, ciz));
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => Ekle("belgekosul:" + belge, kosul);
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => Ekle("belge", (belge, yaz));
    public void Baslangic(Action<Uygulama> is_) => Ekle("baslangic", is_);
    public void Demo(Action<Uygulama> is_) => Ekle("demo", is_);
    public void Test(string ad, Action<Uygulama> test) => Ekle("test", (ad, test));

    // ── framework'ün okuduğu kayıtlar ──
    public List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)> Sanallar(string v) => Liste<(string, Func<Kayit, Uygulama, object?>)>("sanal:" + v);
    public List<(string Alan, Func<Uygulama, object?> Deger)> Varsayilanlar(string v) => Liste<(string, Func<Uygulama, object?>)>("varsayilan:" + v);
    public List<KaydetOnceKanca> Oncekiler(string v) => Liste<KaydetOnceKanca>("once:" + v);
    public List<KaydetSonraKanca> Sonrakiler(string v) => Liste<KaydetSonraKanca>("sonra:" + v);
    public List<Action<Kayit, Uygulama>> SilOncekiler(string v) => Liste<Action<Kayit, Uygulama>>("silonce:" + v);
    public List<Action<Kayit, Uygulama>> SilSonrakiler(string v) => Liste<Action<Kayit, Uygulama>>("silsonra:" + v);
    public List<Func<Uygulama, Kosul?>> ListeKosullari(string v) => Liste<Func<Uygulama, Kosul?>>("liste:" + v);
    public List<Func<Kayit, Uygulama, string?>> SatirRenkleri(string v) => Liste<Func<Kayit, Uygulama, string?>>("renk:" + v);
    public List<Func<Kayit, Uygulama, object?>> DetayEkleri(string v) => Liste<Func<Kayit, Uygulama, object?>>("detay:" + v);
    public List<Func<Uygulama, object>> PanoKartlari => Liste<(int Sira, Func<Uygulama, object> Kart)>("pano").OrderBy(x => x.Sira).Select(x => x.Kart).ToList();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar => Liste<(string, Func<Uygulama, SayfaBaglami, object>)>("rapor").ToDictionary(x => x.Item1, x => x.Item2);
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar => Liste<(string, Func<Uygulama, SayfaBaglami, object>)>("sayfa").ToDictionary(x => x.Item1, x => x.Item2);
    public List<Func<Kayit, Uygulama, bool>> BelgeKosullari(string belge) => Liste<Func<Kayit, Uygulama, bool>>("belgekosul:" + belge);
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilar => Liste<(string, Action<BelgeYazici, Kayit, Uygulama>)>("belge").ToDictionary(x => x.Item1, x => x.Item2);
    public List<Action<Uygulama>> Baslangiclar => Liste<Action<Uygulama>>("baslangic");
    public List<Action<Uygulama>> Demolar => Liste<Action<Uygulama>>("demo");
    public List<(string Ad, Action<Uygulama> Test)> Testler => Liste<(string, Action<Uygulama>)>("test");
}
