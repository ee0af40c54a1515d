/*
 * Stores, lists, looks up and deletes payment-gateway configurations through an injected
 * repository, and wraps every outcome in a ResultadoOperacion rather than letting exceptions
 * escape. On save, the credential fields from the DTO are serialized into one JSON object, passed
 * through ProtectorCredenciales.Proteger and kept in CredencialesJson.
 * ObtenerCredencialDesencriptadaAsync reverses that with Desproteger and reads back the same
 * AppTextos keys, so both sides must use identical key constants. Lookups and deletes by provider
 * turn the enum into an AppTextos string before querying the repository.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Seguridad;
using GalneRen.Recursos;
using System.Text.Json;

namespace GalneRen.Nucleo.Servicios;

public class ServicioConfiguracionPasarelas : IServicioConfiguracionPasarelas
{
    /// <summary>
    /// The only dependency; all persistence goes through it, and this class keeps no other state.
    /// </summary>
    private readonly IRepositorioPasarelasPago _repositorio;

    public ServicioConfiguracionPasarelas(IRepositorioPasarelasPago repositorio)
    {
        _repositorio = repositorio;
    }

    public async Task<ResultadoOperacion<IEnumerable<PasarelaPagoConfiguracion>>> ListarConfiguracionesAsync(string negocioId)
    {
        try
        {
            // Any repository exception is caught below and its message is appended to the failure
            // text.
            var lista = await _repositorio.ListarPorNegocioAsync(negocioId);
            return ResultadoOperacion<IEnumerable<PasarelaPagoConfiguracion>>.Exito(lista, AppTextos.Pasarelas_ObtenidaOK);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<PasarelaPagoConfiguracion>>.Falla(AppTextos.Pasarelas_ErrorListar + ex.Message, AppTextos.Pasarelas_CodErrorEliminar);
        }
    }

    public async Task<ResultadoOperacion<PasarelaPagoConfiguracion>> ObtenerConfiguracionActivaAsync(string negocioId, string? sucursalId, ProveedorTerminalPago proveedor)
    {
        try
        {
            // Only three enum members are matched explicitly; any other value, including an
            // undefined cast, falls through to the last text constant.
            string proveedorStr = proveedor switch
            {
                ProveedorTerminalPago.MercadoPago => AppTextos.Pasarelas_MercadoPago,
                ProveedorTerminalPago.Clip => AppTextos.Pasarelas_Clip,
                ProveedorTerminalPago.Getnet => AppTextos.Pasarelas_Getnet,
                _ => AppTextos.Pasarelas_Zettle
            };
            var config = await _repositorio.ObtenerPorProveedorAsync(negocioId, sucursalId, proveedorStr);
            // A stored but inactive configuration gets the same failure and code as a missing one,
            // so callers cannot tell the two apart.
            if (config is null || !config.Activo)
                return ResultadoOperacion<PasarelaPagoConfiguracion>.Falla(AppTextos.Pasarelas_NoConfigurada, AppTextos.Pasarelas_CodErrorNoConfigurada);

            return ResultadoOperacion<PasarelaPagoConfiguracion>.Exito(config, AppTextos.Pasarelas_ObtenidaOK);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<PasarelaPagoConfiguracion>.Falla(AppTextos.Pasarelas_ErrorObtener + ex.Message, AppTextos.Pasarelas_CodErrorEliminar);
        }
    }

    public async Task<ResultadoOperacion<bool>> GuardarConfiguracionAsync(DtoConfiguracionPasarela dto)
    {
        // Both validations run outside the try, so they return failures with the credentials error
        // code instead of reaching the repository.
        if (string.IsNullOrWhiteSpace(dto.NegocioId))
            return ResultadoOperacion<bool>.Falla(AppTextos.Pasarelas_NegocioRequerido, AppTextos.Pasarelas_CodErrorCredenciales);

        // At least one of the two credentials must be non-blank; a DTO with only ApiSecret or
        // MerchantId set is rejected.
        if (string.IsNullOrWhiteSpace(dto.AccessToken) && string.IsNullOrWhiteSpace(dto.ApiKey))
            return ResultadoOperacion<bool>.Falla(AppTextos.Pasarelas_CredencialesRequeridas, AppTextos.Pasarelas_CodErrorCredenciales);

        try
        {
            // All five values are written even when null, so the stored JSON always carries every
            // key; TiempoEsperaSegundos is serialized as its own value type, not as a string.
            var credencialesJson = ProtectorCredenciales.Proteger(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                [AppTextos.Pasarelas_JsonAccessToken] = dto.AccessToken,
                [AppTextos.Pasarelas_JsonApiKey] = dto.ApiKey,
                [AppTextos.Pasarelas_JsonApiSecret] = dto.ApiSecret,
                [AppTextos.Pasarelas_JsonMerchantId] = dto.MerchantId,
                [AppTextos.Pasarelas_JsonTiempoEspera] = dto.TiempoEsperaSegundos
            }));

            var configuracion = new PasarelaPagoConfiguracion
            {
                PasarelaId = string.IsNullOrWhiteSpace(dto.PasarelaId) ? Guid.NewGuid().ToString(AppTextos.Pasarelas_FormatoGuid) : dto.PasarelaId,
                NegocioId = dto.NegocioId,
                SucursalId = string.IsNullOrWhiteSpace(dto.SucursalId) ? null : dto.SucursalId,
                Proveedor = dto.Proveedor,
                NombreCuenta = string.IsNullOrWhiteSpace(dto.NombreCuenta)
                    ? (dto.Proveedor == ProveedorTerminalPago.MercadoPago ? AppTextos.Pasarelas_TarjetaFisica : dto.Proveedor.ToString())
                    : dto.NombreCuenta,
                Activo = dto.Activo,
                ModoPruebas = dto.ModoPruebas,
                CredencialesJson = credencialesJson
            };

            await _repositorio.GuardarAsync(configuracion);
            return ResultadoOperacion<bool>.Exito(true, AppTextos.Pasarelas_GuardadaOK);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(AppTextos.Pasarelas_ErrorGuardar + ex.Message, AppTextos.Pasarelas_CodErrorEliminar);
        }
    }

    public async Task<ResultadoOperacion<bool>> EliminarConfiguracionAsync(string pasarelaId)
    {
        try
        {
            var eliminado = await _repositorio.EliminarAsync(pasarelaId);
            // A false return from the repository is reported as not found, not as an error.
            return eliminado
                ? ResultadoOperacion<bool>.Exito(true, AppTextos.Pasarelas_EliminadaOK)
                : ResultadoOperacion<bool>.Falla(AppTextos.Pasarelas_NoEncontrada, AppTextos.Pasarelas_CodErrorNoEncontrada);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(AppTextos.Pasarelas_ErrorEliminar + ex.Message, AppTextos.Pasarelas_CodErrorEliminar);
        }
    }

    public async Task<ResultadoOperacion<bool>> EliminarConfiguracionPorProveedorAsync(string negocioId, string? sucursalId, ProveedorTerminalPago proveedor)
    {
        try
        {
            // Same mapping as in ObtenerConfiguracionActivaAsync; the two switches must stay in
            // step or deletes and lookups will target different rows.
            string proveedorStr = proveedor switch
            {
                ProveedorTerminalPago.MercadoPago => AppTextos.Pasarelas_MercadoPago,
                ProveedorTerminalPago.Clip => AppTextos.Pasarelas_Clip,
                ProveedorTerminalPago.Getnet => AppTextos.Pasarelas_Getnet,
                _ => AppTextos.Pasarelas_Zettle
            };
            await _repositorio.EliminarPorProveedorAsync(negocioId, sucursalId, proveedorStr);
            // Success is reported once the repository call finishes without throwing.
            return ResultadoOperacion<bool>.Exito(true, AppTextos.Pasarelas_EliminadaPorProveedorOK);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(AppTextos.Pasarelas_ErrorEliminarPorProveedor + ex.Message, AppTextos.Pasarelas_CodErrorEliminar);
        }
    }

    public async Task<ResultadoOperacion<string>> ObtenerCredencialDesencriptadaAsync(string pasarelaId)
    {
        try
        {
            var config = await _repositorio.ObtenerPorIdAsync(pasarelaId);
            if (config is null)
                return ResultadoOperacion<string>.Falla(AppTextos.Pasarelas_NoEncontradaPorId, AppTextos.Pasarelas_CodErrorNoConfigurada);

            // A blank result after unprotecting is reported with its own code, before any JSON
            // parsing.
            var json = ProtectorCredenciales.Desproteger(config.CredencialesJson);
            if (string.IsNullOrWhiteSpace(json))
                return ResultadoOperacion<string>.Falla(AppTextos.Pasarelas_CredencialesVacias, AppTextos.Pasarelas_CodErrorCredencialesVacias);

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // The access token has priority: with AccessToken "a" and ApiKey "b" stored, "a" is
            // returned. A JSON null gives a null GetString, fails the blank check and falls
            // through to ApiKey. A non-string value makes GetString throw, which ends in the catch
            // below.
            if (root.TryGetProperty(AppTextos.Pasarelas_JsonAccessToken, out var accessToken) && !string.IsNullOrWhiteSpace(accessToken.GetString()))
                return ResultadoOperacion<string>.Exito(accessToken.GetString()!, AppTextos.Pasarelas_ObtenidaOK);

            if (root.TryGetProperty(AppTextos.Pasarelas_JsonApiKey, out var apiKey) && !string.IsNullOrWhiteSpace(apiKey.GetString()))
                return ResultadoOperacion<string>.Exito(apiKey.GetString()!, AppTextos.Pasarelas_ObtenidaOK);

            // Reached when both keys are missing or blank, for example a record saved with only
            // ApiSecret.
            return ResultadoOperacion<string>.Falla(AppTextos.Pasarelas_SinLlavesCredencial, AppTextos.Pasarelas_CodErrorCredenciales);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla(AppTextos.Pasarelas_ErrorObtenerCredencial + ex.Message, AppTextos.Pasarelas_CodErrorEliminar);
        }
    }
}
