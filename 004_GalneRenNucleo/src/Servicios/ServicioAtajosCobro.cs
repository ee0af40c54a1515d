/*
 * Loads, saves and resets each business's keyboard shortcuts for the main point-of-sale screen and
 * the charge modal, with a shortcut repository as the store. Every method except
 * ObtenerAtajosOcupadosAsync catches exceptions and returns a ResultadoOperacion. Failures from
 * exceptions are labelled Error, and validation rejections are labelled Fallo. A blank business id
 * makes load and reset return built-in defaults without touching the repository, while save
 * rejects it. Saving checks in three layers (the configuration's own collision rule, duplicate
 * keys inside the modal, then keys already stored) before it writes a single key.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

public class ServicioAtajosCobro : IServicioAtajosCobro
{
    private readonly IRepositorioAtajosTeclado _repositorio;
    private readonly IServicioFormaPago _servicioFormaPago;

    /// <summary>
    /// servicioFormaPago defaults to null when the caller leaves it out, and it is stored as given.
    /// </summary>
    public ServicioAtajosCobro(IRepositorioAtajosTeclado repositorio, IServicioFormaPago servicioFormaPago = null)
    {
        _repositorio = repositorio;
        _servicioFormaPago = servicioFormaPago;
    }

    public async Task<ResultadoOperacion<ConfiguracionAtajosCobro>> ObtenerConfiguracionAsync(string negocioId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<ConfiguracionAtajosCobro>.Exito(ConfiguracionAtajosCobro.CrearPredeterminada());

            // Inicialización perezosa de los atajos predeterminados.
            await _repositorio.SembrarPredeterminadosSiNoExistenAsync(negocioId);

            // Seeding runs first, so a business with no stored rows still gets entries on its
            // first load. Both contexts are then concatenated so DesdeLista gets POS and modal
            // rows as one sequence.
            var atajosPOS = await _repositorio.ListarPorContextoAsync(negocioId, ContextoAtajo.PosPrincipal);
            var atajosModal = await _repositorio.ListarPorContextoAsync(negocioId, ContextoAtajo.ModalCobro);

            var config = ConfiguracionAtajosCobro.DesdeLista(atajosPOS.Concat(atajosModal));

            return ResultadoOperacion<ConfiguracionAtajosCobro>.Exito(config);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<ConfiguracionAtajosCobro>.Falla(
                "Error al cargar la configuración de atajos: " + ex.Message, EtiquetasOperacion.Error);
        }
    }

    /// <summary>
    /// A null config throws at ValidarColisiones, and the catch turns that into an Error-labelled
    /// failure.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> GuardarConfiguracionAsync(string negocioId, ConfiguracionAtajosCobro config)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<bool>.Falla("Negocio no válido.", EtiquetasOperacion.Fallo);

            var error = config.ValidarColisiones();
            if (!string.IsNullOrEmpty(error))
                return ResultadoOperacion<bool>.Falla(error, EtiquetasOperacion.Fallo);

            // ⚙️ Dentro del Modal Cobrar NO puede haber la misma tecla repetida.
            // Tarjeta y A Crédito se omiten cuando están vacíos.
            var asignacionesModal = new List<(string Tecla, string Accion)>
            {
                (config.ModalConfirmar, "Confirmar Venta (POS_MODAL_COBRO)")
            };
            if (!string.IsNullOrWhiteSpace(config.ModalTarjeta)) asignacionesModal.Add((config.ModalTarjeta, "Tarjeta (POS_MODAL_COBRO)"));
            if (!string.IsNullOrWhiteSpace(config.ModalCredito)) asignacionesModal.Add((config.ModalCredito, "A Crédito (POS_MODAL_COBRO)"));

            // Keys are trimmed and compared case-insensitively. For example, ModalConfirmar
            // "Enter" and ModalTarjeta " enter" form one group of two, which fails and lists both
            // action labels. The group key comes from the first entry, "Enter".
            var duplicadoModal = asignacionesModal
                .GroupBy(p => p.Tecla.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);

            if (duplicadoModal != null)
            {
                var etiquetas = string.Join(", ", duplicadoModal.Select(a => $"'{a.Accion}'"));
                return ResultadoOperacion<bool>.Falla(
                    $"Tecla duplicada en el Modal Cobrar: la tecla '{duplicadoModal.Key}' está asignada a varias acciones ({etiquetas}). Use una tecla distinta para cada acción.",
                    EtiquetasOperacion.Fallo);
            }

            // The order of this array sets the order of both the conflict checks and the writes.
            // Each tuple is context, action key and new key.
            var atajosAValidar = new[]
            {
                // pos_principal — un caso por cada acción, con su clave de acción.
                (ContextoAtajo.PosPrincipal, "cobrar", config.Cobrar),
                (ContextoAtajo.PosPrincipal, "buscar", config.BuscarArticulo),
                (ContextoAtajo.PosPrincipal, "articulo_comun", config.ArticuloComun),
                (ContextoAtajo.PosPrincipal, "historial_tickets", config.HistorialTickets),
                (ContextoAtajo.PosPrincipal, "en_espera", config.EnEspera),
                (ContextoAtajo.PosPrincipal, "entrada_efectivo", config.EntradaEfectivo),
                (ContextoAtajo.PosPrincipal, "salida_gasto", config.SalidaGasto),
                (ContextoAtajo.PosPrincipal, "bascula", config.Bascula),
                (ContextoAtajo.PosPrincipal, "verificador_precios", config.VerificadorPrecios),
                (ContextoAtajo.PosPrincipal, "cancelar_ticket", config.CancelarTicket),
                (ContextoAtajo.PosPrincipal, "bloquear", config.Bloquear),
                (ContextoAtajo.PosPrincipal, "devolucion_envases", config.DevolucionEnvases),
                (ContextoAtajo.PosPrincipal, "devolucion_venta", config.DevolucionVenta),

                // Modal Cobrar (modal_cobro).
                (ContextoAtajo.ModalCobro, "modal_tarjeta", config.ModalTarjeta),
                (ContextoAtajo.ModalCobro, "modal_credito", config.ModalCredito),
                (ContextoAtajo.ModalCobro, "modal_confirmar", config.ModalConfirmar)
            };

            // Every shortcut is checked first. A rejection returns at once, and nothing is
            // written unless all of them pass. A key still held by an action that this save
            // rewrites does not count as taken; the checks above keep the new keys apart.
            var accionesGuardadas = atajosAValidar.Select(a => (a.Item1, a.Item2)).ToHashSet();
            // A key is rejected only if the repository reports it taken and a stored row in the
            // same context holds exactly that key for an action outside this save. For example, if
            // stored bascula holds F4 and the new config gives cobrar F4 and bascula F9, then
            // bascula is in accionesGuardadas and the save goes on. This stored-key match is
            // case-sensitive, unlike the modal check.
            foreach (var (ctx, accion, tecla) in atajosAValidar)
            {
                if (await _repositorio.TeclaOcupadaAsync(negocioId, tecla, ctx, accion)
                    && (await _repositorio.ListarPorContextoAsync(negocioId, ctx))
                        .Any(a => a.Tecla == tecla && !accionesGuardadas.Contains((ctx, a.ClaveAccion))))
                    return ResultadoOperacion<bool>.Falla(
                        $"La combinación '{tecla}' ya está asignada a otra función en este contexto.", EtiquetasOperacion.Fallo);
            }

            // Writes run one at a time. If one throws, the earlier writes stay in place, since
            // this method does not undo them, and the exception is reported as an Error failure.
            foreach (var (ctx, accion, tecla) in atajosAValidar)
            {
                await _repositorio.ActualizarTeclaAsync(negocioId, accion, ctx, tecla);
            }

            return ResultadoOperacion<bool>.Exito(true, "Configuración de atajos guardada exitosamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla("Error al guardar la configuración: " + ex.Message, EtiquetasOperacion.Error);
        }
    }

    public async Task<ResultadoOperacion<ConfiguracionAtajosCobro>> RestablecerPredeterminadosAsync(string negocioId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<ConfiguracionAtajosCobro>.Exito(ConfiguracionAtajosCobro.CrearPredeterminada());

            // Both contexts are reset. The returned object is built fresh by CrearPredeterminada
            // and is not read back from the repository.
            await _repositorio.RestablecerPredeterminadosAsync(negocioId, ContextoAtajo.PosPrincipal);
            await _repositorio.RestablecerPredeterminadosAsync(negocioId, ContextoAtajo.ModalCobro);

            return ResultadoOperacion<ConfiguracionAtajosCobro>.Exito(
                ConfiguracionAtajosCobro.CrearPredeterminada(), "Atajos restablecidos a los valores de fábrica.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<ConfiguracionAtajosCobro>.Falla(
                "Error al restablecer predeterminados: " + ex.Message, EtiquetasOperacion.Error);
        }
    }

    /// <summary>
    /// Only keys from the main POS context are returned. There is no try here, so repository
    /// exceptions reach the caller.
    /// </summary>
    public async Task<IEnumerable<string>> ObtenerAtajosOcupadosAsync(string negocioId)
    {
        if (string.IsNullOrWhiteSpace(negocioId))
            return Array.Empty<string>();

        var pos = await _repositorio.ListarPorContextoAsync(negocioId, ContextoAtajo.PosPrincipal);
        // Blank or whitespace keys are dropped. The filtering is deferred and runs only when the
        // caller enumerates the result.
        return pos.Select(c => c.Tecla).Where(t => !string.IsNullOrWhiteSpace(t));
    }
}
