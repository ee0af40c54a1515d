/*
 * Holds a promotion's definition and rules and turns them into display text and validity answers.
 * Display properties such as ResumenBeneficio, DescripcionAlcance and PeriodoVigenciaFormato read
 * the same fields that EstadoPromocion and EstaVigente evaluate. Both date checks convert UTC
 * dates to local time and treat a default date as no bound. They also stretch an end date at
 * exactly midnight to the last tick of that day. EstaVigente adds weekday and branch filters that
 * EstadoPromocion does not apply.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class Promocion
{
    public string PromocionId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public TipoPromocion TipoPromocion { get; set; } = TipoPromocion.NxM;

    // Vigencia Temporal
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Comma-separated list of weekday numbers; EstaVigente tests it with a substring match, and a
    /// blank value disables the weekday filter.
    /// </summary>
    public string DiasSemana { get; set; } = "1,2,3,4,5,6,7"; // 1=Lunes, 7=Domingo
    /// <summary>
    /// Here it is only appended to ResumenBeneficio; zero or a negative value adds nothing.
    /// </summary>
    public int LimiteUsosPorTicket { get; set; } // 0 = Ilimitado

    // Sucursales Específicas
    public List<string> SucursalesIds { get; set; } = new();

    public int Prioridad { get; set; } = 1; // Jerarquía (0 = Máxima prioridad)
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }

    // ACUMULABILIDAD (No Acumulable)
    public bool AcumulableMayoreo { get; set; } = false;
    public bool AcumulableOferta { get; set; } = false;
    public bool AcumulableListaAsignada { get; set; } = false;
    public bool PermitirBajoCosto { get; set; } = false;

    /// <summary>
    /// Inverted view over the same value as AcumulableMayoreo; setting this to true stores false in
    /// AcumulableMayoreo.
    /// </summary>
    public bool NoAcumulableMayoreo
    {
        get => !AcumulableMayoreo;
        set => AcumulableMayoreo = !value;
    }

    // Reglas de Validación y Operación
    public List<ReglaPromocion> Reglas { get; set; } = new();

    // Propiedades de enrutamiento para el Frontend de Control
    public int TotalUsosHistoricos { get; set; }
    /// <summary>
    /// Examples: 0 gives "0 ventas", 1 gives "1 venta registrada", and 1500 gives "1,500 ventas",
    /// using the current culture's group separator.
    /// </summary>
    public string ResumenUsosKardex => TotalUsosHistoricos > 0
        ? (TotalUsosHistoricos == 1 ? "1 venta registrada" : $"{TotalUsosHistoricos:N0} ventas")
        : "0 ventas";

    /// <summary>
    /// A null or empty list reads as every branch, which matches EstaVigente skipping the branch
    /// filter when the list is empty.
    /// </summary>
    public string DescripcionAlcance => SucursalesIds != null && SucursalesIds.Count > 0
        ? (SucursalesIds.Count == 1 ? "1 sucursal" : $"{SucursalesIds.Count} sucursales")
        : "Todas las sucursales";

    public string DescripcionTipoPromocion => TipoPromocion switch
    {
        TipoPromocion.NxM => "NxM (ej. 2x1)",
        TipoPromocion.DescuentoFijo => "Descuento en Dinero ($)",
        TipoPromocion.PrecioFijo => "Precio Especial Fijo ($)",
        TipoPromocion.PorLote => "Precio por Lote",
        TipoPromocion.PorcentajeSegundo => "2da Pieza con Dcto",
        TipoPromocion.PorcentajeCategoriaMarca => "Descuento en Cat/Marca",
        TipoPromocion.Combo => "Combo Multi-Artículo",
        TipoPromocion.MixAndMatch => "Mix & Match (Surtido)",
        TipoPromocion.EscalonadaPorVolumen => "Mayoreo por Volumen",
        TipoPromocion.MontoMinimoTicket => "Monto Mínimo Carrito",
        TipoPromocion.ProductoGancho => "Producto Gancho (Compra A, descuento en B)",
        _ => TipoPromocion.ToString()
    };

    /// <summary>
    /// Built from the first rule only; other rules appear only as an article count. Example: NxM
    /// with CantidadDisparador 2 and CantidadBeneficio 1 gives "Lleva 2 y paga solo 1". A null
    /// ValorDescuento prints as zero, and C2 uses the current culture's currency format.
    /// </summary>
    public string ResumenBeneficio
    {
        get
        {
            if (Reglas == null || Reglas.Count == 0) return DescripcionTipoPromocion;
            var r = Reglas[0];
            string baseStr = TipoPromocion switch
            {
                TipoPromocion.NxM => $"Lleva {r.CantidadDisparador:0} y paga solo {r.CantidadBeneficio:0}",
                TipoPromocion.DescuentoFijo => r.CantidadDisparador <= 1 ? $"-{r.ValorDescuento.GetValueOrDefault():C2} de descuento por pieza{(Reglas.Count > 1 ? $" ({Reglas.Count} art.)" : "")}" : $"-{r.ValorDescuento.GetValueOrDefault():C2} por pieza (Mín. {r.CantidadDisparador:0} pzas{(Reglas.Count > 1 ? $" · {Reglas.Count} art." : "")})",
                TipoPromocion.PrecioFijo => r.CantidadDisparador <= 1 ? $"Precio especial {r.ValorDescuento.GetValueOrDefault():C2} por pieza{(Reglas.Count > 1 ? $" ({Reglas.Count} art.)" : "")}" : $"Precio especial {r.ValorDescuento.GetValueOrDefault():C2} c/u (Mín. {r.CantidadDisparador:0} pzas{(Reglas.Count > 1 ? $" · {Reglas.Count} art." : "")})",
                TipoPromocion.PorLote => $"{r.CantidadDisparador:0} piezas por {r.ValorDescuento.GetValueOrDefault():C2}",
                TipoPromocion.PorcentajeSegundo => $"2da pieza con {r.ValorDescuento.GetValueOrDefault():0.##}% de dcto",
                TipoPromocion.PorcentajeCategoriaMarca => $"{r.ValorDescuento.GetValueOrDefault():0.##}% de descuento directo",
                TipoPromocion.Combo => $"Combo ({Reglas.Count} art.) por {r.ValorDescuento.GetValueOrDefault():C2}",
                TipoPromocion.MixAndMatch => $"{r.CantidadDisparador:0} piezas por {r.ValorDescuento.GetValueOrDefault():C2}",
                TipoPromocion.ProductoGancho => (Reglas.Count < 2) ? "Producto Gancho con beneficio condicionado" : $"Compra {r.CantidadDisparador:0} gancho y lleva 2do producto con beneficio",
                _ => DescripcionTipoPromocion
            };
            if (LimiteUsosPorTicket > 0) baseStr += $" (Máx. {LimiteUsosPorTicket} por ticket)";
            return baseStr;
        }
    }

    public bool TieneDescripcion => !string.IsNullOrWhiteSpace(Descripcion);
    
    /// <summary>
    /// UTC dates are shown in local time; others are shown as stored.
    /// </summary>
    public string PeriodoVigenciaFormato => 
        $"{(FechaInicio.Kind == DateTimeKind.Utc ? FechaInicio.ToLocalTime() : FechaInicio):dd/MM/yyyy} - {(FechaFin.Kind == DateTimeKind.Utc ? FechaFin.ToLocalTime() : FechaFin):dd/MM/yyyy}";

    /// <summary>
    /// Checks run in this order, so an inactive promotion is Inactiva even if expired, and an
    /// expired one is Vencida before its start date is examined.
    /// </summary>
    public EstadoPromocion EstadoPromocion
    {
        get
        {
            if (!Activo) return EstadoPromocion.Inactiva;

            var ahora = DateTime.Now;
            
            if (FechaFin != default)
            {
                var fFin = FechaFin.Kind == DateTimeKind.Utc ? FechaFin.ToLocalTime() : FechaFin;
                // An end at exactly midnight counts through that whole day, so FechaFin 31/12
                // 00:00 is compared as 31/12 23:59:59.9999999.
                var finEvaluado = fFin.TimeOfDay == TimeSpan.Zero ? fFin.Date.AddDays(1).AddTicks(-1) : fFin;
                if (ahora > finEvaluado) return EstadoPromocion.Vencida;
            }
            
            if (FechaInicio != default)
            {
                var fIni = FechaInicio.Kind == DateTimeKind.Utc ? FechaInicio.ToLocalTime() : FechaInicio;
                if (ahora < fIni) return EstadoPromocion.Programada;
            }

            return EstadoPromocion.Vigente;
        }
    }

    public string EstadoOperativo => EstadoPromocion.ObtenerDescripcion();

    /// <summary>
    /// Uses local now and passes no branch, so only the active flag, the dates and the weekdays
    /// decide.
    /// </summary>
    public bool EstaVigenteAhora => EstaVigente(DateTime.Now);

    public bool EstaVigente(DateTime fechaHora, string? sucursalId = null)
    {
        if (!Activo) return false;
        // Converting UTC input to local keeps it comparable with the locally converted start and
        // end dates.
        var ahora = fechaHora.Kind == DateTimeKind.Utc ? fechaHora.ToLocalTime() : fechaHora;

        // 1. Dates and Hours Validations
        var fInicio = FechaInicio.Kind == DateTimeKind.Utc ? FechaInicio.ToLocalTime() : FechaInicio;
        if (fInicio != default && ahora < fInicio) return false;

        if (FechaFin != default)
        {
            var fFin = FechaFin.Kind == DateTimeKind.Utc ? FechaFin.ToLocalTime() : FechaFin;
            var finEvaluado = fFin.TimeOfDay == TimeSpan.Zero ? fFin.Date.AddDays(1).AddTicks(-1) : fFin;
            if (ahora > finEvaluado) return false;
        }

        // 2. Active Days of Week (1=Monday, ..., 7=Sunday)
        int diaActual = (int)ahora.DayOfWeek == 0 ? 7 : (int)ahora.DayOfWeek;
        // DayOfWeek numbers Sunday as 0, so it is remapped to 7 to fit the Monday-to-Sunday 1 to 7
        // list; for example, Sunday gives 7, which is found in the default "1,2,3,4,5,6,7".
        if (!string.IsNullOrWhiteSpace(DiasSemana) && !DiasSemana.Contains(diaActual.ToString()))
        {
            return false;
        }

        // 3. Sucursal Mapping Filter (if provided)
        if (SucursalesIds.Count > 0 && !string.IsNullOrEmpty(sucursalId))
        {
            // Reached only when the promotion lists branches and a branch id was passed; with no
            // id, any branch is accepted.
            if (!SucursalesIds.Contains(sucursalId)) return false;
        }

        return true;
    }
}
