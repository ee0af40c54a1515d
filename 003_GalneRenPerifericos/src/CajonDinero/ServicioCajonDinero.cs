/*
 * Opens a cash drawer by sending a byte pulse either through the configured receipt printer
 * (spooler, direct LPT port or TCP) or straight to a serial port. AbrirCajonAsync fills in any
 * missing drawer or printer settings from the session's business and register configuration, then
 * picks the route from the drawer mode and printer connection type. ParsearSecuenciaHex turns the
 * configured hex text into the bytes sent. Every outcome is reported as a
 * ResultadoOperacion<bool>, where success with false means nothing was sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Perifericos.Impresora;

namespace GalneRen.Perifericos.CajonDinero
{
    /// <summary>
    /// Controlador para abrir el cajón de dinero (RJ11 de la impresora) 
    /// o a través de un relé conectado al puerto serial / COM.
    /// </summary>
    public class ServicioCajonDinero : IServicioCajonDinero
    {
        /// <summary>
        /// Looked up per call only when a caller omits one of the two configuration objects.
        /// </summary>
        private readonly IServicioConfiguracionPerifericos _servicioConfiguracion;
        private readonly IAppSesion _sesion;

        public ServicioCajonDinero(IServicioConfiguracionPerifericos servicioConfiguracion, IAppSesion sesion)
        {
            _servicioConfiguracion = servicioConfiguracion;
            _sesion = sesion;
        }

        public async Task<ResultadoOperacion<bool>> AbrirCajonAsync(ConfiguracionCajonDinero? configCajon = null, ConfiguracionImpresora? configImpresora = null)
        {
            try
            {
                // Load from config if not passed
                if (configCajon == null || configImpresora == null)
                {
                    // Without a business id the lookup is skipped and both settings fall back to
                    // default-constructed objects below.
                    var negocioId = _sesion.NegocioId;
                    if (!string.IsNullOrEmpty(negocioId))
                    {
                        var configRes = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocioId, _sesion.CajaId);
                        if (configRes.IsExito && configRes.Datos != null)
                        {
                            // The ??= keeps any object the caller passed, so only the missing one
                            // is taken from stored configuration.
                            configCajon ??= configRes.Datos.Cajon;
                            configImpresora ??= configRes.Datos.Impresora;
                        }
                    }
                }

                configCajon ??= new ConfiguracionCajonDinero();
                configImpresora ??= new ConfiguracionImpresora();

                // A disabled drawer returns success with false rather than failure, so callers can
                // tell "not attempted" from "failed".
                if (!configCajon.Habilitado)
                {
                    // Silently ignoring if not enabled
                    return ResultadoOperacion<bool>.Exito(false);
                }

                // Parse secuencia hex (ESC/POS drawer kick: 27,112,0,25,250)
                var bytesPulso = ParsearSecuenciaHex(configCajon.SecuenciaHex);

                // In printer mode, a connection type other than WindowsSpooler or RedTcp leaves
                // this block and reaches the final success with true.
                if (configCajon.Modo == ModoAperturaCajon.PorImpresora)
                {
                    if (configImpresora.TipoConexion == TipoConexionImpresora.Ninguna || string.IsNullOrWhiteSpace(configImpresora.NombreOIp))
                    {
                        return ResultadoOperacion<bool>.Falla(
                            "El cajón está configurado para abrir por impresora, pero no hay una impresora configurada.",
                            "CAJON_NO_DISPONIBLE");
                    }

                    // A name that EmisorRawWindows.EsImpresoraVirtualODocumento flags returns
                    // success with false without sending bytes.
                    if (EmisorRawWindows.EsImpresoraVirtualODocumento(configImpresora.NombreOIp))
                    {
                        return ResultadoOperacion<bool>.Exito(false);
                    }

                    if (configImpresora.TipoConexion == TipoConexionImpresora.WindowsSpooler)
                    {
                        if (!GalneRen.Perifericos.Impresora.EmisorRawWindows.EstaImpresoraInstalada(configImpresora.NombreOIp))
                        {
                            return ResultadoOperacion<bool>.Falla($"La impresora '{configImpresora.NombreOIp}' no está instalada en esta computadora.", "CAJON_NO_DISPONIBLE");
                        }

                        var puerto = GalneRen.Perifericos.Impresora.EmisorRawWindows.ObtenerPuertoImpresora(configImpresora.NombreOIp);
                        // An LPT port bypasses the spooler; the write result is wrapped as
                        // success, so a failed LPT write yields success with false rather than
                        // failure.
                        if (!string.IsNullOrWhiteSpace(puerto) && puerto.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                        {
                            // Envío directo al puerto LPT
                            var ok = await Task.Run(() => GalneRen.Perifericos.Impresora.EmisorRawWindows.EnviarBytesDirectoLpt(puerto, bytesPulso));
                            return ResultadoOperacion<bool>.Exito(ok);
                        }

                        // Task.Run keeps the blocking raw send off the caller's thread; a false
                        // result becomes a CAJON_NO_DISPONIBLE failure.
                        var res = await Task.Run(() => GalneRen.Perifericos.Impresora.EmisorRawWindows.EnviarBytesAImpresora(configImpresora.NombreOIp, bytesPulso, "GalneRen Apertura Cajon"));
                        return res ? ResultadoOperacion<bool>.Exito(true) : ResultadoOperacion<bool>.Falla("No se pudo enviar el pulso al puerto de la impresora.", "CAJON_NO_DISPONIBLE");
                    }
                    else if (configImpresora.TipoConexion == TipoConexionImpresora.RedTcp)
                    {
                        var res = await GalneRen.Perifericos.Impresora.EmisorRedTcp.EnviarBytesAsync(configImpresora.NombreOIp, configImpresora.PuertoTcp, bytesPulso, 3000);
                        return res ? ResultadoOperacion<bool>.Exito(true) : ResultadoOperacion<bool>.Falla("No se pudo enviar el pulso a la impresora por red.", "CAJON_NO_DISPONIBLE");
                    }
                }
                else if (configCajon.Modo == ModoAperturaCajon.SerialDirecto)
                {
                    // Serial mode validates only its own port name; the printer settings are not
                    // consulted.
                    if (string.IsNullOrWhiteSpace(configCajon.PuertoCom))
                    {
                        return ResultadoOperacion<bool>.Falla("Especifique el puerto COM para el cajón serial.", "DATOS_INVALIDOS");
                    }

                    // Runs the blocking open, write and 100 ms sleep on a pool thread; any
                    // exception, such as a port that cannot be opened, propagates to the catch
                    // below.
                    await Task.Run(() =>
                    {
                        // Opens the port at 9600 baud, no parity, 8 data bits and one stop bit.
                        using var sp = new System.IO.Ports.SerialPort(
                            configCajon.PuertoCom,
                            9600,
                            System.IO.Ports.Parity.None,
                            8,
                            System.IO.Ports.StopBits.One);
                        sp.Open();
                        sp.Write(bytesPulso, 0, bytesPulso.Length);
                        // After the bytes are written, DTR is raised for about 100 ms and then
                        // dropped, giving a second, line-level pulse on the same port.
                        sp.DtrEnable = true;
                        System.Threading.Thread.Sleep(100);
                        sp.DtrEnable = false;
                        sp.Close();
                    });

                    return ResultadoOperacion<bool>.Exito(true);
                }

                // Connection types other than WindowsSpooler and RedTcp, and unknown modes, fall through to
                // success with true without sending anything.
                return ResultadoOperacion<bool>.Exito(true);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the configuration lookup, becomes a
                // CAJON_NO_DISPONIBLE failure carrying the exception message.
                return ResultadoOperacion<bool>.Falla($"Error al abrir cajón: {ex.Message}", "CAJON_NO_DISPONIBLE");
            }
        }

        /// <summary>
        /// Parsea una secuencia hexadecimal separada por comas, espacios, guiones o punto y coma.
        /// Si está vacía, devuelve el código estándar ESC/POS: ESC p 0 25 250 (27, 112, 0, 25, 250)
        /// </summary>
        public static byte[] ParsearSecuenciaHex(string? secuenciaHex)
        {
            // Null, empty or whitespace-only input yields the default five-byte kick sequence.
            if (string.IsNullOrWhiteSpace(secuenciaHex))
            {
                // ESC/POS drawer kick: ESC p 0 25 250
                return new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            }

            // Commas, spaces, hyphens and semicolons all separate tokens, and empty tokens are
            // dropped, so "1B,70 00;19-FA" gives five tokens.
            var partes = secuenciaHex.Split(new[] { ',', ' ', '-', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var bytes = new List<byte>();
            foreach (var parte in partes)
            {
                // Each token is read as bare hex, so "1B" gives 27; tokens that fail to parse,
                // such as "0x1B" with its prefix or "1FF" which overflows a byte, are skipped
                // silently.
                if (byte.TryParse(parte, System.Globalization.NumberStyles.HexNumber, null, out byte b))
                {
                    bytes.Add(b);
                }
            }

            // If no token parsed, the default sequence is returned instead of an empty array, so a
            // pulse is still sent.
            if (bytes.Count <= 0)
            {
                return new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            }

            return bytes.ToArray();
        }
    }
}
