/*
 * Handles the organization view model's branch list. CargarSucursalesAsync loads the business's
 * branches into the _todasSucursales cache and rebuilds SucursalesFiltroCajas with an "all
 * branches" entry first. It then calls FiltrarSucursales, which projects the cache into the
 * visible Sucursales list by state and search text. ActualizarMensajeReplicacion explains what a
 * new branch inherits from a chosen origin. GenerarSiguientePrefijoSucursal proposes the next
 * prefix from the visible list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// The initial-register option applies only when creating a branch. With that option off, the
    /// new branch counts as a warehouse.
    /// </summary>
    public bool MostrarOpcionCrearCaja => !EsEdicionSucursal;
    public bool EsCrearComoBodega => !FormSucursalCrearCajaInicial;

    /// <summary>
    /// With no origin it shows the zero-stock, no-prices text. Otherwise it looks the name up in
    /// SucursalesParaReplicar and falls back to a generic label when the id is not found.
    /// </summary>
    private void ActualizarMensajeReplicacion(string? origenId)
    {
        if (string.IsNullOrWhiteSpace(origenId))
        {
            MensajeExplicativoReplicacion = "El catálogo de productos estará disponible en esta sucursal pero con existencia inicial en 0.0 y sin precios asignados. Deberá configurar los precios en Catálogo antes de vender.";
            return;
        }

        string? nombreOrigen = SucursalesParaReplicar.FirstOrDefault(s => s.SucursalId == origenId)?.Nombre;
        string etiquetaOrigen = !string.IsNullOrWhiteSpace(nombreOrigen) ? $"'{nombreOrigen}'" : "la sucursal origen";
        MensajeExplicativoReplicacion = $"Se copiarán los precios de venta, costos y reglas de stock mínimo/máximo desde {etiquetaOrigen}. Las existencias físicas iniciarán en 0.0 para resguardar la exactitud del inventario hasta recibir compras o traspasos.";
    }

    private async Task CargarSucursalesAsync()
    {
        string negocioId = _sesion.NegocioId;
        // An empty business id is passed as null rather than as "".
        IEnumerable<Sucursal> sucursales = await _repositorioNegocio.ListarSucursalesAsync(string.IsNullOrEmpty(negocioId) ? null : negocioId, true);
        _todasSucursales.Clear();
        _todasSucursales.AddRange(sucursales);

        // Actualizar el filtro de cajas
        SucursalesFiltroCajas.Clear();
        // The placeholder with an empty SucursalId comes first, and only active branches follow
        // it.
        SucursalesFiltroCajas.Add(new Sucursal { SucursalId = string.Empty, Nombre = "[Todas las sucursales]" });
        foreach (Sucursal s in _todasSucursales.Where(s => s.Activo))
        {
            SucursalesFiltroCajas.Add(s);
        }

        FiltrarSucursales();

        // A default is chosen only when nothing is selected: the principal branch, or else the
        // first one.
        if (_todasSucursales.Count > 0 && SucursalSeleccionada == null)
        {
            SucursalSeleccionada = _todasSucursales.FirstOrDefault(s => s.EsPrincipal) ?? _todasSucursales[0];
        }

        if (SucursalFiltroCajasSeleccionada == null)
        {
            // With no prior choice the placeholder is selected. Otherwise the registers of the
            // current choice are reloaded.
            SucursalFiltroCajasSeleccionada = SucursalesFiltroCajas[0];

        }
        else
        {
            await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada.SucursalId);
        }
    }

    public void FiltrarSucursales()
    {
        string query = TextoBusquedaSucursal?.Trim().ToLowerInvariant() ?? string.Empty;
        IEnumerable<Sucursal> filtradas = _todasSucursales.AsEnumerable();

        // "activas" needs Activo and no EliminadoEn; "inactivas" takes either condition. Any other
        // value keeps every branch.
        if (FiltroEstadoSucursales == "activas")
            filtradas = filtradas.Where(s => s.Activo && !s.EliminadoEn.HasValue);
        else if (FiltroEstadoSucursales == "inactivas")
            filtradas = filtradas.Where(s => !s.Activo || s.EliminadoEn.HasValue);

        if (!string.IsNullOrWhiteSpace(query))
        {
            filtradas = filtradas.Where(s =>
                (s.Nombre?.ToLowerInvariant().Contains(query) ?? false) ||
                (s.Prefijo?.ToLowerInvariant().Contains(query) ?? false) ||
                (s.Direccion?.ToLowerInvariant().Contains(query) ?? false) ||
                (s.Telefono?.ToLowerInvariant().Contains(query) ?? false) ||
                (s.Estado?.ToLowerInvariant().Contains(query) ?? false));
        }

        var listaFiltrada = filtradas.ToList();
        Sucursales.Clear();
        foreach (Sucursal s in listaFiltrada)
        {
            Sucursales.Add(s);
        }

        TotalSucursales = Sucursales.Count;
        NoHaySucursales = Sucursales.Count == 0;
    }

    /// <summary>
    /// Takes the highest number among prefixes shaped like S or SUC followed by digits, ignoring a
    /// trailing dash and case, and uses the larger of that plus one and the visible count plus one.
    /// For example, prefixes "S02-", "SUC07" and "X1" give max(8, 4), which is "S08". D2 pads to
    /// two digits, so 100 stays "S100".
    /// </summary>
    private string GenerarSiguientePrefijoSucursal()
    {
        int maximoNumero = 0;

        foreach (var sucursal in Sucursales)
        {
            if (string.IsNullOrWhiteSpace(sucursal.Prefijo))
                continue;

            // Aceptar formatos tipo "S02" o "S02-" o "SUC02"
            var limpio = sucursal.Prefijo.Trim().TrimEnd('-').ToUpperInvariant();
            var match = System.Text.RegularExpressions.Regex.Match(limpio, @"^(?:S|SUC)(\d+)$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int numero))
            {
                if (numero > maximoNumero) maximoNumero = numero;
            }
        }

        // Calcular consecutivo siguiente
        int siguiente = Math.Max(maximoNumero + 1, Sucursales.Count + 1);
        return $"S{siguiente:D2}";
    }
}
