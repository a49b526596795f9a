using CY.Arayuz;
using Xunit;

namespace CevreTerminPro.Tests;

/// <summary>Sektörün kaydettiği her doğrulama testi, programın kullandığı koşucuyla, yeni bir veritabanında.</summary>
public class DogrulamaTestleri
{
    public static TheoryData<string> Adlar() => new(TestKosucu.Adlar(new CevreTerminProSektoru()));

    [Theory]
    [MemberData(nameof(Adlar))]
    public void KayitliTestGecer(string ad) => Assert.Null(TestKosucu.Calistir(new CevreTerminProSektoru(), ad));
}
