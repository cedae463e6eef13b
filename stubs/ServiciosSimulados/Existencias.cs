// Stand-in for the branch stock service: the last stock snapshot each branch's primary device
// published, and search across the other branches of the same business.
using System;
using System.Collections.Generic;
using System.Linq;
using Kodomo.Access.BranchStock;

namespace AllaLia.Simulado
{
    public sealed partial class ServidorSimulado
    {
        /// <summary>Last published rows by branch id.</summary>
        readonly Dictionary<string, List<StockRow>> existenciasSucursal = new Dictionary<string, List<StockRow>>();

        // sucursales/{branch}/existencias/{generation} (publish) and sucursales/{branch}/buscar.
        Respuesta Existencias(Solicitud s)
        {
            var d = DispositivoPorToken(s.Token);
            if (d == null) return Respuesta.Error(401, "Este equipo ya no está vinculado. Vincúlalo de nuevo desde Cuenta y servicios.");
            var partes = s.Ruta.Split('/');
            if (partes.Length < 3 || partes[0] != "sucursales" || Uri.UnescapeDataString(partes[1]) != d.Sucursal.Id)
                return Respuesta.Error(403, "El equipo no pertenece a esa sucursal.");
            if (partes[2] == "existencias" && partes.Length == 4)
            {
                if (!d.EsPrincipal || partes[3] != d.Sucursal.Generacion.ToString()) return Respuesta.Error(409, "Este equipo ya no es el principal de la sucursal.");
                existenciasSucursal[d.Sucursal.Id] = s.Leer<StockSearchReply>().Rows ?? new List<StockRow>();
                return Respuesta.Ok(null);
            }
            if (partes[2] != "buscar") return Respuesta.Error(404, "Ruta desconocida.");
            string texto = s.Leer<StockQuery>().Text?.Trim() ?? "";
            if (texto.Length == 0) return Respuesta.Error(400, "Escribe la clave, el código o el nombre del producto.");
            bool Coincide(string campo) => campo != null && campo.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0;
            var filas = SucursalesDe(d.Sucursal.Negocio).Where(b => b != d.Sucursal && existenciasSucursal.ContainsKey(b.Id))
                .SelectMany(b => existenciasSucursal[b.Id].Where(r => Coincide(r.Code) || Coincide(r.Barcode) || Coincide(r.Name))
                    .Select(r => new StockRow { BranchName = b.Nombre, Code = r.Code, Barcode = r.Barcode, Name = r.Name, Unit = r.Unit, Quantity = r.Quantity }))
                .OrderBy(r => r.Name).ThenBy(r => r.BranchName).Take(200).ToList();
            return Respuesta.Ok(new StockSearchReply { Rows = filas });
        }
    }
}
