// Stand-in for the DigitalPersona U.are.U SDK (DPUruNet): the members AdaptadorDigitalPersonaUareU
// calls, written from that caller. The reader collection is always empty (no reader attached), so
// the program reports "no reader" and its own simulator (GALNEREN_BIOMETRIA_SIMULADOR=1) is how
// fingerprint jobs run here. The template functions work on the bytes they are given.
using System.Collections.ObjectModel;

namespace DPUruNet;

public static class Constants
{
    public enum ResultCode
    {
        DP_SUCCESS = 0,
        DP_NOT_IMPLEMENTED = 0x05BA000A,
        DP_FAILURE = 0x05BA000B,
        DP_NO_DATA = 0x05BA000C,
        DP_MORE_DATA = 0x05BA000D,
        DP_INVALID_PARAMETER = 0x05BA0014,
        DP_INVALID_DEVICE = 0x05BA0015,
        DP_DEVICE_BUSY = 0x05BA001E,
        DP_DEVICE_FAILURE = 0x05BA001F,
        DP_INVALID_FID = 0x05BA0065,
        DP_TOO_SMALL_AREA = 0x05BA0066,
        DP_INVALID_FMD = 0x05BA00C9,
        DP_ENROLLMENT_IN_PROGRESS = 0x05BA012D,
        DP_ENROLLMENT_NOT_STARTED = 0x05BA012E,
        DP_ENROLLMENT_NOT_READY = 0x05BA012F,
        DP_ENROLLMENT_INVALID_SET = 0x05BA0130
    }

    public enum ReaderStatuses
    {
        DP_STATUS_READY = 0,
        DP_STATUS_BUSY = 1,
        DP_STATUS_NEED_CALIBRATION = 2,
        DP_STATUS_FAILURE = 3
    }

    public enum CapturePriority
    {
        DP_PRIORITY_COOPERATIVE = 2,
        DP_PRIORITY_EXCLUSIVE = 4
    }

    public enum CaptureProcessing
    {
        DP_IMG_PROC_DEFAULT = 0,
        DP_IMG_PROC_PIV = 1
    }

    public enum CaptureQuality
    {
        DP_QUALITY_GOOD = 0,
        DP_QUALITY_TIMED_OUT = 1,
        DP_QUALITY_CANCELED = 2,
        DP_QUALITY_NO_FINGER = 4,
        DP_QUALITY_FAKE_FINGER = 8,
        DP_QUALITY_FINGER_TOO_LEFT = 16,
        DP_QUALITY_FINGER_TOO_RIGHT = 32,
        DP_QUALITY_FINGER_TOO_HIGH = 64,
        DP_QUALITY_FINGER_TOO_LOW = 128,
        DP_QUALITY_FINGER_OFF_CENTER = 256,
        DP_QUALITY_SCAN_SKEWED = 512,
        DP_QUALITY_SCAN_TOO_SHORT = 1024,
        DP_QUALITY_SCAN_TOO_LONG = 2048,
        DP_QUALITY_SCAN_TOO_SLOW = 4096,
        DP_QUALITY_SCAN_TOO_FAST = 8192,
        DP_QUALITY_SCAN_WRONG_DIRECTION = 16384,
        DP_QUALITY_READER_DIRTY = 32768
    }

    public static class Formats
    {
        public enum Fid { ANSI = 0x001B0401, ISO = 0x01010007 }
        public enum Fmd { ANSI = 0x001B0001, ISO = 0x01010001 }
    }
}

/// <summary>Raised when the native driver or its service is not usable.</summary>
public class SDKException : Exception
{
    public SDKException(string mensaje) : base(mensaje) { }
}

/// <summary>Fingerprint image data.</summary>
public class Fid
{
    public Fid(byte[] bytes) { Bytes = bytes; }
    public byte[] Bytes { get; }
}

/// <summary>Fingerprint minutiae data (a template or a sample).</summary>
public class Fmd
{
    public Fmd(byte[] bytes, Constants.Formats.Fmd formato) { Bytes = bytes; Format = formato; }
    public byte[] Bytes { get; }
    public Constants.Formats.Fmd Format { get; }
}

public class DataResult<T> where T : class
{
    public Constants.ResultCode ResultCode { get; set; }
    public T? Data { get; set; }
}

public class CaptureResult : DataResult<Fid>
{
    public Constants.CaptureQuality Quality { get; set; }
}

public class CompareResult
{
    public Constants.ResultCode ResultCode { get; set; }
    /// <summary>Dissimilarity score: 0 is identical, int.MaxValue is no match.</summary>
    public int Score { get; set; }
}

