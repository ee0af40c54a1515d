/*
 * Audit log store: it records generic events, with the machine IP optional and null by default. It
 * opens a login session for a user and caja and returns a string. It closes a session by its
 * sesionId and queries security events through a filter DTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioAuditoria
    {
        Task RegistrarEventoAsync(string usuarioId, string accion, string entidad, string entidadId, string detalle, string ipMaquina = null);

        Task<string> RegistrarInicioSesionAsync(string usuarioId, string cajaId, string ipMaquina = null);

        Task RegistrarCierreSesionAsync(string sesionId);

        Task<IReadOnlyList<DtoEventoAuditoriaSeguridad>> ObtenerEventosSeguridadAsync(DtoFiltroAuditoriaSeguridad filtro);
    }
}
