using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios.ServiciosElectronicos;

public class AdaptadorSimuladorServicios : IProveedorServiciosElectronicos
{
    public string ProveedorClave => global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Simulador");

    private static decimal SaldoSimulado = 5000.00m;
    private static readonly object _lock = new();

    public static void ReiniciarSaldo(decimal saldo = 5000.00m)
    {
        lock (_lock) { SaldoSimulado = saldo; }
    }

    public Task<ResultadoOperacion<decimal>> ConsultarSaldoAsync(ConfiguracionServiciosElectronicos config)
    {
        lock (_lock)
        {
            return Task.FromResult(ResultadoOperacion<decimal>.Exito(SaldoSimulado, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.SaldoSimulado")));
        }
    }

    public Task<ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>> ObtenerCatalogoRemotoAsync(ConfiguracionServiciosElectronicos config)
    {
        var catalogo = new List<ServicioCatalogoProducto>
        {
            // Recargas Telcel
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Saldo20"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Saldo20"), MontoCentavos = 2000, CostoProveedorCentavos = 1900, Activo = true, Orden = 1 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Saldo50"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Saldo50"), MontoCentavos = 5000, CostoProveedorCentavos = 4750, Activo = true, Orden = 2 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Saldo100"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Saldo100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 3 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Saldo200"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Saldo200"), MontoCentavos = 20000, CostoProveedorCentavos = 19000, Activo = true, Orden = 4 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.PaqueteDatos, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Datos100"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Datos100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 5 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.PaqueteDatos, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Datos150"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Datos150"), MontoCentavos = 15000, CostoProveedorCentavos = 14250, Activo = true, Orden = 6 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.PaqueteDatos, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Datos200"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Datos200"), MontoCentavos = 20000, CostoProveedorCentavos = 19000, Activo = true, Orden = 7 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.Internet, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Net50"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Net50"), MontoCentavos = 5000, CostoProveedorCentavos = 4750, Activo = true, Orden = 8 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.Internet, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Telcel"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Net100"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Net100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 9 },
            // Recargas Movistar
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = "Movistar", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Saldo60"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Saldo50"), MontoCentavos = 5000, CostoProveedorCentavos = 4750, Activo = true, Orden = 10 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = "Movistar", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.Saldo120"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Saldo100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 11 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.Internet, Operador = "Movistar", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.ProflShr90"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Datos90"), MontoCentavos = 5000, CostoProveedorCentavos = 4750, Activo = true, Orden = 12 },
            // Recargas AT&T
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = "AT&T", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.ATT50"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Tiempo50"), MontoCentavos = 5000, CostoProveedorCentavos = 4750, Activo = true, Orden = 15 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = "AT&T", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.ATT100"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Tiempo100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 16 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.Internet, Operador = "AT&T", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.ATTNet100"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.ATT100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 17 },
            // Recargas Unefon
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = "Unefon", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.Unefon50"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Tiempo50"), MontoCentavos = 5000, CostoProveedorCentavos = 4750, Activo = true, Orden = 20 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.SaldoRegular, Operador = "Unefon", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.Unefon100"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Tiempo100"), MontoCentavos = 10000, CostoProveedorCentavos = 9500, Activo = true, Orden = 21 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.RecargaMovil, ModalidadRecarga = ModalidadRecargaMovil.Internet, Operador = "Unefon", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SKU.UnfonNet110"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Net100"), MontoCentavos = 11000, CostoProveedorCentavos = 10450, Activo = true, Orden = 22 },
            // Pagos de Servicios
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.PagoServicio, Operador = "CFE", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.CFE"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.CFE"), MontoCentavos = 0, CostoProveedorCentavos = 400, Activo = true, Orden = 30 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.PagoServicio, Operador = "Agua", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.Agua"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Agua"), MontoCentavos = 0, CostoProveedorCentavos = 400, Activo = true, Orden = 31 },
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.PagoServicio, Operador = "Telmex", SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.Telmex"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.Telmex"), MontoCentavos = 0, CostoProveedorCentavos = 400, Activo = true, Orden = 32 },
            // Pines Digitales
            new() { NegocioId = config.NegocioId, TipoServicio = TipoServicioElectronico.PinDigital, Operador = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.SK.Steam"), SkuProveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Sk.PinSteam"), NombreMostrar = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Nombre.PinSteams"), MontoCentavos = 15000, CostoProveedorCentavos = 14250, Activo = true, Orden = 40 }
        };

        return Task.FromResult(ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Exito(catalogo, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.CatalogoGenerado")));
    }

    public async Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> RealizarTransaccionAsync(ConfiguracionServiciosElectronicos config, ServicioTransaccion transaccion)
    {
        await Task.Delay(400);

        // Referencia con prefijo de voucher predictivo -> Rechazar
        if (transaccion.ReferenciaDestino.StartsWith(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Prefijo.VoucherPredictivo"), StringComparison.Ordinal))
        {
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(new DtoResultadoTransaccionServicio
            {
                Exito = false,
                TransaccionId = transaccion.TransaccionId,
                FolioInterno = transaccion.FolioInterno,
                CodigoRespuesta = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Codigo.FalloProveedor"),
                Mensaje = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.RechazadaProveedor")
            }, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.AppCodigo.Exito"));
        }

        lock (_lock)
        {
            if (transaccion.MontoPesos > SaldoSimulado)
            {
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(new DtoResultadoTransaccionServicio
                {
                    Exito = false,
                    TransaccionId = transaccion.TransaccionId,
                    FolioInterno = transaccion.FolioInterno,
                    CodigoRespuesta = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Codigo.SaldoInsuficiente"),
                    Mensaje = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.SaldoInsuficiente")
                }, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.AppCodigo.Exito"));
            }

            SaldoSimulado -= transaccion.MontoPesos;

            var rnd = new Random();
            var shr = $"{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Prefijo.Autorizacion"))}{rnd.Next(100000, 999999)}";
            var folioProv = $"{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Prefijo.FolioProveedor"))}{DateTime.UtcNow:yyyyMMddHHmmss}{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Separador.Folio"))}{rnd.Next(100, 999)}";

            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(new DtoResultadoTransaccionServicio
            {
                Exito = true,
                TransaccionId = transaccion.TransaccionId,
                FolioInterno = transaccion.FolioInterno,
                FolioProveedor = folioProv,
                AutorizacionProveedor = shr,
                SaldoPosteriorPesos = SaldoSimulado,
                CodigoRespuesta = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Codigo.ExitoSimulado"),
                Mensaje = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.TransaccionExitosa")
            }, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.AppCodigo.Exito"));
        }
    }

    public Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> ConsultarEstatusAsync(ConfiguracionServiciosElectronicos config, ServicioTransaccion transaccion)
    {
        return Task.FromResult(ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(new DtoResultadoTransaccionServicio
        {
            Exito = transaccion.Estado == EstadoTransaccionServicio.Exitosa,
            TransaccionId = transaccion.TransaccionId,
            FolioInterno = transaccion.FolioInterno,
            FolioProveedor = transaccion.FolioProveedor,
            AutorizacionProveedor = transaccion.AutorizacionProveedor,
            SaldoPosteriorPesos = SaldoSimulado,
            CodigoRespuesta = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Codigo.ExitoSimulado"),
            Mensaje = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.Estatus")
        }, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.AppCodigo.Exito")));
    }

    public Task<ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>> ObtenerCuentasBancariasAsync(ConfiguracionServiciosElectronicos config)
    {
        var cuentas = new List<DtoCuentaBancariaProveedor>
        {
            new()
            {
                Proveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Simulador"),
                Banco = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Banco.Bancomer"),
                Beneficiario = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Beneficiario.Representaciones"),
                NumeroCuentaOClabe = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Cuenta.CLABEBancomer"),
                EsClabeSpeiDirecta = true,
                Instrucciones = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Instrucciones.Bancomer")
            },
            new()
            {
                Proveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Simulador"),
                Banco = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Banco.Bancoppel"),
                Beneficiario = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Beneficiario.Representaciones"),
                NumeroCuentaOClabe = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.NumeroCuenta.Bancoppel"),
                ConvenioCie = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Convenio.BancoppelCie"),
                ReferenciaRequerida = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Referencia.RelacionadaCie"),
                EsClabeSpeiDirecta = false,
                Instrucciones = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Instrucciones.CieBancoppel")
            },
            new()
            {
                Proveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Simulador"),
                Banco = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Banco.Oxxo"),
                Beneficiario = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Beneficiario.Representaciones"),
                NumeroCuentaOClabe = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Cuenta.MonederoOxxo"),
                ReferenciaRequerida = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Referencia.RelacionadaCie"),
                EsClabeSpeiDirecta = false,
                Instrucciones = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Instrucciones.DepositoOxxo")
            },
            new()
            {
                Proveedor = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.Proveedor.Simulador"),
                Banco = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Banco.Spin"),
                Beneficiario = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Beneficiario.Representaciones"),
                NumeroCuentaOClabe = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Cuenta.CuentaSpin"),
                ReferenciaRequerida = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Referencia.RelacionadaCie"),
                EsClabeSpeiDirecta = false,
                Instrucciones = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Instrucciones.DepositoSpin")
            }
        };

        return Task.FromResult(ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>.Exito(cuentas, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Enum.AppCodigo.Exito")));
    }

    public Task<ResultadoOperacion<DtoResultadoLiberacionSaldo>> ReportarDepositoAsync(ConfiguracionServiciosElectronicos config, DtoSolicitudLiberacionSaldo solicitud)
    {
        lock (_lock)
        {
            SaldoSimulado += solicitud.MontoPesos;
        }

        var dep = new DtoResultadoLiberacionSaldo
        {
            Exito = true,
            DepositoId = Guid.NewGuid().ToString($"D")
        };
        dep.FolioInterno = $"{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Prefijo.FolioDeposito"))}{DateTime.UtcNow:yyyyMMddHHmmss}";
        dep.FolioProveedor = $"{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Prefijo.FolioProveedor"))}{Random.Shared.Next(100000, 999999)}";
        dep.Estatus = global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Estatus.Liberada");
        dep.Mensaje = $"{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.DepositoBase"))}{solicitud.MontoPesos:C2}{(global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.SaldoActualizado"))}";
        dep.SaldoPosteriorPesos = SaldoSimulado;

        return Task.FromResult(ResultadoOperacion<DtoResultadoLiberacionSaldo>.Exito(dep, global::GalneRen.Nucleo.I18n.Localizacion.Texto("Servicios.Simulador.Mensaje.DepositoRegistradoSimulador")));
    }
}
