/*
 * Holds one audit log record and derives display text from it. AccionTexto and ModuloTexto map
 * known action and entity codes to fixed labels, and fall back to LimpiarTexto for anything else.
 * ReferenciaAmigable and DetalleFormateado parse Detalle as JSON when it is enclosed in braces.
 * ReferenciaAmigable prefers a folio found by ExtraerFolioDeDetalle and otherwise shows EntidadId,
 * unless EsIdentificadorTecnico flags it as GUID-like. DetalleFormateado picks a wording for each
 * action; for unknown actions it lists the JSON properties that EsPropiedadTecnica and
 * EsIdentificadorTecnico do not filter out. Each computed property parses Detalle again on every
 * read.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Evento normalizado de auditoría de seguridad y operaciones comerciales sensibles.
/// Soporta retrocompatibilidad con los alias en español e inglés establecidos en las migraciones.
/// </summary>
public record DtoEventoAuditoriaSeguridad
{
    /// <summary>
    /// Identificador único de la bitácora.
    /// </summary>
    public string AuditoriaId { get; init; } = string.Empty;

    /// <summary>
    /// Miembro responsable de la operación.
    /// </summary>
    public string UsuarioId { get; init; }

    /// <summary>
    /// Nombre completo del usuario o "Sistema" para operaciones automáticas.
    /// </summary>
    public string UsuarioNombre { get; init; } = "Sistema";

    /// <summary>
    /// Código técnico de la acción realizada (ej. login_exitoso).
    /// </summary>
    public string Accion { get; init; } = string.Empty;

    /// <summary>
    /// Nombre técnico de la tabla o módulo afectado (ej. ventas_tickets).
    /// </summary>
    public string? Entidad { get; init; }

    /// <summary>
    /// Identificador del registro afectado o folio de referencia.
    /// </summary>
    public string? EntidadId { get; init; }

    /// <summary>
    /// Detalles completos de la operación (JSON estructurado o texto libre).
    /// </summary>
    public string? Detalle { get; init; }

    /// <summary>
    /// Identificador/Nombre de hardware de la estación (Canonicalizado).
    /// </summary>
    public string? IpMaquina { get; init; }

    /// <summary>
    /// Fecha y hora coordinada en UTC.
    /// </summary>
    public DateTime OcurridoEn { get; init; }

    /// <summary>
    /// Nombre empresarial amigable de la acción realizada para mostrar en interfaz.
    /// </summary>
    public string AccionTexto
    {
        get
        {
            // Matching uses the raw Accion and is case-sensitive, and only the terminal-link
            // action lists both cases. So "LOGIN_EXITOSO" falls through to LimpiarTexto and is
            // shown as "LOGIN EXITOSO".
            return Accion switch
            {
                "login_exitoso" => "Inicio de Sesión",
                "login_fallido" => "Inicio Fallido",
                "logout" => "Cierre de Sesión",
                "cancelacion_ticket" or "venta_cancelada" or "ticket_cancelado" => "Cancelación de Ticket",
                "devolucion_venta" or "ventas_devolucion_registrada" => "Devolución de Venta",
                "apertura_cajon_manual" => "Apertura de Cajón",
                "corte_caja_x" => "Corte Parcial (X)",
                "corte_caja_z" => "Corte Definitivo (Z)",
                "cambio_precio" => "Modificación de Precio",
                "cambio_configuracion" => "Cambio de Configuración",
                "VINCULAR_TERMINAL" or "vincular_terminal" => "Vinculación de Terminal",
                "ajuste_stock_manual" => "Ajuste de Stock",
                _ => LimpiarTexto(Accion)
            };
        }
    }

    /// <summary>
    /// Nombre amigable del módulo o sección del sistema afectada.
    /// </summary>
    public string ModuloTexto
    {
        get
        {
            // Entidad is lowercased before matching, so "Ventas_Tickets" maps to "Punto de Venta".
            // A null Entidad gives null and takes the "Sistema" arm. An unknown code such as
            // "caja_chica" becomes "Caja chica", and a whitespace-only value becomes an empty
            // string through LimpiarTexto.
            return Entidad?.ToLowerInvariant() switch
            {
                "auth_usuarios" or "auth_sesiones" or "usuarios" => "Usuarios y Accesos",
                "ventas_tickets" or "tickets" or "ventas" => "Punto de Venta",
                "ventas_devoluciones" or "devoluciones" => "Devoluciones",
                "turnos" or "caja_turnos" or "cajas" => "Caja y Turnos",
                "config_cajas" => "Cajas y Terminales",
                "catalogo" or "productos" => "Catálogo de Productos",
                "inventario_movimientos" or "inventario" => "Inventario",
                "traspasos" => "Traspasos de Mercancía",
                "configuracion" => "Configuración",
                "" or null => "Sistema",
                _ => LimpiarTexto(Entidad)
            };
        }
    }

    /// <summary>
    /// Referencia operativa amigable para mostrar en la columna de referencia (Ej: Folio de ticket o identificador comprensible).
    /// </summary>
    public string ReferenciaAmigable
    {
        get
        {
            // 1. Extraer folio desde los detalles JSON
            var folioDetalle = ExtraerFolioDeDetalle(Detalle);
            // A folio taken from Detalle wins over EntidadId, even when EntidadId holds a readable
            // value.
            if (!string.IsNullOrWhiteSpace(folioDetalle))
            {
                return folioDetalle;
            }

            // 2. Si el EntityId no es un GUID puro técnico, retornarlo
            if (string.IsNullOrWhiteSpace(EntidadId) || EsIdentificadorTecnico(EntidadId))
            {
                return "-";
            }

            // Example: EntidadId "A-1024" is returned as is, while
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" parses as a GUID and yields "-".
            return EntidadId;
        }
    }

    /// <summary>
    /// Detalle amigable traducido a lenguaje empresarial comprensible, eliminando JSON crudo y GUIDs técnicos.
    /// </summary>
    public string DetalleFormateado
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Detalle))
            {
                return "-";
            }

            var raw = Detalle.Trim();
            // Only text that starts with { and ends with } after trimming is treated as JSON.
            // Plain text and JSON arrays are returned trimmed and otherwise unchanged.
            if (!raw.StartsWith("{") || !raw.EndsWith("}"))
            {
                return raw;
            }

            // A parse failure, or any exception while reading the document, is caught below and
            // the trimmed text is returned instead. Malformed JSON therefore shows as raw text and
            // does not throw.
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                // Generar redacción empresarial según la acción
                var accionNormalizada = Accion.ToLowerInvariant();

                // Unlike AccionTexto, this switch uses the lowercased Accion, so "LOGIN_EXITOSO"
                // still gets the login wording here.
                switch (accionNormalizada)
                {
                    case "login_exitoso":
                        {
                            var rol = ObtenerPropiedadString(root, "rol");
                            var sucursal = ObtenerPropiedadString(root, "sucursal");
                            var caja = ObtenerPropiedadString(root, "caja");

                            // Values are read only when they are JSON strings, so a numeric caja
                            // is ignored. Example:
                            // {"rol":"cajero","sucursal":"Centro","caja":"Caja 2"} gives "Acceso
                            // en Centro (Caja 2) • Rol: Cajero". With only rol present, the next
                            // branch is used.
                            if (!string.IsNullOrWhiteSpace(sucursal) && !string.IsNullOrWhiteSpace(caja))
                            {
                                return $"Acceso en {sucursal} ({caja}) • Rol: {FormatearRol(rol)}";
                            }

                            if (!string.IsNullOrWhiteSpace(rol))
                            {
                                return $"Acceso exitoso al sistema • Rol: {FormatearRol(rol)}";
                            }

                            return "Inicio de sesión correcto";
                        }

                    case "logout":
                        {
                            var usuario = ObtenerPropiedadString(root, "usuario");
                            var caja = ObtenerPropiedadString(root, "caja");

                            // When both are present, the terminal name takes priority over the
                            // user name.
                            if (!string.IsNullOrWhiteSpace(caja))
                            {
                                return $"Salida de la terminal ({caja})";
                            }

                            if (!string.IsNullOrWhiteSpace(usuario))
                            {
                                return $"Cierre de sesión del usuario {usuario}";
                            }

                            return "Cierre de sesión finalizado";
                        }

                    case "login_fallido":
                        {
                            var motivo = ObtenerPropiedadString(root, "motivo");
                            var username = ObtenerPropiedadString(root, "username");

                            // The motivo comparisons are exact and case-sensitive. Any other
                            // reason, or a missing one, gives the generic rejection text.
                            if (motivo == "password_incorrecto")
                            {
                                return string.IsNullOrWhiteSpace(username)
                                    ? "Contraseña incorrecta"
                                    : $"Contraseña incorrecta para el usuario '{username}'";
                            }

                            if (motivo == "usuario_inexistente_o_inactivo")
                            {
                                return string.IsNullOrWhiteSpace(username)
                                    ? "Usuario no registrado o inactivo"
                                    : $"Usuario '{username}' no existe o está desactivado";
                            }

                            if (motivo == "pin_no_reconocido")
                            {
                                return "PIN de acceso no reconocido";
                            }

                            return "Intento de acceso rechazado";
                        }

                    case "venta_cancelada":
                    case "cancelacion_ticket":
                    case "ticket_cancelado":
                        {
                            // PascalCase keys are tried before lowercase ones, so if both exist
                            // the PascalCase value is used.
                            var folio = ObtenerPropiedadString(root, "Folio") ?? ObtenerPropiedadString(root, "folio");
                            var motivo = ObtenerPropiedadString(root, "Motivo") ?? ObtenerPropiedadString(root, "motivo");
                            var total = ObtenerPropiedadDecimal(root, "Total") ?? ObtenerPropiedadDecimal(root, "total");

                            var mensaje = !string.IsNullOrWhiteSpace(folio) ? $"Ticket #{folio} cancelado" : "Ticket cancelado";
                            if (!string.IsNullOrWhiteSpace(motivo))
                            {
                                mensaje += $". Motivo: {motivo}";
                            }
                            // A zero, negative or unparseable total adds nothing. Example:
                            // {"Folio":"T-88","Motivo":"Error","Total":1250.5} gives "Ticket #T-88
                            // cancelado. Motivo: Error (Importe: $1,250.50)" under an en-US
                            // culture. The separators in N2 follow the current culture.
                            if (total.HasValue && total.Value > 0m)
                            {
                                // El total se formatea directamente como dinero.
                                var importe = total.Value;
                                mensaje += $" (Importe: ${importe:N2})";
                            }

                            return mensaje;
                        }

                    case "devolucion_venta":
                    case "ventas_devolucion_registrada":
                        {
                            var folio = ObtenerPropiedadString(root, "Folio") ?? ObtenerPropiedadString(root, "folio");
                            var motivo = ObtenerPropiedadString(root, "Motivo") ?? ObtenerPropiedadString(root, "motivo");

                            return !string.IsNullOrWhiteSpace(motivo)
                                ? $"Devolución procesada. Motivo: {motivo}"
                                : "Devolución de mercancía registrada";
                        }

                    default:
                        {
                            // Formatear genéricamente evitando llaves y valores técnicos crudos
                            var itemsFormateados = new System.Collections.Generic.List<string>();

                            // Properties are listed in document order. Example:
                            // {"usuario_id":"u1","precio_anterior":"10","precio_nuevo":12} skips
                            // usuario_id and yields "Precio anterior: 10 • Precio nuevo: 12".
                            foreach (var prop in root.EnumerateObject())
                            {
                                var nombre = prop.Name;
                                if (EsPropiedadTecnica(nombre))
                                {
                                    continue;
                                }

                                // JsonElement.ToString returns strings without quotes, and
                                // numbers, objects and arrays as their raw JSON text, so nested
                                // objects appear as JSON. A JSON null gives an empty string, which
                                // the next check skips.
                                var valorRaw = prop.Value.ToString();
                                if (string.IsNullOrWhiteSpace(valorRaw) || EsIdentificadorTecnico(valorRaw))
                                {
                                    continue;
                                }

                                var etiqueta = LimpiarTexto(nombre);
                                itemsFormateados.Add($"{etiqueta}: {valorRaw}");
                            }

                            return itemsFormateados.Count > 0
                                ? string.Join(" • ", itemsFormateados)
                                : "Operación registrada";
                        }
                }
            }
            catch
            {
                return raw;
            }
        }
    }

    /// <summary>
    /// Applies the same brace check and parse as DetalleFormateado and returns the first string
    /// value among Folio, folio, ticket_folio and devolucion_folio. A numeric folio is not picked
    /// up, and blank text, non-brace text or malformed JSON all yield null.
    /// </summary>
    private static string? ExtraerFolioDeDetalle(string? detalle)
    {
        if (string.IsNullOrWhiteSpace(detalle))
        {
            return null;
        }

        var raw = detalle.Trim();
        if (!raw.StartsWith("{") || !raw.EndsWith("}"))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            return ObtenerPropiedadString(root, "Folio")
                ?? ObtenerPropiedadString(root, "folio")
                ?? ObtenerPropiedadString(root, "ticket_folio")
                ?? ObtenerPropiedadString(root, "devolucion_folio");
        }
        catch
        {
            return null;
        }
    }

    private static string? ObtenerPropiedadString(JsonElement root, string nombre)
    {
        // Property names match exactly, which is why callers try several spellings. Only JSON
        // string values are returned, and numbers, booleans and null give null.
        if (root.TryGetProperty(nombre, out var element) && element.ValueKind == JsonValueKind.String)
        {
            return element.GetString();
        }
        return null;
    }

    private static decimal? ObtenerPropiedadDecimal(JsonElement root, string nombre)
    {
        if (root.TryGetProperty(nombre, out var element))
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var val))
            {
                return val;
            }
            // Numeric strings such as "99.90" are accepted too. The parse uses the current
            // culture, so the decimal separator it accepts depends on that culture.
            if (element.ValueKind == JsonValueKind.String && decimal.TryParse(element.GetString(), out var strVal))
            {
                return strVal;
            }
        }
        return null;
    }

    private static bool EsIdentificadorTecnico(string valor)
    {
        // Blank values count as technical, so callers drop them the same way they drop GUIDs.
        if (string.IsNullOrWhiteSpace(valor))
        {
            return true;
        }

        var limpio = valor.Trim();

        // Es un GUID o ID extremadamente largo técnico (32-36 caracteres hexadecimales)
        if (Guid.TryParse(limpio, out _))
        {
            return true;
        }

        // Guid.TryParse above already accepts the standard layouts, including 32 bare hex digits.
        // This check also flags 32- or 36-character runs of hex digits and hyphens that are not
        // valid GUIDs, such as 36 characters with hyphens in unusual places. A short code like
        // "1234" is not flagged.
        if (limpio.Length == 32 || limpio.Length == 36)
        {
            // Comprueba si solo tiene caracteres alfanuméricos hexadecimales y guiones
            if (Regex.IsMatch(limpio, @"\A[0-9a-fA-F\-]+\Z"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool EsPropiedadTecnica(string clave)
    {
        // Any key that ends in "id", in any case, is treated as technical, for example "UsuarioId"
        // and "folio_id". So is any key containing hash, password, token, hwid or guid, and the
        // exact key "estacion".
        var lower = clave.ToLowerInvariant();
        return lower.EndsWith("_id") || lower.EndsWith("id") ||
               lower.Contains("hash") || lower.Contains("password") ||
               lower.Contains("token") || lower.Contains("hwid") ||
               lower.Contains("guid") || lower == "estacion";
    }

    private static string FormatearRol(string? rol)
    {
        // A blank role shows as "Usuario". "superadmin" and "administrador" share one label, and
        // an unknown role such as "gerente_tienda" becomes "Gerente tienda".
        if (string.IsNullOrWhiteSpace(rol))
        {
            return "Usuario";
        }

        return rol.ToLowerInvariant() switch
        {
            "superadmin" or "administrador" => "Administrador",
            "cajero" => "Cajero",
            "supervisor" => "Supervisor",
            _ => LimpiarTexto(rol)
        };
    }

    private static string LimpiarTexto(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        // Underscores and hyphens both become spaces, and only the first character is uppercased;
        // the rest keeps its case. For example, "corte_caja-extra" gives "Corte caja extra".
        var normalizado = texto.Replace('_', ' ').Replace('-', ' ').Trim();
        // Input made only of underscores or hyphens, such as "__", becomes empty after the
        // replacements and the trim.
        if (normalizado.Length == 0)
        {
            return string.Empty;
        }

        return char.ToUpperInvariant(normalizado[0]) + normalizado.Substring(1);
    }
}
