/*
 * Builds the path of a Log folder under the application's base directory.
 */
using System;
using System.IO;

namespace ObriRa.DALNOLOR.Simpati.Lib.Globals
{
    public static class SimpatiSys
    {
        public static string LogPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
    }
}
