using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Pruebas.Comun;

/// <summary>Primer arranque como lo haría un usuario nuevo: activación inicial y entrada del administrador.</summary>
public static class PasosOrganizacion
{
    public static async Task<DtoUsuarioSesion> ActivarYEntrarAsync(ProgramaPrueba p)
    {
        var datos = ProgramaPrueba.DatosActivacion();
        var configuracion = p.Obtener<IServicioConfiguracion>();
        var activacion = await configuracion.RealizarActivacionInicialAsync(datos);
        Assert.True(activacion.IsExito, activacion.Mensaje + " " + activacion.DetalleTecnico);
        var caja = (await configuracion.ListarCajasDisponiblesAsync()).First();
        var entrada = await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync(datos.UsernameAdmin, datos.PasswordAdmin, caja.CajaId);
        Assert.True(entrada.IsExito, entrada.Mensaje);
        return entrada.Datos!;
    }

    /// <summary>Un colaborador nuevo, como lo da de alta Organización → Usuarios.</summary>
    public static async Task<Usuario> CrearUsuarioAsync(ProgramaPrueba p, string username, string rol, params string[] sucursales)
    {
        var negocioId = p.Obtener<IAppSesion>().NegocioId;
        var usuario = new Usuario
        {
            NegocioId = negocioId,
            SucursalesIds = sucursales.Length > 0 ? sucursales.ToList() : [p.Obtener<IAppSesion>().SucursalId],
            Nombre = username,
            Username = username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(Contrasena, 10),
            Rol = rol,
            RolId = (await p.Obtener<IRepositorioRol>().ObtenerRolPorClaveAsync(rol, negocioId))?.RolId
        };
        await p.Obtener<IRepositorioUsuario>().GuardarUsuarioAsync(usuario);
        return usuario;
    }

    public const string Contrasena = "Clave123!";

    /// <summary>Entrada con contraseña en la caja de la sesión actual.</summary>
    public static async Task<ResultadoOperacion<DtoUsuarioSesion>> EntrarAsync(ProgramaPrueba p, string username, string? contrasena = null) =>
        await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync(username, contrasena ?? Contrasena, p.Obtener<IAppSesion>().CajaId);

    /// <summary>Un producto nuevo del catálogo, con su precio en la sucursal de la sesión.</summary>
    public static async Task<string> CrearProductoAsync(ProgramaPrueba p, string nombre, decimal precio, string? categoriaId = null)
    {
        var catalogo = p.Obtener<IServicioCatalogo>();
        categoriaId ??= (await catalogo.ListarCategoriasAsync()).Datos!.First().CategoriaId;
        var r = await catalogo.GuardarProductoAsync(new DtoGuardarProducto
        {
            Nombre = nombre,
            CategoriaId = categoriaId,
            CodigoBarras = Random.Shared.NextInt64(750_000_000_000, 759_999_999_999).ToString(),
            PrecioCosto = precio / 2,
            PrecioVenta = precio
        });
        Assert.True(r.IsExito, r.Mensaje);
        return r.Datos!;
    }

    /// <summary>Una venta cobrada de un solo pago, como la arma la pantalla de cobro; sin existencia suficiente, antes un conteo físico.</summary>
    public static async Task<DtoTicketCobrado> VenderAsync(ProgramaPrueba p, string productoId, decimal cantidad, string claveFormaPago)
    {
        var producto = (await p.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(productoId)).Datos!;
        if (producto.StockActual < cantidad)
        {
            var conteo = await p.Obtener<IServicioInventario>().RegistrarAjusteAsync(new DtoAjusteStock
            {
                ProductoId = productoId, Cantidad = cantidad, EsConteoFisico = true, Nota = "Conteo"
            });
            Assert.True(conteo.IsExito, conteo.Mensaje);
            producto = (await p.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(productoId)).Datos!;
        }
        var partida = new DtoItemTicket
        {
            ProductoId = producto.ProductoId, CategoriaId = producto.CategoriaId, Nombre = producto.Nombre, CodigoBarras = producto.CodigoBarras,
            Cantidad = cantidad, PrecioMenudeo = producto.PrecioVenta, PrecioUnitario = producto.PrecioVenta,
            PoliticaStock = producto.PoliticaStock, StockDisponible = producto.StockActual, CostoUnitario = producto.PrecioCosto
        };
        var total = partida.Importe;
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(new DtoCobroVenta
        {
            Items = [partida], Subtotal = total, Total = total,
            FormaPagoPrincipal = claveFormaPago == "efectivo" ? FormaPago.Efectivo : FormaPago.Tarjeta,
            ClaveFormaPago = claveFormaPago, PermiteCambio = claveFormaPago == "efectivo", MontoRecibido = total
        });
        Assert.True(venta.IsExito, venta.Mensaje + " " + venta.DetalleTecnico);
        return venta.Datos!;
    }
}
