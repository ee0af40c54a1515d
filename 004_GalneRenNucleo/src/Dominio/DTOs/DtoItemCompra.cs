using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs;

public class DtoItemCompra : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _productoId = string.Empty;
    public string ProductoId
    {
        get => _productoId;
        set => SetProperty(ref _productoId, value);
    }

    private string _productoNombre = string.Empty;
    public string ProductoNombre
    {
        get => _productoNombre;
        set => SetProperty(ref _productoNombre, value);
    }

    private string _unidadBase = string.Empty;
    public string UnidadBase
    {
        get => _unidadBase;
        set => SetProperty(ref _unidadBase, value);
    }

    private string _unidadId = string.Empty;
    public string UnidadId
    {
        get => _unidadId;
        set => SetProperty(ref _unidadId, value);
    }

    private bool _esGranel;
    public bool EsGranel
    {
        get => _esGranel;
        set
        {
            if (SetProperty(ref _esGranel, value))
            {
                // Notificar que se deben actualizar propiedades dependientes
                OnPropertyChanged(nameof(PermiteDecimales));
                OnPropertyChanged(nameof(TooltipCantidad));
            }
        }
    }

    /// <summary>
    /// Solo una compra sin empaque puede recibir cantidades decimales.
    /// En Empaque se captura el cierre completo y el usuario elige cuantos empaques ingresan.
    /// </summary>
    public bool PermiteDecimales => EsGranel && !ComprarPorEmpaque;

    /// <summary>
    /// Tooltip informativo para el campo de cantidad
    /// </summary>
    public string TooltipCantidad
    {
        get
        {
            if (!PermiteDecimales)
            {
                if (ComprarPorEmpaque && TieneEmpaqueMultiple)
                    return $"Cantidad de empaques ({EmpaqueCompra}) cerrados (solo enteros)";

                return $"Cantidad en {UnidadBase} (solo piezas enteras)";
            }
            return $"Cantidad en {UnidadBase} (permite valores decimales)";
        }
    }

    private string _empaqueCompra = string.Empty;
    public string EmpaqueCompra
    {
        get => _empaqueCompra;
        set => SetProperty(ref _empaqueCompra, value);
    }

    private decimal _cantidadPorEmpaque = 1.0m;
    public decimal CantidadPorEmpaque
    {
        get => _cantidadPorEmpaque;
        set
        {
            if (SetProperty(ref _cantidadPorEmpaque, value))
            {
                OnPropertyChanged(nameof(TieneEmpaqueMultiple));
                OnPropertyChanged(nameof(CantidadTotalAlmacen));
                OnPropertyChanged(nameof(CostoUnitarioAlmacen));
                OnPropertyChanged(nameof(ResumenIngresoAlmacen));
            }
        }
    }

    /// <summary>
    /// Tarifas secundarias del producto.
    /// </summary>
    public List<DtoTarifaAjusteCompra> TarifasSecundariasAjuste { get; set; } = new List<DtoTarifaAjusteCompra>();

    private bool _comprarPorEmpaque;
    private bool _cambiandoModoEmpaque;
    
    /// <summary>
    /// Indica si se compra por caja/paquete completo.
    /// Cambia esta propiedad y automáticamente ajusta el costo:
    /// - false → true: Multiplica costo por factor (pasa a caja cerrada)
    /// - true → false: Divide costo por factor y redondea cantidad (pasa a suelto)
    /// </summary>
    public bool ComprarPorEmpaque
    {
        get => _comprarPorEmpaque;
        set
        {
            // A nested call while a conversion is running only stores the flag; it never converts
            // cost or quantity a second time.
            if (_cambiandoModoEmpaque)
            {
                SetProperty(ref _comprarPorEmpaque, value);
                return;
            }

            // Mode conversion only runs when the pack holds more than one base unit and the mode
            // actually changes; otherwise the flag is stored with no change to cost or quantity.
            if (TieneEmpaqueMultiple && CantidadPorEmpaque > 0 && _comprarPorEmpaque != value)
            {
                // Fields are written directly instead of through the properties, so the Cantidad
                // and CostoUnitario setters do not clear the manual subtotal or raise change
                // events in the middle of the conversion.
                _cambiandoModoEmpaque = true;
                try
                {
                    if (value) // Cambiando a "Por Caja"
                    {
                        // Multiplicar costo por factor (precio de la caja)
                        _costoUnitario = Math.Round(_costoUnitario * CantidadPorEmpaque, 2);
                        
                        if (_costoAnterior > 0)
                            _costoAnterior = Math.Round(_costoAnterior * CantidadPorEmpaque, 2);
                        
                        // Dejar la cantidad capturada como CAJAS CERRADAS. El usuario elige
                        // si ingresa esas cajas completas o las desempaca y compra suelto.
                        if (_cantidad > 0)
                        {
                            // Quantity becomes closed packs, rounded to three decimals. Example:
                            // 24 loose units with 12 per pack give 2 packs; 5 units with 12 per
                            // pack give 0.417.
                            decimal cajas = Math.Round(_cantidad / CantidadPorEmpaque, 3);
                            // A positive quantity that rounds to zero packs is kept at 1, so a
                            // line never loses its quantity when it is switched to packs.
                            _cantidad = cajas > 0 ? cajas : 1;
                        }
                        // Si la cantidad es 0, se deja en 0.
                    }
                    else // Cambiando a "A Piezas"
                    {
                        // Dividir costo por factor (precio unitario)
                        decimal factor = CantidadPorEmpaque > 0 ? CantidadPorEmpaque : 1;
                        // Bulk items keep four decimals of unit cost because their quantities are
                        // fractional; other items round to cents. Example: a pack costing 100.00
                        // with 12 per pack gives 8.3333 for bulk and 8.33 otherwise.
                        _costoUnitario = EsGranel
                            ? Math.Round(_costoUnitario / factor, 4)
                            : Math.Round(_costoUnitario / factor, 2);
                        
                        if (_costoAnterior > 0)
                            _costoAnterior = EsGranel
                                ? Math.Round(_costoAnterior / factor, 4)
                                : Math.Round(_costoAnterior / factor, 2);
                        
                        // Multiplicar cantidad si ya se capturó algo
                        if (_cantidad > 0)
                        {
                            // Packs are turned back into base units. Non-bulk items round to whole
                            // pieces, away from zero at the midpoint: 0.417 packs × 12 = 5.004,
                            // which becomes 5.
                            var cantidadSuelta = _cantidad * CantidadPorEmpaque;
                            // Solo redondear si NO es granel (las unidades granel permiten decimales)
                            _cantidad = EsGranel 
                                ? Math.Round(cantidadSuelta, 3)
                                : Math.Round(cantidadSuelta, 0, MidpointRounding.AwayFromZero);
                        }
                    }
                }
                finally
                {
                    _cambiandoModoEmpaque = false;
                }
            }

            // Cost and quantity were written to fields above, so every dependent property is
            // announced here, but only when the flag really changed.
            if (SetProperty(ref _comprarPorEmpaque, value))
            {
                OnPropertyChanged(nameof(PermiteDecimales));
                OnPropertyChanged(nameof(TooltipCantidad));
                OnPropertyChanged(nameof(Cantidad));
                OnPropertyChanged(nameof(CostoUnitario));
                OnPropertyChanged(nameof(CostoAnterior));
                OnPropertyChanged(nameof(CostoAnteriorFormato));
                OnPropertyChanged(nameof(Subtotal));
                OnPropertyChanged(nameof(SubtotalFormato));
                OnPropertyChanged(nameof(BaseFiscal));
                OnPropertyChanged(nameof(BaseFiscalFormato));
                OnPropertyChanged(nameof(IvaMonto));
                OnPropertyChanged(nameof(IvaMontoFormato));
                OnPropertyChanged(nameof(IepsMonto));
                OnPropertyChanged(nameof(IepsMontoFormato));
                OnPropertyChanged(nameof(CantidadTotalAlmacen));
                OnPropertyChanged(nameof(CostoUnitarioAlmacen));
                OnPropertyChanged(nameof(ResumenIngresoAlmacen));
                OnPropertyChanged(nameof(EtiquetaUnidadCompra));
                OnPropertyChanged(nameof(TextoModoCompra));
                OnPropertyChanged(nameof(EtiquetaCostoUnitario));
                OnPropertyChanged(nameof(DescripcionAyudaModo));
                OnPropertyChanged(nameof(CambioDeCosto));
                OnPropertyChanged(nameof(DiferenciaCosto));
                OnPropertyChanged(nameof(SubioCosto));
                OnPropertyChanged(nameof(BajoCosto));
                OnPropertyChanged(nameof(MargenAnterior));
                OnPropertyChanged(nameof(MargenNuevoConPrecioActual));
                OnPropertyChanged(nameof(MargenFormato));
                OnPropertyChanged(nameof(PrecioVentaSugerido));
                // Propiedades para Código de Barras dual
                OnPropertyChanged(nameof(CodigoBarrasActivo));
                OnPropertyChanged(nameof(TieneCodigoEmpaqueDiferente));
                OnPropertyChanged(nameof(EtiquetaTipoCodigo));
            }
        }
    }

    /// <summary>
    /// Etiqueta que indica si el código activo es de empaque o suelto
    /// </summary>
    public string EtiquetaTipoCodigo
    {
        get
        {
            if (!TieneEmpaqueMultiple) return string.Empty;
            if (ComprarPorEmpaque)
            {
                if (string.IsNullOrWhiteSpace(CodigoBarrasEmpaque))
                    return $"(Codigo base - {EmpaqueCompra})";
                return $"(Empaque: {EmpaqueCompra})";
            }
            return "(Suelto)";
        }
    }

    /// <summary>
    /// Indica si el producto tiene un factor de empaque mayor a 1.0
    /// </summary>
    public bool TieneEmpaqueMultiple
    {
        get => CantidadPorEmpaque > 1.0m;
    }

    /// <summary>
    /// Cantidad Total en Almacén (multiplicada por factor si es por caja)
    /// </summary>
    public decimal CantidadTotalAlmacen
    {
        get
        {
            if (!ComprarPorEmpaque || !TieneEmpaqueMultiple)
                return Cantidad;
            return Cantidad * CantidadPorEmpaque;
        }
    }

    /// <summary>
    /// Costo Unitario en Almacén (dividido por factor si es por caja)
    /// </summary>
    public decimal CostoUnitarioAlmacen
    {
        get
        {
            if (!ComprarPorEmpaque || !TieneEmpaqueMultiple || CantidadPorEmpaque <= 0)
                return CostoUnitario;
            return CostoUnitario / CantidadPorEmpaque;
        }
    }

    /// <summary>
    /// Etiqueta dinámica para la unidad de compra en el encabezado del combo
    /// </summary>
    public string EtiquetaUnidadCompra
    {
        get
        {
            if (!ComprarPorEmpaque || !TieneEmpaqueMultiple)
                return UnidadBase;
            return EmpaqueCompra;
        }
    }

    /// <summary>
    /// Texto descriptivo del modo de compra (suelto o por empaque)
    /// </summary>
    public string TextoModoCompra
    {
        get
        {
            if (!ComprarPorEmpaque || !TieneEmpaqueMultiple)
                return $"Suelto en {UnidadBase}";
            return $"Por {EmpaqueCompra} ({CantidadPorEmpaque:0.###} {UnidadBase})";
        }
    }

    /// <summary>
    /// Etiqueta del costo unitario mostrando la unidad actual
    /// </summary>
    public string EtiquetaCostoUnitario
    {
        get
        {
            if (!ComprarPorEmpaque || !TieneEmpaqueMultiple)
                return $"/ {UnidadBase}";
            return $"/ {EmpaqueCompra}";
        }
    }

    /// <summary>
    /// Descripción detallada del resultado en inventario
    /// </summary>
    public string ResumenIngresoAlmacen
    {
        get
        {
            if (!TieneEmpaqueMultiple)
                return $"{Cantidad:0.###} {UnidadBase}";

            if (!ComprarPorEmpaque)
                return $"Ingresan: {Cantidad:0.###} {UnidadBase} (${CostoUnitario:F2}/{UnidadBase})";

            return $"Ingresan: {CantidadTotalAlmacen:0.###} {UnidadBase} (${CostoUnitarioAlmacen:F2}/{UnidadBase})";
        }
    }

    /// <summary>
    /// Texto que explica la conversión y el resultado final para el usuario
    /// </summary>
    public string DescripcionAyudaModo
    {
        get
        {
            if (!TieneEmpaqueMultiple)
                return $"Compra directa en {UnidadBase}.";

            if (!ComprarPorEmpaque)
                return $"Modo Suelto activo: Compras directamente en {UnidadBase}. Tu inventario recibirá {Cantidad:0.###} {UnidadBase} con costo de ${CostoUnitario:F2}/{UnidadBase}.";
            else
                return $"Modo Empaque activo: Compras por {EmpaqueCompra} cerrado. Cada unidad contiene {CantidadPorEmpaque:0.###} {UnidadBase}. Tu inventario recibirá {CantidadTotalAlmacen:0.###} {UnidadBase} con costo de ${CostoUnitarioAlmacen:F2}/{UnidadBase}.";
        }
    }

    private string _codigoBarras = string.Empty;
    private string _codigoBarrasEmpaque = string.Empty;

    /// <summary>
    /// Código de barras del producto en modo SUELTO (unitario).
    /// </summary>
    public string CodigoBarras
    {
        get => _codigoBarras;
        set
        {
            if (SetProperty(ref _codigoBarras, value))
            {
                OnPropertyChanged(nameof(CodigoBarrasActivo));
            }
        }
    }

    /// <summary>
    /// Código de barras del producto en modo EMPAQUE (caja cerrada).
    /// Si se proporciona Y el modo es Empaque, se usa este código.
    /// </summary>
    public string CodigoBarrasEmpaque
    {
        get => _codigoBarrasEmpaque;
        set
        {
            if (SetProperty(ref _codigoBarrasEmpaque, value))
            {
                OnPropertyChanged(nameof(CodigoBarrasActivo));
                OnPropertyChanged(nameof(TieneCodigoEmpaqueDiferente));
            }
        }
    }

    /// <summary>
    /// Código de barras activo según el modo de compra actual.
    /// - Modo Suelto: CodigoBarras (unitario)
    /// - Modo Empaque + tiene CodigoBarrasEmpaque: ese código
    /// - Modo Empaque + sin código empaque: cae a CodigoBarras (retrocompatible)
    /// </summary>
    public string CodigoBarrasActivo
    {
        get
        {
            if (!ComprarPorEmpaque || !TieneEmpaqueMultiple || string.IsNullOrWhiteSpace(CodigoBarrasEmpaque))
                return CodigoBarras;
            return CodigoBarrasEmpaque;
        }
    }

    /// <summary>
    /// Indica si el item tiene un código de empaque diferente del código principal.
    /// False si CodigoBarrasEmpaque está vacío o es igual a CodigoBarras.
    /// </summary>
    public bool TieneCodigoEmpaqueDiferente
        => ComprarPorEmpaque && TieneEmpaqueMultiple 
           && !string.IsNullOrWhiteSpace(CodigoBarrasEmpaque)
           && !string.Equals(CodigoBarrasEmpaque?.Trim(), CodigoBarras?.Trim(), StringComparison.OrdinalIgnoreCase);

    private decimal _cantidad = 1;
    public decimal Cantidad
    {
        get => _cantidad;
        set
        {
            if (SetProperty(ref _cantidad, value))
            {
                // Recalcular subtotal cuando cambia cantidad
                if (!_recalculandoSubtotal)
                {
                    // A manual subtotal is dropped whenever quantity changes from outside the
                    // subtotal setter, so Subtotal goes back to quantity × cost. While the
                    // subtotal setter is running, the manual value is kept.
                    _subtotalManual = null;
                }
                OnPropertyChanged(nameof(Subtotal));
                OnPropertyChanged(nameof(SubtotalFormato));
                OnPropertyChanged(nameof(CantidadTotalAlmacen));
                OnPropertyChanged(nameof(ResumenIngresoAlmacen));
                OnPropertyChanged(nameof(BaseFiscal));
                OnPropertyChanged(nameof(BaseFiscalFormato));
                OnPropertyChanged(nameof(IvaMonto));
                OnPropertyChanged(nameof(IvaMontoFormato));
                OnPropertyChanged(nameof(IepsMonto));
                OnPropertyChanged(nameof(IepsMontoFormato));
            }
        }
    }

    private decimal _costoUnitario;
    public decimal CostoUnitario
    {
        get => _costoUnitario;
        set
        {
            if (SetProperty(ref _costoUnitario, value))
            {
                // Recalcular subtotal cuando cambia costo unitario
                if (!_recalculandoSubtotal)
                {
                    // The same rule as for quantity applies here: only an outside edit of unit
                    // cost throws away the captured subtotal.
                    _subtotalManual = null;
                }
                OnPropertyChanged(nameof(Subtotal));
                OnPropertyChanged(nameof(SubtotalFormato));
                OnPropertyChanged(nameof(CostoUnitarioAlmacen));
                OnPropertyChanged(nameof(ResumenIngresoAlmacen));
                OnPropertyChanged(nameof(CambioDeCosto));
                OnPropertyChanged(nameof(DiferenciaCosto));
                OnPropertyChanged(nameof(DiferenciaCostoAbsoluta));
                OnPropertyChanged(nameof(DiferenciaCostoAbsolutaFormato));
                OnPropertyChanged(nameof(SubioCosto));
                OnPropertyChanged(nameof(BajoCosto));
                OnPropertyChanged(nameof(MargenNuevoConPrecioActual));
                OnPropertyChanged(nameof(MargenFormato));
                OnPropertyChanged(nameof(PrecioVentaSugerido));
                // El precio de empaque debe reflejar el costo del empaque nuevo
                OnPropertyChanged(nameof(CostoEmpaqueNuevo));
                OnPropertyChanged(nameof(PrecioVentaEmpaqueSugerido));
                OnPropertyChanged(nameof(EsBonificacion));
                OnPropertyChanged(nameof(BaseFiscal));
                OnPropertyChanged(nameof(BaseFiscalFormato));
                OnPropertyChanged(nameof(IvaMonto));
                OnPropertyChanged(nameof(IvaMontoFormato));
                OnPropertyChanged(nameof(IepsMonto));
                OnPropertyChanged(nameof(IepsMontoFormato));
            }
        }
    }

    private decimal _stockActual;
    public decimal StockActual
    {
        get => _stockActual;
        set
        {
            if (SetProperty(ref _stockActual, value))
            {
                OnPropertyChanged(nameof(StockActualFormato));
            }
        }
    }

    public string StockActualFormato
    {
        get
        {
            if (!EsGranel)
                return $"{StockActual:N0} {UnidadBase}";
            return $"{StockActual:N3} {UnidadBase}";
        }
    }

    private decimal _costoAnterior;
    public decimal CostoAnterior
    {
        get => _costoAnterior;
        set
        {
            if (SetProperty(ref _costoAnterior, value))
            {
                OnPropertyChanged(nameof(CambioDeCosto));
                OnPropertyChanged(nameof(DiferenciaCosto));
                OnPropertyChanged(nameof(DiferenciaCostoAbsoluta));
                OnPropertyChanged(nameof(DiferenciaCostoAbsolutaFormato));
                OnPropertyChanged(nameof(SubioCosto));
                OnPropertyChanged(nameof(BajoCosto));
                OnPropertyChanged(nameof(MargenAnterior));
                OnPropertyChanged(nameof(PrecioVentaSugerido));
                OnPropertyChanged(nameof(CostoBaseAnteriorComparable));
                OnPropertyChanged(nameof(CostoEmpaqueAnterior));
                OnPropertyChanged(nameof(MargenEmpaqueAnterior));
                OnPropertyChanged(nameof(PrecioVentaEmpaqueSugerido));
                OnPropertyChanged(nameof(CostoAnteriorFormato));
            }
        }
    }

    private decimal _precioVentaActual;
    public decimal PrecioVentaActual
    {
        get => _precioVentaActual;
        set
        {
            if (SetProperty(ref _precioVentaActual, value))
            {
                // Recalcular precio de venta básico cuando cambia el precio actual
                OnPropertyChanged(nameof(MargenAnterior)); // El margen anterior depende del precio de venta actual
                OnPropertyChanged(nameof(MargenNuevoConPrecioActual));
                OnPropertyChanged(nameof(MargenFormato));
                OnPropertyChanged(nameof(PrecioVentaSugerido));
                OnPropertyChanged(nameof(PrecioVentaActualFormato));
            }
        }
    }

    private decimal? _nuevoPrecioVenta;
    public decimal? NuevoPrecioVenta
    {
        get => _nuevoPrecioVenta;
        set => SetProperty(ref _nuevoPrecioVenta, value);
    }

    private bool _aplicarNuevoPrecioVenta;
    public bool AplicarNuevoPrecioVenta
    {
        get => _aplicarNuevoPrecioVenta;
        set => SetProperty(ref _aplicarNuevoPrecioVenta, value);
    }

    private bool _permiteVentaEmpaque;
    public bool PermiteVentaEmpaque
    {
        get => _permiteVentaEmpaque;
        set
        {
            if (SetProperty(ref _permiteVentaEmpaque, value))
            {
                OnPropertyChanged(nameof(TieneVentaEmpaque));
                OnPropertyChanged(nameof(PrecioVentaEmpaqueSugerido));
                OnPropertyChanged(nameof(PrecioVentaEmpaqueActualFormato));
            }
        }
    }

    public bool TieneVentaEmpaque => PermiteVentaEmpaque && TieneEmpaqueMultiple && CantidadPorEmpaque > 1.0m;

    private decimal? _precioVentaEmpaqueActual;
    public decimal? PrecioVentaEmpaqueActual
    {
        get => _precioVentaEmpaqueActual;
        set
        {
            if (SetProperty(ref _precioVentaEmpaqueActual, value))
            {
                OnPropertyChanged(nameof(PrecioVentaEmpaqueSugerido));
                OnPropertyChanged(nameof(PrecioVentaEmpaqueActualFormato));
                OnPropertyChanged(nameof(MargenEmpaqueAnterior));
            }
        }
    }

    public string PrecioVentaEmpaqueActualFormato =>
        PrecioVentaEmpaqueActual.HasValue && PrecioVentaEmpaqueActual.Value > 0
            ? PrecioVentaEmpaqueActual.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
            : "-";

    private decimal? _nuevoPrecioVentaEmpaque;
    public decimal? NuevoPrecioVentaEmpaque
    {
        get => _nuevoPrecioVentaEmpaque;
        set => SetProperty(ref _nuevoPrecioVentaEmpaque, value);
    }

    private bool _aplicarNuevoPrecioVentaEmpaque;
    public bool AplicarNuevoPrecioVentaEmpaque
    {
        get => _aplicarNuevoPrecioVentaEmpaque;
        set => SetProperty(ref _aplicarNuevoPrecioVentaEmpaque, value);
    }

    private decimal _impuestoCompraPorcentaje = 0m;
    public decimal ImpuestoCompraPorcentaje
    {
        get => _impuestoCompraPorcentaje;
        set
        {
            if (SetProperty(ref _impuestoCompraPorcentaje, value))
            {
                OnPropertyChanged(nameof(BaseFiscal));
                OnPropertyChanged(nameof(BaseFiscalFormato));
                OnPropertyChanged(nameof(IvaMonto));
                OnPropertyChanged(nameof(IvaMontoFormato));
                OnPropertyChanged(nameof(TasaIvaEtiqueta));
            }
        }
    }

    private decimal _impuestoIepsPorcentaje = 0m;
    public decimal ImpuestoIepsPorcentaje
    {
        get => _impuestoIepsPorcentaje;
        set
        {
            if (SetProperty(ref _impuestoIepsPorcentaje, value))
            {
                OnPropertyChanged(nameof(BaseFiscal));
                OnPropertyChanged(nameof(BaseFiscalFormato));
                OnPropertyChanged(nameof(IepsMonto));
                OnPropertyChanged(nameof(IepsMontoFormato));
                OnPropertyChanged(nameof(TasaIepsEtiqueta));
            }
        }
    }

    private decimal? _subtotalManual;
    private bool _recalculandoSubtotal;

    public decimal Subtotal
    {
        // A captured subtotal takes priority over the computed product. Otherwise the subtotal is
        // quantity × cost rounded to cents, for example 3 × 8.333 = 25.00.
        get => _subtotalManual ?? Math.Round(Cantidad * CostoUnitario, 2);
        set
        {
            // This guard prevents re-entry while CostoUnitario is being set from inside this same
            // setter.
            if (_recalculandoSubtotal) return;

            // Negative input is clamped to zero and the value is rounded to cents before it is
            // stored.
            var subtotalCapturado = Math.Max(0, Math.Round(value, 2));
            _recalculandoSubtotal = true;
            try
            {
                _subtotalManual = subtotalCapturado;

                // Unit cost is derived from the subtotal only when quantity is positive, which
                // avoids dividing by zero. With zero quantity the subtotal is kept as captured.
                if (Cantidad > 0)
                {
                    // A zero subtotal overwrites the unit cost only when the cost is already zero.
                    // This keeps an existing cost when the user clears the subtotal field.
                    if (subtotalCapturado > 0 || CostoUnitario == 0)
                    {
                        // Example: subtotal 100.00 over 3 units gives 33.33, or 33.3333 for bulk.
                        // Quantity × cost can then differ from the stored subtotal, which is why
                        // the captured value is kept.
                        CostoUnitario = EsGranel
                            ? Math.Round(subtotalCapturado / Cantidad, 4)
                            : Math.Round(subtotalCapturado / Cantidad, 2);
                    }
                }
            }
            finally
            {
                _recalculandoSubtotal = false;
            }

            OnPropertyChanged(nameof(Subtotal));
            OnPropertyChanged(nameof(SubtotalFormato));
            OnPropertyChanged(nameof(BaseFiscal));
            OnPropertyChanged(nameof(BaseFiscalFormato));
            OnPropertyChanged(nameof(IvaMonto));
            OnPropertyChanged(nameof(IvaMontoFormato));
            OnPropertyChanged(nameof(IepsMonto));
            OnPropertyChanged(nameof(IepsMontoFormato));
        }
    }

    public string SubtotalFormato =>
        Subtotal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public decimal BaseFiscal => CalcularBaseFiscal(this);

    public decimal IvaMonto => CalcularIvaFiscal(this);

    public decimal IepsMonto => CalcularIepsFiscal(this);

    public string BaseFiscalFormato =>
        BaseFiscal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string IvaMontoFormato =>
        IvaMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string IepsMontoFormato =>
        IepsMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string TasaIvaEtiqueta => ImpuestoCompraPorcentaje > 0m
        ? $"{ImpuestoCompraPorcentaje:0.##}%"
        : "0%";

    public string TasaIepsEtiqueta => ImpuestoIepsPorcentaje > 0m
        ? $"{ImpuestoIepsPorcentaje:0.##}%"
        : "0%";

    public string CostoAnteriorFormato
    {
        get
        {
            if (CostoAnterior <= 0)
                return "-";
            return CostoAnterior.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        }
    }

    public string PrecioVentaActualFormato
    {
        get
        {
            if (PrecioVentaActual <= 0)
                return "-";
            return PrecioVentaActual.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        }
    }

    public string MargenFormato
    {
        get
        {
            if (MargenNuevoConPrecioActual <= 0)
                return "-";
            return $"{MargenNuevoConPrecioActual:0.#}%";
        }
    }

    /// <summary>
    /// The subtotal is treated as tax-inclusive. IEPS is applied first, then IVA on top of it, so
    /// the base is subtotal / ((1+ieps)(1+iva)). Example: 116.00 at 0% IEPS and 16% IVA gives a
    /// base of 100.00.
    /// </summary>
    private static decimal CalcularBaseFiscal(DtoItemCompra item)
    {
        if (item.Subtotal <= 0)
            return 0m;

        var divisorIeps = 1m + (item.ImpuestoIepsPorcentaje / 100m);
        var divisorIva = 1m + (item.ImpuestoCompraPorcentaje / 100m);
        var factorTotal = divisorIeps * divisorIva;

        // The factor can only be zero or negative if a rate is −100% or lower; in that case the
        // subtotal is returned untaxed.
        if (factorTotal <= 0)
            return item.Subtotal;

        return Math.Round(item.Subtotal / factorTotal, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// IEPS is charged on the rounded base. Example: subtotal 123.54 at 8% IEPS and 0% IVA gives
    /// base 114.39 and IEPS 9.15.
    /// </summary>
    private static decimal CalcularIepsFiscal(DtoItemCompra item)
    {
        if (item.Subtotal <= 0 || item.ImpuestoIepsPorcentaje <= 0)
            return 0m;

        var baseFiscal = CalcularBaseFiscal(item);
        var tasaIeps = item.ImpuestoIepsPorcentaje / 100m;
        return Math.Round(baseFiscal * tasaIeps, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// IVA is taken as the remainder, so that base + IEPS + IVA always adds up to the subtotal
    /// despite cent rounding. It is clamped to zero in case rounding would make it negative.
    /// </summary>
    private static decimal CalcularIvaFiscal(DtoItemCompra item)
    {
        if (item.Subtotal <= 0)
            return 0m;

        // With a zero IVA rate the base already absorbs the whole subtotal apart from IEPS, so no
        // remainder is reported.
        if (item.ImpuestoCompraPorcentaje <= 0)
            return 0m;

        var baseFiscal = CalcularBaseFiscal(item);
        var iepsFiscal = CalcularIepsFiscal(item);
        var ivaFiscal = item.Subtotal - baseFiscal - iepsFiscal;
        return Math.Max(0m, ivaFiscal);
    }

    /// <summary>
    /// Indica si la compra es una bonificación (costo cero).
    /// Las bonificaciones no deben marcarse como cambio de precio.
    /// </summary>
    public bool EsBonificacion => CostoUnitario <= 0;

    /// <summary>
    /// Indica si hay un cambio de costo: el costo nuevo es diferente al costo anterior.
    /// Las bonificaciones (costo cero) NO cuentan como cambio de precio.
    /// </summary>
    public bool CambioDeCosto
    {
        get
        {
            // Bonificación no es cambio de precio
            if (EsBonificacion)
                return false;
            // Si hay costo anterior conocido y es diferente al nuevo, hay cambio
            if (CostoAnterior > 0 && CostoUnitario != CostoAnterior)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Diferencia entre costo nuevo y anterior (positivo = subió, negativo = bajó)
    /// </summary>
    public decimal DiferenciaCosto => CostoUnitario - CostoAnterior;

    /// <summary>
    /// Diferencia absoluta de costo (siempre positiva, para mostrar magnitud del cambio)
    /// </summary>
    public decimal DiferenciaCostoAbsoluta => Math.Abs(CostoUnitario - CostoAnterior);

    /// <summary>
    /// Etiqueta formateada de la diferencia de costo (ej: "$2.50")
    /// </summary>
    public string DiferenciaCostoAbsolutaFormato => DiferenciaCostoAbsoluta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Indica si subió el costo (respecto al anterior)
    /// </summary>
    public bool SubioCosto => CostoAnterior > 0 && CostoUnitario > CostoAnterior && !EsBonificacion;

    /// <summary>
    /// Indica si bajó el costo (respecto al anterior)
    /// </summary>
    public bool BajoCosto => CostoAnterior > 0 && CostoUnitario < CostoAnterior && !EsBonificacion;

    /// <summary>
    /// Costo anterior comparable con el costo por unidad base.
    /// Cuando el producto maneja empaque multiple y se captura por empaque, el costo anterior
    /// se divide entre la cantidad por empaque para comparar base con base.
    /// </summary>
    public decimal CostoBaseAnteriorComparable
    {
        get
        {
            // In pack mode the previous cost is per pack, so dividing by the pack size brings it
            // back to a per-base-unit cost. Example: 120.00 per pack with 12 per pack gives 10.00.
            var factorBase = TieneEmpaqueMultiple && ComprarPorEmpaque && CantidadPorEmpaque > 0
                ? CantidadPorEmpaque
                : 1m;

            return factorBase > 0 ? CostoAnterior / factorBase : CostoAnterior;
        }
    }

    /// <summary>
    /// Margen actual (antes de la compra) - basado en precio de venta y costo anterior
    /// Ej: Si vendes a $100 y compraste a $60, tu margen es 40% ((100-60)/100)
    /// </summary>
    public decimal MargenAnterior
    {
        get
        {
            // Returns 0 when there is no selling price or no previous cost, so the suggestion
            // below skips the margin rule.
            if (PrecioVentaActual <= 0 || CostoBaseAnteriorComparable <= 0)
                return 0;
            return Math.Round((PrecioVentaActual - CostoBaseAnteriorComparable) / PrecioVentaActual * 100, 1);
        }
    }

    /// <summary>
    /// MargenNuevoConPrecioActual al costo comparable por unidad base.
    /// </summary>
    public decimal MargenNuevoConPrecioActual
    {
        get
        {
            if (PrecioVentaActual <= 0)
                return 0;
            // Uses the per-base-unit cost, so the margin is comparable in both modes. The result
            // can be negative when the cost exceeds the price.
            return Math.Round((PrecioVentaActual - CostoUnitarioAlmacen) / PrecioVentaActual * 100, 1);
        }
    }

    /// <summary>
    /// Calcula el precio de venta sugerido basado en el margen anterior + costo nuevo.
    /// </summary>
    public decimal PrecioVentaSugerido
    {
        get
        {
            decimal costoComparable = CostoUnitarioAlmacen;
            // With no cost, for example on a bonus line, the current price is offered unchanged.
            if (costoComparable <= 0)
                return PrecioVentaActual;

            // Si tenemos margen anterior (entre 5% y 90%), aplicarlo con el costo nuevo
            if (MargenAnterior >= 5 && MargenAnterior <= 90)
            {
                var margenDecimal = MargenAnterior / 100m;
                decimal porcentajeInverso = 1 - margenDecimal;
                
                // The margin is capped at 90%, so this divisor is at least 0.10 whenever this
                // branch runs.
                if (porcentajeInverso > 0)
                {
                    // PV = Costo / (1 - margen%) para mantener el mismo margen
                    var precioSugerido = costoComparable / porcentajeInverso;
                    // Redondear hacia arriba al múltiplo de 0.50
                    return Math.Ceiling(precioSugerido * 2) / 2;
                }
            }

            // If the margin falls outside that range but the price was above the previous cost,
            // the previous markup in money is kept. Example: price 10, old cost 9.60, new cost 11
            // gives 11.40, rounded up to 11.50.
            if (PrecioVentaActual > CostoBaseAnteriorComparable && CostoBaseAnteriorComparable > 0)
            {
                // Mantener la diferencia de precio anterior (precio actual - costo anterior) con el costo nuevo
                var utilidadAbsoluta = PrecioVentaActual - CostoBaseAnteriorComparable;
                var precioSugerido = costoComparable + utilidadAbsoluta;
                return Math.Ceiling(precioSugerido * 2) / 2;
            }
            else
            {
                // Fallback: sugerir 30% más que costo si no hay datos previos válidos
                var precioSugerido = costoComparable * 1.30m;
                return Math.Ceiling(precioSugerido * 2) / 2;
            }
        }
    }

    /// <summary>
    /// Costo de un EMPAQUE anterior: base comparable × CantidadPorEmpaque.
    /// Si el producto no tiene empaque multiple, regresa el costo anterior directo.
    /// </summary>
    public decimal CostoEmpaqueAnterior
    {
        get
        {
            if (!TieneEmpaqueMultiple || CantidadPorEmpaque <= 0) return CostoAnterior;
            // Previous pack cost is rebuilt from the per-base-unit value, so it is the same in
            // either purchase mode.
            return Math.Round(CostoBaseAnteriorComparable * CantidadPorEmpaque, 2);
        }
    }

    /// <summary>
    /// Costo de un EMPAQUE nuevo: costo por unidad base * CantidadPorEmpaque.
    /// Si el producto no tiene empaque multiple, regresa CostoUnitario.
    /// </summary>
    public decimal CostoEmpaqueNuevo
    {
        get
        {
            if (!TieneEmpaqueMultiple || CantidadPorEmpaque <= 0) return CostoUnitario;
            // The new pack cost works the same way from the warehouse unit cost. Example: in loose
            // mode, 10.00 × 12 = 120.00.
            return Math.Round(CostoUnitarioAlmacen * CantidadPorEmpaque, 2);
        }
    }

    /// <summary>
    /// Margen aproximado del precio de empaque anterior frente a su costo.
    /// </summary>
    public decimal MargenEmpaqueAnterior
    {
        get
        {
            // Returns 0 unless pack sales are enabled and both a pack price and a previous pack
            // cost are positive.
            if (!TieneVentaEmpaque || !PrecioVentaEmpaqueActual.HasValue || PrecioVentaEmpaqueActual.Value <= 0 || CostoEmpaqueAnterior <= 0)
                return 0;
            return Math.Round((PrecioVentaEmpaqueActual.Value - CostoEmpaqueAnterior) / PrecioVentaEmpaqueActual.Value * 100, 1);
        }
    }

    /// <summary>
    /// Sugerencia de precio para EMPAQUE nuevo, con la misma logica de PrecioVentaSugerido
    /// pero a escala de empaque:
    ///   1. Si MargenEmpaqueAnterior valido (5-90) -> CostoEmpaqueNuevo / (1 - margen)
    ///   2. Si tenia precio anterior mayor al costo -> costoNuevo + (precioAnterior - costoAnterior)
    ///   3. Fallback: PrecioVentaSugerido * factor
    /// Los pasos 1 y 2 redondean arriba al multiplo de $0.50.
    /// </summary>
    public decimal? PrecioVentaEmpaqueSugerido
    {
        get
        {
            if (!TieneVentaEmpaque) return null;

            decimal costoEmpaqueNuevo = CostoEmpaqueNuevo;
            // With no new pack cost, the current pack price is returned, and that can be null.
            if (costoEmpaqueNuevo <= 0) return PrecioVentaEmpaqueActual;

            // 1) Aplicar margen anterior del empaque si tiene valores razonables.
            if (MargenEmpaqueAnterior >= 5 && MargenEmpaqueAnterior <= 90)
            {
                var margen = 1 - (MargenEmpaqueAnterior / 100m);
                if (margen > 0)
                {
                    // Rounds up to the next 0.50, the same as for single units. Example: 120 /
                    // 0.75 = 160.00.
                    return Math.Ceiling(costoEmpaqueNuevo / margen * 2) / 2;
                }
            }

            // 2) Mantener la utilidad absoluta anterior y agregar el ajuste de costo del empaque.
            if (PrecioVentaEmpaqueActual.HasValue && PrecioVentaEmpaqueActual.Value > CostoEmpaqueAnterior && CostoEmpaqueAnterior > 0)
            {
                var utilidadAbsoluta = PrecioVentaEmpaqueActual.Value - CostoEmpaqueAnterior;
                return Math.Ceiling((costoEmpaqueNuevo + utilidadAbsoluta) * 2) / 2;
            }

            // 3) Fallback proporcional al precio por pieza ya calculado.
            if (PrecioVentaSugerido > 0 && CantidadPorEmpaque > 0)
            {
                // This fallback scales the already-rounded unit suggestion by the pack size and
                // rounds only to cents, so the result need not be a multiple of 0.50.
                return Math.Round(PrecioVentaSugerido * CantidadPorEmpaque, 2);
            }

            return PrecioVentaEmpaqueActual;
        }
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no event and return false. Callers use that result to decide whether
        // to notify dependent properties.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        if (!string.IsNullOrEmpty(propertyName))
        {
            OnPropertyChanged(propertyName);
        }
        return true;
    }
}
