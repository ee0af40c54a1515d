/*
 * Models one ticket line as a bindable object that keeps its unit price, discount and amount
 * consistent as its inputs change. Setting quantity, retail price, branch or assigned list price,
 * wholesale price or minimum, offer price or dates, or wholesale tiers runs EvaluarPrecios, either
 * directly or through EvaluarEscalaMayoreo. EvaluarPrecios passes those inputs to
 * ManejadorPrecedenciaPrecios.Resolver, stores the winning price in the backing field and raises
 * change events for every dependent display property. Changes to quantity or unit price then
 * re-clamp the discount against the new gross line. Badges, tooltips and ticket detail text are
 * computed on each read from this state, and Clonar produces a shallow copy with no listeners
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Many members are read-only computed values with no events of their own, so every setter that
    /// changes an input must raise PropertyChanged for each computed property that depends on it,
    /// or bound views will show stale values.
    /// </summary>
    public class DtoItemTicket : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Clonar sets this to null on the copy so that listeners of the original are not notified
        /// by changes to the clone.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private string _productoId = string.Empty;
        public string ProductoId
        {
            get => _productoId;
            set => SetProperty(ref _productoId, value);
        }

        /// <summary>
        /// Read only by QuedaBajoCosto; a value of zero or less turns the below-cost check off.
        /// </summary>
        private decimal _costoUnitario;
        public decimal CostoUnitario
        {
            get => _costoUnitario;
            set => SetProperty(ref _costoUnitario, value);
        }
        private string _nombre = string.Empty;
        public string Nombre
        {
            get => _nombre;
            set => SetProperty(ref _nombre, value);
        }
        private string? _codigoBarras;
        public string? CodigoBarras
        {
            get => _codigoBarras;
            set => SetProperty(ref _codigoBarras, value);
        }
        private string? _categoriaId;
        public string? CategoriaId
        {
            get => _categoriaId;
            set => SetProperty(ref _categoriaId, value);
        }
        private string? _marcaId;
        public string? MarcaId
        {
            get => _marcaId;
            set => SetProperty(ref _marcaId, value);
        }
        /// <summary>
        /// Starts at 1, so a freshly built line has an Importe equal to its unit price.
        /// </summary>
        private decimal _cantidad = 1m;
        public decimal Cantidad
        {
            get => _cantidad;
            // The order matters: the new quantity is stored first, prices are re-resolved because
            // a tier or the simple wholesale minimum may now apply, then events are raised and the
            // discount is clamped last against the updated gross. For example, a discount of 25 on
            // 3 × 10 becomes 20 when the quantity drops to 2.
            set
            {
                if (_cantidad != value)
                {
                    _cantidad = value;
                    // Evaluar tarifas por mayoreo de forma automática cuando cambia la cantidad
                    EvaluarEscalaMayoreo();
                    OnPropertyChanged(nameof(Cantidad));
                    OnPropertyChanged(nameof(Importe));
                    OnPropertyChanged(nameof(ImporteFormato));
                    OnPropertyChanged(nameof(CantidadFormato));
                    OnPropertyChanged(nameof(CantidadNumeroFormato));
                    ReajustarDescuentoAlImporte();
                }
            }
        }

        private decimal _precioUnitario;
        public decimal PrecioUnitario
        {
            get => _precioUnitario;
            // A manual price is not re-resolved here; it stands until another input triggers
            // EvaluarPrecios, which replaces it whenever the resolver returns a different positive
            // price.
            set
            {
                if (_precioUnitario != value)
                {
                    _precioUnitario = value;
                    // The first price assigned also seeds the retail price while that is still
                    // zero. The field is written directly, so no PrecioMenudeo event fires and no
                    // price evaluation runs.
                    if (_precioMenudeo == 0) _precioMenudeo = value;
                    OnPropertyChanged(nameof(PrecioUnitario));
                    OnPropertyChanged(nameof(PrecioUnitarioFormato));
                    OnPropertyChanged(nameof(Importe));
                    OnPropertyChanged(nameof(ImporteFormato));
                    ReajustarDescuentoAlImporte();
                }
            }
        }

        private decimal _precioMenudeo;
        public decimal PrecioMenudeo
        {
            get => _precioMenudeo;
            set
            {
                if (_precioMenudeo != value)
                {
                    _precioMenudeo = value;
                    // The first retail price likewise seeds the branch list price field while that
                    // is zero, before the evaluation below reads PrecioListaSucursal.
                    if (_precioListaSucursal == 0) _precioListaSucursal = value;
                    EvaluarEscalaMayoreo();
                    OnPropertyChanged(nameof(PrecioMenudeo));
                }
            }
        }

        /// <summary>
        /// Precio base de lista del producto para la sucursal actual.
        /// </summary>
        private decimal _precioListaSucursal;
        public decimal PrecioListaSucursal
        {
            // If no positive branch price is set, the retail price is returned instead, so callers
            // always see a usable base price.
            get => _precioListaSucursal > 0 ? _precioListaSucursal : _precioMenudeo;
            set
            {
                // The comparison is made against the raw field rather than the getter, so
                // assigning a value equal to the retail fallback while the field is zero still
                // counts as a change.
                if (_precioListaSucursal != value) { _precioListaSucursal = value; OnPropertyChanged(nameof(PrecioListaSucursal)); EvaluarPrecios(); }
            }
        }

        private decimal? _precioListaAsignada;
        /// <summary>
        /// Precio de una lista más específica asignada al ticket.
        /// </summary>
        public decimal? PrecioListaAsignada
        {
            get => _precioListaAsignada;
            set
            {
                if (_precioListaAsignada != value)
                {
                    _precioListaAsignada = value;
                    OnPropertyChanged(nameof(PrecioListaAsignada));
                    EvaluarPrecios();
                }
            }
        }

        /// <summary>
        /// These two values are copied into ListaPrecioId and TarifaNombre only when the resolver
        /// reports that the assigned list won and this id is not blank.
        /// </summary>
        public string? ListaAsignadaId { get; set; }
        public string? ListaAsignadaNombre { get; set; }

        private decimal? _precioMayoreo;
        public decimal? PrecioMayoreo
        {
            get => _precioMayoreo;
            set
            {
                if (_precioMayoreo != value)
                {
                    // Prices are re-evaluated before this property's own event is raised, so
                    // listeners reacting to it already see the updated unit price.
                    _precioMayoreo = value; EvaluarPrecios();
                    OnPropertyChanged(nameof(PrecioMayoreo));
                }
            }
        }

        private decimal _minimoMayoreo;
        public decimal MinimoMayoreo
        {
            get => _minimoMayoreo;
            set
            {
                if (_minimoMayoreo != value)
                {
                    _minimoMayoreo = value; EvaluarPrecios();
                    OnPropertyChanged(nameof(MinimoMayoreo));
                }
            }
        }

        private decimal? _precioOferta;
        /// <summary>
        /// Precio de oferta fija configurado en el catálogo o promoción manual del producto.
        /// </summary>
        public decimal? PrecioOferta
        {
            get => _precioOferta;
            set
            {
                if (_precioOferta != value)
                {
                    _precioOferta = value;
                    EvaluarPrecios();
                    OnPropertyChanged(nameof(PrecioOferta));
                }
            }
        }

        private DateTime? _ofertaDesde;
        /// <summary>
        /// Fecha y hora de inicio de validez de la oferta promocional (opcional).
        /// </summary>
        public DateTime? OfertaDesde
        {
            get => _ofertaDesde;
            set
            {
                if (_ofertaDesde != value)
                {
                    _ofertaDesde = value;
                    EvaluarPrecios();
                    OnPropertyChanged(nameof(OfertaDesde));
                }
            }
        }

        private DateTime? _ofertaHasta;
        /// <summary>
        /// Fecha y hora de fin de vigencia de la oferta promocional (opcional).
        /// </summary>
        public DateTime? OfertaHasta
        {
            get => _ofertaHasta;
            set
            {
                if (_ofertaHasta != value)
                {
                    _ofertaHasta = value;
                    EvaluarPrecios();
                    OnPropertyChanged(nameof(OfertaHasta));
                }
            }
        }

        /// <summary>
        /// True si el precio de oferta está configurado y vigente en la fecha y hora actuales.
        /// </summary>
        public bool TieneOfertaVigente => PrecioOferta.HasValue && PrecioOferta.Value > 0 &&
                                         ManejadorFechasGalneRen.EstaOfertaVigente(OfertaDesde, OfertaHasta);

        /// <summary>
        /// Indica si el precio de oferta está vigente para la línea.
        /// </summary>
        public bool EsPrecioOfertaAplicado => TieneOfertaVigente;

        /// <summary>
        /// Wholesale wording takes precedence only when wholesale is applied and undercuts the
        /// offer; for example, an offer of 18 and a wholesale price of 16 produce the "mejorado con
        /// precio de mayoreo" text.
        /// </summary>
        public string ToolTipOferta
        {
            get
            {
                if (EsPrecioMayoreoAplicado && PrecioMayoreo != null && PrecioOferta != null && PrecioMayoreo.Value < PrecioOferta.Value)
                {
                    return $"Producto con oferta vigente ({PrecioOferta.Value:C2}), mejorado con precio de mayoreo ({PrecioUnitario:C2})";
                }
                if (PrecioOferta != null)
                {
                    return $"Precio especial de oferta vigente: {PrecioOferta.Value:C2} (Normal: {PrecioMenudeo:C2})";
                }
                return "Precio especial de oferta promocional vigente";
            }
        }

        /// <summary>
        /// Changes are detected by list reference, so only assigning a different list instance
        /// re-runs evaluation; editing the current list in place does not.
        /// </summary>
        private IReadOnlyList<DtoEscalaMayoreo>? _escalasMayoreo;
        public IReadOnlyList<DtoEscalaMayoreo>? EscalasMayoreo
        {
            get => _escalasMayoreo;
            set
            {
                if (_escalasMayoreo != value)
                {
                    _escalasMayoreo = value;
                    EvaluarPrecios();
                    OnPropertyChanged(nameof(EscalasMayoreo));
                    OnPropertyChanged(nameof(TieneEscalasMayoreo));
                }
            }
        }

        public bool TieneEscalasMayoreo => _escalasMayoreo != null && _escalasMayoreo.Count > 0;

        /// <summary>
        /// Only EvaluarPrecios assigns this, from the tier reported by the resolver; it is null
        /// when no tier applies.
        /// </summary>
        private DtoEscalaMayoreo? _escalaMayoreoAplicada;
        /// <summary>
        /// Propiedad en memoria que almacena la escala del mayoreo que aplica en este momento.
        /// </summary>
        public DtoEscalaMayoreo? EscalaMayoreoAplicada
        {
            get => _escalaMayoreoAplicada;
            private set
            {
                if (_escalaMayoreoAplicada != value)
                {
                    _escalaMayoreoAplicada = value;
                    OnPropertyChanged(nameof(EscalaMayoreoAplicada));
                }
            }
        }

        /// <summary>
        /// Indica si la línea de venta calculó un precio de mayoreo comparando 
        /// tanto el mayoreo genérico simple como las escalas avanzadas.
        /// </summary>
        public bool EsPrecioMayoreoAplicado =>
            (EscalaMayoreoAplicada != null ||
            (PrecioMayoreo != null && PrecioMayoreo > 0 && MinimoMayoreo > 0 && Cantidad >= MinimoMayoreo))
            && (!TieneOfertaVigente || (EscalaMayoreoAplicada != null ? EscalaMayoreoAplicada.PrecioUnitario <= PrecioOferta!.Value : PrecioMayoreo!.Value <= PrecioOferta!.Value));

        /// <summary>
        /// Retorna el texto insignia formateado dinámicamente para las hojas de detalle
        /// ej: "MAYOREO (≥12)".
        /// </summary>
        public string TextoInsigniaMayoreo
        {
            // An applied tier takes precedence over the simple wholesale rule. The simple branch
            // checks only that a wholesale price exists and the quantity reaches the minimum, not
            // the offer comparison made by EsPrecioMayoreoAplicado.
            get
            {
                if (EscalaMayoreoAplicada != null)
                {
                    return $"MAYOREO (≥{EscalaMayoreoAplicada.CantidadMinima:0})";
                }
                else if (PrecioMayoreo != null && MinimoMayoreo > 0 && Cantidad >= MinimoMayoreo)
                {
                    return $"MAYOREO (≥{MinimoMayoreo:0})";
                }
                return "MAYOREO";
            }
        }

        public string ToolTipMayoreo
        {
            get
            {
                if (EscalaMayoreoAplicada != null)
                {
                    return $"Precio de mayoreo por cantidad (a partir de {EscalaMayoreoAplicada.CantidadMinima:0} {UnidadAbreviada}): {PrecioUnitarioFormato} c/u (Normal: {PrecioMenudeo:C2})";
                }
                if (PrecioMayoreo != null && MinimoMayoreo > 0 && Cantidad >= MinimoMayoreo)
                {
                    return $"Precio de mayoreo a partir de {MinimoMayoreo:0} {UnidadAbreviada}: {PrecioUnitarioFormato} c/u (Normal: {PrecioMenudeo:C2})";
                }
                return "Precio especial de mayoreo aplicado";
            }
        }


        private string? _nombrePromocion;
        /// <summary>
        /// Descripción textual de la campaña o promoción aplicada (opcional).
        /// </summary>
        public string? NombrePromocion
        {
            get => _nombrePromocion;
            set
            {
                // The three promotion display properties are derived from this name, so they are
                // notified together with it.
                if (_nombrePromocion != value)
                {
                    _nombrePromocion = value;
                    OnPropertyChanged(nameof(NombrePromocion));
                    OnPropertyChanged(nameof(TienePromocionAplicada));
                    OnPropertyChanged(nameof(MostrarDetallePromocion));
                    OnPropertyChanged(nameof(TextoPromocionDetalle));
                }
            }
        }

        private string? _promocionId;
        /// <summary>
        /// ID de la regla de promoción aplicada (opcional).
        /// </summary>
        public string? PromocionId
        {
            get => _promocionId;
            set
            {
                if (_promocionId != value)
                {
                    _promocionId = value;
                    OnPropertyChanged(nameof(PromocionId));
                }
            }
        }

        private string? _insigniaPromocion;
        /// <summary>
        /// Etiqueta visual para mostrar en el panel y tickets (ej. "3x2" o "$10 OFF").
        /// </summary>
        public string? InsigniaPromocion
        {
            get => _insigniaPromocion;
            set
            {
                if (_insigniaPromocion != value)
                {
                    _insigniaPromocion = value;
                    OnPropertyChanged(nameof(InsigniaPromocion));
                    OnPropertyChanged(nameof(TienePromocionAplicada));
                    OnPropertyChanged(nameof(MostrarDetallePromocion));
                    OnPropertyChanged(nameof(TextoPromocionDetalle));
                }
            }
        }

        private string? _nota;
        /// <summary>
        /// Texto libre opcional del renglón capturado durante el cobro (ej. "Sin cebolla", bordado personalizado).
        /// </summary>
        public string? Nota
        {
            get => _nota;
            set => SetProperty(ref _nota, value);
        }

        private string? _componentesJson;
        /// <summary>
        /// Serialización JSON de desglose de insumos/elementos en productos virtuales (ej. Combos, Paquetes, COMANDA).
        /// </summary>
        public string? ComponentesJson
        {
            get => _componentesJson;
            set => SetProperty(ref _componentesJson, value);
        }

        private string? _listaPrecioId;
        public string? ListaPrecioId
        {
            get => _listaPrecioId;
            set => SetProperty(ref _listaPrecioId, value);
        }

        private string? _tarifaNombre;
        public string? TarifaNombre
        {
            get => _tarifaNombre;
            set
            {
                // SetProperty reports whether the value actually changed, so the alias properties
                // are notified only on a real change.
                if (SetProperty(ref _tarifaNombre, value))
                {
                    OnPropertyChanged(nameof(ListaPrecioNombre));
                    OnPropertyChanged(nameof(EsListaPersonalizada));
                    OnPropertyChanged(nameof(EsTarifaPersonalizada));
                }
            }
        }

        /// <summary>
        /// Alias compartido para la tarifa especial del item.
        /// Comparte el mismo valor de TarifaNombre para compatibilidad total.
        /// </summary>
        public string? ListaPrecioNombre => TarifaNombre;
        public bool EsListaPersonalizada => !string.IsNullOrWhiteSpace(TarifaNombre);
        public bool EsTarifaPersonalizada => EsListaPersonalizada;

        /// <summary>
        /// Retorna un texto legible describiendo el tipo de precio calculado para este renglón.
        /// </summary>
        private string? _tipoPrecioTexto;
        public string TipoPrecioTexto
        {
            // Explicit text overrides the computed description; setting null returns to the
            // description of TipoPrecioCalculado.
            get => _tipoPrecioTexto ?? TipoPrecioCalculado.ObtenerDescripcion();
            set => SetProperty(ref _tipoPrecioTexto, value);
        }

        public TipoPrecioVenta TipoPrecioCalculado
        {
            get
            {
                // When explicit text is present, the type is parsed back from it with Lista as the
                // fallback, so manual text fixes the reported type regardless of the prices.
                if (!string.IsNullOrWhiteSpace(_tipoPrecioTexto))
                    return _tipoPrecioTexto.ParsearDesdeDescripcion(TipoPrecioVenta.Lista);

                // Checks run in precedence order: wholesale, then offer, then promotion, then
                // list. Wholesale and offer count only if they actually bring the unit price below
                // retail; for example, retail 20 with unit 18 and wholesale applied gives Mayoreo.
                if (EsPrecioMayoreoAplicado && PrecioMenudeo > PrecioUnitario)
                    return TipoPrecioVenta.Mayoreo;

                if (EsPrecioOfertaAplicado && PrecioMenudeo > PrecioUnitario)
                    return TipoPrecioVenta.Oferta;

                if (TienePromocionAplicada)
                    return TipoPrecioVenta.Promocion;

                return TipoPrecioVenta.Lista;
            }
        }

        public bool TieneNota => !string.IsNullOrWhiteSpace(Nota);
        /// <summary>
        /// Any positive discount is enough for this to be true, even when no promotion name or
        /// badge is set.
        /// </summary>
        public bool TienePromocionAplicada =>
            !string.IsNullOrWhiteSpace(InsigniaPromocion) ||
            !string.IsNullOrWhiteSpace(NombrePromocion) ||
            Descuento > 0;

        /// <summary>
        /// Wholesale or offer also show the detail line, but only when they lower the price below
        /// retail, matching the tests used in TipoPrecioCalculado.
        /// </summary>
        public bool MostrarDetallePromocion => TienePromocionAplicada || (EsPrecioOfertaAplicado && PrecioMenudeo > PrecioUnitario) || (EsPrecioMayoreoAplicado && PrecioMenudeo > PrecioUnitario);

        /// <summary>
        /// Genera un texto descriptivo detallado del motivo del descuento en el ticket.
        /// Ej: "  * Promo: 2x1" o "  * Promo: $10 OFF"
        /// </summary>
        public string TextoPromocionDetalle
        {
            // The first matching case wins, in this order: promotion name, badge, note, wholesale,
            // offer, bare discount. A line with a note therefore never shows its wholesale or
            // offer savings text.
            get
            {
                if (!string.IsNullOrWhiteSpace(NombrePromocion))
                {
                    if (Descuento > 0)
                        return $"  * Promo: {NombrePromocion} (-{Descuento:C2})";
                    return $"  * Promo: {NombrePromocion}";
                }

                if (!string.IsNullOrWhiteSpace(InsigniaPromocion))
                {
                    if (Descuento > 0)
                        return $"  * Promo: {InsigniaPromocion} (-{Descuento:C2})";
                    return $"  * Promo: {InsigniaPromocion}";
                }

                if (!string.IsNullOrWhiteSpace(Nota))
                {
                    return $"  * {Nota}";
                }

                if (EsPrecioMayoreoAplicado && PrecioMenudeo > PrecioUnitario)
                {
                    // Savings apply to the whole line. For example, retail 25, unit price 22 and
                    // quantity 6 give (25 − 22) × 6 = 18.00.
                    decimal diferencia = Math.Round((PrecioMenudeo - PrecioUnitario) * Cantidad, 2);
                    if (EscalaMayoreoAplicada != null)
                    {
                        return $"  * Mayoreo (≥{EscalaMayoreoAplicada.CantidadMinima} {UnidadAbreviada}): {PrecioUnitario:C2} (Reg. {PrecioMenudeo:C2}, Ahorro: -{diferencia:C2})";
                    }
                    return $"  * Mayoreo: {PrecioUnitario:C2} (Reg. {PrecioMenudeo:C2}, Ahorro: -{diferencia:C2})";
                }

                if (EsPrecioOfertaAplicado && PrecioMenudeo > PrecioUnitario)
                {
                    decimal diferenciaOferta = Math.Round((PrecioMenudeo - PrecioUnitario) * Cantidad, 2);
                    return $"  * Oferta: {PrecioUnitario:C2} (Reg. {PrecioMenudeo:C2}, Ahorro: -{diferenciaOferta:C2})";
                }

                if (Descuento > 0)
                {
                    return $"  * Ahorro aplicado: -{Descuento:C2}";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Reevalúa los precios de la línea, incluido el mayoreo simple y por escalas.
        /// </summary>
        public void EvaluarEscalaMayoreo()
        {
            EvaluarPrecios();
        }

        /// <summary>
        /// Resuelve el precio unitario aplicable en este instante a partir del precio de lista,
        /// la oferta vigente, el mayoreo simple, las escalas de mayoreo y la lista asignada.
        /// </summary>
        public void EvaluarPrecios()
        {
            // Picks the base price passed to the resolver.
            var precioListaBase = PrecioListaSucursal > 0 ? PrecioListaSucursal : PrecioMenudeo;
            // The offer is passed only while it is current, so an expired or not-yet-started offer
            // cannot win. Choosing among all the prices is left to the resolver.
            var resultado = ManejadorPrecedenciaPrecios.Resolver(
                precioListaBase,
                TieneOfertaVigente ? PrecioOferta : null,
                Cantidad,
                _escalasMayoreo,
                PrecioMayoreo,
                MinimoMayoreo,
                PrecioListaAsignada);

            decimal? mejorPrecio = resultado.PrecioUnitario;

            // The tier is stored before the price so that badges and tooltips notified below read
            // a consistent pair.
            EscalaMayoreoAplicada = resultado.EscalaAplicada;
            // The line adopts the assigned list's id and name only when that list supplied the
            // price and has an id.
            if (resultado.EsListaAsignada && !string.IsNullOrWhiteSpace(ListaAsignadaId))
            {
                ListaPrecioId = ListaAsignadaId;
                TarifaNombre = ListaAsignadaNombre;
            }

            // A null or non-positive result leaves the current price unchanged. The backing field
            // is written directly so that the setter's side effects, retail seeding and discount
            // clamping, do not run here.
            if (mejorPrecio > 0 && _precioUnitario != mejorPrecio)
            {
                _precioUnitario = mejorPrecio.Value;
                OnPropertyChanged(nameof(PrecioUnitario));
                OnPropertyChanged(nameof(PrecioUnitarioFormato));
            }

            // These events are raised on every evaluation, even when nothing changed, because
            // offer dates and quantity can change their results without changing the unit price.
            OnPropertyChanged(nameof(EsPrecioOfertaAplicado));
            OnPropertyChanged(nameof(EsPrecioMayoreoAplicado));
            OnPropertyChanged(nameof(TextoInsigniaMayoreo));
            OnPropertyChanged(nameof(ToolTipMayoreo));
            OnPropertyChanged(nameof(ToolTipOferta));
            OnPropertyChanged(nameof(TextoPromocionDetalle));
            OnPropertyChanged(nameof(Importe));
            OnPropertyChanged(nameof(ImporteFormato));
            OnPropertyChanged(nameof(QuedaBajoCosto));
            OnPropertyChanged(nameof(ImporteNetoEfectivoPorPieza));
        }

        /// <summary>
        /// For example, Importe 45 over quantity 3 gives 15 per piece, so a cost of 16 makes this
        /// true.
        /// </summary>
        public bool QuedaBajoCosto => CostoUnitario > 0 && ImporteNetoEfectivoPorPieza < CostoUnitario;

        public decimal ImporteNetoEfectivoPorPieza
        {
            get
            {
                // Guards the division below; a zero or negative quantity reports 0 rather than
                // throwing.
                if (Cantidad <= 0) return 0m;
                return Math.Round(Importe / Cantidad, 2, MidpointRounding.AwayFromZero);
            }
        }

        private decimal _descuento;
        public decimal Descuento
        {
            get => _descuento;
            set
            {
                // The value is clamped to the rounded gross line: negatives become 0 and anything
                // above the gross is capped at it. For example, 2 × 9.99 gives a gross of 19.98,
                // so setting 25 stores 19.98. When the gross is zero or less, no upper cap
                // applies.
                decimal subBrutoLinea = Math.Round(Cantidad * PrecioUnitario, 2, MidpointRounding.AwayFromZero);
                decimal nuevoDescuento = value < 0 ? 0 : (subBrutoLinea > 0 && value > subBrutoLinea ? subBrutoLinea : value);

                if (_descuento != nuevoDescuento)
                {
                    _descuento = nuevoDescuento;
                    OnPropertyChanged(nameof(Descuento));
                    OnPropertyChanged(nameof(Importe));
                    OnPropertyChanged(nameof(ImporteFormato));
                    OnPropertyChanged(nameof(TienePromocionAplicada));
                    OnPropertyChanged(nameof(MostrarDetallePromocion));
                    OnPropertyChanged(nameof(TextoPromocionDetalle));
                }
            }
        }

        /// <summary>
        /// Only lowers the discount, never raises it. It goes through the Descuento setter so the
        /// same events fire as for a manual change.
        /// </summary>
        private void ReajustarDescuentoAlImporte()
        {
            decimal subBrutoLinea = Math.Round(Cantidad * PrecioUnitario, 2, MidpointRounding.AwayFromZero);
            // A non-positive gross allows no discount, so any positive discount falls to zero.
            decimal descuentoMaximo = subBrutoLinea > 0 ? subBrutoLinea : 0m;

            if (_descuento > descuentoMaximo)
            {
                Descuento = descuentoMaximo;
            }
        }

        private bool _esGranel;
        public bool EsGranel
        {
            get => _esGranel;
            set
            {
                if (_esGranel != value) { _esGranel = value; OnPropertyChanged(nameof(EsGranel)); OnPropertyChanged(nameof(CantidadFormato)); }
            }
        }

        public bool EsServicio { get; set; }
        /// <summary>
        /// Identified purely by the "SRV-" id prefix, ignoring case, and independent of the
        /// EsServicio flag.
        /// </summary>
        public bool EsServicioElectronico => ProductoId?.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase) == true;
        public bool EsComun { get; set; }
        public int PoliticaStock { get; set; }

        /// <summary>
        /// Because stock defaults to -1, a non-service line is flagged until real stock is
        /// assigned. With stock 5, a quantity of 6 is flagged and StockRestante is -1.
        /// </summary>
        public bool EsStockNegativo => !EsServicio && (StockDisponible <= 0 || Cantidad > StockDisponible);
        public decimal StockRestante => StockDisponible - Cantidad;


        private string _unidad = string.Empty;
        public string Unidad
        {
            get => _unidad;
            set
            {
                if (_unidad != value) { _unidad = value; OnPropertyChanged(nameof(Unidad)); OnPropertyChanged(nameof(CantidadFormato)); }
            }
        }

        /// <summary>
        /// Indica si el producto es un envase retornable (vasos retornables, botellas de refresco, cerveza retornable).
        /// </summary>
        public bool EsRetornable { get => _esRetornable; set => SetProperty(ref _esRetornable, value); }
        /// <summary>
        /// Values above 1 make the quantity display show packs with sub-units in parentheses.
        /// </summary>
        public decimal FactorEmpaque { get; set; } = 1m;
        public bool Activo { get; set; } = true;
        public decimal StockDisponible { get; set; } = -1;

        // === Envases retornables (vasos, botellas) ===
        private bool _esRetornable;

        private string? _envaseProductoId;
        /// <summary>
        /// Id del producto que representa el envase físico que se entrega en garantía
        /// (ej.: "BEB-BTL33CC"). Vacío cuando el producto no es retornable.
        /// </summary>
        public string? EnvaseProductoId { get => _envaseProductoId; set => SetProperty(ref _envaseProductoId, value); }

        private string? _envaseNombre;
        /// <summary>
        /// Nombre del envase tal como se imprimirá en ticket: "Vaso de vidrio",
        /// "Botella 33 cc", "Botella de vidrio 1L".
        /// Vacío cuando el producto no es retornable.
        /// </summary>
        public string? EnvaseNombre { get => _envaseNombre; set => SetProperty(ref _envaseNombre, value); }

        private decimal? _precioEnvaseGarantia;
        /// <summary>
        /// Precio unitario que el cliente paga como garantía por llevarse el
        /// producto retornable (depósito entregado). Es opcional.
        /// </summary>
        public decimal? PrecioEnvaseGarantia { get => _precioEnvaseGarantia; set => SetProperty(ref _precioEnvaseGarantia, value); }

        private bool _tieneEnvaseEntregado;
        /// <summary>
        /// <c>true</c> cuando el cliente se lleva el envase físico y se le cobra garantía.
        /// </summary>
        public bool TieneEnvaseEntregado { get => _tieneEnvaseEntregado; set => SetProperty(ref _tieneEnvaseEntregado, value); }

        private bool _esDepositoGarantia;
        /// <summary>
        /// <c>true</c> en la línea que representa el depósito de garantía del envase.
        /// </summary>
        public bool EsDepositoGarantia { get => _esDepositoGarantia; set => SetProperty(ref _esDepositoGarantia, value); }

        private bool _esEnvase;
        /// <summary>
        /// <c>true</c> cuando esta línea representa al propio envase retornable
        /// (no al contenido).
        /// </summary>
        public bool EsEnvase { get => _esEnvase; set => SetProperty(ref _esEnvase, value); }

        private string? _productoRetornableOrigenId;
        /// <summary>
        /// Id del producto principal cuya venta generó esta línea de garantía.
        /// Vacío en las líneas que no son de garantía.
        /// </summary>
        public string? ProductoRetornableOrigenId { get => _productoRetornableOrigenId; set => SetProperty(ref _productoRetornableOrigenId, value); }

        /// <summary>
        /// Importe total de la línea, garantizando que no derrape hacia valores negativos.
        /// </summary>
        public decimal Importe => Math.Max(0m, Math.Round(Cantidad * PrecioUnitario - Descuento, 2, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Formatting is fixed to the es-MX culture, independent of the current thread culture.
        /// </summary>
        public string PrecioUnitarioFormato => PrecioUnitario.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string ImporteFormato => Importe.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        public string CantidadFormato
        {
            get
            {
                // For example, factor 12, quantity 30, not bulk and unit "pza" display as "2.5 (30
                // pza)". Bulk items show three decimals instead.
                if (FactorEmpaque > 1m)
                {
                    string subUnidadFormateada = EsGranel ? $"{Cantidad:0.000} {Unidad}" : $"{Cantidad:0} {Unidad}";
                    return $"{Cantidad / FactorEmpaque:0.###} ({subUnidadFormateada})";
                }
                return EsGranel ? $"{Cantidad:0.000} {Unidad}" : $"{Cantidad:0} {Unidad}";
            }
        }

        public string CantidadNumeroFormato
        {
            get
            {
                if (FactorEmpaque > 1m)
                    return $"{Cantidad / FactorEmpaque:0.###}";
                return EsGranel ? $"{Cantidad:0.000}" : $"{Cantidad:0}";
            }
        }

        public string UnidadAbreviada
        {
            get
            {
                // Matching uses the trimmed, lowercased unit, but the fallback keeps the original
                // text. A blank unit becomes "pz"; otherwise the first three characters are used,
                // so "galón" becomes "gal".
                var u = Unidad?.Trim().ToLowerInvariant();
                return u switch
                {
                    "pieza" or "pza" => "pz",
                    "kilo" or "kilogramo" or "kg" => "kg",
                    "litro" or "lt" => "L",
                    "metro" or "mtr" => "m",
                    "cja" or "caja" => "caj",
                    "pqt" or "paquete" => "paq",
                    "bola" => "bola",
                    "vaso" => "vaso",
                    "porc" or "porcion" or "porción" => "porc",
                    _ => string.IsNullOrWhiteSpace(Unidad) ? "pz" : (Unidad.Length > 3 ? Unidad.Substring(0, 3) : Unidad)
                };
            }
        }

        public DtoItemTicket Clonar()
        {
            // MemberwiseClone is shallow, so the copy shares the EscalasMayoreo list and tier
            // instance with the original.
            var clon = (DtoItemTicket)MemberwiseClone();
            clon.PropertyChanged = null;
            return clon;
        }

        /// <summary>
        /// Raised synchronously on the calling thread; nothing happens if there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false without raising an event when the default comparer finds the values equal.
        /// Callers such as TarifaNombre use the result to chain extra notifications.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            if (!string.IsNullOrEmpty(propertyName))
                OnPropertyChanged(propertyName);

            return true;
        }
    }
}
