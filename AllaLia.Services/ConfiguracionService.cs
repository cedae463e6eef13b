using System;
using System.Collections.Generic;
using System.Globalization;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    /// <summary>
    /// Lectura y escritura de la tabla configuracion. Sin caché: cada lectura va a la base, así que
    /// puede llamarse desde cualquier hilo.
    /// </summary>
    public class ConfiguracionService
    {
        private readonly IConfiguracionRepository _repo;
        public ConfiguracionService(IConfiguracionRepository repo) { _repo = repo; }

        /// <summary>El valor guardado (un "" guardado vuelve como ""), o porDefecto si la clave no existe.</summary>
        public string Get(string clave, string porDefecto) => _repo.Obtener(clave) ?? porDefecto;

        /// <summary>"1"/"true" y "0"/"false"; cualquier otro valor da porDefecto.</summary>
        public bool GetBool(string clave, bool porDefecto)
        {
            string v = (_repo.Obtener(clave) ?? "").Trim();
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return porDefecto;
        }

        public int GetInt(string clave, int porDefecto)
        {
            int n;
            return int.TryParse(_repo.Obtener(clave), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : porDefecto;
        }

        public void Guardar(string clave, string valor) => _repo.Guardar(clave, valor);
        /// <summary>Todo o nada.</summary>
        public void GuardarVarios(IDictionary<string, string> valores) => _repo.GuardarVarios(valores);

        public string NegocioNombre => NoVacio(ConfigKeys.NegocioNombre, "ALLALIA");
        public string NegocioSucursal => Get(ConfigKeys.NegocioSucursal, "");
        public string NegocioDireccion => Get(ConfigKeys.NegocioDireccion, "");
        public string NegocioTelefono => Get(ConfigKeys.NegocioTelefono, "");
        public string NegocioRfc => Get(ConfigKeys.NegocioRfc, "");
        public string MonedaSimbolo => NoVacio(ConfigKeys.Moneda, "$");
        public string TicketMensaje => Get(ConfigKeys.TicketMensaje, "");
        /// <summary>58 o 80 mm; cualquier otro valor cuenta como 80.</summary>
        public int TicketAncho => GetInt(ConfigKeys.TicketAncho, 80) == 58 ? 58 : 80;
        /// <summary>"" cuando no hay impresora elegida.</summary>
        public string TicketImpresora => Get(ConfigKeys.TicketImpresora, "");
        public bool AbrirCajon => GetBool(ConfigKeys.TicketAbrirCajon, false);
        public bool ImpuestoActivo => GetBool(ConfigKeys.ImpuestoActivo, false);
        /// <summary>Fracción (0.16 = 16 %), guardada con la cultura invariante.</summary>
        public decimal ImpuestoTasa
        {
            get
            {
                decimal t;
                return decimal.TryParse(_repo.Obtener(ConfigKeys.ImpuestoTasa), NumberStyles.Number, CultureInfo.InvariantCulture, out t) && t >= 0 ? t : 0.16m;
            }
        }
        public bool ImpuestoIncluido => GetBool(ConfigKeys.ImpuestoIncluido, true);
        /// <summary>"" cuando no se eligió carpeta; quien llama usa entonces la carpeta por omisión.</summary>
        public string RespaldoCarpeta => Get(ConfigKeys.RespaldoCarpeta, "");

        private string NoVacio(string clave, string porDefecto)
        {
            string v = _repo.Obtener(clave);
            return string.IsNullOrWhiteSpace(v) ? porDefecto : v;
        }
    }
}
