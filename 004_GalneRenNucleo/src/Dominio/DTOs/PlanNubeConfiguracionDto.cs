using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Plan limits for one subscription; -1 in a count or day field means unlimited, and the defaults
/// match the starter tier except MesesRetencionCloud (12 here, 6 in the preset) and
/// IntervaloSincronizacionSegundos (60 here, 120 in the preset).
/// </summary>
public record PlanNubeConfiguracionDto
{
    public string IdPlan { get; init; } = "starter";
    public string Nombre { get; init; } = "GalneRen Cloud Básico";
    public string Descripcion { get; init; } = string.Empty;

    // 1. Retención de Historial (en días)
    public int DiasHistorialInicial { get; init; } = 30;
    /// <summary>
    /// When this is 0 or less, CalcularFechaCorteHistorialUtc falls back to DiasHistorialInicial,
    /// so a sales value of 0 does not by itself mean "no history".
    /// </summary>
    public int DiasHistorialVentas { get; init; } = 30;
    public int DiasHistorialCortes { get; init; } = 30;
    public int DiasHistorialCompras { get; init; } = 0; // 0 = Sin compras
    public int MesesRetencionCloud { get; init; } = 12;

    // 2. Límite de Registros (-1 = Ilimitado)
    public int MaxProductosCatalogo { get; init; } = 500;
    public int MaxClientes { get; init; } = 100;
    public int TopeTicketsPorMes { get; init; } = 2000;

    // 3. Restricción de Sucursales y Cajas (-1 = Ilimitado)
    public int MaxSucursales { get; init; } = 1;
    public int MaxCajasPorSucursal { get; init; } = 2;

    // 4. Intervalos de Sincronización y Escalabilidad
    public int IntervaloSincronizacionSegundos { get; init; } = 60;

    // Permisos de Módulos Transaccionales y Kardex
    public bool PermiteModuloCompras { get; init; } = false;
    public bool SincronizaKardexDetallado { get; init; } = false;
    /// <summary>
    /// The "*" entry grants every module except "compras", which still depends on
    /// PermiteModuloCompras.
    /// </summary>
    public List<string> ModulosPermitidos { get; init; } = new() { "*" };

