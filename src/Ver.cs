/*
 * Compares dotted version strings part by part as integers, ignoring a leading v. A missing or
 * non-numeric part counts as zero, so "1.2" equals "1.2.0", and "1.10" is newer than "1.9".
 */
using System;

namespace GoreLauncher
{
    // Сравнение версий вида "1.2.3" (допускается префикс v). Нечисловая часть считается нулём.
    public static class Ver
    {
        public static int Compare(string a, string b)
        {
            var x = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            var y = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p, q;
                int l = i < x.Length && int.TryParse(x[i], out p) ? p : 0;
                int r = i < y.Length && int.TryParse(y[i], out q) ? q : 0;
                if (l != r) return l.CompareTo(r);
            }
            return 0;
        }
    }
}
