/*
 * Runs the data-layer repositories against a freshly migrated, empty Firebird database and fails a
 * test if any listing or lookup hits an SQL error. Each test starts a program and then starts a
 * Vigia for its own async flow. Every repository call goes through Leer or Vacia, which set the
 * call text and record any exception it throws. Warnings logged through ILogger or Serilog, and
 * first-chance FbExceptions, are credited to the same call through the AsyncLocal Actual.
 * SinFallas, called last, asserts that nothing was recorded. Only failures raised after
 * Vigia.Iniciar, in the same flow, are noted.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;

namespace GalneRen.Pruebas.Datos;

/// <summary>
/// The schema V001 against the SQL of the repositories as AddDatosGalneRen registers them: every
/// listing and lookup runs on the migrated empty database without an SQL error, whether the
/// repository throws it, logs it (ILogger or the static Serilog Log) or swallows it.
/// </summary>
public class PruebasEsquema
{
    /// <summary>
    /// Passed as every id argument, so each query runs with real parameters but finds no row.
    /// </summary>
    private static readonly string Nada = "no-existe";
    /// <summary>
    /// Static, so it is computed once when the class is first used and shared by all tests. It lies
    /// one day in the future, so rows stamped during a run would still fall inside the range.
    /// </summary>
    private static readonly DateTime Hasta = DateTime.UtcNow.AddDays(1);
    /// <summary>
    /// Sixty days before Hasta, giving every date-ranged query a bounded window.
    /// </summary>
    private static readonly DateTime Desde = Hasta.AddDays(-60);

    /// <summary>
    /// Checks that migration is idempotent: the first start leaves exactly one applied version, and
    /// running the migrator again changes nothing.
    /// </summary>
    [Fact]
    public async Task LaMigracionRegistraV001YUnaSegundaPasadaNoAplicaNada()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var conexion = p.Obtener<IConexionBD>();
        // Read before Vigia starts, so it captures the state left by the program's own startup
        // migration.
        var antes = await VersionesAsync(conexion);
        // Assert.Single also fails if the startup migration recorded more than one row.
        Assert.Equal("V001", Assert.Single(antes).Version);
        Assert.Equal("V001__esquema_inicial", antes[0].Descripcion);

        // Started before the second MigrarAsync so that the migrator's log messages land in
        // Registros.
        var v = Vigia.Iniciar(p);
        await p.Obtener<IMigradorBaseDatos>().MigrarAsync();

        // Whole tuples are compared, including aplicado_en, so a version row that was deleted and
        // inserted again with a new timestamp would fail here too.
        Assert.Equal(antes, await VersionesAsync(conexion));
        // Both checks depend on the migrator's log text, which Registros collects at every level,
        // not only warnings.
        Assert.Contains(v.Registros, r => r.Contains("actualizada correctamente"));
        Assert.DoesNotContain(v.Registros, r => r.Contains("Aplicando migración"));
        // Also fails if the second pass logged a warning or an FbException surfaced, even one the
        // migrator caught.
        v.SinFallas();
    }

    /// <summary>
    /// Covers the catalogue, price lists, taxes, units, brands, suppliers, composite products,
    /// promotions and package types. Vacia is used where the result is a sequence that must be
    /// empty on the empty database. Leer only requires the call to finish without a recorded
    /// failure; its result is not inspected.
    /// </summary>
    [Fact]
    public async Task CatalogoPreciosImpuestosUnidadesMarcasProveedoresYCompuestos()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var v = Vigia.Iniciar(p);
        var cat = p.Obtener<IRepositorioCatalogo>();
        var listas = p.Obtener<IRepositorioListasPrecio>();
        var imp = p.Obtener<IRepositorioImpuesto>();
        var uni = p.Obtener<IRepositorioUnidadMedida>();
        var mar = p.Obtener<IRepositorioMarca>();
        var prov = p.Obtener<IRepositorioProveedor>();
        var comp = p.Obtener<IRepositorioProductoCompuesto>();
        var promo = p.Obtener<IRepositorioPromociones>();
        var emp = p.Obtener<IRepositorioTipoEmpaque>();

        await v.Vacia(() => cat.ListarCategoriasAsync(Nada));
        await v.Vacia(() => cat.ListarCategoriasPosAsync(Nada));
        await v.Leer(() => cat.ObtenerCategoriaPorIdAsync(Nada));
        await v.Leer(() => cat.ContarProductosPorCategoriaAsync(Nada));
        await v.Leer(() => cat.ExisteNombreCategoriaAsync("Bebidas", Nada, Nada));
        await v.Leer(() => cat.ObtenerProductoPorIdAsync(Nada, Nada));
        await v.Leer(() => cat.ObtenerProductoPorCodigoBarrasAsync("7501234567890", Nada, Nada));
        await v.Vacia(() => cat.ObtenerProductosPorCodigoBarrasAsync("7501234567890", Nada, Nada));
        await v.Vacia(() => cat.ListarProductosAsync(Nada, Nada));
        // Both overloads are called so that the SQL behind each one runs.
        await v.Vacia(() => cat.ListarProductosAsync(Nada, Nada, Nada));
        await v.Vacia(() => cat.ObtenerProductosFrecuentesAsync(Nada, Nada));
        await v.Vacia(() => cat.BuscarProductosAsync("coca", Nada, Nada));
        // The longer overload passes a limit of 10 and a true flag next to the search text.
        await v.Vacia(() => cat.BuscarProductosAsync("coca", Nada, Nada, Nada, 10, true));
        await v.Vacia(() => cat.ListarEnvasesAsync(Nada, Nada));
        await v.Vacia(() => cat.ListarProductosPosAsync(Nada, Nada));
        await v.Vacia(() => cat.ListarProductosPosAsync(Nada, Nada, Nada));
        await v.Vacia(() => cat.ObtenerProductosFrecuentesPosAsync(Nada, Nada));
        await v.Leer(() => cat.ExisteCodigoBarrasAsync("7501234567890", Nada, Nada));
        await v.Leer(() => cat.ExisteCodigoBarrasConMismoNombreAsync("7501234567890", "Coca", Nada, Nada));
        await v.Leer(() => cat.ExisteNombreProductoAsync("Coca", Nada, Nada));
        await v.Leer(() => cat.ObtenerSiguienteSkuSugeridoAsync(Nada));
        await v.Leer(() => cat.ProductoTieneHistorialVentasAsync(Nada));
        await v.Leer(() => cat.ProductoTieneHistorialOperativoAsync(Nada));
        await v.Vacia(() => cat.ObtenerEscalasMayoreoAsync(Nada, Nada));
        await v.Leer(() => cat.ObtenerImagenProductoBytesAsync(Nada));
        await v.Leer(() => cat.ObtenerImagenProductoPorNombreAsync("foto.png", Nada));
        await v.Vacia(() => cat.ListarNombresImagenesActivasAsync(Nada));
        // A one-name batch is used so the call has an input list to run with.
        await v.Vacia(() => cat.ObtenerImagenesPorNombresLoteAsync(new[] { "foto.png" }, Nada));

        await v.Leer(() => listas.ListarPorNegocioAsync(Nada, true));
        await v.Leer(() => listas.ObtenerPorIdAsync(Nada));
        await v.Leer(() => listas.ObtenerPredeterminadaAsync(Nada));
        await v.Leer(() => listas.ExisteNombreAsync("Mayoreo", Nada, Nada));
        await v.Leer(() => listas.ObtenerImpactoEliminacionAsync(Nada));
        await v.Vacia(() => listas.ListarDetallesPorListaAsync(Nada));
        await v.Vacia(() => listas.ListarPreciosPorProductoAsync(Nada));
        await v.Leer(() => listas.ObtenerPrecioProductoEnListaAsync(Nada, Nada));
        // A single-element id list gives the lookup an input to run with.
        await v.Vacia(() => listas.ObtenerPreciosDeProductosEnListaAsync(Nada, new[] { Nada }));

        await v.Vacia(() => imp.ListarPorNegocioAsync(Nada));
        await v.Leer(() => imp.ObtenerPorIdAsync(Nada));
        await v.Leer(() => imp.ObtenerPredeterminadoAsync(Nada));
        await v.Leer(() => imp.ObtenerResumenUsoAsync(Nada));
        await v.Vacia(() => imp.ObtenerConteoProductosPorImpuestoAsync(Nada));

        await v.Leer(() => uni.ListarUnidadesAsync(Nada));
        await v.Leer(() => uni.ObtenerUnidadPorIdAsync(Nada));
        await v.Leer(() => uni.ExisteClaveAsync("pza", Nada, Nada));
        await v.Leer(() => uni.ExisteNombreAsync("Pieza", Nada, Nada));
        await v.Leer(() => uni.ContarProductosPorUnidadAsync(Nada));
        await v.Leer(() => uni.ListarPorCategoriaAsync(Nada, "peso"));

        await v.Vacia(() => mar.ListarMarcasAsync(Nada));
        await v.Leer(() => mar.ObtenerMarcaPorIdAsync(Nada));
        await v.Leer(() => mar.ExisteNombreAsync("Marca", Nada, Nada));
        await v.Leer(() => mar.ContarProductosPorMarcaAsync(Nada));

        await v.Vacia(() => prov.ListarProveedoresAsync(Nada));
        await v.Leer(() => prov.ObtenerProveedorPorIdAsync(Nada));
        await v.Vacia(() => prov.BuscarProveedoresAsync("distribuidora", Nada));
        await v.Leer(() => prov.ContarProductosPorProveedorAsync(Nada));
        await v.Leer(() => prov.ContarComprasPorProveedorAsync(Nada));
        await v.Leer(() => prov.ExisteRazonSocialAsync("Distribuidora", Nada, Nada));
        await v.Leer(() => prov.ExisteRfcAsync("XAXX010101000", Nada, Nada));

        await v.Leer(() => comp.ObtenerEstructuraCompuestoAsync(Nada, Nada));
        await v.Vacia(() => comp.ObtenerRecetaPorProductoAsync(Nada));
        await v.Vacia(() => comp.ListarGruposOpcionesAsync(Nada));
        await v.Vacia(() => comp.ListarElementosPorGrupoAsync(Nada));
        await v.Vacia(() => comp.ObtenerNombresRecetasQueUsanGrupoAsync(Nada));
        await v.Vacia(() => comp.ObtenerNombresRecetasQueUsanInsumoAsync(Nada));
        await v.Vacia(() => comp.ObtenerNombresGruposQueUsanProductoAsync(Nada));

        await v.Vacia(() => promo.ListarPromocionesAsync(Nada));
        await v.Vacia(() => promo.ObtenerPromocionesVigentesAsync(Nada, Nada));
        await v.Leer(() => promo.ObtenerPromocionPorIdAsync(Nada));
        await v.Leer(() => promo.ExisteNombreAsync("2x1", Nada, Nada));
        await v.Leer(() => promo.ObtenerResumenKardexAsync(Nada));
        await v.Vacia(() => promo.ObtenerMovimientosKardexAsync(Nada));
        await v.Vacia(() => promo.ObtenerConteoUsosPromocionesAsync(Nada));

        await v.Vacia(() => emp.ListarEmpaquesAsync(Nada));
        await v.Leer(() => emp.ObtenerPorIdAsync(Nada));
        await v.Leer(() => emp.ObtenerPorNombreAsync(Nada, "Caja"));
        v.SinFallas();
    }

    /// <summary>
    /// Covers sales, held sales, returns, containers, terminal transactions, electronic services,
    /// invoicing and customers, using the same Leer/Vacia split as the catalogue test.
    /// </summary>
    [Fact]
    public async Task VentasEsperaDevolucionesEnvasesTerminalServiciosFacturacionYClientes()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var v = Vigia.Iniciar(p);
        var ven = p.Obtener<IRepositorioVenta>();
        var esp = p.Obtener<IRepositorioVentaEnEspera>();
        var dev = p.Obtener<IRepositorioDevolucionVenta>();
        var env = p.Obtener<IRepositorioEnvases>();
        var ter = p.Obtener<IRepositorioTransaccionesTerminal>();
        var srv = p.Obtener<IRepositorioServiciosElectronicos>();
        var fac = p.Obtener<IRepositorioFacturacion>();
        var cli = p.Obtener<IRepositorioCliente>();

        await v.Leer(() => ven.ObtenerPorIdAsync(Nada));
        await v.Leer(() => ven.ObtenerPorFolioAsync("C01-000001", Nada));
        await v.Leer(() => ven.ObtenerPorFolioAsync("C01-000001"));
        await v.Vacia(() => ven.ObtenerDetallesAsync(Nada));
        await v.Vacia(() => ven.ListarUltimasVentasAsync(Nada));
        await v.Vacia(() => ven.ListarTicketsHistorialAsync(Nada));
        await v.Vacia(() => ven.ListarTicketsHistorialAsync(Nada, Desde, Hasta));
        await v.Vacia(() => ven.ObtenerPagosAsync(Nada));
        await v.Leer(() => ven.ObtenerMetricasTrialVentasAsync(Nada));
        // The overload without a business id is called too.
        await v.Leer(() => ven.ObtenerMetricasTrialVentasAsync());

        await v.Vacia(() => esp.ObtenerTodasAsync());

        await v.Leer(() => dev.ObtenerPorIdAsync(Nada));
        await v.Leer(() => dev.ObtenerPorFolioAsync("DEV-000001", Nada));
        await v.Vacia(() => dev.ListarPorTicketIdAsync(Nada));
        await v.Vacia(() => dev.ListarPorSucursalAsync(Nada, Desde, Hasta));

        await v.Leer(() => env.ObtenerPorFolioAsync("VE-000001", Nada));
        await v.Leer(() => env.ObtenerPorIdAsync(Nada));
        await v.Vacia(() => env.ObtenerDetallesPorPrestamoIdAsync(Nada));
        await v.Vacia(() => env.ListarPorSucursalAsync(Nada));
        await v.Vacia(() => env.ListarPorSucursalAsync(Nada, "pendiente", Desde, Hasta, 50, true));
        await v.Leer(() => env.ObtenerResumenEnvasesEnCalleAsync(Nada));

        await v.Leer(() => ter.ObtenerPorIdAsync(Nada));
        await v.Leer(() => ter.ObtenerPorPagoIdAsync(Nada));
        await v.Leer(() => ter.ObtenerPorTicketIdAsync(Nada));
        await v.Vacia(() => ter.ListarPorRangoFechasAsync(Nada, Desde, Hasta, Nada, Nada));

        await v.Leer(() => srv.ObtenerConfiguracionAsync(Nada, Nada));
        await v.Vacia(() => srv.ObtenerCatalogoAsync(Nada));
        await v.Vacia(() => srv.ObtenerCatalogoAsync(Nada, TipoServicioElectronico.RecargaMovil, "telcel"));
        await v.Leer(() => srv.ObtenerTransaccionPorIdAsync(Nada));
        // An empty filter is sent first, then the one below with every field set, so both forms of
        // the request are run through the query.
        await v.Vacia(() => srv.ObtenerHistorialAsync(Nada, new FiltroHistorialServicios()));
        await v.Vacia(() => srv.ObtenerHistorialAsync(Nada, new FiltroHistorialServicios
        {
            SucursalId = Nada, TurnoId = Nada, FechaInicio = Desde, FechaFin = Hasta, Operador = "telcel",
            Estado = EstadoTransaccionServicio.Pendiente, Referencia = "5512345678"
        }));
        await v.Vacia(() => srv.ObtenerDepositosAsync(Nada, 10));

        await v.Leer(() => fac.ObtenerPorIdAsync(Nada));
        await v.Leer(() => fac.ObtenerPorTicketIdAsync(Nada));
        await v.Leer(() => fac.ObtenerPorUuidAsync(Nada));
        await v.Vacia(() => fac.ListarComprobantesAsync(Nada));
        // The ranged call adds dates and a status text to the plain listing above.
        await v.Vacia(() => fac.ListarComprobantesAsync(Nada, Desde, Hasta, "timbrado"));

        await v.Vacia(() => cli.ListarClientesAsync(Nada));
        await v.Vacia(() => cli.ListarClientesAsync(Nada, "juan", true));
        await v.Leer(() => cli.ObtenerClientePorIdAsync(Nada));
        await v.Vacia(() => cli.ListarAbonosPorClienteAsync(Nada));
        await v.Leer(() => cli.ExisteNombreAsync("Juan", Nada, Nada));
        await v.Leer(() => cli.ExisteRfcAsync("XAXX010101000", Nada, Nada));
        await v.Leer(() => cli.ExisteTelefonoAsync("5512345678", Nada, Nada));
        await v.Leer(() => cli.ObtenerResumenCarteraAsync(Nada));
        v.SinFallas();
    }

    /// <summary>
    /// Covers cash register shifts, inventory, transfers and purchases.
    /// </summary>
    [Fact]
    public async Task CajaInventarioTraspasosYCompras()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var v = Vigia.Iniciar(p);
        var caja = p.Obtener<IRepositorioCaja>();
        var inv = p.Obtener<IRepositorioInventario>();
        var tra = p.Obtener<IRepositorioTraspaso>();
        var com = p.Obtener<IRepositorioCompras>();

        await v.Leer(() => caja.ObtenerTurnoActivoAsync(Nada));
        await v.Vacia(() => caja.ListarMovimientosPorTurnoAsync(Nada));
        await v.Vacia(() => caja.ListarMovimientosPorRangoAsync(Nada, Desde, Hasta));
        await v.Leer(() => caja.ObtenerResumenTurnoAsync(Nada));
        await v.Leer(() => caja.ObtenerCortePorIdAsync(Nada));
        // The parameterless overload and the filtered one are both exercised.
        await v.Vacia(() => caja.ObtenerHistorialCortesAsync());
        await v.Vacia(() => caja.ObtenerHistorialCortesAsync(Nada, Desde, Hasta));
        await v.Vacia(() => caja.ObtenerKardexTurnoAsync(Nada));
        await v.Leer(() => caja.ObtenerConciliacionTurnoAsync(Nada));

        await v.Vacia(() => inv.ObtenerStockPorSucursalAsync(Nada));
        await v.Vacia(() => inv.ObtenerStockPorSucursalAsync(Nada, "coca", Nada));
        await v.Leer(() => inv.ObtenerStockProductoAsync(Nada, Nada));
        await v.Leer(() => inv.ObtenerCantidadActualAsync(Nada, Nada));
        await v.Vacia(() => inv.ObtenerKardexPorProductoAsync(Nada, Nada, Desde, Hasta));
        await v.Vacia(() => inv.ObtenerVentasProductoRecetaAsync(Nada, Nada, Desde, Hasta));
        await v.Leer(() => inv.ObtenerResumenInventarioAsync(Nada));
        await v.Leer(() => inv.ObtenerConteoStockBajoAsync(Nada));
        await v.Leer(() => inv.ObtenerMotivosAjusteAsync(Nada));
        await v.Leer(() => inv.ObtenerMotivosAjusteAsync(Nada, "entrada"));
        // Only the branch is set here. The next call fills every filter field, including the date
        // range and search text.
        await v.Vacia(() => inv.ObtenerMovimientosGlobalesAsync(new DtoFiltroMovimientosInventario { SucursalId = Nada }));
        await v.Vacia(() => inv.ObtenerMovimientosGlobalesAsync(new DtoFiltroMovimientosInventario
        {
            SucursalId = Nada, FechaInicioUtc = Desde, FechaFinUtc = Hasta, TipoMovimiento = "ajuste", UsuarioId = Nada, TextoBusqueda = "coca"
        }));
        await v.Leer(() => inv.ObtenerUltimaFechaMovimientoAsync(Nada));

        await v.Leer(() => tra.ObtenerSiguienteFolioPrevistoAsync(Nada, Nada));
        await v.Leer(() => tra.ObtenerPorIdAsync(Nada));
        await v.Vacia(() => tra.ListarAsync(new DtoFiltroTraspasos { NegocioId = Nada }));
        // Sets every DtoFiltroTraspasos field, including an enum state and a search term, so that
        // filter runs alongside the one with only NegocioId.
        await v.Vacia(() => tra.ListarAsync(new DtoFiltroTraspasos
        {
            NegocioId = Nada, SucursalId = Nada, Estado = EstadoTraspaso.EnTransito, FechaInicio = Desde, FechaFin = Hasta, TerminoBusqueda = "TRA"
        }));
        await v.Leer(() => tra.ContarPendientesRecepcionAsync(Nada, Nada));

        await v.Vacia(() => com.ListarHistorialComprasAsync(Nada, Nada));
        await v.Leer(() => com.ObtenerOrdenPorIdAsync(Nada));
        await v.Vacia(() => com.ObtenerDetallesOrdenAsync(Nada));
        await v.Vacia(() => com.ObtenerDetallesConProductoAsync(Nada));
        await v.Vacia(() => com.ObtenerProductosBajoStockPorProveedorAsync(Nada, Nada));
        await v.Vacia(() => com.ObtenerProductosBajoStockPorProveedorAsync(Nada, Nada, Nada));
        await v.Leer(() => com.ObtenerSiguienteFolioSugeridoAsync(Nada, Nada));
        await v.Leer(() => com.ExisteFolioAsync("COM-000001", Nada, Nada));
        await v.Vacia(() => com.ObtenerComprasPorProductoAsync(Nada, Nada, Nada));
        v.SinFallas();
    }

    /// <summary>
    /// Covers business and branches, users, roles, biometrics, audit, preferences, keyboard
    /// shortcuts, sync, attendance, payment methods, payment gateways and reports.
    /// </summary>
    [Fact]
    public async Task OrganizacionUsuariosRolesAuditoriaAjustesSincronizacionAsistenciaPagosYReportes()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var v = Vigia.Iniciar(p);
        var neg = p.Obtener<IRepositorioNegocio>();
        var usu = p.Obtener<IRepositorioUsuario>();
        var rol = p.Obtener<IRepositorioRol>();
        var bio = p.Obtener<IRepositorioBiometria>();
        var aud = p.Obtener<IRepositorioAuditoria>();
        var pre = p.Obtener<IRepositorioPreferencias>();
        var ata = p.Obtener<IRepositorioAtajosTeclado>();
        var syn = p.Obtener<IRepositorioSync>();
        var asi = p.Obtener<IRepositorioAsistencia>();
        var fpa = p.Obtener<IRepositorioFormaPago>();
        var pas = p.Obtener<IRepositorioPasarelasPago>();
        var rep = p.Obtener<IRepositorioReportes>();

        // The parameterless overloads are run as well as the id-taking ones.
        await v.Leer(() => neg.ObtenerNegocioAsync());
        await v.Leer(() => neg.ObtenerNegocioAsync(Nada));
        await v.Vacia(() => neg.ListarNegociosAsync());
        await v.Vacia(() => neg.ListarSucursalesAsync());
        await v.Vacia(() => neg.ListarSucursalesAsync(Nada, true));
        await v.Leer(() => neg.ObtenerSucursalPrincipalAsync(Nada));
        await v.Leer(() => neg.ExisteNombreSucursalAsync("Matriz", Nada, Nada));
        await v.Leer(() => neg.ExistePrefijoSucursalAsync("S01", Nada, Nada));
        await v.Leer(() => neg.TieneMovimientosOperativosAsync(Nada));
        await v.Leer(() => neg.ObtenerConteoMovimientosLocalesAsync());
        await v.Leer(() => neg.ValidarBajaSucursalAsync(Nada));
        await v.Vacia(() => neg.ListarCajasPorSucursalAsync());
        await v.Vacia(() => neg.ListarCajasPorSucursalAsync(Nada, true));
        await v.Leer(() => neg.ObtenerCajaPorIdAsync(Nada));
        await v.Leer(() => neg.CajaTieneTurnoAbiertoAsync(Nada));

        await v.Leer(() => usu.ObtenerPorIdAsync(Nada));
        await v.Leer(() => usu.ObtenerPorUsernameAsync("nadie"));
        await v.Leer(() => usu.ObtenerPorUsernameAsync("nadie", Nada));
        await v.Vacia(() => usu.ListarUsuariosActivosAsync());
        await v.Vacia(() => usu.ListarUsuariosActivosAsync(Nada));
        await v.Vacia(() => usu.ListarTodosLosUsuariosAsync(Nada, true));
        await v.Leer(() => usu.ExisteAlgunUsuarioAsync());
        await v.Leer(() => usu.ExisteAlgunUsuarioAsync(Nada));
        await v.Vacia(() => usu.ObtenerSucursalesIdsPorUsuarioAsync(Nada));
        await v.Leer(() => usu.UsuarioTieneTurnoAbiertoAsync(Nada));

        // The parameterless ListarRolesAsync is only read. The business-scoped overload below must
        // come back empty.
        await v.Leer(() => rol.ListarRolesAsync());
        await v.Vacia(() => rol.ListarRolesAsync(Nada));
        await v.Leer(() => rol.ObtenerRolPorIdAsync(Nada));
        await v.Leer(() => rol.ObtenerRolPorClaveAsync("admin"));
        await v.Leer(() => rol.ObtenerRolPorClaveAsync("admin", Nada));
        await v.Leer(() => rol.ListarPermisosDelSistemaAsync());
        await v.Vacia(() => rol.ObtenerClavesPermisosPorRolAsync(Nada));
        await v.Leer(() => rol.ObtenerClavesPermisosPorRolClaveAsync("admin", Nada));

        await v.Vacia(() => bio.ObtenerTodasLasPlantillasActivasAsync(Nada));
        await v.Vacia(() => bio.ObtenerPlantillasPorUsuarioAsync(Nada));

        // An empty filter and a fully populated one are both sent through the security-event
        // query.
        await v.Vacia(() => aud.ObtenerEventosSeguridadAsync(new DtoFiltroAuditoriaSeguridad()));
        await v.Vacia(() => aud.ObtenerEventosSeguridadAsync(new DtoFiltroAuditoriaSeguridad
        {
            FechaInicioUtc = Desde, FechaFinUtc = Hasta, UsuarioId = Nada, Accion = "login", TextoBusqueda = "caja"
        }));

        await v.Leer(() => pre.ObtenerPreferenciaAsync(Nada, "pos.tema"));
        await v.Vacia(() => pre.ObtenerTodasPorModuloAsync(Nada, "pos."));

        await v.Vacia(() => ata.ListarPorContextoAsync(Nada, "venta"));
        await v.Leer(() => ata.ObtenerPorClaveAsync(Nada, "cobrar", "venta"));
        await v.Leer(() => ata.TeclaOcupadaAsync(Nada, "F12", "venta"));
        await v.Leer(() => ata.TeclaOcupadaAsync(Nada, "F12", "venta", "cobrar"));

        await v.Vacia(() => syn.ObtenerEventosPendientesAsync());
        // Passes a limit of 10 and a channel text to the pending-events query.
        await v.Vacia(() => syn.ObtenerEventosPendientesAsync(10, "lan"));
        await v.Leer(() => syn.ContarEventosPendientesAsync());
        await v.Leer(() => syn.ContarEventosFallidosAsync());
        await v.Leer(() => syn.ContarEventosFallidosAsync("nube"));

        await v.Leer(() => asi.ObtenerDispositivoPrincipalAsync());
        await v.Leer(() => asi.ObtenerMarcajesFiltradosAsync(Desde, Hasta));
        await v.Leer(() => asi.ObtenerMarcajesFiltradosAsync(Desde, Hasta, Nada));
        await v.Leer(() => asi.ObtenerVinculosEmpleadosAsync());

        await v.Vacia(() => fpa.ListarFormasPagoAsync(Nada));
        await v.Vacia(() => fpa.ListarFormasPagoAsync(Nada, true));
        await v.Leer(() => fpa.ObtenerPorIdAsync(Nada));
        await v.Leer(() => fpa.ObtenerPorClaveAsync(Nada, "efectivo"));
        await v.Leer(() => fpa.ExisteClaveAsync("efectivo", Nada, Nada));

        await v.Vacia(() => pas.ListarPorNegocioAsync(Nada));
        await v.Leer(() => pas.ObtenerPorIdAsync(Nada));
        await v.Leer(() => pas.ObtenerPorProveedorAsync(Nada, Nada, "mercadopago"));

        await v.Leer(() => rep.ObtenerKpisAsync(Nada, Desde, Hasta));
        await v.Leer(() => rep.ObtenerKpisAsync(Nada, Desde, Hasta, Nada));
        // Report calls pass the same Desde/Hasta window together with id filters and limits, so
        // each report query runs with its optional arguments supplied.
        await v.Vacia(() => rep.ObtenerTopProductosAsync(Nada, Desde, Hasta, 10, Nada, Nada, Nada));
        await v.Vacia(() => rep.ObtenerVentasPorFormaPagoAsync(Nada, Desde, Hasta, Nada));
        await v.Vacia(() => rep.ObtenerVentasPorCategoriaAsync(Nada, Desde, Hasta, Nada, Nada));
        await v.Leer(() => rep.ObtenerVentasPorHoraAsync(Nada, Desde, Hasta, Nada));
        await v.Vacia(() => rep.ObtenerVentasPorListaPrecioAsync(Nada, Desde, Hasta, Nada));
        await v.Vacia(() => rep.ObtenerVentasPorTipoPrecioAsync(Nada, Desde, Hasta, Nada));
        await v.Vacia(() => rep.ObtenerProductosVendidosDetalleAsync(Nada, Desde, Hasta, Nada, Nada, Nada, 50));
        await v.Vacia(() => rep.ObtenerVentasPorCajeroAsync(Nada, Desde, Hasta, Nada));
        v.SinFallas();
    }

    /// <summary>
    /// Returns the applied schema versions in version order, so two reads can be compared row by
    /// row.
    /// </summary>
    private static async Task<List<(string Version, string Descripcion, DateTime AplicadoEn)>> VersionesAsync(IConexionBD conexion)
    {
        await using var c = await conexion.AbrirConexionAsync();
        // The tuple is filled by column position: version, descripcion, aplicado_en.
        return (await c.QueryAsync<(string, string, DateTime)>(
            "SELECT version, descripcion, aplicado_en FROM config_versiones_bd ORDER BY version;")).ToList();
    }

    /// <summary>
    /// Records, for the test flow that started it, each call that throws, each SQL exception thrown
    /// (even one the repository catches), and each warning or error logged through ILogger or the
    /// static Serilog Log, with the call that was running.
    /// </summary>
    private sealed class Vigia : ILoggerProvider, ILogger, ILogEventSink
    {
        /// <summary>
        /// Holds the Vigia for the current async flow. It reaches repository code awaited from a
        /// test, and it is the link the static Serilog sink and the FirstChanceException handler
        /// use to find the instance that should record.
        /// </summary>
        private static readonly AsyncLocal<Vigia?> Actual = new();
        /// <summary>
        /// Recorded failures, each prefixed with the call text. Duplicates are dropped in Anotar.
        /// </summary>
        private readonly List<string> _fallas = new();
        /// <summary>
        /// Label used for failures recorded before the first Leer call sets a real call text.
        /// </summary>
        private string _llamada = "(arranque)";
        /// <summary>
        /// Every message this instance receives through ILogger, at any level. The migration test
        /// searches it for text.
        /// </summary>
        public List<string> Registros { get; } = new();

        /// <summary>
        /// Runs once per process on first use of Vigia. It installs a global Serilog logger whose
        /// sink is a separate Vigia, which only forwards to Actual.Value.
        /// </summary>
        static Vigia()
        {
            // MinimumLevel.Warning keeps Serilog information and debug events from reaching the
            // sink, so only warnings and above become failures.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Warning().WriteTo.Sink(new Vigia()).CreateLogger();
            // First-chance exceptions are raised before any catch block runs, so an FbException
            // the repository catches and swallows is still recorded.
            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // Only FbException counts. An exception thrown on a flow with no current Vigia is
                // ignored.
                if (e.Exception is FbException fb) Actual.Value?.Anotar("FbException: " + fb.Message);
            };
        }

        /// <summary>
        /// Must be called after the program has started and before the calls to watch.
        /// </summary>
        public static Vigia Iniciar(ProgramaPrueba p)
        {
            var v = new Vigia();
            // Iniciar is synchronous, so this value stays visible to the calling test and to
            // everything it awaits afterwards.
            Actual.Value = v;
            // Registers this instance with the program's logger factory, so loggers created
            // through that factory also pass messages to this instance.
            p.Obtener<ILoggerFactory>().AddProvider(v);
            return v;
        }

        /// <summary>
        /// CallerArgumentExpression fills texto with the lambda's source text, so each failure
        /// names the exact repository call.
        /// </summary>
        public async Task<T> Leer<T>(Func<Task<T>> llamada, [CallerArgumentExpression(nameof(llamada))] string texto = "")
        {
            // Set before the call, so failures recorded while it runs, whether logged or
            // first-chance, carry this label.
            _llamada = texto;
            // An exception is recorded and default is returned instead of rethrowing, so one
            // failing call does not hide the remaining ones in the test.
            try { return await llamada(); }
            catch (Exception ex) { Anotar($"{ex.GetType().Name}: {ex.Message}"); return default!; }
        }

        /// <summary>
        /// Restricted to IEnumerable, so any sequence result can be checked for rows.
        /// </summary>
        public async Task Vacia<T>(Func<Task<T>> llamada, [CallerArgumentExpression(nameof(llamada))] string texto = "") where T : IEnumerable
        {
            var filas = await Leer(llamada, texto);
            // Cast<object> lets the non-generic IEnumerable use LINQ's Any. A null result, as
            // after a thrown exception, is not counted a second time.
            if (filas != null && filas.Cast<object>().Any()) Anotar("devolvió filas en una base vacía");
        }

        /// <summary>
        /// Joins every failure into the assertion message, so one run lists all broken queries at
        /// once.
        /// </summary>
        public void SinFallas() => Assert.True(_fallas.Count == 0, string.Join(Environment.NewLine, _fallas));

        /// <summary>
        /// Can be reached from Leer and from logging and exception callbacks. The lock guards the
        /// list, and the Contains check keeps a message repeated by several paths from appearing
        /// twice.
        /// </summary>
        private void Anotar(string texto)
        {
            var falla = $"{_llamada} → {texto}";
            lock (_fallas) if (!_fallas.Contains(falla)) _fallas.Add(falla);
        }

        /// <summary>
        /// Runs on the static sink instance, so it forwards to the flow's current Vigia rather than
        /// recording on itself.
        /// </summary>
        void ILogEventSink.Emit(LogEvent e) => Actual.Value?.Anotar($"Serilog {e.Level}: {e.RenderMessage()} {e.Exception?.Message}");

        /// <summary>
        /// The same instance serves every category, so all loggers created by the factory report
        /// here.
        /// </summary>
        ILogger ILoggerProvider.CreateLogger(string categoria) => this;
        void IDisposable.Dispose() { }
        IDisposable? ILogger.BeginScope<TState>(TState state) => null;
        /// <summary>
        /// Always true, so filtering is left to the level check in Log.
        /// </summary>
        bool ILogger.IsEnabled(LogLevel nivel) => true;

        void ILogger.Log<TState>(LogLevel nivel, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> formato)
        {
            // A factory can keep this provider after another Vigia has become current. The check
            // drops messages logged while another instance, or no instance, is current in the
            // flow.
            if (Actual.Value != this) return;
            // Formatted with the logger's own formatter, so the text matches what the application
            // logs.
            lock (Registros) Registros.Add(formato(state, ex));
            // Only warnings and above become failures. Lower levels only go to Registros.
            if (nivel >= LogLevel.Warning) Anotar($"{nivel}: {formato(state, ex)} {ex?.Message}");
        }
    }
}
