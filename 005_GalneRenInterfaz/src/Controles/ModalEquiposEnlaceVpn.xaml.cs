/*
 * Shows a window that manages the devices linked to an account through an HTTP API under
 * /api/v1/vpn. It shows the device quota, lists the linked devices with per-device actions, and
 * generates linking codes shown as text and as a QR image. On Loaded, and on Refresh,
 * CargarDatosAsync reads the quota and then the device list, and RenderizarEquipos builds one row
 * per device. Each row action asks for confirmation, sends its request and then calls
 * CargarDatosAsync again. _ultimoCodigo is set by MostrarQrDesdeJson and read by the copy button.
 * Every failure is reported through one warning banner (MostrarAviso) rather than thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

public partial class ModalEquiposEnlaceVpn : FluentWindow
{
    // HttpClient estático compartido: evita agotar sockets por apertura de modal.
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Base URL with any trailing slash removed, because every route passed to CrearRequest starts
    /// with "/"; an input ending in "/" would otherwise produce "//api/v1/...".
    /// </summary>
    private readonly string _urlBase;
    /// <summary>
    /// Trimmed so that stray whitespace does not end up inside the Bearer header that CrearRequest
    /// adds to each request.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Last linking code shown, kept for the copy button; stays empty until a generate or
    /// regenerate response contains "codigo".
    /// </summary>
    private string _ultimoCodigo = string.Empty;

    public ModalEquiposEnlaceVpn(string urlApi, string token)
    {
        InitializeComponent();
        _urlBase = urlApi.TrimEnd('/');
        _token = token.Trim();

        // The window is owned by and centred on the main window only when that window exists and
        // is visible; otherwise it is centred on the screen.
        if (Application.Current?.MainWindow is { IsVisible: true })
        {
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var workArea = SystemParameters.WorkArea;
        if (workArea.Height > 0 && workArea.Width > 0)
        {
            // The window is limited to 90% of the work-area height and to the smaller of 840 and
            // 92% of the width, but never below its own minimums. For example, a 1000×1600 work
            // area gives MaxHeight 900 and MaxWidth min(840, 1472) = 840; a 800-wide area gives
            // 736.
            MaxHeight = Math.Max(MinHeight, workArea.Height * 0.90);
            MaxWidth = Math.Max(MinWidth, Math.Min(840, workArea.Width * 0.92));
        }

        BarraTitulo.CloseClicked += (_, e) => { e.Handled = true; Close(); };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        // Data is loaded after the window has loaded, when the named controls exist.
        // CargarDatosAsync catches its own exceptions, so this async lambda does not surface
        // network errors.
        Loaded += async (_, _) => await CargarDatosAsync();
    }

    /// <summary>
    /// A new message is built for each send because an HttpRequestMessage can only be sent once.
    /// The token goes on the request rather than on the shared static client, so windows opened
    /// with different tokens do not overwrite each other's header.
    /// </summary>
    private HttpRequestMessage CrearRequest(HttpMethod method, string ruta)
    {
        var request = new HttpRequestMessage(method, _urlBase + ruta);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return request;
    }

    // ---------------- Carga de datos ----------------

    private async Task CargarDatosAsync()
    {
        // Clears any earlier warning and shows the refresh spinner; the finally block always turns
        // the spinner off, even on the early return.
        BordeAviso.Visibility = Visibility.Collapsed;
        BtnRefrescar.IsLoading = true;

        try
        {
            // 1) Estado de cuota
            using var reqCuota = CrearRequest(HttpMethod.Get, "/api/v1/vpn/cuota");
            using var respCuota = await _http.SendAsync(reqCuota);
            // If the quota request fails, it is skipped silently: the badge and the generate
            // button keep their previous state, and the device list is still requested.
            if (respCuota.IsSuccessStatusCode)
            {
                using var doc = await JsonDocument.ParseAsync(await respCuota.Content.ReadAsStreamAsync());
                var root = doc.RootElement;
                // Missing fields fall back to 0 active devices and a maximum of 2. For example,
                // activos 1, max 3 and not ilimitado show "1 / 3 equipos". A field with the wrong
                // JSON type makes GetInt32/GetBoolean throw, and the catch below reports it as a
                // connection error.
                int activos = root.TryGetProperty("dispositivos_activos", out var a) ? a.GetInt32() : 0;
                int max = root.TryGetProperty("max_dispositivos", out var m) ? m.GetInt32() : 2;
                bool ilimitado = root.TryGetProperty("ilimitado", out var i) && i.GetBoolean();
                bool puedeAgregar = root.TryGetProperty("puede_agregar", out var p) && p.GetBoolean();

                BadgeCupo.Texto = ilimitado ? $"{activos} equipos (Ilimitado)" : $"{activos} / {max} equipos";
                BadgeCupo.Variante = puedeAgregar ? "exito" : "advertencia";
                // New codes can be generated only when the server reports puede_agregar; if the
                // field is absent, the button is disabled.
                BtnGenerarCodigo.PuedePresionar = puedeAgregar;
            }

            // 2) Lista de dispositivos enlazados
            using var reqLista = CrearRequest(HttpMethod.Get, "/api/v1/vpn/dispositivos");
            using var respLista = await _http.SendAsync(reqLista);
            // Without the list there is nothing to render, so the method shows a session warning
            // and stops; the rows already on screen stay as they were.
            if (!respLista.IsSuccessStatusCode)
            {
                MostrarAviso("No se pudo consultar la lista de equipos. Verifica tu sesión de GalneRen.");
                return;
            }

            using var docLista = await JsonDocument.ParseAsync(await respLista.Content.ReadAsStreamAsync());
            RenderizarEquipos(docLista.RootElement);
        }
        catch
        {
            // This catch covers network errors, timeouts (15 s), JSON parse errors and type
            // mismatches thrown from RenderizarEquipos, all shown as one connection message.
            MostrarAviso("No se pudo conectar con GalneRen Cloud para consultar tus equipos.");
        }
        finally
        {
            BtnRefrescar.IsLoading = false;
        }
    }

    private void RenderizarEquipos(JsonElement lista)
    {
        // Cleared first so that repeated loads replace the rows instead of appending duplicates.
        PanelListaEquipos.Children.Clear();

        // A non-array root is treated the same as an empty list: the placeholder text is shown and
        // no rows are built.
        if (lista.ValueKind != JsonValueKind.Array || lista.GetArrayLength() == 0)
        {
            TxtSinEquipos.Text = "Aún no hay equipos enlazados.";
            TxtSinEquipos.Visibility = Visibility.Visible;
            return;
        }

        TxtSinEquipos.Visibility = Visibility.Collapsed;

        // Theme resources are looked up once per render; each has a fixed fallback, so rows still
        // draw when a resource key is not defined.
        var bordeBrush = TryFindResource("BordeBrush") as Brush ?? Brushes.LightGray;
        var textoPrincipal = TryFindResource("TextoPrincipalBrush") as Brush ?? Brushes.Black;
        var textoSecundario = TryFindResource("TextoSecundarioBrush") as Brush ?? Brushes.Gray;
        var primarioBrush = TryFindResource("PrimarioBrush") as Brush ?? Brushes.OrangeRed;
        var mono = TryFindResource("FontFamilyMonospaceGalneRen") as FontFamily ?? new FontFamily("Consolas");

        // Used only so the first row has no top border, which gives separator lines between rows
        // but not above the first.
        int index = 0;
        foreach (var item in lista.EnumerateArray())
        {
            // Absent or null fields get defaults: an empty id, the name "Equipo", an empty type
            // and "—" as the IP. A non-string value makes GetString throw, which ends the whole
            // render in CargarDatosAsync's catch.
            string id = item.TryGetProperty("dispositivo_id", out var dId) ? dId.GetString() ?? "" : "";
            string nombre = item.TryGetProperty("nombre", out var dn) ? dn.GetString() ?? "Equipo" : "Equipo";
            string tipo = item.TryGetProperty("tipo_dispositivo", out var dt) ? dt.GetString() ?? "" : "";
            string ip = item.TryGetProperty("ip_asignada", out var dip) ? dip.GetString() ?? "—" : "—";
            bool activo = item.TryGetProperty("activo", out var da) && da.GetBoolean();

            // Any type other than the two listed, including an empty one, is labelled as
            // phone/courier; for example "terminal_caja" becomes "Sucursal / Caja Adicional".
            string tipoTexto = tipo switch
            {
                "servidor_firebird" => "PC Principal (Matriz)",
                "terminal_caja" => "Sucursal / Caja Adicional",
                _ => "Celular / Repartidor"
            };

            var fila = new System.Windows.Controls.Border
            {
                BorderBrush = bordeBrush,
                BorderThickness = index == 0 ? new Thickness(0) : new Thickness(0, 1, 0, 0),
                Padding = new Thickness(6, 10, 6, 10)
            };

            // Three columns: the name and detail take the remaining width (star), while the status
            // badge and the actions column size to their content.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            var panelInfo = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panelInfo.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = nombre,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                Foreground = textoPrincipal
            });
            panelInfo.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"{tipoTexto} · {ip}",
                FontSize = 12,
                FontFamily = mono,
                Foreground = textoSecundario,
                Margin = new Thickness(0, 2, 0, 0)
            });
            System.Windows.Controls.Grid.SetColumn(panelInfo, 0);
            grid.Children.Add(panelInfo);

            var badge = new BadgeEstadoGalneRen
            {
                Texto = activo ? "Activo" : "Pausado",
                Variante = activo ? "exito" : "advertencia",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 12, 0)
            };
            System.Windows.Controls.Grid.SetColumn(badge, 1);
            grid.Children.Add(badge);

            // Acciones sólo para equipos remotos (no aplica al servidor principal / esta misma PC)
            if (tipo != "servidor_firebird")
            {
                // Action buttons are placed in column 2 for every device type other than
                // servidor_firebird.
                var panelBotones = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var btnRegenerar = new BotonAccionGalneRen
                {
                    Icono = SymbolRegular.ArrowSync24,
                    Texto = "Regenerar QR",
                    Variante = "primario",
                    Tamano = 30,
                    ToolTip = "Regenerar QR y código para volver a enlazar este equipo",
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Each lambda captures the id and name of its own iteration, so every button acts
                // on the row it belongs to.
                btnRegenerar.Click += async (_, _) => await RegenerarCodigoEquipoAsync(id, nombre);
                panelBotones.Children.Add(btnRegenerar);

                var btnPausarReactivar = new BotonAccionGalneRen
                {
                    Icono = activo ? SymbolRegular.Pause24 : SymbolRegular.Play24,
                    Texto = activo ? "Pausar" : "Reactivar",
                    Variante = activo ? "secundario" : "exito",
                    Tamano = 30,
                    ToolTip = activo
                        ? "Pausar acceso (conserva el equipo en la lista y libera su cupo)"
                        : "Reactivar acceso de este equipo",
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The target state is the opposite of the state at the last load: an active row
                // pauses and a paused row reactivates. The reload afterwards rebuilds the button
                // with its new label.
                btnPausarReactivar.Click += async (_, _) => await CambiarEstadoEquipoAsync(id, nombre, !activo);
                panelBotones.Children.Add(btnPausarReactivar);

                var btnEliminar = new BotonAccionGalneRen
                {
                    Icono = SymbolRegular.Delete24,
                    Texto = "Eliminar",
                    Variante = "peligro",
                    Tamano = 30,
                    ToolTip = "Eliminar equipo permanentemente",
                    VerticalAlignment = VerticalAlignment.Center
                };
                btnEliminar.Click += async (_, _) => await EliminarEquipoPermanenteAsync(id, nombre);
                panelBotones.Children.Add(btnEliminar);

                System.Windows.Controls.Grid.SetColumn(panelBotones, 2);
                grid.Children.Add(panelBotones);
            }
            else
            {
                // The servidor_firebird row gets a highlighted "Este equipo" label in the actions
                // column instead of buttons.
                var labelPrincipal = new System.Windows.Controls.TextBlock
                {
                    Text = "Este equipo",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primarioBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0)
                };
                System.Windows.Controls.Grid.SetColumn(labelPrincipal, 2);
                grid.Children.Add(labelPrincipal);
            }

            fila.Child = grid;
            PanelListaEquipos.Children.Add(fila);
            index++;
        }
    }

    /// <summary>
    /// Pausing sends DELETE on the device route without the permanente flag. Reactivating sends PUT
    /// with the body {"activo":true}. Either way, the list is reloaded only when the call succeeds.
    /// </summary>
    private async Task CambiarEstadoEquipoAsync(string dispositivoId, string nombre, bool activar)
    {
        bool confirmar = ModalConfirmacionGalneRen.Preguntar(
            activar ? "Reactivar acceso del equipo" : "Pausar acceso del equipo",
            activar
                ? $"\"{nombre}\" volverá a tener acceso directo a tu Computadora Principal.\n\n¿Deseas reactivarlo?"
                : $"\"{nombre}\" quedará pausado y sin acceso a tu Computadora Principal, liberando su cupo. El equipo seguirá en tu lista para reactivarlo cuando lo necesites.\n\n¿Deseas pausar este equipo?",
            esDestructivo: false,
            textoConfirmar: activar ? "Reactivar" : "Sí, pausar acceso");
        if (!confirmar) return;

        BordeAviso.Visibility = Visibility.Collapsed;
        try
        {
            HttpResponseMessage resp;
            if (!activar)
            {
                // Pausar: libera el cupo pero conserva el registro en la lista de equipos.
                using var req = CrearRequest(HttpMethod.Delete, $"/api/v1/vpn/dispositivos/{dispositivoId}");
                resp = await _http.SendAsync(req);
            }
            else
            {
                using var req = CrearRequest(HttpMethod.Put, $"/api/v1/vpn/dispositivos/{dispositivoId}");
                req.Content = JsonContent.Create(new { activo = true });
                resp = await _http.SendAsync(req);
            }

            // The response from either branch is disposed here; the error detail is read inside
            // this block, before disposal.
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    MostrarAviso(await ExtraerDetalleErrorAsync(resp, "No se pudo cambiar el estado del equipo."));
                    return;
                }
            }

            // The reload refreshes the quota badge as well as the rows, because pausing or
            // reactivating changes the count.
            await CargarDatosAsync();
        }
        catch
        {
            MostrarAviso("No se pudo actualizar el estado del equipo. Verifica tu conexión.");
        }
    }

    /// <summary>
    /// Uses the same DELETE route as pausing; the only difference is the permanente=true query
    /// parameter.
    /// </summary>
    private async Task EliminarEquipoPermanenteAsync(string dispositivoId, string nombre)
    {
        bool confirmar = ModalConfirmacionGalneRen.Preguntar(
            "Eliminar equipo permanentemente",
            $"\"{nombre}\" perderá acceso de inmediato, se liberará su cupo y será eliminado de tu lista de equipos.\n\n¿Deseas eliminar este equipo?",
            esDestructivo: true,
            textoConfirmar: "Sí, eliminar equipo");
        if (!confirmar) return;

        BordeAviso.Visibility = Visibility.Collapsed;
        try
        {
            using var req = CrearRequest(HttpMethod.Delete, $"/api/v1/vpn/dispositivos/{dispositivoId}?permanente=true");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                MostrarAviso(await ExtraerDetalleErrorAsync(resp, "No se pudo eliminar el equipo."));
                return;
            }

            await CargarDatosAsync();
        }
        catch
        {
            MostrarAviso("No se pudo eliminar el equipo. Verifica tu conexión.");
        }
    }

    private async Task RegenerarCodigoEquipoAsync(string dispositivoId, string nombre)
    {
        bool confirmar = ModalConfirmacionGalneRen.Preguntar(
            "Regenerar QR y código",
            $"Se revocará el enlace anterior de \"{nombre}\" y se generará un nuevo QR y código temporal (15 min) para volver a enlazar este equipo.\n\n¿Deseas continuar?",
            esDestructivo: false,
            textoConfirmar: "Regenerar QR y Código");
        if (!confirmar) return;

        BordeAviso.Visibility = Visibility.Collapsed;
        try
        {
            using var req = CrearRequest(HttpMethod.Post, $"/api/v1/vpn/dispositivos/{dispositivoId}/regenerar-codigo");
            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                MostrarAviso(await ExtraerDetalleErrorAsync(resp, "No se pudo regenerar el código de vinculación."));
                return;
            }

            // The new code and QR are shown before the reload. Because CargarDatosAsync handles
            // its own failures, the code stays visible even if the list cannot be refreshed.
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            MostrarQrDesdeJson(doc.RootElement);
            await CargarDatosAsync();
        }
        catch
        {
            MostrarAviso("No se pudo conectar con GalneRen Cloud para regenerar el código.");
        }
    }

    /// <summary>
    /// Returns without changing anything when the response has no "codigo". When "qr_png_base64" is
    /// missing or blank, the previous image is left as it is; only the text and the panel
    /// visibility are updated.
    /// </summary>
    private void MostrarQrDesdeJson(JsonElement root)
    {
        if (!root.TryGetProperty("codigo", out var codigoEl))
            return;

        _ultimoCodigo = codigoEl.GetString() ?? "";
        TxtCodigoGenerado.Text = _ultimoCodigo;
        // Resets the label that the copy button changes to "Copiado", so a new code starts out as
        // not yet copied.
        BtnCopiarCodigo.Texto = "Copiar Código";

        if (root.TryGetProperty("qr_png_base64", out var qrEl) && qrEl.ValueKind == JsonValueKind.String)
        {
            var base64 = qrEl.GetString();
            if (!string.IsNullOrWhiteSpace(base64))
            {
                // Invalid base64 throws a FormatException here, which propagates to the caller's
                // catch and appears as that caller's connection message.
                byte[] bytesImg = Convert.FromBase64String(base64);
                var bitmap = new BitmapImage();
                using var stream = new System.IO.MemoryStream(bytesImg);
                bitmap.BeginInit();
                // With OnLoad, the image is fully decoded during EndInit, so it does not depend on
                // the MemoryStream after the using disposes it. Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                ImgQrCodigo.Source = bitmap;
            }
        }

        BordeCodigoGenerado.Visibility = Visibility.Visible;
    }

    // ---------------- Handlers de UI ----------------

    private async void BtnGenerarCodigo_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the request runs, so repeated clicks do not create several
        // codes at once.
        BordeAviso.Visibility = Visibility.Collapsed;
        BtnGenerarCodigo.IsLoading = true;
        BtnGenerarCodigo.PuedePresionar = false;

        try
        {
            using var req = CrearRequest(HttpMethod.Post, "/api/v1/vpn/codigos-vinculacion");
            // The request asks for a universal code that expires in 15 minutes. A blank suggested
            // name is sent as JSON null rather than as an empty string.
            req.Content = JsonContent.Create(new
            {
                // Código universal: sirve para cualquier tipo de equipo.
                tipo_dispositivo = "universal",
                nombre_sugerido = string.IsNullOrWhiteSpace(TxtNombreSugerido.Texto)
                    ? null
                    : TxtNombreSugerido.Texto.Trim(),
                expira_minutos = 15
            });

            using var resp = await _http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
            {
                MostrarAviso(await ExtraerDetalleErrorAsync(resp, "No se pudo generar el código de vinculación."));
                return;
            }

            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            MostrarQrDesdeJson(doc.RootElement);
        }
        catch
        {
            MostrarAviso("No se pudo conectar con GalneRen Cloud para generar el código.");
        }
        finally
        {
            BtnGenerarCodigo.IsLoading = false;
            // The button is re-enabled unconditionally here; the quota's puede_agregar value is
            // applied again only on the next CargarDatosAsync.
            BtnGenerarCodigo.PuedePresionar = true;
        }
    }

    private void BtnCopiarCodigo_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied until a code has been shown.
        if (string.IsNullOrWhiteSpace(_ultimoCodigo)) return;
        try
        {
            Clipboard.SetText(_ultimoCodigo);
            // The label stays "Copiado" until MostrarQrDesdeJson shows another code and resets it.
            BtnCopiarCodigo.Texto = "Copiado";
        }
        catch { /* portapapeles ocupado: no crítico */ }
    }

    private void BtnToggleTextoAcciones_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers the handler running before the panel field is assigned, as can
        // happen while the XAML is still initializing; the toggle's checked state is passed to the
        // panel as a flag.
        if (PanelListaEquipos is not null)
            AjustadorTablasGalneRen.SetMostrarTextoAcciones(PanelListaEquipos, BtnToggleTextoAcciones.IsChecked == true);
    }

    private async void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        await CargarDatosAsync();
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // ---------------- Helpers ----------------

    private void MostrarAviso(string mensaje)
    {
        // There is one banner for all messages: each operation collapses it before starting, so
        // only the most recent failure is visible.
        TxtAviso.Text = mensaje;
        BordeAviso.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the body and returns its "detail" field when that field is a JSON string. For example,
    /// {"detail":"text"} returns "text", while an array or object detail, an empty body or a
    /// non-JSON body returns the fallback.
    /// </summary>
    private static async Task<string> ExtraerDetalleErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("detail", out var detalle) && detalle.ValueKind == JsonValueKind.String)
                return detalle.GetString() ?? fallback;
        }
        catch
        {
            // respuesta no-JSON: se usa el fallback
        }
        // This point is reached both when parsing failed and when the JSON has no string "detail".
        return fallback;
    }

}
