/*
 * Import enums: how an incoming row matches an existing product, and the action taken.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public enum TipoCoincidenciaImportacion
{
    Nuevo = 0,
    VarianteMismoCodigo = 1,
    ActualizacionPrecio = 2,
    MismoNombreSinCodigo = 3,
    Identico = 4
}

public enum AccionImportacion
{
    CrearComoNuevaVariante = 0,
    ActualizarExistente = 1,
    InsertarNuevo = 2,
    Omitir = 3
}
