/*
 * Holds the result of analysing a spreadsheet for product import: one object per row with its
 * parsed values, how it matched an existing product, and the action the user picked. The list
 * object sums those rows into counts and overall states. Changing a row's action raises change
 * events for the action and its three boolean views, so radio buttons bound to those views stay in
 * sync. Every count re-scans Items each time it is read, so counts always reflect the current
 * actions.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO para el análisis y mapeo de un item en el asistente de importación
/// </summary>
public class DtoItemImportacionAnalizado : INotifyPropertyChanged
{
    /// <summary>
    /// Evento para notificar cambios en propiedades
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    // Datos de la fila del Excel
    public int NumeroFila { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string CodigoBarras { get; set; } = string.Empty;
    public string? CodigoInterno { get; set; }
    public string? CategoriaNombre { get; set; }
    public string? MarcaNombre { get; set; }
    public decimal PrecioCosto { get; set; }
    public decimal PrecioVenta { get; set; }
    public decimal? PrecioMayoreo { get; set; }
    public int MinimoMayoreo { get; set; }
    public string Unidad { get; set; } = string.Empty;
    public string? UnidadId { get; set; }
    public string? Ubicacion { get; set; }
    public bool EsServicio { get; set; }

    // Resultado del análisis
    public TipoCoincidenciaImportacion TipoCoincidencia { get; set; }
    public string? ProductoExistenteId { get; set; }
    public string? ProductoExistenteNombre { get; set; }
    public string? ProductoExistenteCodigoBarras { get; set; }
    public decimal? ProductoExistentePrecioVenta { get; set; }
    public decimal? ProductoExistentePrecioCosto { get; set; }
    public string RazonCoincidencia { get; set; } = string.Empty;

    // Accion seleccionada por el usuario
    private AccionImportacion _accion = AccionImportacion.InsertarNuevo;
    /// <summary>
    /// Starts as InsertarNuevo, so none of the three radio views is true at first. The setter
    /// raises events only on a real change, and it also notifies the three derived booleans because
    /// their getters read this value.
    /// </summary>
    public AccionImportacion Accion
    {
        get => _accion;
        set
        {
            if (_accion != value)
            {
                _accion = value;
                OnPropertyChanged(nameof(Accion));
                OnPropertyChanged(nameof(EsCrearVariante));
                OnPropertyChanged(nameof(EsActualizar));
                OnPropertyChanged(nameof(EsOmitir));
            }
        }
    }

    // Propiedades para RadioButton binding
    public bool EsCrearVariante
    {
        get => Accion == AccionImportacion.CrearComoNuevaVariante;
        // A false value is ignored, because a radio group clears one button only when another is
        // checked, and that other setter already changed Accion. Setting false here never resets
        // the action.
        set
        {
            if (value) Accion = AccionImportacion.CrearComoNuevaVariante;
        }
    }

    public bool EsActualizar
    {
        get => Accion == AccionImportacion.ActualizarExistente;
        set
        {
            if (value) Accion = AccionImportacion.ActualizarExistente;
        }
    }

    public bool EsOmitir
    {
        get => Accion == AccionImportacion.Omitir;
        set
        {
            if (value) Accion = AccionImportacion.Omitir;
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        // With no subscribers the call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Propiedades calculadas para la UI
    public bool RequiereConfirmacion => TipoCoincidencia is
        TipoCoincidenciaImportacion.VarianteMismoCodigo or
        TipoCoincidenciaImportacion.ActualizacionPrecio or
        TipoCoincidenciaImportacion.MismoNombreSinCodigo;

    /// <summary>
    /// RequiereConfirmacion above groups VarianteMismoCodigo, ActualizacionPrecio and
    /// MismoNombreSinCodigo; Nuevo and Identico need no user decision.
    /// </summary>
    public bool EsVarianteMismoCodigo => TipoCoincidencia == TipoCoincidenciaImportacion.VarianteMismoCodigo;
    public bool EsActualizacionPrecio => TipoCoincidencia == TipoCoincidenciaImportacion.ActualizacionPrecio;
    public bool EsNuevo => TipoCoincidencia == TipoCoincidenciaImportacion.Nuevo;
    public bool EsIdentico => TipoCoincidencia == TipoCoincidenciaImportacion.Identico;
}

/// <summary>
/// Análisis completo del archivo Excel para importación
/// </summary>
public class DtoAnalisisImportacion
{
    /// <summary>
    /// The "all" states below compare counts against this value, not against Items.Count, so it
    /// must equal the number of analysed items for them to be true.
    /// </summary>
    public int TotalFilas { get; set; }
    public List<DtoItemImportacionAnalizado> Items { get; set; } = [];

    // Estadísticas
    public int TotalNuevos => Items.Count(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.Nuevo);
    public int TotalIdenticos => Items.Count(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.Identico);
    public int TotalVariantesMismoCodigo => Items.Count(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.VarianteMismoCodigo);
    public int TotalActualizacionesPrecio => Items.Count(i => i.TipoCoincidencia == TipoCoincidenciaImportacion.ActualizacionPrecio);
    public int TotalRequierenConfirmacion => Items.Count(i => i.RequiereConfirmacion);
    /// <summary>
    /// Unlike the other counts, this one goes by the user's chosen action, not by the match type.
    /// </summary>
    public int TotalOmitidos => Items.Count(i => i.Accion == AccionImportacion.Omitir);

    // Estados posibles
    public bool TodosSonIdenticos => TotalFilas > 0 && TotalIdenticos == TotalFilas;
    public bool TodosSonNuevos => TotalFilas > 0 && TotalNuevos == TotalFilas && TotalRequierenConfirmacion == 0;
    /// <summary>
    /// Example: 3 rows with 2 Nuevo and 1 Identico and nothing needing confirmation gives true.
    /// Turning one row into ActualizacionPrecio makes this false and TieneConflictos true.
    /// </summary>
    public bool TieneNuevosEIdenticos => TotalFilas > 0 && TotalRequierenConfirmacion == 0 && TotalNuevos > 0 && TotalIdenticos > 0;
    public bool TieneConflictos => TotalRequierenConfirmacion > 0;

    // Errores de validación
    public List<string> ErroresFormato { get; set; } = [];
}
