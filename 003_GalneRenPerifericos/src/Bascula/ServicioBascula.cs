using System.IO.Ports;
using System.Reactive.Subjects;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula;

/// <summary>
/// Servicio de comunicación serial asíncrona con básculas profesionales certificadas.
/// Cuenta con modo simulador integrado (<see cref="PesoSimulado"/>) para demostraciones
/// y pruebas unitarias sin requerir hardware físico conectado.
/// </summary>
public class ServicioBascula : IServicioBascula, IDisposable
{
    /// <summary>
    /// BehaviorSubject replays the latest weight to new subscribers; it starts at 0 before any
    /// reading.
    /// </summary>
    private readonly BehaviorSubject<decimal> _flujoPeso = new(0m);
    private readonly IServicioConfiguracionPerifericos _servicioConfiguracion;
    private readonly IAppSesion _sesion;
    private decimal _pesoSimulado;
    private bool _disposed;

    public ServicioBascula(
        IServicioConfiguracionPerifericos servicioConfiguracion,
        IAppSesion sesion)
    {
        _servicioConfiguracion = servicioConfiguracion;
        _sesion = sesion;
    }

    /// <summary>
    /// Peso simulado asignable externamente para pruebas de demostración y agilización de ventas.
    /// </summary>
    public decimal PesoSimulado
    {
        get => _pesoSimulado;
        set
        {
            // Negative values are clamped, so setting -2 stores and publishes 0.
            _pesoSimulado = Math.Max(0m, value);
            _flujoPeso.OnNext(_pesoSimulado);
        }
    }

    public IObservable<decimal> FlujoPeso => _flujoPeso;

    /// <inheritdoc />
    public async Task<ResultadoOperacion<decimal>> LeerPesoAsync(Nucleo.Dominio.Entidades.ConfiguracionBascula? config = null)
    {
        try
        {
            if (config == null)
            {
                // Without an explicit config and with no business in the session, the defaults
                // from a new ConfiguracionBascula are used.
                var negocioId = _sesion.NegocioId;
                if (!string.IsNullOrEmpty(negocioId))
                {
                    var resultadoConfig = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocioId, _sesion.CajaId);
                    if (resultadoConfig.IsExito && resultadoConfig.Datos != null)
                    {
                        config = resultadoConfig.Datos.Bascula;
                    }
                }
            }

            config ??= new Nucleo.Dominio.Entidades.ConfiguracionBascula();

            // No scale configured is a success of 0, not a failure, so callers cannot tell it from
            // an empty pan.
            if (config.Tipo == Nucleo.Dominio.Entidades.TipoBascula.Ninguna)
            {
                return ResultadoOperacion<decimal>.Exito(0m);
            }

            // Modo simulación integrado
            if (config.Tipo == Nucleo.Dominio.Entidades.TipoBascula.Simulador)
            {
                // The simulated weight is republished on each read so subscribers see a value even
                // if it did not change.
                _flujoPeso.OnNext(PesoSimulado);
                return ResultadoOperacion<decimal>.Exito(PesoSimulado);
            }

            if (string.IsNullOrWhiteSpace(config.PuertoCom))
            {
                return ResultadoOperacion<decimal>.Falla(
                    "No se ha configurado el puerto COM de la báscula.",
                    "DATOS_INVALIDOS");
            }

            // Operación serial ejecutada en hilo separado para NO bloquear la GUI
            return await Task.Run(() =>
            {
                try
                {
                    // A fresh port is opened and closed on every read; two concurrent reads on the
                    // same COM port will contest it and one fails with an exception.
                    using var puerto = new SerialPort(config.PuertoCom, config.Baudios)
                    {
                        ReadTimeout = config.TimeoutMs,
                        WriteTimeout = config.TimeoutMs,
                        DtrEnable = true,
                        RtsEnable = true
                    };

                    puerto.Open();

                    var adaptador = FabricaAdaptadorBascula.ObtenerAdaptador(config.Marca);

                    // Si el adaptador requiere enviar un comando previo (Torrey, Rhino, etc.)
                    if (!string.IsNullOrEmpty(adaptador.ComandoPeticion))
                    {
                        // A failed request write is ignored; the read below still runs and may
                        // pick up a continuously streamed frame.
                        try { puerto.Write(adaptador.ComandoPeticion); } catch { /* Ignoramos errores de escritura opcional */ }
                    }

                    // Pausa breve para permitir a la báscula procesar el comando
                    Thread.Sleep(150);

                    // Leemos el buffer completo o una línea
                    var trama = puerto.ReadExisting();
                    if (string.IsNullOrWhiteSpace(trama))
                    {
                        // ReadLine blocks up to TimeoutMs and throws on timeout; the empty frame
                        // is then kept and the adapter reports it as invalid.
                        try { trama = puerto.ReadLine(); } catch { /* Si falla ReadLine, conservamos lo leído */ }
                    }

                    puerto.Close();

                    var parseo = adaptador.ParsearTrama(trama);
                    if (parseo.IsExito)
                    {
                        // Failed parses do not touch the stream, so subscribers keep the last good
                        // weight.
                        _flujoPeso.OnNext(parseo.Datos);
                    }

                    return parseo;
                }
                catch (Exception ex)
                {
                    // Any port error, including a missing port or a timeout, is reported as
                    // BASCULA_NO_CONECTADA.
                    return ResultadoOperacion<decimal>.Falla(
                        $"Error al comunicar con la báscula en {config.PuertoCom}: {ex.Message}",
                        "BASCULA_NO_CONECTADA");
                }
            });
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<decimal>.Falla($"Error al leer báscula: {ex.Message}", "BASCULA_NO_CONECTADA");
        }
    }

    public void Dispose()
    {
        // Completes nothing before disposal; after Dispose, PesoSimulado or a read that publishes
        // will throw ObjectDisposedException.
        if (!_disposed)
        {
            _disposed = true;
            _flujoPeso.Dispose();
        }
    }
}
