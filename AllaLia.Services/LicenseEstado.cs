/*
 * Holds a license check result, and PuedeUsar allows use when the license is activated or a trial
 * has at least one day left.
 */
using System;

namespace AllaLia.Services
{
    public class LicenseEstado
    {
        public bool Activado { get; set; }
        public bool EnPrueba { get; set; }
        public int DiasPruebaRestantes { get; set; }
        public DateTime? Expira { get; set; }
        public string MachineCodigo { get; set; }
        public string Mensaje { get; set; }
        public bool PuedeUsar { get { return Activado || (EnPrueba && DiasPruebaRestantes > 0); } }
    }
}
