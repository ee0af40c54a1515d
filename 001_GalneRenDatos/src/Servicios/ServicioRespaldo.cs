/*
 * Builds, lists, inspects and restores backup packages for the database that IConexionBD opens.
 * CrearRespaldoAsync reads the business data and a service-manager connection string through
 * LeerDatosBaseAsync, streams the engine backup into a temporary .fbk file, and zips it with the
 * manifest into a .tmp file that is then moved into place. RestaurarRespaldoAsync goes through
 * InspeccionarRespaldoAsync, then runs CrearRespaldoAsync as the preventive copy, shuts the
 * database down, and streams the package's .fbk back with Replace. The listing and last-date
 * methods look only in the default folder.
 */
using System.IO.Compression;
using System.Text.Json;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.Servicios;

/// <summary>
/// Respaldos .mixbak: un ZIP con el respaldo de la base Firebird (hecho por el servicio de
/// respaldo del propio motor y transmitido por la conexión, así el archivo nunca pasa por las
/// carpetas del servidor) y un manifiesto JSON que describe su contenido. La restauración hace antes
/// una copia preventiva de los datos actuales.
/// </summary>
public class ServicioRespaldo : IServicioRespaldo
{
    private const string ExtensionRespaldo = ".mixbak";
    /// <summary>
    /// Entry names are shared by creation, inspection and restore; a package missing either entry
    /// is rejected as invalid.
    /// </summary>
    private const string EntradaManifiesto = "manifiesto.json";
    private const string EntradaBaseDatos = "galneren.fbk";
    private const string VersionFormato = "1.0";
    /// <summary>
    /// This value is written into every manifest; inspection rejects a package whose Sistema
    /// differs, ignoring case.
    /// </summary>
    private const string NombreSistema = "GalneRen";

    private readonly IConexionBD _conexion;
    private readonly ILogger<ServicioRespaldo>? _logger;

    public ServicioRespaldo(IConexionBD conexion, ILogger<ServicioRespaldo>? logger = null)
    {
        _conexion = conexion;
        _logger = logger;
    }

