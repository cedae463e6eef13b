using System;
using System.Collections.Generic;
using System.Globalization;

namespace AllaLia.Reports
{
    /// <summary>Formatos y cortes de renglón comunes al reporte en PDF y al ticket.</summary>
    internal static class Formato
    {
        /// <summary>"$1,234.50" y "-$5.00", con la cultura invariante.</summary>
        public static string Dinero(decimal v, string moneda) =>
            (v < 0 ? "-" : "") + (moneda ?? "$") + Math.Abs(v).ToString("#,##0.00", CultureInfo.InvariantCulture);

        public static string Cantidad(decimal v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parte un texto en renglones por palabras, cada uno tan largo como cabe lo permita; respeta los
        /// saltos de línea (un párrafo vacío da un renglón vacío) y corta a la fuerza la palabra que no cabe sola.
        /// </summary>
        public static List<string> Partir(string s, Func<string, bool> cabe)
        {
            var r = new List<string>();
            foreach (string parrafo in (s ?? "").Replace("\r", "").Split('\n'))
            {
                string linea = "";
                foreach (string palabra in parrafo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string cand = linea.Length == 0 ? palabra : linea + " " + palabra;
                    if (cabe(cand) || linea.Length == 0) linea = cand;
                    else { r.Add(linea); linea = palabra; }
                    while (!cabe(linea) && linea.Length > 1)
                    {
                        int n = linea.Length - 1;
                        while (n > 1 && !cabe(linea.Substring(0, n))) n--;
                        r.Add(linea.Substring(0, n)); linea = linea.Substring(n);
                    }
                }
                r.Add(linea);
            }
            return r;
        }
    }
}