public class Id
{
    public string ProductName { get; set; } = string.Empty;
    public string VendorName { get; set; } = string.Empty;
}

public class ReaderDescription
{
    public Id Id { get; set; } = new();
    public string? SerialNumber { get; set; }
}

public class ReaderStatus
{
    public Constants.ReaderStatuses Status { get; set; }
}

public class Capabilities
{
    public int[] Resolutions { get; set; } = Array.Empty<int>();
}

/// <summary>
/// A fingerprint reader. The stand-in never hands one out (GetReaders is empty); an instance
/// reports a device failure for every operation.
/// </summary>
public class Reader : IDisposable
{
    public delegate void CaptureCallback(CaptureResult resultado);

    internal Reader() { }

    public ReaderDescription Description { get; } = new();
    public ReaderStatus? Status { get; private set; }
    public Capabilities? Capabilities { get; } = new();

    public event CaptureCallback? On_Captured;

    public Constants.ResultCode GetStatus()
    {
        Status = new ReaderStatus { Status = Constants.ReaderStatuses.DP_STATUS_FAILURE };
        return Constants.ResultCode.DP_DEVICE_FAILURE;
    }

    public Constants.ResultCode Open(Constants.CapturePriority prioridad) => Constants.ResultCode.DP_DEVICE_FAILURE;

    public Constants.ResultCode Calibrate() => Constants.ResultCode.DP_DEVICE_FAILURE;

    public Constants.ResultCode CaptureAsync(Constants.Formats.Fid formato, Constants.CaptureProcessing procesamiento, int resolucion)
        => Constants.ResultCode.DP_DEVICE_FAILURE;

    public CaptureResult Capture(Constants.Formats.Fid formato, Constants.CaptureProcessing procesamiento, int resolucion, int timeoutMs)
        => new() { ResultCode = Constants.ResultCode.DP_DEVICE_FAILURE, Quality = Constants.CaptureQuality.DP_QUALITY_NO_FINGER };

    public Constants.ResultCode CancelCapture() => Constants.ResultCode.DP_SUCCESS;

    public void Dispose()
    {
        On_Captured = null;
    }
}

public class ReaderCollection : ReadOnlyCollection<Reader>, IDisposable
{
    private ReaderCollection(IList<Reader> lectores) : base(lectores) { }

    /// <summary>The readers attached to this machine: none.</summary>
    public static ReaderCollection GetReaders() => new(new List<Reader>());

    public void Dispose() { }
}

public static class FeatureExtraction
{
    /// <summary>The sample's minutiae are taken as the image bytes themselves.</summary>
    public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd formato)
    {
        if (fid == null || fid.Bytes.Length == 0)
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_INVALID_FID };
        return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd((byte[])fid.Bytes.Clone(), formato) };
    }
}

public static class Importer
{
    public static DataResult<Fmd> ImportFmd(byte[] datos, Constants.Formats.Fmd formatoOrigen, Constants.Formats.Fmd formatoDestino)
    {
        if (datos == null || datos.Length == 0)
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_INVALID_FMD };
        return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd((byte[])datos.Clone(), formatoDestino) };
    }
}

public static class Enrollment
{
    /// <summary>
    /// Builds one template from the samples of one finger: the samples must agree, and the first
    /// becomes the template.
    /// </summary>
    public static DataResult<Fmd> CreateEnrollmentFmd(Constants.Formats.Fmd formato, IEnumerable<Fmd> muestras)
    {
        var lista = muestras?.ToList() ?? new List<Fmd>();
        if (lista.Count == 0)
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_ENROLLMENT_NOT_READY };
        if (lista.Any(m => !m.Bytes.AsSpan().SequenceEqual(lista[0].Bytes)))
            return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_ENROLLMENT_INVALID_SET };
        return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd((byte[])lista[0].Bytes.Clone(), formato) };
    }
}

public static class Comparison
{
    /// <summary>Score 0 for identical templates, int.MaxValue otherwise.</summary>
    public static CompareResult Compare(Fmd fmd1, int vista1, Fmd fmd2, int vista2)
    {
        if (fmd1 == null || fmd2 == null)
            return new CompareResult { ResultCode = Constants.ResultCode.DP_INVALID_PARAMETER, Score = int.MaxValue };
        bool iguales = fmd1.Bytes.AsSpan().SequenceEqual(fmd2.Bytes);
        return new CompareResult { ResultCode = Constants.ResultCode.DP_SUCCESS, Score = iguales ? 0 : int.MaxValue };
    }
}
