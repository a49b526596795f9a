using CY.Veri;

namespace CevreTerminPro;

/// <summary>Demo firmanın örnek verisi.</summary>
public static class CtDemo
{
    public static void Yukle(Uygulama app)
    {
    }
}
