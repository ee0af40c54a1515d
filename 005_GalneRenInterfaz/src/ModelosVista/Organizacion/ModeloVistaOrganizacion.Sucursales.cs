/*
 * Manages the lifecycle of branches from the organization screen: opening a create or edit form,
 * filling its price-list options, saving with validation, and deactivating or reactivating a
 * branch. The open methods reset or copy the Form* properties and show the modal.
 * GuardarSucursalAsync then reads those same properties, checks name and prefix uniqueness through
 * the business repository, asks for confirmations, and either updates the branch or creates and
 * provisions it. Create, open and reactivate first consult the license service, using active
 * branch counts taken from _todasSucursales. Every save ends by reloading branches, refreshing
 * license metrics and notifying listeners.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion
{

    /// <summary>
    /// Scans the registers' prefixes, optionally only those of one branch, for a trailing "C" plus
    /// digits, takes the largest number and returns the next one. For example, "MATRIZ-C01" and
    /// "C07" give a maximum of 7, so the result is "C08". With no matching prefix the result is
    /// "C01".
    /// </summary>
    private string GenerarSiguientePrefijoCaja(string? sucursalId = null)
    {
        int maxNum = 0;
        // A null or empty branch id means registers of every branch are considered.
        var cajasDest = string.IsNullOrEmpty(sucursalId)
            ? Cajas
            : Cajas.Where(c => c.SucursalId == sucursalId);

        foreach (var c in cajasDest)
        {
            if (string.IsNullOrWhiteSpace(c.Prefijo)) continue;

            // Extraer el sufijo numérico del prefijo (ej. "MATRIZ-C01" → 1, "C02" → 2)
            var normalizado = c.Prefijo.Trim().TrimEnd('-').ToUpperInvariant();
            // The greedy ".*-" consumes up to the last dash, so "A-B-C12" yields 12. Trailing
            // dashes were trimmed and case was raised first, so "c03-" also matches. A prefix such
            // as "CX1" does not match.
            var match = System.Text.RegularExpressions.Regex.Match(normalizado, @"^(?:.*-)?C(\d+)$");
            // A digit run too large for an int fails TryParse and is ignored rather than throwing.
            if (match.Success && int.TryParse(match.Groups[1].Value, out int num))
            {
                if (num > maxNum) maxNum = num;
            }
        }

        // maxNum starts at zero and only grows, so the floor keeps the result at 1 or more.
        int siguienteNum = Math.Max(maxNum + 1, 1);
        // D2 is a minimum width: 3 becomes "C03", while 123 stays "C123".
        return $"C{siguienteNum:D2}";
    }

    [RelayCommand]
    public void AbrirModalNuevaSucursal()
    {
        // Counts only branches that are active and not soft-deleted. If the full list yields zero,
        // for example because it is not loaded yet, the visible Sucursales collection is counted
        // instead.
        int sucursalesActivasReales = _todasSucursales.Count(s => s.Activo && s.EliminadoEn == null);
        if (sucursalesActivasReales == 0) sucursalesActivasReales = Sucursales.Count(s => s.Activo && s.EliminadoEn == null);

        // The license check runs before any form state changes, so a refusal leaves the modal
        // closed and the previous form values untouched.
        if (!_servicioLicencia.PuedeAgregarSucursal(sucursalesActivasReales))
        {
            MostrarError($"Ha alcanzado el límite de sucursales de su plan ({_servicioLicencia.MaxSucursales}). Comuníquese con soporte para ampliar su plan.");
            return;
        }

        EsEdicionSucursal = false;
        FormSucursalId = string.Empty;
        FormSucursalNombre = string.Empty;
        FormSucursalPrefijo = GenerarSiguientePrefijoSucursal();
        FormSucursalDireccion = string.Empty;
        FormSucursalTelefono = string.Empty;
        // The very first branch of a business is pre-marked as principal.
        FormSucursalEsPrincipal = Sucursales.Count == 0;
        // Not awaited, so the lists arrive after the modal opens. The loader reads
        // EsEdicionSucursal only after its query completes, so it must already be false here for
        // the default list to be picked.
        _ = CargarListasPreciosFormularioAsync();
        FormSucursalCrearCajaInicial = true; // ON por defecto para sucursales operativas normales
        // These computed properties depend on the mode and the create-register flag, so the view
        // is told to re-read them.
        OnPropertyChanged(nameof(MostrarOpcionCrearCaja));
        OnPropertyChanged(nameof(EsCrearComoBodega));

        // Prellenar opciones de sucursales existentes para heredar catálogo (precios / reglas de stock)
        SucursalesParaReplicar.Clear();
        // Only Activo is checked here, not EliminadoEn, unlike the license count above.
        var sucursalesActivas = Sucursales.Where(s => s.Activo).ToList();
        if (sucursalesActivas.Count > 0)
        {
            // The suggested source is the principal branch or, failing that, the first active one.
            // It cannot be null because the list is non-empty.
            var origenSugerido = sucursalesActivas.FirstOrDefault(s => s.EsPrincipal) ?? sucursalesActivas.FirstOrDefault();
            foreach (var suc in sucursalesActivas)
            {
                SucursalesParaReplicar.Add(suc);
            }

            // Añadir opción adicional de aprovisionamiento en blanco
            SucursalesParaReplicar.Add(new Sucursal
            {
                SucursalId = string.Empty,
                Nombre = "No replicar (Iniciar con catálogo en blanco)"
            });
            // The extra entry has an empty SucursalId. Choosing it makes FormSucursalOrigenId
            // empty, which the save turns into a null source, meaning no catalog replication.
            TieneSucursalesParaReplicar = true;
            MostrarSeccionReplicacion = true;
            FormSucursalOrigenId = origenSugerido?.SucursalId ?? string.Empty;
        }
        else
        {
            TieneSucursalesParaReplicar = false;
            MostrarSeccionReplicacion = false;
            FormSucursalOrigenId = string.Empty;
        }

        // Called in both branches so the message also reflects the no-source case.
        ActualizarMensajeReplicacion(FormSucursalOrigenId);

        // Shown only after every form field has been set.
        ModalSucursalVisible = true;
    }

    [RelayCommand]
    public void AbrirModalEditarSucursal(Sucursal? sucursal)
    {
        // The command parameter may be null when nothing is selected.
        if (sucursal == null) return;

        EsEdicionSucursal = true;
        // Replication only applies when creating, so the section is hidden for edits.
        MostrarSeccionReplicacion = false;
        OnPropertyChanged(nameof(MostrarOpcionCrearCaja));
        OnPropertyChanged(nameof(EsCrearComoBodega));
        FormSucursalId = sucursal.SucursalId;
        FormSucursalNombre = sucursal.Nombre;
        FormSucursalPrefijo = sucursal.Prefijo;
        // Null address and phone become empty strings so the bound text boxes never hold null.
        FormSucursalDireccion = sucursal.Direccion ?? string.Empty;
        FormSucursalTelefono = sucursal.Telefono ?? string.Empty;
        FormSucursalEsPrincipal = sucursal.EsPrincipal;

        // Assigned synchronously so the form shows the current list before the async load. The
        // loader reassigns the same id, even when null, because it is in edit mode.
        FormSucursalListaPrecioDefaultId = sucursal.ListaPrecioDefaultId;
        _ = CargarListasPreciosFormularioAsync(sucursal.ListaPrecioDefaultId);

        ModalSucursalVisible = true;
    }

    /// <summary>
    /// Replaces ListasPreciosDisponibles with the business's lists and then sets the selected list
    /// id.
    /// </summary>
    private async Task CargarListasPreciosFormularioAsync(string? listaSeleccionadaId = null)
    {
        // Without a price-list repository the collection and selection are left as they were.
        if (_repositorioListas == null) return;
        try
        {
            var listas = await _repositorioListas.ListarPorNegocioAsync(_sesion.NegocioId, true);
            // Cleared only after the query succeeded, so a failing query leaves the previous lists
            // in place.
            ListasPreciosDisponibles.Clear();
            foreach (var l in listas)
            {
                ListasPreciosDisponibles.Add(l);
            }

            // In edit mode the given id is kept even when null, so a branch without a list stays
            // without one. When creating, the choice is the list flagged as default, else the
            // first list, else null when there are none.
            if (EsEdicionSucursal || !string.IsNullOrWhiteSpace(listaSeleccionadaId))
            {
                FormSucursalListaPrecioDefaultId = listaSeleccionadaId;
            }
            else
            {
                var predeterminadaAct = listas.FirstOrDefault(l => l.EsPredeterminada)?.ListaId
                                      ?? listas.FirstOrDefault()?.ListaId;
                FormSucursalListaPrecioDefaultId = predeterminadaAct;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the form keeps whatever lists and selection it had.
            Log.Warning(ex, "[ORGANIZACION] Error al cargar listas de precios para sucursal.");
        }
    }

    [RelayCommand]
    public void CerrarModalSucursal()
    {
        // Only hides the modal. Form values remain until the next open method resets them.
        ModalSucursalVisible = false;
    }

    [RelayCommand]
    public async Task GuardarSucursalAsync()
    {
        // Name presence is checked before any confirmation or repository call.
        if (string.IsNullOrWhiteSpace(FormSucursalNombre))
        {
            MostrarError("El nombre de la sucursal es obligatorio.");
            return;
        }

        if (FormSucursalEsPrincipal)
        {
            // When creating, FormSucursalId is empty, so any existing principal counts. When
            // editing, the branch being edited is excluded so re-saving the current principal asks
            // nothing. Declining cancels the whole save.
            var currentPrincipal = Sucursales.FirstOrDefault(x => x.EsPrincipal && (string.IsNullOrEmpty(FormSucursalId) || x.SucursalId != FormSucursalId));
            if (currentPrincipal != null)
            {
                bool txConfirm = Confirmar(
                    "Transferir Sucursal Principal (Matriz)",
                    $"Actualmente la sucursal '{currentPrincipal.Nombre}' está configurada como la Sucursal Principal del negocio.\n\nAl marcar esta sucursal, '{currentPrincipal.Nombre}' dejará de ser la matriz y esta sucursal asumirá la referencia principal para folios y administración general.\n\n¿Desea transferir la designación de Sucursal Principal?",
                    false,
                    "Transferir Matriz",
                    "Cancelar");
                if (!txConfirm) return;
            }
        }

        // The finally block inside runs on every exit from the try, including validation errors
        // and declined confirmations, so the modal always closes and data always reloads.
        await EjecutarSeguroAsync(async () =>
        {
            try
            {
                var negocioId = _sesion.NegocioId;

                // A blank prefix is generated. Otherwise it is trimmed, trailing dashes are
                // removed and it is upper-cased, so " norte- " becomes "NORTE".
                var prefijoNormalizado = string.IsNullOrWhiteSpace(FormSucursalPrefijo)
                    ? GenerarSiguientePrefijoSucursal()
                    : FormSucursalPrefijo.Trim().TrimEnd('-').ToUpperInvariant();

                // Input made only of dashes, such as "--", normalizes to empty and is replaced by
                // a generated prefix.
                if (string.IsNullOrWhiteSpace(prefijoNormalizado))
                {
                    prefijoNormalizado = GenerarSiguientePrefijoSucursal();
                }

                var nombreNormalizado = FormSucursalNombre.Trim();

                // Validar duplicidad de nombre en sucursales
                bool existeNombre = await _repositorioNegocio.ExisteNombreSucursalAsync(nombreNormalizado, negocioId, EsEdicionSucursal ? FormSucursalId : null);
                // In edit mode the branch's own id is excluded, so keeping the same name does not
                // collide with itself.
                if (existeNombre)
                {
                    MostrarError($"Ya existe una sucursal llamada '{nombreNormalizado}' en tu negocio. Por favor, asigna un nombre distintivo (por ejemplo: 'Sucursal Norte').");
                    return;
                }

                // Validar duplicidad de prefijo/folio en sucursales
                bool existePrefijo = await _repositorioNegocio.ExistePrefijoSucursalAsync(prefijoNormalizado, negocioId, EsEdicionSucursal ? FormSucursalId : null);
                // Prefix uniqueness is checked against the normalized value, with the same
                // self-exclusion as the name check.
                if (existePrefijo)
                {
                    MostrarError($"El prefijo de folio '{prefijoNormalizado}' ya está en uso por otra sucursal. Cada sucursal debe contar con un prefijo único para foliar sus operaciones.");
                    return;
                }

                if (EsEdicionSucursal)
                {
                    // Guardar la referencia a la sucursal anterior antes de que pueda ser modificada
                    var sucursalAnterior = Sucursales.FirstOrDefault(x => x.SucursalId == FormSucursalId);
                    // The previous list comes from the in-memory collection and is null if the
                    // branch is not found there.
                    string? listaAnteriorId = sucursalAnterior?.ListaPrecioDefaultId;
                    string? listaNuevaId = FormSucursalListaPrecioDefaultId;

                    // Confirmación para cambio de tarifa de sucursal
                    if (!string.Equals(listaAnteriorId, listaNuevaId, StringComparison.OrdinalIgnoreCase))
                    {
                        // Obtener el nombre de la lista predeterminada real de la base de datos
                        var nombrePredeterminada = "Predeterminada";
                        // The fallback label is used when there is no repository or when the
                        // default list has no name.
                        if (_repositorioListas != null)
                        {
                            var def = await _repositorioListas.ObtenerPredeterminadaAsync(negocioId);
                            if (!string.IsNullOrWhiteSpace(def?.Nombre))
                            {
                                nombrePredeterminada = def.Nombre;
                            }
                        }

                        var listaDestino = ListasPreciosDisponibles.FirstOrDefault(l => l.ListaId == listaNuevaId);
                        var listaOrigen = ListasPreciosDisponibles.FirstOrDefault(l => l.ListaId == listaAnteriorId);
                        // Each display name falls back to the raw id, and then to the default
                        // list's name when the id is blank. For example, a new id missing from
                        // ListasPreciosDisponibles is shown as the id itself.
                        var nombreNueva = listaDestino?.Nombre ?? (!string.IsNullOrWhiteSpace(listaNuevaId) ? listaNuevaId : nombrePredeterminada);
                        var nombreAnterior = listaOrigen?.Nombre ?? (!string.IsNullOrWhiteSpace(listaAnteriorId) ? listaAnteriorId! : nombrePredeterminada);

                        // Detectar turnos de caja activos en las cajas de esta sucursal
                        var cajasConTurnoAbierto = new List<string>();
                        // Open-shift detection is skipped entirely without a cash service, and
                        // then no warning is added.
                        if (_servicioCaja != null)
                        {
                            // In-memory registers are used first. The database is queried only
                            // when none of this branch are loaded.
                            var cajasSucursal = _todasCajas.Where(c => string.Equals(c.SucursalId, FormSucursalId, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (cajasSucursal.Count == 0)
                            {
                                // Consultar la base de datos cuando no hay cajas de la sucursal en memoria
                                cajasSucursal = (await _repositorioNegocio.ListarCajasPorSucursalAsync(FormSucursalId, false))?.ToList() ?? new List<Caja>();
                            }
                            foreach (var cajaSuc in cajasSucursal)
                            {
                                // Registers are queried one at a time. A register counts as having
                                // an open shift only when the call succeeds and returns data, and
                                // failed lookups are simply skipped.
                                var turnoSurResult = await _servicioCaja.ObtenerTurnoActivoAsync(cajaSuc.CajaId);
                                if (turnoSurResult.IsExito && turnoSurResult.Datos != null)
                                {
                                    cajasConTurnoAbierto.Add(cajaSuc.Nombre);
                                }
                            }
                        }

                        var txMsg = new System.Text.StringBuilder();
                        txMsg.AppendLine($"¿Deseas cambiar la tarifa de la sucursal '{FormSucursalNombre.Trim()}' de '{nombreAnterior}' a '{nombreNueva}'?");
                        txMsg.AppendLine();
                        txMsg.AppendLine("Al aplicar este cambio:");
                        txMsg.AppendLine($"• Todas las cajas de cobro de esta sucursal comenzarán a vender con los precios de '{nombreNueva}'.");
                        txMsg.AppendLine($"• Los productos que no tengan precio asignado en esta lista se cobrarán con la tarifa predeterminada '{nombrePredeterminada}' del negocio.");
                        txMsg.AppendLine("• Los tickets y cortes ya realizados no se modificarán (su histórico permanece seguro).");
                        // The operational warning is appended only when at least one register
                        // reported an open shift.
                        if (cajasConTurnoAbierto.Count > 0)
                        {
                            txMsg.AppendLine();
                            txMsg.AppendLine($"[AVISO OPERATIVO] Se detectaron turnos de cobro abiertos en: {string.Join(", ", cajasConTurnoAbierto)}.");
                            txMsg.AppendLine("• Si algún cajero tiene artículos en pantalla, los precios se recalcularán a la nueva tarifa.");
                            txMsg.AppendLine("• Los cobros ya finalizados durante el turno conservan su importe sin alteraciones.");
                            txMsg.AppendLine("• Recomendación: Si deseas que todo el turno opere con precios uniformes, realiza el cambio al cerrar el turno.");
                        }

                        // Declining returns early, and the outer finally still closes the modal
                        // and reloads.
                        if (!Confirmar(
                                "Cambiar Tarifa de la Sucursal",
                                txMsg.ToString(),
                                false,
                                "Cambiar Tarifa",
                                "Cancelar"))
                        {
                            return;
                        }
                    }

                    // A new entity is built from the form instead of modifying the listed one, and
                    // Activo is always set to true.
                    var sucursal = new Sucursal
                    {
                        SucursalId = FormSucursalId,
                        NegocioId = negocioId,
                        Nombre = FormSucursalNombre.Trim(),
                        Prefijo = prefijoNormalizado,
                        Direccion = FormSucursalDireccion?.Trim(),
                        Telefono = FormSucursalTelefono?.Trim(),
                        EsPrincipal = FormSucursalEsPrincipal,
                        ListaPrecioDefaultId = FormSucursalListaPrecioDefaultId,
                        Activo = true
                    };

                    await _repositorioNegocio.ActualizarSucursalAsync(sucursal);

                    // ── Refrescar contexto de sesión en memoria si se editó la sucursal actual de la terminal ──
                    if (string.Equals(sucursal.SucursalId, _sesion.SucursalId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(sucursal.SucursalId, _sesion.SucursalGlobalActivaId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(sucursal.SucursalId, SucursalTerminalId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The terminal branch and the global active branch are refreshed
                        // independently, since they may differ. A match only on SucursalTerminalId
                        // skips both session calls but still runs the config and register steps
                        // below.
                        if (string.Equals(sucursal.SucursalId, _sesion.SucursalId, StringComparison.OrdinalIgnoreCase))
                        {
                            _sesion.ActualizarCajaYSucursal(_sesion.CajaId, _sesion.CajaNombre, sucursal.SucursalId, sucursal.Nombre);
                        }
                        if (string.Equals(sucursal.SucursalId, _sesion.SucursalGlobalActivaId, StringComparison.OrdinalIgnoreCase))
                        {
                            _sesion.CambiarSucursalGlobal(sucursal.SucursalId, sucursal.Nombre);
                        }

                        // Sincronizar el nombre de sucursal guardado en la configuración de la terminal local
                        try
                        {
                            // Errors reading or writing the local terminal configuration are
                            // swallowed so that the already-saved branch is not reported as
                            // failed.
                            var config = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                            if (string.Equals(config.TerminalSucursalId, sucursal.SucursalId, StringComparison.OrdinalIgnoreCase))
                            {
                                config.TerminalSucursalNombre = sucursal.Nombre;
                                config.Guardar();
                            }
                        }
                        catch { }

                        // Actualizar memoria local blanda de UI para refresco inmediato en pantalla
                        var cajasAfectadas = _todasCajas.Where(c => string.Equals(c.SucursalId, sucursal.SucursalId, StringComparison.OrdinalIgnoreCase));
                        // Renames the branch on loaded registers so the screen reflects it before
                        // the reload finishes.
                        foreach (var c in cajasAfectadas)
                        {
                            c.SucursalNombre = sucursal.Nombre;
                        }

                        _notificador?.NotificarSesionUsuarioCambiada();
                    }

                    MostrarExito($"[OK] Sucursal '{sucursal.Nombre}' actualizada.");
                }
                else
                {
                    // Validar límite de plan
                    int sucursalesActivasReales = _todasSucursales.Count(s => s.Activo && s.EliminadoEn == null);

                    // Unlike the modal opener, this check has no fallback to Sucursales, so a zero
                    // count from the full list is used as is.
                    if (!_servicioLicencia.PuedeAgregarSucursal(sucursalesActivasReales))
                    {
                        MostrarError($"Ha alcanzado el límite de sucursales de su plan ({_servicioLicencia.MaxSucursales}). Comuníquese con soporte para ampliar su plan.");
                        return;
                    }

                    // No SucursalId is set here. The create-and-provision call receives the entity
                    // without one.
                    var sucursal = new Sucursal
                    {
                        NegocioId = negocioId,
                        Nombre = FormSucursalNombre.Trim(),
                        Prefijo = prefijoNormalizado,
                        Direccion = FormSucursalDireccion?.Trim(),
                        Telefono = FormSucursalTelefono?.Trim(),
                        EsPrincipal = FormSucursalEsPrincipal,
                        ListaPrecioDefaultId = FormSucursalListaPrecioDefaultId,
                        Activo = true
                    };

                    // An empty source, including the "no replicate" entry, becomes null.
                    var sucursalOrigenId = string.IsNullOrWhiteSpace(FormSucursalOrigenId) ? null : FormSucursalOrigenId;
                    var resultadoCrear = await _repositorioNegocio.CrearYAprovisionarSucursalAsync(
                        sucursal,
                        sucursalOrigenId,
                        FormSucursalCrearCajaInicial);

                    // Without an initial register the warehouse message is shown even if a source
                    // was chosen. With a register, the message depends on whether a source was
                    // used, and the source's name is looked up in the replication options with
                    // "origen" as the fallback.
                    if (resultadoCrear.EsExitoso)
                    {
                        if (!FormSucursalCrearCajaInicial)
                        {
                            MostrarExito($"[OK] Sucursal '{sucursal.Nombre}' creada exitosamente como Bodega / Almacén de resguardo (sin caja de cobro). Podrá registrar compras y traspasos.");
                        }
                        else if (string.IsNullOrWhiteSpace(sucursalOrigenId))
                        {
                            MostrarExito($"[OK] Sucursal '{sucursal.Nombre}' creada con Caja 1 e inventario base listos para operar.");
                        }
                        else
                        {
                            var nombreOrigen = SucursalesParaReplicar.FirstOrDefault(x => x.SucursalId == sucursalOrigenId)?.Nombre ?? "origen";
                            MostrarExito($"[OK] Sucursal '{sucursal.Nombre}' creada con éxito. Se aprovisionó Caja 1 y se replicaron los precios y reglas de stock desde '{nombreOrigen}'.");
                        }
                    }
                    else
                    {
                        // A failed creation surfaces the repository's message, and the finally
                        // block still reloads.
                        MostrarError(resultadoCrear.Mensaje);
                    }
                }
            }
            finally
            {
                // Order matters here: branches are reloaded before license metrics are recomputed,
                // and only then are other views notified of branch and catalog changes.
                ModalSucursalVisible = false;
                await CargarSucursalesAsync();
                ActualizarMetricasLicencia();
                _notificador?.NotificarSucursalesModificadas();
                _notificador?.NotificarCatalogoModificado();
            }
        }, "Ocurrió un error al procesar la solicitud", null);
    }

    [RelayCommand]
    public async Task EliminarSucursalAsync(Sucursal? sucursal)
    {
        if (sucursal == null) return;
        // The principal branch and the branch this session works in are refused before any
        // repository call.
        if (sucursal.EsPrincipal)
        {
            MostrarError("No es posible eliminar ni desactivar la sucursal principal del negocio.");
            return;
        }

        if (string.Equals(sucursal.SucursalId, _sesion.SucursalId, StringComparison.OrdinalIgnoreCase))
        {
            MostrarError("No puede desactivar o eliminar la sucursal en la que se encuentra trabajando actualmente. Cambie de sucursal antes de proceder.");
            return;
        }

        await EjecutarSeguroAsync(async () =>
        {
            // The repository validation runs before the confirmation, so the user is not asked
            // about a branch that cannot be taken down.
            var resultadoBaja = await _repositorioNegocio.ValidarBajaSucursalAsync(sucursal.SucursalId);
            if (!resultadoBaja.EsExitoso)
            {
                MostrarError(resultadoBaja.Mensaje);
                return;
            }

            bool confirm = Confirmar(
                "Desactivar Sucursal",
                $"¿Desea dar de baja la sucursal '{sucursal.Nombre}'?\n\nAl desactivarla:\n• No estará disponible para realizar cobros ni ventas.\n• Sus terminales de cobro asociadas quedarán inactivas.\n• Todos sus reportes y registros históricos permanecerán seguros y protegidos.",
                true,
                "Desactivar Sucursal",
                "Cancelar");
            if (!confirm) return;

            // The branch is deactivated rather than removed, which is why the reactivate command
            // can restore it.
            var resultado = await _repositorioNegocio.DesactivarSucursalAsync(sucursal.SucursalId);
            if (resultado.EsExitoso)
            {
                MostrarExito($"[OK] Sucursal '{sucursal.Nombre}' desactivada exitosamente.");
            }
            else
            {
                MostrarError(resultado.Mensaje);
            }

            // Reloading happens after both success and failure, but not after a refused validation
            // or a declined confirmation.
            await CargarSucursalesAsync();
            ActualizarMetricasLicencia();
            _notificador?.NotificarSucursalesModificadas();
        }, "Ocurrió un error al procesar la solicitud", null);
    }

    [RelayCommand]
    public async Task ReactivarSucursalAsync(Sucursal? sucursal)
    {
        if (sucursal == null) return;

        // Same counting rule as the create modal, including the fallback to the visible collection
        // when the full list yields zero.
        int sucursalesActivasReales = _todasSucursales.Count(s => s.Activo && s.EliminadoEn == null);
        if (sucursalesActivasReales == 0) sucursalesActivasReales = Sucursales.Count(s => s.Activo && s.EliminadoEn == null);

        if (!_servicioLicencia.PuedeAgregarSucursal(sucursalesActivasReales))
        {
            MostrarError($"No es posible reactivar la sucursal '{sucursal.Nombre}'. Ha alcanzado el límite máximo de sucursales permitidas en su plan ({sucursalesActivasReales} de {_servicioLicencia.MaxSucursales}). Para reactivarla, primero desactive otra sucursal o actualice su licencia.");
            return;
        }

        int cajasActivasReales = _todasCajas.Count(c => c.Activo && c.EliminadoEn == null);
        // Active registers are counted the same way, falling back to Cajas when the full list
        // yields zero.
        if (cajasActivasReales == 0) cajasActivasReales = Cajas.Count(c => c.Activo && c.EliminadoEn == null);

        // For example, with 3 active registers, a branch holding 2 and MaxCajas of 4, 3 + 2 = 5
        // exceeds 4 and reactivation is refused. A branch with no registers skips this check.
        if (sucursal.TotalCajas > 0 && (cajasActivasReales + sucursal.TotalCajas) > _servicioLicencia.MaxCajas)
        {
            MostrarError($"No es posible reactivar la sucursal '{sucursal.Nombre}' porque habilitaría {sucursal.TotalCajas} caja(s), superando el límite de terminales de su plan ({cajasActivasReales + sucursal.TotalCajas} de {_servicioLicencia.MaxCajas}). Desactive cajas en otras sucursales o amplíe su licencia antes de continuar.");
            return;
        }

        // Both limit checks run before the confirmation, and the message shows the count the
        // branch would bring the plan to.
        if (!Confirmar("Reactivar Sucursal",
            $"¿Desea reactivar la sucursal '{sucursal.Nombre}'?\n\nAl reactivarla:\n• Volverá a estar disponible para operar, realizar cobros y consultar inventario.\n• Sus terminales de cobro asociadas se habilitarán nuevamente.\n• Pasará a ocupar {sucursalesActivasReales + 1} de las {_servicioLicencia.MaxSucursales} sucursales activas de su plan.",
            false, "Reactivar Sucursal", "Cancelar"))
        {
            return;
        }

        await EjecutarSeguroAsync(async () =>
        {
            var resultado = await _repositorioNegocio.ReactivarSucursalAsync(sucursal.SucursalId);
            if (resultado.EsExitoso)
            {
                MostrarExito($"[OK] Sucursal '{sucursal.Nombre}' reactivada exitosamente.");
                // Only on success are branches and the registers of the current filter reloaded,
                // with a null filter when no branch is selected. Metrics are then refreshed and
                // listeners notified.
                await CargarSucursalesAsync();
                await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
                ActualizarMetricasLicencia();
                _notificador?.NotificarSucursalesModificadas();
            }
            else
            {
                MostrarError(resultado.Mensaje);
            }
        }, "Ocurrió un error al procesar la solicitud", null);
    }
}
