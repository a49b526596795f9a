// Stand-in for the CY framework's document writer (CY.Belge). The real framework is not part of
// this repository; this holds only the members that src/ calls. It uses no WPF types, so tests can
// run it without the WPF runtime.
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Orta, Sag }

/// <summary>A signature block. The fields are data and print as plain text (no markup).</summary>
public sealed record Imza(string Rol, string? Ad, string? BelgeNo = null);

/// <summary>Markup helpers. The writer's mini-markup is <c>**bold**</c>; <c>\*</c> and <c>\\</c> print literally.</summary>
public static class BelgeBicim
{
    /// <summary>Escapes the markup characters in data so that they print literally.</summary>
    public static string Kacis(string x) =>
        string.IsNullOrEmpty(x) ? string.Empty : x.Replace("\\", "\\\\").Replace("*", "\\*");

    /// <summary>HTML-escapes plain text; line breaks become &lt;br&gt;.</summary>
    internal static string Duz(string? x) =>
        (x ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;")
            .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br>");

    /// <summary>Turns markup into HTML: <c>**x**</c> is bold, <c>\*</c> / <c>\\</c> are literal, an unpaired <c>**</c> prints as is.</summary>
    internal static string Isle(string? metin)
    {
        var m = metin ?? string.Empty;
        var parcalar = new List<string?>(); // null marks a "**"
        var sb = new StringBuilder();
        for (var i = 0; i < m.Length; i++)
        {
            if (m[i] == '\\' && i + 1 < m.Length && m[i + 1] is '*' or '\\') sb.Append(m[++i]);
            else if (m[i] == '*' && i + 1 < m.Length && m[i + 1] == '*') { parcalar.Add(sb.ToString()); sb.Clear(); parcalar.Add(null); i++; }
            else sb.Append(m[i]);
        }
        parcalar.Add(sb.ToString());

        var eslesen = parcalar.Count(p => p is null) / 2 * 2;
        var kalin = false;
        var cikti = new StringBuilder();
        foreach (var p in parcalar)
        {
            if (p is not null) cikti.Append(Duz(p));
            else if (eslesen-- > 0) { cikti.Append(kalin ? "</strong>" : "<strong>"); kalin = !kalin; }
            else cikti.Append("**");
        }
        return cikti.ToString();
    }
}

/// <summary>Writes one self-contained HTML document. All text except the title and signatures is markup.</summary>
public sealed class BelgeYazici
{
    public const double VarsayilanPunto = 10;
    private readonly StringBuilder _govde = new();

    public BelgeYazici(string baslik) => Baslik = baslik;

    public string Baslik { get; }
    /// <summary>Landscape page (<c>@page { size: A4 landscape }</c>).</summary>
    public bool Yatay { get; set; }

    private static string HizaCss(Hiza h) => h switch { Hiza.Orta => "center", Hiza.Sag => "right", _ => "left" };

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool italik = false, double punto = VarsayilanPunto)
    {
        var stil = "text-align:" + HizaCss(hiza)
            + (italik ? ";font-style:italic" : string.Empty)
            + (punto != VarsayilanPunto ? ";font-size:" + punto.ToString(CultureInfo.InvariantCulture) + "pt" : string.Empty);
        _govde.Append("<p style=\"").Append(stil).Append("\">").Append(BelgeBicim.Isle(metin)).Append("</p>\n");
    }

    public void Kutu(string baslik, Action<BelgeYazici> govde)
    {
        _govde.Append("<div class=\"kutu\"><div class=\"kutu-baslik\">").Append(BelgeBicim.Isle(baslik)).Append("</div><div class=\"kutu-govde\">\n");
        govde(this);
        _govde.Append("</div></div>\n");
    }

    /// <summary>A titled box with one line per item.</summary>
    public void Kutu(string baslik, IEnumerable<string> satirlar) => Kutu(baslik, k =>
    {
        foreach (var s in satirlar) k._govde.Append("<div class=\"satir\">").Append(BelgeBicim.Isle(s)).Append("</div>\n");
    });

    /// <summary>Label–value pairs, <paramref name="sutun"/> pairs per row.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> ciftler, int sutun = 1)
    {
        sutun = Math.Max(1, sutun);
        var liste = ciftler.ToList();
        _govde.Append("<table class=\"tanim\">\n");
        for (var i = 0; i < liste.Count; i += sutun)
        {
            _govde.Append("<tr>");
            for (var j = i; j < i + sutun; j++)
                _govde.Append(j < liste.Count
                    ? "<th>" + BelgeBicim.Isle(liste[j].Etiket) + "</th><td>" + BelgeBicim.Isle(liste[j].Deger) + "</td>"
                    : "<th></th><td></td>");
            _govde.Append("</tr>\n");
        }
        _govde.Append("</table>\n");
    }

