// Stand-in for the CY framework's table export (CY.Arayuz). The real framework is not part of this repository.
// The e-Fatura issue completes this member.
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar) { }
}
