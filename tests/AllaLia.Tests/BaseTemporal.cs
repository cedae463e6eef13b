using System;
using System.IO;
using AllaLia.Core.Dtos;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;
using AllaLia.Services;
using AllaLia.UI;
using AllaLia.UI.Forms;
using Dapper;
using Microsoft.Data.Sqlite;

namespace AllaLia.Tests
{
    /// <summary>Una carpeta de datos temporal (ALLALIA_DATA_DIR) con el programa unido por AppServices.Crear.</summary>
    public sealed class BaseTemporal : IDisposable
    {
        public string Carpeta { get; }
        public AppServices S { get; }
        public IDbConnectionFactory Factory => S.Factory;

        public BaseTemporal()
        {
            Carpeta = Path.Combine(Path.GetTempPath(), "allalia-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ALLALIA_DATA_DIR", Carpeta);
            S = AppServices.Crear();
        }

        /// <summary>Primer uso de "ana" (id 1, administradora, PIN 1357) como en PrimerUsoForm, y su sesión como en LoginForm.</summary>
        public BaseTemporal Entrar()
        {
            new FirstRunService(Factory).Completar("Ana", "ana", "secreta1", "Lavado Sol", "", "", null, false, "1357");
            LoginForm.IniciarSesion(S, S.Auth.Login("ana", "secreta1"));
            return this;
        }

        /// <summary>La caja del usuario en sesión, abierta con 500 de fondo.</summary>
        public BaseTemporal ConCaja() { S.Session.CajaActual = S.Caja.AbrirCaja(S.Session.UsuarioActual.Id, 500m); return this; }
        public int CajaId => S.Session.CajaActual.Id;

        public VentaLinea Linea(string nombre, decimal precio, decimal cantidad, decimal existencia = 10m)
        {
            int id = S.Productos.Crear(new Producto { Nombre = nombre, PrecioVenta = precio, Existencia = existencia });
            return new VentaLinea { ProductoId = id, Nombre = nombre, Unidad = "pieza", PrecioUnitario = precio, Cantidad = cantidad };
        }

        public Venta Vender(VentaLinea linea, params PagoInput[] pagos) => S.Ventas.RegistrarVenta(new[] { linea }, pagos, 0m, 1, CajaId, out _);

        public T Escalar<T>(string sql) { using (var c = Factory.CreateOpenConnection()) return c.ExecuteScalar<T>(sql); }

        public void Dispose()
        {
            S.CerrarFuncionesRecepcion();
            SqliteConnection.ClearAllPools();
            // La llave del emisor de informes queda fuera de la carpeta, bajo la del usuario.
            new ReportIdentity(Path.Combine(Carpeta, "allalia.db")).Retire();
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