    /// <summary>
    /// The Respaldos folder next to this station's conexion.json (normally
    /// %LocalAppData%\GalneRen\Respaldos). It is created if missing.
    /// </summary>
    public string ObtenerCarpetaPredeterminadaRespaldos()
    {
        // When the configuration path yields no directory, the Local Application Data folder is
        // used instead.
        var carpetaConfig = Path.GetDirectoryName(ConfiguracionConexionLocal.ObtenerRutaArchivoConfiguracion())
                            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var carpeta = Path.Combine(carpetaConfig, "Respaldos");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    public async Task<ResultadoOperacion<DtoResultadoRespaldo>> CrearRespaldoAsync(string? rutaDestino = null, IProgress<string>? progreso = null, CancellationToken cancellationToken = default)
    {
        // The default name carries the local time to the second. Two backups in the same second
        // get the same name, and the later one replaces the earlier through the overwriting move.
        var ruta = string.IsNullOrWhiteSpace(rutaDestino)
            ? Path.Combine(ObtenerCarpetaPredeterminadaRespaldos(), $"GalneRen_Respaldo_{DateTime.Now:yyyyMMdd_HHmmss}{ExtensionRespaldo}")
            : rutaDestino;
        // The package is built under a .tmp name and moved only when complete, so the final path
        // never holds a half-written zip.
        var rutaTemporal = ruta + ".tmp";
        // GetTempFileName creates an empty file at once. The finally block deletes it in every
        // outcome, success or failure.
        var rutaFbk = Path.GetTempFileName();
        try
        {
            // GetFullPath gives a relative destination its real folder before that folder is
            // created.
            var carpetaDestino = Path.GetDirectoryName(Path.GetFullPath(ruta));
            if (!string.IsNullOrEmpty(carpetaDestino)) Directory.CreateDirectory(carpetaDestino);

            progreso?.Report("Leyendo información del negocio...");
            var datos = await LeerDatosBaseAsync(cancellationToken);

            progreso?.Report("Respaldando la base de datos...");
            // The using block closes the .fbk stream before its size is read and before it is
            // added to the zip.
            await using (var salida = new FileStream(rutaFbk, FileMode.Create, FileAccess.Write))
            {
                var respaldo = new FbStreamingBackup
                {
                    ConnectionString = datos.CadenaServicio,
                    OutputStream = salida
                };
                await respaldo.ExecuteAsync(cancellationToken);
            }

            // A single clock read feeds the UTC and local manifest dates and the result's
            // FechaCreacion.
            var ahora = DateTime.Now;
            // The manifest's TamanoBytes is the raw .fbk size; inspection later replaces it with
            // the size of the whole package.
            var manifiesto = new DtoManifiestoRespaldo
            {
                Version = VersionFormato,
                Sistema = NombreSistema,
                FechaUtc = ahora.ToUniversalTime().ToString("o"),
                FechaLocal = ahora.ToString("dd/MM/yyyy HH:mm"),
                Equipo = Environment.MachineName,
                NegocioId = datos.NegocioId,
                NegocioNombre = datos.NegocioNombre,
                TotalProductos = datos.TotalProductos,
                TotalTickets = datos.TotalTickets,
                TotalImagenes = datos.TotalImagenes,
                MotorBd = _conexion.Motor.ObtenerDescripcion(),
                TamanoBytes = new FileInfo(rutaFbk).Length
            };

            progreso?.Report("Comprimiendo el paquete de respaldo...");
            // The zip must be disposed, which writes its central directory, before File.Move; the
            // move therefore comes after this block.
            await using (var archivo = new FileStream(rutaTemporal, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(archivo, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(rutaFbk, EntradaBaseDatos, CompressionLevel.Optimal);
                var entrada = zip.CreateEntry(EntradaManifiesto);
                await using var flujo = entrada.Open();
                await JsonSerializer.SerializeAsync(flujo, manifiesto, new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
            }
            // An existing file at the destination is replaced.
            File.Move(rutaTemporal, ruta, overwrite: true);

            var info = new FileInfo(ruta);
            progreso?.Report("Respaldo completado.");
            _logger?.LogInformation("Respaldo creado en {Ruta} ({Bytes} bytes).", ruta, info.Length);

            return ResultadoOperacion<DtoResultadoRespaldo>.Exito(new DtoResultadoRespaldo
            {
                RutaArchivo = info.FullName,
                NombreArchivo = info.Name,
                TamanoBytes = info.Length,
                TamanoFormateado = FormatearTamano(info.Length),
                TotalProductos = datos.TotalProductos,
                TotalTickets = datos.TotalTickets,
                TotalImagenes = datos.TotalImagenes,
                FechaCreacion = ahora,
                MotorBd = manifiesto.MotorBd
            }, $"Respaldo generado en {info.FullName}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error al crear el respaldo en {Ruta}.", ruta);
            // On failure only the .tmp file is removed; a file already at the destination path is
            // not touched.
            if (File.Exists(rutaTemporal)) File.Delete(rutaTemporal);
            return ResultadoOperacion<DtoResultadoRespaldo>.Falla(
                $"No se pudo generar el respaldo: {ex.Message}", CodigosError.ErrorInterno, detalleTecnico: ex.ToString());
        }
        finally
        {
            if (File.Exists(rutaFbk)) File.Delete(rutaFbk);
        }
    }

    public Task<ResultadoOperacion<List<DtoArchivoRespaldo>>> ListarRespaldosLocalesAsync()
    {
        try
        {
            // The newest files come first, by last write time, which is also what is reported as
            // FechaCreacion.
            var lista = new DirectoryInfo(ObtenerCarpetaPredeterminadaRespaldos())
                .EnumerateFiles("*" + ExtensionRespaldo)
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new DtoArchivoRespaldo
                {
                    NombreArchivo = f.Name,
                    RutaCompleta = f.FullName,
                    TamanoBytes = f.Length,
                    TamanoFormateado = FormatearTamano(f.Length),
                    FechaCreacion = f.LastWriteTime
                })
                .ToList();
            return Task.FromResult(ResultadoOperacion<List<DtoArchivoRespaldo>>.Exito(lista));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "No se pudo listar la carpeta de respaldos.");
            return Task.FromResult(ResultadoOperacion<List<DtoArchivoRespaldo>>.Falla(
                $"No se pudo leer la carpeta de respaldos: {ex.Message}", CodigosError.ErrorInterno));
        }
    }

    /// <summary>
    /// The time of the newest backup in the default folder, or null when there is none.
    /// </summary>
    public async Task<ResultadoOperacion<DateTime?>> ObtenerFechaUltimoRespaldoAsync()
    {
        var lista = await ListarRespaldosLocalesAsync();
        if (!lista.EsExitoso || lista.Datos == null)
            return ResultadoOperacion<DateTime?>.Falla(lista.Mensaje, lista.CodigoError ?? CodigosError.ErrorInterno);

        // An empty folder yields a successful null rather than a failure.
        DateTime? fecha = lista.Datos.Count == 0 ? null : lista.Datos.Max(a => a.FechaCreacion);
        return ResultadoOperacion<DateTime?>.Exito(fecha);
    }

    /// <summary>
    /// Reads the manifest of a .mixbak and checks that the database backup is inside. The size
    /// reported is that of the package file.
    /// </summary>
    public async Task<ResultadoOperacion<DtoManifiestoRespaldo>> InspeccionarRespaldoAsync(string rutaArchivoMixBak, CancellationToken cancellationToken = default)
    {
        try
        {
            // A blank or missing path is reported as RegistroNoEncontrado before any zip access.
            if (string.IsNullOrWhiteSpace(rutaArchivoMixBak) || !File.Exists(rutaArchivoMixBak))
                return ResultadoOperacion<DtoManifiestoRespaldo>.Falla("El archivo de respaldo no existe.", CodigosError.RegistroNoEncontrado);

            DtoManifiestoRespaldo? manifiesto;
            using (var zip = ZipFile.OpenRead(rutaArchivoMixBak))
            {
                var entradaManifiesto = zip.GetEntry(EntradaManifiesto);
                // Both the manifest and the database entry must be present; either one missing
                // makes the package invalid.
                if (entradaManifiesto == null || zip.GetEntry(EntradaBaseDatos) == null)
                    return ResultadoOperacion<DtoManifiestoRespaldo>.Falla("El archivo no es un respaldo válido de GalneRen.", CodigosError.DatosInvalidos);

                await using var flujo = entradaManifiesto.Open();
                manifiesto = await JsonSerializer.DeserializeAsync<DtoManifiestoRespaldo>(flujo, cancellationToken: cancellationToken);
            }

            if (manifiesto == null || !string.Equals(manifiesto.Sistema, NombreSistema, StringComparison.OrdinalIgnoreCase))
                return ResultadoOperacion<DtoManifiestoRespaldo>.Falla("El archivo no es un respaldo válido de GalneRen.", CodigosError.DatosInvalidos);

            var info = new FileInfo(rutaArchivoMixBak);
            manifiesto.RutaArchivo = info.FullName;
            manifiesto.TamanoBytes = info.Length;
            manifiesto.TamanoFormateado = FormatearTamano(info.Length);
            return ResultadoOperacion<DtoManifiestoRespaldo>.Exito(manifiesto);
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is JsonException)
        {
            // InvalidDataException comes from a file that is not a readable zip, and JsonException
            // from a malformed manifest. Both are reported as invalid data without logging.
            return ResultadoOperacion<DtoManifiestoRespaldo>.Falla("El archivo de respaldo está dañado o no es un respaldo de GalneRen.", CodigosError.DatosInvalidos, detalleTecnico: ex.ToString());
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "No se pudo inspeccionar el respaldo {Ruta}.", rutaArchivoMixBak);
            return ResultadoOperacion<DtoManifiestoRespaldo>.Falla($"No se pudo leer el respaldo: {ex.Message}", CodigosError.ErrorInterno, detalleTecnico: ex.ToString());
        }
    }

    /// <summary>
    /// Replaces the database with the one in the package. A preventive backup of the current data
    /// is made first in the default folder; without it nothing is restored. Pooled connections are
    /// dropped and the database is shut down so no attachment blocks the replacement. The program
    /// must restart afterwards.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoRestauracion>> RestaurarRespaldoAsync(string rutaArchivoMixBak, IProgress<string>? progreso = null, CancellationToken cancellationToken = default)
    {
        progreso?.Report("Verificando archivo de respaldo...");
        // Inspection runs first, so an invalid package stops the restore before the preventive
        // copy is made.
        var inspeccion = await InspeccionarRespaldoAsync(rutaArchivoMixBak, cancellationToken);
        if (!inspeccion.EsExitoso || inspeccion.Datos == null)
            return ResultadoOperacion<DtoResultadoRestauracion>.Falla(inspeccion.Mensaje, inspeccion.CodigoError ?? CodigosError.DatosInvalidos);
        var manifiesto = inspeccion.Datos;

        progreso?.Report("Creando copia preventiva de los datos actuales...");
        var rutaPreventiva = Path.Combine(ObtenerCarpetaPredeterminadaRespaldos(), $"GalneRen_CopiaPreventiva_{DateTime.Now:yyyyMMdd_HHmmss}{ExtensionRespaldo}");
        // The preventive copy goes through the same creation path, without reporting progress; its
        // failure aborts the restore before the database is touched.
        var preventiva = await CrearRespaldoAsync(rutaPreventiva, null, cancellationToken);
        if (!preventiva.EsExitoso || preventiva.Datos == null)
            return ResultadoOperacion<DtoResultadoRestauracion>.Falla(
                $"No se restauró nada: no se pudo crear la copia preventiva de los datos actuales. {preventiva.Mensaje}",
                preventiva.CodigoError ?? CodigosError.ErrorInterno);

        string cadenaServicio;
        try
        {
            // The service connection string is read again here, by opening a normal connection to
            // the current database.
            cadenaServicio = (await LeerDatosBaseAsync(cancellationToken)).CadenaServicio;
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DtoResultadoRestauracion>.Falla($"No se pudo conectar con la base de datos: {ex.Message}", CodigosError.BaseDatosNoDisponible, detalleTecnico: ex.ToString());
        }

        progreso?.Report("Restaurando la base de datos...");
        try
        {
            // Clearing the pools closes this process's idle attachments; the forced shutdown below
            // then removes the rest.
            FbConnection.ClearAllPools();
            try
            {
                // A full forced shutdown with a zero timeout. If it fails, the failure is only
                // logged and the restore is still attempted.
                await new FbConfiguration { ConnectionString = cadenaServicio }
                    .DatabaseShutdown2Async(FbShutdownOnlineMode.Full, FbShutdownType.ForceShutdown, 0, cancellationToken);
            }
            catch (Exception exCierre)
            {
                _logger?.LogDebug(exCierre, "No se pudo cerrar la base antes de restaurar; se intenta restaurar de todos modos.");
            }

            // The entry stream is fed directly to the engine's restore service. Replace lets the
            // restore overwrite the existing database file.
            using (var zip = ZipFile.OpenRead(rutaArchivoMixBak))
            await using (var entrada = zip.GetEntry(EntradaBaseDatos)!.Open())
            {
                var restauracion = new FbStreamingRestore
                {
                    ConnectionString = cadenaServicio,
                    InputStream = entrada,
                    Options = FbRestoreFlags.Replace
                };
                await restauracion.ExecuteAsync(cancellationToken);
            }
            // The pools are cleared again so no connection created before the restore is reused
            // afterwards.
            FbConnection.ClearAllPools();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error al restaurar el respaldo {Ruta}.", rutaArchivoMixBak);
            // After a failed restore, the database is brought back online in normal mode; any
            // error from that attempt is ignored.
            try { await new FbConfiguration { ConnectionString = cadenaServicio }.DatabaseOnline2Async(FbShutdownOnlineMode.Normal, CancellationToken.None); }
            catch { }
            FbConnection.ClearAllPools();
            return ResultadoOperacion<DtoResultadoRestauracion>.Falla(
                $"No se pudo restaurar el respaldo: {ex.Message}. Tus datos anteriores están en la copia preventiva {preventiva.Datos.RutaArchivo}.",
                CodigosError.ErrorInterno, detalleTecnico: ex.ToString());
        }

        progreso?.Report("Comprobando la información restaurada...");
        // The counts come from the restored database. The business name falls back to the manifest
        // when the restored data has none.
        var restaurados = await LeerDatosBaseAsync(cancellationToken);
        progreso?.Report("Restauración completada.");

        return ResultadoOperacion<DtoResultadoRestauracion>.Exito(new DtoResultadoRestauracion
        {
            Exito = true,
            Mensaje = "Copia de seguridad restaurada. Reinicia GalneRen para aplicar los cambios.",
            RutaArchivoRestaurado = manifiesto.RutaArchivo,
            RutaCopiaPreventiva = preventiva.Datos.RutaArchivo,
            NegocioNombre = string.IsNullOrWhiteSpace(restaurados.NegocioNombre) ? manifiesto.NegocioNombre : restaurados.NegocioNombre,
            TotalProductos = restaurados.TotalProductos,
            TotalTickets = restaurados.TotalTickets,
            TotalImagenes = restaurados.TotalImagenes,
            FechaRestauracion = DateTime.Now,
            RequiereReinicio = true
        }, "Copia de seguridad restaurada.");
    }

    /// <summary>
    /// Counts and business identity of the database the connection points at, plus a connection
    /// string for the engine's service manager built from that connection.
    /// </summary>
    private async Task<DatosBaseSql> LeerDatosBaseAsync(CancellationToken cancellationToken)
    {
        // The service string keeps only the server, port, database, user and password of the live
        // connection; every other connection option is dropped.
        await using var conexion = await _conexion.AbrirConexionAsync(cancellationToken);
        var origen = new FbConnectionStringBuilder(conexion.ConnectionString);
        // Products exclude the common article and soft-deleted rows; tickets and images are
        // counted without filters.
        var datos = new DatosBaseSql
        {
            CadenaServicio = new FbConnectionStringBuilder
            {
                DataSource = origen.DataSource,
                Port = origen.Port,
                Database = origen.Database,
                UserID = origen.UserID,
                Password = origen.Password
            }.ToString(),
            TotalProductos = await conexion.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM catalogo_productos WHERE producto_id <> 'prod_comun' AND eliminado_en IS NULL;"),
            TotalTickets = await conexion.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ventas_tickets;"),
            TotalImagenes = await conexion.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM catalogo_productos_imagenes;")
        };

        // The oldest business that is not deleted is used. When there is no row, the default tuple
        // gives null fields, and these become empty strings below.
        var negocio = await conexion.QueryFirstOrDefaultAsync<(string NegocioId, string Nombre)>(
            "SELECT FIRST 1 negocio_id, nombre FROM config_negocios WHERE eliminado_en IS NULL ORDER BY creado_en;");
        datos.NegocioId = negocio.NegocioId ?? string.Empty;
        datos.NegocioNombre = negocio.Nombre ?? string.Empty;
        return datos;
    }

    private static string FormatearTamano(long bytes)
    {
        // Below 1 MiB the size is shown in KB, otherwise in MB, with one decimal in the current
        // culture's format: 1536 bytes gives 1.5 KB and 1048576 gives 1.0 MB.
        return bytes >= 1024 * 1024
            ? $"{bytes / (1024d * 1024d):N1} MB"
            : $"{bytes / 1024d:N1} KB";
    }

    private sealed class DatosBaseSql
    {
        public string CadenaServicio { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string NegocioNombre { get; set; } = string.Empty;
        public int TotalProductos { get; set; }
        public int TotalTickets { get; set; }
        public int TotalImagenes { get; set; }
    }
}
