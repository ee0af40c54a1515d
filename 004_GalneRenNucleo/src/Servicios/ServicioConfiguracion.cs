/*
 * Runs first-time setup and station linking for a business (negocio) with its sucursales and
 * cajas. Whether the station is configured is decided by combining the local connection file
 * (ConfiguracionConexionLocal) with database checks. Initial activation creates the negocio, the
 * main sucursal, the first caja and the admin user, then seeds default catalogs.
 * VincularTerminalClienteAsync binds this machine to a remote Firebird database, sucursal and
 * caja, recording its hardware id in preferences. ConfiguracionConexionLocal is the shared state:
 * methods Cargar it, change fields and Guardar it, and later calls read TerminalSucursalId and
 * TerminalCajaId back. Only the negocio and user repositories are required; each step that needs
 * another collaborator is skipped when that collaborator is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Seguridad;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Implementación de <see cref="IServicioConfiguracion"/> que coordina repositorios, conexión local,
    /// inicialización de datos y validaciones de licencia/BD.
    /// </summary>
    /// <param name="repositorioNegocio">Repositorio de negocio.</param>
    /// <param name="repositorioUsuario">Repositorio de usuarios.</param>
    /// <param name="repositorioImpuesto">Repositorio de impuestos (opcional).</param>
    /// <param name="repositorioCatalogo">Repositorio de catálogos (opcional).</param>
    /// <param name="repositorioUnidadMedida">Repositorio de unidades de medida (opcional).</param>
    /// <param name="repositorioFormaPago">Repositorio de formas de pago (opcional).</param>
    /// <param name="repositorioInventario">Repositorio de inventario (opcional).</param>
    /// <param name="validadorServidor">Validador de conexión remota (opcional).</param>
    /// <param name="conexionReconfigurable">Sink de conexión para administración remota (opcional).</param>
    /// <param name="repositorioPreferencias">Repositorio de preferencias (opcional).</param>
    /// <param name="servicioLicencia">Servicio de licencia (opcional).</param>
    /// <param name="migradorBaseDatos">Migrador de base de datos (opcional).</param>
    /// <param name="servicioEstadoConexion">Servicio de estado de conexión (opcional).</param>
    /// <param name="repositorioAtajosTeclado">Repositorio de atajos de teclado (opcional).</param>
    /// <param name="servicioSincronizacionLan">Servicio de sincronización LAN (opcional).</param>
    /// <param name="repositorioAuditoria">Repositorio de auditoría (opcional).</param>
    /// <param name="repositorioTipoEmpaque">Repositorio de tipos de empaque (opcional).</param>
    /// <param name="repositorioRol">Repositorio de roles (opcional).</param>
    /// <param name="repositorioListasPrecio">Repositorio de listas de precio (opcional).</param>
    public class ServicioConfiguracion(
        IRepositorioNegocio repositorioNegocio,
        IRepositorioUsuario repositorioUsuario,
        IRepositorioImpuesto? repositorioImpuesto = null,
        IRepositorioCatalogo? repositorioCatalogo = null,
        IRepositorioUnidadMedida? repositorioUnidadMedida = null,
        IRepositorioFormaPago? repositorioFormaPago = null,
        IRepositorioInventario? repositorioInventario = null,
        IValidadorConexionServidor? validadorServidor = null,
        IConexionReconfigurable? conexionReconfigurable = null,
        IRepositorioPreferencias? repositorioPreferencias = null,
        IServicioLicencia? servicioLicencia = null,
        IMigradorBaseDatos? migradorBaseDatos = null,
        IServicioEstadoConexion? servicioEstadoConexion = null,
        IRepositorioAtajosTeclado? repositorioAtajosTeclado = null,
        IServicioSincronizacionLan? servicioSincronizacionLan = null,
        IRepositorioAuditoria? repositorioAuditoria = null,
        IRepositorioTipoEmpaque? repositorioTipoEmpaque = null,
        IRepositorioRol? repositorioRol = null,
        IRepositorioListasPrecio? repositorioListasPrecio = null) : IServicioConfiguracion
    {
        /// <summary>
        /// Two-argument overload that chains to the primary constructor and leaves every optional
        /// dependency null. An instance built this way skips all seeding, migration, remote
        /// validation, preference and licence steps that are guarded by null checks below.
        /// </summary>
        public ServicioConfiguracion(IRepositorioNegocio repositorioNegocio, IRepositorioUsuario repositorioUsuario)
            : this(repositorioNegocio, repositorioUsuario, repositorioImpuesto: null)
        {
        }

        /// <summary>
        /// Returns true only when three checks pass in order: the local file reports it is
        /// configured, a negocio exists, and at least one user exists. Any exception from the two
        /// repository reads is turned into false.
        /// </summary>
        public async Task<Boolean> EstaConfiguradoAsync()
        {
            // This load runs outside the try, so an exception while reading the local file reaches
            // the caller instead of becoming false.
            var config = ConfiguracionConexionLocal.Cargar();

            // Atajo: si la configuración local no está completa, se omite la lectura de la BD.
            if (!config.DeterminarSiEstaConfigurado())
                return false;

            // Only the database reads are guarded here. A failed connection or a missing table is
            // reported as "not configured" rather than as an error.
            try
            {
                // Verificar que exista un negocio en la base de datos
                var negocio = await repositorioNegocio.ObtenerNegocioAsync();
                // A null negocio returns before the user query runs, so an empty database costs
                // one read.
                if (negocio == null)
                    return false;

                // Verificar que existan usuarios en la base de datos
                var existeUsuario = await repositorioUsuario.ExisteAlgunUsuarioAsync();
                if (!existeUsuario)
                    return false;

                // Nota: las cajas son opcionales — un negocio (o sucursal) puede operar sin cajas
                // asignadas, por lo que su presencia no determina si el sistema está "configurado".
                return true;
            }
            catch
            {
                // Si hay error, significa que la base de datos o la configuración no está lista
                return false;
            }
        }

        /// <summary>
        /// Runs the full first-run activation. It validates the DTO, migrates the schema, then
        /// saves in this order: negocio, price lists, main sucursal, first caja, local config file,
        /// roles, admin user, and finally default catalogs. The order follows the ids, since each
        /// save needs the id returned by an earlier one. Only the config-file write is wrapped in a
        /// try, so a repository exception escapes to the caller. A seeding failure is returned
        /// after the negocio, sucursal, caja and user are already saved.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> RealizarActivacionInicialAsync(DtoActivacionInicial dto)
        {
            // Every validation failure returns with the same error code, before anything is
            // migrated or written.
            if (string.IsNullOrWhiteSpace(dto.NombreNegocio))
                return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.PM,GalneRen.Nucleo.Localizacion.TextLibrary.aj);
            if (string.IsNullOrWhiteSpace(dto.NombreAdmin) || string.IsNullOrWhiteSpace(dto.UsernameAdmin))
                return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pm,GalneRen.Nucleo.Localizacion.TextLibrary.aj);
            // The password needs at least four characters once the blank check passes. Length is
            // measured on the raw string, so surrounding spaces count toward it.
            if (string.IsNullOrWhiteSpace(dto.PasswordAdmin) || dto.PasswordAdmin.Length < 4)
                return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.PN,GalneRen.Nucleo.Localizacion.TextLibrary.aj);
            // The PIN needs at least four characters, and every character must pass char.IsDigit.
            // "0042" passes, while "12a4" and "123" fail. No upper length limit is applied.
            if (string.IsNullOrWhiteSpace(dto.PinAdmin) || dto.PinAdmin.Length < 4 || !dto.PinAdmin.All(char.IsDigit))
                return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pn,GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            // The country entry supplies currency and time zone for the new negocio.
            // InicializarDatosPorDefectoAsync looks the same code up again for default taxes.
            var pais = PaisesLATAM.ObtenerPorCodigo(dto.CodigoPais);

            // 1. Asegurar que la BD y sus tablas estén creadas/actualizadas
            if (migradorBaseDatos != null)
                await migradorBaseDatos.MigrarAsync();

            // 2. Guardar Negocio con datos regionales sugeridos
            var negocioNuevo = new Negocio
            {
                Nombre = dto.NombreNegocio.Trim(),
                Rfc = dto.Rfc?.Trim(),
                Telefono = dto.Telefono?.Trim(),
                Moneda = pais.CodigoMoneda,
                ZonaHoraria = pais.ZonaHoraria
            };
            // The returned id is the foreign key for the sucursal, price lists, roles, admin user
            // and every seeded catalog below.
            var negocioId = await repositorioNegocio.GuardarNegocioAsync(negocioNuevo);

            // 3. Seed de listas de precio predeterminadas si no existen.
            // Se hace antes de crear la sucursal para poder asignar ListaPrecioDefaultId.
            string? listaPrecioDefaultId = null;
            if (repositorioListasPrecio != null)
            {
                // Seeding needs negocioId, so this step cannot move before the negocio save.
                var listasSembradas = await repositorioListasPrecio.SembrarListasPredeterminadasSiNoExistenAsync(negocioId);
                // Picks the list flagged EsPredeterminada, else the first list returned, else
                // null. Example: lists [A, B(default)] give B, and [A, B] with no flag give A. An
                // empty result leaves the sucursal without a default list.
                listaPrecioDefaultId = listasSembradas.FirstOrDefault(l => l.EsPredeterminada)?.ListaId
                                     ?? listasSembradas.FirstOrDefault()?.ListaId;
            }

            // 3b. Guardar Sucursal principal y caja primaria, ya con la lista default asignada.
            var sucursalNueva = new Sucursal
            {
                NegocioId = negocioId,
                Nombre = string.IsNullOrWhiteSpace(dto.NombreSucursal)
                    ? GalneRen.Nucleo.Localizacion.TextLibrary.iP
                    : dto.NombreSucursal.Trim(),
                Prefijo = GalneRen.Nucleo.Localizacion.TextLibrary.PO,
                Direccion = dto.DireccionSucursal?.Trim(),
                EsPrincipal = true,
                ListaPrecioDefaultId = listaPrecioDefaultId
            };
            // The id returned here keys the new caja and is stored as TerminalSucursalId in the
            // local file.
            var sucursalId = await repositorioNegocio.GuardarSucursalAsync(sucursalNueva);

            // The first caja starts at Secuencial 0. A blank NombreCaja falls back to a default
            // name, the same way the sucursal name does.
            var cajaNueva = new Caja
            {
                SucursalId = sucursalId,
                Nombre = string.IsNullOrWhiteSpace(dto.NombreCaja)
                    ? GalneRen.Nucleo.Localizacion.TextLibrary.ip
                    : dto.NombreCaja.Trim(),
                Prefijo = GalneRen.Nucleo.Localizacion.TextLibrary.Po,
                Secuencial = 0
            };
            // This cajaId reaches the local config only when the station operates as a local caja.
            var cajaId = await repositorioNegocio.GuardarCajaAsync(cajaNueva);

            // 4. Guardar la configuración local persistida
            try
            {
                // Reloads the existing file instead of building a new object, so fields this
                // method does not set keep their stored values.
                var config = ConfiguracionConexionLocal.Cargar();
                config.NegocioId = negocioId;
                config.NegocioNombre = dto.NombreNegocio?.Trim();
                
                config.TerminalSucursalId = sucursalId;
                // Uses the same fallback as the saved Sucursal name, so the file and the database
                // show the same sucursal name.
                config.TerminalSucursalNombre = !string.IsNullOrWhiteSpace(dto.NombreSucursal)
                    ? dto.NombreSucursal.Trim()
                    : GalneRen.Nucleo.Localizacion.TextLibrary.iP;

                // With OperarComoCajaLocal the station is bound to the caja just created.
                // Otherwise the caja still exists in the database, but this station's file holds
                // no caja id or name.
                if (dto.OperarComoCajaLocal)
                {
                    config.RolEstacion = GalneRen.Nucleo.Localizacion.TextLibrary.PP;
                    config.TerminalCajaId = cajaId;
                    config.TerminalCajaNombre = !string.IsNullOrWhiteSpace(dto.NombreCaja)
                        ? dto.NombreCaja.Trim()
                        : GalneRen.Nucleo.Localizacion.TextLibrary.ip;
                }
                else
                {
                    config.RolEstacion = GalneRen.Nucleo.Localizacion.TextLibrary.Pp;
                    config.TerminalCajaId = null;
                    config.TerminalCajaNombre = null;
                }
                
                // This flag lets EstaConfiguradoAsync pass its first check on the next start, as
                // long as the negocio and user rows also exist.
                config.EstaConfigurado = true;
                // If Cargar or Guardar throws, the exception is swallowed. Activation continues
                // with the database rows saved and the file left as it was.
                config.Guardar();
            }
            catch { /* Si la escritura del archivo falla, se ignora persistiendo solo en la DB */ }

            // 5. Sembrar roles del sistema antes de crear usuarios
            if (repositorioRol != null)
                await repositorioRol.SembrarRolesPredeterminadosAsync(negocioId);

            // 5b. Guardar el usuario administrador
            var usuarioNuevo = new Usuario
            {
                NegocioId = negocioId,
                Nombre = dto.NombreAdmin.Trim(),
                Username = dto.UsernameAdmin.Trim().ToLowerInvariant(),
                PasswordHash = BCrypt.Net.BCrypt.HashPassword(dto.PasswordAdmin, 10),
                PinHash = BCrypt.Net.BCrypt.HashPassword(dto.PinAdmin, 10),
                Rol = GalneRen.Nucleo.Localizacion.TextLibrary.PQ,
                Activo = true
            };
            // The username is trimmed and lower-cased with the invariant culture, so "Admin " and
            // "admin" store the same value. Password and PIN are hashed with BCrypt at cost 10,
            // which is 2^10 key-expansion rounds, and are never stored as given.
            await repositorioUsuario.GuardarUsuarioAsync(usuarioNuevo);

            // 6. Sembrar catálogos base por país y giro.
            var sembrado = await InicializarDatosPorDefectoAsync(negocioId, dto.CodigoPais, dto.GiroNegocio);
            // A seeding failure is returned with its own message and code, falling back to dm when
            // it has none. Nothing saved earlier in this method is undone. The seeding call also
            // runs role and price-list seeding again for the same negocio.
            if (!sembrado.IsExito) {
                return ResultadoOperacion<bool>.Falla(
                    sembrado.Mensaje,
                    sembrado.CodigoError ?? GalneRen.Nucleo.Localizacion.TextLibrary.dm);
            }

            return ResultadoOperacion<bool>.Exito(true,
                GalneRen.Nucleo.Localizacion.TextLibrary.Pq);
        }

        /// <summary>
        /// Seeds default data for one negocio, and each step runs only when its repository was
        /// injected. Taxes, categories and adjustment reasons are written only when the negocio has
        /// none of that kind yet. The other steps hand off to repository seed methods. An exception
        /// in any step stops the remaining steps and becomes a failure whose message is PJ plus the
        /// exception text. Steps already completed are not rolled back.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> InicializarDatosPorDefectoAsync(string negocioId, string codigoPais, string? giroNegocio = null)
        {
            // A blank negocioId returns before any repository is touched.
            if (string.IsNullOrWhiteSpace(negocioId))
                return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.PD,GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            try
            {
                var pais = PaisesLATAM.ObtenerPorCodigo(codigoPais);
                // The giro lookup accepts a null key. Its result supplies both the stored
                // preference value and the initial categories, and a failure in it lands in the
                // catch below.
                var giroConfigurado = GirosNegocioGalneRen.ObtenerPorClave(giroNegocio);

                // Persistir el giro como preferencia.
                var prefGiro = repositorioPreferencias;
                // The giro preference is written only when a giro was passed in. A null or blank
                // giro still seeds categories from the lookup result but leaves the preference
                // alone.
                if (prefGiro != null && !string.IsNullOrWhiteSpace(giroNegocio))
                    await prefGiro.GuardarPreferenciaAsync(negocioId, GalneRen.Nucleo.Localizacion.TextLibrary.Pd, giroConfigurado.Clave);

                // 1. Sembrar Impuestos por Defecto del País.
                if (repositorioImpuesto != null) {
                    var impuestos = await repositorioImpuesto.ListarPorNegocioAsync(negocioId);
                    // This is all-or-nothing: a single existing tax skips the whole country
                    // default set, and missing defaults are not topped up.
                    if (!impuestos.Any()) {
                        foreach (var impDef in pais.ImpuestosPorDefecto) {
                            // Each tax gets a new Guid formatted with aG and is saved on its own.
                            // A failure partway through leaves the earlier taxes saved.
                            await repositorioImpuesto.GuardarAsync(new Impuesto {
                                ImpuestoId = Guid.NewGuid().ToString(GalneRen.Nucleo.Localizacion.TextLibrary.aG),
                                NegocioId = negocioId,
                                Nombre = impDef.Nombre,
                                Codigo = impDef.Codigo,
                                Porcentaje = impDef.Porcentaje,
                                EsPredeterminado = impDef.EsPredeterminado,
                                Activo = true
                            });
                        }
                    }
                }

                // 2. Sembrar Categorías por Defecto del Giro configurado.
                if (repositorioCatalogo != null) {
                    var categorias = await repositorioCatalogo.ListarCategoriasAsync(negocioId);
                    // Follows the same all-or-nothing rule as taxes: any existing category for the
                    // negocio skips the whole set for the giro.
                    if (!categorias.Any()) {
                        foreach (var catDef in giroConfigurado.CategoriasIniciales) {
                            await repositorioCatalogo.GuardarCategoriaAsync(new Categoria {
                                NegocioId = negocioId,
                                Nombre = catDef.Nombre,
                                ColorHex = catDef.ColorHex,
                                Icono = catDef.Icono,
                                Orden = catDef.Orden,
                                Activo = true
                            });
                        }
                    }
                }

                // 3. Sembrar Unidades de Medida por Defecto.
                if (repositorioUnidadMedida != null)
                    await repositorioUnidadMedida.SembrarUnidadesPredeterminadasAsync(negocioId);

                // 4. Sembrar Tipos de Empaque por Defecto.
                if (repositorioTipoEmpaque != null)
                    await repositorioTipoEmpaque.SembrarEmpaquesPredeterminadosAsync(negocioId);

                // 5. Sembrar Formas de Pago por Defecto.
                if (repositorioFormaPago != null)
                    await repositorioFormaPago.SembrarFormasPagoPredeterminadasAsync(negocioId);

                // 6. Sembrar Motivos de Ajuste de Inventario por Defecto.
                if (repositorioInventario != null)
                {
                    var motivosExistentes = await repositorioInventario.ObtenerMotivosAjusteAsync(negocioId);
                    // The system reasons are created only when the negocio has zero adjustment
                    // reasons. Having even one custom reason skips all of them.
                    if (motivosExistentes.Count == 0)
                    {
                        // The Entrada and Salida direction descriptions are computed once and
                        // shared by the tuples below.
                        var operacion = GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                            GalneRen.Nucleo.Dominio.Enumeraciones.SentidoMovimientoInventario.Entrada);
                        var operacionSalida = GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                            GalneRen.Nucleo.Dominio.Enumeraciones.SentidoMovimientoInventario.Salida);

                        // Nine reasons are defined: the first four use the entry direction and the
                        // last five use the exit direction. Several names share a formal type
                        // (three map to Ajuste and three to Merma), so TipoFormal does not
                        // identify a reason on its own.
                        var motivos = new[]
                        {
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.PE, Operacion: operacion,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Ajuste)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.Pe, Operacion: operacion,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Entrada)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.PF, Operacion: operacion,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Devolucion)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.Pf, Operacion: operacion,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Ajuste)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.PG, Operacion: operacionSalida,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Ajuste)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.Pg, Operacion: operacionSalida,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Merma)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.PH, Operacion: operacionSalida,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Merma)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.Ph, Operacion: operacionSalida,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Merma)),
                            (Nombre: GalneRen.Nucleo.Localizacion.TextLibrary.PI, Operacion: operacionSalida,
                             TipoFormal: GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones.ObtenerDescripcion(
                                 GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Salida))
                        };

                        foreach (var m in motivos)
                        {
                            // Each reason is marked EsSistema and Activo and stamped with the UTC
                            // time. Ids are new Guids, so reseeding after every reason was removed
                            // creates new ids rather than reusing old ones.
                            await repositorioInventario.GuardarMotivoAjusteAsync(new DtoMotivoAjuste
                            {
                                MotivoId = Guid.NewGuid().ToString(GalneRen.Nucleo.Localizacion.TextLibrary.aG),
                                NegocioId = negocioId,
                                Nombre = m.Nombre,
                                Operacion = m.Operacion,
                                TipoFormal = m.TipoFormal,
                                EsSistema = true,
                                Activo = true,
                                CreadoEn = DateTime.UtcNow
                            });
                        }
                    }
                }

                // 7. Sembrar Atajos de Teclado por Defecto.
                if (repositorioAtajosTeclado != null)
                    await repositorioAtajosTeclado.SembrarPredeterminadosSiNoExistenAsync(negocioId);

                // 8. Sembrar Roles del Sistema con sus permisos.
                if (repositorioRol != null)
                    await repositorioRol.SembrarRolesPredeterminadosAsync(negocioId);

                // 9. Sembrar Listas de Precio Predeterminadas del negocio si no existen.
                if (repositorioListasPrecio != null)
                {
                    // The returned lists are not used here. Activation reads them instead, because
                    // it needs the default list id for the sucursal.
                    await repositorioListasPrecio.SembrarListasPredeterminadasSiNoExistenAsync(negocioId);
                }

                return ResultadoOperacion<bool>.Exito(true,
                    GalneRen.Nucleo.Localizacion.TextLibrary.Pi);
            }
            catch (Exception ex)
            {
                // The exception text is appended to PJ. The code dm is the same one
                // RealizarActivacionInicialAsync falls back to when a seeding result has no code.
                return ResultadoOperacion<bool>.Falla(
                    GalneRen.Nucleo.Localizacion.TextLibrary.PJ + ex.Message, 
                    GalneRen.Nucleo.Localizacion.TextLibrary.dm);
            }
        }

        /// <summary>
        /// Returns the negocio after first reconciling its logo file in place, when a preferences
        /// repository is present. The returned LogoPath can therefore differ from the value stored
        /// in the database.
        /// </summary>
        public async Task<Negocio?> ObtenerNegocioAsync()
        {
            // A null negocio is returned as is, without touching the logo folder.
            var negocio = await repositorioNegocio.ObtenerNegocioAsync();
            if (negocio != null && repositorioPreferencias != null)
                await HidratarLogoEnDiscoAsync(negocio);

            return negocio;
        }

        /// <summary>
        /// Sincroniza el logo de <paramref name="negocio"/> entre el disco local y la preferencia Base64.
        ///
        /// Si LogoPath apunta a un archivo existente, publica su contenido en Base64 en las preferencias.
        /// Si el archivo no existe, lo busca por nombre en la carpeta local de logos o lo reconstruye
        /// desde la preferencia Base64; como último recurso usa la ruta efectiva del manejador de imágenes.
        /// </summary>
        private async Task HidratarLogoEnDiscoAsync(Negocio negocio)
        {
            // Every failure here is swallowed. The caller still gets the negocio with whatever
            // LogoPath the steps reached before the failure.
            try
            {
                // The logo folder lies under LocalApplicationData and is built from three
                // TextLibrary segments. It is created before any early return, so it exists even
                // when the negocio has no logo.
                var carpetaLogos = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GalneRen.Nucleo.Localizacion.TextLibrary.e, GalneRen.Nucleo.Localizacion.TextLibrary.F, GalneRen.Nucleo.Localizacion.TextLibrary.f);
                if (!Directory.Exists(carpetaLogos))
                    Directory.CreateDirectory(carpetaLogos);

                // A blank path is turned into null, so callers only need a null check.
                if (string.IsNullOrWhiteSpace(negocio.LogoPath))
                {
                    negocio.LogoPath = null;
                    return;
                }

                // ── El archivo existe en este equipo: publicar su contenido en Base64 ──────
                if (File.Exists(negocio.LogoPath))
                {
                    if (repositorioPreferencias == null) return;
                    try
                    {
                        var bytesLocales = await File.ReadAllBytesAsync(negocio.LogoPath);
                        // Only files from 1 byte up to 10 * 1024 * 1024 - 1 = 10,485,759 bytes are
                        // published. An empty file, or one of 10 MiB or more, is skipped without
                        // error.
                        if (bytesLocales.Length > 0 && bytesLocales.Length < 10 * 1024 * 1024) // 10 MB límite defensivo
                        {
                            var logoB64Local = Convert.ToBase64String(bytesLocales);
                            var logoB64Guardado = await repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.PR);
                            // The ordinal comparison skips the write when the stored Base64
                            // already matches. Repeated loads of an unchanged logo therefore cost
                            // a read but no write.
                            if (!string.Equals(logoB64Guardado, logoB64Local, StringComparison.Ordinal))
                                await repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.PR, logoB64Local);
                        }
                    }
                    catch { /* best-effort */ }
                    // A machine that has the file always returns here, even when publishing
                    // failed, and never falls through to the rebuild steps.
                    return;
                }

                // ── El archivo no existe: buscarlo por nombre en la carpeta local de logos ──
                var nombreArchivo = Path.GetFileName(negocio.LogoPath);
                // When LogoPath has no file-name part (for example, when it ends with a
                // separator), a name is built from Pr, the negocio id and G.
                if (string.IsNullOrWhiteSpace(nombreArchivo))
                    nombreArchivo = GalneRen.Nucleo.Localizacion.TextLibrary.Pr + negocio.NegocioId + GalneRen.Nucleo.Localizacion.TextLibrary.G;

                // Only the file name of the stored path is kept. Its directory is replaced by this
                // machine's logo folder.
                var rutaTarget = Path.Combine(carpetaLogos, nombreArchivo);
                // A copy already in the local folder takes precedence over the Base64 preference,
                // and nothing is rewritten.
                if (File.Exists(rutaTarget))
                {
                    negocio.LogoPath = rutaTarget;
                    return;
                }

                // ── Reconstruir el archivo desde la preferencia Base64 ──────────────────────
                if (repositorioPreferencias != null)
                {
                    var logoB64 = await repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.PR);
                    if (!string.IsNullOrWhiteSpace(logoB64))
                    {
                        // Convert.FromBase64String throws FormatException on malformed text. That
                        // exception lands in the outer catch and leaves LogoPath at its previous
                        // value.
                        var bytes = Convert.FromBase64String(logoB64);
                        if (bytes.Length > 0)
                        {
                            // Overwrites any file already at rutaTarget, then points LogoPath at
                            // it.
                            await File.WriteAllBytesAsync(rutaTarget, bytes);
                            negocio.LogoPath = rutaTarget;

                            // Limpiar versiones anteriores (distinto nombre de archivo)
                            try
                            {
                                // Path.GetExtension returns the extension with its leading dot,
                                // and the set matches it without regard to case.
                                var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                                    GalneRen.Nucleo.Localizacion.TextLibrary.G, 
                                    GalneRen.Nucleo.Localizacion.TextLibrary.g, 
                                    GalneRen.Nucleo.Localizacion.TextLibrary.H, 
                                    GalneRen.Nucleo.Localizacion.TextLibrary.PS, 
                                    GalneRen.Nucleo.Localizacion.TextLibrary.h
                                };
                                // Deletes every other file in the folder whose extension is in the
                                // set, keeping only the logo just written. Each delete failure is
                                // ignored on its own, so one locked file does not stop the rest.
                                foreach (var archivo in Directory.GetFiles(carpetaLogos).Where(f => existentes.Contains(Path.GetExtension(f)) && !string.Equals(f, rutaTarget, StringComparison.OrdinalIgnoreCase)))
                                    try { File.Delete(archivo); } catch { }
                            }
                            catch { }

                            // Returns even when cleanup failed, since the logo itself was already
                            // written.
                            return;
                        }
                    }
                }

                // ── Último recurso: ruta efectiva resuelta por el manejador de imágenes ─────
                var rutaEfectiva = ManejadorImagenesGalneRen.ObtenerRutaLogoEfectiva(negocio.LogoPath);
                // Reached when there is no preferences repository, no stored Base64, or the
                // decoded bytes are empty. LogoPath is replaced only when the resolved path
                // exists; otherwise the previous value stays.
                if (!string.IsNullOrEmpty(rutaEfectiva) && File.Exists(rutaEfectiva))
                    negocio.LogoPath = rutaEfectiva;
            }
            catch { /* fallar silencioso mantiene initials en UI */ }
        }

        /// <summary>
        /// Resolves which cajas this station can offer, trying sources in order. The order is: the
        /// given sucursal, the sucursal in the local file, the sucursal bound to this machine's
        /// hardware id, the principal (or first) sucursal, and finally a query with a null sucursal
        /// id. The locally configured caja is forced into the result. If every source is empty or
        /// anything throws, an EsCajaAdicional station gets one caja built from the local file; any
        /// other station gets an empty array.
        /// </summary>
        public async Task<IEnumerable<Caja>> ListarCajasDisponiblesAsync(string? sucursalId = null)
        {
            try
            {
                var config = ConfiguracionConexionLocal.Cargar();

                if (string.IsNullOrWhiteSpace(sucursalId))
                {
                    // An explicit argument always wins over the file's sucursal.
                    sucursalId = config.TerminalSucursalId;
                }

                // Si no tenemos sucursal por config, intentamos obtenerla de la DB para el negocio
                if (string.IsNullOrWhiteSpace(sucursalId))
                {
                    var negocio = await repositorioNegocio.ObtenerNegocioAsync();
                    if (negocio != null)
                    {
                        // Intentar recuperar la sucursal vinculada a este equipo
                        if (repositorioPreferencias != null)
                        {
                            // The key is @in followed by this machine's hardware id.
                            // VincularTerminalClienteAsync writes the bound sucursal id under the
                            // same key.
                            var preferida = await repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.@in + GeneradorHardwareId.ObtenerHardwareId());
                            if (!string.IsNullOrWhiteSpace(preferida))
                            {
                                sucursalId = preferida;
                            }
                        }
                    }
                }

                var cajasLista = new List<Caja>();

                // The id is trimmed before the query, and an id that is only whitespace never
                // reaches the repository.
                if (!string.IsNullOrWhiteSpace(sucursalId))
                {
                    var cajas = await repositorioNegocio.ListarCajasPorSucursalAsync(sucursalId.Trim());
                    cajasLista = cajas.ToList();
                }

                // Si la sucursal está vacía, buscamos la sucursal principal del negocio y sus cajas
                if (!cajasLista.Any())
                {
                    var sucursales = await repositorioNegocio.ListarSucursalesAsync();
                    // Prefers the principal sucursal, else the first one returned. With no
                    // sucursales at all, this step adds nothing.
                    var sucursalPrincipal = sucursales.FirstOrDefault(s => s.EsPrincipal) ?? sucursales.FirstOrDefault();
                    if (sucursalPrincipal != null)
                    {
                        var cajasPrincipal = await repositorioNegocio.ListarCajasPorSucursalAsync(sucursalPrincipal.SucursalId);
                        cajasLista = cajasPrincipal.ToList();
                    }
                }

                // Si aún sigue vacío, traemos todas las cajas activas del negocio
                if (!cajasLista.Any())
                {
                    // This is the last database attempt, passing null as the sucursal id.
                    var todasCajas = await repositorioNegocio.ListarCajasPorSucursalAsync(null);
                    cajasLista = todasCajas.ToList();
                }

                // Asegurarnos de que la caja configurada exista y figure en la lista
                if (!string.IsNullOrEmpty(config.TerminalCajaId) && !cajasLista.Any(c => c.CajaId == config.TerminalCajaId))
                {
                    // If the locally configured caja is missing from the list that was picked, it
                    // is fetched by id and inserted first, so it becomes the first option. If it
                    // no longer exists, nothing is inserted.
                    var cajaConfigurada = await repositorioNegocio.ObtenerCajaPorIdAsync(config.TerminalCajaId);
                    if (cajaConfigurada != null)
                    {
                        cajasLista.Insert(0, cajaConfigurada);
                    }
                }

                // An empty list here falls through to the same fallback as an exception.
                if (cajasLista.Count > 0)
                {
                    return cajasLista;
                }
            }
            catch
            {
                // Backup silencioso ante problemas de lectura
            }

            // Caja por defecto si no hay ninguna en BD o sucede algún error
            var fallbackConfig = ConfiguracionConexionLocal.Cargar();
            // The file is read again because the earlier config lives only inside the try. An
            // exception from this read is not caught. The built caja is offered only to an
            // EsCajaAdicional station that has a caja id.
            if (fallbackConfig.EsCajaAdicional && !string.IsNullOrEmpty(fallbackConfig.TerminalCajaId))
            {
                return new List<Caja>
                {
                    new Caja
                    {
                        // Every field comes from the local file. SucursalId and SucursalNombre
                        // default to empty strings, and a blank caja name falls back to DE.
                        CajaId = fallbackConfig.TerminalCajaId,
                        SucursalId = fallbackConfig.TerminalSucursalId ?? string.Empty,
                        SucursalNombre = fallbackConfig.TerminalSucursalNombre ?? string.Empty,
                        Nombre = !string.IsNullOrWhiteSpace(fallbackConfig.TerminalCajaNombre)
                            ? fallbackConfig.TerminalCajaNombre
                            : GalneRen.Nucleo.Localizacion.TextLibrary.DE,
                        Prefijo = GalneRen.Nucleo.Localizacion.TextLibrary.Pj,
                        Activo = true
                    }
                };
            }

            // Returns an empty array, never null, so callers can enumerate it without a check.
            return Array.Empty<Caja>();
        }

        /// <summary>
        /// Thin wrapper over the validator. A blank server is rejected, and a missing validator
        /// fails with dm. The server is trimmed, a port of zero or less becomes
        /// PuertoFirebirdPorDefecto, and a blank path becomes PL. Example: ("  host  ", 0, null) is
        /// sent as ("host", default port, PL).
        /// </summary>
        public async Task<ResultadoOperacion<string>> ProbarConexionServidorAsync(string servidor, int puerto, string? rutaBaseDatos = null)
        {
            if (string.IsNullOrWhiteSpace(servidor))
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pl, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            if (validadorServidor == null)
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pk, GalneRen.Nucleo.Localizacion.TextLibrary.dm);

            return await validadorServidor.ProbarConexionFirebirdAsync(
                servidor.Trim(),
                puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                string.IsNullOrWhiteSpace(rutaBaseDatos) ? GalneRen.Nucleo.Localizacion.TextLibrary.PL : rutaBaseDatos.Trim());
        }

        /// <summary>
        /// Normalises its arguments the same way as ProbarConexionServidorAsync, but a blank server
        /// fails with the PK message instead of Pl.
        /// </summary>
        public async Task<ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>> ObtenerSucursalesServidorAsync(
            string servidor,
            int puerto,
            string? rutaBaseDatos = null)
        {
            if (string.IsNullOrWhiteSpace(servidor))
                return ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.PK, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            if (validadorServidor == null)
                return ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pk, GalneRen.Nucleo.Localizacion.TextLibrary.dm);

            return await validadorServidor.ObtenerSucursalesServidorAsync(
                servidor.Trim(),
                puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                string.IsNullOrWhiteSpace(rutaBaseDatos) ? GalneRen.Nucleo.Localizacion.TextLibrary.PL : rutaBaseDatos.Trim());
        }

        /// <summary>
        /// Uses the same guards and normalisation as ObtenerSucursalesServidorAsync, asking the
        /// validator for cajas instead.
        /// </summary>
        public async Task<ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>> ObtenerCajasServidorAsync(
            string servidor,
            int puerto,
            string? rutaBaseDatos = null)
        {
            if (string.IsNullOrWhiteSpace(servidor))
                return ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.PK, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            if (validadorServidor == null)
                return ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pk, GalneRen.Nucleo.Localizacion.TextLibrary.dm);

            return await validadorServidor.ObtenerCajasServidorAsync(
                servidor.Trim(),
                puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                string.IsNullOrWhiteSpace(rutaBaseDatos) ? GalneRen.Nucleo.Localizacion.TextLibrary.PL : rutaBaseDatos.Trim());
        }

        /// <summary>
        /// Normalises server, port and path the same way, but passes pinOPassword through
        /// untrimmed. The linking flow below trims it before the same call.
        /// </summary>
        public async Task<ResultadoOperacion<string>> ValidarAdminRemotoAsync(string servidor, int puerto, string rutaBaseDatos, string pinOPassword)
        {
            if (string.IsNullOrWhiteSpace(servidor))
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.PK, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            if (validadorServidor == null)
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pk, GalneRen.Nucleo.Localizacion.TextLibrary.dm);

            return await validadorServidor.ValidarAdminRemotoAsync(
                servidor.Trim(),
                puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                string.IsNullOrWhiteSpace(rutaBaseDatos) ? GalneRen.Nucleo.Localizacion.TextLibrary.PL : rutaBaseDatos.Trim(),
                pinOPassword);
        }

        /// <summary>
        /// Links this station to a remote Firebird database in one pass. It validates input, tests
        /// the connection (falling back to a local database file for an existing caja), checks
        /// admin credentials, and reconfigures the connection and status. It then reads the
        /// negocio, picks or creates a sucursal and a caja, and records this machine's hardware
        /// fingerprint in preferences. Finally it saves the local file, migrates the schema,
        /// downloads the catalog and writes an audit event. Progress is reported at 10, 30, 45, 65,
        /// 75 and 100. The result is the bound caja id, or iL when no caja is bound.
        /// </summary>
        public async Task<ResultadoOperacion<string>> VincularTerminalClienteAsync(
            DtoVinculacionTerminal dto,
            IProgress<DtoProgresoVinculacion>? progreso = null)
        {
            var d = dto;

            // ── Validaciones de entrada ──────────────────────────────────────
            if (string.IsNullOrWhiteSpace(d.Servidor))
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.Pl, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

            // These normalised port and path values are what later get saved to the local file.
            var puerto = d.Puerto > 0 ? d.Puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
            var rutaBd = string.IsNullOrWhiteSpace(d.RutaBaseDatos) ? GalneRen.Nucleo.Localizacion.TextLibrary.PL : d.RutaBaseDatos.Trim();

            // ── Subsanación: si la ruta explícita no responde, se intenta la BD local ─────
            progreso?.Report(new DtoProgresoVinculacion(10, "Vinculando estación...", "Conectando al servidor Firebird..."));

            // With no validator, both the connection test and the admin check are skipped, and
            // identidadAutorizada keeps its default.
            if (validadorServidor != null)
            {
                // Primera conexión: usa la ruta explícita que el usuario ingresó
                var test = await validadorServidor.ProbarConexionFirebirdAsync(d.Servidor.Trim(), puerto, rutaBd);

                if (!test.IsExito)
                {
                    // ── Caja existente: probar la base de datos en la raíz del disco del sistema ─
                    var rutaLocal = Path.Combine(
                        Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\",
                        GalneRen.Nucleo.Localizacion.TextLibrary.PU);

                    // The fallback runs only when a database file exists at PU under the root of
                    // the system drive (the root of Environment.SystemDirectory, or "C:\" when
                    // none) and the caller named an existing caja. Otherwise the first test's
                    // failure is returned.
                    if (File.Exists(rutaLocal) && !string.IsNullOrWhiteSpace(d.CajaExistenteId))
                    {
                        // Intentar conectar al archivo local
                        var retryTest = await validadorServidor.ProbarConexionFirebirdAsync(
                            GalneRen.Nucleo.Localizacion.TextLibrary.Pu,
                            ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                            rutaLocal);

                        // This path saves the file and returns early. No sucursal lookup,
                        // preference write, migration, catalog download or audit event happens on
                        // it. NegocioId and TerminalSucursalId in the file keep their previous
                        // values.
                        if (retryTest.IsExito)
                        {
                            // La BD local responde — autorizar con PIN/contraseña Admin de esa BD
                            if (string.IsNullOrWhiteSpace(d.PinOContrasenaAdmin))
                            {
                                return ResultadoOperacion<string>.Falla(
                                    GalneRen.Nucleo.Localizacion.TextLibrary.PW,
                                    GalneRen.Nucleo.Localizacion.TextLibrary.iX);
                            }

                            // Admin credentials are checked against the local file, not against
                            // the server the user entered.
                            var adminLocal = await validadorServidor.ValidarAdminRemotoAsync(
                                GalneRen.Nucleo.Localizacion.TextLibrary.Pu,
                                ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                                rutaLocal,
                                d.PinOContrasenaAdmin.Trim());

                            if (!adminLocal.IsExito)
                                return ResultadoOperacion<string>.Falla(
                                    adminLocal.Mensaje,
                                    adminLocal.CodigoError ?? GalneRen.Nucleo.Localizacion.TextLibrary.iX);

                            // Persistir configuración y salir
                            var configDr = ConfiguracionConexionLocal.Cargar();
                            // The fallback always binds with role PV and the default port,
                            // whatever role the caller asked for.
                            configDr.RolEstacion = GalneRen.Nucleo.Localizacion.TextLibrary.PV;
                            configDr.ServidorFirebird = GalneRen.Nucleo.Localizacion.TextLibrary.Pu;
                            configDr.PuertoFirebird = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
                            configDr.RutaBdFirebird = rutaLocal;
                            configDr.TerminalCajaId = d.CajaExistenteId.Trim();
                            configDr.TerminalCajaNombre = !string.IsNullOrWhiteSpace(d.NombreCaja)
                                ? d.NombreCaja.Trim()
                                : GalneRen.Nucleo.Localizacion.TextLibrary.DE;
                            configDr.EstaConfigurado = true;
                            configDr.Guardar();

                            return ResultadoOperacion<string>.Exito(
                                d.CajaExistenteId,
                                GalneRen.Nucleo.Localizacion.TextLibrary.Pv);
                        }
                    }

                    // Subsanación falló — retornar error original de la primera conexión
                    return ResultadoOperacion<string>.Falla(test.Mensaje, test.CodigoError ?? GalneRen.Nucleo.Localizacion.TextLibrary.Na);
                }
            }

            // ── Guardia PIN/contraseña Admin ──────────────────────────────────────────
            if (string.IsNullOrWhiteSpace(d.PinOContrasenaAdmin))
            {
                // Reached when the first test succeeded or when no validator exists. An admin PIN
                // or password is required in both cases.
                return ResultadoOperacion<string>.Falla(
                    GalneRen.Nucleo.Localizacion.TextLibrary.PW,
                    GalneRen.Nucleo.Localizacion.TextLibrary.iX);
            }

            // This default identity goes into the audit event and is replaced by the validator's
            // Datos when admin validation returns a non-blank value.
            var identidadAutorizada = GalneRen.Nucleo.Localizacion.TextLibrary.Pw;
            if (validadorServidor != null)
            {
                var adminResult = await validadorServidor.ValidarAdminRemotoAsync(
                    d.Servidor.Trim(),
                    puerto,
                    rutaBd,
                    d.PinOContrasenaAdmin.Trim());

                if (!adminResult.IsExito)
                    return ResultadoOperacion<string>.Falla(
                        adminResult.Mensaje,
                        adminResult.CodigoError ?? GalneRen.Nucleo.Localizacion.TextLibrary.iX);

                if (!string.IsNullOrWhiteSpace(adminResult.Datos))
                    identidadAutorizada = adminResult.Datos;
            }

            // The reconfiguration right after this uses PY and Py as credentials and runs before
            // ObtenerNegocioAsync and every other repository call in this method. After the file
            // is saved, the connection is reconfigured again with the file's credentials.
            progreso?.Report(new DtoProgresoVinculacion(30, "Autorizando identidad...", "Reconfigurando conexión..."));

            // ── Reconfigurar con los parámetros validados ────────────────────
            conexionReconfigurable?.Reconfigurar(
                d.Servidor.Trim(), puerto, rutaBd,
                GalneRen.Nucleo.Localizacion.TextLibrary.PY, GalneRen.Nucleo.Localizacion.TextLibrary.Py);

            // A station that neither operates as a caja nor creates a sucursal gets PZ, and every
            // other combination gets PV. The same rule is applied again when the local file is
            // saved.
            var rolNuevo = !d.OperarComoCaja && !d.EsNuevaSucursal
                ? GalneRen.Nucleo.Localizacion.TextLibrary.PZ
                : GalneRen.Nucleo.Localizacion.TextLibrary.PV;

            // The caja name is passed only when OperarComoCaja is set. The later call passes the
            // saved caja id in this position instead.
            servicioEstadoConexion?.ReconfigurarServidor(
                d.Servidor.Trim(),
                puerto,
                rolNuevo,
                d.OperarComoCaja ? d.NombreCaja : null);
            servicioEstadoConexion?.ActualizarEstado(EstadoConexionServidor.EnLinea, GalneRen.Nucleo.Localizacion.TextLibrary.Pz);

            // ── Obtener negocio del servidor ─────────────────────────────────
            var negocio = await repositorioNegocio.ObtenerNegocioAsync();
            // Failing here leaves the connection already reconfigured and the status set to
            // EnLinea, while the local file is not yet written.
            if (negocio == null)
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.pA, GalneRen.Nucleo.Localizacion.TextLibrary.dK);

            // ── Obtener o registrar sucursal ─────────────────────────────────
            var sucursales = (await repositorioNegocio.ListarSucursalesAsync()).ToList();

            // Guarantees at least one sucursal for the two selection branches below, whose final
            // First() calls would otherwise throw.
            if (!d.EsNuevaSucursal && sucursales.Count == 0)
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.pa, GalneRen.Nucleo.Localizacion.TextLibrary.dK);

            Sucursal sucursalVinculada;

            if (d.EsNuevaSucursal)
            {
                if (string.IsNullOrWhiteSpace(d.NombreNuevaSucursal))
                    return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.pB, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

                // The licence check receives the current sucursal count and decides whether one
                // more is allowed. The failure message embeds MaxSucursales.
                if (servicioLicencia != null && !servicioLicencia.PuedeAgregarSucursal(sucursales.Count))
                    return ResultadoOperacion<string>.Falla(
                        GalneRen.Nucleo.Localizacion.TextLibrary.pb + servicioLicencia.MaxSucursales + GalneRen.Nucleo.Localizacion.TextLibrary.pC,
                        GalneRen.Nucleo.Localizacion.TextLibrary.BQ);

                // The principal sucursal, or else the first, serves as the template. Its default
                // price list is inherited and its id is passed to
                // InicializarOperatividadNuevaSucursalAsync. With no sucursales, both are null.
                var matrizParaClon = sucursales.FirstOrDefault(s => s.EsPrincipal) ?? sucursales.FirstOrDefault();

                var listaPrecioHeredada = matrizParaClon?.ListaPrecioDefaultId;

                // When the template has no default list, the negocio's lists are queried with true
                // as the second argument. The one flagged EsPredeterminada is preferred, then the
                // first, then null.
                if (string.IsNullOrWhiteSpace(listaPrecioHeredada) && repositorioListasPrecio != null)
                {
                    var listas = await repositorioListasPrecio.ListarPorNegocioAsync(negocio.NegocioId, true);
                    listaPrecioHeredada = listas.FirstOrDefault(l => l.EsPredeterminada)?.ListaId ?? listas.FirstOrDefault()?.ListaId;
                }

                // The automatic prefix is pc plus count + 1 formatted with pD, so with two
                // sucursales the number is 3. A supplied prefix is trimmed and upper-cased with
                // the invariant culture, and its uniqueness is not checked here.
                var prefijo = string.IsNullOrWhiteSpace(d.PrefijoNuevaSucursal)
                    ? GalneRen.Nucleo.Localizacion.TextLibrary.pc + (sucursales.Count + 1).ToString(GalneRen.Nucleo.Localizacion.TextLibrary.pD)
                    : d.PrefijoNuevaSucursal.Trim().ToUpperInvariant();

                var nuevaSucursal = new Sucursal
                {
                    SucursalId = Guid.NewGuid().ToString(GalneRen.Nucleo.Localizacion.TextLibrary.aG),
                    NegocioId = negocio.NegocioId,
                    Nombre = d.NombreNuevaSucursal.Trim(),
                    Prefijo = prefijo,
                    Direccion = d.DireccionNuevaSucursal?.Trim(),
                    EsPrincipal = false,
                    ListaPrecioDefaultId = listaPrecioHeredada,
                    Activo = true,
                    CreadoEn = DateTime.UtcNow
                };

                // The sucursal id is a client-side Guid. The value returned by
                // GuardarSucursalAsync is not used, whereas activation takes its id from the save.
                await repositorioNegocio.GuardarSucursalAsync(nuevaSucursal);
                await repositorioNegocio.InicializarOperatividadNuevaSucursalAsync(negocio.NegocioId, nuevaSucursal.SucursalId, matrizParaClon?.SucursalId, true);
                
                sucursalVinculada = nuevaSucursal;

                // Fills NombreCaja with the default name, so the caja step below renames or
                // creates the caja using it.
                if (string.IsNullOrWhiteSpace(d.NombreCaja))
                    d.NombreCaja = GalneRen.Nucleo.Localizacion.TextLibrary.ip;
            }
            else if (!string.IsNullOrWhiteSpace(d.SucursalId))
            {
                // An unknown SucursalId falls back to the principal sucursal, then the first,
                // instead of failing.
                sucursalVinculada = sucursales.FirstOrDefault(s => s.SucursalId == d.SucursalId.Trim())
                           ?? sucursales.FirstOrDefault(s => s.EsPrincipal)
                           ?? sucursales.First();
            }
            else
            {
                // Busca la sucursal Principal; si no existe, toma la primera.
                sucursalVinculada = sucursales.FirstOrDefault(s => s.EsPrincipal)
                          ?? sucursales.First();
            }

            progreso?.Report(new DtoProgresoVinculacion(45, "Sucursal dada de alta remotamente", "Sincronizando cajas de la sucursal..."));

            // ── Obtener o registrar caja ─────────────────────────────────────
            var cajas = (await repositorioNegocio.ListarCajasPorSucursalAsync(sucursalVinculada.SucursalId)).ToList();

            // ── Construir huella hardware del equipo actual ──────────────────
            var hardwareId = GeneradorHardwareId.ObtenerHardwareId();
            // The fingerprint is serialised with System.Text.Json and stored under several
            // preference keys below. Its pG property is read back when another machine owns a
            // caja.
            var fichaDto = GeneradorHardwareId.ObtenerFichaHardware();
            var fichaJson = System.Text.Json.JsonSerializer.Serialize(fichaDto);

            string cajaIdVinculada;
            string nombreCajaMostrado;

            // Four cases follow. A station without a caja role gets an empty id; a new sucursal
            // reuses or creates its first caja; an existing caja is claimed by id with ownership
            // checks; otherwise a new named caja is created.
            if (!d.OperarComoCaja && !d.EsNuevaSucursal)
            {
                // The empty id means no caja-scoped preferences are written below, and the file
                // stores no caja.
                cajaIdVinculada = string.Empty;
                nombreCajaMostrado = GalneRen.Nucleo.Localizacion.TextLibrary.pe;
            }
            else if (d.EsNuevaSucursal)
            {
                // For a new sucursal, the first caja already listed for it is reused instead of
                // adding another.
                var cajaMatrizMostrador = cajas.FirstOrDefault();
                
                if (cajaMatrizMostrador != null)
                {
                    cajaIdVinculada = cajaMatrizMostrador.CajaId;
                    // The caja is renamed only when the requested name differs ignoring case, so
                    // "Caja 1" against "caja 1" triggers no save.
                    if (!string.IsNullOrWhiteSpace(d.NombreCaja) && !string.Equals(cajaMatrizMostrador.Nombre, d.NombreCaja.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        cajaMatrizMostrador.Nombre = d.NombreCaja.Trim();
                        await repositorioNegocio.GuardarCajaAsync(cajaMatrizMostrador);
                    }
                    nombreCajaMostrado = cajaMatrizMostrador.Nombre;
                }
                else
                {
                    // Created with prefix Po and Secuencial 0 only when the new sucursal has no
                    // caja yet. The bound id is the one GuardarCajaAsync returns.
                    var nuevaCajaMostrador = new Caja
                    {
                        CajaId = Guid.NewGuid().ToString(GalneRen.Nucleo.Localizacion.TextLibrary.aG),
                        SucursalId = sucursalVinculada.SucursalId,
                        Nombre = !string.IsNullOrWhiteSpace(d.NombreCaja) ? d.NombreCaja.Trim() : GalneRen.Nucleo.Localizacion.TextLibrary.ip,
                        Prefijo = GalneRen.Nucleo.Localizacion.TextLibrary.Po,
                        Secuencial = 0,
                        Activo = true
                    };
                    cajaIdVinculada = await repositorioNegocio.GuardarCajaAsync(nuevaCajaMostrador);
                    nombreCajaMostrado = nuevaCajaMostrador.Nombre;
                }
            }
            else if (!string.IsNullOrWhiteSpace(d.CajaExistenteId))
            {
                // Matches the trimmed id only among the chosen sucursal's cajas, so a caja
                // belonging to another sucursal is reported as not found.
                var cajaExistente = cajas.FirstOrDefault(c => c.CajaId == d.CajaExistenteId.Trim());
                if (cajaExistente == null)
                    return ResultadoOperacion<string>.Falla(
                        GalneRen.Nucleo.Localizacion.TextLibrary.pF,
                        GalneRen.Nucleo.Localizacion.TextLibrary.dK);

                // ── Verificar que no esté ya vinculada a otro equipo ──
                if (repositorioPreferencias != null)
                {
                    // Leer ficha hardware del equipo que tiene la caja asignada
                    var fichaGuardada = await repositorioPreferencias.ObtenerPreferenciaAsync(
                        negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.iN + cajaExistente.CajaId);

                    // Leer HardwareId almacenado bajo la clave de esta caja
                    var hwGuardado = await repositorioPreferencias.ObtenerPreferenciaAsync(
                        negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.iM + cajaExistente.CajaId + GalneRen.Nucleo.Localizacion.TextLibrary.im);

                    // Equipo diferente → reemplazar (solo si no hay turno abierto).
                    if (!string.IsNullOrWhiteSpace(fichaGuardada) && !string.IsNullOrWhiteSpace(hwGuardado)
                        && !string.Equals(hwGuardado, hardwareId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The ownership check applies only when both the stored fingerprint and
                        // the stored hardware id are present and that id differs from this
                        // machine's, ignoring case. An open shift blocks the transfer outright.
                        var tieneTurnoAbierto = await repositorioNegocio.CajaTieneTurnoAbiertoAsync(cajaExistente.CajaId);
                        if (tieneTurnoAbierto)
                        {
                            // Extraer alias del equipo que tiene la caja para mostrarlo en el mensaje de error
                            var aliasEquipoActual = GalneRen.Nucleo.Localizacion.TextLibrary.pf;
                            try
                            {
                                // The stored fingerprint is parsed only to read pG. A parse
                                // failure or a missing property leaves pf as the alias in the
                                // message.
                                using var docAlias = System.Text.Json.JsonDocument.Parse(fichaGuardada);
                                if (docAlias.RootElement.TryGetProperty(GalneRen.Nucleo.Localizacion.TextLibrary.pG, out var ap))
                                    aliasEquipoActual = ap.GetString() ?? aliasEquipoActual;
                            }
                            catch { /* ignorar si la ficha del dueño es de una versión anterior */ }

                            return ResultadoOperacion<string>.Falla(
                                GalneRen.Nucleo.Localizacion.TextLibrary.pg + cajaExistente.Nombre +
                                GalneRen.Nucleo.Localizacion.TextLibrary.pH + aliasEquipoActual + GalneRen.Nucleo.Localizacion.TextLibrary.ph,
                                GalneRen.Nucleo.Localizacion.TextLibrary.li);
                        }

                        // Without ForzarTransferencia the call fails here, before any preference
                        // changes. Repeating it with the flag set rebinds the caja to this
                        // machine.
                        if (!d.ForzarTransferencia)
                        {
                            // Primer intento con HW diferente → pedir confirmación
                            return ResultadoOperacion<string>.Falla(
                                GalneRen.Nucleo.Localizacion.TextLibrary.pg + cajaExistente.Nombre + GalneRen.Nucleo.Localizacion.TextLibrary.pI,
                                GalneRen.Nucleo.Localizacion.TextLibrary.li);
                        }
                    }
                }

                // Reached for a free caja, a caja already owned by this machine, or a forced
                // transfer.
                cajaIdVinculada = cajaExistente.CajaId;
                nombreCajaMostrado = cajaExistente.Nombre;
            }
            else
            {
                // Creating a new caja requires a name, the licence limit for the current caja
                // count, and a name not already used in the sucursal. A prefix is then generated.
                if (string.IsNullOrWhiteSpace(d.NombreCaja))
                    return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Localizacion.TextLibrary.pi, GalneRen.Nucleo.Localizacion.TextLibrary.aj);

                if (servicioLicencia != null && !servicioLicencia.PuedeAgregarCaja(cajas.Count))
                {
                    // With MaxCajas above 1 the message includes the limit. With a limit of 1 or
                    // less, the fixed message pK is used.
                    var razon = servicioLicencia.MaxCajas > 1
                        ? GalneRen.Nucleo.Localizacion.TextLibrary.pJ + servicioLicencia.MaxCajas + GalneRen.Nucleo.Localizacion.TextLibrary.pj
                        : GalneRen.Nucleo.Localizacion.TextLibrary.pK;

                    return ResultadoOperacion<string>.Falla(razon, GalneRen.Nucleo.Localizacion.TextLibrary.BQ);
                }

                // Verificar que el nombre no esté duplicado en la sucursal
                var cajaDuplicada = cajas.FirstOrDefault(c =>
                    string.Equals(c.Nombre?.Trim(), d.NombreCaja.Trim(), StringComparison.OrdinalIgnoreCase));

                // The comparison trims both sides and ignores case, so " Caja 2" and "caja 2"
                // count as duplicates.
                if (cajaDuplicada != null)
                    return ResultadoOperacion<string>.Falla(
                        GalneRen.Nucleo.Localizacion.TextLibrary.pk + cajaDuplicada.Nombre + GalneRen.Nucleo.Localizacion.TextLibrary.pL,
                        GalneRen.Nucleo.Localizacion.TextLibrary.li);

                // Finds the highest number captured by group 1 of the pl pattern across existing
                // prefixes.
                var secuencia = 0;
                foreach (var c in cajas)
                {
                    if (!string.IsNullOrWhiteSpace(c.Prefijo))
                    {
                        // A trailing '-' is removed before matching, so a prefix ending in a dash
                        // is parsed the same as one without it.
                        var match = Regex.Match(c.Prefijo.Trim().TrimEnd('-'), GalneRen.Nucleo.Localizacion.TextLibrary.pl, RegexOptions.IgnoreCase);
                        if (match.Success && int.TryParse(match.Groups[1].Value, out var num) && num > secuencia)
                        {
                            secuencia = num;
                        }
                    }
                }
                // With no cajas the number is 1; otherwise it is max(highest parsed + 1, 2).
                // Example: prefixes parsing to 1 and 3 give 4. If no prefix parses, the result is
                // 2, even when 1 is unused.
                var prefijoCajaGenerado = GalneRen.Nucleo.Localizacion.TextLibrary.Pj + (cajas.Count == 0 ? 1 : Math.Max(secuencia + 1, 2)).ToString(GalneRen.Nucleo.Localizacion.TextLibrary.pD);

                var nuevaCaja = new Caja
                {
                    CajaId = Guid.NewGuid().ToString(GalneRen.Nucleo.Localizacion.TextLibrary.aG),
                    SucursalId = sucursalVinculada.SucursalId,
                    Nombre = d.NombreCaja.Trim(),
                    Prefijo = prefijoCajaGenerado,
                    Secuencial = 0,
                    Activo = true
                };
                // The bound id is the one GuardarCajaAsync returns, not the Guid set on the
                // object.
                cajaIdVinculada = await repositorioNegocio.GuardarCajaAsync(nuevaCaja);
                nombreCajaMostrado = nuevaCaja.Nombre;
            }

            // ── Guardar huella hardware del equipo actual ─────────────────────
            if (repositorioPreferencias != null)
            {
                // Guardar la caja vinculada a este equipo
                await repositorioPreferencias.GuardarPreferenciaAsync(
                    negocio.NegocioId,
                    GalneRen.Nucleo.Localizacion.TextLibrary.il + hardwareId,
                    cajaIdVinculada);

                // Guardar a qué sucursal está vinculada activamente esta máquina
                await repositorioPreferencias.GuardarPreferenciaAsync(
                    negocio.NegocioId,
                    GalneRen.Nucleo.Localizacion.TextLibrary.@in + hardwareId,
                    sucursalVinculada.SucursalId);

                // Guardar ficha completa de este equipo (alias visible para diagnóstico)
                await repositorioPreferencias.GuardarPreferenciaAsync(
                    negocio.NegocioId,
                    GalneRen.Nucleo.Localizacion.TextLibrary.pM + hardwareId,
                    fichaJson);

                // The machine-scoped keys, each a prefix plus the hardware id, record the bound
                // caja, the sucursal and the fingerprint. The sucursal key is the one
                // ListarCajasDisponiblesAsync reads. This last entry is reset to an empty string.
                await repositorioPreferencias.GuardarPreferenciaAsync(
                    negocio.NegocioId,
                    GalneRen.Nucleo.Localizacion.TextLibrary.pm + hardwareId,
                    string.Empty);

                // The caja-scoped keys are written only when a caja was bound. They are the same
                // keys the ownership check reads, so a later link from another machine sees this
                // one as the owner.
                if (!string.IsNullOrEmpty(cajaIdVinculada))
                {
                    // Registrar ficha y HardwareId del equipo sobre la caja vinculada
                    await repositorioPreferencias.GuardarPreferenciaAsync(
                        negocio.NegocioId,
                        GalneRen.Nucleo.Localizacion.TextLibrary.iN + cajaIdVinculada,
                        fichaJson);

                    await repositorioPreferencias.GuardarPreferenciaAsync(
                        negocio.NegocioId,
                        GalneRen.Nucleo.Localizacion.TextLibrary.iM + cajaIdVinculada + GalneRen.Nucleo.Localizacion.TextLibrary.im,
                        hardwareId);

                    // Clears the pN-suffixed entry for the bound caja.
                    await repositorioPreferencias.GuardarPreferenciaAsync(
                        negocio.NegocioId,
                        GalneRen.Nucleo.Localizacion.TextLibrary.iM + cajaIdVinculada + GalneRen.Nucleo.Localizacion.TextLibrary.pN,
                        string.Empty);

                    // Activar y guardar la licencia asociada a la caja
                    if (!string.IsNullOrWhiteSpace(d.ClaveLicencia) && servicioLicencia != null)
                    {
                        // A failed licence activation is not reported, and the link still
                        // succeeds. The key is stored for the caja only when activation succeeds.
                        var activar = await servicioLicencia.ActivarLicenciaAsync(d.ClaveLicencia.Trim());
                        if (activar.IsExito)
                        {
                            await repositorioPreferencias.GuardarPreferenciaAsync(
                                negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.pn + cajaIdVinculada, d.ClaveLicencia.Trim());
                        }
                    }
                }

                // ── Liberar cajas que seguían asociadas a este equipo ──
                try
                {
                    // Releases stale bindings. Any other caja whose stored hardware id equals this
                    // machine's, compared trimmed and ignoring case, has its hardware id and
                    // fingerprint reset to empty. When no caja was bound, every such caja is
                    // released.
                    var cajasSede = await repositorioNegocio.ListarCajasPorSucursalAsync(null, true);
                    foreach (var cajaHuerfana in cajasSede)
                    {
                        if (string.IsNullOrEmpty(cajaIdVinculada) || !string.Equals(cajaHuerfana.CajaId, cajaIdVinculada, StringComparison.OrdinalIgnoreCase))
                        {
                            var refHwPrefs = await repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.iM + cajaHuerfana.CajaId + GalneRen.Nucleo.Localizacion.TextLibrary.im);
                            if (string.Equals(refHwPrefs?.Trim(), hardwareId.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                await repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.iM + cajaHuerfana.CajaId + GalneRen.Nucleo.Localizacion.TextLibrary.im, string.Empty);
                                await repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, GalneRen.Nucleo.Localizacion.TextLibrary.iN + cajaHuerfana.CajaId, string.Empty);
                            }
                        }
                    }
                }
                catch { /* Best effort: no bloquear la vinculación si falla la limpieza */ }
            }

            // ── Guardar configuración local ──────────────────────────────────
            progreso?.Report(new DtoProgresoVinculacion(65, "Guardando configuración de la estación...", "Preparando datos locales..."));
            // Reloaded from disk so unrelated fields keep their values. Every connection and
            // binding field is then overwritten, and caja id and name become null when no caja was
            // bound.
            var config = ConfiguracionConexionLocal.Cargar();
            config.RolEstacion = !d.OperarComoCaja && !d.EsNuevaSucursal ? GalneRen.Nucleo.Localizacion.TextLibrary.PZ : GalneRen.Nucleo.Localizacion.TextLibrary.PV;
            config.ServidorFirebird = d.Servidor.Trim();
            config.PuertoFirebird = puerto;
            config.RutaBdFirebird = rutaBd;
            config.NegocioId = negocio.NegocioId;
            config.NegocioNombre = negocio.Nombre;
            config.TerminalSucursalId = sucursalVinculada.SucursalId;
            config.TerminalSucursalNombre = sucursalVinculada.Nombre;
            config.TerminalCajaId = string.IsNullOrEmpty(cajaIdVinculada) ? null : cajaIdVinculada;
            config.TerminalCajaNombre = string.IsNullOrEmpty(cajaIdVinculada) ? null : nombreCajaMostrado;
            config.EstaConfigurado = true;
            config.Guardar();

            // ── Actualizar el estado de conexión en tiempo real ──────────────
            try 
            { 
                // Reconfigured again with the credentials from the saved file instead of PY and
                // Py, so the live connection matches what the next start will load. Exceptions are
                // swallowed.
                conexionReconfigurable?.Reconfigurar(config.ServidorFirebird, config.PuertoFirebird, config.RutaBdFirebird, config.UsuarioFirebird, config.PasswordFirebird);
                servicioEstadoConexion?.ReconfigurarServidor(config.ServidorFirebird, config.PuertoFirebird, config.RolEstacion, config.TerminalCajaId);
            }
            catch { /* Ignorar fallos del Mutable Connection Provider */ }

            // ── Migrar esquema de BD terminal ────────────────────────────────
            // Garantiza que la BD remota tenga todas las tablas y columnas necesarias
            // antes de que la terminal entre en operación.
            if (migradorBaseDatos != null)
            {
                progreso?.Report(new DtoProgresoVinculacion(75, "Preparando base de datos remota...", "Verificando esquema de base de datos..."));
                // A migration failure is swallowed, so linking continues with the catalog
                // download.
                try { await migradorBaseDatos.MigrarAsync(); }
                catch { /* Error de conexión — la UI recoverará automáticamente */ }
            }

            // ── Descargar catálogo del servidor hacia local ──
            if (servicioSincronizacionLan != null)
            {
                // The caller's progress reporter is passed through, so catalog progress shows up
                // between 75 and the final report.
                var descargaCatalogo = await servicioSincronizacionLan.DescargarCatalogoServidorALocalAsync(progreso);
                // A failed download, or a catalog without users, stops only stations with a caja
                // role or a new sucursal; a station with neither just gets a final progress
                // report. In the stopping case, the local file, preferences and any new sucursal
                // or caja written above stay in place.
                if (!descargaCatalogo.IsExito || descargaCatalogo.Datos?.TieneUsuarios != true)
                {
                    // Sin usuarios operativos en el catálogo: una estación de caja no puede continuar.
                    if (!d.OperarComoCaja && !d.EsNuevaSucursal)
                    {
                        progreso?.Report(new DtoProgresoVinculacion(100, "Valor configurado correctamente", GalneRen.Nucleo.Localizacion.TextLibrary.pq));
                    }
                    else
                    {
                        return ResultadoOperacion<string>.Falla(
                            GalneRen.Nucleo.Localizacion.TextLibrary.pR + (descargaCatalogo.Mensaje ?? GalneRen.Nucleo.Localizacion.TextLibrary.pr),
                            GalneRen.Nucleo.Localizacion.TextLibrary.Na);
                    }
                }
                else
                {
                    // Missing counts are shown as 0.
                    progreso?.Report(new DtoProgresoVinculacion(100, "Sincronización completa", GalneRen.Nucleo.Localizacion.TextLibrary.ps + (descargaCatalogo.Datos?.TotalUsuarios ?? 0) + GalneRen.Nucleo.Localizacion.TextLibrary.pT + (descargaCatalogo.Datos?.TotalProductos ?? 0) + GalneRen.Nucleo.Localizacion.TextLibrary.pt));
                }
            }
            else
            {
                progreso?.Report(new DtoProgresoVinculacion(100, "Sincronización completa", GalneRen.Nucleo.Localizacion.TextLibrary.pU));
            }

            // ── Registrar evento de auditoría de vinculación ──────────────────
            if (repositorioAuditoria != null)
            {
                try
                {
                    // Audit failure is swallowed. The detail text joins the caja name, hardware id
                    // and authorised identity, and cajaIdVinculada is empty for a station without
                    // a caja.
                    await repositorioAuditoria.RegistrarEventoAsync(
                        null,
                        GalneRen.Nucleo.Localizacion.TextLibrary.pu,
                        GalneRen.Nucleo.Localizacion.TextLibrary.pV,
                        cajaIdVinculada,
                        GalneRen.Nucleo.Localizacion.TextLibrary.pv + nombreCajaMostrado + 
                        GalneRen.Nucleo.Localizacion.TextLibrary.pW + hardwareId + 
                        GalneRen.Nucleo.Localizacion.TextLibrary.pw + identidadAutorizada + GalneRen.Nucleo.Localizacion.TextLibrary.ad,
                        d.Servidor);
                }
                catch { /* Best effort: no bloquear la transacción de vinculación si falla el log */ }
            }

            // A station without a caja gets iL instead of an empty string as its result value.
            return ResultadoOperacion<string>.Exito(
                string.IsNullOrEmpty(cajaIdVinculada) ? GalneRen.Nucleo.Localizacion.TextLibrary.iL : cajaIdVinculada,
                GalneRen.Nucleo.Localizacion.TextLibrary.pX + nombreCajaMostrado + GalneRen.Nucleo.Localizacion.TextLibrary.lw);
        }
    }
}
