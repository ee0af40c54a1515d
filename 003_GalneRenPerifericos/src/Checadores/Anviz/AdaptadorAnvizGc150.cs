/*
 * Talks to a biometric time clock over TCP using a framed binary protocol, and turns the replies
 * into status, user and attendance-record DTOs. Each public method opens its own SesionAnvizTcp,
 * which connects with one retry and authenticates before returning, then runs sequential
 * command/response transactions through it. Request frames carry a start byte, a 4-byte channel,
 * the command, a 16-bit length, the payload and a CRC16. Reply frames carry an ACK byte equal to
 * the command plus 0x80, a RET status byte, the length and the data. Record downloads fetch users
 * first so each record can carry a name. Exceptions thrown by the session already hold user-facing
 * text, which FormatearMensajeErrorAmigable passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Perifericos.Checadores.Anviz;

/// <summary>
/// Adaptador para relojes checadores biométricos Anviz GC150 (y compatibles)
/// vía protocolo TCP binario.
/// </summary>
public class AdaptadorAnvizGc150 : IAdaptadorChecador
{
    /// <summary>
    /// Every frame starts with BYTE_INICIO. A lone BYTE_BASURA read where a start byte is expected
    /// is returned as a 1-byte frame, and TransaccionAsync skips it.
    /// </summary>
    private const byte BYTE_INICIO = 0xA5;
    private const byte BYTE_BASURA = 0xC0;
    
    // Comandos
    private const byte CMD_AUTH = 0x04;
    /// <summary>
    /// The device may send a ping frame without being asked. TransaccionAsync answers it with a
    /// pong frame and keeps waiting for the real reply.
    /// </summary>
    private const byte CMD_PING = 0x7F;
    private const byte CMD_PONG = 0xFF;
    private const byte CMD_GET_DATETIME = 0x38;
    private const byte CMD_GET_RECORD_INFO = 0x3C;
    private const byte CMD_DOWNLOAD_RECORDS = 0x40;
    private const byte CMD_GET_DEVICE_SN = 0x46;
    private const byte CMD_DOWNLOAD_USERS = 0x72;
    
    // ACKs
    private const byte ACK_OFFSET = 0x80; // ACK = CMD + 128

    /// <summary>
    /// Sent as a byte in the download request, so each batch holds at most 25 records, which is 1 +
    /// 25 × 14 = 351 data bytes.
    /// </summary>
    private const int MAX_RECORDS_POR_PAQUETE = 25;
    /// <summary>
    /// Record layout: 5-byte user id, 4-byte seconds count, verification byte, status byte and
    /// 3-byte work code.
    /// </summary>
    private const int REGISTRO_LARGO = 14;

    public string Modelo => "AN-GC150";

    /// <summary>
    /// Only the record-info reply is mandatory, and its failure returns Falla. Failures of the type
    /// and name queries are swallowed. A bad clock reply leaves RelojEquipo null, but an exception
    /// from the clock transaction ends the whole call in the outer catch.
    /// </summary>
    public async Task<ResultadoOperacion<DtoEstadoChecador>> ObtenerEstadoAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct = default)
    {
        try
        {
            // The using declaration disposes the socket on every exit, including the early Falla
            // return for a bad counters reply.
            using var conexion = await SesionAnvizTcp.AbrirAsync(opciones, ct);
            
            // 1. Serie
            var serie = await ObtenerNumeroSerieInternoAsync(conexion, ct);

            // 1.1 Modelo real del equipo (CMD_GET_DEVICE_TYPE = 0x48)
            string modeloDetectado = "";
            try
            {
                var respModelo = await conexion.TransaccionAsync(0x48, Array.Empty<byte>(), ct);
                if (respModelo.ret == 0 && respModelo.data.Length > 0)
                {
                    // TakeWhile keeps bytes up to the first one outside 32..126 or equal to 96, so
                    // zero padding ends the text. For example 'C','3',0x00 gives "C3".
                    var lectura = respModelo.data.TakeWhile(b => b >= 32 && b <= 126 && b != 96).ToArray();
                    if (lectura.Length > 0)
                    {
                        var modeloCrudo = Encoding.ASCII.GetString(lectura).Trim();
                        // Text that is empty, starts with "0" or contains a dot is not kept, which
                        // leaves modeloDetectado empty so the default below applies.
                        if (!string.IsNullOrWhiteSpace(modeloCrudo) && !modeloCrudo.StartsWith("0") && !modeloCrudo.Contains("."))
                        {
                            modeloDetectado = modeloCrudo;
                        }
                    }
                }
            }
            catch
            {
                // Ignorar errores al consultar el tipo dinámico, recaíremos al EZTimes o valor por defecto
            }

            // 1.2 Legado: Intentar detectar el nombre comercial (EZTimes ASCII)
            try
            {
                var respNombre = await conexion.TransaccionAsync(0x30, Array.Empty<byte>(), ct);
                if (respNombre.ret == 0 && respNombre.data.Length > 0)
                {
                    var lectura = respNombre.data.TakeWhile(b => b >= 32 && b <= 126 && b != 96).ToArray();
                    if (lectura.Length > 0)
                    {
                        var lecturaTexto = Encoding.ASCII.GetString(lectura).Trim();
                    }
                }
            }
            catch
            {
            }

            // Normalizar para amortiguar fallos de detección dinámica
            if (string.IsNullOrWhiteSpace(modeloDetectado))
            {
                // The default is used when the type query failed, returned nothing usable or
                // threw.
                modeloDetectado = "AN-GC150";
            }
            else if (!modeloDetectado.StartsWith("AN-", StringComparison.OrdinalIgnoreCase) && 
                     !modeloDetectado.StartsWith("Anviz", StringComparison.OrdinalIgnoreCase))
            {
                // For example "C3" becomes "AN-C3". Text already starting with "AN-" or "Anviz" in
                // any letter case is kept as it is.
                modeloDetectado = $"AN-{modeloDetectado}";
            }

            // 2. RTC
            DateTime? reloj = null;
            var respRtc = await conexion.TransaccionAsync(CMD_GET_DATETIME, Array.Empty<byte>(), ct);
            // Bytes 0..5 are the year offset from 2000, month, day, hour, minute and second. For
            // example 24,5,3,8,30,0 gives 2024-05-03 08:30:00. An out-of-range byte such as month
            // 0 makes the constructor throw, which the outer catch reports as ERROR_COMUNICACION.
            if (respRtc.ret == 0 && respRtc.data.Length >= 6)
            {
                // Año 2000-base: +2000
                reloj = new DateTime(2000 + respRtc.data[0], respRtc.data[1], respRtc.data[2], respRtc.data[3], respRtc.data[4], respRtc.data[5]);
            }

            // 3. Contadores
            var respInfo = await conexion.TransaccionAsync(CMD_GET_RECORD_INFO, Array.Empty<byte>(), ct);
            // 18 bytes are needed because the reply holds six 3-byte big-endian counters at
            // offsets 0, 3, 6, 9, 12 and 15.
            if (respInfo.ret != 0 || respInfo.data.Length < 18)
            {
                return ResultadoOperacion<DtoEstadoChecador>.Falla($"El equipo respondió con código de error (RET 0x{respInfo.ret:X2}) al consultar información de registros.", "CHECADOR_NO_DISPONIBLE");
            }

            var estado = new DtoEstadoChecador
            {
                Ip = opciones.Ip,
                Puerto = opciones.Puerto,
                Serie = serie,
                ModeloDetectado = modeloDetectado,
                RelojEquipo = reloj,
                TotalUsuarios = LeerU24(respInfo.data, 0),
                TotalHuellas = LeerU24(respInfo.data, 3),
                TotalContrasenas = LeerU24(respInfo.data, 6),
                TotalTarjetas = LeerU24(respInfo.data, 9),
                TotalRegistros = LeerU24(respInfo.data, 12),
                RegistrosNuevos = LeerU24(respInfo.data, 15),
                DescargadoEnUtc = DateTime.UtcNow
            };

            return ResultadoOperacion<DtoEstadoChecador>.Exito(estado, "Conexión exitosa con el checador biométrico.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches this branch from ct or from a per-read timeout in
            // LeerExactoAsync. Connect timeouts arrive as TimeoutException from AbrirAsync and go
            // to the general catch instead.
            return ResultadoOperacion<DtoEstadoChecador>.Falla(
                $"Tiempo de espera agotado al comunicar con el checador en {opciones.Ip}:{opciones.Puerto}.",
                "CHECADOR_NO_DISPONIBLE");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Checador] Error al obtener estado de {Ip}:{Puerto}", opciones.Ip, opciones.Puerto);
            var mensajeAmigable = FormatearMensajeErrorAmigable(ex, opciones);
            return ResultadoOperacion<DtoEstadoChecador>.Falla(
                mensajeAmigable,
                "ERROR_COMUNICACION");
        }
    }

    /// <summary>
    /// There is no separate cancellation branch here, so a timeout is reported through
    /// FormatearMensajeErrorAmigable with its generic message.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoUsuarioChecador>>> DescargarUsuariosAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct = default)
    {
        try
        {
            using var conexion = await SesionAnvizTcp.AbrirAsync(opciones, ct);
            var usuarios = await DescargarUsuariosInternoAsync(conexion, ct);
            return ResultadoOperacion<List<DtoUsuarioChecador>>.Exito(usuarios, $"Se descargaron {usuarios.Count} usuarios registrados en el checador.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Checador] Error al descargar usuarios de {Ip}:{Puerto}", opciones.Ip, opciones.Puerto);
            var mensajeAmigable = FormatearMensajeErrorAmigable(ex, opciones);
            return ResultadoOperacion<List<DtoUsuarioChecador>>.Falla(
                mensajeAmigable,
                "ERROR_COMUNICACION");
        }
    }

    /// <summary>
    /// Flow: authenticate, download all users into an id-to-name map, read the stored record total,
    /// then request record batches until the total is consumed or the device signals the end.
    /// </summary>
    public async Task<ResultadoOperacion<List<DtoMarcajeChecador>>> DescargarMarcajesAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct = default)
    {
        try
        {
            using var conexion = await SesionAnvizTcp.AbrirAsync(opciones, ct);

            // 1. Obtener mapa de usuarios para asociar los nombres reales
            var usuarios = await DescargarUsuariosInternoAsync(conexion, ct);
            // If a UserId appears twice, the later user's name wins.
            var mapaUsuarios = new Dictionary<long, string>();
            foreach (var u in usuarios)
            {
                mapaUsuarios[u.UserId] = u.Nombre;
            }

            // 2. Obtener total de registros pendientes (GET_RECORD_INFO)
            var respInfo = await conexion.TransaccionAsync(CMD_GET_RECORD_INFO, Array.Empty<byte>(), ct);
            // The stored-record count is the counter at offset 12. An error or a short reply
            // yields 0, which switches the loop below to its fallback bound.
            long totalEnFlash = respInfo.ret == 0 && respInfo.data.Length >= 18
                ? LeerU24(respInfo.data, 12)
                : 0;

            // 3. Descargar en lotes inteligentes de baja presión de memoria
            var marcajes = new List<DtoMarcajeChecador>();
            // With an unknown total, the loop runs until a short or empty batch, an error reply or
            // the round limit.
            long restantes = totalEnFlash > 0 ? totalEnFlash : 100000;
            bool primero = true;
            int rondasMaximas = 500; // Límite de lotes por seguridad (12,500 registros máx)

            while (restantes > 0 && rondasMaximas-- > 0)
            {
                // The first request carries flag 1 and every later request flag 0. The user
                // download follows the same pattern.
                byte flag = primero ? (byte)0x01 : (byte)0x00;
                primero = false;

                // Math.Min keeps the value at 25 or below, so the byte cast cannot wrap. For
                // example restantes = 60 requests 25, 25 and then 10.
                byte cantidadPedir = (byte)Math.Min(MAX_RECORDS_POR_PAQUETE, restantes);
                var paramsPeticion = new byte[] { flag, cantidadPedir };

                var resp = await conexion.TransaccionAsync(CMD_DOWNLOAD_RECORDS, paramsPeticion, ct);
                // An error or empty reply stops the download, and the records gathered so far are
                // still returned as Exito.
                if (resp.ret != 0 || resp.data.Length == 0) break;

                // Data byte 0 is the number of records in this packet, and the records follow from
                // byte 1.
                int enPaquete = resp.data[0];
                if (enPaquete == 0) break;

                // Procesar en memoria esta ráfaga y agregarla a la lista principal
                ProcesarLoteMarcajes(resp.data, enPaquete, mapaUsuarios, marcajes);

                restantes -= enPaquete;
                // A packet smaller than requested means the device has no more records. For
                // example, asking for 25 and receiving 12 ends the loop.
                if (enPaquete < cantidadPedir) break;
            }

            return ResultadoOperacion<List<DtoMarcajeChecador>>.Exito(
                marcajes, 
                $"Se descargaron {marcajes.Count} marcajes de asistencia.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Checador] Error al descargar marcajes de {Ip}:{Puerto}", opciones.Ip, opciones.Puerto);
            var mensajeAmigable = FormatearMensajeErrorAmigable(ex, opciones);
            return ResultadoOperacion<List<DtoMarcajeChecador>>.Falla(
                mensajeAmigable,
                "ERROR_COMUNICACION");
        }
    }

    /// <summary>
    /// InvalidOperationException and TimeoutException pass through because the session already
    /// builds readable messages for connect, authentication, ACK and CRC failures. Socket errors
    /// are mapped by code, and everything else, such as IOException on a closed connection, gets
    /// the generic text.
    /// </summary>
    private static string FormatearMensajeErrorAmigable(Exception ex, DtoOpcionesConexionChecador opciones)
    {
        if (ex is InvalidOperationException || ex is TimeoutException)
        {
            return ex.Message; // Usa nuestras explicaciones amigables ya formadas
        }

        if (ex is System.Net.Sockets.SocketException sockEx)
        {
            if (sockEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
            {
                return $"El reloj checador en {opciones.Ip} rechazó la conexión en el puerto {opciones.Puerto}. Comprueba en el menú del checador que el puerto sea {opciones.Puerto}.";
            }
            if (sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut || 
                sockEx.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable ||
                sockEx.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable)
            {
                return $"No se encontró el reloj checador en {opciones.Ip}:{opciones.Puerto}. Verifica que el dispositivo esté encendido y conectado al mismo módem o red de la tienda.";
            }
        }

        return $"No fue posible comunicarse con el reloj checador en {opciones.Ip}:{opciones.Puerto}. Verifica que el dispositivo esté encendido y en la misma red local.";
    }

    /// <summary>
    /// A reply made only of bytes 32..126 is read as ASCII text. Otherwise the bytes are combined
    /// big-endian into an integer, for example 00 01 E2 40 gives "123456". With more than 8 bytes,
    /// only the last 8 survive the shifts. An error or empty reply gives "N/D".
    /// </summary>
    private static async Task<string> ObtenerNumeroSerieInternoAsync(SesionAnvizTcp conexion, CancellationToken ct)
    {
        var resp = await conexion.TransaccionAsync(CMD_GET_DEVICE_SN, Array.Empty<byte>(), ct);
        if (resp.ret != 0 || resp.data.Length == 0) return "N/D";

        bool esAscii = true;
        foreach (var b in resp.data)
        {
            // A single byte outside 32..126, zero padding included, selects the numeric path.
            if (b < 32 || b >= 127) { esAscii = false; break; }
        }

        if (esAscii)
        {
            return Encoding.ASCII.GetString(resp.data).Trim('\0', ' ');
        }

        long sn = 0;
        foreach (var b in resp.data)
        {
            sn = (sn << 8) | b;
        }
        return sn.ToString();
    }

    /// <summary>
    /// Tries the 8 × 40-byte format first and, if RET is non-zero, the 12 × 30-byte format. The
    /// chosen record size sets how names are decoded, and the chosen batch size sets when a short
    /// packet ends the loop.
    /// </summary>
    private static async Task<List<DtoUsuarioChecador>> DescargarUsuariosInternoAsync(SesionAnvizTcp conexion, CancellationToken ct)
    {
        var lista = new List<DtoUsuarioChecador>();
        // Both values change when the fallback format is used, and paqueteUsuarios is also the
        // threshold for detecting the last packet.
        byte paqueteUsuarios = 8;
        int tamanoUsuario = 40;

        // 1. Intentar solicitar paquetes de 8 usuarios de 40 bytes (Versiones G3/Nuevas)
        var paramsPeticion = new byte[] { 1, paqueteUsuarios };
        var resp = await conexion.TransaccionAsync(CMD_DOWNLOAD_USERS, paramsPeticion, ct);

        // Si el reloj envía RET distinto de 0 (Compatibility Fail), hacer Fallback legacy a 12 usuarios x 30 bytes ASCII
        if (resp.ret != 0)
        {
            paqueteUsuarios = 12;
            tamanoUsuario = 30;
            paramsPeticion = new byte[] { 1, paqueteUsuarios };
            resp = await conexion.TransaccionAsync(CMD_DOWNLOAD_USERS, paramsPeticion, ct);
        }

        // When both formats are refused, an empty list is returned, so callers report success with
        // zero users and records get no names.
        if (resp.ret != 0)
        {
            return lista; // El equipo no soporta la descarga de usuarios masiva
        }

        int rondasMaximas = 300; // Densidad máxima de 3,600 usuarios para memoria de bolsillo
        // The loop ends on empty data, a zero count, a short packet, an error reply on a follow-up
        // request, or after 300 rounds.
        while (resp.data.Length > 0 && rondasMaximas-- > 0)
        {
            int countEnPaquete = resp.data[0];
            if (countEnPaquete == 0) break;

            ProcesarLoteUsuarios(resp.data, countEnPaquete, tamanoUsuario, lista);

            if (countEnPaquete < paqueteUsuarios) break;

            // Pedir el siguiente paquete (flag = 0)
            var paramsSig = new byte[] { 0, paqueteUsuarios };
            resp = await conexion.TransaccionAsync(CMD_DOWNLOAD_USERS, paramsSig, ct);
            if (resp.ret != 0) break;
        }

        return lista;
    }

    // --- HELPERS DE PARSEO OPTIMIZADO PARA RÁFAGAS ---

    private static void ProcesarLoteMarcajes(byte[] data, int registrosEnPaquete, Dictionary<long, string> mapaUsuarios, List<DtoMarcajeChecador> marcajes)
    {
        int offset = 1; // El payload inicia en byte 1 (byte 0 = count)
        for (int i = 0; i < registrosEnPaquete; i++)
        {
            // A record whose 14 bytes do not fit in the data is dropped along with any records
            // after it. The caller still subtracts the full count byte from restantes.
            if (offset + REGISTRO_LARGO > data.Length) break;
            var segmento = data.AsSpan(offset, REGISTRO_LARGO);
            var marcaje = ParsearRegistro(segmento);

            // Records whose user id is not in the map keep NombreEmpleado unset.
            if (mapaUsuarios.TryGetValue(marcaje.ChecadorUserId, out var nombre))
            {
                marcaje.NombreEmpleado = nombre;
            }
            
            marcajes.Add(marcaje);
            offset += REGISTRO_LARGO;
        }
    }

    private static void ProcesarLoteUsuarios(byte[] data, int usuariosEnPaquete, int tamanoUsuario, List<DtoUsuarioChecador> lista)
    {
        int offset = 1;
        // The format is inferred from the record size alone: 40-byte records carry UTF-16BE names
        // and 30-byte records carry ASCII names.
        bool esUnicode = tamanoUsuario == 40;

        for (int i = 0; i < usuariosEnPaquete; i++)
        {
            if (offset + tamanoUsuario > data.Length) break;
            var segmento = data.AsSpan(offset, tamanoUsuario);
            var usuario = ParsearUsuario(segmento, esUnicode);
            lista.Add(usuario);
            offset += tamanoUsuario;
        }
    }

    /// <summary>
    /// Expects exactly REGISTRO_LARGO bytes, and the caller guarantees the slice length.
    /// </summary>
    private static DtoMarcajeChecador ParsearRegistro(ReadOnlySpan<byte> b)
    {
        // LeerU48 combines the first five bytes big-endian. For example 00 00 00 03 E9 gives 1001.
        long userId = LeerU48(b);

        // Timestamp: 4B seconds since 2000-01-02 00:00:00
        long segundos = (long)b[5] << 24 | (long)b[6] << 16 | (long)b[7] << 8 | b[8];

        // Byte 9: method/verification
        byte verifRaw = b[9];

        // Byte 10: bit7 = open door flag, bits 0-3 = state/status (0..7)
        byte estadoByte = b[10];

        // Bytes 11-13: work code (3B BE)
        int codigoTrabajo = b[11] << 16 | b[12] << 8 | b[13];

        // Decodificación
        int tipoCodigo = estadoByte & 0x0F;
        bool abrePuerta = (estadoByte & 0x80) != 0;

        var fecha = EPOCA_ANVIZ_BASE.AddSeconds(segundos);
        // The device time is taken as this machine's local time before conversion to UTC, so the
        // stored UTC value depends on the host time zone.
        var fechaLocal = DateTime.SpecifyKind(fecha, DateTimeKind.Local);
        var fechaUtc = fechaLocal.ToUniversalTime();

        return new DtoMarcajeChecador
        {
            ChecadorUserId = userId,
            FechaHoraUtc = fechaUtc,
            TipoCodigo = tipoCodigo,
            TipoEtiqueta = EstadosAsistencia.TryGetValue(tipoCodigo, out var nom) ? nom : $"ESTADO {tipoCodigo}",
            VerificaCodigo = verifRaw,
            MetodoVerificacion = DescribirVerificacion(verifRaw),
            AbrePuerta = abrePuerta,
            CodigoTrabajo = codigoTrabajo,
            SincronizadoEnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both layouts share user id at bytes 0-4, password at 5-7, card at 8-11 and the name from
    /// byte 12. The remaining fields sit 10 bytes later in the 40-byte layout.
    /// </summary>
    private static DtoUsuarioChecador ParsearUsuario(ReadOnlySpan<byte> b, bool esUnicode)
    {
        long userId = LeerU48(b);

        // Tarjeta RFID: bytes 8-11 (BE). 0 o -1 = Sin tarjeta.
        long rfid = (long)b[8] << 24 | (long)b[9] << 16 | (long)b[10] << 8 | b[11];
        // For example bytes 00 00 30 39 give card 12345, while all-zero or all-0xFF bytes give
        // null.
        long? tarjeta = (rfid != 0 && rfid != 0xFFFFFFFF) ? rfid : null;

        string nombre;
        byte departamento, grupo;
        ushort fp;
        byte perfil;

        if (esUnicode)
        {
            // Trama de 40 bytes: Name 20 UTF-16BE bytes at offset 12
            nombre = DecodificarUtf16Be(b.Slice(12, 20));
            departamento = b[32];
            grupo = b[33];
            // Big-endian fingerprint flags, where bit 0 is the first finger and bit 1 the second.
            fp = (ushort)(b[35] << 8 | b[36]);
            perfil = b[39];
        }
        else
        {
            // Trama de 30 bytes: Name 10 ASCII bytes at offset 12
            nombre = Encoding.ASCII.GetString(b.Slice(12, 10)).Trim('\0', ' ');
            departamento = b[22];
            grupo = b[23];
            fp = (ushort)(b[25] << 8 | b[26]);
            perfil = b[29];
        }

        // EsAdmin takes the top two bits of perfil. For example 0xC0 gives 3 and is marked admin,
        // while 0x40 gives 1 and is not.
        return new DtoUsuarioChecador
        {
            UserId = userId,
            Nombre = nombre,
            Tarjeta = tarjeta,
            // Contraseña: bytes 5-7 = 0xFF 0xFF 0xFF significan "sin contraseña"
            TieneContrasena = !(b[5] == 0xFF && b[6] == 0xFF && b[7] == 0xFF),
            Departamento = departamento,
            Grupo = grupo,
            TieneHuella1 = (fp & 0x0001) != 0,
            TieneHuella2 = (fp & 0x0002) != 0,
            EsAdmin = (perfil >> 6 & 0x03) == 3 // 3 = Super administrador
        };
    }

    /// <summary>
    /// Scans in 2-byte steps up to the first 0x00 0x00 pair, so an odd trailing byte is never
    /// included. For example 00 41 00 6E 00 61 00 00 gives len 6, which decodes to "Ana". If
    /// decoding throws, the same bytes are read as Latin1.
    /// </summary>
    private static string DecodificarUtf16Be(ReadOnlySpan<byte> b)
    {
        int len = 0;
        // Buscar el primer null terminator (0x00 0x00)
        while (len + 1 < b.Length && (b[len] != 0 || b[len + 1] != 0)) len += 2;
        try
        {
            return Encoding.BigEndianUnicode.GetString(b.Slice(0, len)).Trim();
        }
        catch
        {
            return Encoding.Latin1.GetString(b.Slice(0, len)).Trim('\0', ' ');
        }
    }

    /// <summary>
    /// Bits combine in a fixed order. For example 0x05 gives "Huella 1 + Contrasena", while 0x00 or
    /// 0x30 gives the hex fallback "Codigo 0x30".
    /// </summary>
    private static string DescribirVerificacion(int verif)
    {
        var partes = new List<string>(4);
        if ((verif & 0x01) != 0) partes.Add("Huella 1");
        if ((verif & 0x02) != 0) partes.Add("Huella 2");
        if ((verif & 0x04) != 0) partes.Add("Contrasena");
        if ((verif & 0x08) != 0) partes.Add("Tarjeta RFID");
        return partes.Count > 0 ? string.Join(" + ", partes) : $"Codigo 0x{verif:X2}";
    }

    // Primitivas BE base (5 bytes) o (3 bytes) en campos as-is
    private static long LeerU48(ReadOnlySpan<byte> b) => (long)b[0] << 32 | (long)b[1] << 24 | (long)b[2] << 16 | (long)b[3] << 8 | b[4];
    /// <summary>
    /// Reads three bytes big-endian from offset. For example 00 01 2C gives 300.
    /// </summary>
    private static long LeerU24(ReadOnlySpan<byte> b, int offset) => (long)b[offset] << 16 | (long)b[offset + 1] << 8 | b[offset + 2];

    /// <summary>
    /// The Unspecified kind is later replaced with Local by SpecifyKind in ParsearRegistro.
    /// </summary>
    private static readonly DateTime EPOCA_ANVIZ_BASE = new DateTime(2000, 1, 2, 0, 0, 0, DateTimeKind.Unspecified);
    /// <summary>
    /// Only codes 0..7 have labels, and other low-nibble values fall back to "ESTADO n".
    /// </summary>
    private static readonly Dictionary<int, string> EstadosAsistencia = new()
    {
        [0] = "ENTRADA",
        [1] = "SALIDA",
        [2] = "BREAK (SALIDA)",
        [3] = "BREAK (REGRESO)",
        [4] = "EXTRA (ENTRADA)",
        [5] = "EXTRA (SALIDA)",
        [6] = "BREAK (SALIDA)",
        [7] = "BREAK (REGRESO)"
    };

    /// <summary>
    /// Administrador de la conexión TCP de bajo nivel y codificación de tramas binarias.
    /// </summary>
    private sealed class SesionAnvizTcp : IDisposable
    {
        /// <summary>
        /// The socket is owned by the session and closed only by Dispose.
        /// </summary>
        private readonly System.Net.Sockets.Socket _socket;
        private readonly int _timeoutSegundos;
        /// <summary>
        /// The device id from the options, written big-endian into bytes 1..4 of every request
        /// frame.
        /// </summary>
        private readonly int _canal;

        private SesionAnvizTcp(System.Net.Sockets.Socket socket, int timeoutSegundos, int canal)
        {
            _socket = socket;
            _timeoutSegundos = timeoutSegundos;
            _canal = canal;
        }

        /// <summary>
        /// Makes two connect attempts, each with its own timeout, maps the final failure to
        /// InvalidOperationException or TimeoutException with readable text, then authenticates.
        /// The caller receives a session only if authentication returned RET 0.
        /// </summary>
        public static async Task<SesionAnvizTcp> AbrirAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct)
        {
            System.Net.Sockets.Socket? socket = null;
            Exception? ultimaExcepcion = null;

            // Intentaremos la conexión hasta 2 veces
            for (int intento = 1; intento <= 2; intento++)
            {
                // A new socket is created on each attempt because a failed one is disposed in the
                // catch.
                socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The timeout applies per attempt, so with TimeoutSegundos = 5 the worst case
                    // is about 5 + 0.35 + 5 seconds.
                    cts.CancelAfter(TimeSpan.FromSeconds(opciones.TimeoutSegundos));
                    try
                    {
                        await socket.ConnectAsync(opciones.Ip, opciones.Puerto, cts.Token);
                        ultimaExcepcion = null; // Éxito
                        break; // Salir del bucle de reintento
                    }
                    catch (Exception ex)
                    {
                        socket.Dispose();
                        socket = null; // limpiar para el reintento
                        ultimaExcepcion = ex;
                        
                        if (intento < 2)
                        {
                            // Pausa de 350ms antes de reintentar para limpiar los buffers TCP del router
                            await Task.Delay(350, ct);
                        }
                    }
                }
            }

            // Reached only when both attempts failed, because success clears ultimaExcepcion and
            // breaks the loop.
            if (socket == null || ultimaExcepcion != null)
            {
                if (ultimaExcepcion is System.Net.Sockets.SocketException sockEx)
                {
                    if (sockEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
                    {
                        throw new InvalidOperationException($"El reloj checador en {opciones.Ip} rechazó la conexión en el puerto {opciones.Puerto}. Comprueba en el menú del checador que el puerto sea {opciones.Puerto}.");
                    }
                    if (sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut || 
                        sockEx.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable ||
                        sockEx.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable)
                    {
                        throw new InvalidOperationException($"No se encontró el reloj checador en {opciones.Ip}:{opciones.Puerto}. Comprueba que el equipo esté encendido y conectado al mismo módem o red de la tienda.");
                    }
                }
                // When the linked timeout fires, ConnectAsync throws OperationCanceledException,
                // which becomes a TimeoutException here.
                if (ultimaExcepcion is OperationCanceledException)
                {
                    throw new TimeoutException($"Tiempo de espera agotado al comunicar con el reloj checador en {opciones.Ip}:{opciones.Puerto}. Comprueba la estabilidad de la red local.");
                }
                throw new InvalidOperationException($"No fue posible comunicarse con el reloj checador en {opciones.Ip}:{opciones.Puerto}. Verifica que esté encendido y en la misma red local.");
            }

            var sesion = new SesionAnvizTcp(socket, opciones.TimeoutSegundos, opciones.IdDispositivo);

            // Autenticación
            var passBytes = new byte[24];
            var textoPass = Encoding.ASCII.GetBytes(opciones.Password ?? string.Empty);
            Array.Copy(textoPass, 0, passBytes, 12, Math.Min(textoPass.Length, 12));

            (byte ret, byte[] data) resp;
            // The session is disposed before rethrowing because the caller never receives it, so
            // its socket would otherwise stay open.
            try
            {
                resp = await sesion.TransaccionAsync(CMD_AUTH, passBytes, ct);
            }
            catch
            {
                sesion.Dispose();
                throw;
            }
            if (resp.ret != 0)
            {
                sesion.Dispose();
                // RET 0x01 and 0x0E are reported as a wrong communication password. Any other
                // non-zero RET gets the generic rejection with its code.
                if (resp.ret == 0x01 || resp.ret == 0x0E)
                {
                    throw new InvalidOperationException("Clave de comunicación incorrecta (Comm PWD). La clave configurada en GalneRen no coincide con la del reloj checador (por defecto 12345).");
                }
                throw new InvalidOperationException($"Autenticación rechazada por el dispositivo (código RET 0x{resp.ret:X2}).");
            }

            return sesion;
        }

        /// <summary>
        /// Sends one request and returns the first reply whose ACK is cmd + 0x80 wrapped to a byte.
        /// For example 0x38 expects 0xB8. Replies are matched only by ACK, so each session must run
        /// one transaction at a time. Filler bytes and pings count toward the limit of 8 frames.
        /// </summary>
        public async Task<(byte ret, byte[] data)> TransaccionAsync(byte cmd, byte[] payload, CancellationToken ct)
        {
            var peticion = ConstruirPeticion(_canal, cmd, payload);
            await _socket.SendAsync(peticion, System.Net.Sockets.SocketFlags.None, ct);

            // Leer trama de respuesta descartando bytes basura y tramas espontáneas de Ping (0x7F)
            for (int intentos = 0; intentos < 8; intentos++)
            {
                var trama = await LeerTramaAsync(ct);
                if (trama.Length == 1 && trama[0] == BYTE_BASURA) continue;

                // Frame layout: [0] start, [1..4] channel, [5] ACK, [6] RET, [7..8] big-endian
                // length, then the data.
                var ackReceived = trama[5];
                if (ackReceived == CMD_PING)
                {
                    var respuestaPong = ConstruirPeticion(_canal, CMD_PONG, Array.Empty<byte>());
                    await _socket.SendAsync(respuestaPong, System.Net.Sockets.SocketFlags.None, ct);
                    continue;
                }

                // Any other command byte aborts the transaction, and its message reaches the
                // caller through FormatearMensajeErrorAmigable.
                if (ackReceived != (byte)(cmd + ACK_OFFSET))
                {
                    throw new InvalidOperationException($"Respuesta inesperada del checador: ACK=0x{ackReceived:X2} para el comando 0x{cmd:X2}.");
                }

                byte ret = trama[6];
                int len = (trama[7] << 8) | trama[8];
                var data = new byte[len];
                Buffer.BlockCopy(trama, 9, data, 0, len);
                return (ret, data);
            }

            throw new TimeoutException("Se excedió el número de tramas inesperadas sin recibir la respuesta al comando.");
        }

        /// <summary>
        /// Reads the start byte, the 8-byte header, the body and the 2-byte CRC in order. The CRC
        /// is checked over start byte, header and data, low byte first, and the returned frame
        /// omits the CRC. Any start byte other than the two known values throws.
        /// </summary>
        private async Task<byte[]> LeerTramaAsync(CancellationToken ct)
        {
            // Leer 1 byte para detectar Lead 0xC0 (Garbage) or 0xA5 (Start Frame)
            var inicio = await LeerExactoAsync(1, ct);
            if (inicio[0] == BYTE_BASURA)
            {
                return inicio;
            }
            if (inicio[0] != BYTE_INICIO)
            {
                throw new InvalidOperationException($"Byte inicial inesperado en la trama del checador: 0x{inicio[0]:X2}.");
            }

            // Leer cabecera de 8 bytes (Channel 4 + ACK 1 + RET 1 + Len 2)
            var cab = await LeerExactoAsync(8, ct);
            // The length occupies header bytes 6 and 7, big-endian, so a body can be up to 65535
            // bytes.
            int len = (cab[6] << 8) | cab[7];

            // Leer cuerpo (data)
            var data = len > 0 ? await LeerExactoAsync(len, ct) : Array.Empty<byte>();

            // Leer CRC16 (2 bytes)
            var crcBuf = await LeerExactoAsync(2, ct);

            var trama = new byte[1 + 8 + len];
            trama[0] = BYTE_INICIO;
            Buffer.BlockCopy(cab, 0, trama, 1, 8);
            Buffer.BlockCopy(data, 0, trama, 9, len);

            // Validar CRC
            var crc = CalcularCrc16(trama);
            if (crcBuf[0] != (byte)(crc & 0xFF) || crcBuf[1] != (byte)(crc >> 8))
            {
                throw new InvalidOperationException("CRC16 inválido en la respuesta recibida del checador.");
            }

            return trama;
        }

        /// <summary>
        /// Loops until exactly n bytes arrive. Each ReceiveAsync gets a fresh timeout, so the limit
        /// applies per receive call and not to the whole read. A zero-byte receive means the peer
        /// closed the connection and raises IOException.
        /// </summary>
        private async Task<byte[]> LeerExactoAsync(int n, CancellationToken ct)
        {
            var buf = new byte[n];
            int leidos = 0;
            while (leidos < n)
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(_timeoutSegundos));
                    var recibido = await _socket.ReceiveAsync(new ArraySegment<byte>(buf, leidos, n - leidos), cts.Token);
                    if (recibido == 0) throw new System.IO.IOException("El checador cerró la conexión TCP de forma inesperada.");
                    leidos += recibido;
                }
            }
            return buf;
        }

        /// <summary>
        /// Builds start byte, big-endian channel, command, big-endian 16-bit payload length and
        /// payload, then appends the CRC low byte first. An empty payload gives a 10-byte frame.
        /// </summary>
        private static byte[] ConstruirPeticion(int ch, byte cmd, byte[] payload)
        {
            var frame = new byte[8 + payload.Length];
            frame[0] = BYTE_INICIO;
            frame[1] = (byte)(ch >> 24);
            frame[2] = (byte)(ch >> 16);
            frame[3] = (byte)(ch >> 8);
            frame[4] = (byte)ch;
            frame[5] = cmd;
            frame[6] = (byte)(payload.Length >> 8);
            frame[7] = (byte)payload.Length;
            if (payload.Length > 0)
            {
                Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
            }

            var crc = CalcularCrc16(frame);
            var envio = new byte[frame.Length + 2];
            Buffer.BlockCopy(frame, 0, envio, 0, frame.Length);
            envio[envio.Length - 2] = (byte)(crc & 0xFF);
            envio[envio.Length - 1] = (byte)(crc >> 8);
            return envio;
        }

        /// <summary>
        /// Reflected CRC16 starting at 0xFFFF with no final XOR, shifting least-significant bit
        /// first. LeerTramaAsync and ConstruirPeticion share it, so both directions must keep the
        /// same byte order for the result.
        /// </summary>
        private static ushort CalcularCrc16(ReadOnlySpan<byte> datos)
        {
            ushort crc = 0xFFFF;
            foreach (var b in datos)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public void Dispose()
        {
            // Exceptions are swallowed, so a Dispose after a failed authentication followed by the
            // caller's using block cannot throw.
            try { _socket.Dispose(); } catch { }
        }
    }
}
