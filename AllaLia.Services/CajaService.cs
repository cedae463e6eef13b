/*
 * Validates cash-session operations before handing them to ICajaRepository: opening a session,
 * recording cash entries and exits, previewing a cut and closing with one. RealizarCorte builds on
 * CalcularCorte, so a session the repository returns no cut for can't be closed. It adds the
 * counted cash and the difference, then lets the repository store the cut and close the session.
 * Entries and exits both go through Movimiento, which checks the amount and stamps the current
 * time.
 */
using System;
using System.Collections.Generic;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Services
{
    /// <summary>Apertura, movimientos de efectivo y corte de las sesiones de caja.</summary>
    public class CajaService
    {
        private readonly ICajaRepository _repo;
        public CajaService(ICajaRepository repo) { _repo = repo; }

        public CajaSesion AbrirCaja(int usuarioId, decimal montoInicial)
        {
            if (montoInicial < 0) throw new ArgumentException("El monto inicial no puede ser negativo.");
            // Una sola caja abierta por usuario (índice ux_caja_abierta_usuario): se avisa antes de chocar con él.
            if (_repo.ObtenerAbiertaDeUsuario(usuarioId) != null) throw new InvalidOperationException("Ya tiene una caja abierta; realice el corte antes de abrir otra.");
            return _repo.Abrir(usuarioId, montoInicial);
        }

        public CajaSesion ObtenerAbiertaDeUsuario(int usuarioId) => _repo.ObtenerAbiertaDeUsuario(usuarioId);
        public List<CajaSesion> ListarAbiertas() => _repo.ListarAbiertas();
        /// <summary>
        /// The end date is stretched to the last tick of its day, so a range from the 1st to the
        /// 3rd reaches 23:59:59.9999999 on the 3rd and that day counts in full.
        /// </summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta) => _repo.ListarCortes(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));

        public int RegistrarEntrada(int cajaSesionId, int usuarioId, decimal monto, string motivo) => Movimiento("entrada", cajaSesionId, usuarioId, monto, motivo);

        public int RegistrarSalida(int cajaSesionId, int usuarioId, decimal monto, string motivo)
        {
            // Only exits demand a reason; an entry may come without one, and it is then stored as
            // "".
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("Indique el motivo de la salida de efectivo.");
            return Movimiento("salida", cajaSesionId, usuarioId, monto, motivo);
        }

        /// <summary>Vista previa del corte: totales de la sesión sin efectivo contado.</summary>
        public CorteCaja CalcularCorte(int cajaSesionId)
        {
            CorteCaja corte = _repo.CalcularCorte(cajaSesionId);
            if (corte == null) throw new InvalidOperationException("La caja no está abierta.");
            return corte;
        }

        /// <summary>Guarda el corte con el efectivo contado y cierra la sesión.</summary>
        public CorteCaja RealizarCorte(int cajaSesionId, int usuarioId, decimal efectivoReal, string notas)
        {
            if (efectivoReal < 0) throw new ArgumentException("El efectivo contado no puede ser negativo.");
            CorteCaja corte = CalcularCorte(cajaSesionId);
            corte.UsuarioId = usuarioId;
            corte.EfectivoReal = efectivoReal;
            // Negativa = faltante, positiva = sobrante.
            corte.Diferencia = efectivoReal - corte.EfectivoEsperado;
            corte.Notas = (notas ?? "").Trim();
            // The id from the repository replaces whatever the preview carried.
            corte.Id = _repo.Cerrar(corte);
            return corte;
        }

        private int Movimiento(string tipo, int cajaSesionId, int usuarioId, decimal monto, string motivo)
        {
            // Zero and negative amounts are refused for both kinds; the direction comes from tipo,
            // never from the sign.
            if (monto <= 0) throw new ArgumentException("El monto debe ser mayor a cero.");
            return _repo.RegistrarMovimiento(new MovimientoCaja { CajaSesionId = cajaSesionId, UsuarioId = usuarioId, Tipo = tipo, Monto = monto, Motivo = (motivo ?? "").Trim(), Fecha = DateTime.Now });
        }
    }
}
