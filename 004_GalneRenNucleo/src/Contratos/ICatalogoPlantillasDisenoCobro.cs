/*
 * Read-only lookup of cobro design templates: the full list, a single template by its string key,
 * or the default one.
 */
using System.Collections.Generic;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;

namespace GalneRen.Nucleo.Contratos
{
    public interface ICatalogoPlantillasDisenoCobro
    {
        IReadOnlyList<DefinicionPlantillaDisenoCobro> ObtenerPlantillas();
        DefinicionPlantillaDisenoCobro ObtenerPorClave(string clave);
        DefinicionPlantillaDisenoCobro ObtenerPredeterminada();
    }
}
