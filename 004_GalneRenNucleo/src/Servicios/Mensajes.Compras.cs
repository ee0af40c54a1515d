/*
 * Supplies the purchase and supplier services with message texts and result codes as constants of
 * the shared partial Mensajes class. Several supplier messages are fragments: a prefix and a
 * suffix that callers join around a value. The codes at the end alias CodigosError entries.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Mensajes y códigos que muestran ServicioCompras y ServicioProveedor. La clase es parcial: otros servicios
/// declaran sus propios mensajes en otros archivos; esta parte no fija la accesibilidad para que la fije
/// cualquiera de las otras.
/// </summary>
static partial class Mensajes
{
    // Compras
    public const string NegocioSucursalNoActivos = "No hay un negocio y una sucursal activos en la sesión.";
    public const string BorradorOrdenNoActualizado = "No se pudo actualizar el borrador de la orden de compra.";
    public const string ProveedorRequerido = "Debe seleccionar un proveedor.";
    public const string ProductoRequerido = "Debe agregar al menos un producto.";

    // Proveedores
    public const string NegocioNoIdentificado = "No se pudo identificar el negocio activo.";
    public const string ExitoGeneral = "Operación realizada correctamente.";
    public const string ProveedorRazonSocialObligatorio = "La razón social del proveedor es obligatoria.";
    /// <summary>
    /// Each of these two prefixes ends with an opening quote that SufijoCodigoSingle closes; for
    /// example, ProveedorRfcDuplicado + "ABC123" + SufijoCodigoSingle gives "Ya existe un proveedor
    /// con el RFC 'ABC123'."
    /// </summary>
    public const string ProveedorRazonSocialDuplicada = "Ya existe un proveedor con la razón social '";
    public const string ProveedorRfcDuplicado = "Ya existe un proveedor con el RFC '";
    public const string SufijoCodigoSingle = "'.";
    public const string ProveedorGuardadoNuevo = "Proveedor registrado correctamente.";
    public const string ProveedorActualizado = "Proveedor actualizado correctamente.";
    public const string ProveedorNoActualizado = "No se pudo actualizar el proveedor.";
    public const string ProveedorEliminado = "Proveedor eliminado correctamente.";
    public const string ProveedorNoEliminado = "No se pudo eliminar el proveedor.";
    /// <summary>
    /// This prefix and ProveedorConComprasAsociadas hold identical text, so only the suffix shows
    /// whether products or purchases block the deletion; with a count of 3, this pair reads
    /// "...porque tiene 3 producto(s) asociado(s)."
    /// </summary>
    public const string ProveedorConProductosAsociados = "No se puede eliminar el proveedor porque tiene ";
    public const string ProveedorConProductosAsociadosSufijo = " producto(s) asociado(s).";
    public const string ProveedorConComprasAsociadas = "No se puede eliminar el proveedor porque tiene ";
    public const string ProveedorConComprasAsociadasSufijo = " compra(s) registrada(s).";

    // Códigos
    public const string CodigoAuth = CodigosError.NoAutorizado;
    /// <summary>
    /// CodigoValidacion has the same value as DatosInvalidos in the biometric part, since both
    /// alias CodigosError.DatosInvalidos.
    /// </summary>
    public const string CodigoValidacion = CodigosError.DatosInvalidos;
    public const string CodigoDuplicado = CodigosError.ConflictoDeRegistro;
    public const string CodigoBd = CodigosError.ErrorInterno;
}
