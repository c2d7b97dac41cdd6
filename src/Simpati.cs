/*
 * Reports whether any process named Simpati is running, matching by name only.
 */
using System.Diagnostics;

namespace ObriRa.DALNOLOR.Simpati.Service
{
    public static class Simpati
    {
        public static bool IsSimpatiRunning => Process.GetProcessesByName("Simpati").Length > 0;
    }
}
