/*
 * Reads and writes customer records and their payments (abonos) for a business using Dapper,
 * opening one connection from IConexionBD per call. Money is stored as integer centavos. The list
 * and portfolio-summary queries divide by 100 in SQL to give pesos for the UI, while entity reads
 * keep raw centavos. Saves and payment registrations run in a transaction. When
 * ObtenerDestinoSyncActual yields a destination, they also enqueue a sync event through
 * HelperSyncPendientes on the same connection and transaction, so the row change and its event
 * commit together. The customer listing, lookup, summary and duplicate-check queries treat rows
 * with eliminado_en set as deleted.
 */
using Dapper;
using GalneRen.Datos.Helpers;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Holds no state beyond the injected services, so each method stands alone and the methods can
    /// be called in any order.
    /// </summary>
    public class RepositorioCliente : IRepositorioCliente
    {
        /// <summary>
        /// Supplies connections and the engine type (Motor) that RegistrarAbonoAsync uses to pick
        /// its INSERT text.
        /// </summary>
        private readonly IConexionBD _conexion;
        /// <summary>
        /// Optional; when absent, the instance is never treated as a LAN client and the sync
        /// destination depends only on the plan checks.
        /// </summary>
        private readonly IServicioEstadoConexion? _servicioEstado;
        /// <summary>
        /// Optional; when absent, no plan restriction applies and a non-LAN instance always syncs
        /// to "nube".
        /// </summary>
        private readonly IServicioPlanNube? _servicioPlan;

        /// <summary>
        /// Only the connection is required; both services default to null.
        /// </summary>
        public RepositorioCliente(IConexionBD conexion, IServicioEstadoConexion? servicioEstado = null, IServicioPlanNube? servicioPlan = null)
        {
            _conexion = conexion;
            _servicioEstado = servicioEstado;
            _servicioPlan = servicioPlan;
        }

        /// <summary>
        /// Determina el destino de sincronización para un módulo dado.
        /// Cliente LAN en Modo Híbrido → "servidor_lan"
        /// Cliente LAN en otro estado → null
        /// Plan Nube con acceso → "nube"
        /// </summary>
        private string? ObtenerDestinoSyncActual(string modulo = "clientes")
        {
            // Order matters: a LAN client that is online (EnLinea) syncs to the LAN server;
            // any other LAN client gets null and never falls through to the cloud checks below.
            if (_servicioEstado != null && _servicioEstado.EsClienteLan &&
                _servicioEstado.EstadoActual == Nucleo.Dominio.Enumeraciones.EstadoConexionServidor.EnLinea)
            {
                return "servidor_lan";
            }

            if (_servicioEstado != null && _servicioEstado.EsClienteLan)
            {
                return null;
            }

            // With no plan service both checks are skipped and "nube" is returned; with one, sync
            // needs cloud sync enabled and the module allowed, otherwise the result is null.
            if (_servicioPlan != null)
            {
                if (!_servicioPlan.EstaSincronizacionNubeHabilitada) return null;
                if (!_servicioPlan.EsModuloPermitido(modulo)) return null;
            }
            return "nube";
        }

        /// <summary>
        /// Lista clientes filtrados, con conversión explícita de centavos a pesos para DTO de UI.
        /// </summary>
        public async Task<IEnumerable<DtoClienteResumen>> ListarClientesAsync(string negocioId, string? filtro = null, bool soloConSaldo = false)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // limite_credito and saldo_actual hold centavos; casting to double and dividing by
            // 100.0 yields pesos, e.g. 150000 becomes 1500.0.
            var sql = @"
            SELECT 
                cliente_id                                             AS ClienteId,
                nombre                                                 AS Nombre,
                telefono                                               AS Telefono,
                email                                                  AS Email,
                rfc                                                    AS Rfc,
                direccion                                              AS Direccion,
                razon_social                                           AS RazonSocial,
                codigo_postal                                          AS CodigoPostal,
                regimen_fiscal                                         AS RegimenFiscal,
                uso_cfdi                                               AS UsoCfdi,
                CAST(limite_credito AS DOUBLE PRECISION) / 100.0       AS LimiteCredito,
                dias_credito                                           AS DiasCredito,
                CAST(saldo_actual AS DOUBLE PRECISION) / 100.0         AS SaldoActual,
                lista_precio_id                                        AS ListaPrecioId,
                activo                                                 AS Activo
            FROM clientes_clientes
            WHERE negocio_id = @negocioId AND eliminado_en IS NULL";

            var parametros = new DynamicParameters();
            parametros.Add("negocioId", negocioId);

            // A null, empty or whitespace filter adds no condition; otherwise the trimmed text is
            // wrapped in % to match anywhere in name, phone or RFC, e.g. " ana " becomes "%ana%".
            if (!string.IsNullOrWhiteSpace(filtro))
            {
                sql += " AND (nombre LIKE @filtro OR telefono LIKE @filtro OR rfc LIKE @filtro)";
                parametros.Add("filtro", $"%{filtro.Trim()}%");
            }

            if (soloConSaldo)
            {
                // Keeps only customers owing a positive balance; zero and negative balances are
                // excluded.
                sql += " AND saldo_actual > 0";
            }

            // Conditions are appended before this, so ORDER BY must stay the last clause added.
            sql += " ORDER BY nombre ASC;";

            return await conexion.QueryAsync<DtoClienteResumen>(sql, parametros);
        }

        public async Task<Cliente?> ObtenerClientePorIdAsync(string clienteId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // Unlike the list query, money columns come back as raw centavos into the *Centavos
            // properties; an unknown or soft-deleted id yields null.
            var sql = @"
            SELECT 
                cliente_id       AS ClienteId,
                negocio_id       AS NegocioId,
                nombre           AS Nombre,
                telefono         AS Telefono,
                email            AS Email,
                rfc              AS Rfc,
                direccion        AS Direccion,
                razon_social     AS RazonSocial,
                codigo_postal    AS CodigoPostal,
                regimen_fiscal   AS RegimenFiscal,
                uso_cfdi         AS UsoCfdi,
                limite_credito   AS LimiteCreditoCentavos,
                dias_credito     AS DiasCredito,
                saldo_actual     AS SaldoActualCentavos,
                lista_precio_id  AS ListaPrecioId,
                activo           AS Activo,
                creado_en        AS CreadoEn,
                modificado_en    AS ModificadoEn,
                eliminado_en     AS EliminadoEn
            FROM clientes_clientes
            WHERE cliente_id = @clienteId AND eliminado_en IS NULL ROWS 1;";

            return await conexion.QueryFirstOrDefaultAsync<Cliente>(sql, new { clienteId });
        }

        public async Task<string> GuardarClienteAsync(Cliente cliente)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The existence check, the write and the sync event all run on this transaction, so
            // disposing it without reaching CommitAsync, as when an exception is thrown, leaves
            // nothing committed.
            await using var tx = await conexion.BeginTransactionAsync();

            // An empty id marks a new customer, which gets a fresh 32-character hex Guid. A
            // supplied id is looked up, and the lookup does not filter soft-deleted rows. If that
            // id is not found, the customer is inserted under it rather than updated.
            bool esNuevo = string.IsNullOrEmpty(cliente.ClienteId);
            if (esNuevo)
            {
                cliente.ClienteId = Guid.NewGuid().ToString("N");
            }
            else
            {
                var existe = await conexion.ExecuteScalarAsync<int?>(
                    "SELECT 1 FROM clientes_clientes WHERE cliente_id = @ClienteId ROWS 1;",
                    new { cliente.ClienteId }, tx);
                // The scalar is null when no row matches, so null or 0 both mean insert.
                esNuevo = existe == null || existe == 0;
            }

            if (esNuevo)
            {
                // The same timestamp goes into creado_en and the sync event, so both record one
                // instant.
                var creadoEn = DateTime.UtcNow;
                // New rows always start with saldo_actual 0 and activo 1, whatever the entity
                // carries.
                var queryInsert = @"
                INSERT INTO clientes_clientes (
                    cliente_id, negocio_id, nombre, telefono, email, rfc, direccion,
                    razon_social, codigo_postal, regimen_fiscal, uso_cfdi,
                    limite_credito, dias_credito, saldo_actual, lista_precio_id, activo, creado_en
                ) VALUES (
                    @ClienteId, @NegocioId, @Nombre, @Telefono, @Email, @Rfc, @Direccion,
                    @RazonSocial, @CodigoPostal, @RegimenFiscal, @UsoCfdi,
                    @LimiteCreditoCentavos, @DiasCredito, 0, @ListaPrecioId, 1, @CreadoEn
                );";
                await conexion.ExecuteAsync(queryInsert, new
                {
                    cliente.ClienteId,
                    cliente.NegocioId,
                    cliente.Nombre,
                    cliente.Telefono,
                    cliente.Email,
                    cliente.Rfc,
                    cliente.Direccion,
                    cliente.RazonSocial,
                    cliente.CodigoPostal,
                    cliente.RegimenFiscal,
                    cliente.UsoCfdi,
                    cliente.LimiteCreditoCentavos,
                    cliente.DiasCredito,
                    cliente.ListaPrecioId,
                    CreadoEn = creadoEn
                }, tx);

                // Sincronización adaptativa: LAN si procede
                var destinoNuevo = ObtenerDestinoSyncActual("clientes");
                // A null destination skips the event and the insert still commits. This happens
                // for a LAN client that is not online, or when cloud sync is disabled or the
                // module is not allowed.
                if (!string.IsNullOrEmpty(destinoNuevo))
                {
                    // The payload is the whole entity, including the ClienteId generated above.
                    var payloadNuevo = JsonSerializer.Serialize(cliente);
                    await HelperSyncPendientes.EncolarEventoAsync(
                        conexion, tx,
                        tipoEvento: "cliente_creado",
                        entidad: "clientes_clientes",
                        entidadId: cliente.ClienteId,
                        payloadJson: payloadNuevo,
                        destino: destinoNuevo,
                        creadoEn: creadoEn);
                }
            }
            else
            {
                var ahora = DateTime.UtcNow;
                // The update leaves negocio_id, saldo_actual, activo and creado_en untouched, so
                // the balance only changes through the payment and delta methods.
                var queryUpdate = @"
                UPDATE clientes_clientes SET
                    nombre = @Nombre,
                    telefono = @Telefono,
                    email = @Email,
                    rfc = @Rfc,
                    direccion = @Direccion,
                    razon_social = @RazonSocial,
                    codigo_postal = @CodigoPostal,
                    regimen_fiscal = @RegimenFiscal,
                    uso_cfdi = @UsoCfdi,
                    limite_credito = @LimiteCreditoCentavos,
                    dias_credito = @DiasCredito,
                    lista_precio_id = @ListaPrecioId,
                    modificado_en = @ModificadoEn
                WHERE cliente_id = @ClienteId;";
                await conexion.ExecuteAsync(queryUpdate, new
                {
                    cliente.Nombre,
                    cliente.Telefono,
                    cliente.Email,
                    cliente.Rfc,
                    cliente.Direccion,
                    cliente.RazonSocial,
                    cliente.CodigoPostal,
                    cliente.RegimenFiscal,
                    cliente.UsoCfdi,
                    cliente.LimiteCreditoCentavos,
                    cliente.DiasCredito,
                    cliente.ListaPrecioId,
                    ModificadoEn = ahora,
                    cliente.ClienteId
                }, tx);

                // Sincronización adaptativa: LAN si procede
                var destinoAct = ObtenerDestinoSyncActual("clientes");
                // Uses the same destination rule as inserts; the helper's optional creadoEn is
                // left unset here.
                if (!string.IsNullOrEmpty(destinoAct))
                {
                    var payloadAct = JsonSerializer.Serialize(cliente);
                    await HelperSyncPendientes.EncolarEventoAsync(
                        conexion, tx,
                        tipoEvento: "cliente_actualizado",
                        entidad: "clientes_clientes",
                        entidadId: cliente.ClienteId,
                        payloadJson: payloadAct,
                        destino: destinoAct);
                }
            }

            // The commit comes after the optional sync event, so a failure while enqueuing it
            // keeps the customer change from persisting.
            await tx.CommitAsync();
            // Returns the id actually used, which for a new customer is the one generated above.
            return cliente.ClienteId;
        }

        /// <summary>
        /// Soft delete: later queries that filter on eliminado_en stop seeing the customer; an
        /// unknown id updates no rows and raises nothing.
        /// </summary>
        public async Task EliminarClienteAsync(string clienteId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            var query = "UPDATE clientes_clientes SET eliminado_en = @EliminadoEn WHERE cliente_id = @clienteId;";
            await conexion.ExecuteAsync(query, new { clienteId, EliminadoEn = DateTime.UtcNow });
        }

        public async Task<string> RegistrarAbonoAsync(AbonoCliente abono)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            await using var tx = await conexion.BeginTransactionAsync();

            // A missing id and a default timestamp are filled in on the caller's object, so the
            // caller sees the generated values after the call.
            if (string.IsNullOrEmpty(abono.AbonoId))
            {
                abono.AbonoId = Guid.NewGuid().ToString("N");
            }
            if (abono.CreadoEn == default)
            {
                abono.CreadoEn = DateTime.UtcNow;
            }

            // Both branches insert the same values; the PostgreSQL text also writes
            // SaldoDespuesCentavos into saldo_nuevo as well as saldo_despues.
            string queryInsert = _conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.PostgreSql
                ? @"INSERT INTO clientes_abonos (
                    abono_id, cliente_id, caja_id, sucursal_id, usuario_id,
                    monto, forma_pago, saldo_anterior, saldo_nuevo, saldo_despues, referencia, nota, creado_en
                ) VALUES (
                    @AbonoId, @ClienteId, @CajaId, @SucursalId, @UsuarioId,
                    @MontoCentavos, @FormaPago, @SaldoAnteriorCentavos, @SaldoDespuesCentavos, @SaldoDespuesCentavos, @Referencia, @Nota, @CreadoEn
                );"
                : @"INSERT INTO clientes_abonos (
                    abono_id, cliente_id, caja_id, sucursal_id, usuario_id,
                    monto, forma_pago, saldo_anterior, saldo_despues, referencia, nota, creado_en
                ) VALUES (
                    @AbonoId, @ClienteId, @CajaId, @SucursalId, @UsuarioId,
                    @MontoCentavos, @FormaPago, @SaldoAnteriorCentavos, @SaldoDespuesCentavos, @Referencia, @Nota, @CreadoEn
                );";
            // The previous and resulting balances are stored as the caller supplied them; the
            // balance update that follows subtracts only MontoCentavos and does not check them.
            await conexion.ExecuteAsync(queryInsert, new
            {
                abono.AbonoId,
                abono.ClienteId,
                // Mapeamos a nula de forma segura si viene vacía
                CajaId = string.IsNullOrWhiteSpace(abono.CajaId) ? null : abono.CajaId,
                abono.SucursalId,
                // Si el usuario viene vacío, lo mapeamos a nulo para no romper la FK
                UsuarioId = string.IsNullOrWhiteSpace(abono.UsuarioId) ? null : abono.UsuarioId,
                abono.MontoCentavos,
                abono.FormaPago,
                abono.SaldoAnteriorCentavos,
                abono.SaldoDespuesCentavos,
                abono.Referencia,
                abono.Nota,
                CreadoEn = abono.CreadoEn
            }, tx);

            // Actualizar saldo actual en el cliente
            await conexion.ExecuteAsync(@"
            UPDATE clientes_clientes
            SET saldo_actual = saldo_actual - @MontoCentavos,
                modificado_en = @ModificadoEn
            WHERE cliente_id = @ClienteId;", new
            {
                abono.MontoCentavos,
                abono.ClienteId,
                ModificadoEn = DateTime.UtcNow
            }, tx);

            // Sincronización adaptativa: LAN si procede
            var destinoAbono = ObtenerDestinoSyncActual("clientes");
            // By this point the balance has dropped by the payment, e.g. saldo 50000 with monto
            // 20000 leaves 30000 centavos; the event follows the same destination rule as customer
            // saves, with the payment as payload.
            if (!string.IsNullOrEmpty(destinoAbono))
            {
                var payloadAbono = JsonSerializer.Serialize(abono);
                await HelperSyncPendientes.EncolarEventoAsync(
                    conexion, tx,
                    tipoEvento: "cliente_abono_creado",
                    entidad: "clientes_abonos",
                    entidadId: abono.AbonoId,
                    payloadJson: payloadAbono,
                    destino: destinoAbono);
            }

            // The payment row, the balance decrease and the sync event commit together or not at
            // all.
            await tx.CommitAsync();
            return abono.AbonoId;
        }

        /// <summary>
        /// Adds a signed delta in centavos: a positive delta raises the amount owed and a negative
        /// one lowers it, e.g. 30000 with -5000 gives 25000.
        /// </summary>
        public async Task ActualizarSaldoClienteAsync(string clienteId, int deltaCentavos)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            var query = @"
            UPDATE clientes_clientes
            SET saldo_actual = saldo_actual + @deltaCentavos,
                modificado_en = @ModificadoEn
            WHERE cliente_id = @clienteId;";
            await conexion.ExecuteAsync(query, new { clienteId, deltaCentavos, ModificadoEn = DateTime.UtcNow });
        }

        public async Task<IEnumerable<AbonoCliente>> ListarAbonosPorClienteAsync(string clienteId, int limite = 50)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // Returns the newest payments first, capped at limite rows (50 by default).
            var sql = @"
            SELECT 
                abono_id               AS AbonoId,
                cliente_id             AS ClienteId,
                caja_id                AS CajaId,
                sucursal_id            AS SucursalId,
                usuario_id             AS UsuarioId,
                monto                  AS MontoCentavos,
                forma_pago             AS FormaPago,
                saldo_anterior         AS SaldoAnteriorCentavos,
                saldo_despues          AS SaldoDespuesCentavos,
                referencia             AS Referencia,
                nota                   AS Nota,
                creado_en              AS CreadoEn
            FROM clientes_abonos
            WHERE cliente_id = @clienteId
            ORDER BY creado_en DESC
            ROWS @limite;";

            // Money and date columns are read as object so AConvertirInt can convert whatever
            // numeric type the driver returns. Null ids become empty strings and a null form of
            // payment becomes "efectivo". ToList runs the projection before the method returns.
            var rrows = await conexion.QueryAsync<AbonoSqlDto>(sql, new { clienteId, limite });
            return rrows.Select(r => new AbonoCliente
            {
                AbonoId = r.AbonoId ?? string.Empty,
                ClienteId = r.ClienteId ?? string.Empty,
                CajaId = r.CajaId,
                SucursalId = r.SucursalId,
                UsuarioId = r.UsuarioId,
                MontoCentavos = AConvertirInt(r.MontoCentavos),
                FormaPago = r.FormaPago ?? "efectivo",
                SaldoAnteriorCentavos = AConvertirInt(r.SaldoAnteriorCentavos),
                SaldoDespuesCentavos = AConvertirInt(r.SaldoDespuesCentavos),
                Referencia = r.Referencia,
                Nota = r.Nota,
                CreadoEn = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(r.CreadoEn)
            }).ToList();
        }

        public async Task<DtoResumenCartera> ObtenerResumenCarteraAsync(string negocioId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // An aggregate without GROUP BY returns one row even for a business with no customers,
            // and COALESCE turns the null sums into 0; TotalClientes also counts customers whose
            // balance is zero.
            var sql = @"
            SELECT 
                COUNT(cliente_id) AS TotalClientes,
                COUNT(CASE WHEN saldo_actual > 0 THEN 1 END) AS ClientesConSaldo,
                CAST(COALESCE(SUM(saldo_actual), 0) AS DOUBLE PRECISION) / 100.0 AS TotalCarteraPorCobrar,
                CAST(COALESCE(SUM(limite_credito), 0) AS DOUBLE PRECISION) / 100.0 AS TotalLimiteCreditoOtorgado
            FROM clientes_clientes
            WHERE negocio_id = @negocioId AND eliminado_en IS NULL;";

            // Columns are read as object and converted afterwards, so any numeric type the driver
            // returns for COUNT or for the double division is accepted.
            var r = await conexion.QueryFirstOrDefaultAsync<DtoResumenCarteraSql>(sql, new { negocioId });
            // Returns an all-default summary if no row comes back.
            if (r == null)
                return new DtoResumenCartera();

            return new DtoResumenCartera
            {
                TotalClientes = AConvertirInt(r.TotalClientes),
                ClientesConSaldo = AConvertirInt(r.ClientesConSaldo),
                TotalCarteraPorCobrar = AConvertirDecimal(r.TotalCarteraPorCobrar),
                TotalLimiteCreditoOtorgado = AConvertirDecimal(r.TotalLimiteCreditoOtorgado)
            };
        }

        /// <summary>
        /// Null and DBNull give 0 and known numeric types are cast directly. Anything else is
        /// parsed as text, first with the invariant culture and then the current one, falling back
        /// to 0. Casting a double or BigInteger outside decimal's range throws OverflowException.
        /// </summary>
        private static decimal AConvertirDecimal(object? val)
        {
            if (val == null || val is DBNull) return 0m;
            if (val is decimal dec) return dec;
            if (val is System.Numerics.BigInteger bi) return (decimal)bi;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is double d) return (decimal)d;
            if (val is float f) return (decimal)f;
            if (val is short s) return s;
            var str = val.ToString();
            if (string.IsNullOrWhiteSpace(str)) return 0m;
            if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dParsed))
                return dParsed;
            if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var dParsedCult))
                return dParsedCult;
            return 0m;
        }

        /// <summary>
        /// Follows the same pattern for int. In an unchecked context a long beyond int's range
        /// wraps, while an out-of-range BigInteger throws OverflowException. Text with a nonzero
        /// fraction, such as "12.5", fails the parse and gives 0.
        /// </summary>
        private static int AConvertirInt(object? val)
        {
            if (val == null || val is DBNull) return 0;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            if (val is short s) return s;
            var str = val.ToString();
            if (string.IsNullOrWhiteSpace(str)) return 0;
            if (int.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return 0;
        }

        /// <summary>
        /// Receives the summary row with every column as object, so AConvertirInt and
        /// AConvertirDecimal can cope with any provider type.
        /// </summary>
        private sealed class DtoResumenCarteraSql
        {
            public object? TotalClientes { get; set; }
            public object? ClientesConSaldo { get; set; }
            public object? TotalCarteraPorCobrar { get; set; }
            public object? TotalLimiteCreditoOtorgado { get; set; }
        }

        /// <summary>
        /// Reading counterpart of AbonoCliente: the money and date columns are object so they can
        /// be converted after the query.
        /// </summary>
        private sealed class AbonoSqlDto
        {
            public string? AbonoId { get; set; }
            public string? ClienteId { get; set; }
            public string? CajaId { get; set; }
            public string? SucursalId { get; set; }
            public string? UsuarioId { get; set; }
            public object? MontoCentavos { get; set; }
            public string? FormaPago { get; set; }
            public object? SaldoAnteriorCentavos { get; set; }
            public object? SaldoDespuesCentavos { get; set; }
            public string? Referencia { get; set; }
            public string? Nota { get; set; }
            public object? CreadoEn { get; set; }
        }

        public async Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? clienteIdExcluir = null)
        {
            // A blank name or business returns false without querying.
            if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(nombre)) return false;
            await using var conexion = await _conexion.AbrirConexionAsync();
            // Both sides are trimmed and lowercased, so "Ana " and "ana" collide. When
            // clienteIdExcluir is given, that customer's own row is skipped, so editing a customer
            // does not flag its own name.
            var sql = @"
            SELECT COUNT(1) FROM clientes_clientes
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(nombre)) = @Nombre
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR cliente_id != @ExcluirId);";
            var count = await conexion.ExecuteScalarAsync<int>(sql,
                new
                {
                    NegocioId = negocioId,
                    Nombre = nombre.Trim().ToLowerInvariant(),
                    ExcluirId = string.IsNullOrWhiteSpace(clienteIdExcluir) ? null : clienteIdExcluir
                });
            return count > 0;
        }

        public async Task<bool> ExisteRfcAsync(string rfc, string negocioId, string? clienteIdExcluir = null)
        {
            if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(rfc)) return false;
            var rfcLimpio = rfc.Trim().ToUpperInvariant();
            // These two fixed RFC values are never reported as duplicates, so any number of
            // customers may share them.
            if (rfcLimpio == "XAXX010101000" || rfcLimpio == "XEXX010101000") return false;
            await using var conexion = await _conexion.AbrirConexionAsync();
            // RFC is compared trimmed and uppercased on both sides, with the same self-exclusion
            // as the name check.
            var sql = @"
            SELECT COUNT(1) FROM clientes_clientes
            WHERE negocio_id = @NegocioId
              AND UPPER(TRIM(rfc)) = @Rfc
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR cliente_id != @ExcluirId);";
            var count = await conexion.ExecuteScalarAsync<int>(sql,
                new
                {
                    NegocioId = negocioId,
                    Rfc = rfcLimpio,
                    ExcluirId = string.IsNullOrWhiteSpace(clienteIdExcluir) ? null : clienteIdExcluir
                });
            return count > 0;
        }

        public async Task<bool> ExisteTelefonoAsync(string telefono, string negocioId, string? clienteIdExcluir = null)
        {
            // A blank phone or business returns false without querying.
            if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(telefono)) return false;
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The phone is only trimmed, not normalized further, so the same number in different
            // formats does not count as a duplicate.
            var sql = @"
            SELECT COUNT(1) FROM clientes_clientes
            WHERE negocio_id = @NegocioId
              AND TRIM(telefono) = @Telefono
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR cliente_id != @ExcluirId);";
            var count = await conexion.ExecuteScalarAsync<int>(sql,
                new
                {
                    NegocioId = negocioId,
                    Telefono = telefono.Trim(),
                    ExcluirId = string.IsNullOrWhiteSpace(clienteIdExcluir) ? null : clienteIdExcluir
                });
            return count > 0;
        }
    }
}