    /// <summary>A bordered table; <paramref name="sagaYasli"/> lists the indexes of right-aligned columns.</summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaYasli = null)
    {
        var sag = new HashSet<int>(sagaYasli ?? Enumerable.Empty<int>());
        var bas = basliklar.ToList();
        string Hucre(string etiket, int i, string? metin) =>
            "<" + etiket + (sag.Contains(i) ? " class=\"sag\">" : ">") + BelgeBicim.Isle(metin) + "</" + etiket + ">";

        _govde.Append("<table class=\"tablo\">\n<thead><tr>");
        for (var i = 0; i < bas.Count; i++) _govde.Append(Hucre("th", i, bas[i]));
        _govde.Append("</tr></thead>\n<tbody>\n");
        foreach (var satir in satirlar)
        {
            _govde.Append("<tr>");
            for (var i = 0; i < Math.Max(bas.Count, satir.Count); i++) _govde.Append(Hucre("td", i, i < satir.Count ? satir[i] : string.Empty));
            _govde.Append("</tr>\n");
        }
        _govde.Append("</tbody>\n</table>\n");
    }

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        _govde.Append("<div class=\"iki\"><div>\n");
        sol(this);
        _govde.Append("</div><div>\n");
        sag(this);
        _govde.Append("</div></div>\n");
    }

    public void Not(string metin) => _govde.Append("<p class=\"not\">").Append(BelgeBicim.Isle(metin)).Append("</p>\n");

    public void Bolum(string baslik) => _govde.Append("<h2>").Append(BelgeBicim.Isle(baslik)).Append("</h2>\n");

    /// <summary>Signature blocks side by side; a missing name leaves a blank line to fill in by hand.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        _govde.Append("<table class=\"imzalar\"><tr>");
        foreach (var i in imzalar)
            _govde.Append("<td><div class=\"rol\">").Append(BelgeBicim.Duz(i.Rol)).Append("</div><div class=\"ad\">")
              .Append(string.IsNullOrWhiteSpace(i.Ad) ? "&nbsp;" : BelgeBicim.Duz(i.Ad)).Append("</div>")
              .Append(string.IsNullOrWhiteSpace(i.BelgeNo) ? string.Empty : "<div class=\"no\">Belge no: " + BelgeBicim.Duz(i.BelgeNo) + "</div>")
              .Append("<div class=\"cizgi\">İmza</div></td>");
        _govde.Append("</tr></table>\n");
    }

    /// <summary>The finished HTML document.</summary>
    public string Html() =>
        "<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n<title>" + BelgeBicim.Duz(Baslik) + "</title>\n<style>\n"
        + "@page { size: A4" + (Yatay ? " landscape" : string.Empty) + "; margin: 12mm }\n"
        + "body { font-family: 'Segoe UI', Arial, sans-serif; font-size: " + VarsayilanPunto.ToString(CultureInfo.InvariantCulture) + "pt; color: #000 }\n"
        + "p { margin: 4px 0 }\nh2 { font-size: 12pt; margin: 12px 0 4px }\n"
        + ".kutu { border: 1px solid #555; margin: 8px 0; page-break-inside: avoid }\n"
        + ".kutu-baslik { background: #e6e6e6; font-weight: bold; padding: 3px 6px; border-bottom: 1px solid #555 }\n"
        + ".kutu-govde { padding: 4px 6px }\n"
        + "table { border-collapse: collapse; width: 100% }\n"
        + ".tablo th, .tablo td, .tanim th, .tanim td { border: 1px solid #888; padding: 2px 4px; vertical-align: top; text-align: left }\n"
        + ".tablo th, .tanim th { background: #f2f2f2 }\n.tanim th { width: 1%; white-space: nowrap }\n"
        + ".tablo .sag { text-align: right }\n"
        + ".iki { display: flex; gap: 8px }\n.iki > div { flex: 1 }\n"
        + ".not { font-size: 8.5pt; font-style: italic; margin-top: 10px }\n"
        + ".imzalar { margin-top: 24px }\n.imzalar td { text-align: center; vertical-align: top; padding: 0 12px }\n"
        + ".rol { font-weight: bold }\n.no { font-size: 8.5pt }\n.cizgi { border-top: 1px solid #000; margin-top: 36px; font-size: 8.5pt }\n"
        + "</style>\n</head>\n<body>\n" + _govde + "</body>\n</html>\n";
}

/// <summary>Shared document helpers.</summary>
public static class BelgeServisi
{
    public static void TabloYaz(BelgeYazici b, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sagaYasli) =>
        b.Tablo(basliklar, satirlar, sagaYasli);

    /// <summary>Belge bu kayıt için sunulur mu: şemada varlığın belgesi, kayıtlı yazıcısı var ve BelgeKosulu tutuyor.</summary>
    public static bool Sunulur(Uygulama app, string varlik, Kayit kayit, string belge) =>
        app.Varlik(varlik).Belgeler.ContainsKey(belge) && app.Davranis.BelgeYazicilar.ContainsKey(belge) && app.Davranis.BelgeKosullari(belge).All(k => k(kayit, app));

    /// <summary>Kaydedilmiş belge yazıcısıyla kaydın belgesini HTML olarak üretir; koşul tutmazsa reddeder.</summary>
    public static string Olustur(Uygulama app, string varlik, long id, string belge)
    {
        var kayit = app.Bul(varlik, id) ?? throw new Hata("Kayıt bulunamadı.");
        if (!Sunulur(app, varlik, kayit, belge)) throw new Hata("Bu kayıt için \"" + belge + "\" belgesi yazdırılamaz.");
        var b = new BelgeYazici(app.Varlik(varlik).Belgeler[belge] + " — " + app.GorunumAdi(varlik, id));
        app.Davranis.BelgeYazicilar[belge](b, kayit, app);
        return b.Html();
    }

    /// <summary>Belgeyi firma klasörüne yazar; dosyanın yolunu döndürür.</summary>
    public static string DosyayaYaz(Uygulama app, string varlik, long id, string belge)
    {
        var yol = Path.Combine(app.Klasor("Belgeler"), belge + "-" + id.ToString(CultureInfo.InvariantCulture) + ".html");
        File.WriteAllText(yol, Olustur(app, varlik, id, belge), new UTF8Encoding(false));
        return yol;
    }
}
