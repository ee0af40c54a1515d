/*
 * Carries the data for opening a till shift (till, branch, user and starting cash fund) as a
 * record whose init-only properties write to readonly backing fields, so values are fixed once the
 * object is built.
 */
namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// DTO de datos para aperturar una caja/turno fiscal
    /// </summary>
    public record DtoAperturaTurno
    {
        /// <summary>
        /// The string fields start empty rather than null, so properties left unset still return
        /// empty strings.
        /// </summary>
        private readonly string cajaId = string.Empty;
        private readonly string sucursalId = string.Empty;
        private readonly string usuarioId = string.Empty;
        /// <summary>
        /// Defaults to zero when not set, and no range or sign is checked here.
        /// </summary>
        private readonly decimal fondoInicial;

        public string CajaId
        {
            get => cajaId;
            init => cajaId = value;
        }

        public string SucursalId
        {
            get => sucursalId;
            init => sucursalId = value;
        }

        public string UsuarioId
        {
            get => usuarioId;
            init => usuarioId = value;
        }

        public decimal FondoInicial
        {
            get => fondoInicial;
            init => fondoInicial = value;
        }
    }
}
