// Stand-in for an Anviz GC150 time clock on its TCP port (5010 on a real device). It answers the
// frames GalneRen's AdaptadorAnvizGc150 sends:
//   request  A5 | CH(4, BE) | CMD | LEN(2, BE) | DATA | CRC16 lo,hi
//   reply    A5 | CH(4, BE) | CMD+0x80 | RET | LEN(2, BE) | DATA | CRC16 lo,hi
// CRC16: reflected polynomial 0x8408, init 0xFFFF, no final XOR, over start byte, header and data.
// Commands: 0x04 auth (password at bytes 12-23), 0x30 name, 0x38 clock, 0x3C counters, 0x40 punch
// download, 0x46 serial, 0x48 model, 0x72 user download. Users and punches are the ones it holds.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalneRen.Stubs.AnvizGc150;

/// <summary>An employee enrolled on the clock.</summary>
public sealed record UsuarioAnviz(
    long Id,
    string Nombre,
    byte Departamento = 0,
    byte Grupo = 0,
    bool Huella1 = false,
    bool Huella2 = false,
    int? Contrasena = null,
    uint? Tarjeta = null,
    bool Administrador = false);

/// <summary>A punch: user, local time on the clock, verification bits (1 finger 1, 2 finger 2,
/// 4 password, 8 card), state 0-7 (entry, exit, break…), door flag and work code.</summary>
public sealed record MarcajeAnviz(
    long UsuarioId,
    DateTime FechaLocal,
    byte Verificacion = 1,
    byte Estado = 0,
    bool AbrePuerta = false,
    int CodigoTrabajo = 0);

public sealed class RelojAnvizGc150 : IAsyncDisposable
{
    private const byte Inicio = 0xA5;
    private const byte RetOk = 0x00;
    private const byte RetFalla = 0x01;
    private const int TamanoUsuario = 40;
    private const int TamanoMarcaje = 14;
    private static readonly DateTime EpocaAnviz = new(2000, 1, 2, 0, 0, 0, DateTimeKind.Unspecified);

    private readonly TcpListener _escucha;
    private readonly CancellationTokenSource _cierre = new();
    private readonly Task _bucle;
    private readonly object _candado = new();
    private readonly List<UsuarioAnviz> _usuarios = new();
    private readonly List<MarcajeAnviz> _marcajes = new();
    private int _marcajesNuevos;

    /// <summary>Listens on 127.0.0.1; port 0 takes a free one (see <see cref="Puerto"/>).</summary>
    public RelojAnvizGc150(string contrasenaComunicacion = "12345", int puerto = 0)
    {
        ContrasenaComunicacion = contrasenaComunicacion;
        // Listens on the loopback address only, so only clients on the same machine can connect; a
        // real GC150 is a network device that other hosts reach over the LAN.
        _escucha = new TcpListener(IPAddress.Loopback, puerto);
        _escucha.Start();
        Puerto = ((IPEndPoint)_escucha.LocalEndpoint).Port;
        _bucle = Task.Run(AceptarAsync);
    }

    public string Host => "127.0.0.1";
    public int Puerto { get; }
    public string ContrasenaComunicacion { get; }
    public string NumeroSerie { get; set; } = "3150A1000001";
    public string Modelo { get; set; } = "GC150";
    public string Nombre { get; set; } = "Anviz GC150";

    public void AgregarUsuario(UsuarioAnviz usuario)
    {
        // Users and punches exist only in this process's lists and are gone once it ends, unlike a
        // real GC150, which stores its enrolled users and punch records on the device itself.
        lock (_candado) _usuarios.Add(usuario);
    }

    public void AgregarMarcaje(MarcajeAnviz marcaje)
    {
        lock (_candado)
        {
            _marcajes.Add(marcaje);
            _marcajesNuevos++;
        }
    }

    private async Task AceptarAsync()
    {
        while (!_cierre.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _escucha.AcceptSocketAsync(_cierre.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => AtenderAsync(socket));
        }
    }

