// Stand-in for a network receipt printer: the RAW TCP port (9100 on a real printer) that takes
// ESC/POS bytes. Each connection is one print job; the bytes received until the sender closes are
// kept, in order, for whoever drives it to read back. It sends nothing back, like a RAW port.
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace GalneRen.Stubs.ImpresoraEscPos;

public sealed class ServidorImpresoraEscPos : IAsyncDisposable
{
    private readonly TcpListener _escucha;
    private readonly CancellationTokenSource _cierre = new();
    private readonly Channel<byte[]> _nuevos = Channel.CreateUnbounded<byte[]>();
    private readonly List<byte[]> _trabajos = new();
    private readonly Task _bucle;

    /// <summary>Listens on 127.0.0.1; port 0 takes a free one (see <see cref="Puerto"/>).</summary>
    public ServidorImpresoraEscPos(int puerto = 0)
    {
        _escucha = new TcpListener(IPAddress.Loopback, puerto);
        _escucha.Start();
        Puerto = ((IPEndPoint)_escucha.LocalEndpoint).Port;
        _bucle = Task.Run(AceptarAsync);
    }

    public string Host => "127.0.0.1";
    public int Puerto { get; }

    /// <summary>Every job received so far, oldest first.</summary>
    public IReadOnlyList<byte[]> Trabajos
    {
        get { lock (_trabajos) return _trabajos.ToList(); }
    }

    /// <summary>Waits for the next job to be received completely.</summary>
    public async Task<byte[]> EsperarTrabajoAsync(TimeSpan limite)
    {
        using var cts = new CancellationTokenSource(limite);
        return await _nuevos.Reader.ReadAsync(cts.Token);
    }

    private async Task AceptarAsync()
    {
        while (!_cierre.IsCancellationRequested)
        {
            TcpClient cliente;
            try
            {
                cliente = await _escucha.AcceptTcpClientAsync(_cierre.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => RecibirTrabajoAsync(cliente));
        }
    }

    private async Task RecibirTrabajoAsync(TcpClient cliente)
    {
        using (cliente)
        {
            var datos = new MemoryStream();
            try
            {
                await cliente.GetStream().CopyToAsync(datos, _cierre.Token);
            }
            catch (Exception)
            {
                // A dropped connection still keeps what arrived, as a printer prints it.
            }

            if (datos.Length == 0) return;
            var trabajo = datos.ToArray();
            lock (_trabajos) _trabajos.Add(trabajo);
            _nuevos.Writer.TryWrite(trabajo);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cierre.Cancel();
        _escucha.Stop();
        try { await _bucle; } catch { }
        _cierre.Dispose();
    }
}
