/*
 * Manages a business's promotions through a repository and runs the active ones against the lines
 * of a sale ticket. Each line ends up with at most one promotion: its discount, badge text, name
 * and id. The CRUD methods wrap repository calls in ResultadoOperacion success or failure values.
 * After a successful write they empty the promotion cache and raise the change notification.
 * EvaluarPromocionesTicketAsync loads the promotions in force for a business and branch, from a
 * one-day cache when possible, and clears the lines. It then dispatches each promotion, in
 * ascending Prioridad, to a static evaluator for its type. Most evaluators go through
 * ObtenerBaseCalculoYModo and IntentarAplicarDescuento, so a later promotion replaces a line's
 * discount only when it beats the one already there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios.Internacionalizacion;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Servicio de motor de promociones.
    /// Administra las promociones del negocio y evalúa las vigentes sobre las partidas del ticket,
    /// registrando en cada partida el descuento, la insignia y la promoción aplicada.
    /// </summary>
    public class ServicioPromociones : IServicioPromociones
    {
        /// <summary>
        /// Every read and write of promotion data goes through this repository; the service keeps
        /// no other store apart from the evaluation cache.
        /// </summary>
        private readonly IRepositorioPromociones _repositorio;
        /// <summary>
        /// Optional. When present, the constructor subscribes to its change event, and every
        /// successful write calls NotificarPromocionesModificado on it.
        /// </summary>
        private readonly IServicioNotificacionCambios? _notificador;
        /// <summary>
        /// Optional. It is used only in the catch block of EvaluarPromocionesTicketAsync, so
        /// failures in the CRUD methods are returned as Falla values without being logged.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<ServicioPromociones>? _logger;
        /// <summary>
        /// Holds the evaluation cache. The key is negocioId, a separator string from Lang.T and
        /// sucursalId. The value pairs a UTC expiry instant with the list of promotions in force.
        /// The list object returned by the repository is stored and later handed out as is.
        /// Evaluators only read it and sort a copy, so concurrent evaluations can share it.
        /// ConcurrentDictionary allows concurrent lookups, stores and Clear calls without an
        /// explicit lock.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Exp, List<Promocion> Datos)> _cache = new();
        /// <summary>
        /// An entry is reused for up to one day after it is loaded, unless a write in this instance
        /// or a notifier event clears the whole dictionary first.
        /// </summary>
        private static readonly TimeSpan DuracionCache = TimeSpan.FromDays(1);

        /// <summary>
        /// Both the notifier and the logger may be null; every use of them is null-conditional, so
        /// the service works without either.
        /// </summary>
        public ServicioPromociones(IRepositorioPromociones repositorio, IServicioNotificacionCambios? notificador = null, Microsoft.Extensions.Logging.ILogger<ServicioPromociones>? logger = null)
        {
            _repositorio = repositorio;
            _notificador = notificador;
            _logger = logger;

            if (_notificador != null)
            {
                // Any raise of PromocionesModificado on the notifier empties this instance's
                // cache. That includes the raise this class triggers itself after its own writes,
                // which follows its own Clear call.
                _notificador.PromocionesModificado += InvalidarCache;
            }
        }

        /// <summary>
        /// Drops every cached entry for every business and branch, not just the one that changed.
        /// The next evaluation for any key goes back to ObtenerPromocionesVigentesAsync.
        /// </summary>
        public void InvalidarCache()
        {
            _cache.Clear();
        }

        /// <summary>
        /// A straight pass-through to the repository; the cache is not consulted here, because it
        /// only serves ticket evaluation. Any exception becomes a Falla whose first text is the
        /// localized prefix joined to ex.Message.
        /// </summary>
        public async Task<ResultadoOperacion<List<Promocion>>> ListarPromocionesAsync(string negocioId, bool soloActivas = false)
        {
            try
            {
                var datos = await _repositorio.ListarPromocionesAsync(negocioId, soloActivas);
                return ResultadoOperacion<List<Promocion>>.Exito(datos, Lang.T("promo.listado_ok"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<List<Promocion>>.Falla(string.Concat(Lang.T("promo.error_listar"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        /// <summary>
        /// A null from the repository yields a Falla with the not-found texts. An exception yields
        /// a Falla with the database-error text, so callers can tell the two cases apart by the
        /// second argument.
        /// </summary>
        public async Task<ResultadoOperacion<Promocion>> ObtenerPorIdAsync(string promocionId)
        {
            try
            {
                var promo = await _repositorio.ObtenerPromocionPorIdAsync(promocionId);
                return promo != null
                    ? ResultadoOperacion<Promocion>.Exito(promo, Lang.T("promo.obtener_ok"))
                    : ResultadoOperacion<Promocion>.Falla(Lang.T("promo.no_encontrada"), Lang.T("promo.id_invalido"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<Promocion>.Falla(string.Concat(Lang.T("promo.error_obtener"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        /// <summary>
        /// Validation runs in a fixed order: a blank name, then an inverted date range, then a
        /// duplicate name. The first failure returns without touching the repository's write
        /// methods. Only the mapping and the insert or update run inside the try, so an exception
        /// thrown by ExisteNombreAsync reaches the caller instead of becoming a Falla.
        /// </summary>
        public async Task<ResultadoOperacion<string>> GuardarPromocionAsync(DtoGuardarPromocion dto)
        {
            if (string.IsNullOrWhiteSpace(dto.Nombre))
                return ResultadoOperacion<string>.Falla(Lang.T("promo.nombre_vacio"), Lang.T("generic.error_validacion"));

            // Only an end date strictly before the start date is rejected; a promotion that starts
            // and ends on the same date is accepted.
            if (dto.FechaFin < dto.FechaInicio)
                return ResultadoOperacion<string>.Falla(Lang.T("promo.fechas_invalidas"), Lang.T("generic.error_validacion"));

            // The name is trimmed before the duplicate check, so " Verano " and "Verano" are
            // compared as the same text.
            var nombreNorm = dto.Nombre.Trim();
            // The current PromocionId (null for a new promotion) is passed along with the trimmed
            // name and the business id.
            var duplicada = await _repositorio.ExisteNombreAsync(nombreNorm, dto.NegocioId, dto.PromocionId ?? null);
            if (duplicada)
                return ResultadoOperacion<string>.Falla(Lang.T("promo.nombre_duplicado") + nombreNorm + Lang.T("promo.nombre_duplicado_fin"), Lang.T("promo.nombre_en_uso"));

            try
            {
                // The mapping normalises the input. Prioridad at or below zero becomes 1. A
                // negative LimiteUsosPorTicket becomes 0, which every evaluator treats as no
                // limit. A blank DiasSemana takes a localized default, and a null SucursalesIds
                // becomes an empty list. NoAcumulableMayoreo is stored as the negation of
                // AcumulableMayoreo. In each rule, blank ProductoId, CategoriaId and MarcaId
                // become null, which the evaluators treat as wildcards through IsNullOrEmpty. A
                // CantidadDisparador at or below zero becomes 1.
                var promo = new Promocion
                {
                    PromocionId            = dto.PromocionId ?? Guid.NewGuid().ToString(Lang.T("promo.guid_format")),
                    NegocioId              = dto.NegocioId,
                    Nombre                 = dto.Nombre.Trim(),
                    Descripcion            = dto.Descripcion?.Trim(),
                    TipoPromocion          = dto.TipoPromocion,
                    FechaInicio            = dto.FechaInicio,
                    FechaFin               = dto.FechaFin,
                    DiasSemana             = string.IsNullOrWhiteSpace(dto.DiasSemana) ? Lang.T("promo.dias_semana_default") : dto.DiasSemana,
                    Prioridad              = dto.Prioridad > 0 ? dto.Prioridad : 1,
                    Activo                 = dto.Activo,
                    LimiteUsosPorTicket    = Math.Max(0, dto.LimiteUsosPorTicket),
                    AcumulableMayoreo      = dto.AcumulableMayoreo,
                    AcumulableOferta       = dto.AcumulableOferta,
                    AcumulableListaAsignada = dto.AcumulableListaAsignada,
                    PermitirBajoCosto      = dto.PermitirBajoCosto,
                    NoAcumulableMayoreo    = !dto.AcumulableMayoreo,
                    SucursalesIds          = dto.SucursalesIds ?? new List<string>(),
                    Reglas                 = dto.Reglas.Select(r => new ReglaPromocion
                    {
                        ReglaId              = r.ReglaId ?? System.Guid.NewGuid().ToString(Lang.T("promo.guid_format")),
                        PromocionId          = dto.PromocionId ?? string.Empty,
                        ProductoId           = string.IsNullOrWhiteSpace(r.ProductoId) ? null : r.ProductoId,
                        CategoriaId          = string.IsNullOrWhiteSpace(r.CategoriaId) ? null : r.CategoriaId,
                        MarcaId              = string.IsNullOrWhiteSpace(r.MarcaId) ? null : r.MarcaId,
                        CantidadDisparador   = r.CantidadDisparador > 0 ? r.CantidadDisparador : 1m,
                        CantidadBeneficio    = r.CantidadBeneficio,
                        ValorDescuento       = r.ValorDescuento,
                        GrupoCombinacion     = r.GrupoCombinacion,
                        EsObligatorio        = r.EsObligatorio
                    }).ToList()
                };

                // A null or empty PromocionId selects the insert path. The repository's returned
                // id, not promo.PromocionId, is what the caller receives.
                if (string.IsNullOrEmpty(dto.PromocionId))
                {
                    var nuevoId = await _repositorio.GuardarPromocionAsync(promo);
                    // The cache is emptied before the notification, so by the time any subscriber
                    // reacts this instance no longer holds stale promotions.
                    _cache.Clear();
                    _notificador?.NotificarPromocionesModificado();
                    return ResultadoOperacion<string>.Exito(nuevoId, Lang.T("promo.guardar_ok"));
                }

                // Update path. A false result from the repository becomes a Falla and leaves the
                // cache untouched. The cache is cleared and the notification raised only when the
                // update reports success.
                var ok = await _repositorio.ActualizarPromocionAsync(promo);
                if (ok)
                {
                    _cache.Clear();
                    _notificador?.NotificarPromocionesModificado();
                }
                return ok
                    ? ResultadoOperacion<string>.Exito(promo.PromocionId, Lang.T("promo.actualizar_ok"))
                    : ResultadoOperacion<string>.Falla(Lang.T("promo.no_actualizada"), Lang.T("generic.error_bd"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<string>.Falla(string.Concat(Lang.T("promo.error_guardar"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        /// <summary>
        /// Activation and deactivation follow the same pattern as updates: the cache is invalidated
        /// only on success, and the success message depends on the requested state.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> CambiarEstadoAsync(string promocionId, bool activo)
        {
            try
            {
                var ok = await _repositorio.CambiarEstadoAsync(promocionId, activo);
                if (ok)
                {
                    _cache.Clear();
                    _notificador?.NotificarPromocionesModificado();
                }
                return ok
                    ? ResultadoOperacion<bool>.Exito(true, activo ? Lang.T("promo.activada") : Lang.T("promo.desactivada"))
                    : ResultadoOperacion<bool>.Falla(Lang.T("promo.no_actualizada"), Lang.T("promo.id_invalido"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla(string.Concat(Lang.T("promo.error_cambiar_estado"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        /// <summary>
        /// Deletion is delegated to the repository. A false result is reported with the same
        /// not-updated and invalid-id texts that CambiarEstadoAsync uses.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> EliminarPromocionAsync(string promocionId)
        {
            try
            {
                var ok = await _repositorio.EliminarPromocionAsync(promocionId);
                if (ok)
                {
                    _cache.Clear();
                    _notificador?.NotificarPromocionesModificado();
                }
                return ok
                    ? ResultadoOperacion<bool>.Exito(true, Lang.T("promo.eliminada"))
                    : ResultadoOperacion<bool>.Falla(Lang.T("promo.no_actualizada"), Lang.T("promo.id_invalido"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla(string.Concat(Lang.T("promo.error_eliminar"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        // ── Motor de Evaluación ───────────────────────────────────────────────────

        public async Task<ResultadoOperacion<List<DtoResultadoEvaluacionPromocion>>> EvaluarPromocionesTicketAsync(
            IReadOnlyList<DtoItemTicket> partidas,
            string negocioId,
            string sucursalId,
            bool forzarRecarga = false)
        {
            // Evaluation runs in four steps: snapshot the promotion fields of each line, get the
            // promotions in force from cache or repository, reset the lines, then apply each
            // promotion in Prioridad order. The lines are mutated in place, so callers read the
            // outcome from the DtoItemTicket objects. The returned list describes which promotions
            // applied.
            var resultados = new List<DtoResultadoEvaluacionPromocion>();

            // A null or empty ticket returns success with an empty list, without touching the
            // cache or the repository.
            if (partidas == null || partidas.Count == 0)
                return ResultadoOperacion<List<DtoResultadoEvaluacionPromocion>>.Exito(resultados, Lang.T("promo.ticket_vacio"));

            // Captures each line with its badge, name, promotion id and discount before anything
            // changes. The catch block writes these four values back, so a failed evaluation
            // returns the lines with the promotion data they arrived with.
            var partidasOriginales = partidas
                .Select(o => (o, o.InsigniaPromocion, o.NombrePromocion, o.PromocionId, o.Descuento))
                .ToList();
            try
            {
                // One cache entry exists per business and branch pair, because the repository
                // query is scoped by both ids.
                string cacheKey = negocioId + Lang.T("promo.cache_key_sep") + sucursalId;
                List<Promocion> promociones;

                // A hit needs three things: forzarRecarga is false, an entry exists, and the
                // current UTC time is before its stored expiry. Failing any of them falls through
                // to a reload.
                if (!forzarRecarga && _cache.TryGetValue(cacheKey, out var cacheEntry) && DateTime.UtcNow < cacheEntry.Exp)
                {
                    promociones = cacheEntry.Datos;
                }
                else
                {
                    // On a miss or a forced reload, the fresh list overwrites the entry with a new
                    // one-day expiry. An empty list is cached as well, so a branch with no
                    // promotions skips the repository until expiry or invalidation.
                    promociones = await _repositorio.ObtenerPromocionesVigentesAsync(negocioId, sucursalId);
                    _cache[cacheKey] = (DateTime.UtcNow.Add(DuracionCache), promociones);
                }

                // With nothing in force, only lines flagged TienePromocionAplicada lose their
                // promotion data, and an empty result list is returned as success.
                if (promociones.Count == 0)
                {
                    foreach (var w in partidas)
                    {
                        if (w.TienePromocionAplicada)
                        {
                            w.InsigniaPromocion = null; w.NombrePromocion = null; w.PromocionId = null; w.Descuento = 0m;
                        }
                    }
                    return ResultadoOperacion<List<DtoResultadoEvaluacionPromocion>>.Exito(resultados, Lang.T("promo.ticket_vacio"));
                }

                // Every line is cleared before any promotion runs. The evaluators replace a line's
                // discount only when theirs is better, so a discount left over from an earlier
                // evaluation would otherwise block newer promotions.
                foreach (var w in partidas)
                {
                    w.InsigniaPromocion = null; w.NombrePromocion = null; w.PromocionId = null; w.Descuento = 0m;
                }

                // Lower Prioridad values are evaluated first, and OrderBy is stable, so ties keep
                // the repository's order. For example, a Prioridad 1 promotion leaves Descuento 5
                // on a line, and a Prioridad 2 promotion then computes 4 for it. The direct
                // writers skip such a line because 4 is not greater than 5.
                var ordenadas = promociones.OrderBy(o => o.Prioridad).ToList();

                foreach (var promo in ordenadas)
                {
                    // A TipoPromocion value without a case here is skipped silently; it adds no
                    // entry and changes no line.
                    switch (promo.TipoPromocion)
                    {
                        case TipoPromocion.NxM:
                            AplicarNxM(promo, partidas, resultados);
                            break;
                        case TipoPromocion.DescuentoFijo:
                            AplicarDescuentoFijo(promo, partidas, resultados);
                            break;
                        case TipoPromocion.PrecioFijo:
                            AplicarPrecioFijo(promo, partidas, resultados);
                            break;
                        case TipoPromocion.PorLote:
                            AplicarPorLote(promo, partidas, resultados);
                            break;
                        case TipoPromocion.PorcentajeSegundo:
                            AplicarPorcentajeSegundo(promo, partidas, resultados);
                            break;
                        case TipoPromocion.PorcentajeCategoriaMarca:
                            AplicarPorcentajeCategoriaMarca(promo, partidas, resultados);
                            break;
                        case TipoPromocion.Combo:
                            AplicarCombo(promo, partidas, resultados);
                            break;
                        case TipoPromocion.MixAndMatch:
                            AplicarMixAndMatch(promo, partidas, resultados);
                            break;
                        case TipoPromocion.EscalonadaPorVolumen:
                            AplicarEscalonadaPorVolumen(promo, partidas, resultados);
                            break;
                        case TipoPromocion.MontoMinimoTicket:
                            AplicarMontoMinimoTicket(promo, partidas, resultados);
                            break;
                        case TipoPromocion.ProductoGancho:
                            AplicarProductoGancho(promo, partidas, resultados);
                            break;
                    }
                }

                // Entries are appended as each promotion applies and are not removed when a later
                // promotion replaces a line's discount. The sum of TotalDescuentoAplicado over the
                // list can therefore differ from the sum of Descuento over the lines.
                return ResultadoOperacion<List<DtoResultadoEvaluacionPromocion>>.Exito(resultados, Lang.T("promo.ticket_vacio"));
            }
            catch (Exception ex)
            {
                // Writes the snapshot back onto the same line objects, undoing any partial changes
                // made by the evaluators before the exception.
                foreach (var (o, insignia, nombre, promoId, descuento) in partidasOriginales)
                {
                    o.InsigniaPromocion = insignia;
                    o.NombrePromocion = nombre;
                    o.PromocionId = promoId;
                    o.Descuento = descuento;
                }
                // The exception is logged before it is turned into a Falla, so the stack trace
                // survives even though the caller receives only the message text.
                _logger?.LogError(ex, Lang.T("promo.error_log_title"));
                return ResultadoOperacion<List<DtoResultadoEvaluacionPromocion>>.Falla(
                    string.Concat(Lang.T("promo.error_evaluar"), ex.Message),
                    Lang.T("generic.error_bd"));
            }
        }

        /// <summary>
        /// Determina el precio base para calcular descuentos.
        /// El precio oficial es el precio de lista de sucursal (si es mayor a cero), si no el precio
        /// menudeo, y si tampoco hay, el precio unitario actual.
        /// Si el ítem está en modo mayoreo, oferta o lista asignada y la promoción es acumulable con
        /// ese modo, devuelve (precio unitario actual, true); en otro caso (precio oficial, false).
        /// </summary>
        public static (decimal precioBase, bool modoEspecial) ObtenerBaseCalculoYModo(Promocion promo, DtoItemTicket item)
        {
            // The official price falls back in three steps: branch list price if positive, else
            // PrecioMenudeo, else the current PrecioUnitario. For example, a branch list price of
            // 0, a PrecioMenudeo of 0 and a PrecioUnitario of 12 give an official price of 12.
            decimal precioOficial = item.PrecioListaSucursal > 0 ? item.PrecioListaSucursal : item.PrecioMenudeo;
            if (precioOficial <= 0) precioOficial = item.PrecioUnitario;
            bool modoMayoreo = item.EsPrecioMayoreoAplicado;
            bool modoOferta  = item.EsPrecioOfertaAplicado;
            // Assigned-list mode needs three conditions: an assigned price exists, the current
            // price is at or below it, and it is below the official price. With an official price
            // of 100 and an assigned price of 90, a PrecioUnitario of 90 qualifies; a
            // PrecioUnitario of 95 does not.
            bool modoListaAsig = item.PrecioListaAsignada.HasValue &&
                                 item.PrecioUnitario <= item.PrecioListaAsignada.Value &&
                                 item.PrecioListaAsignada.Value < precioOficial;

            // A special mode counts only when the promotion accepts it. A line in wholesale mode
            // evaluated by a promotion with AcumulableMayoreo false falls through and is priced
            // from the official price.
            if ((modoMayoreo && promo.AcumulableMayoreo) ||
                (modoOferta && promo.AcumulableOferta) ||
                (modoListaAsig && promo.AcumulableListaAsignada))
            {
                // La promo es acumulable con este modo: el precio actual es el precio base.
                return (item.PrecioUnitario, true);
            }

            // Non-cumulative promotions always compute their discount from the official price, so
            // IntentarAplicarDescuento may reset the line to that price.
            return (precioOficial, false);
        }

        /// <summary>
        /// Aplica el descuento calculado a la partida si mejora el importe actual.
        /// En modo especial el descuento se acumula sobre el precio actual; en otro caso el precio
        /// unitario se lleva al precio base antes de descontar. Se respeta el costo mínimo.
        /// </summary>
        public static bool IntentarAplicarDescuento(Promocion promo, DtoItemTicket item, decimal descuentoCalculado, string textoInsignia, decimal cantAplicable = 0m)
        {
            // A zero or negative discount is rejected before any other check, and the line is left
            // untouched.
            if (descuentoCalculado <= 0) return false;

            // Si la promo no es acumulable sobre mayoreo y el ítem ya tiene precio mayoreo aplicado, se salta la partida.
            if (!promo.AcumulableMayoreo && item.EsPrecioMayoreoAplicado) return false;

            // The mode decides how the discount is compared. In special mode it stacks on the
            // current price. In normal mode it is weighed against the whole current subtotal after
            // re-pricing the line at precioBase.
            var (precioBase, modoEspecial) = ObtenerBaseCalculoYModo(promo, item);
            // The current subtotal already subtracts any discount on the line, whether from an
            // earlier promotion in this evaluation or from the caller.
            decimal subtotalActual = item.PrecioUnitario * item.Cantidad - item.Descuento;

            // In special mode only the discount amounts are compared and PrecioUnitario keeps its
            // special value. For example, a line holding Descuento 4 accepts 6 and rejects 3.
            if (modoEspecial)
            {
                // El precio actual es el precio especial (mayoreo/oferta/lista asignada).
                // Aplicar el descuento sobre ese precio, acumulable.
                if (descuentoCalculado > item.Descuento)
                {
                    // The cost floor is checked against the current special price, because that is
                    // the price the line keeps.
                    if (!ValidarCostoMinimo(promo, item, item.PrecioUnitario, descuentoCalculado))
                        return false;
                    item.Descuento = descuentoCalculado;
                    item.InsigniaPromocion = textoInsignia;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // In normal mode the line is re-priced at precioBase before the comparison. Take
                // an offer price of 8, an official price of 10, Cantidad 2 and no discount, so the
                // current subtotal is 16. A discount of 5 gives 20 - 5 = 15 < 16 and is applied. A
                // discount of 3 gives 17 and is rejected, so the offer price stays.
                decimal subtotalCalculado = precioBase * item.Cantidad - descuentoCalculado;
                if (subtotalCalculado < subtotalActual)
                {
                    if (!ValidarCostoMinimo(promo, item, precioBase, descuentoCalculado))
                        return false;
                    // PrecioUnitario is overwritten with the base price, so a line that was at an
                    // offer or assigned price loses it when a non-cumulative promotion wins.
                    item.PrecioUnitario = precioBase;
                    item.Descuento = descuentoCalculado;
                    item.InsigniaPromocion = textoInsignia;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Valida que el precio unitario resultante no caiga por debajo del costo unitario del producto.
        /// Si la promoción tiene PermitirBajoCosto = true, siempre retorna true.
        /// </summary>
        private static bool ValidarCostoMinimo(Promocion promo, DtoItemTicket item, decimal precioBaseUnitario, decimal descuentoCalculado)
        {
            // Three early returns skip the check: the promotion allows prices below cost, no cost
            // is recorded, or the quantity is zero or less. The last one also guards the division
            // below.
            if (promo.PermitirBajoCosto) return true; // El usuario marcó esta promo — siempre válida
            if (item.CostoUnitario <= 0) return true; // Sin costo registrado, permitir
            if (item.Cantidad <= 0) return true;       // Defensive: cantidad 0 = no hay nada que validar

            // Works in line totals rounded to cents. For example, Cantidad 3 at a price of 10
            // gives 30. A discount of 12 leaves 18, and 18 / 3 = 6 per unit, which is rejected
            // when CostoUnitario is 7.
            decimal importeBase = Math.Round(item.Cantidad * precioBaseUnitario, 2, MidpointRounding.AwayFromZero);
            // A negative discount counts as zero, and one above the line amount is capped at it,
            // so the final amount cannot go negative.
            decimal descuentoAplicado = descuentoCalculado < 0
                ? 0m
                : (importeBase > 0 && descuentoCalculado > importeBase ? importeBase : descuentoCalculado);
            decimal importeFinal = Math.Max(0m, importeBase - descuentoAplicado);
            // The per-unit price is rounded to cents before the comparison. A unit price exactly
            // equal to cost passes.
            decimal precioFinalUnitario = Math.Round(importeFinal / item.Cantidad, 2, MidpointRounding.AwayFromZero);

            // Bloquea si el precio unitario final resultante queda estrictamente por debajo del costo.
            return precioFinalUnitario >= item.CostoUnitario;
        }

        // ── Evaluadores por tipo ──────────────────────────────────────────────────

        private static void AplicarNxM(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Single-rule path, taken when there are zero or one rules; with zero rules the loop
            // does nothing. Each line qualifies on its own quantity.
            if (promo.Reglas.Count <= 1)
            {
                // A non-positive limit means unlimited. The limit counts combos, not units.
                int limite = promo.LimiteUsosPorTicket > 0 ? promo.LimiteUsosPorTicket : int.MaxValue;
                if (limite <= 0) return;

                foreach (var regla in promo.Reglas)
                {
                    if (limite <= 0) return;

                    // Only the first line carrying the rule's product is considered; later lines
                    // with the same product are ignored.
                    var item = partidas.FirstOrDefault(o => o.ProductoId == regla.ProductoId);
                    if (item == null || item.Cantidad <= 0) continue;

                    // Defaults are 2 for the trigger and 1 for the benefit. A rule where the
                    // trigger does not exceed the benefit gives nothing free and is skipped.
                    decimal cantDisparador = regla.CantidadDisparador > 0 ? regla.CantidadDisparador : 2m;
                    decimal cantBeneficio = regla.CantidadBeneficio.HasValue && regla.CantidadBeneficio.Value > 0 ? regla.CantidadBeneficio.Value : 1m;
                    if (cantDisparador <= cantBeneficio || item.Cantidad < cantDisparador) continue;

                    // Combos are whole groups of the trigger quantity. For example, "3x2" with
                    // Cantidad 7 gives (int)(7 / 3) = 2 combos. At a base price of 10 the discount
                    // is 2 × (3 - 2) × 10 = 20.
                    int combos = (int)(item.Cantidad / cantDisparador);
                    if (promo.LimiteUsosPorTicket > 0) combos = Math.Min(combos, limite);
                    if (combos <= 0) continue;

                    // The base price follows the promotion's accumulation flags, so the free units
                    // are valued at the official price unless the line's special mode is accepted.
                    decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                    decimal importeDescuento = Math.Round(combos * (cantDisparador - cantBeneficio) * precioBase, 2, MidpointRounding.AwayFromZero);
                    string insignia = string.Concat(cantDisparador.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.nxm_label"), cantBeneficio.ToString(Lang.T("format.decimal_currency")),
                        promo.LimiteUsosPorTicket > 0 ? string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep")) : string.Empty);

                    // The entry's badge comes from the line, which now holds the text just
                    // written. The limit drops by the combos used only when the discount is
                    // accepted.
                    if (IntentarAplicarDescuento(promo, item, importeDescuento, insignia, item.Cantidad))
                    {
                        resultados.Add(new DtoResultadoEvaluacionPromocion
                        {
                            PromocionId = promo.PromocionId,
                            NombrePromocion = promo.Nombre,
                            Insignia = item.InsigniaPromocion ?? insignia,
                            TotalDescuentoAplicado = importeDescuento,
                            ProductosAfectadosIds = new List<string> { item.ProductoId }
                        });
                        if (promo.LimiteUsosPorTicket > 0) limite -= combos;
                    }
                }
                return;
            }

            // Multi-regla: las unidades de todos los productos del conjunto cuentan para el disparo;
            // las unidades gratis se toman de las partidas más baratas.
            var ids = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.ProductoId))
                                  .Select(o => o.ProductoId!).ToHashSet();
            // Multi-rule path: all the listed products pool their units. Lines already at
            // wholesale price are excluded when the promotion is marked not cumulative with
            // wholesale.
            var partCompatibles = partidas.Where(o => ids.Contains(o.ProductoId) && o.Cantidad > 0 &&
                                                      (!promo.NoAcumulableMayoreo || !o.EsPrecioMayoreoAplicado)).ToList();
            if (partCompatibles.Count == 0) return;

            // The first rule's trigger and benefit govern the whole set; the quantities on the
            // other rules are ignored.
            var regla0 = promo.Reglas.First();
            decimal disparador = regla0.CantidadDisparador > 0 ? regla0.CantidadDisparador : 2m;
            decimal beneficio = regla0.CantidadBeneficio.HasValue && regla0.CantidadBeneficio.Value > 0 ? regla0.CantidadBeneficio.Value : 1m;
            decimal cantTotal = partCompatibles.Sum(o => o.Cantidad);
            if (disparador <= beneficio || cantTotal < disparador) return;

            // Take A at 10 × 2 and B at 6 × 2 with "3x2". The pooled quantity is 4, giving 1 combo
            // and 1 free unit. The cheapest line, B, gets a discount of 6.
            int combosMulti = (int)(cantTotal / disparador);
            if (promo.LimiteUsosPorTicket > 0) combosMulti = Math.Min(combosMulti, promo.LimiteUsosPorTicket);
            if (combosMulti <= 0) return;

            // The (int) cast truncates a fractional difference between trigger and benefit, so 2.5
            // and 2 give 0 free units per combo.
            int unidadesGratis = combosMulti * (int)(disparador - beneficio);
            // Free units come from the cheapest lines first, judged by current PrecioUnitario
            // rather than by base price.
            var ordenadas = partCompatibles.OrderBy(o => o.PrecioUnitario).ToList();
            int restantes = unidadesGratis;
            decimal totalDesc = 0m;
            var aplicadosIds = new List<string>();
            string insigniaMulti = string.Concat(disparador.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.nxm_label"), beneficio.ToString(Lang.T("format.decimal_currency")),
                promo.LimiteUsosPorTicket > 0 ? string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep")) : string.Empty);

            foreach (var item in ordenadas)
            {
                if (restantes <= 0) break;
                // A fractional line quantity is truncated, so a line holding 1.5 units can give at
                // most one free unit.
                int unidades = Math.Min(restantes, (int)item.Cantidad);
                if (unidades <= 0) continue;

                // The discount is written directly rather than through IntentarAplicarDescuento.
                // PrecioUnitario is left as is, ValidarCostoMinimo is not consulted, and the line
                // changes only if the new discount is larger.
                decimal descuento = Math.Round(unidades * item.PrecioUnitario, 2, MidpointRounding.AwayFromZero);
                if (descuento > item.Descuento)
                {
                    item.Descuento = descuento;
                    item.InsigniaPromocion = insigniaMulti;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                }
                // The amount and product id are counted toward the result even when the line kept
                // a larger earlier discount.
                totalDesc += descuento;
                restantes -= unidades;
                aplicadosIds.Add(item.ProductoId);
            }

            if (totalDesc > 0)
            {
                resultados.Add(new DtoResultadoEvaluacionPromocion
                {
                    PromocionId = promo.PromocionId,
                    NombrePromocion = promo.Nombre,
                    Insignia = insigniaMulti,
                    TotalDescuentoAplicado = totalDesc,
                    ProductosAfectadosIds = aplicadosIds
                });
            }
        }

        private static void AplicarDescuentoFijo(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Both branches count the limit in units, not applications. A LimiteUsosPorTicket of 5
            // discounts at most 5 units across all matching lines.
            decimal usosRestantes = promo.LimiteUsosPorTicket > 0 ? promo.LimiteUsosPorTicket : decimal.MaxValue;
            // A promotion without rules returns without touching any line.
            if (usosRestantes <= 0 || promo.Reglas.Count == 0) return;

            // Set path: taken when there are several rules and every one names a product. The
            // first rule supplies the amount and the minimum, and product ids match
            // case-insensitively.
            if (promo.Reglas.Count > 1 && promo.Reglas.All(o => !string.IsNullOrEmpty(o.ProductoId)))
            {
                var regla0 = promo.Reglas[0];
                if (!regla0.ValorDescuento.HasValue || regla0.ValorDescuento.Value <= 0) return;
                decimal valor = regla0.ValorDescuento.Value;
                decimal minCant = regla0.CantidadDisparador > 0 ? regla0.CantidadDisparador : 1m;
                var ids = promo.Reglas.Select(o => o.ProductoId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Lines are taken in descending base price, so a unit limit is spent on the most
                // expensive products first.
                var ordenadas = partidas.Where(o => ids.Contains(o.ProductoId) && o.Cantidad > 0)
                                        .OrderByDescending(o => ObtenerBaseCalculoYModo(promo, o).precioBase).ToList();
                // The minimum quantity is checked against the summed quantity of the whole set,
                // not per line.
                if (ordenadas.Sum(o => o.Cantidad) < minCant) return;

                var aplicadosIds = new List<string>();
                decimal totalDesc = 0;
                foreach (var item in ordenadas)
                {
                    if (usosRestantes <= 0) break;
                    decimal cantAplicable = promo.LimiteUsosPorTicket > 0 ? Math.Min(item.Cantidad, usosRestantes) : item.Cantidad;
                    if (cantAplicable <= 0) continue;
                    decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                    // The per-unit discount is capped at the base price. A discount of 15 on an
                    // item priced 10, with 3 units, gives 3 × 10 = 30.
                    decimal descuentoAplicable = Math.Min(valor, precioBase);
                    decimal descuento = Math.Round(cantAplicable * descuentoAplicable, 2, MidpointRounding.AwayFromZero);
                    // The line badge shows the capped per-unit amount. The summary badge built
                    // afterwards shows the rule's uncapped valor.
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.descuento_label"), " $", descuentoAplicable.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.descuento_label"), " $", descuentoAplicable.ToString(Lang.T("format.decimal_currency")));
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));
                    if (IntentarAplicarDescuento(promo, item, descuento, insignia, cantAplicable))
                    {
                        aplicadosIds.Add(item.ProductoId);
                        totalDesc += descuento;
                        // Only units whose discount was accepted consume the limit, so a rejected
                        // line leaves the units for the next one.
                        if (promo.LimiteUsosPorTicket > 0) usosRestantes -= cantAplicable;
                    }
                }
                if (aplicadosIds.Count > 0)
                {
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.descuento_label"), " $", valor.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.descuento_label"), " $", valor.ToString(Lang.T("format.decimal_currency")));
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));
                    resultados.Add(new DtoResultadoEvaluacionPromocion { PromocionId = promo.PromocionId, NombrePromocion = promo.Nombre, Insignia = insignia, TotalDescuentoAplicado = totalDesc, ProductosAfectadosIds = aplicadosIds });
                }
                return;
            }

            // Per-rule path: each rule is evaluated independently with its own amount and minimum.
            // All the rules draw on the same unit limit.
            foreach (var regla in promo.Reglas)
            {
                if (usosRestantes <= 0) return;
                if (!regla.ValorDescuento.HasValue || regla.ValorDescuento.Value <= 0) continue;

                decimal valor = regla.ValorDescuento.Value;
                decimal minCant = regla.CantidadDisparador > 0 ? regla.CantidadDisparador : 1m;
                // Empty product, category or brand criteria act as wildcards, and a rule with all
                // three empty matches nothing. The minimum quantity applies to each line
                // separately.
                var ordenadas = partidas.Where(o =>
                    (string.IsNullOrEmpty(regla.ProductoId) || o.ProductoId == regla.ProductoId) &&
                    (string.IsNullOrEmpty(regla.CategoriaId) || o.CategoriaId == regla.CategoriaId) &&
                    (string.IsNullOrEmpty(regla.MarcaId) || o.MarcaId == regla.MarcaId) &&
                    !(string.IsNullOrEmpty(regla.ProductoId) && string.IsNullOrEmpty(regla.CategoriaId) && string.IsNullOrEmpty(regla.MarcaId)) &&
                    o.Cantidad >= minCant)
                    .OrderByDescending(o => ObtenerBaseCalculoYModo(promo, o).precioBase).ToList();

                var aplicados = new List<string>();
                decimal totalDesc = 0;

                foreach (var item in ordenadas)
                {
                    if (usosRestantes <= 0) break;

                    decimal cantAplicable = item.Cantidad;
                    if (promo.LimiteUsosPorTicket > 0) cantAplicable = Math.Min(cantAplicable, usosRestantes);
                    if (cantAplicable <= 0) continue;

                    decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                    decimal descuentoAplicable = Math.Min(valor, precioBase);
                    decimal descuentoItem = Math.Round(cantAplicable * descuentoAplicable, 2, MidpointRounding.AwayFromZero);
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.descuento_label"), " $", descuentoAplicable.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.descuento_label"), " $", descuentoAplicable.ToString(Lang.T("format.decimal_currency")));
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

                    if (IntentarAplicarDescuento(promo, item, descuentoItem, insignia, cantAplicable))
                    {
                        aplicados.Add(item.ProductoId);
                        totalDesc += descuentoItem;
                        if (promo.LimiteUsosPorTicket > 0) usosRestantes -= cantAplicable;
                    }
                }

                // One result entry is added per rule that discounted at least one line, so a
                // promotion can contribute several entries.
                if (aplicados.Count > 0)
                {
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.descuento_label"), " $", valor.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.descuento_label"), " $", valor.ToString(Lang.T("format.decimal_currency")));
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));
                    resultados.Add(new DtoResultadoEvaluacionPromocion
                    {
                        PromocionId = promo.PromocionId,
                        NombrePromocion = promo.Nombre,
                        Insignia = insignia,
                        TotalDescuentoAplicado = totalDesc,
                        ProductosAfectadosIds = aplicados
                    });
                }
            }
        }

        private static void AplicarPrecioFijo(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Here ValorDescuento is the special unit price, not an amount off; the discount is
            // the gap between base price and that price.
            decimal usosRestantes = promo.LimiteUsosPorTicket > 0 ? promo.LimiteUsosPorTicket : decimal.MaxValue;
            // With no rules, or a limit already spent, nothing is applied.
            if (usosRestantes <= 0 || promo.Reglas.Count == 0) return;

            // Multi-regla con productos distintos: un mismo precio especial para todos los productos del conjunto.
            if (promo.Reglas.Count > 1 && promo.Reglas.All(o => !string.IsNullOrEmpty(o.ProductoId)))
            {
                // Set path: the first rule's special price and minimum govern every listed
                // product. Its ValorDescuento must be positive.
                var regla0 = promo.Reglas[0];
                if (!regla0.ValorDescuento.HasValue || regla0.ValorDescuento.Value <= 0) return;
                decimal precioEspecial = regla0.ValorDescuento.Value;
                decimal minCant = regla0.CantidadDisparador > 0 ? regla0.CantidadDisparador : 1m;
                var ids = promo.Reglas.Select(o => o.ProductoId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var partCompatibles = partidas.Where(o => ids.Contains(o.ProductoId) && o.Cantidad > 0).ToList();
                // The minimum is checked on the summed quantity of the set. Lines already priced
                // at or below the special price are then dropped.
                if (partCompatibles.Sum(o => o.Cantidad) < minCant) return;

                // Ordenar por ahorro unitario descendente: aplicar primero donde más se ahorra
                var ordenadas = partCompatibles.Where(o => ObtenerBaseCalculoYModo(promo, o).precioBase > precioEspecial)
                                               .OrderByDescending(o => ObtenerBaseCalculoYModo(promo, o).precioBase - precioEspecial).ToList();

                var aplicadosIds = new List<string>();
                decimal totalAhorro = 0;

                foreach (var item in ordenadas)
                {
                    if (usosRestantes <= 0) break;

                    decimal cantidadAplicable = promo.LimiteUsosPorTicket > 0 ? Math.Min(item.Cantidad, usosRestantes) : item.Cantidad;
                    if (cantidadAplicable <= 0) continue;

                    // Take a base price of 12, a special price of 9 and 4 units: the saving is 4 ×
                    // (12 - 9) = 12, passed to IntentarAplicarDescuento as the discount.
                    decimal ahorroUnitario = ObtenerBaseCalculoYModo(promo, item).precioBase - precioEspecial;
                    decimal importeAhorro = Math.Round(cantidadAplicable * ahorroUnitario, 2, MidpointRounding.AwayFromZero);
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), " ");
                    if (promo.LimiteUsosPorTicket > 0) insignia += string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

                    if (IntentarAplicarDescuento(promo, item, importeAhorro, insignia, cantidadAplicable))
                    {
                        aplicadosIds.Add(item.ProductoId);
                        totalAhorro += importeAhorro;
                        if (promo.LimiteUsosPorTicket > 0) usosRestantes -= cantidadAplicable;
                    }
                }

                if (aplicadosIds.Count > 0)
                {
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), " ");
                    if (promo.LimiteUsosPorTicket > 0) insignia += string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));
                    resultados.Add(new DtoResultadoEvaluacionPromocion
                    {
                        PromocionId             = promo.PromocionId,
                        NombrePromocion         = promo.Nombre,
                        Insignia                = insignia,
                        TotalDescuentoAplicado  = totalAhorro,
                        ProductosAfectadosIds   = aplicadosIds
                    });
                }
                return;
            }

            // Cada regla define su propio precio especial para los productos que filtra
            foreach (var regla in promo.Reglas)
            {
                // Per-rule path: each rule carries its own special price and minimum, and all of
                // them share the unit limit.
                if (usosRestantes <= 0) return;
                if (!regla.ValorDescuento.HasValue || regla.ValorDescuento.Value <= 0) continue;

                decimal precioEspecial = regla.ValorDescuento.Value;
                decimal minCant = regla.CantidadDisparador > 0 ? regla.CantidadDisparador : 1m;

                // Wildcard matching as in the fixed-discount evaluator. Lines whose base price
                // does not exceed the special price are excluded, so every remaining line has a
                // positive saving.
                var ordenadas = partidas.Where(o =>
                    (string.IsNullOrEmpty(regla.ProductoId) || o.ProductoId == regla.ProductoId) &&
                    (string.IsNullOrEmpty(regla.CategoriaId) || o.CategoriaId == regla.CategoriaId) &&
                    (string.IsNullOrEmpty(regla.MarcaId) || o.MarcaId == regla.MarcaId) &&
                    !(string.IsNullOrEmpty(regla.ProductoId) && string.IsNullOrEmpty(regla.CategoriaId) && string.IsNullOrEmpty(regla.MarcaId)) &&
                    o.Cantidad >= minCant &&
                    precioEspecial < ObtenerBaseCalculoYModo(promo, o).precioBase)
                    .OrderByDescending(o => ObtenerBaseCalculoYModo(promo, o).precioBase - precioEspecial).ToList();

                var aplicados = new List<string>();
                decimal totalAhorro = 0;

                foreach (var item in ordenadas)
                {
                    if (usosRestantes <= 0) break;

                    decimal cantAplicable = item.Cantidad;
                    if (promo.LimiteUsosPorTicket > 0) cantAplicable = Math.Min(cantAplicable, usosRestantes);
                    if (cantAplicable <= 0) continue;

                    decimal ahorroUnitario = ObtenerBaseCalculoYModo(promo, item).precioBase - precioEspecial;
                    decimal importeAhorro = Math.Round(cantAplicable * ahorroUnitario, 2, MidpointRounding.AwayFromZero);
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), " ");
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

                    if (IntentarAplicarDescuento(promo, item, importeAhorro, insignia, cantAplicable))
                    {
                        aplicados.Add(item.ProductoId);
                        totalAhorro += importeAhorro;
                        if (promo.LimiteUsosPorTicket > 0) usosRestantes -= cantAplicable;
                    }
                }

                if (aplicados.Count > 0)
                {
                    string insignia = minCant > 1m ? string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_c_cantidad"), minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.descuento_suffix")) : string.Concat(Lang.T("promo.precio_fijo_label"), " $", precioEspecial.ToString(Lang.T("format.decimal_currency")), " ");
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));
                    resultados.Add(new DtoResultadoEvaluacionPromocion
                    {
                        PromocionId = promo.PromocionId,
                        NombrePromocion = promo.Nombre,
                        Insignia = insignia,
                        TotalDescuentoAplicado = totalAhorro,
                        ProductosAfectadosIds = aplicados
                    });
                }
            }
        }

        private static void AplicarPorLote(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Regla única: cada producto forma sus propios lotes
            if (promo.Reglas.Count <= 1)
            {
                // Single-rule path: each rule's product forms batches from its own first matching
                // line.
                foreach (var regla in promo.Reglas)
                {
                    var item = partidas.FirstOrDefault(o => o.ProductoId == regla.ProductoId);
                    if (item == null || item.Cantidad <= 0) continue;

                    // The default batch size is 3. ValorDescuento is the price of one whole batch;
                    // a rule without it, or a line below the batch size, is skipped.
                    decimal minCant = regla.CantidadDisparador > 0 ? regla.CantidadDisparador : 3m;
                    decimal precioLote = regla.ValorDescuento ?? 0m;
                    if (precioLote <= 0 || item.Cantidad < minCant) continue;

                    // Take a batch of 3 at 25, Cantidad 7 and a base price of 10. That gives 2
                    // batches, an original cost of 2 × 3 × 10 = 60 against 2 × 25 = 50, so the
                    // saving is 10. The seventh unit stays at full price.
                    int lotes = (int)(item.Cantidad / minCant);
                    if (promo.LimiteUsosPorTicket > 0) lotes = Math.Min(lotes, promo.LimiteUsosPorTicket);
                    if (lotes <= 0) continue;

                    decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                    decimal totalLoteOriginal = lotes * minCant * precioBase;
                    decimal totalLoteCalculado = lotes * precioLote;
                    // A batch price that does not undercut the units' regular cost yields no
                    // discount.
                    if (totalLoteCalculado >= totalLoteOriginal) continue;

                    decimal ahorroLote = Math.Round(totalLoteOriginal - totalLoteCalculado, 2, MidpointRounding.AwayFromZero);
                    string insignia = promo.LimiteUsosPorTicket <= 0
                        ? string.Concat(minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.por_lote_label"), precioLote.ToString(Lang.T("format.decimal_currency")))
                        : string.Concat(minCant.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.por_lote_lote_of"), precioLote.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

                    // The quantity passed is the number of units inside batches; the leftover
                    // units are not part of it.
                    if (IntentarAplicarDescuento(promo, item, ahorroLote, insignia, lotes * minCant))
                    {
                        resultados.Add(new DtoResultadoEvaluacionPromocion
                        {
                            PromocionId = promo.PromocionId,
                            NombrePromocion = promo.Nombre,
                            Insignia = item.InsigniaPromocion ?? insignia,
                            TotalDescuentoAplicado = ahorroLote,
                            ProductosAfectadosIds = new List<string> { item.ProductoId }
                        });
                    }
                }
                return;
            }

            // Multi-regla: las unidades de todos los productos del conjunto forman los lotes
            var ids = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.ProductoId))
                                  .Select(o => o.ProductoId!).ToHashSet();
            // Multi-rule path: all listed products pool their units. Wholesale-priced lines are
            // excluded when the promotion is not cumulative with wholesale.
            var partCompatibles = partidas.Where(o => ids.Contains(o.ProductoId) && o.Cantidad > 0 &&
                                                      (!promo.NoAcumulableMayoreo || !o.EsPrecioMayoreoAplicado)).ToList();
            if (partCompatibles.Count == 0) return;

            // The first rule's batch size and batch price govern the whole set.
            var regla0 = promo.Reglas.First();
            decimal minCantMulti = regla0.CantidadDisparador > 0 ? regla0.CantidadDisparador : 3m;
            decimal precioLoteMulti = regla0.ValorDescuento ?? 0m;
            decimal cantTotal = partCompatibles.Sum(o => o.Cantidad);
            if (precioLoteMulti <= 0 || cantTotal < minCantMulti) return;

            int loteCount = (int)(cantTotal / minCantMulti);
            if (promo.LimiteUsosPorTicket > 0) loteCount = Math.Min(loteCount, promo.LimiteUsosPorTicket);
            if (loteCount <= 0) return;

            // Works from each line's Importe. Take a total of 70 over 7 units, batches of 3 at 25:
            // that gives 2 batches covering 6 units, plus 1 unit at the average of 10. The result
            // is 60, a saving of 10.
            decimal importeTotal = partCompatibles.Sum(o => o.Importe);
            decimal unidadesEnLotes = loteCount * minCantMulti;
            decimal precioPromedio = cantTotal > 0 ? importeTotal / cantTotal : 0m;
            decimal totalCalculado = loteCount * precioLoteMulti + (cantTotal - unidadesEnLotes) * precioPromedio;
            if (totalCalculado >= importeTotal) return;

            decimal ahorroTotal = Math.Round(importeTotal - totalCalculado, 2, MidpointRounding.AwayFromZero);
            string insigniaMulti = promo.LimiteUsosPorTicket <= 0
                ? string.Concat(minCantMulti.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.por_lote_label"), precioLoteMulti.ToString(Lang.T("format.decimal_currency")))
                : string.Concat(minCantMulti.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.por_lote_lote_of"), precioLoteMulti.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

            // The saving is split in proportion to each line's Importe and rounded per line, so
            // the shares can differ from ahorroTotal by a few cents.
            foreach (var item in partCompatibles)
            {
                if (importeTotal <= 0) continue;
                decimal proporcionItem = item.Importe / importeTotal;
                decimal descuentoItem = Math.Round(ahorroTotal * proporcionItem, 2, MidpointRounding.AwayFromZero);

                // Lines are written directly, bypassing IntentarAplicarDescuento and the cost
                // check. A line is replaced only when its share beats the discount it already
                // holds.
                if (descuentoItem > item.Descuento)
                {
                    item.Descuento = descuentoItem;
                    item.InsigniaPromocion = insigniaMulti;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                }
            }

            // The entry reports the full pooled saving and every compatible product id, whether or
            // not each line took the discount.
            resultados.Add(new DtoResultadoEvaluacionPromocion
            {
                PromocionId = promo.PromocionId,
                NombrePromocion = promo.Nombre,
                Insignia = insigniaMulti,
                TotalDescuentoAplicado = ahorroTotal,
                ProductosAfectadosIds = partCompatibles.Select(o => o.ProductoId).ToList()
            });
        }

        private static void AplicarPorcentajeSegundo(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Límite por ticket = número máximo de pares a los que se aplica el porcentaje.
            int limite = promo.LimiteUsosPorTicket > 0 ? promo.LimiteUsosPorTicket : int.MaxValue;

            // Porcentaje de descuento del segundo: 50% por defecto.
            var candidatos = promo.Reglas
                .Select(r =>
                {
                    // Each rule uses the first line with its product. The percentage defaults to
                    // 50, and ahorroPorPar is the value of one discounted unit, used only to rank
                    // the candidates.
                    var item = partidas.FirstOrDefault(o => o.ProductoId == r.ProductoId);
                    decimal pct = r.ValorDescuento.HasValue && r.ValorDescuento.Value > 0 ? r.ValorDescuento.Value : 50m;
                    decimal precioBase = item != null ? ObtenerBaseCalculoYModo(promo, item).precioBase : 0m;
                    decimal ahorroPorPar = item != null ? (precioBase * (pct / 100m)) : 0m;
                    return new { Regla = r, Item = item, Pct = pct, AhorroPorPar = ahorroPorPar };
                })
                .Where(o => o.Item != null && o.Item.Cantidad >= 2)
                .OrderByDescending(o => o.AhorroPorPar)
                .ToList();

            // The most valuable pairs are tried first, and the pair limit is shared by all rules.
            // Lines with fewer than 2 units were filtered out.
            foreach (var candidato in candidatos)
            {
                if (limite <= 0) return;

                var item = candidato.Item!;
                // Pairs are whole halves of the quantity, capped by the remaining limit. For
                // example, Cantidad 5 gives 2 pairs; at a base price of 10 and 50%, the discount
                // is 2 × 5 = 10.
                int pares = Math.Min((int)(item.Cantidad / 2m), limite);
                if (pares <= 0) continue;

                decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                decimal descuentoTotal = Math.Round(pares * (precioBase * (candidato.Pct / 100m)), 2, MidpointRounding.AwayFromZero);
                string insignia = string.Concat(Lang.T("promo.porcentaje_segundo_2x1_label"), " (", candidato.Pct.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.off_suffix"), promo.LimiteUsosPorTicket > 0 ? string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep")) : string.Empty);

                // The quantity passed is the number of units in pairs. The limit drops by pairs
                // only when the discount is accepted.
                if (IntentarAplicarDescuento(promo, item, descuentoTotal, insignia, pares * 2))
                {
                    resultados.Add(new DtoResultadoEvaluacionPromocion
                    {
                        PromocionId = promo.PromocionId,
                        NombrePromocion = promo.Nombre,
                        Insignia = item.InsigniaPromocion ?? insignia,
                        TotalDescuentoAplicado = descuentoTotal,
                        ProductosAfectadosIds = new List<string> { item.ProductoId }
                    });
                    if (promo.LimiteUsosPorTicket > 0) limite -= pares;
                }
            }
        }

        private static void AplicarPorcentajeCategoriaMarca(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // The limit counts units across every rule of the promotion.
            decimal usosRestantes = promo.LimiteUsosPorTicket > 0 ? promo.LimiteUsosPorTicket : decimal.MaxValue;
            if (usosRestantes <= 0) return;

            foreach (var regla in promo.Reglas)
            {
                if (usosRestantes <= 0) return;

                // The percentage defaults to 10 when the rule gives none. No minimum quantity
                // applies, and lines with any quantity match the wildcard filter.
                decimal ValorDescuento = regla.ValorDescuento.HasValue && regla.ValorDescuento.Value > 0 ? regla.ValorDescuento.Value : 10m;
                var ordenadas = partidas.Where(o =>
                    (string.IsNullOrEmpty(regla.ProductoId) || o.ProductoId == regla.ProductoId) &&
                    (string.IsNullOrEmpty(regla.CategoriaId) || o.CategoriaId == regla.CategoriaId) &&
                    (string.IsNullOrEmpty(regla.MarcaId) || o.MarcaId == regla.MarcaId) &&
                    !(string.IsNullOrEmpty(regla.ProductoId) && string.IsNullOrEmpty(regla.CategoriaId) && string.IsNullOrEmpty(regla.MarcaId)))
                    .OrderByDescending(o => ObtenerBaseCalculoYModo(promo, o).precioBase).ToList();

                var aplicados = new List<string>();
                decimal totalDesc = 0;

                foreach (var item in ordenadas)
                {
                    if (usosRestantes <= 0) break;

                    decimal cantAplicable = item.Cantidad;
                    if (promo.LimiteUsosPorTicket > 0) cantAplicable = Math.Min(cantAplicable, usosRestantes);
                    if (cantAplicable <= 0) continue;

                    decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                    // For example, 3 units at a base price of 20 with 10% give 3 × 20 × 0.10 = 6,
                    // rounded to cents.
                    decimal descuentoItem = Math.Round(cantAplicable * precioBase * (ValorDescuento / 100m), 2, MidpointRounding.AwayFromZero);
                    string insignia = string.Concat(Lang.T("promo.descuento_label"), " ", ValorDescuento.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.off_suffix"));
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

                    if (IntentarAplicarDescuento(promo, item, descuentoItem, insignia, cantAplicable))
                    {
                        aplicados.Add(item.ProductoId);
                        totalDesc += descuentoItem;
                        if (promo.LimiteUsosPorTicket > 0) usosRestantes -= cantAplicable;
                    }
                }

                if (aplicados.Count > 0)
                {
                    string insignia = string.Concat(Lang.T("promo.descuento_label"), " ", ValorDescuento.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.off_suffix"));
                    if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));
                    resultados.Add(new DtoResultadoEvaluacionPromocion
                    {
                        PromocionId = promo.PromocionId,
                        NombrePromocion = promo.Nombre,
                        Insignia = insignia,
                        TotalDescuentoAplicado = totalDesc,
                        ProductosAfectadosIds = aplicados
                    });
                }
            }
        }

        /// <summary>
        /// Combo: el conjunto de productos (obligatorios, o todos los de las reglas si hay menos de dos
        /// obligatorios) se vende a un precio fijo. Todos los productos deben estar en el ticket; el número
        /// de combos es la menor cantidad entre ellos, limitado por LimiteUsosPorTicket.
        /// </summary>
        private static void AplicarCombo(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Mandatory products define the combo when there are at least two of them; otherwise
            // every product named in the rules does. Duplicate ids collapse.
            var idsCombo = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.ProductoId) && o.EsObligatorio)
                                       .Select(o => o.ProductoId!).Distinct().ToList();
            if (idsCombo.Count < 2)
            {
                idsCombo = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.ProductoId))
                                       .Select(o => o.ProductoId!).Distinct().ToList();
            }
            // A combo of fewer than two distinct products is not a combo, and nothing is applied.
            if (idsCombo.Count < 2) return;

            // Lines are grouped per product, keeping only those with at least one unit.
            // Wholesale-priced lines are dropped when the promotion is not cumulative with
            // wholesale.
            var grupos = partidas.Where(o => idsCombo.Contains(o.ProductoId) && o.Cantidad >= 1m &&
                                             (!promo.NoAcumulableMayoreo || !o.EsPrecioMayoreoAplicado))
                                 .GroupBy(o => o.ProductoId)
                                 .ToDictionary(g => g.Key, g => g.ToList());

            // Falta algún producto del combo en el ticket: no aplica.
            if (idsCombo.Any(id => !grupos.ContainsKey(id))) return;

            // The number of combos is the smallest summed quantity among the products, truncated
            // to whole units. For example, 3 of A and 2 of B give 2 combos.
            int comboCount = (int)idsCombo.Min(id => grupos[id].Sum(o => o.Cantidad));
            if (promo.LimiteUsosPorTicket > 0) comboCount = Math.Min(comboCount, promo.LimiteUsosPorTicket);
            if (comboCount <= 0) return;

            // Prices come from the first line of each product only, and the combo price from the
            // first rule, whether it is mandatory or not.
            var itemsCombo = idsCombo.Select(id => grupos[id].First()).ToList();
            decimal precioCombo = promo.Reglas.FirstOrDefault()?.ValorDescuento ?? 0m;
            decimal sumaPrecios = itemsCombo.Sum(o => o.PrecioUnitario);
            if (precioCombo <= 0 || precioCombo >= sumaPrecios) return;

            // Take A at 30 and B at 20 with a combo price of 40 and 2 combos: the saving is (50 -
            // 40) × 2 = 20. The shares are 20 × 30/50 = 12 for A and 8 for B. The total is not
            // rounded here.
            decimal ahorroTotal = (sumaPrecios - precioCombo) * comboCount;
            string insignia = promo.LimiteUsosPorTicket <= 0
                ? Lang.T("promo.combo_label")
                : string.Concat(Lang.T("promo.combo_label"), Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

            // Only the first line of each product receives its share, written directly without the
            // cost check. Other lines of the same product are not touched.
            foreach (var item in itemsCombo)
            {
                decimal participacion = item.PrecioUnitario / sumaPrecios;
                decimal ahorroItem = Math.Round(ahorroTotal * participacion, 2, MidpointRounding.AwayFromZero);
                if (ahorroItem > item.Descuento)
                {
                    item.Descuento = ahorroItem;
                    item.InsigniaPromocion = insignia;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                }
            }

            resultados.Add(new DtoResultadoEvaluacionPromocion
            {
                PromocionId = promo.PromocionId,
                NombrePromocion = promo.Nombre,
                Insignia = insignia,
                TotalDescuentoAplicado = ahorroTotal,
                ProductosAfectadosIds = idsCombo
            });
        }

        /// <summary>
        /// MixAndMatch: cualquier combinación de productos, categorías o marcas de las reglas cuenta para
        /// formar hitos de CantidadDisparador unidades; cada hito cuesta ValorDescuento y el excedente
        /// se cobra al precio promedio. El ahorro se reparte proporcional al importe de cada partida.
        /// </summary>
        private static void AplicarMixAndMatch(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Products, categories and brands from all rules are collected into sets, so any mix
            // of matching lines counts toward the groups.
            var ids = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.ProductoId)).Select(o => o.ProductoId!).ToHashSet();
            var categorias = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.CategoriaId)).Select(o => o.CategoriaId!).ToHashSet();
            var marcas = promo.Reglas.Where(o => !string.IsNullOrEmpty(o.MarcaId)).Select(o => o.MarcaId!).ToHashSet();

            // A line matches by product id or by a non-empty category or brand. Wholesale-priced
            // lines are excluded when the promotion is not cumulative with wholesale. Quantity is
            // not filtered here.
            var globalCompatibles = partidas.Where(o =>
                (ids.Contains(o.ProductoId) ||
                 (!string.IsNullOrEmpty(o.CategoriaId) && categorias.Contains(o.CategoriaId)) ||
                 (!string.IsNullOrEmpty(o.MarcaId) && marcas.Contains(o.MarcaId))) &&
                (!promo.NoAcumulableMayoreo || !o.EsPrecioMayoreoAplicado)).ToList();

            if (globalCompatibles.Count == 0) return;

            var mainRegla = promo.Reglas.FirstOrDefault();
            // The first rule sets the group size, defaulting to 3, and the group price; a missing
            // or non-positive group price stops the evaluation.
            decimal minCant = mainRegla != null && mainRegla.CantidadDisparador > 0 ? mainRegla.CantidadDisparador : 3m;
            decimal cantTotal = globalCompatibles.Sum(o => o.Cantidad);
            if (cantTotal < minCant) return;

            int hitos = (int)(cantTotal / minCant);
            if (promo.LimiteUsosPorTicket > 0) hitos = Math.Min(hitos, promo.LimiteUsosPorTicket);
            if (hitos <= 0) return;

            decimal precioPorHito = mainRegla?.ValorDescuento ?? 0m;
            if (precioPorHito <= 0) return;
            decimal totalOriginal = globalCompatibles.Sum(o => o.Importe);
            decimal unidadesAplicables = hitos * minCant;
            decimal precioPromedio = cantTotal > 0 ? totalOriginal / cantTotal : 0m;
            // Take a total Importe of 70 over 7 units, groups of 3 at 25: that gives 2 groups
            // covering 6 units plus 1 unit at the average of 10, so 60, a saving of 10.
            decimal totalCalculado = hitos * precioPorHito + (cantTotal - unidadesAplicables) * precioPromedio;
            // No discount when the group price does not beat the current amounts.
            if (totalCalculado >= totalOriginal) return;

            decimal ahorroTotal = Math.Round(totalOriginal - totalCalculado, 2, MidpointRounding.AwayFromZero);
            string insignia = string.Concat(Lang.T("promo.mix_and_match_label"), promo.LimiteUsosPorTicket > 0 ? string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep")) : string.Empty);

            // Each line takes a rounded share proportional to its Importe, written directly and
            // only when it beats the current discount.
            foreach (var item in globalCompatibles)
            {
                if (totalOriginal <= 0) continue;
                decimal participacion = item.Importe / totalOriginal;
                decimal ahorroItem = Math.Round(ahorroTotal * participacion, 2, MidpointRounding.AwayFromZero);
                if (ahorroItem > item.Descuento)
                {
                    item.Descuento = ahorroItem;
                    item.InsigniaPromocion = insignia;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                }
            }

            // Product ids are deduplicated because several lines can carry the same product.
            resultados.Add(new DtoResultadoEvaluacionPromocion
            {
                PromocionId = promo.PromocionId,
                NombrePromocion = promo.Nombre,
                Insignia = insignia,
                TotalDescuentoAplicado = ahorroTotal,
                ProductosAfectadosIds = globalCompatibles.Select(o => o.ProductoId).Distinct().ToList()
            });
        }

        /// <summary>
        /// Escalonada por volumen: para cada partida se elige la regla de mayor CantidadDisparador que la
        /// cantidad de la partida alcanza y se aplica su porcentaje de descuento.
        /// </summary>
        private static void AplicarEscalonadaPorVolumen(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // The limit counts units across all lines; a non-positive value means unlimited.
            decimal usosRestantes = promo.LimiteUsosPorTicket > 0 ? promo.LimiteUsosPorTicket : decimal.MaxValue;
            if (usosRestantes <= 0) return;

            foreach (var item in partidas)
            {
                if (usosRestantes <= 0) return;

                // Rules without a product apply to every line. The highest trigger the line
                // reaches wins. With tiers at 5 and 10 units, Cantidad 12 takes the 10-unit tier
                // and Cantidad 7 the 5-unit one.
                var regla = promo.Reglas
                    .Where(o => (string.IsNullOrEmpty(o.ProductoId) || o.ProductoId == item.ProductoId) && item.Cantidad >= o.CantidadDisparador)
                    .OrderByDescending(o => o.CantidadDisparador)
                    .FirstOrDefault();

                // A line that reaches no tier, or whose tier has no positive percentage, is
                // skipped.
                if (regla == null || !regla.ValorDescuento.HasValue || regla.ValorDescuento.Value <= 0) continue;

                decimal pctDescuento = regla.ValorDescuento.Value;
                decimal cantAplicable = item.Cantidad;
                if (promo.LimiteUsosPorTicket > 0) cantAplicable = Math.Min(cantAplicable, usosRestantes);
                if (cantAplicable <= 0) continue;

                decimal precioBase = ObtenerBaseCalculoYModo(promo, item).precioBase;
                // For example, 12 units at a base price of 10 with 8% give 12 × 10 × 0.08 = 9.60.
                decimal descuentoItem = Math.Round(cantAplicable * precioBase * (pctDescuento / 100m), 2, MidpointRounding.AwayFromZero);

                string insignia = string.Concat(Lang.T("promo.escalonada_label"), " ", pctDescuento.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.off_suffix"));
                if (promo.LimiteUsosPorTicket > 0) insignia = insignia + string.Concat(Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

                if (IntentarAplicarDescuento(promo, item, descuentoItem, insignia, cantAplicable))
                {
                    resultados.Add(new DtoResultadoEvaluacionPromocion
                    {
                        PromocionId = promo.PromocionId,
                        NombrePromocion = promo.Nombre,
                        Insignia = item.InsigniaPromocion ?? insignia,
                        TotalDescuentoAplicado = descuentoItem,
                        ProductosAfectadosIds = new List<string> { item.ProductoId }
                    });
                    if (promo.LimiteUsosPorTicket > 0) usosRestantes -= cantAplicable;
                }
            }
        }

        private static void AplicarMontoMinimoTicket(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // CantidadDisparador = monto mínimo del ticket; CantidadBeneficio = 1 indica porcentaje,
            // en otro caso ValorDescuento es un importe fijo.
            var regla0 = promo.Reglas.FirstOrDefault();
            // Only the first rule is read; a promotion without rules does nothing.
            if (regla0 == null) return;

            decimal montoRequisito = regla0.CantidadDisparador;
            // The threshold is compared with the sum of Importe over every line of the ticket, not
            // just the matching ones.
            decimal importeTotal = partidas.Sum(o => o.Importe);
            if (montoRequisito <= 0 || importeTotal < montoRequisito) return;
            if (!regla0.ValorDescuento.HasValue || regla0.ValorDescuento.Value <= 0) return;

            decimal valor = regla0.ValorDescuento.Value;
            // When CantidadBeneficio equals 1, ValorDescuento is a percentage; otherwise it is a
            // fixed amount capped at the ticket total. Take a total of 500 and a value of 10: that
            // is 50 with the percentage, or 10 as an amount.
            decimal descuento = regla0.CantidadBeneficio.HasValue && regla0.CantidadBeneficio.Value == 1m
                ? Math.Round(importeTotal * (valor / 100m), 2, MidpointRounding.AwayFromZero)
                : Math.Min(valor, importeTotal);
            if (descuento <= 0) return;

            string insignia = Lang.T("promo.monto_minimo_label");

            // The discount is spread over all lines in proportion to their Importe, written
            // directly and only when a line's share beats its current discount.
            foreach (var item in partidas)
            {
                if (importeTotal <= 0) continue;
                decimal participacion = item.Importe / importeTotal;
                decimal ahorroItem = Math.Round(descuento * participacion, 2, MidpointRounding.AwayFromZero);

                if (ahorroItem > item.Descuento)
                {
                    item.Descuento = ahorroItem;
                    item.InsigniaPromocion = insignia;
                    item.NombrePromocion = promo.Nombre;
                    item.PromocionId = promo.PromocionId;
                }
            }

            // The entry lists every distinct product on the ticket, because the whole ticket
            // qualified.
            resultados.Add(new DtoResultadoEvaluacionPromocion
            {
                PromocionId = promo.PromocionId,
                NombrePromocion = promo.Nombre,
                Insignia = insignia,
                TotalDescuentoAplicado = descuento,
                ProductosAfectadosIds = partidas.Select(o => o.ProductoId).Distinct().ToList()
            });
        }

        private static void AplicarProductoGancho(Promocion promo, IReadOnlyList<DtoItemTicket> partidas, List<DtoResultadoEvaluacionPromocion> resultados)
        {
            // Una regla es el disparador (producto que se compra) y otra el premio (producto con descuento).
            if (promo.Reglas.Count < 2) return;

            // The trigger is the rule whose GrupoCombinacion equals the localized trigger text, or
            // the first rule when none matches.
            var disparador = promo.Reglas.FirstOrDefault(o => o.GrupoCombinacion == Lang.T("promo.gancho_disparador")) ?? promo.Reglas[0];

            // The prize is another rule whose group is null or starts with "PREMIO". Failing that,
            // it is any rule other than the trigger.
            var premio = promo.Reglas.FirstOrDefault(o => !ReferenceEquals(o, disparador) && (o.GrupoCombinacion == null || o.GrupoCombinacion.StartsWith("PREMIO")))
                         ?? promo.Reglas.FirstOrDefault(o => !ReferenceEquals(o, disparador));

            // Validaciones de seguridad
            if (disparador == null || premio == null) return;
            // Both rules must name a product, and both products must be on the ticket.
            if (string.IsNullOrEmpty(disparador.ProductoId) || string.IsNullOrEmpty(premio.ProductoId)) return;

            // Buscar el item disparador en el ticket
            var dispItem = partidas.FirstOrDefault(o => o.ProductoId == disparador.ProductoId);
            // Buscar el item premio en el ticket
            var premItem = partidas.FirstOrDefault(o => o.ProductoId == premio.ProductoId);

            // Validaciones de presencia
            if (dispItem == null || premItem == null) return;

            // Validaciones de cantidad: se requiere el número de disparo
            decimal cantRequerida = disparador.CantidadDisparador > 0 ? disparador.CantidadDisparador : 1m;
            if (dispItem.Cantidad < cantRequerida) return;

            // Take a trigger line of Cantidad 5 with a required quantity of 2: that gives 2
            // activations. With 1 prize unit per activation, up to 2 prize units qualify. A prize
            // line of Cantidad 1 then receives the discount on 1 unit.
            int disparos = (int)(dispItem.Cantidad / cantRequerida);
            if (promo.LimiteUsosPorTicket > 0) disparos = Math.Min(disparos, promo.LimiteUsosPorTicket);
            if (disparos <= 0) return;

            // Unidades del premio que reciben descuento por cada disparo.
            decimal beneficioPorDisparo = premio.CantidadBeneficio.HasValue && premio.CantidadBeneficio.Value > 0 ? premio.CantidadBeneficio.Value : 1m;
            decimal maxUnidadesPremio = disparos * beneficioPorDisparo;
            decimal unidadesPremio = Math.Min(premItem.Cantidad, maxUnidadesPremio);
            if (unidadesPremio <= 0) return;

            decimal valor = premio.ValorDescuento ?? 0m;
            // The prize's group text selects how ValorDescuento is read; a missing group takes a
            // localized default, which then goes through the same checks.
            string grupo = premio.GrupoCombinacion ?? Lang.T("promo.gancho_grupo_default");
            decimal ahorroUnitario = 0m;
            string textoBase = string.Empty;
            // Trigger names longer than 15 characters are cut to their first 15 and given a
            // localized suffix, to keep the badge short.
            string nombreDisparador = !string.IsNullOrWhiteSpace(dispItem.Nombre)
                ? (dispItem.Nombre.Length > 15 ? string.Concat(dispItem.Nombre.Substring(0, 15), Lang.T("promo.nombre_corto_sufijo")) : dispItem.Nombre)
                : Lang.T("promo.gancho_disparador");
            decimal precioPremioBase = ObtenerBaseCalculoYModo(promo, premItem).precioBase;

            // The first branch whose localized text occurs in the group, ignoring case, wins.
            // Otherwise a positive value is read as a fixed amount off per unit.
            if (grupo.Contains(Lang.T("promo.gancho_grupo_precio"), StringComparison.OrdinalIgnoreCase))
            {
                // ValorDescuento = precio especial del premio
                if (valor > 0 && valor < precioPremioBase)
                {
                    // A special price is used only when it is below the base price. For example, a
                    // base of 30 with a special price of 20 saves 10 per unit.
                    ahorroUnitario = precioPremioBase - valor;
                    textoBase = string.Concat(Lang.T("promo.precio_fijo_label"), " $", valor.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.gancho_con"), nombreDisparador, Lang.T("promo.tech_sep"));
                }
            }
            else if (grupo.Contains(Lang.T("promo.gancho_grupo_porcentaje"), StringComparison.OrdinalIgnoreCase))
            {
                // ValorDescuento = porcentaje de descuento del premio
                if (valor > 0)
                {
                    // The percentage is capped at 100; at exactly 100 the badge uses the free-item
                    // text instead of the percentage text.
                    decimal pct = Math.Min(100m, valor);
                    ahorroUnitario = Math.Round(precioPremioBase * (pct / 100m), 2, MidpointRounding.AwayFromZero);
                    textoBase = pct < 100m
                        ? string.Concat(Lang.T("promo.descuento_label"), " ", pct.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.gancho_pct_con"), nombreDisparador, Lang.T("promo.tech_sep"))
                        : string.Concat(Lang.T("promo.gancho_gratis_con"), nombreDisparador, Lang.T("promo.tech_sep"));
                }
            }
            else if (valor > 0)
            {
                // ValorDescuento = importe fijo de descuento por unidad del premio
                ahorroUnitario = Math.Min(valor, precioPremioBase);
                textoBase = string.Concat(Lang.T("promo.descuento_label"), " $", ahorroUnitario.ToString(Lang.T("format.decimal_currency")), Lang.T("promo.gancho_con"), nombreDisparador, Lang.T("promo.tech_sep"));
            }

            // No positive per-unit saving means no branch produced a usable value, and the prize
            // line is left untouched.
            if (ahorroUnitario <= 0) return;

            decimal descuento = Math.Round(unidadesPremio * ahorroUnitario, 2, MidpointRounding.AwayFromZero);
            string textoInsignia = promo.LimiteUsosPorTicket <= 0
                ? textoBase
                : string.Concat(textoBase, Lang.T("promo.limit_prefix"), promo.LimiteUsosPorTicket.ToString(), Lang.T("promo.tech_sep"));

            // Only the prize line is modified. The trigger line keeps its own price and discount.
            if (IntentarAplicarDescuento(promo, premItem, descuento, textoInsignia, unidadesPremio))
            {
                resultados.Add(new DtoResultadoEvaluacionPromocion
                {
                    PromocionId = promo.PromocionId,
                    NombrePromocion = promo.Nombre,
                    Insignia = premItem.InsigniaPromocion ?? textoInsignia,
                    TotalDescuentoAplicado = descuento,
                    ProductosAfectadosIds = new List<string> { premItem.ProductoId }
                });
            }
        }

        /// <summary>
        /// Obtiene el resumen del kardex de una promoción.
        /// </summary>
        public async Task<ResultadoOperacion<DtoResumenKardexPromocion>> ObtenerResumenKardexAsync(string promocionId)
        {
            try
            {
                var resumen = await _repositorio.ObtenerResumenKardexAsync(promocionId);
                return ResultadoOperacion<DtoResumenKardexPromocion>.Exito(resumen, Lang.T("promo.resumen_kardex_ok"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoResumenKardexPromocion>.Falla(string.Concat(Lang.T("promo.error_obtener"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        public async Task<ResultadoOperacion<List<DtoMovimientoKardexPromocion>>> ObtenerMovimientosKardexAsync(string promocionId, int limite = 100)
        {
            try
            {
                // limite is forwarded unchanged, so the repository decides how many movements to
                // return; the default is 100.
                var movimientos = await _repositorio.ObtenerMovimientosKardexAsync(promocionId, limite);
                return ResultadoOperacion<List<DtoMovimientoKardexPromocion>>.Exito(movimientos, Lang.T("promo.kardex_ok"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<List<DtoMovimientoKardexPromocion>>.Falla(string.Concat(Lang.T("promo.error_obtener"), ex.Message), Lang.T("generic.error_bd"));
            }
        }

        /// <summary>
        /// Obtiene conteos de usos de promociones agrupados por PromocionId.
        /// </summary>
        public async Task<ResultadoOperacion<Dictionary<string, int>>> ObtenerConteoUsosPromocionesAsync(string negocioId)
        {
            try
            {
                // The dictionary comes straight from the repository and is returned as is; nothing
                // is filtered or merged here.
                var conteos = await _repositorio.ObtenerConteoUsosPromocionesAsync(negocioId);
                return ResultadoOperacion<Dictionary<string, int>>.Exito(conteos, Lang.T("promo.count_uses_ok"));
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<Dictionary<string, int>>.Falla(string.Concat(Lang.T("promo.error_obtener"), ex.Message), Lang.T("generic.error_bd"));
            }
        }
    }
}