    // Metadatos y modularidad para configuraciones a la medida
    public Dictionary<string, string> Metadatos { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Valida de forma segura si un módulo está autorizado en el plan actual,
    /// aplicando restricciones de seguridad explícitas para Compras y comodines globales.
    /// </summary>
    public bool EsModuloPermitido(string modulo)
    {
        // Null, empty or blank module names are always denied, even under "*".
        if (string.IsNullOrWhiteSpace(modulo)) return false;
        var modNormalizado = modulo.Trim().ToLowerInvariant();

        // Validación crítica: Bloqueo absoluto del Módulo Compras si el plan no incluye el accesorio Enterprise/VIP
        if (modNormalizado == "compras" && !this.PermiteModuloCompras)
        {
            // This check runs before the empty-list and "*" checks, so "compras" is denied without
            // PermiteModuloCompras whatever ModulosPermitidos holds.
            return false;
        }

        // Si el plan no establece restricciones explícitas en la lista, hereda acceso total por defecto (Ilimitado VIP)
        if (this.ModulosPermitidos == null || this.ModulosPermitidos.Count == 0)
        {
            // A null or empty list grants every module other than a blocked "compras".
            return true;
        }

        // Comodín global de acceso total (Enterprise / Cadenas)
        if (this.ModulosPermitidos.Contains("*"))
        {
            // List.Contains is ordinal here, so only an exact "*" entry counts as the wildcard.
            return true;
        }

        // The comparison ignores case, but entries are not trimmed, so an entry like " ventas"
        // never matches.
        return this.ModulosPermitidos.Any(m => string.Equals(m, modNormalizado, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Calcula la cuota de almacenamiento según el recurso solicitado.
    /// Retorna -1 si el recurso es ilimitado.
    /// </summary>
    public int ObtenerLimiteRegistros(string modulo)
    {
        // A null module name becomes empty and falls to the unlimited branch, as does any unknown
        // name such as "sucursales".
        var mod = modulo?.Trim().ToLowerInvariant() ?? string.Empty;
        return mod switch
        {
            "catalogo" or "productos" => this.MaxProductosCatalogo,
            "clientes" => this.MaxClientes,
            "ventas" or "tickets" => this.TopeTicketsPorMes,
            _ => -1,
        };
    }

    /// <summary>
    /// Calcula los límites de retención dinámicos exactos en base a los días de historial del plan.
    /// </summary>
    public DateTime? CalcularFechaCorteHistorialUtc(DateTime? fechaReferenciaUtc = null)
    {
        // Example: Ventas=0 and Inicial=45 gives 45 days; Ventas=-1 is not greater than 0, so
        // Inicial decides, and Ventas=-1 with Inicial=30 gives 30 days, not unlimited.
        var diasMaximosVentas = this.DiasHistorialVentas > 0 ? this.DiasHistorialVentas : this.DiasHistorialInicial;
        if (diasMaximosVentas < 0) return null; // Ilimitado
        var baseUtc = fechaReferenciaUtc ?? DateTime.UtcNow;
        // Zero days puts the cutoff at the reference time itself, keeping no earlier history.
        if (diasMaximosVentas == 0) return baseUtc;
        // Example: a reference of 2024-03-31 00:00 UTC with 30 days gives 2024-03-01 00:00 UTC.
        return baseUtc.AddDays(-diasMaximosVentas);
    }

    /// <summary>
    /// Calcula la fecha de corte en UTC para retención de Cortes de Caja locales.
    /// </summary>
    public DateTime? CalcularFechaCorteCortesUtc(DateTime? fechaReferenciaUtc = null)
    {
        // A negative value returns null (no cutoff) before the reference time is read.
        if (this.DiasHistorialCortes < 0) return null; // Ilimitado
        var baseUtc = fechaReferenciaUtc ?? DateTime.UtcNow;

        // Zero days places the cutoff exactly at the reference time.
        if (this.DiasHistorialCortes == 0) return baseUtc;
        return baseUtc.AddDays(-this.DiasHistorialCortes);
    }

    /// <summary>
    /// Calcula la fecha de corte en UTC para retención de tickets de compra proveedores.
    /// </summary>
    public DateTime? CalcularFechaCorteComprasUtc(DateTime? fechaReferenciaUtc = null)
    {
        // This branch returns the current UTC time and ignores fechaReferenciaUtc, so a caller
        // passing a fixed reference gets a different base here than in the other cutoff methods.
        if (!this.PermiteModuloCompras || this.DiasHistorialCompras == 0) return DateTime.UtcNow;
        // This runs after the permission check, so -1 means unlimited only when
        // PermiteModuloCompras is true.
        if (this.DiasHistorialCompras < 0) return null; // Ilimitado
        var baseUtc = fechaReferenciaUtc ?? DateTime.UtcNow;
        return baseUtc.AddDays(-this.DiasHistorialCompras);
    }

    // =========================================================================
    // GENERADORES DE PRESETS SCALABLES DE PLANES OPERATIVOS SaaS
    // =========================================================================

    public static PlanNubeConfiguracionDto CrearPresetStarter() => new()
    {
        IdPlan = "starter",
        Nombre = "GalneRen Cloud Starter",
        Descripcion = "Ideal para micro-negocios y pequeños comercios con una sucursal.",
        DiasHistorialInicial = 30,
        DiasHistorialVentas = 30,
        DiasHistorialCortes = 30,
        DiasHistorialCompras = 0,
        MesesRetencionCloud = 6,
        MaxProductosCatalogo = 500,
        MaxClientes = 100,
        MaxSucursales = 1,
        MaxCajasPorSucursal = 2,
        IntervaloSincronizacionSegundos = 120,
        TopeTicketsPorMes = 2000,
        PermiteModuloCompras = false,
        SincronizaKardexDetallado = false,
        ModulosPermitidos = new() { "ventas", "cortes", "inventario", "catalogo" }
    };

    /// <summary>
    /// Only this tier and the two above it allow purchases; its 90-day purchase history is shorter
    /// than its 180-day sales history.
    /// </summary>
    public static PlanNubeConfiguracionDto CrearPresetPyme() => new()
    {
        IdPlan = "pyme",
        Nombre = "GalneRen Cloud Negocio Pyme",
        Descripcion = "Para empresas medianas con hasta 3 sucursales que requieren reportería completa y compras.",
        DiasHistorialInicial = 180,
        DiasHistorialVentas = 180,
        DiasHistorialCortes = 180,
        DiasHistorialCompras = 90,
        MesesRetencionCloud = 24,
        MaxProductosCatalogo = 5000,
        MaxClientes = 2000,
        MaxSucursales = 3,
        MaxCajasPorSucursal = 5,
        IntervaloSincronizacionSegundos = 60,
        TopeTicketsPorMes = 15000,
        PermiteModuloCompras = true,
        SincronizaKardexDetallado = false,
        ModulosPermitidos = new() { "ventas", "cortes", "inventario", "compras", "clientes", "catalogo" }
    };

    /// <summary>
    /// The sales and cut history here is unlimited, but branches, registers and cloud months are
    /// still capped.
    /// </summary>
    public static PlanNubeConfiguracionDto CrearPresetEnterprise() => new()
    {
        IdPlan = "enterprise",
        Nombre = "GalneRen Cloud Corporativo Enterprise",
        Descripcion = "Diseñado para franquicias y cadenas multi-sucursal con alta concurrencia y reportería total.",
        DiasHistorialInicial = -1,
        DiasHistorialVentas = -1,
        DiasHistorialCortes = -1,
        DiasHistorialCompras = -1,
        MesesRetencionCloud = 60,
        MaxProductosCatalogo = -1,
        MaxClientes = -1,
        MaxSucursales = 20,
        MaxCajasPorSucursal = 15,
        IntervaloSincronizacionSegundos = 30,
        TopeTicketsPorMes = -1,
        PermiteModuloCompras = true,
        SincronizaKardexDetallado = true,
        ModulosPermitidos = new() { "*" }
    };

    /// <summary>
    /// Every limit here is -1, including MesesRetencionCloud and branch and register counts.
    /// </summary>
    public static PlanNubeConfiguracionDto CrearPresetIlimitado() => new()
    {
        IdPlan = "ilimitado",
        Nombre = "GalneRen Cloud Ilimitado VIP",
        Descripcion = "Capacidad total sin límites de almacenamiento, compras, clientes ni sucursales.",
        DiasHistorialInicial = -1,
        DiasHistorialVentas = -1,
        DiasHistorialCortes = -1,
        DiasHistorialCompras = -1,
        MesesRetencionCloud = -1,
        MaxProductosCatalogo = -1,
        MaxClientes = -1,
        MaxSucursales = -1,
        MaxCajasPorSucursal = -1,
        IntervaloSincronizacionSegundos = 15,
        TopeTicketsPorMes = -1,
        PermiteModuloCompras = true,
        SincronizaKardexDetallado = true,
        ModulosPermitidos = new() { "*" }
    };

    /// <summary>
    /// Sintetiza configuraciones escalables a la medida definidas manualmente por administración interna.
    /// </summary>
    public static PlanNubeConfiguracionDto CrearPersonalizado(
        string idPlan,
        string nombre,
        int diasHistorialVentas,
        int mesesRetencionCloud,
        int maxProductosCatalogo = -1,
        int maxClientes = -1,
        bool permiteModuloCompras = false,
        int diasHistorialCompras = 0,
        int diasHistorialCortes = 30,
        int maxSucursales = 1,
        int maxCajasPorSucursal = 2,
        int intervaloSincronizacionSegundos = 60,
        int topeTicketsPorMes = -1,
        bool sincronizaKardexDetallado = false,
        IEnumerable<string>? modulosPermitidos = null,
        IDictionary<string, string>? metadatos = null,
        string descripcion = "")
    {
        // DiasHistorialInicial copies the sales days, so the fallback in
        // CalcularFechaCorteHistorialUtc yields the same value.
        var plan = new PlanNubeConfiguracionDto
        {
            IdPlan = string.IsNullOrWhiteSpace(idPlan) ? "custom" : idPlan.Trim().ToLowerInvariant(),
            Nombre = string.IsNullOrWhiteSpace(nombre) ? "Plan Personalizado" : nombre.Trim(),
            Descripcion = descripcion,
            DiasHistorialInicial = diasHistorialVentas,
            DiasHistorialVentas = diasHistorialVentas,
            DiasHistorialCortes = diasHistorialCortes,
            DiasHistorialCompras = diasHistorialCompras,
            MesesRetencionCloud = mesesRetencionCloud,
            MaxProductosCatalogo = maxProductosCatalogo,
            MaxClientes = maxClientes,
            PermiteModuloCompras = permiteModuloCompras,
            SincronizaKardexDetallado = sincronizaKardexDetallado,
            MaxSucursales = maxSucursales,
            MaxCajasPorSucursal = maxCajasPorSucursal,
            IntervaloSincronizacionSegundos = intervaloSincronizacionSegundos,
            TopeTicketsPorMes = topeTicketsPorMes,
            ModulosPermitidos = modulosPermitidos?.ToList() ?? new() { "*" }
        };

        if (metadatos != null)
        {
            // Keys are merged into a case-insensitive dictionary, so keys differing only in case
            // collapse, and the last one wins.
            foreach (var kvp in metadatos)
            {
                plan.Metadatos[kvp.Key] = kvp.Value;
            }
        }

        return plan;
    }
}
