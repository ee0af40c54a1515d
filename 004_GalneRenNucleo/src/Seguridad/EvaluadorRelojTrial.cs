using System;
using GalneRen.Nucleo.Dominio.Seguridad;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Seguridad
{
    /// <summary>
    /// Evaluador y auditor de integridad del reloj local para prevenir ataques de retroceso de fecha.
    /// </summary>
    public static class EvaluadorRelojTrial
    {
        /// <summary>
        /// Tiempo máximo prudencial en minutos que se tolera la retroversión del reloj por ajustes del sistema (ej. horario de verano/zona horaria).
        /// </summary>
        public const int MinutosToleranciaRetroceso = 60;

        /// <summary>
        /// Días estandarizados de prueba corporativa GalneRen.
        /// </summary>
        public const int DiasDuracionTrial = 30;

        /// <summary>
        /// Límite estandarizado de tickets máximos durante el periodo de prueba.
        /// </summary>
        public const int LimiteTicketsTrial = 500;

        /// <summary>
        /// Calcula la fecha de expiración precisa al final del 30.º día a las 23:59:59.9999999 hora local
        /// convertida a UTC para operabilidad del sistema sin desajustes por uso de GMT directo.
        /// </summary>
        public static DateTime CalcularFechaExpiracionUtc(DateTime fechaInicioUtc, int diasDuracion = DiasDuracionTrial)
        {
            // The start is converted to local time before taking its date, so days count as local
            // calendar days.
            DateTime fechaLocal = ManejadorFechasGalneRen.AFechaLocal(fechaInicioUtc);
            DateTime expiracionLocal = fechaLocal.Date
                .AddDays(diasDuracion);
            
            // Ajustamos a fin de día (23:59:59.9999999) en tiempo local para que el usuario
            // pueda operar completamente durante todo el trigésimo día calendario local.
            expiracionLocal = expiracionLocal.AddTicks(-1);
            // Example: a local start of 10 March 15:00 gives 10 March + 30 days = 9 April 00:00.
            // One tick less is 8 April 23:59:59.9999999, the end of the 30th day counting the
            // start day.
            DateTime kindLocal = DateTime.SpecifyKind(expiracionLocal, DateTimeKind.Local);
            
            // Conversion uses the machine's current time zone rules.
            return kindLocal.ToUniversalTime();
        }

        /// <summary>
        /// Obtiene la fecha efectiva de expiración de un periodo de prueba en formato Universal (UTC).
        /// Si la expiración local ya cae al final del día (23:59:00 o posterior) se respeta tal cual;
        /// en caso contrario, se extiende hasta el final del día de expiración en hora local convertida a UTC.
        /// </summary>
        public static DateTime ObtenerFechaExpiracionEfectivaUtc(DateTime fechaExpiracionUtc)
        {
            // MinValue passes through unchanged, and any later current time is then past expiry.
            if (fechaExpiracionUtc == DateTime.MinValue) return DateTime.MinValue;

            DateTime expiracionLocal = ManejadorFechasGalneRen.AFechaLocal(fechaExpiracionUtc);
            // Si la expiración ya cae al final del día local, se respeta sin cambios.
            if (expiracionLocal.TimeOfDay >= new TimeSpan(23, 59, 0))
            {
                // Kind is reset to Local because AFechaLocal's result is treated as local wall
                // time for the conversion back.
                DateTime finDiaExpiracionLocal = DateTime.SpecifyKind(expiracionLocal, DateTimeKind.Local);
                return finDiaExpiracionLocal.ToUniversalTime();
            }

            // Una expiración que no cae al final del día (ej. 00:00:00) corresponde a un trial antiguo;
            // se extiende su validez hasta el final de ese día.
            DateTime fechaLocalActual = expiracionLocal.Date;
            // An Unspecified kind is taken as already UTC.
            DateTime utcActual = fechaExpiracionUtc.Kind == DateTimeKind.Utc ? fechaExpiracionUtc : DateTime.SpecifyKind(fechaExpiracionUtc, DateTimeKind.Utc);

            // The later of the UTC date and the local date is used, so the extension never ends
            // before the stored UTC day.
            if (utcActual.Date > fechaLocalActual)
            {
                fechaLocalActual = utcActual.Date;
            }

            // Next midnight minus one tick is 23:59:59.9999999 of that day.
            DateTime finDiaActualLocal = fechaLocalActual.AddDays(1)
                .AddTicks(-1);
            DateTime kindLocalFin = DateTime.SpecifyKind(finDiaActualLocal, DateTimeKind.Local);

            return kindLocalFin.ToUniversalTime();
        }

        /// <summary>
        /// Verifica que el tiempo actual UTC no retroceda la última marca temporal vista registrada localmente,
        /// fallando de manera segura contra fraudes por manipulación del reloj del sistema.
        /// </summary>
        public static ResultadoOperacion<DateTime> EvaluarProgresoTemporal(DateTime fechaActualUtc, DateTime ultimaMarcaVistaUtc)
        {
            // With no earlier mark, any current time is accepted as-is.
            if (ultimaMarcaVistaUtc == DateTime.MinValue)
            {
                return ResultadoOperacion<DateTime>.Exito(fechaActualUtc, PruebaIncrustada.ym.aR());
            }

            // Calcular el retroceso, considerando el desfase de la tolerancia de zona horaria/horario de verano
            TimeSpan diferencia = fechaActualUtc - ultimaMarcaVistaUtc;

            // The tolerance is 60 minutes. With a last mark of 12:00, a time of 11:30 passes and
            // 10:59 fails.
            if (diferencia.TotalMinutes < -(MinutosToleranciaRetroceso))
            {
                string motivo = PruebaIncrustada.ym.BO() + 
                               Math.Abs(diferencia.TotalHours).ToString(PruebaIncrustada.ym.Bo()) + 
                               PruebaIncrustada.ym.BP() +
                               PruebaIncrustada.ym.Bp();

                return ResultadoOperacion<DateTime>.Falla(
                    motivo,
                    PruebaIncrustada.ym.BQ(),
                    null,
                    $"{PruebaIncrustada.ym.Bq()}{fechaActualUtc.ToString(PruebaIncrustada.ym.BR())}{PruebaIncrustada.ym.Br()}{ultimaMarcaVistaUtc.ToString(PruebaIncrustada.ym.BR())}");
            }

            // The later of the two is returned, so the stored mark never moves back, even inside
            // the tolerance.
            return ResultadoOperacion<DateTime>.Exito(fechaActualUtc > ultimaMarcaVistaUtc ? fechaActualUtc : ultimaMarcaVistaUtc, PruebaIncrustada.ym.aR());
        }

        /// <summary>
        /// Evalúa el estado actual y vigencia del periodo de prueba de la aplicación de manera estricta y a prueba de manipulaciones.
        /// </summary>
        public static InformacionTrial EvaluarEstado(InformacionTrial info, DateTime fechaActualUtc)
        {
            // Si es la primera ejecución de la vida del aplicativo, inicializar el periodo de 30 días
            if ((info.FechaInicioUtc == DateTime.MinValue || info.FechaInicioUtc == default(DateTime)) &&
                info.Estado == EstadoPeriodoPrueba.NoIniciado)
            {
                // MinValue and default are the same value. Both mean no start has been recorded.
                info.FechaInicioUtc = fechaActualUtc;
                info.FechaExpiracionUtc = CalcularFechaExpiracionUtc(fechaActualUtc, DiasDuracionTrial);
                info.UltimaFechaVistaUtc = fechaActualUtc;
                info.Estado = EstadoPeriodoPrueba.Activo;
                info.MaximoTicketsPermitidos = LimiteTicketsTrial;
                info.MensajeInformativo = $"{PruebaIncrustada.ym.BS()}{DiasDuracionTrial}{PruebaIncrustada.ym.Bs()}";
                return info;
            }

            // Asegurar que la metadata vigente tenga de forma inmediata el límite vigente de 500 tickets.
            info.MaximoTicketsPermitidos = LimiteTicketsTrial;

            // Evaluación crítica del progreso temporal local (manipulación nativa o reloj comprometido)
            ResultadoOperacion<DateTime> evaluacionTiempo = EvaluarProgresoTemporal(fechaActualUtc, info.UltimaFechaVistaUtc);
            // On rollback, the stored last mark is left unchanged.
            if (!evaluacionTiempo.IsExito)
            {
                info.Estado = EstadoPeriodoPrueba.ManipulacionDetectada;
                info.MensajeInformativo = evaluacionTiempo.Mensaje;
                return info;
            }

            // Actualizar siempre la última fecha vista mayor para resguardar contra retrocesos
            info.UltimaFechaVistaUtc = evaluacionTiempo.Datos;

            // Obtener la expiración efectiva, extendida al fin del día de expiración si no cae ya al final del día
            DateTime expiracionEfectivaUtc = ObtenerFechaExpiracionEfectivaUtc(info.FechaExpiracionUtc);

            // Verificar si la fecha actual sobrepasa la expiración del periodo de prueba
            if (fechaActualUtc > expiracionEfectivaUtc)
            {
                // Time expiry is checked before the ticket limit, so its message takes precedence.
                info.Estado = EstadoPeriodoPrueba.Expirado;
                info.MensajeInformativo = $"{PruebaIncrustada.ym.BT()}{DiasDuracionTrial}{PruebaIncrustada.ym.Bt()}";
                return info;
            }

            // The comparison is >=, so the trial ends once the 500th ticket has been issued.
            if (info.TicketsEmitidos >= info.MaximoTicketsPermitidos)
            {
                info.Estado = EstadoPeriodoPrueba.Expirado;
                info.MensajeInformativo = $"{PruebaIncrustada.ym.BU()}{info.MaximoTicketsPermitidos}{PruebaIncrustada.ym.Bu()}";
                return info;
            }

            // The status is recomputed on every call. A stored state is replaced whenever all the
            // checks above pass.
            info.Estado = EstadoPeriodoPrueba.Activo;
            info.MensajeInformativo = $"{PruebaIncrustada.ym.BV()}{info.DiasRestantes}{PruebaIncrustada.ym.Bv()}{info.TicketsRestantes}{PruebaIncrustada.ym.BW()}";
            return info;
        }
    }
}