    /// <summary>One session: the client authenticates, then asks; download cursors live per session.</summary>
    private async Task AtenderAsync(Socket socket)
    {
        using var _ = socket;
        using var flujo = new NetworkStream(socket, ownsSocket: false);
        bool autenticado = false;
        int cursorUsuarios = 0;
        int cursorMarcajes = 0;

        try
        {
            while (!_cierre.IsCancellationRequested)
            {
                var cabecera = new byte[8];
                if (!await LeerExactoAsync(flujo, cabecera)) return;
                if (cabecera[0] != Inicio) return;

                int largo = (cabecera[6] << 8) | cabecera[7];
                var datos = new byte[largo];
                var crcBytes = new byte[2];
                if (!await LeerExactoAsync(flujo, datos) || !await LeerExactoAsync(flujo, crcBytes)) return;

                var firmado = cabecera.Concat(datos).ToArray();
                ushort crc = CalcularCrc16(firmado);
                // A frame with a bad CRC is not answered; the connection is dropped.
                if (crcBytes[0] != (byte)(crc & 0xFF) || crcBytes[1] != (byte)(crc >> 8)) return;

                int canal = (cabecera[1] << 24) | (cabecera[2] << 16) | (cabecera[3] << 8) | cabecera[4];
                byte comando = cabecera[5];

                // 0xFF is the client's answer to a device ping: nothing to reply.
                if (comando == 0xFF) continue;

                (byte ret, byte[] respuesta) = comando switch
                {
                    0x04 => Autenticar(datos, ref autenticado),
                    _ when !autenticado => (RetFalla, Array.Empty<byte>()),
                    0x30 => (RetOk, Encoding.ASCII.GetBytes(Nombre)),
                    0x38 => (RetOk, Reloj()),
                    0x3C => (RetOk, Contadores()),
                    0x40 => (RetOk, Marcajes(datos, ref cursorMarcajes)),
                    0x46 => (RetOk, Encoding.ASCII.GetBytes(NumeroSerie)),
                    0x48 => (RetOk, Encoding.ASCII.GetBytes(Modelo)),
                    0x72 => (RetOk, Usuarios(datos, ref cursorUsuarios)),
                    _ => (RetFalla, Array.Empty<byte>())
                };

                var trama = ConstruirRespuesta(canal, comando, ret, respuesta);
                await flujo.WriteAsync(trama, _cierre.Token);
            }
        }
        catch (Exception)
        {
            // Client gone or server closing.
        }
    }

    private (byte, byte[]) Autenticar(byte[] datos, ref bool autenticado)
    {
        string recibida = datos.Length >= 24 ? Encoding.ASCII.GetString(datos, 12, 12).TrimEnd('\0', ' ') : string.Empty;
        autenticado = recibida == ContrasenaComunicacion;
        return (autenticado ? RetOk : RetFalla, Array.Empty<byte>());
    }

    private static byte[] Reloj()
    {
        // Reports the host's current time at the moment of each request, so this stub has no clock
        // of its own that could be set or drift, unlike a real GC150, which keeps its own settable
        // clock.
        var ahora = DateTime.Now;
        return new[] { (byte)(ahora.Year - 2000), (byte)ahora.Month, (byte)ahora.Day, (byte)ahora.Hour, (byte)ahora.Minute, (byte)ahora.Second };
    }

    /// <summary>Six 24-bit counters: users, fingerprints, passwords, cards, punches, new punches.</summary>
    private byte[] Contadores()
    {
        lock (_candado)
        {
            var salida = new byte[18];
            EscribirU24(salida, 0, _usuarios.Count);
            EscribirU24(salida, 3, _usuarios.Sum(u => (u.Huella1 ? 1 : 0) + (u.Huella2 ? 1 : 0)));
            EscribirU24(salida, 6, _usuarios.Count(u => u.Contrasena.HasValue));
            EscribirU24(salida, 9, _usuarios.Count(u => u.Tarjeta.HasValue));
            EscribirU24(salida, 12, _marcajes.Count);
            EscribirU24(salida, 15, _marcajesNuevos);
            return salida;
        }
    }

    /// <summary>Params [1 = from the start / 0 = continue, how many]; reply [count] + count × 40 bytes.</summary>
    private byte[] Usuarios(byte[] datos, ref int cursor)
    {
        if (datos.Length >= 1 && datos[0] == 1) cursor = 0;
        int pedidos = datos.Length >= 2 ? datos[1] : 8;

        lock (_candado)
        {
            var lote = _usuarios.Skip(cursor).Take(pedidos).ToList();
            cursor += lote.Count;

            var salida = new byte[1 + lote.Count * TamanoUsuario];
            salida[0] = (byte)lote.Count;
            for (int i = 0; i < lote.Count; i++)
            {
                CodificarUsuario(lote[i]).CopyTo(salida, 1 + i * TamanoUsuario);
            }
            return salida;
        }
    }

