/*
 * Coordinates branch-to-branch stock transfers through their life: dispatch, lookup, reception,
 * cancellation and ticket data. Each public method checks its input and fills blank business,
 * branch or user ids from the session. It then calls the transfer repository and wraps the outcome
 * in a ResultadoOperacion, turning any thrown exception into a failure whose message ends with the
 * exception text. Methods that change stock then fire the optional change notifier and write an
 * optional audit event. A failed audit write is swallowed, so the operation still reports success.
 * Receiving and cancelling both require the stored transfer to be EnTransito.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

public class ServicioTraspaso : IServicioTraspaso
{
    private readonly IRepositorioTraspaso repositorioTraspaso;
    /// <summary>
    /// Optional; used only when building print data, to look up the business name, and a null value
    /// leaves the default name in place.
    /// </summary>
    private readonly IRepositorioNegocio repositorioNegocio;
    /// <summary>
    /// Optional; when null, dispatch, reception and cancellation skip writing their audit event.
    /// </summary>
    private readonly IRepositorioAuditoria repositorioAuditoria;
    /// <summary>
    /// Optional; called after each successful dispatch, reception and cancellation, and skipped
    /// when null through the null-conditional call.
    /// </summary>
    private readonly IServicioNotificacionCambios notificador;
    /// <summary>
    /// Supplies the default business, branch and user ids whenever a caller leaves them blank, and
    /// the branch used to decide who may receive or cancel.
    /// </summary>
    private readonly IAppSesion sesion;

    /// <summary>
    /// Only the transfer repository and session are positional parameters; the other three default
    /// to null and may be omitted.
    /// </summary>
    public ServicioTraspaso(
        IRepositorioTraspaso repositorioTraspaso,
        IAppSesion sesion,
        IRepositorioNegocio repositorioNegocio = null,
        IRepositorioAuditoria repositorioAuditoria = null,
        IServicioNotificacionCambios notificador = null)
    {
        this.repositorioTraspaso = repositorioTraspaso;
        this.sesion = sesion;
        this.repositorioNegocio = repositorioNegocio;
        this.repositorioAuditoria = repositorioAuditoria;
        this.notificador = notificador;
    }

    public async Task<ResultadoOperacion<DtoTraspaso>> DespacharTraspasoAsync(DtoCrearTraspaso dto) // Despacha un traspaso entre sucursales.
    {
        try
        {
            // Checks run in a fixed order and the first failure returns: null dto, blank origin,
            // blank destination, same branch, no lines, then each line. Every input failure passes
            // aj as the second argument, while not-found cases elsewhere use dK, state or branch
            // rules use li and caught exceptions use dm.
            if (dto == null)
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAo(), DtoLenguaje.Instancia.aj());
            }

            if (string.IsNullOrWhiteSpace(dto.SucursalOrigenId))
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAp(), DtoLenguaje.Instancia.aj());
            }

            if (string.IsNullOrWhiteSpace(dto.SucursalDestinoId))
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAq(), DtoLenguaje.Instancia.aj());
            }

            // Compares trimmed ids ignoring case, so origin "S1 " and destination "s1" are
            // rejected as the same branch; the untrimmed values are what later reach the
            // repository.
            if (string.Equals(dto.SucursalOrigenId.Trim(), dto.SucursalDestinoId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAr(), DtoLenguaje.Instancia.aj());
            }

            if (dto.Partidas == null || dto.Partidas.Count == 0)
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAs(), DtoLenguaje.Instancia.aj());
            }

            // Lines are tested in order and the first bad one ends the call; a quantity of 0 or
            // -2.5 fails and 0.001 passes, and two lines with the same ProductoId are not rejected
            // here.
            foreach (DtoCrearTraspasoPartida e in dto.Partidas)
            {
                if (string.IsNullOrWhiteSpace(e.ProductoId))
                {
                    return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAt(), DtoLenguaje.Instancia.aj());
                }

                if (e.Cantidad <= 0m)
                {
                    return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAu(), DtoLenguaje.Instancia.aj());
                }
            }

            // These defaults are written into the caller's dto object, so the caller sees the
            // filled ids after the call and the repository receives them too.
            if (string.IsNullOrWhiteSpace(dto.NegocioId))
            {
                dto.NegocioId = this.sesion.NegocioId; // Normaliza el negocio cuando no viene explícito.
            }

            if (string.IsNullOrWhiteSpace(dto.UsuarioEnvioId))
            {
                dto.UsuarioEnvioId = this.sesion.UsuarioId; // Normaliza el usuario cuando no viene explícito.
            }

            // The folio is scoped by business and origin branch, which is why the business default
            // above must be settled before this call.
            string folio = await this.repositorioTraspaso.GenerarFolioAsync(dto.NegocioId, dto.SucursalOrigenId); // Genera el folio antes de crear la cabecera.
            DtoTraspaso dtoTraspaso = await this.repositorioTraspaso.CrearTraspasoAsync(dto, folio);
            // Notification fires only after creation returns; if GenerarFolioAsync or
            // CrearTraspasoAsync throws, the outer catch returns a failure and nothing is notified
            // or audited.
            this.notificador?.NotificarStockModificado();
            if (this.repositorioAuditoria != null)
            {
                // Audit errors are swallowed so a transfer that was already created is still
                // reported as a success. The event text joins the folio, both branch names and
                // TotalArticulos formatted with the gb format string.
                try
                {
                    await this.repositorioAuditoria.RegistrarEventoAsync(
                        dto.UsuarioEnvioId,
                        DtoLenguaje.Instancia.gT(),
                        DtoLenguaje.Instancia.dAv(),
                        dtoTraspaso.TraspasoId,
                        DtoLenguaje.Instancia.dAw() + dtoTraspaso.Folio + DtoLenguaje.Instancia.dAx() + dtoTraspaso.SucursalOrigenNombre + DtoLenguaje.Instancia.dAy() + dtoTraspaso.SucursalDestinoNombre + DtoLenguaje.Instancia.dti() + dtoTraspaso.TotalArticulos.ToString(DtoLenguaje.Instancia.gb()) + DtoLenguaje.Instancia.ad());
                }
                catch
                {
                }
            }

            return ResultadoOperacion<DtoTraspaso>.Exito(dtoTraspaso, DtoLenguaje.Instancia.dAw() + dtoTraspaso.Folio + DtoLenguaje.Instancia.dAz());
        }
        catch (Exception excepcion)
        {
            // Exceptions from any step, including the repository, become a failure whose message
            // is the dBA prefix followed by the exception message.
            return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dBA() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<string>> ObtenerSiguienteFolioPrevistoAsync(string sucursalOrigenId = null, string negocioId = null) // Obtiene una vista previa del siguiente folio disponible.
    {
        try
        {
            // The business falls back from the explicit id to the session and then to the fixed
            // dBB value. The branch has no fixed fallback and may reach the repository as null.
            string valor = !string.IsNullOrWhiteSpace(negocioId) ? negocioId : this.sesion?.NegocioId ?? DtoLenguaje.Instancia.dBB();
            string valor2 = !string.IsNullOrWhiteSpace(sucursalOrigenId) ? sucursalOrigenId : this.sesion?.SucursalId;
            // This calls a different repository method from GenerarFolioAsync, which
            // DespacharTraspasoAsync uses to produce the real folio.
            return ResultadoOperacion<string>.Exito(await this.repositorioTraspaso.ObtenerSiguienteFolioPrevistoAsync(valor, valor2), DtoLenguaje.Instancia.aR());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<string>.Falla(DtoLenguaje.Instancia.dBC() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<DtoTraspaso>> ObtenerTraspasoPorIdAsync(string traspasoId) // Obtiene la cabecera y detalle completo de un traspaso.
    {
        try
        {
            if (string.IsNullOrWhiteSpace(traspasoId))
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dAn(), DtoLenguaje.Instancia.aj());
            }

            DtoTraspaso dtoTraspaso = await this.repositorioTraspaso.ObtenerPorIdAsync(traspasoId);
            // A missing transfer is reported as a failure with dK rather than as a success with
            // null data.
            if (dtoTraspaso == null)
            {
                return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dBH(), DtoLenguaje.Instancia.dK());
            }

            return ResultadoOperacion<DtoTraspaso>.Exito(dtoTraspaso, DtoLenguaje.Instancia.aR());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<DtoTraspaso>.Falla(DtoLenguaje.Instancia.dBE() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<IReadOnlyList<DtoTraspaso>>> ListarTraspasosAsync(DtoFiltroTraspasos filtro) // Lista traspasos aplicando filtros opcionales.
    {
        try
        {
            // A null filter is replaced by an empty one, so listing without a filter still narrows
            // to the session's business.
            if (filtro == null)
            {
                filtro = new DtoFiltroTraspasos();
            }

            if (string.IsNullOrWhiteSpace(filtro.NegocioId))
            {
                filtro.NegocioId = this.sesion.NegocioId; // Asegura alcance de negocio por defecto.
            }

            return ResultadoOperacion<IReadOnlyList<DtoTraspaso>>.Exito(await this.repositorioTraspaso.ListarAsync(filtro), DtoLenguaje.Instancia.aR());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<IReadOnlyList<DtoTraspaso>>.Falla(DtoLenguaje.Instancia.dBF() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<bool>> ConfirmarRecepcionAsync(DtoConfirmarRecepcionTraspaso dto) // Confirma la recepción y contabiliza el stock de entrada.
    {
        try
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.TraspasoId))
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBG(), DtoLenguaje.Instancia.aj());
            }

            // The stored header is read first so the state and branch rules are checked against
            // persisted values, not against anything in the request.
            DtoTraspaso dtoTraspaso = await this.repositorioTraspaso.ObtenerPorIdAsync(dto.TraspasoId);
            if (dtoTraspaso == null)
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBH(), DtoLenguaje.Instancia.dK());
            }

            // Only transfers in the EnTransito state can be received. Receiving a completed or
            // cancelled transfer is reported as a business-rule failure, not as an exception.
            if (dtoTraspaso.Estado != EstadoTraspaso.EnTransito)
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBI() + dtoTraspaso.EstadoTexto + DtoLenguaje.Instancia.dBJ(), DtoLenguaje.Instancia.li());
            }

            // A blank session branch skips both checks. Otherwise, with origin A and destination
            // C, a session at A is rejected as the sender and a session at B as a wrong branch.
            // Only a session at C goes on.
            string sucursalId = this.sesion.SucursalId; // Valida que la recepción ocurra en la sucursal destino.
            if (!string.IsNullOrWhiteSpace(sucursalId))
            {
                if (string.Equals(sucursalId, dtoTraspaso.SucursalOrigenId, StringComparison.OrdinalIgnoreCase))
                {
                    return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBK() + dtoTraspaso.SucursalOrigenNombre + DtoLenguaje.Instancia.dBL(), DtoLenguaje.Instancia.li());
                }

                if (!string.Equals(sucursalId, dtoTraspaso.SucursalDestinoId, StringComparison.OrdinalIgnoreCase))
                {
                    return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBM() + dtoTraspaso.SucursalDestinoNombre + DtoLenguaje.Instancia.dBk(), DtoLenguaje.Instancia.li());
                }
            }

            // An explicit receiving user wins and the session user is the fallback; the chosen id
            // also goes into the audit event.
            string usuarioRecepcionId = !string.IsNullOrWhiteSpace(dto.UsuarioRecepcionId) ? dto.UsuarioRecepcionId : this.sesion.UsuarioId;
            // A false return from the repository is a business-rule failure (li), distinct from an
            // exception, which the outer catch turns into a dm failure.
            if (!await this.repositorioTraspaso.ConfirmarRecepcionAsync(dto.TraspasoId, usuarioRecepcionId, dto.NotaRecepcion))
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBN(), DtoLenguaje.Instancia.li());
            }

            this.notificador?.NotificarStockModificado();
            if (this.repositorioAuditoria != null)
            {
                // As with dispatch, an audit failure neither undoes nor fails the reception that
                // was already confirmed.
                try
                {
                    await this.repositorioAuditoria.RegistrarEventoAsync(usuarioRecepcionId, DtoLenguaje.Instancia.gU(), DtoLenguaje.Instancia.dAv(), dto.TraspasoId, DtoLenguaje.Instancia.dAw() + dtoTraspaso.Folio + DtoLenguaje.Instancia.dBO() + dtoTraspaso.SucursalDestinoNombre + DtoLenguaje.Instancia.ad());
                }
                catch
                {
                }
            }

            return ResultadoOperacion<bool>.Exito(datos: true, DtoLenguaje.Instancia.dBP());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBQ() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<bool>> CancelarTraspasoAsync(string traspasoId, string usuarioId, string motivo) // Cancela un traspaso enviado.
    {
        try
        {
            if (string.IsNullOrWhiteSpace(traspasoId))
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dAn(), DtoLenguaje.Instancia.aj());
            }

            // A reason is mandatory; it is passed to the repository and appended to the audit
            // text.
            if (string.IsNullOrWhiteSpace(motivo))
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dAB(), DtoLenguaje.Instancia.aj());
            }

            DtoTraspaso dtoTraspaso = await this.repositorioTraspaso.ObtenerPorIdAsync(traspasoId);
            if (dtoTraspaso == null)
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBD(), DtoLenguaje.Instancia.dK());
            }

            // Same state rule as reception: only EnTransito transfers can be cancelled, and the
            // stored EstadoTexto is inserted into the failure message.
            if (dtoTraspaso.Estado != EstadoTraspaso.EnTransito)
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBI() + dtoTraspaso.EstadoTexto + DtoLenguaje.Instancia.dc(), DtoLenguaje.Instancia.li());
            }

            string sucursalId = this.sesion.SucursalId;
            // Unlike reception, either end may cancel. With origin A and destination C, sessions
            // at A or C pass, a session at B fails, and a blank session branch skips the check.
            if (!string.IsNullOrWhiteSpace(sucursalId) && !string.Equals(sucursalId, dtoTraspaso.SucursalOrigenId, StringComparison.OrdinalIgnoreCase) && !string.Equals(sucursalId, dtoTraspaso.SucursalDestinoId, StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBS() + dtoTraspaso.SucursalOrigenNombre + DtoLenguaje.Instancia.dBT() + dtoTraspaso.SucursalDestinoNombre + DtoLenguaje.Instancia.dd(), DtoLenguaje.Instancia.li());
            }

            // The explicit user comes first and the session user second; the chosen id goes both
            // to the repository and to the audit record.
            string valor = (!string.IsNullOrWhiteSpace(usuarioId)) ? usuarioId : this.sesion.UsuarioId;
            if (!await this.repositorioTraspaso.CancelarTraspasoAsync(traspasoId, valor, motivo))
            {
                return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBU(), DtoLenguaje.Instancia.li());
            }

            this.notificador?.NotificarStockModificado();
            if (this.repositorioAuditoria != null)
            {
                // The audit text ends with the cancellation reason, and any error writing it is
                // swallowed after the cancellation has succeeded.
                try
                {
                    await this.repositorioAuditoria.RegistrarEventoAsync(valor, DtoLenguaje.Instancia.gV(), DtoLenguaje.Instancia.dAv(), traspasoId, DtoLenguaje.Instancia.dAw() + dtoTraspaso.Folio + DtoLenguaje.Instancia.dBV() + motivo);
                }
                catch
                {
                }
            }

            return ResultadoOperacion<bool>.Exito(datos: true, DtoLenguaje.Instancia.dBW());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<bool>.Falla(DtoLenguaje.Instancia.dBX() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<int>> ObtenerConteoPendientesRecepcionAsync(string negocioId, string sucursalDestinoId) // Cuenta traspasos enviados pendientes de recibir.
    {
        try
        {
            // Both ids fall back to the session; if either is still blank, the method reports
            // success with a count of 0 instead of querying.
            string valor = !string.IsNullOrWhiteSpace(negocioId) ? negocioId : this.sesion.NegocioId;
            string valor2 = !string.IsNullOrWhiteSpace(sucursalDestinoId) ? sucursalDestinoId : this.sesion.SucursalId;
            if (string.IsNullOrWhiteSpace(valor) || string.IsNullOrWhiteSpace(valor2))
            {
                return ResultadoOperacion<int>.Exito(0, DtoLenguaje.Instancia.aR());
            }

            return ResultadoOperacion<int>.Exito(await this.repositorioTraspaso.ContarPendientesRecepcionAsync(valor, valor2), DtoLenguaje.Instancia.aR());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<int>.Falla(DtoLenguaje.Instancia.dBY() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }

    public async Task<ResultadoOperacion<DtoImpresionTraspaso>> ObtenerDatosImpresionAsync(string traspasoId) // Prepara los datos de un traspaso para impresión de ticket.
    {
        try
        {
            if (string.IsNullOrWhiteSpace(traspasoId))
            {
                return ResultadoOperacion<DtoImpresionTraspaso>.Falla(DtoLenguaje.Instancia.dAn(), DtoLenguaje.Instancia.aj());
            }

            DtoTraspaso dtoTraspaso = await this.repositorioTraspaso.ObtenerPorIdAsync(traspasoId);
            if (dtoTraspaso == null)
            {
                return ResultadoOperacion<DtoImpresionTraspaso>.Falla(DtoLenguaje.Instancia.dBZ(), DtoLenguaje.Instancia.dK());
            }

            // Starts from the dBv default, so a missing repository, missing business, blank name
            // or lookup exception all still yield a printable name.
            string nombreNegocio = DtoLenguaje.Instancia.dBv();
            if (this.repositorioNegocio != null)
            {
                try
                {
                    Negocio negocio = await this.repositorioNegocio.ObtenerNegocioAsync(dtoTraspaso.NegocioId);
                    if (negocio != null && !string.IsNullOrWhiteSpace(negocio.Nombre))
                    {
                        nombreNegocio = negocio.Nombre;
                    }
                }
                catch
                {
                }
            }

            string estado;
            // Any state other than Completado or Cancelado, including EnTransito, falls into the
            // default label.
            switch (dtoTraspaso.Estado)
            {
                case EstadoTraspaso.Completado:
                    estado = DtoLenguaje.Instancia.dBW();
                    break;
                case EstadoTraspaso.Cancelado:
                    estado = DtoLenguaje.Instancia.dBw();
                    break;
                default:
                    estado = DtoLenguaje.Instancia.dBX();
                    break;
            }

            // Dates are converted to local time through ManejadorFechasGalneRen, and a transfer
            // with no RecibidoEn keeps FechaRecepcionLocal null. Each printed line takes
            // CantidadEnviada as its quantity.
            DtoImpresionTraspaso valor = new DtoImpresionTraspaso
            {
                Folio = dtoTraspaso.Folio,
                NombreNegocio = nombreNegocio,
                SucursalOrigen = dtoTraspaso.SucursalOrigenNombre,
                SucursalDestino = dtoTraspaso.SucursalDestinoNombre,
                UsuarioEnvio = dtoTraspaso.UsuarioEnvioNombre,
                UsuarioRecepcion = dtoTraspaso.UsuarioRecepcionNombre,
                FechaEnvioLocal = ManejadorFechasGalneRen.AFechaLocal(dtoTraspaso.EnviadoEn),
                FechaRecepcionLocal = ((!dtoTraspaso.RecibidoEn.HasValue) ? null : ManejadorFechasGalneRen.AFechaLocal(dtoTraspaso.RecibidoEn.Value)),
                Estado = estado,
                NotaEnvio = dtoTraspaso.NotaEnvio,
                TotalArticulos = dtoTraspaso.TotalArticulos,
                TotalLineas = dtoTraspaso.TotalLineas,
                Partidas = dtoTraspaso.Partidas.Select((DtoTraspasoDetalle e) => new DtoImpresionTraspasoPartida
                {
                    Descripcion = e.ProductoNombre,
                    Cantidad = e.CantidadEnviada,
                    Unidad = e.UnidadMedida
                }).ToList()
            };
            return ResultadoOperacion<DtoImpresionTraspaso>.Exito(valor, DtoLenguaje.Instancia.aR());
        }
        catch (Exception excepcion)
        {
            return ResultadoOperacion<DtoImpresionTraspaso>.Falla(DtoLenguaje.Instancia.dCa() + excepcion.Message, DtoLenguaje.Instancia.dm());
        }
    }
}
