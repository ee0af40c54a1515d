/*
 * Handles ticket template variables per TipoComprobanteTicket. It lists the available variables
 * and fills a template string from a key-value context. It also supplies sample values, and the
 * session argument for those is optional.
 */
using System.Collections.Generic;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Contratos
{
    public interface IProveedorVariablesTicket
    {
        IReadOnlyList<VariableDisponibleDto> ObtenerVariablesDisponibles(TipoComprobanteTicket tipo);
        string ResolverPlantilla(string plantilla, TipoComprobanteTicket tipo, IReadOnlyDictionary<string, string> valoresContexto);
        IReadOnlyDictionary<string, string> ObtenerValoresEjemplo(TipoComprobanteTicket tipo, IAppSesion sesion = null);
    }
}
