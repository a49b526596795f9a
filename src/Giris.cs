/*
 * Entry point that returns Baslat.Calistir's result, as the process exit code.
 */
using System;
using CY.Arayuz;

namespace CevreTerminPro;

public static class Giris
{
    /// <summary>
    /// Makes the main thread a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        return Baslat.Calistir(new CevreTerminProSektoru(), args);
    }
}
