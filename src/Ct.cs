using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;

namespace CevreTerminPro;

/// <summary>
/// Static holder for all helpers and hooks; its only mutable state is the thread-static
/// compliance-score cache near the end of the class.
/// </summary>
public static class Ct {
  /// <summary>
  /// Every number and date that is parsed or formatted here goes through the invariant culture, so
  /// stored text such as "1000.5" or "yyyy-MM-dd" does not depend on the server's regional
  /// settings.
  /// </summary>
  internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  // çeviriler / aylar
  public static readonly string[] Aylar = { "", "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
  /// <summary>
  /// The keys ek1 and ek2 are the stored scope codes. AfrTesisler and TesisPuan compare against
  /// them, and TesisPuan gives any other value, including null, the kapasite_diger points.
  /// </summary>
  public static readonly Dictionary<string, string> Kapsam = new Dictionary<string, string> { { "ek1", "Ek-1" }, { "ek2", "Ek-2" }, { "kapsam_disi", "Kapsam dışı" } };
  /// <summary>
  /// BelgeSonra writes three of these keys (cevre_izni, cevre_izin_lisans, gfb) into a facility's
  /// izin_durumu, so renaming a key also needs a change in the BelgeTesis table.
  /// </summary>
  public static readonly Dictionary<string, string> IzinDurumu = new Dictionary<string, string> { { "basvuru", "Başvuru aşamasında" }, { "gfb", "Geçici faaliyet belgesi (GFB)" }, { "cevre_izni", "Çevre izni" }, { "cevre_izin_lisans", "Çevre izin ve lisansı" }, { "muaf", "İzinden muaf" } };
  /// <summary>
  /// ZiyaretSonra keeps a checklist line's category only if it is a key here. Any other category is
  /// stored as "diger" on the new nonconformity.
  /// </summary>
  public static readonly Dictionary<string, string> UygKategori = new Dictionary<string, string> { { "atik", "Atık" }, { "emisyon", "Emisyon" }, { "atiksu", "Atıksu" }, { "gurultu", "Gürültü" }, { "kimyasal_depolama", "Kimyasal depolama" }, { "belge", "Belge / kayıt" }, { "sifir_atik", "Sıfır atık" }, { "diger", "Diğer" } };
  /// <summary>
  /// Label per measurement type, used in report summaries and nonconformity text. When a type has
  /// no entry, the raw code is shown.
  /// </summary>
  public static readonly Dictionary<string, string> OlcumTur = new Dictionary<string, string> { { "baca_emisyon", "Baca gazı emisyonu" }, { "imisyon", "İmisyon (hava kalitesi)" }, { "atiksu", "Atıksu analizi" }, { "gurultu", "Gürültü ölçümü" }, { "diger", "Diğer" } };
  /// <summary>
  /// Measurement type mapped to the obligation template code whose deadline OlcumSonra closes or
  /// opens. "diger" has no entry, so measurements of that type never touch deadlines.
  /// </summary>
  public static readonly Dictionary<string, string> OlcumSablon = new Dictionary<string, string> { { "baca_emisyon", "EMS-OLC" }, { "imisyon", "IMS-OLC" }, { "atiksu", "ATS-ANL" }, { "gurultu", "GRL-OLC" } };
  /// <summary>
  /// Category given to a nonconformity that an exceedance creates. Stack-gas and ambient-air
  /// measurements both map to "emisyon", and unknown types fall back to "diger".
  /// </summary>
  public static readonly Dictionary<string, string> OlcumKategori = new Dictionary<string, string> { { "baca_emisyon", "emisyon" }, { "imisyon", "emisyon" }, { "atiksu", "atiksu" }, { "gurultu", "gurultu" }, { "diger", "diger" } };
  /// <summary>
  /// Regulation text copied into mevzuat_maddesi of the nonconformity that OlcumSonra opens.
  /// "diger" maps to an empty string, which gives the same result as a missing key.
  /// </summary>
  public static readonly Dictionary<string, string> OlcumDayanak = new Dictionary<string, string> {
    { "baca_emisyon", "Sanayi Kaynaklı Hava Kirliliğinin Kontrolü Yönetmeliği" },
    { "imisyon", "Sanayi Kaynaklı Hava Kirliliğinin Kontrolü Yönetmeliği" },
    { "atiksu", "Su Kirliliği Kontrolü Yönetmeliği" },
    { "gurultu", "Çevresel Gürültünün Değerlendirilmesi ve Yönetimi Yönetmeliği" },
    { "diger", "" } };
  /// <summary>
  /// Facility date columns that a "tarihe_bagli" template may depend on. The keys are read directly
  /// as column names from the facility record, and the values are used only as labels.
  /// </summary>
  public static readonly Dictionary<string, string> BagliAlan = new Dictionary<string, string> { { "izin_bitis", "Çevre izni / GFB bitiş tarihi" }, { "atik_yonetim_plani_tarihi", "Atık yönetim planı onay tarihi" }, { "sifir_atik_belge_tarihi", "Sıfır atık belgesi tarihi" } };
  /// <summary>
  /// Labels for the status keys that TerminZaman returns. ZamanRenk uses the same key set.
  /// </summary>
  public static readonly Dictionary<string, string> Zaman = new Dictionary<string, string> { { "bekliyor", "Bekliyor" }, { "yaklasan", "Yaklaşan" }, { "gecikti", "Gecikti" }, { "zamaninda", "Zamanında" }, { "gec", "Geç tamamlandı" }, { "kapali", "Kapalı" } };
  /// <summary>
  /// Display colour for each TerminZaman status. A key missing here would leave that status without
  /// a colour.
  /// </summary>
  public static readonly Dictionary<string, string> ZamanRenk = new Dictionary<string, string> { { "bekliyor", "mavi" }, { "yaklasan", "sari" }, { "gecikti", "kirmizi" }, { "zamaninda", "yesil" }, { "gec", "turuncu" }, { "kapali", "gri" } };
  /// <summary>
  /// Activity-report statuses. Reaching ecbs_yuklendi locks the report in FaaliyetOnce and closes
  /// the monthly report deadline in FaaliyetSonra.
  /// </summary>
  public static readonly Dictionary<string, string> AfrDurum = new Dictionary<string, string> { { "taslak", "Taslak" }, { "hazir", "Hazır" }, { "musteri_onayinda", "Müşteri onayında" }, { "ecbs_yuklendi", "EÇBS'ye yüklendi" }, { "iade", "İade / düzeltme" } };
  /// <summary>
  /// Colour per activity-report status, with the same keys as AfrDurum.
  /// </summary>
  public static readonly Dictionary<string, string> AfrRenk = new Dictionary<string, string> { { "taslak", "sari" }, { "hazir", "mavi" }, { "musteri_onayinda", "mor" }, { "ecbs_yuklendi", "yesil" }, { "iade", "kirmizi" } };
  /// <summary>
  /// The nonconformity statuses that count as still open. RaporDoldur and Uyum spell out the same
  /// three values inside their SQL instead of using this array.
  /// </summary>
  public static readonly string[] UygAcik = { "acik", "musteride", "dogrulama_bekliyor" };
  // renkler / durumlar
  public const string Kirmizi = "kirmizi", Sari = "sari", Gri = "gri", Mavi = "mavi", Yesil = "yesil";
  /// <summary>
  /// Shared status codes, so that comparisons elsewhere do not repeat string literals.
  /// </summary>
  public const string Tamamlandi = "tamamlandi", EcbsYuklendi = "ecbs_yuklendi", Kapandi = "kapandi", Iptal = "iptal", Kritik = "kritik", DogrulamaBekliyor = "dogrulama_bekliyor", AsimVar = "asim_var", Kesildi = "kesildi", KismiOdendi = "kismi_odendi", Taslak = "taslak";

  /// <summary>
  /// Waste codes keyed in dashed form. A trailing '*' in the label marks a hazardous code, and
  /// AtikTehlikeli reads that character, so the asterisk is data that changes behaviour.
  /// </summary>
  public static readonly Dictionary<string, string> AtikKodlari = new Dictionary<string, string> {
    {"02-03-04","02 03 04 — Tüketime ya da işlemeye uygun olmayan maddeler"},
    {"03-01-05","03 01 05 — Talaş, yonga, kırpıntı, kereste ve kontrplak"},
    {"04-02-22","04 02 22 — İşlenmiş tekstil liflerinden kaynaklanan atıklar"},
    {"08-01-11","08 01 11* — Organik çözücü ya da tehlikeli madde içeren atık boya ve vernikler"},
    {"08-03-18","08 03 18 — Atık baskı tonerleri (08 03 17 dışındakiler)"},
    {"10-09-03","10 09 03 — Fırın cürufları"},
    {"12-01-01","12 01 01 — Demir metal çapakları ve talaşları"},
    {"12-01-03","12 01 03 — Demir dışı metal çapak ve talaşları"},
    {"12-01-09","12 01 09* — Halojen içermeyen işleme emülsiyon ve solüsyonları"},
    {"13-02-05","13 02 05* — Mineral esaslı, klor içermeyen motor, şanzıman ve yağlama yağları"},
    {"13-02-08","13 02 08* — Diğer motor, şanzıman ve yağlama yağları"},
    {"14-06-03","14 06 03* — Diğer çözücüler ve çözücü karışımları"},
    {"15-01-01","15 01 01 — Kâğıt ve karton ambalaj"},
    {"15-01-02","15 01 02 — Plastik ambalaj"},
    {"15-01-03","15 01 03 — Ahşap ambalaj"},
    {"15-01-04","15 01 04 — Metalik ambalaj"},
    {"15-01-10","15 01 10* — Tehlikeli madde kalıntısı içeren ya da kontamine ambalajlar"},
    {"15-02-02","15 02 02* — Tehlikeli maddelerle kirlenmiş emiciler, filtreler, bezler, koruyucu giysiler"},
    {"16-01-07","16 01 07* — Yağ filtreleri"},
    {"16-02-13","16 02 13* — Tehlikeli parçalar içeren ıskarta ekipmanlar"},
    {"16-05-06","16 05 06* — Tehlikeli madde içeren laboratuvar kimyasalları"},
    {"16-06-01","16 06 01* — Kurşunlu piller"},
    {"17-04-05","17 04 05 — Demir ve çelik"},
    {"19-08-13","19 08 13* — Endüstriyel atıksu arıtımından tehlikeli madde içeren çamurlar"},
    {"19-08-14","19 08 14 — Endüstriyel atıksu arıtma çamurları (19 08 13 dışındakiler)"},
    {"20-01-01","20 01 01 — Kâğıt ve karton"},
    {"20-01-21","20 01 21* — Flüoresan lambalar ve diğer cıva içeren atıklar"},
    {"20-03-01","20 03 01 — Karışık belediye atıkları"},
  };

  /// <summary>
  /// Matches "field in list" and "field icerir value". Field names are limited to lowercase ASCII
  /// letters, digits and underscore, and the third group takes the rest of the clause.
  /// </summary>
  static readonly Regex IfadeListe = new Regex(@"^([a-z0-9_]+)\s+(in|icerir)\s+(.+)$", RegexOptions.Compiled);
  /// <summary>
  /// Matches the comparison forms. The two-character operators come first in the alternation so
  /// that "&gt;=" is captured whole rather than as "&gt;" followed by "=5". Example:
  /// "yillik_tehlikeli_atik_kg &gt;= 1000" gives field, "&gt;=" and "1000".
  /// </summary>
  static readonly Regex IfadeKarsilastirma = new Regex(@"^([a-z0-9_]+)\s*(!=|>=|<=|=|>|<)\s*(.+)$", RegexOptions.Compiled);
  /// <summary>
  /// Save options with Sessiz set and Denetim cleared. SablonYukle and TerminEkle use them, while
  /// the other writes use KaydetSecenek.SessizSecenek.
  /// </summary>
  static readonly KaydetSecenek SessizDenetimsiz = new KaydetSecenek { Sessiz = true, Denetim = false };

  // ------------------------------- çekirdek -------------------------------
  public static string Metin(object x) { return x == null || x is DBNull ? "" : Cevir.Metin(x).Trim(); }
  /// <summary>
  /// Rounds halves away from zero rather than to even. With no decimals 2.5 becomes 3, and with two
  /// decimals 0.125 becomes 0.13, which is the behaviour the money and hour figures here depend on.
  /// </summary>
  public static decimal Yuvarla(decimal x, int basamak = 0) { return Math.Round(x, basamak, MidpointRounding.AwayFromZero); }

  public static string Bugun() { return Tr.Bugun(); }
  /// <summary>
  /// Current month as "yyyy-MM", taken from Saat.Bugun.
  /// </summary>
  public static string BuAy() { return Saat.Bugun.ToString("yyyy-MM", Inv); }
  /// <summary>
  /// Turns date text into a DateTime with no time part. If the text cannot be read, the result is
  /// Saat.Bugun, so every helper built on Gun treats unreadable input as today instead of failing.
  /// </summary>
  public static DateTime Gun(string tarih) {
    string s = tarih ?? "";
    DateTime d;
    // Only the first ten characters are parsed exactly, so a timestamp such as "yyyy-MM-dd
    // HH:mm:ss" gives its date without depending on culture.
    if (s.Length >= 10 && DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd", Inv, DateTimeStyles.None, out d)) return d;
    // A looser parse through Cevir.Tarih covers other formats. Its time part is dropped on the
    // next step.
    DateTime? t = Cevir.Tarih(s);
    return t.HasValue ? t.Value.Date : Saat.Bugun;
  }
  /// <summary>
  /// Formats a date back into the canonical sortable text that every ordinal comparison here relies
  /// on.
  /// </summary>
  public static string GunMetni(DateTime t) { return t.ToString("yyyy-MM-dd", Inv); }
  public static string GunEkle(string tarih, int gun) { return GunMetni(Gun(tarih).AddDays(gun)); }
  /// <summary>
  /// Whole days from a to b, positive when b is later. Both sides are already midnight dates, so
  /// the cast does not truncate partial days.
  /// </summary>
  public static int GunFarki(string a, string b) { return (int)(Gun(b) - Gun(a)).TotalDays; }
  /// <summary>
  /// Counts months from year zero, adds ay, splits the total back into year and month, and then
  /// clamps the day. Example: month 11 of year Y plus 3 gives 12Y+13, which is year Y+1, month 2,
  /// and day 31 becomes the last day of that February. Negative ay works the same way: month 1
  /// minus 1 becomes month 12 of the year before.
  /// </summary>
  public static string AyEkle(string tarih, int ay) {
    DateTime g = Gun(tarih);
    int toplam = g.Year * 12 + (g.Month - 1) + ay;
    int yil = toplam / 12, m = toplam % 12 + 1;
    int gunSay = DateTime.DaysInMonth(yil, m);
    // The day is clamped so that a day past the target month's length gives that month's last day
    // instead of an invalid date.
    return new DateTime(yil, m, Math.Min(g.Day, gunSay)).ToString("yyyy-MM-dd", Inv);
  }
  /// <summary>
  /// Shifts a "yyyy-MM" period by n months. Adding "-01" keeps the day clamp from ever applying and
  /// gives Gun the ten characters its exact parse needs.
  /// </summary>
  public static string DonemEkle(string ym, int n) { return AyEkle(ym + "-01", n).Substring(0, 7); }
  /// <summary>
  /// Last day of the period as "yyyy-MM-dd". This is the inclusive upper bound used by the monthly
  /// queries.
  /// </summary>
  public static string AySon(string ym) { DateTime g = Gun(ym + "-01"); return GunMetni(new DateTime(g.Year, g.Month, DateTime.DaysInMonth(g.Year, g.Month))); }
  /// <summary>
  /// Number of days in the period, the denominator of the accrual proration.
  /// </summary>
  public static int AyGunSayisi(string ym) { DateTime g = Gun(ym + "-01"); return DateTime.DaysInMonth(g.Year, g.Month); }
  /// <summary>
  /// Input that is not "dddd-dd" comes back unchanged, and null comes back as an empty string.
  /// Month digits outside 1–12 pass this regex and are shown as digits instead of a name.
  /// </summary>
  public static string DonemAdi(string ym) {
    if (string.IsNullOrEmpty(ym) || !Regex.IsMatch(ym, @"^\d{4}-\d{2}$")) return ym ?? "";
    int ay = int.Parse(ym.Substring(5, 2), Inv);
    return (ay >= 1 && ay <= 12 ? Aylar[ay] : ym.Substring(5, 2)) + " " + ym.Substring(0, 4);
  }
  /// <summary>
  /// Expects a period that passes DonemGecerli, because the month digits index Aylar directly. The
  /// year is reduced to its last two digits.
  /// </summary>
  public static string KisaAy(string ym) { return Tr.AltMetin(Aylar[int.Parse(ym.Substring(5, 2), Inv)], 0, 3) + " " + ym.Substring(2, 2); }
  /// <summary>
  /// The upload deadline is day 15 of the month after the period. It is written into
  /// faaliyet_raporu.son_yukleme_tarihi and compared with the actual upload date.
  /// </summary>
  public static string SonYukleme(string ym) { return DonemEkle(ym, 1) + "-15"; }
  /// <summary>
  /// Stricter than the DonemAdi check: only months 01 to 12 are accepted. PlanUret uses it to
  /// decide whether a caller-supplied first period can be trusted.
  /// </summary>
  public static bool DonemGecerli(string ym) { return ym != null && Regex.IsMatch(ym, @"^\d{4}-(0[1-9]|1[0-2])$"); }

  // hafta sonu / resmi tatile düşen tarihi önceki iş gününe çek; tatiller sektör ayarından
  public static string IsGunu(Uygulama app, string tarih) {
    // The "resmi_tatiller" setting is a comma list. An entry may be a recurring "MM-dd" day or a
    // full "yyyy-MM-dd" date, which is why both forms are checked below.
    List<string> tatiller = new List<string>(app.SektorAyarMetin("resmi_tatiller", "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
    // Any time part is dropped so that the loop works on plain dates.
    string d = tarih.Length >= 10 ? tarih.Substring(0, 10) : tarih;
    // Steps back at most 14 days. If every one of those days is excluded, the date 14 days earlier
    // is returned without being checked.
    for (int i = 0; i < 14; i++) {
      // Only days whose Tr.IsoGun value is below 6 can be accepted. The others are skipped like
      // holidays.
      if (Tr.IsoGun(Gun(d)) < 6) {
        // Everything after "yyyy-", so a full date yields its "MM-dd" part for the
        // recurring-holiday match.
        string md = d.Length >= 5 ? d.Substring(5, d.Length - 5) : d;
        if (!tatiller.Contains(md) && !tatiller.Contains(d)) return d;
      }
      d = GunEkle(d, -1);
    }
    return d;
  }

  /// <summary>
  /// Haversine great-circle distance in metres on a sphere of radius 6,371,000 m. ZiyaretOnce
  /// passes the enlem values first and third and the boylam values second and fourth, all in
  /// degrees. Example: 0.001 degree of enlem difference alone is about 111 m.
  /// </summary>
  public static double MesafeM(double e1, double b1, double e2, double b2) {
    double Rad(double f) { return f * Math.PI / 180.0; }
    // dE and dB are the coordinate differences converted to radians. r1 and r2 are the two enlem
    // values, which the cosine terms need.
    double r1 = Rad(e1), r2 = Rad(e2), dE = Rad(e2 - e1), dB = Rad(b2 - b1);
    double a = Math.Pow(Math.Sin(dE / 2), 2) + Math.Cos(r1) * Math.Cos(r2) * Math.Pow(Math.Sin(dB / 2), 2);
    // The atan2 form keeps the result stable for very small and near-antipodal distances, where a
    // plain arcsine would lose precision.
    return 2 * 6371000 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
  }

  /// <summary>
  /// Builds the text inside an SQL IN (...). Zeros and duplicates are dropped, and an empty input
  /// gives "0", so "IN (0)" stays valid SQL and matches no row with a nonzero id. Example: 5, 0, 5,
  /// 7 gives "5,7". The values are invariant-formatted longs, so the text holds only digits, minus
  /// signs and commas.
  /// </summary>
  public static string In(IEnumerable<long> ids) {
    List<long> liste = ids.Where(x => x != 0).Distinct().ToList();
    return liste.Count > 0 ? string.Join(",", liste.Select(x => x.ToString(Inv))) : "0";
  }

  /// <summary>
  /// Minutes to hours, rounded to two decimals. Example: 95 minutes gives 1.5833…, stored as 1.58.
  /// </summary>
  public static decimal SaatHesap(decimal dk) { return Yuvarla(dk / 60m, 2); }
  public static string SaatMetin(object saat) { return Tr.SayiBicim(Cevir.Ondalik(saat), 1) + " sa"; }

  /// <summary>
  /// True for values Cevir.SayiTuruMu accepts, or for text that parses under invariant Float rules:
  /// a dot as the decimal point and an exponent allowed, with no thousands separators. So "1e3" is
  /// numeric and "1,5" is not.
  /// </summary>
  public static bool Sayisal(object x) {
    if (x == null || x is DBNull) return false;
    if (Cevir.SayiTuruMu(x)) return true;
    string m = Cevir.Metin(x).Trim();
    return m.Length > 0 && decimal.TryParse(m, NumberStyles.Float, Inv, out _);
  }
  /// <summary>
  /// Returns 0 when parsing fails, so callers that must tell 0 from "not a number" check Sayisal
  /// first, as the ordering operators in KosulDegerlendir do.
  /// </summary>
  public static decimal SayiCoz(object x) {
    if (Cevir.SayiTuruMu(x)) return Cevir.Ondalik(x);
    decimal d;
    return decimal.TryParse(Cevir.Metin(x).Trim(), NumberStyles.Float, Inv, out d) ? d : 0m;
  }

  // ------------------------------- kapsam -------------------------------
  public static long Uid(Uygulama app) { return app.Kimlik.KullaniciId ?? 0; }
  /// <summary>
  /// The role is empty when no user is signed in or the identity is in system mode. TamErisim,
  /// YoneticiMi and TeknikYetkili all count an empty role as allowed, so background processing sees
  /// and may do everything.
  /// </summary>
  public static string Rol(Uygulama app) { return app.Kimlik.Kullanici != null && !app.Kimlik.SistemKipinde ? (app.Kimlik.Rol ?? "") : ""; }
  /// <summary>
  /// Administrators, coordinators and accounting see all facilities, and ErisimTesisler returns
  /// null (no filter) for them.
  /// </summary>
  public static bool TamErisim(Uygulama app) { string r = Rol(app); return r == "" || r == "yonetici" || r == "koordinator" || r == "muhasebe"; }
  public static bool YoneticiMi(Uygulama app) { string r = Rol(app); return r == "" || r == "yonetici"; }
  public static bool TeknikYetkili(Uygulama app) { string r = Rol(app); return r == "" || r == "yonetici" || r == "koordinator"; }
  /// <summary>
  /// Staff rows linked to the current user, in id order. ZiyaretOnce takes the first one as the
  /// default visit officer.
  /// </summary>
  public static List<long> BenimPersonel(Uygulama app) {
    long u = Uid(app);
    return u != 0 ? app.Db.KolonTam("SELECT `id` FROM `personel` WHERE `kullanici_id` = ? ORDER BY `id`", new object[] { u }) : new List<long>();
  }
  /// <summary>
  /// Customer firms whose portal_kullanici is the current user. Customer-role filters are built
  /// from this list.
  /// </summary>
  public static List<long> BenimFirmalar(Uygulama app) {
    long u = Uid(app);
    return u != 0 ? app.Db.KolonTam("SELECT `id` FROM `musteri_firma` WHERE `portal_kullanici` = ? ORDER BY `id`", new object[] { u }) : new List<long>();
  }
  // null = sınır yok
  public static List<long> ErisimTesisler(Uygulama app) {
    // A null result means no restriction, while an empty list means no facility at all. Callers
    // must keep these two cases apart.
    if (TamErisim(app)) return null;
    string r = Rol(app);
    if (r == "cevre_gorevlisi") {
      // An environmental officer without a staff row sees nothing.
      List<long> p = BenimPersonel(app);
      if (p.Count == 0) return new List<long>();
      // sorumlu olduğum tesisler + aktif sözleşmede gözettiğim tesisler
      string pIn = In(p);
      // A facility is reachable if the officer is its responsible person, or the primary or backup
      // officer of an active contract for it. UNION already removes duplicates, and Distinct
      // repeats that in memory.
      return app.Db.KolonTam("SELECT `id` FROM `tesis` WHERE `sorumlu_gorevli_id` IN (" + pIn + ") UNION SELECT `tesis_id` FROM `hizmet_sozlesme` WHERE `durum` = 'aktif' AND (`gorevli_id` IN (" + pIn + ") OR `yedek_gorevli_id` IN (" + pIn + "))").Distinct().ToList();
    }
    if (r == "musteri") {
      List<long> f = BenimFirmalar(app);
      // A customer reaches every facility of the firms it is the portal user for.
      return f.Count > 0 ? app.Db.KolonTam("SELECT `id` FROM `tesis` WHERE `musteri_firma_id` IN (" + In(f) + ")") : new List<long>();
    }
    // Any other role gets an empty list and so sees no facility.
    return new List<long>();
  }
  /// <summary>
  /// Returns null for unrestricted users. Otherwise it returns a Kosul on the given column limited
  /// to the reachable facilities; an empty list becomes IN (0).
  /// </summary>
  public static Kosul KosulTesis(Uygulama app, string kolon = "tesis_id", string gorunurAlan = "musteriye_gorunur", IReadOnlyDictionary<string, string> veya = null) {
    List<long> t = ErisimTesisler(app);
    if (t == null) return null;
    string w = "`" + kolon + "` IN (" + In(t) + ")";
    string ek;
    // veya holds an extra SQL fragment per role, joined with OR so that a role can also see rows
    // outside its facility list. A missing or empty entry adds nothing.
    if (veya != null && veya.TryGetValue(Rol(app), out ek) && ek.Length > 0) w = "(" + w + " OR " + ek + ")";
    Kosul k = new Kosul { w };
    // Customers see only rows whose visibility column equals 1. Passing null for gorunurAlan turns
    // this off for tables that have no such column.
    if (gorunurAlan != null && Rol(app) == "musteri") k[gorunurAlan] = 1;
    return k;
  }
  /// <summary>
  /// Firm filter with the same null-means-unrestricted rule. Customers are limited to their own
  /// firms, and other limited roles to the firms that own their reachable facilities.
  /// </summary>
  public static Kosul KosulFirma(Uygulama app, string kolon = "musteri_firma_id") {
    if (TamErisim(app)) return null;
    string r = Rol(app);
    if (r == "musteri") return new Kosul { "`" + kolon + "` IN (" + In(BenimFirmalar(app)) + ")" };
    // Null is not possible here because TamErisim has already returned. The ?? only keeps the code
    // from failing if that changes.
    List<long> t = ErisimTesisler(app) ?? new List<long>();
    List<long> f = t.Count > 0 ? app.Db.KolonTam("SELECT DISTINCT `musteri_firma_id` FROM `tesis` WHERE `id` IN (" + In(t) + ")") : new List<long>();
    return new Kosul { "`" + kolon + "` IN (" + In(f) + ")" };
  }
  public static List<Kayit> TesisListesi(Uygulama app, Kosul kosul = null) {
    // Starts from active facilities only and adds the caller's extra conditions.
    Kosul k = new Kosul { { "aktif", 1 } } + (kosul ?? new Kosul());
    List<long> t = ErisimTesisler(app);
    // Limited users get the id filter added. Unrestricted users get the whole active list, ordered
    // by name.
    if (t != null) k.Add("`id` IN (" + In(t) + ")");
    return app.Listele("tesis", k, "tesis_adi ASC");
  }
  /// <summary>
  /// Facilities in scope ek1 or ek2, the same set the CYH-AFR template condition selects.
  /// </summary>
  public static List<Kayit> AfrTesisler(Uygulama app) { return TesisListesi(app, new Kosul { { "cil_kapsam", new[] { "ek1", "ek2" } } }); }
  public static List<KeyValuePair<string, string>> TesisSecenekleri(Uygulama app, Kosul kosul = null) {
    return TesisListesi(app, kosul).Select(t => new KeyValuePair<string, string>(t.Id.ToString(Inv), t.Metin("tesis_adi"))).ToList();
  }

  // ------------------------------- ziyaret koşulları (DSL) -------------------------------
  public static string KosulDeger(string d) {
    // Strips spaces, tabs and both quote kinds from the ends of a condition value. evet and e
    // become "1" and hayir, hayır and h become "0" after Tr.TrKucuk, so a condition on a yes/no
    // field matches the "1"/"0" form that KosulDegerlendir compares against. Other values are
    // returned as typed.
    d = d.Trim(new char[] { ' ', '\t', '\'', '"' });
    string k = Tr.TrKucuk(d);
    if (k == "evet" || k == "e") return "1";
    if (k == "hayir" || k == "hayır" || k == "h") return "0";
    return d;
  }
  /// <summary>
  /// Parses a template's applicability condition. Clauses are joined by a whitespace-surrounded
  /// "ve" and all must hold. Empty or null input gives an empty list, which KosulDegerlendir treats
  /// as always true. The first clause that cannot be read throws KosulHatasi. Example:
  /// "tehlikeli_atik_uretir = evet ve yillik_tehlikeli_atik_kg &gt;= 1000" gives ("=", "1") and
  /// ("&gt;=", "1000").
  /// </summary>
  public static List<KosulIfadesi> KosulAyristir(Uygulama app, string kosul) {
    kosul = (kosul ?? "").Trim();
    List<KosulIfadesi> sonuc = new List<KosulIfadesi>();
    if (kosul.Length == 0) return sonuc;
    // Field names are checked against the fields of the "tesis" entity, so conditions can refer
    // only to facility-card fields.
    var alanlar = app.Varlik("tesis").Alanlar;
    foreach (string parca in Regex.Split(kosul, @"\s+ve\s+")) {
      string s = parca.Trim();
      Match m = IfadeListe.Match(s);
      // The list form is tried first, and the comparison form only when it fails.
      if (!m.Success) m = IfadeKarsilastirma.Match(s);
      if (!m.Success) throw new KosulHatasi("anlaşılamayan ifade \"" + s + "\"");
      string alan = m.Groups[1].Value, islec = m.Groups[2].Value, deger = m.Groups[3].Value;
      AlanTanim a;
      // A field flagged Sanal is rejected in the same way as a field that does not exist.
      if (!alanlar.TryGetValue(alan, out a) || a.Sanal) throw new KosulHatasi("tesis kartında \"" + alan + "\" alanı yok");
      if (islec == "in") {
        // Parentheses and spaces are trimmed only at the ends of the whole list before splitting
        // on commas. Example: "(cevre_izni, cevre_izin_lisans)" becomes two values, and empty
        // items are dropped.
        List<string> liste = deger.Trim(new char[] { ' ', '(', ')' }).Split(',').Select(KosulDeger).Where(x => x.Length > 0).ToList();
        if (liste.Count == 0) throw new KosulHatasi("\"in\" listesi boş: \"" + s + "\"");
        sonuc.Add(new KosulIfadesi(alan, islec, "", liste));
      } else {
        deger = KosulDeger(deger);
        // Only the ordering operators need a numeric right side. "=" and "!=" stay text
        // comparisons, so "= 1000" does not match a stored "1000.0".
        if ((islec == ">=" || islec == "<=" || islec == ">" || islec == "<") && !Sayisal(deger)) throw new KosulHatasi("\"" + islec + "\" işleci sayı ister: \"" + s + "\"");
        sonuc.Add(new KosulIfadesi(alan, islec, deger, null));
      }
    }
    return sonuc;
  }
  /// <summary>
  /// Display label for a stored option value. For a yes/no field "1" shows Evet and anything else
  /// Hayır. A value with no option entry is shown raw.
  /// </summary>
  public static string SecenekAdi(AlanTanim alan, string deger) {
    if (alan.Tip == "evethayir") return deger == "1" ? "Evet" : "Hayır";
    string a;
    return alan.Secenekler != null && alan.Secenekler.TryGetValue(deger, out a) ? a : deger;
  }
  /// <summary>
  /// Returns (Gecerli, Uygun, Gerekce). If the condition cannot be parsed, both flags are false and
  /// the reason carries the parse message. Otherwise the clauses are checked in order, and the
  /// first failure returns Gecerli true, Uygun false and a reason naming the field, its current
  /// value and the expected value. An empty condition passes with an empty reason.
  /// </summary>
  public static KosulSonucu KosulDegerlendir(Uygulama app, string kosul, Kayit tesis) {
    List<KosulIfadesi> ifadeler;
    try { ifadeler = KosulAyristir(app, kosul); }
    catch (KosulHatasi ex) { return new KosulSonucu(false, false, "Koşul ayrıştırılamadı: " + ex.Message); }
    var alanlar = app.Varlik("tesis").Alanlar;
    // Operator text put before the expected value in the failure reason. For example, a failing
    // "!=" reads "değil <label>".
    var islecAd = new Dictionary<string, string> { { "=", "" }, { "!=", "değil " }, { "in", "şunlardan biri: " }, { "icerir", "içerir " }, { ">=", "≥ " }, { "<=", "≤ " }, { ">", "> " }, { "<", "< " } };
    foreach (KosulIfadesi ifade in ifadeler) {
      // Direct indexing does not fail here because KosulAyristir already rejected unknown fields.
      AlanTanim a = alanlar[ifade.Alan];
      object deger = tesis[ifade.Alan];
      // Yes/no fields are normalised to "0" or "1" through Cevir.Tam, the same form KosulDeger
      // turns evet and hayir into.
      if (a.Tip == "evethayir") deger = Cevir.Tam(deger).ToString(Inv);
      // A multi-select field holds comma-separated codes. Empty parts and "0" are dropped, and for
      // such fields in, icerir and = test membership while != tests absence.
      List<string> coklu = a.Tip == "coklusecim" ? Cevir.Metin(deger).Split(',').Where(x => x.Length > 0 && x != "0").ToList() : null;
      bool esit;
      // Null or DBNull facility values become an empty string, so a missing value fails "="
      // against anything non-empty and passes "!=".
      string d = deger == null || deger is DBNull ? "" : Cevir.Metin(deger);
      string u = ifade.Deger;
      switch (ifade.Islec) {
        // For multi-select fields "in" passes when any selected code is in the list. For plain
        // fields the whole value must equal one entry.
        case "in": esit = coklu != null ? coklu.Intersect(ifade.Liste).Any() : ifade.Liste.Contains(d); break;
        // On a plain field, icerir is a substring test after Tr.TrKucuk on both sides. An empty
        // value never passes.
        case "icerir": esit = coklu != null ? coklu.Contains(u) : (d.Length > 0 && Tr.TrKucuk(d).Contains(Tr.TrKucuk(u))); break;
        case "=": esit = coklu != null ? coklu.Contains(u) : d == u; break;
        case "!=": esit = coklu != null ? !coklu.Contains(u) : d != u; break;
        // The ordering operators fail when the facility value is empty or not numeric, so a
        // missing figure fails both ">=" and "<".
        case ">=": esit = Sayisal(d) && SayiCoz(d) >= SayiCoz(u); break;
        case "<=": esit = Sayisal(d) && SayiCoz(d) <= SayiCoz(u); break;
        case ">": esit = Sayisal(d) && SayiCoz(d) > SayiCoz(u); break;
        case "<": esit = Sayisal(d) && SayiCoz(d) < SayiCoz(u); break;
        default: esit = false; break;
      }
      if (!esit) {
        // The current value is shown through app.Goster for the field, or as "boş" when empty.
        string mevcut = d.Length == 0 ? "boş" : app.Goster("tesis", ifade.Alan, deger);
        // Expected values are shown with their option labels. For "in" the whole list is joined
        // with commas.
        string beklenen = ifade.Liste != null ? string.Join(", ", ifade.Liste.Select(x => SecenekAdi(a, x))) : SecenekAdi(a, u);
        return new KosulSonucu(true, false, a.Etiket + ": " + mevcut + " (koşul: " + islecAd[ifade.Islec] + beklenen + ")");
      }
    }
    return new KosulSonucu(true, true, "");
  }
  /// <summary>
  /// Builds the readable rule text for a template. Zero fields fall back to defaults through ya,
  /// which returns its first nonzero argument. Example: yillik with yil_gun 31 and yil_ay 3 reads
  /// "Her yıl 31.03".
  /// </summary>
  public static string KuralOzeti(Kayit s) {
    Func<long, long, long> ya = (x, y) => x != 0 ? x : y;
    switch (s.Metin("periyot_tipi")) {
      case "aylik": return "Her ay, izleyen ayın " + ya(s.Tam("son_gun"), 15).ToString(Inv) + "'i";
      case "n_ayda_bir": return ya(s.Tam("periyot_ay"), 12).ToString(Inv) + " ayda bir (son yapılmadan itibaren)";
      case "yillik": return "Her yıl " + ya(s.Tam("yil_gun"), 31).ToString("00", Inv) + "." + ya(s.Tam("yil_ay"), 12).ToString("00", Inv) + (s.Bool("onceki_yil_donemi") ? " (önceki yıl dönemi)" : "");
      case "tarihe_bagli": {
          long gf = s.Tam("gun_farki");
          if (!BagliAlan.TryGetValue(s.Metin("bagli_alan"), out var ba)) ba = "Bağlı tarih";
          // A negative day offset means "before" and is shown unsigned. Example: -120 reads "… 120
          // gün önce".
          return ba + " " + (gf < 0 ? Math.Abs(gf).ToString(Inv) + " gün önce" : gf.ToString(Inv) + " gün sonra");
        }
      case "olay_sonrasi": return "Olaydan sonra " + ya(s.Tam("olay_gun"), 30).ToString(Inv) + " gün içinde";
      default: return "";
    }
  }
  /// <summary>
  /// The template with this code and the lowest id, or null when there is none. Callers stop
  /// quietly on null.
  /// </summary>
  public static Kayit SablonKod(Uygulama app, string kod) {
    return app.Listele("yukumluluk_sablon", new Kosul { { "kod", kod } }, "id ASC", 1).FirstOrDefault();
  }

  // yıllık artış uygulanmış aylık ücret
  public static (decimal Ucret, ArtisBilgisi Artis) ArtisHesapla(Kayit s, string ym) {
    // Returns the monthly fee for period ym with the yearly raise applied, plus raise details, or
    // the fee unchanged with null details. There is no raise when the rate is zero or less, or
    // when there is no start date.
    decimal ucret = s.Ondalik("aylik_ucret");
    decimal oran = s.Ondalik("yillik_artis_orani");
    if (oran <= 0 || Cevir.Bos(s["baslangic_tarihi"])) return (ucret, null);
    string aySon = AySon(ym);
    string sonTarih = null;
    // Finds the latest contract anniversary (start date plus 12·i months, for up to 40 years) that
    // is not after the period's last day.
    for (int i = 1; i <= 40; i++) {
      string yilDonumu = AyEkle(s.Metin("baslangic_tarihi"), 12 * i);
      if (string.CompareOrdinal(yilDonumu, aySon) > 0) break;
      sonTarih = yilDonumu;
    }
    // No raise when no anniversary has passed yet, or when son_artis_tarihi already reaches that
    // anniversary. This is what stops the same anniversary from being applied twice.
    if (sonTarih == null || (!Cevir.Bos(s["son_artis_tarihi"]) && string.CompareOrdinal(s.Metin("son_artis_tarihi"), sonTarih) >= 0)) return (ucret, null);
    // The rate is a percentage applied once to the stored fee and rounded to a whole amount.
    // Example: 10000 at 7.5 gives 10750. TahakkukOlustur then stores the new fee and the
    // anniversary as son_artis_tarihi.
    decimal yeni = Yuvarla(ucret * (1m + oran / 100m), 0);
    return (yeni, new ArtisBilgisi(sonTarih, ucret, oran));
  }

  // bu dönem için aylık hizmet bedeli tahakkuku var mı?
  public static bool TahakkukVar(Uygulama app, long sozlesmeId, string ym, long haricTahakkuk = 0) {
    // Counts accruals that are not cancelled, belong to period ym, and carry a monthly-service
    // line for this contract. haricTahakkuk removes the accrual being edited from the count, so
    // re-saving it does not clash with itself.
    return app.Db.DegerTam(@"SELECT COUNT(*) FROM `tahakkuk_kalem` k JOIN `tahakkuk` t ON t.`id` = k.`tahakkuk_id`
      WHERE k.`hizmet_sozlesme_id` = ? AND k.`hizmet_turu` = 'aylik_hizmet' AND t.`donem` = ? AND t.`durum` <> 'iptal' AND t.`id` <> ?",
      new object[] { sozlesmeId, ym, haricTahakkuk }) > 0;
  }
  public static List<TahakkukSatiri> TahakkukSatirlari(Uygulama app, string ym) {
    // First and last day of the month, the bounds used both to select contracts and to clip them.
    string ay1 = ym + "-01", aySon = AySon(ym);
    int ayGun = AyGunSayisi(ym);
    List<TahakkukSatiri> satirlar = new List<TahakkukSatiri>();
    // Active contracts that overlap the month in any way, ordered by firm so that TahakkukOlustur
    // groups them in firm order.
    foreach (Kayit s in app.Listele("hizmet_sozlesme", new Kosul { { "durum", "aktif" }, { "baslangic_tarihi <=", aySon }, { "bitis_tarihi >=", ay1 } }, "musteri_firma_id ASC, id ASC")) {
      // The overlap starts at the later of the month's first day and the contract start, and ends
      // at the earlier of the month's last day and the contract end (next line).
      string baslangic = string.CompareOrdinal(ay1, s.Metin("baslangic_tarihi")) >= 0 ? ay1 : s.Metin("baslangic_tarihi");
      string bitis = string.CompareOrdinal(aySon, s.Metin("bitis_tarihi")) <= 0 ? aySon : s.Metin("bitis_tarihi");
      // Active days, counted inclusively. Example: a contract starting on day 11 of a 30-day month
      // has 20 active days, and a fee of 9000 becomes 9000·20/30 = 6000.00.
      int aktif = GunFarki(baslangic, bitis) + 1;
      var (ucret, artis) = ArtisHesapla(s, ym);
      // Zaten marks contracts already accrued for this month, which TahakkukOlustur skips.
      satirlar.Add(new TahakkukSatiri(s, aktif, ayGun, ucret, artis, Yuvarla(ucret * aktif / ayGun, 2), TahakkukVar(app, s.Id, ym)));
    }
    return satirlar;
  }

  // --- aylık toplu hizmet bedeli ----------------------------------------
  public static int TahakkukOlustur(Uygulama app, string ym, IEnumerable<long> sozlesmeIds, string tarih = null) {
    // Creates one draft accrual per customer firm for the chosen contracts of period ym and
    // returns how many accruals were written. Rows that are already accrued, have an amount of
    // zero or less, or were not selected are left out.
    HashSet<long> secili = sozlesmeIds.ToHashSet();
    List<(long FirmaId, List<TahakkukSatiri> Satirlar)> gruplar = new List<(long, List<TahakkukSatiri>)>();
    foreach (TahakkukSatiri tk in TahakkukSatirlari(app, ym)) {
      if (tk.Zaten || tk.Tutar <= 0 || !secili.Contains(tk.S.Id)) continue;
      long fid = tk.S.Tam("musteri_firma_id");
      // Groups by firm in first-seen order; because the rows come sorted by firm id, the accruals
      // are created in firm order.
      int i = gruplar.FindIndex(x => x.FirmaId == fid);
      if (i < 0) gruplar.Add((fid, new List<TahakkukSatiri> { tk }));
      else gruplar[i].Satirlar.Add(tk);
    }
    if (tarih == null) {
      string bugun = Bugun(), aySon = AySon(ym);
      // With no date given, the accrual is dated today, or the month's last day when the period is
      // already over.
      tarih = string.CompareOrdinal(bugun, aySon) <= 0 ? bugun : aySon;
    }
    int n = 0;
    // All contract updates and accrual saves run inside one app.Db.Islem callback.
    app.Db.Islem(() => {
      foreach (var g in gruplar) {
        List<Kayit> kalemler = new List<Kayit>();
        foreach (TahakkukSatiri tk in g.Satirlar) {
          Kayit s = tk.S;
          // The raised fee and the anniversary are written back to the contract before its line is
          // built, so the same raise is not applied again next month.
          if (tk.Artis != null) app.Kaydet("hizmet_sozlesme", new Kayit { { "aylik_ucret", tk.Ucret }, { "son_artis_tarihi", tk.Artis.Tarih } }, s.Id, null, KaydetSecenek.SessizSecenek);
          // Each line is quantity 1 at the prorated amount. The description adds "(active/total
          // gün)" for a part month and the raise rate when one was applied. VAT defaults to 20
          // when the contract has none.
          kalemler.Add(new Kayit {
            { "hizmet_sozlesme_id", s.Id }, { "tesis_id", s.Tam("tesis_id") }, { "hizmet_turu", "aylik_hizmet" },
            { "aciklama", "Çevre yönetim hizmet bedeli — " + DonemAdi(ym) + " — " + app.GorunumAdi("tesis", s.Tam("tesis_id")) + (tk.Aktif < tk.AyGun ? " (" + tk.Aktif.ToString(Inv) + "/" + tk.AyGun.ToString(Inv) + " gün)" : "") + (tk.Artis != null ? " — %" + Tr.SayiKisa(tk.Artis.Oran, 4) + " yıllık artış uygulandı" : "") },
            { "miktar", 1 }, { "birim_fiyat", tk.Tutar },
            { "kdv_orani", Cevir.NullVeyaBos(s["kdv_orani"]) ? 20m : s.Ondalik("kdv_orani") }
          });
        }
        // The accrual starts as a draft dated to the first of the month. TahakkukOnce derives
        // donem from donem_ayi, and TahakkukVar depends on that column.
        app.Kaydet("tahakkuk", new Kayit { { "musteri_firma_id", g.FirmaId }, { "donem_ayi", ym + "-01" }, { "tahakkuk_tarihi", tarih }, { "durum", "taslak" }, { "aciklama", "Aylık toplu tahakkuk" } }, null, kalemler, KaydetSecenek.SessizSecenek);
        n++;
      }
    });
    return n;
  }

  // --- tahakkuk / tahsilat ----------------------------------------------
  public static Kayit TahakkukOnce(Kayit t, Kayit eski, Uygulama app, List<Kayit> kalemler) {
    // Normalises any date in the month to a period: donem takes the first seven characters and
    // donem_ayi is reset to day 01. Example: a date on the 17th becomes the same month's "-01".
    if (!Cevir.Bos(t["donem_ayi"])) { t["donem"] = t.Metin("donem_ayi").Substring(0, 7); t["donem_ayi"] = t.Metin("donem") + "-01"; }
    // When no due date is set, it is the accrual date plus the firm's payment term in days, with
    // 15 when the firm has none.
    if (Cevir.Bos(t["vade_tarihi"]) && !Cevir.Bos(t["tahakkuk_tarihi"]) && !Cevir.Bos(t["musteri_firma_id"])) {
      object vd = app.Db.Deger("SELECT `odeme_vadesi_gun` FROM `musteri_firma` WHERE `id` = ?", new object[] { t.Tam("musteri_firma_id") });
      int vade = Cevir.NullVeyaBos(vd) ? 15 : (int)Cevir.Tam(vd);
      t["vade_tarihi"] = GunEkle(t.Metin("tahakkuk_tarihi"), vade);
    }
    // Draft and cancelled accruals are set to zero paid before the amount is normalised to a
    // decimal.
    if (t.Metin("durum") == "taslak" || t.Metin("durum") == "iptal") t["odenen"] = 0m;
    t["odenen"] = t.Ondalik("odenen");
    // aynı sözleşmede aynı ay tahakkuku açmayı önle
    if (kalemler != null && !Cevir.Bos(t["donem"]) && t.Metin("durum") != "iptal")
      foreach (Kayit k in kalemler)
        if (k.Metin("hizmet_turu") == "aylik_hizmet" && !Cevir.Bos(k["hizmet_sozlesme_id"])
            && TahakkukVar(app, k.Tam("hizmet_sozlesme_id"), t.Metin("donem"), eski?.Id ?? 0L))
          throw new Hata(app.GorunumAdi("hizmet_sozlesme", k.Tam("hizmet_sozlesme_id")) + " için " + DonemAdi(t.Metin("donem")) + " aylık hizmet bedeli zaten tahakkuk edilmiş.");
    return t;
  }
  /// <summary>
  /// Only draft or cancelled accruals can be deleted, and only when no payment points at them.
  /// Issued ones must be cancelled instead.
  /// </summary>
  public static void TahakkukSilOnce(Kayit t, Uygulama app) {
    if (t.Metin("durum") != "taslak" && t.Metin("durum") != "iptal") throw new Hata("Kesilmiş tahakkuk silinemez; durumunu \"İptal\" yapın.");
    if (app.Say("tahsilat", new Kosul { { "tahakkuk_id", t.Id } }) > 0) throw new Hata("Bu tahakkuka bağlı tahsilat var; önce tahsilatın bağlantısını kaldırın.");
  }
  /// <summary>
  /// A payment linked to an accrual takes that accrual's firm, so the later allocation runs for the
  /// right customer.
  /// </summary>
  public static Kayit TahsilatOnce(Kayit t, Kayit eski, Uygulama app) {
    if (!Cevir.Bos(t["tahakkuk_id"])) {
      long f = app.Db.DegerTam("SELECT `musteri_firma_id` FROM `tahakkuk` WHERE `id` = ?", new object[] { t.Tam("tahakkuk_id") });
      if (f != 0) t["musteri_firma_id"] = f;
    }
    return t;
  }
  /// <summary>
  /// Re-allocates the new firm's payments, and also the old firm's when the payment moved between
  /// firms, so neither side keeps outdated paid amounts.
  /// </summary>
  public static void TahsilatSonra(Kayit t, Kayit eski, Uygulama app) {
    CariDagit(app, t.Tam("musteri_firma_id"));
    if (eski != null && eski.Tam("musteri_firma_id") != t.Tam("musteri_firma_id")) CariDagit(app, eski.Tam("musteri_firma_id"));
  }
  // bir firmanın ödemelerini tahakkuklara (eskiden yeniye) dağıt
  public static void CariDagit(Uygulama app, long firmaId) {
    // Firm id 0 means no firm and is skipped.
    if (firmaId == 0) return;
    Db db = app.Db;
    // Only issued accruals take part. They are sorted by due date (accrual date when there is no
    // due date), then by id, which sets the oldest-first order for filling them.
    List<Kayit> tl = db.Satirlar("SELECT `id`, `genel_toplam` FROM `tahakkuk` WHERE `musteri_firma_id` = ? AND `durum` IN ('kesildi','kismi_odendi','odendi') ORDER BY COALESCE(`vade_tarihi`, `tahakkuk_tarihi`) ASC, `id` ASC", new object[] { firmaId });
    List<long> ids = new List<long>();
    Dictionary<long, decimal> atanan = new Dictionary<long, decimal>();
    Dictionary<long, decimal> toplam = new Dictionary<long, decimal>();
    foreach (Kayit t in tl) { ids.Add(t.Id); atanan[t.Id] = 0m; toplam[t.Id] = t.Ondalik("genel_toplam"); }
    // The pool starts with payments that have no accrual link.
    decimal havuz = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `musteri_firma_id` = ? AND `tahakkuk_id` IS NULL", new object[] { firmaId });
    foreach (Kayit h in db.Satirlar("SELECT `tahakkuk_id`, COALESCE(SUM(`tutar`),0) AS `t` FROM `tahsilat` WHERE `musteri_firma_id` = ? AND `tahakkuk_id` IS NOT NULL GROUP BY `tahakkuk_id`", new object[] { firmaId })) {
      long tid = h.Tam("tahakkuk_id"); decimal tutar = h.Ondalik("t");
      // A payment linked to an accrual outside the issued list goes to the pool instead of being
      // lost.
      if (!atanan.ContainsKey(tid)) { havuz += tutar; continue; }
      // A linked payment fills its own accrual up to the total, and any excess joins the pool.
      // Example: accrual A of 100 with 150 linked to it and 50 unlinked gives A 100 and a pool of
      // 100.
      decimal o = Math.Min(tutar, toplam[tid]);
      atanan[tid] += o; havuz += tutar - o;
    }
    // serbest ödemeyi en eski açık faturaya devret
    foreach (long tid in ids) {
      decimal kalan = toplam[tid] - atanan[tid];
      // The 0.001 thresholds ignore rounding dust in both the remaining amount and the pool.
      if (kalan > 0.001m && havuz > 0.001m) {
        decimal o = Math.Min(kalan, havuz);
        atanan[tid] += o; havuz -= o;
      }
    }
    foreach (long tid in ids) {
      decimal odenen = atanan[tid];
      // Paid within 0.01 of the total means "odendi", any positive amount means "kismi_odendi",
      // and otherwise it stays "kesildi". In the example A becomes odendi and B kismi_odendi.
      string d = odenen >= toplam[tid] - 0.01m ? "odendi" : odenen > 0.001m ? "kismi_odendi" : "kesildi";
      // Paid and outstanding amounts are rounded to two decimals when written. FirmaVadesiGecen
      // reads the outstanding figure (kalan).
      db.Guncelle("tahakkuk", new Kayit { { "odenen", Yuvarla(odenen, 2) }, { "kalan", Yuvarla(toplam[tid] - odenen, 2) }, { "durum", d } }, tid);
    }
  }
  /// <summary>
  /// Issued accrual totals minus all of the firm's payments, whether linked or not. A negative
  /// result means the customer has paid more than was issued.
  /// </summary>
  public static decimal FirmaBakiye(Uygulama app, long firmaId) {
    decimal faturaToplam = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `tahakkuk` WHERE `musteri_firma_id` = ? AND `durum` IN ('kesildi','kismi_odendi','odendi')", new object[] { firmaId });
    decimal odemeToplam = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `musteri_firma_id` = ?", new object[] { firmaId });
    return Yuvarla(faturaToplam - odemeToplam, 2);
  }
  /// <summary>
  /// Outstanding amount of issued, not fully paid accruals whose due date is before today. It uses
  /// the kalan values that CariDagit writes.
  /// </summary>
  public static decimal FirmaVadesiGecen(Uygulama app, long firmaId) {
    return app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `tahakkuk` WHERE `musteri_firma_id` = ? AND `durum` IN ('kesildi','kismi_odendi') AND `vade_tarihi` < ?", new object[] { firmaId, Bugun() });
  }

  // --- hazır yükümlülük şablonları ----------------------------------------
  public static void SablonYukle(Uygulama app) {
    // Seeds the built-in obligation templates only when the template table is empty, so an
    // existing list is never overwritten. The two verification dates come from Tr.TarihEkle with
    // offsets -2 and -14 "month".
    if (app.Say("yukumluluk_sablon") > 0) return;
    string teyitTarihi = Tr.TarihEkle(Bugun(), -2, "month");
    string eskiTeyitTarihi = Tr.TarihEkle(Bugun(), -14, "month");
    // kod, ad, kategori, dayanak, periyot_tipi, periyot alanları, uyari_gun, (uygulama_kosulu, kanit_zorunlu, ecbs_islemi, yasal_mi, aciklama)
    foreach (var r in new[] {
      ("CYH-AFR", "Aylık faaliyet raporunun EÇBS'ye yüklenmesi", "cevre_yonetimi", "Çevre Yönetimi Hizmetleri Hakkında Yönetmelik", "aylik", new Kayit { { "son_gun", 15 } }, 5, ("cil_kapsam in (ek1,ek2)", 1, 1, 1, "Faaliyet raporu dönemi izleyen ayın 15'ine kadar EÇBS'ye yüklenir. Rapor merkezinde \"EÇBS'ye yüklendi\" işaretlenince termin kendiliğinden kapanır.")),
      ("GRV-DEG", "Çevre görevlisi değişikliğinin EÇBS'de bildirilmesi", "cevre_yonetimi", "Çevre Yönetimi Hizmetleri Hakkında Yönetmelik", "olay_sonrasi", new Kayit { { "olay_gun", 30 } }, 10, ("cil_kapsam in (ek1,ek2)", 1, 1, 0, "Hizmet sözleşmesinde görevli değiştirilince açılır.")),
      ("PRS-DEG", "Yeterlik kadrosundaki personel değişikliğinin bildirilmesi", "cevre_yonetimi", "Çevre Yönetimi Hizmetleri Hakkında Yönetmelik", "olay_sonrasi", new Kayit { { "olay_gun", 30 } }, 10, ("", 1, 1, 0, "Firma yeterlik kadrosundaki personelin işe giriş / ayrılış tarihi girilince firma düzeyinde açılır.")),
      ("IZN-YEN", "Çevre izni / lisans yenileme başvurusu", "izin_lisans", "Çevre İzin ve Lisans Yönetmeliği", "tarihe_bagli", new Kayit { { "bagli_alan", "izin_bitis" }, { "gun_farki", -120 } }, 30, ("izin_durumu in (cevre_izni,cevre_izin_lisans)", 1, 0, 1, "Başvuru süresi varsayılandır; mevzuattan teyit edin.")),
      ("GFB-BIT", "GFB süresi içinde çevre izni başvurusunun tamamlanması", "izin_lisans", "Çevre İzin ve Lisans Yönetmeliği", "tarihe_bagli", new Kayit { { "bagli_alan", "izin_bitis" }, { "gun_farki", -60 } }, 30, ("izin_durumu = gfb", 1, 0, 1, "Geçici faaliyet belgesi bitişinden önce izin dosyasının tamamlanması.")),
      ("ATK-BEYAN", "Yıllık atık beyanı", "atik", "Atık Yönetimi Yönetmeliği", "yillik", new Kayit { { "yil_ay", 3 }, { "yil_gun", 31 }, { "onceki_yil_donemi", 1 } }, 30, ("tehlikeli_atik_uretir = evet", 1, 0, 1, "Son gün varsayılan 31 Mart; teyit edilmeli. Taslak tablo: Raporlar › Yıllık atık beyanı taslağı.")),
      ("AYP-YEN", "Atık yönetim planının yenilenmesi", "atik", "Atık Yönetimi Yönetmeliği", "tarihe_bagli", new Kayit { { "bagli_alan", "atik_yonetim_plani_tarihi" }, { "gun_farki", 1035 } }, 60, ("tehlikeli_atik_uretir = evet ve yillik_tehlikeli_atik_kg >= 1000", 0, 0, 1, "Plan tarihi + 36 ay − 60 gün; eşik ve süre varsayılandır, teyit edin.")),
      ("LST-SZL", "Lisanslı atık firması sözleşmesinin yenilenmesi", "atik", "Atık Yönetimi Yönetmeliği", "yillik", new Kayit { { "yil_ay", 1 }, { "yil_gun", 31 } }, 30, ("tehlikeli_atik_uretir = evet", 0, 0, 1, "")),
      ("EMS-OLC", "Baca gazı emisyon ölçümü", "emisyon", "Sanayi Kaynaklı Hava Kirliliğinin Kontrolü Yönetmeliği", "n_ayda_bir", new Kayit { { "periyot_ay", 24 } }, 45, ("izin_konulari icerir hava_emisyon", 1, 0, 1, "Periyot izin belgesinde farklıysa termin kartında tesise özel periyot girin.")),
      ("IMS-OLC", "Tesis etki alanında imisyon (hava kalitesi) ölçümü", "emisyon", "Sanayi Kaynaklı Hava Kirliliğinin Kontrolü Yönetmeliği", "n_ayda_bir", new Kayit { { "periyot_ay", 12 } }, 45, ("izin_konulari icerir hava_emisyon ve cil_kapsam = ek1", 0, 0, 1, "Periyot varsayılandır; izin belgesine göre teyit edin.")),
      ("ATS-ANL", "Atıksu kompozit numune analizi", "atiksu", "Su Kirliliği Kontrolü Yönetmeliği", "n_ayda_bir", new Kayit { { "periyot_ay", 3 } }, 15, ("izin_konulari icerir atiksu_desarj", 1, 0, 1, "")),
      ("GRL-OLC", "Çevresel gürültü ölçümü / akustik rapor", "gurultu", "Çevresel Gürültünün Değerlendirilmesi ve Yönetimi Yönetmeliği", "n_ayda_bir", new Kayit { { "periyot_ay", 24 } }, 45, ("izin_konulari icerir gurultu", 0, 0, 1, "")),
      ("SFR-VERI", "Sıfır atık bilgi sistemine yıllık veri girişi", "sifir_atik", "Sıfır Atık Yönetmeliği", "yillik", new Kayit { { "yil_ay", 1 }, { "yil_gun", 31 }, { "onceki_yil_donemi", 1 } }, 15, ("sifir_atik_seviye != yok", 0, 0, 1, "Süre varsayılandır; teyit edin.")),
      ("SFR-BLG", "Sıfır atık belgesi seviye ve geçerlilik kontrolü", "sifir_atik", "Sıfır Atık Yönetmeliği", "tarihe_bagli", new Kayit { { "bagli_alan", "sifir_atik_belge_tarihi" }, { "gun_farki", 1035 } }, 60, ("sifir_atik_seviye != yok", 0, 0, 1, "Geçerlilik süresi varsayılandır; teyit edin.")),
      ("AMB-BEYAN", "Ambalaj atığı yıllık beyanı (piyasaya süren)", "ambalaj", "Ambalaj Atıklarının Kontrolü Yönetmeliği", "yillik", new Kayit { { "yil_ay", 3 }, { "yil_gun", 31 }, { "onceki_yil_donemi", 1 } }, 30, ("ambalaj_piyasaya_suren = evet", 0, 0, 1, "Son gün varsayılandır; teyit edin.")),
      ("SRG-IRD", "Sera gazı emisyon raporu (izleme, raporlama, doğrulama)", "sera_gazi", "Sera Gazı Emisyonlarının Takibi Hakkında Yönetmelik", "yillik", new Kayit { { "yil_ay", 4 }, { "yil_gun", 30 }, { "onceki_yil_donemi", 1 } }, 45, ("sera_gazi_kapsami = evet", 0, 0, 1, "Kapsam ve son gün teyit edilmeli; tam İRD/SKDM modülü yol haritasında.")),
      ("EGT-YIL", "Çalışanlara yıllık çevre eğitimi", "egitim", "Çevre Yönetimi Hizmetleri Hakkında Yönetmelik", "yillik", new Kayit { { "yil_ay", 12 }, { "yil_gun", 31 } }, 30, ("cil_kapsam in (ek1,ek2)", 0, 0, 1, "Eğitim ziyareti \"Eğitim\" türüyle girilir; katılım listesi kanıt olarak yüklenir.")),
      ("ACL-TAT", "Acil durum ve kimyasal döküntü tatbikatı", "diger", "Firma iç prosedürü", "yillik", new Kayit { { "yil_ay", 6 }, { "yil_gun", 30 } }, 30, ("cil_kapsam = ek1", 0, 0, 0, "Yasal değil; danışmanlık hizmet kalitesi için iç kural."))
    }) {
      // The tuple fields are mapped to columns and the period fields in Item6 are merged through
      // Birlestir. AMB-BEYAN and SRG-IRD get the older verification date. The gun_farki 1035 of
      // AYP-YEN and SFR-BLG is 3·365 − 60 days.
      Kayit sablon = new Kayit { { "kod", r.Item1 }, { "ad", r.Item2 }, { "kategori", r.Item3 }, { "mevzuat_dayanagi", r.Item4 }, { "periyot_tipi", r.Item5 }, { "uyari_gun", r.Item7 }, { "uygulama_kosulu", r.Item8.Item1 }, { "kanit_zorunlu", r.Item8.Item2 }, { "ecbs_islemi", r.Item8.Item3 }, { "yasal_mi", r.Item8.Item4 }, { "musteriye_gorunur", 1 }, { "mevzuat_teyit_tarihi", r.Item1 == "AMB-BEYAN" || r.Item1 == "SRG-IRD" ? eskiTeyitTarihi : teyitTarihi }, { "hazir_sablon", 1 }, { "aktif", 1 }, { "aciklama", r.Item8.Item5 } }
        .Birlestir(r.Item6);
      app.Kaydet("yukumluluk_sablon", sablon, null, null, SessizDenetimsiz);
    }
  }

  // --- kapasite ----------------------------------------------------------
  public static decimal TesisPuan(Uygulama app, string cil) {
    // Capacity points per facility by scope, from sector settings, with defaults of 2 for ek1, 1
    // for ek2 and 0.5 for anything else.
    return cil == "ek1" ? app.SektorAyarOndalik("kapasite_ek1", 2m) : cil == "ek2" ? app.SektorAyarOndalik("kapasite_ek2", 1m) : app.SektorAyarOndalik("kapasite_diger", 0.5m);
  }
  /// <summary>
  /// Sum of the points of active facilities assigned to this staff member. haricTesis leaves one
  /// facility out so that its old value is not counted next to the new one; null passes 0.
  /// </summary>
  public static decimal Kapasite(Uygulama app, long personelId, long? haricTesis = null) {
    return app.Db.DegerOndalik("SELECT COALESCE(SUM(`kapasite_puani`),0) FROM `tesis` WHERE `sorumlu_gorevli_id` = ? AND `aktif` = 1 AND `id` <> ?", new object[] { personelId, haricTesis ?? 0 });
  }
  /// <summary>
  /// Checks whether adding puan points exceeds the staff member's limit. There is no check when no
  /// staff member is given, the staff row is missing, or the limit is zero or less.
  /// </summary>
  public static void KapasiteDenetle(Uygulama app, long? gorevliId, long? tesisId, decimal puan, bool onay) {
    if (gorevliId == null || gorevliId == 0) return;
    Kayit p = app.Bul("personel", gorevliId.Value);
    decimal sinir = p == null ? 0 : p.Ondalik("azami_kapasite_puani");
    if (p == null || sinir <= 0) return;
    decimal toplam = Kapasite(app, gorevliId.Value, tesisId) + puan;
    // The small tolerance lets a total that equals the limit through despite decimal noise.
    if (toplam <= sinir + 0.0001m) return;
    // Over the limit without the approval box, the save is rejected with the load shown. Example:
    // limit 10 and 9 existing plus 2 new gives 11/10 at 110%.
    if (!onay) throw new Hata(p.Metin("ad_soyad") + " için kapasite aşılıyor: " + Tr.SayiKisa(toplam, 4) + " / " + Tr.SayiKisa(sinir, 4) + " puan (doluluk %" + Tr.SayiKisa(Yuvarla(toplam / sinir * 100, 0), 4) + "). Atamayı yalnızca yönetici \"Kapasite aşımı onayı\" kutusunu işaretleyerek yapabilir.");
    // With the box ticked, only a manager role (or the empty system role) may go over the limit.
    if (!YoneticiMi(app)) throw new Hata("Kapasite aşımını yalnızca yönetici onaylayabilir.");
  }

  // --- tesis -------------------------------------------------------------
  public static Kayit TesisOnce(Kayit t, Kayit eski, Uygulama app) {
    // Capacity points are recomputed from scope on every save, so they cannot drift from
    // cil_kapsam.
    t["kapasite_puani"] = TesisPuan(app, t.MetinVeyaNull("cil_kapsam"));
    // The check runs only on insert or when the responsible person, scope or active flag changes,
    // and only for an active facility with a responsible person. eski?.Id leaves this facility's
    // stored points out of the current load.
    if ((eski == null || eski.Tam("sorumlu_gorevli_id") != t.Tam("sorumlu_gorevli_id") || eski.Metin("cil_kapsam") != t.Metin("cil_kapsam") || eski.Tam("aktif") != t.Tam("aktif")) && t.Bool("aktif") && !Cevir.Bos(t["sorumlu_gorevli_id"]))
      KapasiteDenetle(app, t.Tam("sorumlu_gorevli_id"), eski?.Id, t.Ondalik("kapasite_puani"), t.Bool("kapasite_onay"));
    // The approval box is cleared after use, so an override covers only the save it came with.
    t["kapasite_onay"] = 0;
    // The excluded-obligation list is normalised to distinct codes through Tr.TrBuyuk, the same
    // step SablonOnce applies to template codes, so the two can be compared directly in
    // OnerileriBul. An empty list is stored as null.
    string haric = string.Join(",", Metin(t["haric_yukumlulukler"]).Split(',').Select(x => Tr.TrBuyuk(x.Trim())).Where(x => x.Length > 0).Distinct());
    t["haric_yukumlulukler"] = haric.Length > 0 ? haric : null;
    return t;
  }

  // --- sözleşme ----------------------------------------------------------
  public static Kayit AktifSozlesme(Uygulama app, long tesisId, string bas = null, string bit = null) {
    // Finds the active contract that overlaps the range bas to bit, which defaults to today only.
    // If several overlap, the one with the latest start wins.
    if (bas == null) bas = Bugun();
    if (bit == null) bit = bas;
    return app.Listele("hizmet_sozlesme", new Kosul { { "tesis_id", tesisId }, { "durum", "aktif" }, { "baslangic_tarihi <=", bit }, { "bitis_tarihi >=", bas } }, "baslangic_tarihi DESC", 1).FirstOrDefault();
  }
  public static Kayit SozlesmeOnce(Kayit s, Kayit eski, Uygulama app) {
    // The contract's customer firm is always copied from its facility, so the two cannot disagree.
    Kayit tesis = Cevir.Bos(s["tesis_id"]) ? null : app.Bul("tesis", s.Tam("tesis_id"));
    if (tesis != null) s["musteri_firma_id"] = tesis["musteri_firma_id"];
    // An end date before the start date is rejected, using ordinal comparison of the ISO texts.
    if (!Cevir.Bos(s["baslangic_tarihi"]) && !Cevir.Bos(s["bitis_tarihi"]) && string.CompareOrdinal(s.Metin("bitis_tarihi"), s.Metin("baslangic_tarihi")) < 0) throw new Hata("Sözleşme bitiş tarihi başlangıçtan önce olamaz.");
    // Setting the status to feshedildi without a termination date stamps today.
    if (s.Metin("durum") == "feshedildi" && Cevir.Bos(s["fesih_tarihi"])) s["fesih_tarihi"] = Bugun();
    // A change of officer is dated only when a previous officer existed, matching the rule
    // SozlesmeSonra uses to open the GRV-DEG deadline.
    if (eski != null && eski.Tam("gorevli_id") != 0 && eski.Tam("gorevli_id") != s.Tam("gorevli_id")) s["gorevli_degisiklik_tarihi"] = Bugun();
    // An active contract whose officer differs from the facility's current responsible person is
    // checked against that officer's capacity with the facility's points. SozlesmeSonra then makes
    // that officer responsible.
    if (tesis != null && s.Metin("durum") == "aktif" && !Cevir.Bos(s["gorevli_id"]) && s.Tam("gorevli_id") != tesis.Tam("sorumlu_gorevli_id"))
      KapasiteDenetle(app, s.Tam("gorevli_id"), tesis.Id, tesis.Ondalik("kapasite_puani"), s.Bool("kapasite_onay"));
    // Clears the one-time capacity approval, as TesisOnce does.
    s["kapasite_onay"] = 0;
    return s;
  }
  public static void SozlesmeSonra(Kayit s, Kayit eski, Uygulama app) {
    // An active contract with an officer writes that officer into the facility's
    // sorumlu_gorevli_id.
    if (s.Metin("durum") == "aktif" && !Cevir.Bos(s["gorevli_id"]) && !Cevir.Bos(s["tesis_id"]))
      app.Db.Guncelle("tesis", new Kayit { { "sorumlu_gorevli_id", s.Tam("gorevli_id") } }, s.Tam("tesis_id"));
    // When the officer changes from a set value, a GRV-DEG event deadline dated today is opened
    // for the facility and assigned to the new officer, or left unassigned when the officer was
    // removed.
    if (eski != null && eski.Tam("gorevli_id") != 0 && eski.Tam("gorevli_id") != s.Tam("gorevli_id"))
      OlayTermini(app, "GRV-DEG", s.Tam("tesis_id"), Bugun(), "yeni görevli: " + (!Cevir.Bos(s["gorevli_id"]) ? app.GorunumAdi("personel", s.Tam("gorevli_id")) : "görevli yok"), Cevir.Bos(s["gorevli_id"]) ? (long?)null : s.Tam("gorevli_id"));
  }
  public static void PersonelSonra(Kayit p, Kayit eski, Uygulama app) {
    // Only staff on the firm's qualification roster create PRS-DEG deadlines.
    if (!p.Bool("firma_yeterlik_kadrosunda")) return;
    foreach (var kv in new[] { new { K = "ise_giris_tarihi", A = "işe giriş" }, new { K = "ayrilis_tarihi", A = "ayrılış" } }) {
      string d = Metin(p[kv.K]);
      // A date is skipped when it is empty, unchanged from the stored record, or more than 60 days
      // before today. Future dates give a negative difference and are kept.
      if (d.Length == 0 || d == Metin(eski?[kv.K]) || GunFarki(d, Bugun()) > 60) continue;
      // The deadline has no facility, so it is a firm-level deadline and goes through TerminEkle's
      // tesis_id IS NULL duplicate check.
      OlayTermini(app, "PRS-DEG", null, d, p.Metin("ad_soyad") + " " + kv.A, null);
    }
  }

  // --- ziyaret -----------------------------------------------------------
  public static List<(string Madde, string Kat)> KontrolMaddeleri(Kayit tesis) {
    // Builds the visit checklist as (item, category) pairs. Four base items are always present,
    // and more are added from the facility's hazardous-waste flag, permit topics and zero-waste
    // level. A null facility yields only the base four.
    var izin = Metin(tesis?["izin_konulari"]).Split(',').Where(x => x.Length > 0).ToList();
    var m = new List<(string, string)> { ("Çevre izni / GFB ve izin eki şartları tesiste güncel", "belge"), ("Önceki uygunsuzlukların düzeltici faaliyetleri yerinde", "diger"), ("Atıklar kaynağında türlerine göre ayrı toplanıyor", "atik"), ("Atık kayıtları ve MoTAT girişleri güncel", "belge") };
    if (tesis != null && tesis.Bool("tehlikeli_atik_uretir")) { m.Add(("Tehlikeli atık geçici depolama alanı etiketli, sızdırmaz zeminli ve kapalı", "atik")); m.Add(("Kimyasallar tavalı alanda ve güvenlik bilgi formlarıyla depolanıyor", "kimyasal_depolama")); }
    if (izin.Contains("hava_emisyon")) { m.Add(("Baca ve filtre sistemleri çalışır durumda, bakım kayıtları tutuluyor", "emisyon")); m.Add(("Baca numune alma noktası ve platformu uygun", "emisyon")); }
    if (izin.Contains("atiksu_desarj")) { m.Add(("Atıksu arıtma tesisi çalışıyor, işletme defteri dolduruluyor", "atiksu")); m.Add(("Deşarj noktasında renk, koku ve köpük gözlemi yapıldı", "atiksu")); }
    if (izin.Contains("gurultu")) m.Add(("Gürültü kaynaklarında alınan önlemler yerinde", "gurultu"));
    string sifirAtikSeviye = Metin(tesis?["sifir_atik_seviye"]);
    if (sifirAtikSeviye.Length > 0 && sifirAtikSeviye != "yok") m.Add(("Sıfır atık biriktirme ekipmanları yerinde ve doğru kullanılıyor", "sifir_atik"));
    return m;
  }
  public static AyZiyaretOzeti AyZiyaret(Uygulama app, long tesisId, string ym) {
    // Counts completed visits whose entry time falls in the month and sums their minutes. The
    // bounds are text timestamps from day 01 00:00:00 to the last day 23:59:59.
    Kayit r = app.Db.Satir("SELECT COUNT(*) AS `n`, COALESCE(SUM(`sure_dk`),0) AS `dk` FROM `ziyaret` WHERE `tesis_id` = ? AND `durum` = 'tamamlandi' AND `giris_zamani` >= ? AND `giris_zamani` <= ?", new object[] { tesisId, ym + "-01 00:00:00", AySon(ym) + " 23:59:59" });
    decimal dk = r?.Ondalik("dk") ?? 0;
    // Returns the count, the minutes and the hours from SaatHesap. A missing row gives zeros.
    return new AyZiyaretOzeti((int)(r == null ? 0 : r.Tam("n")), dk, SaatHesap(dk));
  }
  public static Kayit ZiyaretOnce(Kayit z, Kayit eski, Uygulama app) {
    // The facility is loaded once and reused for the default officer and the location check.
    Kayit tesis = Cevir.Bos(z["tesis_id"]) ? null : app.Bul("tesis", z.Tam("tesis_id"));
    if (Cevir.Bos(z["gorevli_id"])) {
      List<long> p = BenimPersonel(app);
      // The default officer is the current user's first staff row, otherwise the facility's
      // responsible person, otherwise null.
      z["gorevli_id"] = p.Count > 0 ? p[0] : (tesis != null && !Cevir.Bos(tesis["sorumlu_gorevli_id"]) ? (object)tesis.Tam("sorumlu_gorevli_id") : null);
    }
    // Duration is recomputed on every save and stays null unless both times parse.
    z["sure_dk"] = null;
    if (!Cevir.Bos(z["giris_zamani"]) && !Cevir.Bos(z["cikis_zamani"])) {
      DateTime? a = Cevir.Tarih(z["giris_zamani"]), b = Cevir.Tarih(z["cikis_zamani"]);
      if (a != null && b != null) {
        double sn = (b.Value - a.Value).TotalSeconds;
        // An exit before the entry is rejected, while equal times give zero minutes.
        if (sn < 0) throw new Hata("Çıkış zamanı giriş zamanından önce olamaz.");
        // Seconds are turned into minutes rounded half away from zero, so 90 seconds is stored as
        // 2 minutes.
        z["sure_dk"] = (long)Math.Round(sn / 60.0, MidpointRounding.AwayFromZero);
      }
    }
    long? mesafe = null;
    z["tesise_uzaklik_m"] = null;
    z["konum_uygun"] = 0;
    // Allowed distance between the entry position and the facility, from the sector setting, 500 m
    // by default.
    long tol = app.SektorAyarTam("konum_toleransi_m", 500);
    // Distance is computed only when the entry and facility coordinates are all numeric. Otherwise
    // mesafe stays null and konum_uygun stays 0.
    if (tesis != null && Sayisal(z["giris_enlem"]) && Sayisal(z["giris_boylam"]) && Sayisal(tesis["enlem"]) && Sayisal(tesis["boylam"])) {
      mesafe = (long)Math.Round(MesafeM((double)SayiCoz(z["giris_enlem"]), (double)SayiCoz(z["giris_boylam"]), (double)SayiCoz(tesis["enlem"]), (double)SayiCoz(tesis["boylam"])), MidpointRounding.AwayFromZero);
      z["tesise_uzaklik_m"] = mesafe;
      // Example: an entry 0.005 degree of enlem away is about 556 m, which is over the 500 m
      // default, so konum_uygun becomes 0.
      z["konum_uygun"] = mesafe <= tol ? 1 : 0;
    }
    if (z.Metin("durum") == "tamamlandi") {
      // A visit cannot be completed without an exit time.
      if (Cevir.Bos(z["cikis_zamani"])) throw new Hata("Çıkış zamanı girilmeden ziyaret tamamlanamaz.");
      string neden = Metin(z["konum_gerekce"]);
      // A measured position outside tolerance needs a written reason before completion. A missing
      // position is handled in the approval step below instead.
      if (mesafe != null && Cevir.Tam(z["konum_uygun"]) == 0 && neden.Length == 0) throw new Hata("Giriş konumu tesise " + Tr.SayiBicim(mesafe.Value, 0) + " m uzakta (tolerans " + tol.ToString(Inv) + " m). Ziyareti tamamlamak için konum gerekçesi yazın.");
      // If the stored visit already had an approver, or it was waiting for approval and the
      // current user is technically authorised, completion is accepted and the approver is kept or
      // set to the current user.
      if ((eski != null && !Cevir.Bos(eski["onaylayan"])) || (eski != null && eski.Metin("durum") == "onay_bekliyor" && TeknikYetkili(app))) {
        long onaylayan = eski.Tam("onaylayan");
        if (onaylayan == 0) onaylayan = Uid(app);
        z["onaylayan"] = onaylayan != 0 ? (object)onaylayan : null;
      } else {
        long sure = Cevir.Tam(z["sure_dk"]);
        // Otherwise a visit shorter than 15 or longer than 720 minutes, or one with no measured
        // position and no reason, is turned into onay_bekliyor instead of tamamlandi. Example: a
        // 10-minute visit waits for approval.
        if (sure < 15 || sure > 720 || (mesafe == null && neden.Length == 0)) z["durum"] = "onay_bekliyor";
      }
    }
    return z;
  }
  public static void ZiyaretSonra(Kayit z, Kayit eski, Uygulama app) {
    // The score cache is cleared because visit hours and new nonconformities affect Uyum.
    UyumTemizle();
    if (z.Metin("durum") == "iptal") return;
    // Each checklist line marked uygun_degil that is not yet linked gets a nonconformity.
    foreach (Kayit k in app.Kalemler("ziyaret", z.Id)) {
      if (k.Metin("sonuc") == "uygun_degil" && Cevir.Bos(k["uygunsuzluk_id"])) {
        string madde = Metin(k["kontrol_maddesi"]);
        // An existing nonconformity for the same visit and item text is reused, so re-saving the
        // visit does not create duplicates.
        long uygunsuzlukId = app.Db.DegerTam("SELECT `id` FROM `uygunsuzluk` WHERE `ziyaret_id` = ? AND `kontrol_maddesi` = ?", new object[] { z.Id, madde });
        if (uygunsuzlukId == 0) {
          string ac = Metin(k["aciklama"]);
          string g = z.Metin("giris_zamani");
          // A new nonconformity takes its date from the visit's entry date and its finder from the
          // visit officer. It is medium priority, the customer's responsibility, open and visible
          // to the customer.
          uygunsuzlukId = app.Kaydet("uygunsuzluk", new Kayit {
            { "tesis_id", z.Tam("tesis_id") }, { "ziyaret_id", z.Id }, { "kontrol_maddesi", madde }, { "kaynak", "saha_ziyareti" },
            { "kategori", UygKategori.ContainsKey(k.Metin("kategori")) ? k.Metin("kategori") : "diger" }, { "tespit_tarihi", g.Length >= 10 ? g.Substring(0, 10) : g },
            { "tespit_eden_id", z["gorevli_id"] }, { "tanim", madde + (ac.Length > 0 ? " — " + ac : "") }, { "oncelik", "orta" },
            { "sorumlu_taraf", "musteri" }, { "durum", "acik" }, { "musteriye_gorunur", 1 }
          }, null, null, KaydetSecenek.SessizSecenek);
        }
        // The line is linked to the nonconformity, which excludes it on the next save.
        app.Db.Guncelle("ziyaret_kontrol", new Kayit { { "uygunsuzluk_id", uygunsuzlukId } }, k.Id);
      }
    }
  }

  // --- uygunsuzluk -----------------------------------------------------
  public static Kayit UygunsuzlukOnce(Kayit u, Kayit eski, Uygulama app) {
    // Customer users have extra rules: a new record is forced to customer-reported, visible, open
    // and without a fine.
    if (Rol(app) == "musteri") {
      if (eski == null) {
        u["kaynak"] = "musteri_bildirimi";
        u["musteriye_gorunur"] = 1;
        u["durum"] = "acik";
        u["idari_para_cezasi"] = 0;
      } else {
        string yeniDurum = u.Metin("durum");
        // When editing, a customer may change the status only to dogrulama_bekliyor. Any other
        // status change is rejected.
        if (yeniDurum != eski.Metin("durum") && yeniDurum != "dogrulama_bekliyor") throw new Hata("Müşteri kullanıcısı uygunsuzluğu yalnızca \"Doğrulama bekliyor\" durumuna alabilir; kapatma çevre görevlisi tarafından yapılır.");
        // All other fields except status, customer comment and evidence file are put back to their
        // stored values. Keys absent from the stored record are left as sent.
        foreach (string k in u.Keys.ToList()) if (k != "durum" && k != "musteri_yorumu" && k != "kanit_fotograf" && eski.ContainsKey(k)) u[k] = eski[k];
      }
    }
    // With no target date, it is the finding date plus days by priority: kritik 7, dusuk 60,
    // anything else 30, each from a sector setting. Example: a medium finding gets a target 30
    // days later.
    if (Cevir.Bos(u["hedef_tarih"]) && !Cevir.Bos(u["tespit_tarihi"])) {
      string oncelik = u.MetinVeyaNull("oncelik") ?? "orta";
      long gun = oncelik == "kritik" ? app.SektorAyarTam("oncelik_kritik_gun", 7) : oncelik == "dusuk" ? app.SektorAyarTam("oncelik_dusuk_gun", 60) : app.SektorAyarTam("oncelik_orta_gun", 30);
      u["hedef_tarih"] = GunEkle(u.Metin("tespit_tarihi"), (int)gun);
    }
    if (u.Metin("durum") == "kapandi") {
      // Closing stamps today when no closing date is given.
      if (Cevir.Bos(u["kapanis_tarihi"])) u["kapanis_tarihi"] = Bugun();
      // A critical nonconformity cannot be closed without an evidence file.
      if (u.Metin("oncelik") == "kritik" && Cevir.Bos(u["kanit_fotograf"])) throw new Hata("Kritik uygunsuzluk kanıt fotoğrafı/dosyası yüklenmeden kapatılamaz.");
    } else if (u.Metin("durum") != "iptal") {
      // Any other status except cancelled clears the closing date, so a reopened record loses it.
      // A cancelled record keeps whatever it had.
      u["kapanis_tarihi"] = null;
    }
    // Without an administrative fine, the fine amount and notification date are cleared.
    if (!u.Bool("idari_para_cezasi")) { u["ceza_tutari"] = null; u["ceza_teblig_tarihi"] = null; }
    return u;
  }
  public static long UygunsuzlukGecikme(Kayit u) {
    // Days late against the target date, measured to the closing date or, while still open, to
    // today. The result is never negative, and it is 0 when there is no target or the record is
    // cancelled.
    if (Cevir.Bos(u["hedef_tarih"]) || u.Metin("durum") == "iptal") return 0;
    string kapanis = u.Metin("kapanis_tarihi");
    return Math.Max(0, GunFarki(u.Metin("hedef_tarih"), kapanis.Length > 0 ? kapanis : Bugun()));
  }

  // --- termin ----------------------------------------------------------
  public static Dictionary<long, SablonOzeti> TesisSablonOzeti(Uygulama app, long tesisId) {
    // For one facility, per template: the number of deadlines that are not cancelled and the
    // earliest due date among the open ones. That date is null when none is open.
    Dictionary<long, SablonOzeti> m = new Dictionary<long, SablonOzeti>();
    foreach (Kayit r in app.Db.Satirlar("SELECT `sablon_id`, COUNT(*) AS `n`, MIN(CASE WHEN `durum` = 'acik' THEN `son_tarih` END) AS `ilk` FROM `termin` WHERE `tesis_id` = ? AND `sablon_id` IS NOT NULL AND `durum` <> 'iptal' GROUP BY `sablon_id`", new object[] { tesisId }))
      m[r.Tam("sablon_id")] = new SablonOzeti((int)r.Tam("n"), r.MetinVeyaNull("ilk"));
    return m;
  }
  public static Oneriler OnerileriBul(Uygulama app, Kayit tesis) {
    // OnerileriBul sorts every active template into one bucket for this facility.
    Dictionary<long, SablonOzeti> mevcut = TesisSablonOzeti(app, tesis.Id);
    // The facility's excluded codes, compared with template codes as stored.
    List<string> haric = Metin(tesis["haric_yukumlulukler"]).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    Oneriler o = new Oneriler();
    foreach (Kayit s in app.Listele("yukumluluk_sablon", new Kosul { { "aktif", 1 } }, "kategori ASC, kod ASC")) {
      KosulSonucu sonuc = KosulDegerlendir(app, s.Metin("uygulama_kosulu"), tesis);
      // A date-based template whose base date is empty on the facility is marked not applicable,
      // with a reason naming the field, even if its condition matched.
      if (sonuc.Uygun && s.Metin("periyot_tipi") == "tarihe_bagli") {
        if (Cevir.Bos(tesis[s.Metin("bagli_alan")])) {
          sonuc = new KosulSonucu(true, false, (BagliAlan.TryGetValue(s.Metin("bagli_alan"), out var ba) ? ba : "Bağlı tarih") + " tesis kartında boş");
        }
      }
      // Bucket order: templates with any deadline go to Aktif first, then failing or unparseable
      // conditions to Uygulanmaz, excluded codes to Haric, event-based templates to Olay, and the
      // rest to Uygun.
      OneriSatiri satir = new OneriSatiri(s, sonuc.Gerekce, sonuc.Gecerli, sonuc.Uygun, mevcut.TryGetValue(s.Id, out var ozet) ? ozet : null);
      if (satir.Ozet != null) o.Aktif.Add(satir);
      else if (!sonuc.Uygun) o.Uygulanmaz.Add(satir);
      else if (haric.Contains(s.Metin("kod"))) o.Haric.Add(satir);
      else if (s.Metin("periyot_tipi") == "olay_sonrasi") o.Olay.Add(satir);
      else o.Uygun.Add(satir);
    }
    return o;
  }
  public static Kayit AcikTermin(Uygulama app, long tesisId, long sablonId) {
    // The open deadline with the earliest due date for this facility and template, or null.
    return app.Listele("termin", new Kosul { { "tesis_id", tesisId }, { "sablon_id", sablonId }, { "durum", "acik" } }, "son_tarih ASC", 1).FirstOrDefault();
  }
  /// <summary>
  /// Inserts an open deadline and returns its id. It returns null when a deadline that is not
  /// cancelled already exists for the same facility, or for no facility, with the same template and
  /// period, so repeated planning adds only what is missing.
  /// </summary>
  public static long? TerminEkle(Uygulama app, Kayit s, Kayit tesis, string tarih, string donem, long? sorumlu, string ekBaslik = "", string not = "", long? periyotAy = null) {
    // (tesis, şablon, dönem) için iptal edilmemiş termin varsa atla
    if ((tesis != null ? app.Db.DegerTam("SELECT `id` FROM `termin` WHERE `tesis_id` = ? AND `sablon_id` = ? AND `donem` = ? AND `durum` <> 'iptal'", new object[] { tesis.Id, s.Id, donem }) : app.Db.DegerTam("SELECT `id` FROM `termin` WHERE `tesis_id` IS NULL AND `sablon_id` = ? AND `donem` = ? AND `durum` <> 'iptal'", new object[] { s.Id, donem })) != 0) return null;
    // The template's legal basis is put at the front of the description as "Dayanak: …".
    string dayanak = Metin(s["mevzuat_dayanagi"]);
    // The warning lead time is copied from the template, with 15 days when the template has 0. The
    // legal and customer-visible flags are copied as well.
    long uyariGun = s.Tam("uyari_gun");
    return app.Kaydet("termin", new Kayit {
      { "tesis_id", tesis?.Id }, { "sablon_id", s.Id }, { "baslik", s.Metin("ad") + ekBaslik },
      { "kategori", s["kategori"] }, { "donem", donem }, { "son_tarih", tarih }, { "uyari_gun", uyariGun != 0 ? uyariGun : 15 },
      { "sorumlu_id", sorumlu }, { "durum", "acik" }, { "yasal_mi", s.Tam("yasal_mi") }, { "musteriye_gorunur", s.Tam("musteriye_gorunur") }, { "periyot_ay", periyotAy },
      { "aciklama", ((dayanak.Length > 0 ? "Dayanak: " + dayanak + ". " : "") + not).Trim() }
    }, null, null, SessizDenetimsiz);
  }
  // şablonları termine çevir; n ayda bir'i son tamamlanmadan itibaren
  public static int PlanUret(Uygulama app, long tesisId, IEnumerable<long> sablonIds, long? sorumlu = null, string ilkDonem = null) {
    // PlanUret turns templates into deadlines for one facility and returns how many were added. A
    // missing facility gives 0.
    Kayit tesis = app.Bul("tesis", tesisId);
    if (tesis == null) return 0;
    // With no assignee given, the facility's responsible person is used, or nobody.
    if (sorumlu == null || sorumlu == 0) { long sy = tesis.Tam("sorumlu_gorevli_id"); sorumlu = sy != 0 ? (long?)sy : null; }
    // The planning window runs from today to 12 months ahead. Only the yearly branch reads its
    // end.
    string bas = Bugun(), son = AyEkle(bas, 12);
    int adet = 0;
    // Duplicate ids are handled once, and missing or inactive templates are skipped.
    foreach (long sid in sablonIds.Distinct().ToList()) {
      Kayit s = app.Bul("yukumluluk_sablon", sid);
      if (s == null || !s.Bool("aktif")) continue;
      switch (s.Metin("periyot_tipi")) {
        case "aylik": {
            long sablonSonGun = s.Tam("son_gun");
            // Due day clamped to 1–31, with 15 when the template has 0.
            int sonGun = (int)Math.Max(1, Math.Min(31, sablonSonGun == 0 ? 15 : sablonSonGun));
            // bugün son günü geçmediyse önceki aydan, geçtiyse bu aydan başla
            string donemBas = Saat.Bugun.Day <= sonGun ? DonemEkle(BuAy(), -1) : BuAy();
            // A valid caller-supplied first period earlier than the computed start lets older
            // months be filled in. Twelve periods are planned from the computed start.
            string d0 = ilkDonem != null && DonemGecerli(ilkDonem) && string.CompareOrdinal(ilkDonem, donemBas) < 0 ? ilkDonem : donemBas;
            string d1 = DonemEkle(donemBas, 11);
            // Example: with due day 15 on day 10 of month M, the periods run from M−1 to M+10,
            // each due on the 15th of the following month. On day 20 they run from M to M+11.
            for (string m = d0; string.CompareOrdinal(m, d1) <= 0; m = DonemEkle(m, 1)) {
              string vadeAyi = DonemEkle(m, 1);
              // The due day is clamped to the length of the due month, so day 31 becomes 30 in a
              // 30-day month.
              string tarih = vadeAyi + "-" + Math.Min(sonGun, AyGunSayisi(vadeAyi)).ToString("00", Inv);
              if (TerminEkle(app, s, tesis, tarih, m, sorumlu, " — " + DonemAdi(m)) != null) adet++;
            }
            break; }
        case "yillik": {
            long sablonYilAy = s.Tam("yil_ay");
            // Target month clamped to 1–12 with 12 as default. The target day defaults to 28 and
            // is later capped at the month's length.
            int hedefAy = (int)Math.Max(1, Math.Min(12, sablonYilAy == 0 ? 12 : sablonYilAy));
            // başlangıçtan bugün + 12 aya kadar düşen yıllık terminler
            string yilBas = ilkDonem != null && DonemGecerli(ilkDonem) ? ilkDonem + "-01" : bas;
            long sablonYilGun = s.Tam("yil_gun");
            int hedefGun = (int)(sablonYilGun != 0 ? sablonYilGun : 28);
            // The previous, current and next year are tried, and a date is kept only when it falls
            // between the start and today plus 12 months. With onceki_yil_donemi set the period is
            // the year before: ATK-BEYAN due on 31.03 of year Y reports period Y−1.
            for (int yil = Saat.Bugun.Year - 1; yil <= Saat.Bugun.Year + 1; yil++) {
              string tarih = yil.ToString("0000", Inv) + "-" + hedefAy.ToString("00", Inv) + "-" + Math.Min(hedefGun, DateTime.DaysInMonth(yil, hedefAy)).ToString("00", Inv);
              if (string.CompareOrdinal(tarih, yilBas) >= 0 && string.CompareOrdinal(tarih, son) <= 0) {
                int donemYil = s.Bool("onceki_yil_donemi") ? yil - 1 : yil;
                if (TerminEkle(app, s, tesis, tarih, donemYil.ToString(Inv), sorumlu, " — " + donemYil.ToString(Inv)) != null) adet++;
              }
            }
            break; }
        case "n_ayda_bir": {
            // açık termin varsa ikincisini üretme
            if (AcikTermin(app, tesisId, sid) != null) break;
            string sonTamamlanma = app.Db.DegerMetin("SELECT MAX(`tamamlanma_tarihi`) FROM `termin` WHERE `tesis_id` = ? AND `sablon_id` = ? AND `durum` = 'tamamlandi'", new object[] { tesisId, sid });
            long periyotAy = s.Tam("periyot_ay");
            // Period months default to 12 and are never below 1.
            int ay = (int)Math.Max(1, periyotAy == 0 ? 12 : periyotAy);
            string tarih;
            string ekNot;
            // The next due date is the latest completion plus the period. With no completion yet
            // it is today plus 30 days, with a note asking for confirmation.
            if (!string.IsNullOrEmpty(sonTamamlanma)) {
              tarih = AyEkle(sonTamamlanma, ay);
              ekNot = "";
            } else {
              tarih = GunEkle(bas, 30);
              ekNot = "İlk tarih varsayılan olarak bugün + 30 gün verildi; son ölçüm/yapılma tarihine göre teyit edin.";
            }
            // For this type the period is the due date itself, so the duplicate check blocks only
            // an identical date.
            if (TerminEkle(app, s, tesis, tarih, tarih, sorumlu, "", ekNot) != null) adet++;
            break; }
        case "tarihe_bagli": {
            // The base date comes from the facility column named in bagli_alan. If that column is
            // empty or unreadable, nothing is planned.
            DateTime? baz = Cevir.Tarih(tesis[s.Metin("bagli_alan")]);
            if (baz == null) break;
            // The due date is the base plus gun_farki days. Example: IZN-YEN uses izin_bitis with
            // -120, so it falls 120 days before the permit ends.
            string tarih = GunEkle(GunMetni(baz.Value), (int)s.Tam("gun_farki"));
            // The period is the base date, so a new base date gives a new period and is not
            // blocked by the duplicate guard.
            if (TerminEkle(app, s, tesis, tarih, GunMetni(baz.Value), sorumlu, " (" + Tr.TarihBicim(baz.Value) + ")") != null) adet++;
            break; }
      }
    }
    return adet;
  }
  // olaydan sonra süreli yükümlülük (ör. görevli değişikliği); ek başlığa " — " ile eklenir
  public static long? OlayTermini(Uygulama app, string kod, long? tesisId, string olayTarihi, string ek, long? sorumlu) {
    // Opens an event-driven deadline from a template code. It returns null when the template is
    // missing, inactive or blocked as a duplicate.
    Kayit s = SablonKod(app, kod);
    if (s == null || !s.Bool("aktif")) return null;
    // Only a positive facility id loads a facility. Otherwise the deadline is firm-level.
    Kayit tesis = tesisId.HasValue && tesisId.Value > 0 ? app.Bul("tesis", tesisId.Value) : null;
    long gun = s.Tam("olay_gun");
    // Due date is the event date plus olay_gun, 30 by default.
    string tarih = GunEkle(olayTarihi, (int)(gun != 0 ? gun : 30));
    // The period is the event date followed by the extra text after Tr.Kisalt(ek, 40). Two events
    // on the same day with different text both get deadlines, while an exact repeat is blocked.
    return TerminEkle(app, s, tesis, tarih, (olayTarihi.Length >= 10 ? olayTarihi.Substring(0, 10) : olayTarihi) + (ek.Length > 0 ? " " + Tr.Kisalt(ek, 40) : ""), sorumlu, " — " + ek);
  }

  public static void TerminTamamla(Uygulama app, long id, string tarih, string onayNo, string kaynak, long? periyotAy = null) {
    Kayit t = app.Bul("termin", id);
    // Only open deadlines are completed. A missing or already closed deadline is left as it is.
    if (t == null || t.Metin("durum") != "acik") return;
    // Completion date trimmed to its date part. kaynak records the source as "type:id", and
    // TerminOnce accepts that as evidence.
    Kayit g = new Kayit { { "durum", "tamamlandi" }, { "tamamlanma_tarihi", tarih.Length >= 10 ? tarih.Substring(0, 10) : tarih }, { "kaynak_kayit", kaynak } };
    if (!string.IsNullOrEmpty(onayNo)) g["ecbs_onay_no"] = onayNo;
    // A positive period given by the caller, such as a measurement's period, is stored on the
    // deadline.
    if (periyotAy != null && periyotAy > 0) g["periyot_ay"] = periyotAy;
    app.Kaydet("termin", g, id, null, KaydetSecenek.SessizSecenek);
  }
  public static string TerminZaman(Kayit t) {
    // Status for display: a completed deadline is zamaninda when either date is missing or it was
    // completed on or before the due date, and gec otherwise.
    string d = t.Metin("durum"), son = t.Metin("son_tarih");
    if (d == "tamamlandi") {
      string k = t.Metin("tamamlanma_tarihi");
      return k.Length == 0 || son.Length == 0 || string.CompareOrdinal(k, son) <= 0 ? "zamaninda" : "gec";
    }
    // Anything neither completed nor open, or with no due date, is kapali.
    if (d != "acik" || son.Length == 0) return "kapali";
    string bugun = Bugun();
    // An open deadline past its due date is gecikti.
    if (string.CompareOrdinal(bugun, son) > 0) return "gecikti";
    string guvenli = t.Metin("guvenli_tarih");
    long uyari = t.Tam("uyari_gun");
    // The lead time is measured to the adjusted working-day date when there is one. Within uyari
    // days (15 when 0) it is yaklasan, otherwise bekliyor. Example: 10 days left with uyari 15
    // gives yaklasan.
    return GunFarki(bugun, guvenli.Length > 0 ? guvenli : son) <= (uyari != 0 ? uyari : 15) ? "yaklasan" : "bekliyor";
  }
  public static Kayit TerminOnce(Kayit t, Kayit eski, Uygulama app) {
    // The working-day date is refreshed from the due date on every save through IsGunu.
    if (!Cevir.Bos(t["son_tarih"])) t["guvenli_tarih"] = IsGunu(app, t.Metin("son_tarih"));
    Kayit s = Cevir.Bos(t["sablon_id"]) ? null : app.Bul("yukumluluk_sablon", t.Tam("sablon_id"));
    // An empty category is taken from the template.
    if (Cevir.Bos(t["kategori"]) && s != null) t["kategori"] = s["kategori"];
    if (t.Metin("durum") == "tamamlandi") {
      if (Cevir.Bos(t["tamamlanma_tarihi"])) t["tamamlanma_tarihi"] = Bugun();
      // Templates that require evidence accept any one of: an uploaded file, an EÇBS approval
      // number, or a source-record tag. The automatic completions through TerminTamamla supply the
      // tag.
      if (s != null && s.Bool("kanit_zorunlu") && Cevir.Bos(t["kanit_dosyasi"]) && Metin(t["ecbs_onay_no"]).Length == 0 && Metin(t["kaynak_kayit"]).Length == 0)
        throw new Hata("Bu yükümlülükte kanıt zorunludur: tamamlamak için kanıt dosyası yükleyin ya da EÇBS onay numarasını girin.");
      // Days late are completion minus due date, never negative.
      t["gecikme_gun"] = Cevir.Bos(t["son_tarih"]) ? 0 : Math.Max(0, GunFarki(t.Metin("son_tarih"), t.Metin("tamamlanma_tarihi")));
    } else {
      t["tamamlanma_tarihi"] = null;
      // For open deadlines the delay is measured to today at save time. Other statuses store 0 and
      // lose their completion date.
      t["gecikme_gun"] = t.Metin("durum") == "acik" && !Cevir.Bos(t["son_tarih"]) ? Math.Max(0, GunFarki(t.Metin("son_tarih"), Bugun())) : 0;
    }
    // The same duplicate rule as TerminEkle is applied to manual saves. The deadline being edited
    // is excluded, and cancelled deadlines are exempt.
    if (!Cevir.Bos(t["sablon_id"]) && Metin(t["donem"]).Length > 0 && t.Metin("durum") != "iptal") {
      List<object> prm = new List<object> { t.Tam("sablon_id"), t.Metin("donem"), eski?.Id ?? 0L };
      string sql = "SELECT COUNT(*) FROM `termin` WHERE `sablon_id` = ? AND `donem` = ? AND `id` <> ? AND `durum` <> 'iptal' AND ";
      if (!Cevir.Bos(t["tesis_id"])) { sql += "`tesis_id` = ?"; prm.Add(t.Tam("tesis_id")); }
      else sql += "`tesis_id` IS NULL";
      if (app.Db.DegerTam(sql, prm.ToArray()) > 0) throw new Hata("Bu tesis ve dönem için aynı yükümlülüğün termini zaten var (" + t.Metin("donem") + ").");
    }
    return t;
  }
  public static void TerminSonra(Kayit t, Kayit eski, Uygulama app) {
    // The score cache is cleared first, because deadline state feeds Uyum.
    UyumTemizle();
    // Follow-up work runs only on the first change to tamamlandi, and only for deadlines that have
    // both a template and a facility.
    if (t.Metin("durum") != "tamamlandi" || (eski != null && eski.Metin("durum") == "tamamlandi") || Cevir.Bos(t["sablon_id"]) || Cevir.Bos(t["tesis_id"])) return;
    Kayit s = app.Bul("yukumluluk_sablon", t.Tam("sablon_id"));
    Kayit tesis = app.Bul("tesis", t.Tam("tesis_id"));
    if (s == null || tesis == null) return;
    long? sorumlu = t.Tam("sorumlu_id") == 0 ? (long?)null : t.Tam("sorumlu_id");
    if (s.Metin("periyot_tipi") == "n_ayda_bir") {
      // A recurring template with another open deadline already has its next occurrence.
      if (AcikTermin(app, tesis.Id, s.Id) != null) return;
      long periyotAy = t.Tam("periyot_ay");
      // The deadline's own period wins, then the template's, then 12 months. The next due date is
      // that many months after completion, or after today when no completion date is stored.
      int ay = (int)(periyotAy == 0 ? s.Tam("periyot_ay") != 0 ? s.Tam("periyot_ay") : 12 : periyotAy);
      string son = t.Metin("tamamlanma_tarihi");
      string sonra = AyEkle(son.Length > 0 ? son : Bugun(), ay);
      // The deadline's own period is passed on to the next one, so a facility-specific override
      // carries forward.
      TerminEkle(app, s, tesis, sonra, sonra, sorumlu, "", "", t.Tam("periyot_ay") == 0 ? (long?)null : t.Tam("periyot_ay"));
    } else if (s.Metin("periyot_tipi") == "aylik") {
      // For monthly templates the full 12-month plan is rebuilt, and the duplicate check keeps
      // only the months that are missing.
      PlanUret(app, tesis.Id, new[] { s.Id }, sorumlu);
    }
  }

  // --- yükümlülük şablonu ------------------------------------------------
  public static Kayit SablonOnce(Kayit s, Kayit eski, Uygulama app) {
    // The code is passed through Tr.TrBuyuk so that it matches the list written by TesisOnce.
    s["kod"] = Tr.TrBuyuk(Metin(s["kod"]));
    // An unreadable condition is stored as a message instead of blocking the save.
    // KosulDegerlendir later reports such templates with Gecerli false.
    try { KosulAyristir(app, s.Metin("uygulama_kosulu")); s["kosul_hatasi"] = null; }
    catch (KosulHatasi ex) { s["kosul_hatasi"] = "Koşul ayrıştırılamadı: " + ex.Message; }
    string pt = s.Metin("periyot_tipi");
    // Empty period fields get the same defaults the planners use: day 15 for monthly and 12 months
    // for recurring.
    if (pt == "aylik" && Cevir.Bos(s["son_gun"])) s["son_gun"] = 15;
    if (pt == "n_ayda_bir" && Cevir.Bos(s["periyot_ay"])) s["periyot_ay"] = 12;
    // Yearly templates default to 31.12. A zero is treated as empty.
    if (pt == "yillik") { long ya = s.Tam("yil_ay"), yg = s.Tam("yil_gun"); s["yil_ay"] = ya != 0 ? ya : 12; s["yil_gun"] = yg != 0 ? yg : 31; }
    if (pt == "tarihe_bagli" && Cevir.Bos(s["bagli_alan"])) s["bagli_alan"] = "izin_bitis";
    if (pt == "olay_sonrasi" && Cevir.Bos(s["olay_gun"])) s["olay_gun"] = 30;
    return s;
  }

  // --- faaliyet raporu ----------------------------------------------------
  public static Kayit RaporDoldur(Uygulama app, Kayit r) {
    // Fills a monthly activity report from stored data. Without a facility or period the record is
    // returned untouched.
    if (Cevir.Bos(r["tesis_id"]) || Cevir.Bos(r["donem"])) return r;
    string donem = r.Metin("donem");
    long tesisId = r.Tam("tesis_id");
    string ay1 = donem + "-01", aySon = AySon(donem);
    // Visit count and hours are recomputed on every save.
    AyZiyaretOzeti yoklama = AyZiyaret(app, tesisId, donem);
    r["ziyaret_sayisi"] = yoklama.Sayi;
    r["toplam_saat"] = yoklama.Saat;
    Kayit sozlesme = AktifSozlesme(app, tesisId, ay1, aySon);
    r["asgari_saat"] = sozlesme != null ? (object)sozlesme.Ondalik("aylik_asgari_saat") : null;
    // Missing hours are the contract minimum minus the hours done, never below zero. Example:
    // minimum 8 with 6.5 done gives 1.5. Without an active contract the minimum is null and the
    // shortfall is 0.
    r["eksik_saat"] = sozlesme != null ? Math.Max(0m, Yuvarla(sozlesme.Ondalik("aylik_asgari_saat") - yoklama.Saat, 2)) : 0m;
    // The preparer defaults to the facility's responsible person.
    if (Cevir.Bos(r["hazirlayan_id"])) r["hazirlayan_id"] = app.Db.Deger("SELECT `sorumlu_gorevli_id` FROM `tesis` WHERE `id` = ?", new object[] { tesisId });
    // Each text section is generated only while empty, so user edits survive later saves. To
    // regenerate a section, clear it.
    if (Metin(r["yapilan_calismalar"]).Length == 0) {
      List<string> satirlar = new List<string>();
      foreach (Kayit z in app.Listele("ziyaret", new Kosul { { "tesis_id", tesisId }, { "durum", "tamamlandi" }, { "giris_zamani >=", ay1 + " 00:00:00" }, { "giris_zamani <=", aySon + " 23:59:59" } }, "giris_zamani ASC")) {
        string o = Metin(z["ozet"]);
        // One bullet per completed visit with its date, type, hours and summary.
        satirlar.Add("• " + Tr.TarihBicim(z.Metin("giris_zamani").Substring(0, 10)) + " — " + app.Goster("ziyaret", "ziyaret_turu", z["ziyaret_turu"]) + ", " + SaatMetin(SaatHesap(z.Ondalik("sure_dk"))) + (o.Length > 0 ? ": " + o : ""));
      }
      r["yapilan_calismalar"] = satirlar.Count > 0 ? string.Join("\n", satirlar) : "Dönem içinde tamamlanmış saha ziyareti kaydı yok.";
    }
    if (Metin(r["tespitler"]).Length == 0) {
      List<string> satirlar = new List<string>();
      foreach (Kayit u in app.Listele("uygunsuzluk", new Kosul { { "tesis_id", tesisId }, { "tespit_tarihi >=", ay1 }, { "tespit_tarihi <=", aySon } }, "tespit_tarihi ASC"))
        satirlar.Add("• " + u.Metin("uygunsuzluk_no") + " (" + app.Goster("uygunsuzluk", "oncelik", u["oncelik"]) + ", " + app.Goster("uygunsuzluk", "durum", u["durum"]) + "): " + Tr.Kisalt(Metin(u["tanim"]), 160));
      // Open nonconformities found before the period are mentioned as a count, so older open items
      // stay visible in the report.
      long donemOncesiAcik = app.Db.DegerTam("SELECT COUNT(*) FROM `uygunsuzluk` WHERE `tesis_id` = ? AND `durum` IN ('acik','musteride','dogrulama_bekliyor') AND `tespit_tarihi` < ?", new object[] { tesisId, ay1 });
      if (donemOncesiAcik > 0) satirlar.Add("• Önceki dönemlerden açık " + donemOncesiAcik.ToString(Inv) + " uygunsuzluk takip ediliyor.");
      r["tespitler"] = satirlar.Count > 0 ? string.Join("\n", satirlar) : "Dönem içinde yeni uygunsuzluk tespit edilmedi.";
    }
    if (Metin(r["olcum_ozeti"]).Length == 0) {
      List<string> satirlar = new List<string>();
      foreach (Kayit o in app.Listele("olcum_analiz", new Kosul { { "tesis_id", tesisId }, { "numune_tarihi >=", ay1 }, { "numune_tarihi <=", aySon } }, "numune_tarihi ASC"))
        satirlar.Add("• " + Metin(o["olcum_noktasi"]) + " — " + (OlcumTur.TryGetValue(o.Metin("tur"), out var tad) ? tad : o.Metin("tur")) + " (numune " + Tr.TarihBicim(o["numune_tarihi"]) + ", " + Metin(o["laboratuvar"]) + "): " + app.Goster("olcum_analiz", "genel_sonuc", o["genel_sonuc"]));
      r["olcum_ozeti"] = satirlar.Count > 0 ? string.Join("\n", satirlar) : "Dönem içinde ölçüm / analiz yapılmadı.";
    }
    if (Metin(r["atik_ozeti"]).Length == 0) {
      var kodMiktarlari = new Dictionary<string, Dictionary<string, decimal>>();
      var kodlar = new List<string>();
      // Waste amounts are totalled per code and movement type within the month.
      foreach (Kayit a in app.Db.Satirlar(@"SELECT `atik_kodu`, `hareket_turu`, COALESCE(SUM(`miktar_kg`),0) AS `kg` FROM `atik_hareket`
          WHERE `tesis_id` = ? AND `tarih` >= ? AND `tarih` <= ? GROUP BY `atik_kodu`, `hareket_turu`", new object[] { tesisId, ay1, aySon })) {
        string k = a.Metin("atik_kodu");
        // kodlar keeps the order in which codes first appear, because the dictionary's own order
        // is not used for output.
        if (!kodMiktarlari.TryGetValue(k, out var d)) { kodMiktarlari[k] = d = new Dictionary<string, decimal>(); kodlar.Add(k); }
        d[a.Metin("hareket_turu")] = a.Ondalik("kg");
      }
      List<string> satirlar = new List<string>();
      foreach (string k in kodlar) {
        var d = kodMiktarlari[k];
        decimal G(string tur) => d.TryGetValue(tur, out var v) ? v : 0;
        // Production is shown as uretim plus devir, and a code not in AtikKodlari is shown raw.
        satirlar.Add("• " + (AtikKodlari.TryGetValue(k, out var ad) ? ad : k) + ": üretim " + Tr.SayiBicim(G("uretim") + G("devir"), 0) + " kg, çıkış " + Tr.SayiBicim(G("cikis"), 0) + " kg");
      }
      r["atik_ozeti"] = satirlar.Count > 0 ? string.Join("\n", satirlar) : "Dönem içinde atık hareketi kaydı yok.";
    }
    return r;
  }
  public static Kayit FaaliyetOnce(Kayit r, Kayit eski, Uygulama app) {
    // The period is normalised from donem_ayi as in TahakkukOnce.
    if (!Cevir.Bos(r["donem_ayi"])) { r["donem"] = r.Metin("donem_ayi").Substring(0, 7); r["donem_ayi"] = r.Metin("donem") + "-01"; }
    // A locked, already uploaded report can change only when a manager writes a reason that
    // differs from the stored one. Any other edit is rejected.
    if (eski != null && eski.Bool("kilitli")) {
      string gerekce = Metin(r["kilit_acma_gerekcesi"]);
      if (!YoneticiMi(app) || gerekce.Length == 0 || gerekce == Metin(eski["kilit_acma_gerekcesi"])) throw new Hata("Rapor EÇBS'ye yüklendiği için kilitli. Değişiklik için yönetici yeni bir \"Kilit açma gerekçesi\" yazmalıdır (işlem kaydına geçer).");
    }
    if (Cevir.Bos(r["tesis_id"]) || Cevir.Bos(r["donem"])) return r;
    // Only one report is allowed per facility and period, and the report being edited is excluded
    // from the check.
    if (app.Db.DegerTam("SELECT `id` FROM `faaliyet_raporu` WHERE `tesis_id` = ? AND `donem` = ? AND `id` <> ?", new object[] { r.Tam("tesis_id"), r.Metin("donem"), eski?.Id ?? 0L }) != 0)
      throw new Hata("Bu tesis için " + DonemAdi(r.Metin("donem")) + " faaliyet raporu zaten var.");
    string tesisKodu = app.Db.DegerMetin("SELECT `tesis_kodu` FROM `tesis` WHERE `id` = ?", new object[] { r.Tam("tesis_id") }) ?? "";
    // Report number is "FAR-", then the facility code (or "TS" plus the id when the code is
    // empty), a dash and the period without its dash, which gives six digits.
    r["rapor_no"] = "FAR-" + (tesisKodu.Length > 0 ? tesisKodu : "TS" + r.Tam("tesis_id").ToString(Inv)) + "-" + r.Metin("donem").Replace("-", "");
    r["son_yukleme_tarihi"] = SonYukleme(r.Metin("donem"));
    // Generated figures and texts are refreshed before the status rules run.
    r = RaporDoldur(app, r);
    if (r.Metin("durum") == "ecbs_yuklendi") {
      // Marking a report as uploaded needs the upload date. The report is then locked and marked
      // on time when that date is not after the deadline.
      if (Cevir.Bos(r["ecbs_yukleme_tarihi"])) throw new Hata("\"EÇBS'ye yüklendi\" durumu için yükleme tarihi zorunludur.");
      r["kilitli"] = 1;
      r["zamaninda_mi"] = string.CompareOrdinal(r.Metin("ecbs_yukleme_tarihi"), r.Metin("son_yukleme_tarihi")) <= 0 ? 1 : 0;
    } else {
      // Any other status unlocks the report and clears the on-time flag.
      r["kilitli"] = 0;
      r["zamaninda_mi"] = 0;
    }
    return r;
  }
  public static void FaaliyetSonra(Kayit r, Kayit eski, Uygulama app) {
    UyumTemizle();
    // Only the first change to ecbs_yuklendi continues.
    if (r.Metin("durum") != "ecbs_yuklendi" || (eski != null && eski.Metin("durum") == "ecbs_yuklendi")) return;
    Kayit s = SablonKod(app, "CYH-AFR");
    if (s == null) return;
    // The open CYH-AFR deadline for the same facility and "yyyy-MM" period is completed with the
    // upload date, any approval number and a source tag pointing to the report.
    long tid = app.Db.DegerTam("SELECT `id` FROM `termin` WHERE `tesis_id` = ? AND `sablon_id` = ? AND `donem` = ? AND `durum` = 'acik'", new object[] { r.Tam("tesis_id"), s.Id, r.Metin("donem") });
    if (tid != 0) { string no = Metin(r["ecbs_onay_no"]); TerminTamamla(app, tid, r.Metin("ecbs_yukleme_tarihi"), no.Length > 0 ? no : null, "faaliyet_raporu:" + r.Id.ToString(Inv)); }
  }

  // --- ölçüm / numune analizi --------------------------------------------
  public static void OlcumSonra(Kayit o, Kayit eski, Uygulama app) {
    UyumTemizle();
    // Re-evaluates every result line of the measurement on each save.
    List<Kayit> kalemler = app.Kalemler("olcum_analiz", o.Id);
    List<string> ihlaller = new List<string>();
    decimal enKotu = 0;
    foreach (Kayit r in kalemler) {
      decimal sonuc = r.Ondalik("sonuc");
      int asim = 0;
      decimal? oran = null;
      // A limit counts only when both the result and that limit are filled in, so an empty limit
      // is not read as zero.
      bool sonucVar = !Cevir.NullVeyaBos(r["sonuc"]), ustVar = sonucVar && !Cevir.NullVeyaBos(r["ust_sinir"]), altVar = sonucVar && !Cevir.NullVeyaBos(r["alt_sinir"]);
      decimal ust = r.Ondalik("ust_sinir"), alt = r.Ondalik("alt_sinir");
      // Excess percentage over the upper limit. Example: limit 100 and result 130 gives 30.0. With
      // a zero limit the excess is set to 100.
      if (ustVar && sonuc > ust) { asim = 1; oran = ust != 0 ? Yuvarla((sonuc - ust) / Math.Abs(ust) * 100, 1) : 100m; }
      // The same for a lower limit, measured from below. Example: 6.5 with result 6.0 gives 7.7.
      if (altVar && sonuc < alt) { asim = 1; oran = oran ?? (alt != 0 ? Yuvarla((alt - sonuc) / Math.Abs(alt) * 100, 1) : 100m); }
      app.Db.Guncelle("olcum_sonuc", new Kayit { { "asim", asim }, { "asim_orani", oran } }, r.Id);
      if (asim == 1) {
        // The worst excess percentage decides the priority of the nonconformity.
        enKotu = Math.Max(enKotu, oran ?? 0);
        string aralik = altVar && ustVar ? Tr.SayiKisa(alt, 4) + " – " + Tr.SayiKisa(ust, 4) : altVar ? "≥ " + Tr.SayiKisa(alt, 4) : "≤ " + Tr.SayiKisa(ust, 4);
        ihlaller.Add(Metin(r["parametre"]) + " " + Tr.SayiKisa(sonuc, 4) + " " + Metin(r["birim"]) + " (sınır " + aralik + ", %" + Tr.SayiKisa(oran, 4) + ")");
      }
    }
    // No result lines gives degerlendirilmedi, any exceedance gives asim_var, and otherwise uygun.
    string genel = kalemler.Count == 0 ? "degerlendirilmedi" : ihlaller.Count > 0 ? "asim_var" : "uygun";
    long periyotAy = o.Tam("periyot_ay");
    // The next measurement date is the sample date plus the period months, or null without a
    // period or sample date.
    string sonraki = periyotAy > 0 && !Cevir.Bos(o["numune_tarihi"]) ? AyEkle(o.Metin("numune_tarihi"), (int)periyotAy) : null;
    app.Db.Guncelle("olcum_analiz", new Kayit { { "genel_sonuc", genel }, { "sonraki_olcum_tarihi", sonraki } }, o.Id);

    string tur = o.Metin("tur");
    string turAd = OlcumTur.TryGetValue(tur, out var ad) ? ad : tur;
    // At most one nonconformity per measurement record. Later saves with new exceedances do not
    // add another.
    if (ihlaller.Count > 0 && app.Db.DegerTam("SELECT `id` FROM `uygunsuzluk` WHERE `olcum_analiz_id` = ?", new object[] { o.Id }) == 0) {
      string rapTarih = o.Metin("rapor_tarihi");
      // The nonconformity is dated by the report date, else the sample date. It is kritik when the
      // worst excess reaches the kritik_asim_yuzde setting (20 by default), and orta otherwise.
      app.Kaydet("uygunsuzluk", new Kayit {
        { "tesis_id", o.Tam("tesis_id") }, { "olcum_analiz_id", o.Id }, { "kaynak", "olcum_asimi" },
        { "kategori", OlcumKategori.TryGetValue(tur, out var kat) ? kat : "diger" },
        { "tespit_tarihi", rapTarih.Length > 0 ? rapTarih : o["numune_tarihi"] },
        { "tanim", "Ölçüm sınır aşımı — " + Metin(o["olcum_noktasi"]) + " (" + turAd + "): " + string.Join("; ", ihlaller) },
        { "mevzuat_maddesi", OlcumDayanak.TryGetValue(tur, out var dy) ? dy : "" },
        { "oncelik", enKotu >= app.SektorAyarOndalik("kritik_asim_yuzde", 20m) ? "kritik" : "orta" },
        { "sorumlu_taraf", "ortak" }, { "durum", "acik" }, { "musteriye_gorunur", 1 }
      }, null, null, KaydetSecenek.SessizSecenek);
    }

    // yükümlülük termini yalnızca yeni ölçüm kaydında kapatılır / açılır
    if (eski != null) return;
    // Measurement types without a template code, such as "diger", stop here.
    Kayit sablon = OlcumSablon.TryGetValue(tur, out var sk) ? SablonKod(app, sk) : null;
    if (sablon == null) return;
    Kayit acik = AcikTermin(app, o.Tam("tesis_id"), sablon.Id);
    long? periyotTermin = periyotAy != 0 ? periyotAy : (long?)null;
    // An open deadline for the template is completed with the sample date, and the measurement's
    // period is written onto it.
    if (acik != null) { TerminTamamla(app, acik.Id, o.Metin("numune_tarihi"), null, "olcum_analiz:" + o.Id.ToString(Inv), periyotTermin); return; }
    // With no open deadline, a new one is created at the next measurement date, assigned to the
    // facility's responsible person.
    if (sonraki != null) {
      Kayit tesis = app.Bul("tesis", o.Tam("tesis_id"));
      TerminEkle(app, sablon, tesis, sonraki, sonraki, tesis != null && tesis.Tam("sorumlu_gorevli_id") != 0 ? (long?)tesis.Tam("sorumlu_gorevli_id") : null, " — " + Metin(o["olcum_noktasi"]), "", periyotTermin);
    }
  }

  // --- atık hareket / tehlikeli depolama -----------------------------------
  public static bool AtikTehlikeli(string kod) { return kod != null && AtikKodlari.TryGetValue(kod, out var ad) && ad.Contains('*'); }
  public static Kayit AtikOnce(Kayit a, Kayit eski, Uygulama app) {
    // Unit factors to kilograms: ton is multiplied by 1000, and kg, litre, adet and unknown units
    // by 1. Example: 2.5 ton gives 2500.00.
    var carpan = new Dictionary<string, decimal> { { "kg", 1m }, { "ton", 1000m }, { "litre", 1m }, { "adet", 1m } };
    string b = a.MetinVeyaNull("birim") ?? "kg";
    a["miktar_kg"] = Yuvarla(a.Ondalik("miktar") * (carpan.TryGetValue(b, out var kat) ? kat : 1m), 2);
    // Hazardous status comes only from the asterisk in AtikKodlari, so codes missing from that
    // table count as non-hazardous.
    bool td = AtikTehlikeli(a.MetinVeyaNull("atik_kodu"));
    a["tehlikeli_mi"] = td ? 1 : 0;
    string uatf = Metin(a["uatf_no"]);
    // Shipping out hazardous waste needs both a UATF number and a receiving facility.
    if (a.Metin("hareket_turu") == "cikis" && td && (uatf.Length == 0 || Metin(a["alici_tesis"]).Length == 0))
      throw new Hata("Tehlikeli atık çıkışında UATF numarası ve alıcı lisanslı tesis zorunludur.");
    // A UATF number may be used only once per waste code, with the record being edited excluded.
    if (uatf.Length > 0 && !Cevir.Bos(a["atik_kodu"]) && app.Db.DegerTam("SELECT `id` FROM `atik_hareket` WHERE `uatf_no` = ? AND `atik_kodu` = ? AND `id` <> ?", new object[] { uatf, a.Metin("atik_kodu"), eski?.Id ?? 0L }) != 0)
      throw new Hata("Bu UATF numarası ve atık kodu ile kayıt zaten var (" + uatf + ").");
    return a;
  }
  // tehlikeli atıkların geçici depolamada bekleyen miktarı ve depolama süresinin sonu
  public static List<DepolamaSatiri> Depolama(Uygulama app, long? tesisId = null) {
    // Tracks hazardous waste still in temporary storage, per facility and code. Only rows flagged
    // tehlikeli_mi are read.
    string sql = "SELECT `tesis_id`, `atik_kodu`, `hareket_turu`, `tarih`, `miktar_kg` FROM `atik_hareket` WHERE `tehlikeli_mi` = 1";
    List<object> prm = new List<object>();
    // Without a positive facility id, all facilities are reported.
    if (tesisId.HasValue && tesisId.Value > 0) { sql += " AND `tesis_id` = ?"; prm.Add(tesisId); }
    // gelenleri eskiden yeniye biriktir, çıkanları en eskisinden düş; elde kalan bölüm = geçici depolamada bekleyen
    Dictionary<string, (long TesisId, string AtikKodu, List<(string t, decimal kg)> Gelen, decimal cikan, string sonCikis)> gruplar = new Dictionary<string, (long, string, List<(string, decimal)>, decimal, string)>();
    List<string> sira = new List<string>();
    foreach (Kayit r in app.Db.Satirlar(sql + " ORDER BY `tarih` ASC, `id` ASC", prm.ToArray())) {
      // The group key joins facility and waste code, and sira keeps the first-seen order.
      string k = r.Metin("tesis_id") + "|" + r.Metin("atik_kodu");
      if (!gruplar.TryGetValue(k, out var g)) { g = (r.Tam("tesis_id"), r.Metin("atik_kodu"), new List<(string, decimal)>(), 0m, null); sira.Add(k); }
      if (r.Metin("hareket_turu") == "cikis") { g.cikan += r.Ondalik("miktar_kg"); g.sonCikis = r.Metin("tarih"); }
      else g.Gelen.Add((r.Metin("tarih"), r.Ondalik("miktar_kg")));
      // The tuple is a value type, so the updated copy must be written back. The Gelen list is
      // shared, but cikan and sonCikis would be lost otherwise.
      gruplar[k] = g;
    }
    // Storage limit in days from the sector setting, 180 by default.
    long gun = app.SektorAyarTam("tehlikeli_depolama_gun", 180);
    string bugunTarih = Bugun();
    List<DepolamaSatiri> sonuc = new List<DepolamaSatiri>();
    foreach (string k in sira) {
      var g = gruplar[k];
      decimal dus = g.cikan, kalan = 0; string enEskiTarih = null;
      // Outgoing amounts are subtracted from the oldest arrivals first. Example: arrivals of 100
      // then 50 and outgoing 120 use up the first batch and leave 30 of the second, whose date
      // becomes the oldest date.
      foreach (var (tarih, kg) in g.Gelen) {
        // The small tolerance counts a batch matched to within 0.0001 kg as fully used.
        if (dus >= kg - 0.0001m) { dus -= kg; continue; }
        kalan += kg - dus; dus = 0;
        if (enEskiTarih == null) enEskiTarih = tarih;
      }
      if (kalan > 0.001m && enEskiTarih != null) {
        // The storage deadline is the oldest remaining arrival plus the limit. KalanGun is the
        // number of days from today to it and is negative when it has passed.
        string vade = GunEkle(enEskiTarih, (int)gun);
        sonuc.Add(new DepolamaSatiri(g.TesisId, g.AtikKodu, Yuvarla(kalan, 2), enEskiTarih, g.sonCikis, vade, GunFarki(bugunTarih, vade)));
      }
    }
    // Sorted by days left, most urgent first.
    return sonuc.OrderBy(x => x.KalanGun).ToList();
  }

  // --- belge -------------------------------------------------------------
  public static long? BelgeKalan(Kayit b) {
    // Null for documents with no end date, otherwise the days until validity ends, negative once
    // expired.
    return b.Bool("suresiz") || Cevir.Bos(b["gecerlilik_bitis"]) ? (long?)null : GunFarki(Bugun(), b.Metin("gecerlilik_bitis"));
  }
  public static Kayit BelgeOnce(Kayit b, Kayit eski, Uygulama app) {
    // The firm is always taken from the facility when one is set.
    if (!Cevir.Bos(b["tesis_id"])) b["musteri_firma_id"] = app.Db.Deger("SELECT `musteri_firma_id` FROM `tesis` WHERE `id` = ?", new object[] { b.Tam("tesis_id") });
    // Documents without an end date lose any end date that was entered.
    if (b.Bool("suresiz")) b["gecerlilik_bitis"] = null;
    return b;
  }
  /// <summary>
  /// Maps document type to (facility date column, document date column, izin_durumu value or null).
  /// Permits feed their validity end into izin_bitis, while the plan and the zero-waste certificate
  /// feed their issue date.
  /// </summary>
  public static readonly Dictionary<string, (string bitis, string gecerlilik, string izin)> BelgeTesis = new Dictionary<string, (string, string, string)> {
    { "cevre_izni", ("izin_bitis", "gecerlilik_bitis", "cevre_izni") },
    { "cevre_izin_lisans", ("izin_bitis", "gecerlilik_bitis", "cevre_izin_lisans") },
    { "gfb", ("izin_bitis", "gecerlilik_bitis", "gfb") },
    { "atik_yonetim_plani", ("atik_yonetim_plani_tarihi", "verilis_tarihi", null) },
    { "sifir_atik_belgesi", ("sifir_atik_belge_tarihi", "verilis_tarihi", null) }
  };
  public static void BelgeSonra(Kayit b, Kayit eski, Uygulama app) {
    UyumTemizle();
    // Only mapped document types linked to a facility, with the source date filled in, update the
    // facility.
    if (!BelgeTesis.TryGetValue(b.Metin("tur"), out var alan) || Cevir.Bos(b["tesis_id"]) || Cevir.Bos(b[alan.gecerlilik])) return;
    Kayit tesis = app.Bul("tesis", b.Tam("tesis_id"));
    string tarih = b.Metin(alan.gecerlilik);
    // An older or equal date leaves the facility alone, so only a newer document moves the date
    // forward.
    if (tesis == null || (!Cevir.Bos(tesis[alan.bitis]) && string.CompareOrdinal(tarih, tesis.Metin(alan.bitis)) <= 0)) return;
    Kayit tesisAlan = new Kayit { { alan.bitis, tarih } };
    // For permit types the facility's izin_durumu and, when given, its permit number are updated
    // as well.
    if (alan.izin != null) { tesisAlan["izin_durumu"] = alan.izin; if (Metin(b["belge_no"]).Length > 0) tesisAlan["izin_belge_no"] = Metin(b["belge_no"]); }
    app.Db.Guncelle("tesis", tesisAlan, tesis.Id);
    // bu tarihe bağlı açık terminleri kapat, yeni tarihe göre yeniden planla
    List<long> sablonIdleri = new List<long>();
    // Every date-based template tied to the changed column has its open deadlines completed today,
    // tagged with the document.
    foreach (Kayit s in app.Listele("yukumluluk_sablon", new Kosul { { "periyot_tipi", "tarihe_bagli" }, { "bagli_alan", alan.bitis } })) {
      sablonIdleri.Add(s.Id);
      foreach (Kayit t in app.Listele("termin", new Kosul { { "tesis_id", tesis.Id }, { "sablon_id", s.Id }, { "durum", "acik" } }))
        TerminTamamla(app, t.Id, Bugun(), null, "belge:" + b.Id.ToString(Inv));
    }
    if (sablonIdleri.Count > 0) {
      // The facility is loaded again so that the conditions see the new permit status and date
      // before re-planning.
      Kayit tesisYeni = app.Bul("tesis", tesis.Id);
      // Only templates whose condition holds against the updated facility are planned again from
      // the new base date.
      PlanUret(app, tesis.Id, sablonIdleri.Where(sid => { Kayit s2 = app.Bul("yukumluluk_sablon", sid); return s2 != null && KosulDegerlendir(app, s2.Metin("uygulama_kosulu"), tesisYeni).Uygun; }).ToList(), null);
    }
  }

  // --- uyum puanı --------------------------------------------------------
  public static void UyumTemizle() { _uyumOnbellek = null; }
  /// <summary>
  /// Cache of scores per facility id, one per thread.
  /// </summary>
  [ThreadStatic] static Dictionary<long, UyumSonucu> _uyumOnbellek;
  /// <summary>
  /// The app that filled the cache. A different app starts a fresh cache.
  /// </summary>
  [ThreadStatic] static Uygulama _uyumApp;
  /// <summary>
  /// Creation time of the cache, in UTC.
  /// </summary>
  [ThreadStatic] static DateTime _uyumZaman;
  /// <summary>
  /// Returns the facility's compliance score, colour, reasons and warnings. Scores are reused for
  /// up to 3 seconds within the same thread and app. taze forces recalculation but still stores the
  /// result.
  /// </summary>
  public static UyumSonucu Uyum(Uygulama app, long id, bool taze = false) {
    DateTime simdi = DateTime.UtcNow;
    if (_uyumOnbellek == null || _uyumApp != app || (simdi - _uyumZaman).TotalSeconds > 3) { _uyumOnbellek = new Dictionary<long, UyumSonucu>(); _uyumApp = app; _uyumZaman = simdi; }
    if (!taze && _uyumOnbellek.TryGetValue(id, out var o)) return o;
    Db db = app.Db;
    string bugun = Bugun();
    int puan = 100;
    List<string> nedenler = new List<string>();
    // Subtracts count times weight from the score and records a reason with the deduction. A count
    // of zero or less changes nothing and adds no reason.
    void Dus(long adet, int agirlik, string metin) { if (adet <= 0) return; puan -= (int)(adet * agirlik); nedenler.Add(metin + " (−" + (adet * agirlik).ToString(Inv) + ")"); }
    List<string> uyarilar = new List<string>();
    // Each overdue open legal deadline costs 15 points.
    long n = db.DegerTam("SELECT COUNT(*) FROM `termin` WHERE `tesis_id` = ? AND `durum` = 'acik' AND `yasal_mi` = 1 AND `son_tarih` < ?", new object[] { id, bugun });
    Dus(n, 15, n.ToString(Inv) + " geciken yasal termin");
    // Each open critical nonconformity costs 10.
    n = db.DegerTam("SELECT COUNT(*) FROM `uygunsuzluk` WHERE `tesis_id` = ? AND `durum` IN ('acik','musteride','dogrulama_bekliyor') AND `oncelik` = 'kritik'", new object[] { id });
    Dus(n, 10, n.ToString(Inv) + " açık kritik uygunsuzluk");
    // Each other open nonconformity past its target date costs 5.
    n = db.DegerTam("SELECT COUNT(*) FROM `uygunsuzluk` WHERE `tesis_id` = ? AND `durum` IN ('acik','musteride','dogrulama_bekliyor') AND `oncelik` <> 'kritik' AND `hedef_tarih` < ?", new object[] { id, bugun });
    Dus(n, 5, n.ToString(Inv) + " uygunsuzlukta hedef tarih geçti");
    n = 0;
    // Per mandatory document type only the latest end date counts, so renewing a document clears
    // its penalty. Each expired type costs 20, and one ending within 30 days only adds a warning.
    foreach (Kayit r in db.Satirlar("SELECT `tur`, MAX(`gecerlilik_bitis`) AS `bitis` FROM `belge` WHERE `tesis_id` = ? AND `zorunlu_belge` = 1 AND `suresiz` = 0 AND `gecerlilik_bitis` IS NOT NULL GROUP BY `tur`", new object[] { id })) {
      string bit = r.Metin("bitis");
      if (string.CompareOrdinal(bit, bugun) < 0) n++;
      else if (GunFarki(bugun, bit) <= 30) uyarilar.Add("Zorunlu belge " + Tr.TarihBicim(bit) + " tarihinde sona eriyor");
    }
    Dus(n, 20, n.ToString(Inv) + " zorunlu belgenin süresi geçti");
    // her ölçüm noktasının yalnızca en son analizi sayılır
    var olcVar = new HashSet<string>();
    n = 0;
    // Newest first, so the first row seen for each type and point (matched after Tr.TrKucuk) is
    // its latest result. A point costs 10 when that result is asim_var.
    foreach (Kayit a in db.Satirlar("SELECT `tur`, `olcum_noktasi`, `genel_sonuc` FROM `olcum_analiz` WHERE `tesis_id` = ? ORDER BY `numune_tarihi` DESC, `id` DESC", new object[] { id })) {
      if (olcVar.Add(a.Metin("tur") + "|" + Tr.TrKucuk(a.Metin("olcum_noktasi"))) && a.Metin("genel_sonuc") == "asim_var") n++;
    }
    Dus(n, 10, n.ToString(Inv) + " ölçüm noktasında son sonuç sınır aşımı");
    n = 0;
    // Each hazardous-waste code past its storage deadline costs 10, and one within 30 days adds a
    // warning.
    foreach (DepolamaSatiri d in Depolama(app, id)) {
      if (d.KalanGun < 0) n++; else if (d.KalanGun <= 30) uyarilar.Add(d.AtikKodu + " geçici depolama süresinin dolmasına " + d.KalanGun.ToString(Inv) + " gün");
    }
    Dus(n, 10, n.ToString(Inv) + " tehlikeli atık kodunda depolama süresi aşıldı");
    string onceki = DonemEkle(BuAy(), -1);
    // If last month's active contract sets a minimum and the hours done fall short, a single
    // 5-point deduction applies.
    Kayit sozlesme = AktifSozlesme(app, id, onceki + "-01", AySon(onceki));
    if (sozlesme != null && sozlesme.Ondalik("aylik_asgari_saat") > 0) {
      AyZiyaretOzeti ay = AyZiyaret(app, id, onceki);
      if (ay.Saat + 0.001m < sozlesme.Ondalik("aylik_asgari_saat")) Dus(1, 5, "Geçen ay ziyaret saati eksik (" + SaatMetin(ay.Saat) + " / " + SaatMetin(sozlesme["aylik_asgari_saat"]) + ")");
    }
    // The score never goes below zero. Example: one overdue legal deadline and one critical
    // nonconformity give 100 − 15 − 10 = 75.
    puan = Math.Max(0, puan);
    // 85 and above is yesil and 60 and above is sari, so the 75 in the example is sari.
    string renk = puan >= 85 ? "yesil" : puan >= 60 ? "sari" : "kirmizi";
    // An overdue monthly activity report caps the colour at sari even with a high score.
    if (db.DegerTam("SELECT COUNT(*) FROM `termin` t JOIN `yukumluluk_sablon` s ON s.`id` = t.`sablon_id` WHERE t.`tesis_id` = ? AND t.`durum` = 'acik' AND t.`son_tarih` < ? AND s.`kod` = 'CYH-AFR'", new object[] { id, bugun }) > 0 && renk == "yesil") { renk = "sari"; nedenler.Add("Geciken aylık faaliyet raporu var (renk en iyi sarı)"); }
    return _uyumOnbellek[id] = new UyumSonucu(puan, renk, nedenler, uyarilar);
  }

  // --- veri türleri --------------------------------------------------------
  public sealed class KosulHatasi : Exception {
    /// <summary>
    /// Carries the parse message that KosulDegerlendir and SablonOnce turn into readable text.
    /// </summary>
    public KosulHatasi(string mesaj) : base(mesaj) { }
  }
  /// <summary>
  /// One parsed clause. For "in", Liste holds the values and Deger is empty; for the other
  /// operators Liste is null.
  /// </summary>
  public sealed record KosulIfadesi(string Alan, string Islec, string Deger, List<string> Liste);
  /// <summary>
  /// Gecerli false means the condition could not be parsed. Uygun is true only when every clause
  /// held.
  /// </summary>
  public sealed record KosulSonucu(bool Gecerli, bool Uygun, string Gerekce);
  /// <summary>
  /// Tarih is the anniversary that triggered the raise, Eski the fee before the raise, and Oran the
  /// percentage.
  /// </summary>
  public sealed record ArtisBilgisi(string Tarih, decimal Eski, decimal Oran);
  /// <summary>
  /// Aktif is the contract's days in the month and AyGun the month's length. Ucret may include the
  /// raise, Tutar is the prorated amount, and Zaten marks contracts already accrued.
  /// </summary>
  public sealed record TahakkukSatiri(Kayit S, int Aktif, int AyGun, decimal Ucret, ArtisBilgisi Artis, decimal Tutar, bool Zaten);
  /// <summary>
  /// Visit count, total minutes and hours rounded to two decimals.
  /// </summary>
  public sealed record AyZiyaretOzeti(int Sayi, decimal Dk, decimal Saat);
  /// <summary>
  /// Number of deadlines that are not cancelled, and the earliest open due date or null.
  /// </summary>
  public sealed record SablonOzeti(int Toplam, string AcikIlk);
  /// <summary>
  /// Template with its evaluation reason, validity, condition result and existing-deadline summary.
  /// A non-null Ozet puts the row in Aktif.
  /// </summary>
  public sealed record OneriSatiri(Kayit Sablon, string Gerekce, bool Gecerli, bool KosulUyuyor, SablonOzeti Ozet);
  /// <summary>
  /// The five suggestion buckets that OnerileriBul fills. Each template lands in exactly one of
  /// them.
  /// </summary>
  public sealed class Oneriler {
    public List<OneriSatiri> Uygun { get; } = new List<OneriSatiri>();
    public List<OneriSatiri> Aktif { get; } = new List<OneriSatiri>();
    public List<OneriSatiri> Uygulanmaz { get; } = new List<OneriSatiri>();
    public List<OneriSatiri> Olay { get; } = new List<OneriSatiri>();
    public List<OneriSatiri> Haric { get; } = new List<OneriSatiri>();
  }
  /// <summary>
  /// SonGun is the storage deadline and KalanGun the days left to it, negative once overdue. EnEski
  /// is the oldest remaining arrival.
  /// </summary>
  public sealed record DepolamaSatiri(long TesisId, string AtikKodu, decimal KalanKg, string EnEski, string SonCikis, string SonGun, int KalanGun);
  /// <summary>
  /// Score from 0 to 100, colour code, deduction reasons and warnings that do not reduce the score.
  /// </summary>
  public sealed record UyumSonucu(int Puan, string Renk, List<string> Nedenler, List<string> Uyarilar);
}
