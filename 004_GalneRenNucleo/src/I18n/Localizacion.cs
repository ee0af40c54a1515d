/*
 * Maps dotted keys to the fixed texts, codes, account-like digit strings, prefixes and SKUs that
 * the electronic-services simulator reports, through one static dictionary and one lookup method.
 * The dictionary is filled once, when the class is first used, and nothing writes to it afterward,
 * so concurrent calls to Texto only read it. Texto returns the stored value on a hit and the key
 * itself on a miss, so a non-null key never yields null. Every value is plain text: codes,
 * prefixes and account digits come back exactly as written, with no formatting applied.
 */
using System.Collections.Generic;

namespace GalneRen.Nucleo.I18n;

/// <summary>
/// Textos legibles por clave que usa el simulador de servicios electrónicos. Una clave que no está
/// en la tabla se devuelve tal cual.
/// </summary>
public static class Localizacion
{
    /// <summary>
    /// Built with index initializers, so a key written twice keeps its last value instead of
    /// throwing as Add would. Lookups use the default string comparer, which is ordinal and
    /// case-sensitive: "Enum.Proveedor.simulador" would not match "Enum.Proveedor.Simulador" and
    /// would come back unchanged. Some values carry their own spaces. "Depósito simulado por " ends
    /// with one and " aplicado. Saldo actualizado." starts with one, so they join around text
    /// placed between them, and trimming them would run words together.
    /// </summary>
    private static readonly Dictionary<string, string> Textos = new()
    {
        ["Enum.AppCodigo.Exito"] = "Operación exitosa.",
        ["Enum.Proveedor.Simulador"] = "simulador",
        ["Enum.Proveedor.Telcel"] = "Telcel",

        ["Servicios.Simulador.Banco.Bancomer"] = "BBVA Bancomer",
        ["Servicios.Simulador.Banco.Bancoppel"] = "BanCoppel",
        ["Servicios.Simulador.Banco.Oxxo"] = "OXXO",
        ["Servicios.Simulador.Banco.Spin"] = "Spin by OXXO",
        ["Servicios.Simulador.Beneficiario.Representaciones"] = "Representaciones Simuladas S.A. de C.V.",
        ["Servicios.Simulador.Codigo.ExitoSimulado"] = "EXITO_SIMULADO",
        ["Servicios.Simulador.Codigo.FalloProveedor"] = "FALLO_PROVEEDOR",
        ["Servicios.Simulador.Codigo.SaldoInsuficiente"] = "SALDO_INSUFICIENTE",
        ["Servicios.Simulador.Convenio.BancoppelCie"] = "0000001",
        ["Servicios.Simulador.Cuenta.CLABEBancomer"] = "012180000000000002",
        ["Servicios.Simulador.Cuenta.CuentaSpin"] = "4217 0000 0000 0000",
        ["Servicios.Simulador.Cuenta.MonederoOxxo"] = "5579 0000 0000 0000",
        ["Servicios.Simulador.NumeroCuenta.Bancoppel"] = "10000000001",
        ["Servicios.Simulador.Estatus.Liberada"] = "Liberada",
        ["Servicios.Simulador.Instrucciones.Bancomer"] = "Transfiera por SPEI a la CLABE indicada (simulador).",
        ["Servicios.Simulador.Instrucciones.CieBancoppel"] = "Deposite en ventanilla BanCoppel con el convenio CIE y la referencia indicados (simulador).",
        ["Servicios.Simulador.Instrucciones.DepositoOxxo"] = "Deposite en cualquier tienda OXXO al número de monedero indicado con la referencia (simulador).",
        ["Servicios.Simulador.Instrucciones.DepositoSpin"] = "Transfiera desde Spin by OXXO a la cuenta indicada con la referencia (simulador).",
        ["Servicios.Simulador.Mensaje.CatalogoGenerado"] = "Catálogo simulado generado.",
        ["Servicios.Simulador.Mensaje.DepositoBase"] = "Depósito simulado por ",
        ["Servicios.Simulador.Mensaje.DepositoRegistradoSimulador"] = "Depósito registrado en el simulador.",
        ["Servicios.Simulador.Mensaje.Estatus"] = "Estatus consultado en el simulador.",
        ["Servicios.Simulador.Mensaje.RechazadaProveedor"] = "Transacción rechazada por el proveedor (simulador).",
        ["Servicios.Simulador.Mensaje.SaldoActualizado"] = " aplicado. Saldo actualizado.",
        ["Servicios.Simulador.Mensaje.SaldoInsuficiente"] = "Saldo insuficiente en el simulador.",
        ["Servicios.Simulador.Mensaje.SaldoSimulado"] = "Saldo del simulador.",
        ["Servicios.Simulador.Mensaje.TransaccionExitosa"] = "Transacción simulada realizada con éxito.",

        ["Servicios.Simulador.Nombre.Saldo20"] = "Saldo $20",
        ["Servicios.Simulador.Nombre.Saldo50"] = "Saldo $50",
        ["Servicios.Simulador.Nombre.Saldo100"] = "Saldo $100",
        ["Servicios.Simulador.Nombre.Saldo200"] = "Saldo $200",
        ["Servicios.Simulador.Nombre.Datos90"] = "Paquete de datos 90",
        ["Servicios.Simulador.Nombre.Datos100"] = "Paquete de datos $100",
        ["Servicios.Simulador.Nombre.Datos150"] = "Paquete de datos $150",
        ["Servicios.Simulador.Nombre.Datos200"] = "Paquete de datos $200",
        ["Servicios.Simulador.Nombre.Net50"] = "Internet $50",
        ["Servicios.Simulador.Nombre.Net100"] = "Internet $100",
        ["Servicios.Simulador.Nombre.ATT100"] = "AT&T Internet $100",
        ["Servicios.Simulador.Nombre.Tiempo50"] = "Tiempo aire $50",
        ["Servicios.Simulador.Nombre.Tiempo100"] = "Tiempo aire $100",
        ["Servicios.Simulador.Nombre.CFE"] = "Pago de luz CFE",
        ["Servicios.Simulador.Nombre.Agua"] = "Pago de agua",
        ["Servicios.Simulador.Nombre.Telmex"] = "Pago de Telmex",
        ["Servicios.Simulador.Nombre.PinSteams"] = "Tarjeta Steam $150",

        ["Servicios.Simulador.Prefijo.Autorizacion"] = "AUT",
        ["Servicios.Simulador.Prefijo.FolioDeposito"] = "DEP-SIM-",
        ["Servicios.Simulador.Prefijo.FolioProveedor"] = "SIM-",
        ["Servicios.Simulador.Prefijo.VoucherPredictivo"] = "0000",
        ["Servicios.Simulador.Separador.Folio"] = "-",
        ["Servicios.Simulador.Referencia.RelacionadaCie"] = "SIM0001",

        ["Servicios.Simulador.SKU.Saldo20"] = "TEL020",
        ["Servicios.Simulador.SKU.Saldo50"] = "TEL050",
        ["Servicios.Simulador.SKU.Saldo100"] = "TEL100",
        ["Servicios.Simulador.SKU.Saldo200"] = "TEL200",
        ["Servicios.Simulador.SKU.Datos100"] = "TELDAT100",
        ["Servicios.Simulador.SKU.Datos150"] = "TELDAT150",
        ["Servicios.Simulador.SKU.Datos200"] = "TELDAT200",
        ["Servicios.Simulador.SKU.Net50"] = "TELNET050",
        ["Servicios.Simulador.SKU.Net100"] = "TELNET100",
        ["Servicios.Simulador.SKU.Saldo60"] = "MOV060",
        ["Servicios.Simulador.SKU.Saldo120"] = "MOV120",
        ["Servicios.Simulador.SKU.ProflShr90"] = "MOVPS090",
        ["Servicios.Simulador.SKU.ATT50"] = "ATT050",
        ["Servicios.Simulador.SK.ATT100"] = "ATT100",
        ["Servicios.Simulador.SKU.ATTNet100"] = "ATTNET100",
        ["Servicios.Simulador.SK.Unefon50"] = "UNE050",
        ["Servicios.Simulador.SK.Unefon100"] = "UNE100",
        ["Servicios.Simulador.SKU.UnfonNet110"] = "UNENET110",
        ["Servicios.Simulador.SK.CFE"] = "CFE",
        ["Servicios.Simulador.SK.Agua"] = "AGUA",
        ["Servicios.Simulador.SK.Telmex"] = "TELMEX",
        ["Servicios.Simulador.SK.Steam"] = "Steam",
        ["Servicios.Simulador.Sk.PinSteam"] = "STEAM150",
    };

    /// <summary>
    /// TryGetValue does one hash lookup and sets texto only on a hit; the conditional then returns
    /// it or falls back to clave. For example, Texto("Servicios.Simulador.Prefijo.FolioProveedor")
    /// gives "SIM-", while Texto("Servicios.Simulador.Nada") gives "Servicios.Simulador.Nada". A
    /// caller can't tell a miss from a value that equals its key, and it sees no error on a miss. A
    /// null clave makes TryGetValue throw ArgumentNullException, so callers must pass a non-null
    /// key.
    /// </summary>
    public static string Texto(string clave) => Textos.TryGetValue(clave, out var texto) ? texto : clave;
}
