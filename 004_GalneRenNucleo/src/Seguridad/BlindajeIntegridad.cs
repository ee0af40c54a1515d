using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;

namespace GalneRen.Nucleo.Seguridad
{
    /// <summary>
    /// Servicio de seguridad de integridad de software GalneRen contra depuración
    /// y manipulación de los binarios.
    /// </summary>
    public static class BlindajeIntegridad
    {
        /// <summary>
        /// Verifica si un nombre de proceso dado en minúsculas corresponde a una herramienta conocida
        /// de desensamblado o depuración.
        /// </summary>
        private static bool EsProcesoManipulador(string nombreProceso)
        {
            // Null or blank names never match.
            if (string.IsNullOrWhiteSpace(nombreProceso)) return false;

            // Normalising to lowercase and trimming makes the comparisons below case-insensitive.
            // The compared values therefore have to be lowercase themselves.
            string nombreMinusc = nombreProceso.ToLowerInvariant().Trim();

            // Exact names are checked first, then the substring matches below.
            if (nombreMinusc == PruebaIncrustada.ym.aV() || nombreMinusc == PruebaIncrustada.ym.av() ||
                nombreMinusc == PruebaIncrustada.ym.aW() || nombreMinusc == PruebaIncrustada.ym.aw() ||
                nombreMinusc == PruebaIncrustada.ym.aX() || nombreMinusc == PruebaIncrustada.ym.ax() ||
                nombreMinusc == PruebaIncrustada.ym.aY() || nombreMinusc == PruebaIncrustada.ym.ay())
            {
                return true;
            }

            // Verificar coincidencias parciales con herramientas manipuladoras
            if (nombreMinusc.Contains(PruebaIncrustada.ym.aZ()) || nombreMinusc.Contains(PruebaIncrustada.ym.az()) || 
                nombreMinusc.Contains(PruebaIncrustada.ym.BA()) || nombreMinusc.Contains(PruebaIncrustada.ym.Ba()) ||
                nombreMinusc.Contains(PruebaIncrustada.ym.BB()) || nombreMinusc.Contains(PruebaIncrustada.ym.Bb()) ||
                nombreMinusc.Contains(PruebaIncrustada.ym.BC()) || nombreMinusc.Contains(PruebaIncrustada.ym.Bc()) ||
                nombreMinusc.Contains(PruebaIncrustada.ym.BD()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Detecta si el entorno de ejecución del software actual está infectado o interceptado.
        /// </summary>
        public static bool VerificarEntornoSeguro(out string? motivoRiesgo)
        {
            // Callers see a null reason whenever the result is true.
            motivoRiesgo = null;

            // ANTIDEPURACIÓN ACTIVA (Protección en Release)
            if (Debugger.IsAttached)
            {
                motivoRiesgo = PruebaIncrustada.ym.Bd();
                Trace.TraceWarning(PruebaIncrustada.ym.BE() + motivoRiesgo);
                return false;
            }

            // This is reached only without an attached debugger. The binary check fills the reason
            // itself.
            if (!VerificarIntegridadBinario(out motivoRiesgo))
            {
                Trace.TraceWarning(PruebaIncrustada.ym.BE() + motivoRiesgo);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Comprueba que el ensamblado principal de GalneRen.Nucleo no haya sido parcheado (anti-patching)
        /// ni cargado dinámicamente.
        /// </summary>
        public static bool VerificarIntegridadBinario(out string? motivoRiesgo)
        {
            motivoRiesgo = null;
            try
            {
                // This inspects the assembly that contains this class, not the entry assembly of
                // the process.
                Assembly ensamblado = typeof(BlindajeIntegridad).Assembly;
                if (ensamblado.IsDynamic)
                {
                    motivoRiesgo = PruebaIncrustada.ym.Be();
                    return false;
                }

                // Verificar disponibilidad de los miembros críticos de licencia (Anti-Patching)
                Type? tipoLicencia = ensamblado.GetType(PruebaIncrustada.ym.BF());
                // The type is looked up by its full name. Renaming or moving that type makes this
                // check fail on every run.
                if (tipoLicencia == null)
                {
                    motivoRiesgo = PruebaIncrustada.ym.Bf();
                    return false;
                }

                PropertyInfo? validarProp = tipoLicencia.GetProperty(PruebaIncrustada.ym.BG());
                // The overload taking an int is preferred. If it is absent, a lookup by name alone
                // is tried; with several overloads that lookup throws, and the catch below then
                // lets the check pass.
                MethodInfo? ticketMethod = tipoLicencia.GetMethod(PruebaIncrustada.ym.Bg(), [typeof(int)]) ??
                                           tipoLicencia.GetMethod(PruebaIncrustada.ym.Bg());

                if (validarProp == null || ticketMethod == null)
                {
                    motivoRiesgo = PruebaIncrustada.ym.BH();
                    return false;
                }

                // ProcessPath is the host executable. The base directory fallback is used only
                // when ProcessPath is null.
                string? rutaBinario = Environment.ProcessPath ?? (string.IsNullOrEmpty(AppContext.BaseDirectory) ? null : Path.Combine(AppContext.BaseDirectory, PruebaIncrustada.ym.Bh()));
                // A file that cannot be found is not a failure. Only an existing file under 1024
                // bytes fails.
                if (!string.IsNullOrWhiteSpace(rutaBinario) && File.Exists(rutaBinario))
                {
                    // Verificar que el binario en disco tenga un tamaño razonable
                    if (new FileInfo(rutaBinario).Length < 1024)
                    {
                        motivoRiesgo = PruebaIncrustada.ym.BI();
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Si la reflexión falla por un problema inesperado, no bloquear falsamente al usuario.
            }

            // Any exception in the block above reaches this line, so it also counts as passing.
            return true;
        }

        /// <summary>
        /// Realiza una validación operativa directa en los puntos críticos de generación de billetes.
        /// </summary>
        public static GalneRen.Nucleo.Resultados.ResultadoOperacion<bool> ValidarIntegridadOperativa()
        {
            // Debugger and binary failures both surface here, with the specific reason passed as
            // the detail.
            if (!VerificarEntornoSeguro(out string? motivo))
            {
                return GalneRen.Nucleo.Resultados.ResultadoOperacion<bool>.Falla(
                    PruebaIncrustada.ym.Bi(),
                    PruebaIncrustada.ym.BJ(),
                    null,
                    motivo);
            }

            return GalneRen.Nucleo.Resultados.ResultadoOperacion<bool>.Exito(true, PruebaIncrustada.ym.Bj());
        }
    }
}
