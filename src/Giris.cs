/*
 * Hands Baslat.Calistir a new MinikGunceSektoru and the arguments, returning its result as the
 * exit code.
 */
using System;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MinikGunce;

public static class Giris
{
    /// <summary>
    /// Puts the entry thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
        => Baslat.Calistir(new MinikGunceSektoru(), args);
}
