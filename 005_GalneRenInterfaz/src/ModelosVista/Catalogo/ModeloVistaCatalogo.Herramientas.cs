/*
 * Holds helpers for the catalog view model: a shared HTTP client, two option records for selection
 * lists, predicates that match units and taxes by the ids held in the editor, and a builder that
 * turns a wholesale tier row into a DTO tied to the edited product and branch.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Static, so one client with its five-second timeout serves every instance of the view
        /// model.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpCatalogoGlobal = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        public record OpcionPoliticaStock(int Id, string Titulo, string Descripcion, string Icono);
        public record OpcionImpuestoCombo(string? ImpuestoId, string DisplayTexto);

        private bool EsUnidadDelEditor(UnidadMedida u)
            => u.UnidadId == EditorUnidadId;

        /// <summary>
        /// The branch id falls back from the selected branch to the session's branch, then to an
        /// empty string; the product id falls back to an empty string when the editor has none.
        /// </summary>
        private DtoEscalaMayoreo CrearDtoEscalaMayoreo(EscalaMayoreoItemVM e)
            => new DtoEscalaMayoreo
            {
                EscalaId = e.EscalaId,
                ProductoId = EditorProductoId ?? string.Empty,
                SucursalId = SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId ?? string.Empty,
                CantidadMinima = e.CantidadMinima,
                PrecioUnitario = e.PrecioUnitario
            };

        private bool EsImpuestoCompraDelEditor(Impuesto i)
            => i.ImpuestoId == EditorImpuestoCompraId;

        private bool EsImpuestoIepsDelEditor(Impuesto i)
            => i.ImpuestoId == EditorImpuestoIepsId;

        private bool EsImpuestoVentaDelEditor(Impuesto i)
            => i.ImpuestoId == EditorImpuestoVentaId;

        private bool EsImpuestoIepsDelEditorSeleccion(Impuesto i)
            => i.ImpuestoId == EditorImpuestoIepsId;
    }
}
