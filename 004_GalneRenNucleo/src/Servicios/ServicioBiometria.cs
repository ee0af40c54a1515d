/*
 * Links a fingerprint reader, the biometric, user, role and audit repositories and the
 * authentication service to provide fingerprint login, supervisor approval, enrolment and
 * deletion. Active templates for one business are kept in an in-memory list guarded by a
 * single-slot semaphore. Login and supervisor validation follow the same path: make sure the list
 * is filled, copy it under the semaphore, ask the reader for a 1:N match, then reload the matched
 * user and require it to be active. Login then hands the user to the authentication service, while
 * supervisor validation checks role permissions and writes audit entries. Reader events are
 * re-raised as this service's own events until Dispose unsubscribes.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementaci\u00f3n del servicio de gesti\u00f3n biom\u00e9trica.
/// </summary>
public class ServicioBiometria : IServicioBiometria, IDisposable
{
    private readonly IRepositorioBiometria _repositorioBiometria;
    private readonly IRepositorioUsuario _repositorioUsuario;
    private readonly ILectorHuellaDigital _lectorHuella;
    private readonly IServicioAuth _servicioAuth;
    private readonly IRepositorioNegocio? _repositorioNegocio;
    private readonly IRepositorioAuditoria? _repositorioAuditoria;
    private readonly IRepositorioRol? _repositorioRol;
    private readonly ILogger<ServicioBiometria> _logger;

    /// <summary>
    /// Shared template list used for identification. It is changed only while _semaforoCache is
    /// held, and readers take a copy under the same lock so matching runs without holding it.
    /// </summary>
    private readonly List<DtoPlantillaHuella> _plantillasCache = new();
    /// <summary>
    /// Set on each successful reload to the business whose templates were loaded.
    /// </summary>
    private string? _negocioIdCache;
    /// <summary>
    /// An initial and maximum count of 1 makes this an async mutex, because a C# lock statement
    /// cannot span an await.
    /// </summary>
    private readonly SemaphoreSlim _semaforoCache = new(1, 1);

    /// <inheritdoc />
    public event EventHandler<DtoCapturaHuella>? HuellaDetectadaEnSegundoPlano;

    /// <inheritdoc />
    public event EventHandler<DtoEstadoLectorHuella>? EstadoLectorCambiado;

    /// <summary>
    /// The last three dependencies are optional. When one is null, its feature is skipped: no
    /// business lookup to fill the cache, no audit entries, and role permissions fall back to the
    /// built-in defaults.
    /// </summary>
    public ServicioBiometria(
        IRepositorioBiometria repositorioBiometria,
        IRepositorioUsuario repositorioUsuario,
        ILectorHuellaDigital lectorHuella,
        IServicioAuth servicioAuth,
        ILogger<ServicioBiometria> logger,
        IRepositorioNegocio? repositorioNegocio = null,
        IRepositorioAuditoria? repositorioAuditoria = null,
        IRepositorioRol? repositorioRol = null)
    {
        _repositorioBiometria = repositorioBiometria;
        _repositorioUsuario = repositorioUsuario;
        _lectorHuella = lectorHuella;
        _servicioAuth = servicioAuth;
        _logger = logger;
        _repositorioNegocio = repositorioNegocio;
        _repositorioAuditoria = repositorioAuditoria;
        _repositorioRol = repositorioRol;

        // After these subscriptions the reader holds a reference to this instance until Dispose
        // detaches both handlers.
        _lectorHuella.HuellaCapturada += SincResultadoLector_HuellaCapturada;
        _lectorHuella.EstadoCambiado += SincResultadoLector_EstadoCambiado;
    }

    /// <summary>
    /// Re-raises the reader's event with this service as sender, on whatever thread the reader
    /// raised it.
    /// </summary>
    private void SincResultadoLector_HuellaCapturada(object? sender, DtoCapturaHuella e)
    {
        HuellaDetectadaEnSegundoPlano?.Invoke(this, e);
    }

    private void SincResultadoLector_EstadoCambiado(object? sender, DtoEstadoLectorHuella e)
    {
        EstadoLectorCambiado?.Invoke(this, e);
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoEstadoLectorHuella>> ObtenerEstadoLectorAsync()
    {
        return await _lectorHuella.ObtenerEstadoAsync();
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<bool>> IniciarCapturaEnSegundoPlanoAsync()
    {
        return await _lectorHuella.IniciarCapturaContinuaAsync();
    }

    /// <inheritdoc />
    public async Task DetenerCapturaEnSegundoPlanoAsync()
    {
        await _lectorHuella.DetenerCapturaAsync();
    }

    /// <inheritdoc />
    public async Task RecargarCachePlantillasAsync(string negocioId)
    {
        // A blank id returns at once and leaves whatever templates are already cached.
        if (string.IsNullOrWhiteSpace(negocioId))
            return;

        // The wait also covers the repository call, so concurrent reloads run one after another
        // and identification waits until the replacement is complete.
        await _semaforoCache.WaitAsync();
        try
        {
            // If this call throws, execution jumps to the catch before Clear, so the previous
            // templates stay in place.
            var plantillas = await _repositorioBiometria.ObtenerTodasLasPlantillasActivasAsync(negocioId);
            // Clear and AddRange run inside the lock, so no reader can copy a half-filled list.
            _plantillasCache.Clear();
            _plantillasCache.AddRange(plantillas);
            _negocioIdCache = negocioId;
            _logger.LogInformation("Cach\u00e9 de plantillas biom\u00e9tricas recargado con {Cantidad} plantillas activas.", _plantillasCache.Count);
        }
        catch (Exception ex)
        {
            // The error is only logged and not rethrown, so callers such as enrolment cannot tell
            // that the reload failed.
            _logger.LogError(ex, "Error al recargar la cach\u00e9 de plantillas biom\u00e9tricas para el negocio: {NegocioId}", negocioId);
        }
        finally
        {
            // Releasing in finally keeps a failed load from leaving the semaphore taken and
            // blocking every later caller.
            _semaforoCache.Release();
        }
    }

    /// <summary>
    /// Loads templates lazily, and only when the cache is empty. A non-empty cache is kept as is
    /// even if it belongs to another business.
    /// </summary>
    private async Task AsegurarCachePlantillasAsync(string? negocioId = null)
    {
        if (_plantillasCache.Count == 0)
        {
            // With no id given, the id is taken from the business repository. If that repository
            // is missing, throws or returns null, negocioId stays blank.
            if (string.IsNullOrWhiteSpace(negocioId) && _repositorioNegocio != null)
            {
                try
                {
                    var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                    negocioId = negocio?.NegocioId;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "No se pudo resolver el NegocioId para poblar el cach\u00e9 biom\u00e9trico.");
                }
            }

            // Example: the cache is empty, no id is passed and ObtenerNegocioAsync returns null.
            // Nothing is loaded, and the caller then sees an empty cache.
            if (!string.IsNullOrWhiteSpace(negocioId))
            {
                await RecargarCachePlantillasAsync(negocioId);
            }
        }
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConHuellaAsync(byte[] muestraCapturada, string cajaId)
    {
        // A null or empty sample is rejected before any cache or reader work.
        if (muestraCapturada == null || muestraCapturada.Length == 0)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(Mensajes.MuestraHuellaInvalida, Mensajes.DatosInvalidos);

        // No id is passed, so an empty cache can only be filled through the business repository.
        await AsegurarCachePlantillasAsync();

        // 2. Identificaci\u00f3n 1:N utilizando el motor de software cargando las plantillas en cach\u00e9
        await _semaforoCache.WaitAsync();
        // Identification works on this snapshot, so a concurrent reload or deletion cannot change
        // the list during matching.
        List<DtoPlantillaHuella> plantillas;
        try
        {
            plantillas = _plantillasCache.ToList();
        }
        finally
        {
            _semaforoCache.Release();
        }

        // An empty snapshot fails with the not-found code without calling the reader.
        if (plantillas.Count == 0)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(Mensajes.SinHuellasRegistradas, Mensajes.CodigoNoEncontrado);

        var identificacion = await _lectorHuella.IdentificarHuellaAsync(muestraCapturada, plantillas);
        // Four cases count as unrecognised: the call failed, no data came back, the reader
        // reported no match, or no user id was returned.
        if (!identificacion.EsExitoso || identificacion.Datos == null || !identificacion.Datos.Identificado || string.IsNullOrWhiteSpace(identificacion.Datos.UsuarioId))
        {
            if (_repositorioAuditoria != null)
            {
                // The audit entry has no user, because no identity was established.
                await _repositorioAuditoria.RegistrarEventoAsync(
                    null,
                    Mensajes.InicioSesionConHuellaFallido,
                    Mensajes.DescripcionAuditoriaHuella,
                    null,
                    Mensajes.IdentidadNoCoincide);
            }

            return ResultadoOperacion<DtoUsuarioSesion>.Falla(Mensajes.HuellaNoReconocida,
                Mensajes.HuellaNoAsociadaAusuarioActivo);
        }

        // 3. Recuperar el usuario y validar que est\u00e9 activo
        var usuario = await _repositorioUsuario.ObtenerPorIdAsync(identificacion.Datos.UsuarioId);
        // A cached template can outlive its user: deactivation or removal since the last reload is
        // caught here.
        if (usuario == null || !usuario.Activo)
        {
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("El usuario asociado a la huella ya no existe o se encuentra inactivo.", Mensajes.CuentaBloqueada);
        }

        _logger.LogInformation("Huella identificada correctamente para el usuario {Username} con el dedo {Dedo}.",
                               usuario.Username, identificacion.Datos.DedoCoincidente);

        // 4. Iniciar sesi\u00f3n directa usando IServicioAuth con el usuario ya validado
        return await _servicioAuth.IniciarSesionConUsuarioDirectoAsync(usuario, cajaId, Mensajes.MetodoAutenticacionHuella);
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarSupervisorHuellaAsync(
        byte[] muestraCapturada,
        string? permisoRequerido,
        string? accionAuditoria = null)
    {
        // Same guard as login, but with a different message text.
        if (muestraCapturada == null || muestraCapturada.Length == 0)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(Mensajes.PlantillaInvalida, Mensajes.DatosInvalidos);

        await AsegurarCachePlantillasAsync();

        // Same snapshot pattern as login. Here an empty list is not checked and goes straight to
        // the reader, whose result decides the outcome.
        await _semaforoCache.WaitAsync();
        List<DtoPlantillaHuella> plantillas;
        try
        {
            plantillas = _plantillasCache.ToList();
        }
        finally
        {
            _semaforoCache.Release();
        }

        var identificacion = await _lectorHuella.IdentificarHuellaAsync(muestraCapturada, plantillas);
        if (!identificacion.EsExitoso || identificacion.Datos == null || !identificacion.Datos.Identificado || string.IsNullOrWhiteSpace(identificacion.Datos.UsuarioId))
        {
            // Failures are audited only when the caller supplied an action name. The entry title
            // is that name plus a fixed suffix.
            if (_repositorioAuditoria != null && !string.IsNullOrEmpty(accionAuditoria))
            {
                await _repositorioAuditoria.RegistrarEventoAsync(
                    null,
                    $"{ accionAuditoria} - Validaci\u00f3n de Huella Fallida",
                    Mensajes.DescripcionAuditoriaHuella,
                    null,
                    Mensajes.IdentidadNoCoincide);
            }
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("Huella no reconocida.", Mensajes.HuellaNoAsociadaAusuarioActivo);
        }

        var usuario = await _repositorioUsuario.ObtenerPorIdAsync(identificacion.Datos.UsuarioId);
        if (usuario == null || !usuario.Activo)
        {
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("La cuenta del identificado se encuentra bloqueada o deshabilitada.", Mensajes.CuentaBloqueada);
        }

        // Autorizaci\u00f3n RBAC: Los administradores y superadministradores tienen acceso universal a autorizaciones supervisoras
        var esAdmin = string.Equals(usuario.Rol, RolUsuario.Admin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
                      || string.Equals(usuario.Rol, RolUsuario.Superadmin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);

        // Admin and Superadmin roles, compared case-insensitively with their descriptions, skip
        // this check. A blank permisoRequerido also skips it for every role, so any identified
        // active user passes.
        if (!esAdmin && !string.IsNullOrWhiteSpace(permisoRequerido))
        {
            // Other users need the permission in their role's catalogue, as loaded at login.
            IEnumerable<string> permisos = _repositorioRol != null && !string.IsNullOrWhiteSpace(usuario.Rol)
                ? await _repositorioRol.ObtenerClavesPermisosPorRolClaveAsync(usuario.Rol, usuario.NegocioId)
                : GalneRen.Nucleo.Dominio.Constantes.ConstantesPermisos.ObtenerPermisosPredeterminadosPorRol(usuario.ObtenerRolEnum());
            // Example: a non-admin user whose role catalogue lacks the requested key, compared
            // without regard to case, gets the permission-denied code. If _repositorioRol is null
            // or the role is blank, the defaults for the role enum are checked instead.
            if (!permisos.Contains(permisoRequerido, StringComparer.OrdinalIgnoreCase))
                return ResultadoOperacion<DtoUsuarioSesion>.Falla(Mensajes.SinPermisoSupervisor, Mensajes.CodigoPermisoDenegado);
        }

        // A successful approval is audited with the supervisor as both the acting user and the
        // affected user.
        if (_repositorioAuditoria != null && !string.IsNullOrEmpty(accionAuditoria))
        {
            await _repositorioAuditoria.RegistrarEventoAsync(
                usuario.UsuarioId,
                accionAuditoria,
                Mensajes.DescripcionAuditoriaHuella,
                usuario.UsuarioId,
                $"Autorizaci\u00f3n supervisora concedida a { usuario.Username} utilizando el dedo { identificacion.Datos.DedoCoincidente}.");
        }

        // The supervisor session object is built here from the user record rather than through
        // _servicioAuth.
        var sesionSupervisora = new DtoUsuarioSesion
        {
            UsuarioId = usuario.UsuarioId,
            Nombre = usuario.Nombre,
            Username = usuario.Username,
            Rol = usuario.ObtenerRolEnum(),
            RolClave = usuario.Rol,
            NegocioId = usuario.NegocioId
        };

        return ResultadoOperacion<DtoUsuarioSesion>.Exito(sesionSupervisora, Mensajes.AprobadaSupervisoraHuellaDigital);
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<List<DtoPlantillaHuella>>> ListarHuellasUsuarioAsync(string usuarioId)
    {
        // A blank user id is rejected before the repository is queried.
        if (string.IsNullOrWhiteSpace(usuarioId))
            return ResultadoOperacion<List<DtoPlantillaHuella>>.Falla(Mensajes.UsuarioIdRequeridoConsulta, Mensajes.DatosInvalidos);

        var plantillas = await _repositorioBiometria.ObtenerPlantillasPorUsuarioAsync(usuarioId);
        // The repository result is copied into a new list for the returned result.
        return ResultadoOperacion<List<DtoPlantillaHuella>>.Exito(plantillas.ToList(), "Consulta de plantillas efectuada.");
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<DtoCapturaHuella>> CapturarMuestraEnrolamientoAsync(int pasoActual)
    {
        return await _lectorHuella.CapturarMuestraEnrolamientoAsync(pasoActual);
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<bool>> GuardarHuellaEnroladaAsync(
        string negocioId,
        string usuarioId,
        DedoMano dedo,
        IEnumerable<byte[]> muestrasCapturadas,
        string? aliasDedo = null)
    {
        if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(usuarioId))
            return ResultadoOperacion<bool>.Falla(Mensajes.NegocioYUsuarioRequeridos, Mensajes.DatosInvalidos);

        // A null sample collection is treated as empty. Fewer than four samples fail, for example
        // 3 captured samples return MuestrasInsuficientes.
        var muestrasLista = muestrasCapturadas?.ToList() ?? new List<byte[]>();
        if (muestrasLista.Count < 4)
            return ResultadoOperacion<bool>.Falla(Mensajes.MuestrasInsuficientes, Mensajes.CodigoMuestrasInsuficientes);

        // Crear la plantilla consolidada utilizando el lector biom\u00e9trico
        var templateResult = await _lectorHuella.CrearPlantillaEnrolamientoAsync(muestrasLista);
        // The reader's own message is used when present. A null or empty template is also treated
        // as a failure.
        if (!templateResult.EsExitoso || templateResult.Datos == null || templateResult.Datos.Length == 0)
            return ResultadoOperacion<bool>.Falla(templateResult.Mensaje ?? "Falla al consolidar la plantilla.", Mensajes.CodigoErrorPlantilla);

        // The alias falls back to the finger's description. The new template is saved as active
        // with a UTC creation time.
        var plantilla = new DtoPlantillaHuella
        {
            NegocioId = negocioId,
            UsuarioId = usuarioId,
            Dedo = dedo,
            AliasDedo = !string.IsNullOrWhiteSpace(aliasDedo) ? aliasDedo : dedo.ObtenerDescripcion(),
            Formato = Mensajes.FormatoPlantillaHuella,
            BytesPlantilla = templateResult.Datos,
            Activo = true,
            CreadoEn = DateTime.UtcNow
        };

        var exito = await _repositorioBiometria.GuardarPlantillaAsync(plantilla);
        // When the repository reports it did not save, the cache is not touched.
        if (!exito)
            return ResultadoOperacion<bool>.Falla(Mensajes.ErrorGuardarPlantilla, Mensajes.CodigoErrorPlantilla);

        // The reload that follows replaces the whole cache with this business's templates. A
        // reload failure is only logged, and success is still returned.
        _logger.LogInformation("Huella enrolada correctamente para el usuario {UsuarioId} en el dedo {Dedo}.", usuarioId, dedo);

        // Actualizar la cach\u00e9 inmediatamente para que pueda identificarse en caliente sin recargar
        await RecargarCachePlantillasAsync(negocioId);

        return ResultadoOperacion<bool>.Exito(true, Mensajes.HuellaRegistradaCorrectamente);
    }

    /// <inheritdoc />
    public async Task<ResultadoOperacion<bool>> EliminarHuellaUsuarioAsync(string usuarioId, DedoMano dedo)
    {
        if (string.IsNullOrWhiteSpace(usuarioId))
            return ResultadoOperacion<bool>.Falla(Mensajes.UsuarioIdRequeridoEliminacion, Mensajes.DatosInvalidos);

        // The repository is changed first. The cache is updated only after a successful deletion,
        // so a failed deletion leaves the cached template usable.
        var eliminada = await _repositorioBiometria.EliminarPlantillaAsync(usuarioId, dedo);
        if (!eliminada)
            return ResultadoOperacion<bool>.Falla(Mensajes.HuellaNoEliminada, Mensajes.CodigoNoEncontrado);

        await _semaforoCache.WaitAsync();
        try
        {
            // Removes every cached entry for this user and finger, matching user ids with ordinary
            // string equality.
            _plantillasCache.RemoveAll(p => p.UsuarioId == usuarioId && p.Dedo == dedo);
        }
        finally
        {
            _semaforoCache.Release();
        }

        _logger.LogInformation("Huella eliminada para el usuario {UsuarioId}, dedo {Dedo}.", usuarioId, dedo);
        return ResultadoOperacion<bool>.Exito(true, Mensajes.HuellaEliminadaCorrectamente);
    }

    /// <summary>
    /// The handlers are detached before the reader is disposed, so no more events are forwarded.
    /// The semaphore is disposed last, and any later wait on it throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _lectorHuella.HuellaCapturada -= SincResultadoLector_HuellaCapturada;
        _lectorHuella.EstadoCambiado -= SincResultadoLector_EstadoCambiado;
        _lectorHuella.Dispose();
        _semaforoCache.Dispose();
    }
}