    /// <summary>Params [1 = from the start / 0 = continue, how many ≤ 25]; reply [count] + count × 14 bytes.</summary>
    private byte[] Marcajes(byte[] datos, ref int cursor)
    {
        if (datos.Length >= 1 && datos[0] == 1) cursor = 0;
        int pedidos = Math.Min(25, datos.Length >= 2 ? (int)datos[1] : 25);

        lock (_candado)
        {
            var lote = _marcajes.Skip(cursor).Take(pedidos).ToList();
            cursor += lote.Count;
            _marcajesNuevos = Math.Max(0, _marcajes.Count - cursor);

            var salida = new byte[1 + lote.Count * TamanoMarcaje];
            salida[0] = (byte)lote.Count;
            for (int i = 0; i < lote.Count; i++)
            {
                CodificarMarcaje(lote[i]).CopyTo(salida, 1 + i * TamanoMarcaje);
            }
            return salida;
        }
    }

    private static byte[] CodificarUsuario(UsuarioAnviz u)
    {
        var b = new byte[TamanoUsuario];
        EscribirU40(b, 0, u.Id);
        if (u.Contrasena.HasValue)
        {
            EscribirU24(b, 5, u.Contrasena.Value);
        }
        else
        {
            b[5] = b[6] = b[7] = 0xFF;
        }
        uint tarjeta = u.Tarjeta ?? 0xFFFFFFFF;
        b[8] = (byte)(tarjeta >> 24); b[9] = (byte)(tarjeta >> 16); b[10] = (byte)(tarjeta >> 8); b[11] = (byte)tarjeta;
        var nombre = Encoding.BigEndianUnicode.GetBytes(u.Nombre.Length > 10 ? u.Nombre[..10] : u.Nombre);
        Array.Copy(nombre, 0, b, 12, Math.Min(nombre.Length, 20));
        b[32] = u.Departamento;
        b[33] = u.Grupo;
        int huellas = (u.Huella1 ? 1 : 0) | (u.Huella2 ? 2 : 0);
        b[35] = (byte)(huellas >> 8);
        b[36] = (byte)huellas;
        b[39] = u.Administrador ? (byte)0xC0 : (byte)0x00;
        return b;
    }

    private static byte[] CodificarMarcaje(MarcajeAnviz m)
    {
        var b = new byte[TamanoMarcaje];
        EscribirU40(b, 0, m.UsuarioId);
        uint segundos = (uint)Math.Max(0, (m.FechaLocal - EpocaAnviz).TotalSeconds);
        b[5] = (byte)(segundos >> 24); b[6] = (byte)(segundos >> 16); b[7] = (byte)(segundos >> 8); b[8] = (byte)segundos;
        b[9] = m.Verificacion;
        b[10] = (byte)((m.Estado & 0x0F) | (m.AbrePuerta ? 0x80 : 0x00));
        EscribirU24(b, 11, m.CodigoTrabajo);
        return b;
    }

    private static byte[] ConstruirRespuesta(int canal, byte comando, byte ret, byte[] datos)
    {
        var trama = new byte[9 + datos.Length];
        trama[0] = Inicio;
        trama[1] = (byte)(canal >> 24); trama[2] = (byte)(canal >> 16); trama[3] = (byte)(canal >> 8); trama[4] = (byte)canal;
        trama[5] = (byte)(comando + 0x80);
        trama[6] = ret;
        trama[7] = (byte)(datos.Length >> 8);
        trama[8] = (byte)datos.Length;
        datos.CopyTo(trama, 9);

        ushort crc = CalcularCrc16(trama);
        return trama.Concat(new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) }).ToArray();
    }

    private static ushort CalcularCrc16(byte[] datos)
    {
        ushort crc = 0xFFFF;
        foreach (var b in datos)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
        }
        return crc;
    }

    private static void EscribirU24(byte[] b, int o, int v)
    {
        b[o] = (byte)(v >> 16); b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)v;
    }

    private static void EscribirU40(byte[] b, int o, long v)
    {
        b[o] = (byte)(v >> 32); b[o + 1] = (byte)(v >> 24); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 8); b[o + 4] = (byte)v;
    }

    private async Task<bool> LeerExactoAsync(NetworkStream flujo, byte[] buffer)
    {
        int leidos = 0;
        while (leidos < buffer.Length)
        {
            int n = await flujo.ReadAsync(buffer.AsMemory(leidos), _cierre.Token);
            if (n == 0) return false;
            leidos += n;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        _cierre.Cancel();
        _escucha.Stop();
        try { await _bucle; } catch { }
        _cierre.Dispose();
    }
}
