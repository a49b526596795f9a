// Stand-in for the CY framework's navigation and window shell (CY.Arayuz). The real framework is not part of
// this repository. The window shell issue completes these members.
using CY.Veri;

namespace CY.Arayuz;

public static class Gezgin
{
    public static void Liste(string varlik, object? filtre = null) { }
    public static void Ac(string varlik, long id) { }
    public static bool Duzenle(string varlik, long id) => false;
    public static void Sayfa(string ad, object? parametreler = null) { }
    public static void Rapor(string ad, object? parametreler = null) { }
    public static void Yazdir(string varlik, long id, string belge) { }
}

public static class Ileti
{
    public static bool Sor(string soru, string baslik, string evet = "Evet", string hayir = "Hayır") => false;
}

public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args) => 0;
}
