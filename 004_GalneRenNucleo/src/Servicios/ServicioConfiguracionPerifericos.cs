/*
 * Builds a peripheral configuration for a business, optionally narrowed to one register: printer,
 * cash drawer, scale and payment terminal. It reads a flat dictionary of string preferences and
 * parses each entry into a typed field, and it writes the same shape back one key at a time. Reads
 * go through a process-wide cache keyed by business and register, which holds each built
 * configuration for sixty seconds. Global keys are applied first; when a register id is given,
 * register-prefixed keys then overwrite selected fields. Saving clears the cache before and after
 * its writes, and both operations turn exceptions into failed results instead of throwing.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Servicios
{
	/// <summary>
	/// Each instance holds only the repository reference. The cache and its lifetime are static, so
	/// every instance in the process reads, fills and clears the same entries.
	/// </summary>
	public class ServicioConfiguracionPerifericos : IServicioConfiguracionPerifericos
	{
		/// <summary>
		/// Source and sink of every key. A read asks for one module's whole dictionary at once,
		/// while a write stores one preference per call.
		/// </summary>
		private readonly IRepositorioPreferencias _repositorioPreferencias;
		/// <summary>
		/// Each value pairs a UTC expiry with the built configuration. Expired entries are never
		/// removed on their own; they stay until the next load for that key overwrites them or a
		/// Clear drops them.
		/// </summary>
		private static readonly ConcurrentDictionary<string, (DateTime ExpiraEn, ConfiguracionPerifericos Config)> _cache = new();
		/// <summary>
		/// An entry written at UTC time T is served until T plus 60 seconds. A read at exactly that
		/// moment misses, because the expiry check is strictly less-than.
		/// </summary>
		private static readonly TimeSpan TtlCache = TimeSpan.FromSeconds(60);

		/// <summary>
		/// Drops every entry for every business and register at once. There is no per-key removal,
		/// so one save makes every register of every business reload on its next read.
		/// </summary>
		public static void InvalidarCache()
		{
			_cache.Clear();
		}

		public ServicioConfiguracionPerifericos(IRepositorioPreferencias repositorioPreferencias)
		{
			_repositorioPreferencias = repositorioPreferencias;
		}

		/// <summary>
		/// Returns the cached configuration if its key has not expired. Otherwise it loads the
		/// module dictionary, applies the global keys and then the register overrides, caches the
		/// result and returns it. Any exception becomes a failed result that carries the exception
		/// message.
		/// </summary>
		public async Task<ResultadoOperacion<ConfiguracionPerifericos>> ObtenerConfiguracionAsync(string negocioId, string cajaId = null)
		{
			// For negocioId "N1" and cajaId "C2" the key is "N1|C2", and a null cajaId gives
			// "N1|LEGACY_GLOBAL". An empty or whitespace cajaId gets its own key ("N1|" or "N1| ")
			// yet, like null, skips the register overrides further down.
			var keyCache = negocioId + "|" + (cajaId ?? "LEGACY_GLOBAL");
			if (_cache.TryGetValue(keyCache, out var itemCache))
			{
				// An expired entry falls through to a full reload that overwrites it. Two
				// concurrent misses for the same key both load from the repository, and the later
				// cache write wins.
				if (DateTime.UtcNow < itemCache.ExpiraEn)
				{
					// The cached instance itself is returned, so every caller within the sixty
					// seconds receives the same object.
					return ResultadoOperacion<ConfiguracionPerifericos>.Exito(itemCache.Config, Locale.Get("11110110101101100011011010110100110000101100000"));
				}
			}

			try
			{
				// One call fetches every preference of the module, global and register-prefixed
				// alike. All lookups below run against this in-memory dictionary, so no further
				// repository calls happen during the build.
				var dic = await _repositorioPreferencias.ObtenerTodasPorModuloAsync(negocioId, Locale.Get("0064101111101010001100111010111100111"));
				// Every field starts from whatever the new instance holds. A key that is missing
				// or fails to parse leaves that starting value in place.
				var config = new ConfiguracionPerifericos();

				// Cargar globales
				if (dic.TryGetValue(Locale.Get("11000100010000111011101100101000100100110011101011101001011001100001"), out var src))
				{
					// Enum.TryParse without ignoreCase matches member names case-sensitively and
					// also accepts numeric text. The names written by ToString on save therefore
					// round-trip.
					if (Enum.TryParse<TipoConexionImpresora>(src, out var outCon))
						config.Impresora.TipoConexion = outCon;
				}

				// Plain string fields are copied as stored, an empty string included. No blank
				// check is made here, unlike the register override of the same field.
				if (dic.TryGetValue(Locale.Get("1000110100110011011111010111010011011100101100111001011110110000110101100"), out var val)) config.Impresora.NombreOIp = val;
				// int.TryParse uses the current culture. Text such as "9100x" fails, and the port
				// keeps its starting value.
				if (dic.TryGetValue(Locale.Get("11000000100110100101100000111010100011101110100010011100101000001"), out var puertoTcpRaw) && int.TryParse(puertoTcpRaw, out var pTcp)) config.Impresora.PuertoTcp = pTcp;
				if (dic.TryGetValue(Locale.Get("110111101101101110100101111010110000101"), out var anchoPapelRaw) && Enum.TryParse<AnchoPapelImpresora>(anchoPapelRaw, out var apParsed)) config.Impresora.AnchoPapel = apParsed;
				// bool.TryParse accepts "True" and "False" in any casing, which matches what
				// bool.ToString writes in the save method.
				if (dic.TryGetValue(Locale.Get("10001111010101101000000111101011001011101001001010100111110100101100000"), out var cortarPapelRaw) && bool.TryParse(cortarPapelRaw, out var cpParsed)) config.Impresora.CortarPapel = cpParsed;
				
				if (dic.TryGetValue(Locale.Get("111010101110001111000101010101001001110111100111000111010100101010010100101110110000110101100"), out var encPers)) config.Impresora.EncabezadoPersonalizado = encPers;
				if (dic.TryGetValue(Locale.Get("1001011100001011110111100010111001011110110000110101100"), out var piePers)) config.Impresora.PiePersonalizado = piePers;

				// A numeric string parses here even when it names no defined member, and that
				// value is then assigned as is.
				if (dic.TryGetValue(Locale.Get("111010101110001110110111110101010110100101100000"), out var mirRaw) && Enum.TryParse<ModoImpresionTicketVenta>(mirRaw, out var mirP)) config.Impresora.ModoImpresionVenta = mirP;
				// The enum key takes precedence. The older bool key is read only when the enum key
				// is absent or unparseable: true maps to Automatico, false to Desactivado.
				if (dic.TryGetValue(Locale.Get("111010111010101011100100100111100101110110100101100000"), out var miiRaw) && Enum.TryParse<ModoImpresionInventario>(miiRaw, out var miiP)) 
					config.Impresora.ModoImpresionInventario = miiP;
				else if (dic.TryGetValue(Locale.Get("1101010101111110100110101001111011110110100101100000"), out var imovRaw) && bool.TryParse(imovRaw, out var imovP))
					config.Impresora.ModoImpresionInventario = imovP ? ModoImpresionInventario.Automatico : ModoImpresionInventario.Desactivado;

				// Header and footer texts for each document kind are copied verbatim. They have no
				// register-prefixed variant in either read or save, so every register of a
				// business shares them.
				if (dic.TryGetValue(Locale.Get("11100011100110111010111100111010101110100101100001"), out var encVenta)) config.Impresora.EncabezadoVenta = encVenta;
				if (dic.TryGetValue(Locale.Get("1000011110100101110110000011010111001011001100001"), out var pieVenta)) config.Impresora.PieVenta = pieVenta;
				if (dic.TryGetValue(Locale.Get("111010111101100000100111010110100101100000111010101110101001"), out var encCorte)) config.Impresora.EncabezadoCorte = encCorte;
				if (dic.TryGetValue(Locale.Get("11101011100001111011011100111011110101010000"), out var pieCorte)) config.Impresora.PieCorte = pieCorte;
				if (dic.TryGetValue(Locale.Get("111000111100101111011110100101110110110010101001"), out var encMov)) config.Impresora.EncabezadoMovimiento = encMov;
				if (dic.TryGetValue(Locale.Get("1110100101100000111000101111101010111101111000111"), out var pieMov)) config.Impresora.PieMovimiento = pieMov;

				if (dic.TryGetValue(Locale.Get("11100010001001110100111110110101111010010110100101100000"), out var encVale)) config.Impresora.EncabezadoValeEnvase = encVale;
				if (dic.TryGetValue(Locale.Get("1001111101111010110100101011100110010110100101100000"), out var pieVale)) config.Impresora.PieValeEnvase = pieVale;

				// Cajón
				if (dic.TryGetValue(Locale.Get("1101101011110011011111010111010011011110101110010111001010010001"), out var cajaHabRaw) && bool.TryParse(cajaHabRaw, out var cjhab)) config.Cajon.Habilitado = cjhab;
				if (dic.TryGetValue(Locale.Get("11111010101101001111011100111100101001111100100101100100101"), out var cajModoRaw) && Enum.TryParse<ModoAperturaCajon>(cajModoRaw, out var cjmodo)) config.Cajon.Modo = cjmodo;
				// The drawer's COM port and hex sequence come only from global keys. The register
				// block has no override for them, so they are the same for every register of the
				// business.
				if (dic.TryGetValue(Locale.Get("1101101011110011011111010111010011011101001101001001111101011110100101100100101"), out var cajPuerto)) config.Cajon.PuertoCom = cajPuerto;
				if (dic.TryGetValue(Locale.Get("111001110010101100011011101100100001100100101100100111100"), out var cajSec)) config.Cajon.SecuenciaHex = cajSec;
				if (dic.TryGetValue(Locale.Get("11100111110010110000110001101100100101100100011110"), out var cajEfecRaw) && bool.TryParse(cajEfecRaw, out var cjefec)) config.Cajon.AbrirSoloEnEfectivo = cjefec;

				// Báscula
				if (dic.TryGetValue(Locale.Get("11100101001011110111101001111100101100100101"), out var bscTipo) && Enum.TryParse<TipoBascula>(bscTipo, out var btpsc)) config.Bascula.Tipo = btpsc;
				if (dic.TryGetValue(Locale.Get("1110010101110001010110010001000001101011100100101"), out var bscMarca) && Enum.TryParse<MarcaBascula>(bscMarca, out var bmsc)) config.Bascula.Marca = bmsc;
				if (dic.TryGetValue(Locale.Get("111001111110011110110110001101011101111001011001001010010100000"), out var bscPuerto)) config.Bascula.PuertoCom = bscPuerto;
				// Baud rate is taken as any parseable integer with no range check, so zero or
				// negative values pass through.
				if (dic.TryGetValue(Locale.Get("1100010001000011101110111010100010011100111101011100100101100100101"), out var bscBaudios) && int.TryParse(bscBaudios, out var bbaud)) config.Bascula.Baudios = bbaud;

				// Terminal
				if (dic.TryGetValue(Locale.Get("111011100101001011110000110001001111011100000111101101101110111100100101101110100011100100101"), out var termHab) && bool.TryParse(termHab, out var thab)) config.TerminalPago.Habilitado = thab;
				if (dic.TryGetValue(Locale.Get("11100101111101110110010100101110011010100000100101110111100100101000110011"), out var termProv) && Enum.TryParse<ProveedorTerminalPago>(termProv, out var tprov)) config.TerminalPago.Proveedor = tprov;
				if (dic.TryGetValue(Locale.Get("11011011100111101101011110011101100101011011111001010001101100101"), out var termId)) config.TerminalPago.DeviceId = termId;
				if (dic.TryGetValue(Locale.Get("1100100101011101110101101011110011010010110110011001100011000111"), out var termName)) config.TerminalPago.NombreTerminal = termName;
				// Timeout is whole seconds with no range check; zero or negative values parse and
				// are kept.
				if (dic.TryGetValue(Locale.Get("1100000110010101001011000101101000111101011000101100000"), out var termTimeout) && int.TryParse(termTimeout, out var ttimeout)) config.TerminalPago.TimeoutSegundos = ttimeout;
				if (dic.TryGetValue(Locale.Get("11010110101011011110101101100100101101010000100101100000110101100"), out var termCobro) && bool.TryParse(termCobro, out var tcobro)) config.TerminalPago.CobroAutomaticoAlSeleccionarTarjeta = tcobro;
				if (dic.TryGetValue(Locale.Get("11011010111100110111110101110100110111001000010011010101101011110110010001010001001101001000100"), out var termImprimir) && bool.TryParse(termImprimir, out var timp)) config.TerminalPago.ImprimirVoucherEnTerminal = timp;

				// Si vienen por cajaId, sobreescribimos con los MULTICAJA
				if (!string.IsNullOrWhiteSpace(cajaId))
				{
					// Each register key is built from a fixed prefix, the register id, a per-group
					// suffix and a short field name. These reads run after all global reads, so a
					// parseable register value replaces the global one field by field, and
					// register keys that are absent leave the global value standing.
					var pfx = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111001");
					if (dic.TryGetValue(pfx + Locale.Get("0100101111101010001100111010111100111"), out var boxType) && Enum.TryParse<TipoConexionImpresora>(boxType, out var boT)) config.Impresora.TipoConexion = boT;
					// The name-or-IP override is skipped when blank, so an empty register value
					// falls back to the global name instead of clearing it. The scale port
					// override below follows the same rule.
					if (dic.TryGetValue(pfx + Locale.Get("0010101111101010001100111010111100111"), out var boxNip) && !string.IsNullOrWhiteSpace(boxNip)) config.Impresora.NombreOIp = boxNip;
					if (dic.TryGetValue(pfx + Locale.Get("1100101111101010001100111010111100111"), out var boxTcp) && int.TryParse(boxTcp, out var bpt)) config.Impresora.PuertoTcp = bpt;
					if (dic.TryGetValue(pfx + Locale.Get("0000101111101010001100111010111100111"), out var boxPap) && Enum.TryParse<AnchoPapelImpresora>(boxPap, out var bpap)) config.Impresora.AnchoPapel = bpap;
					if (dic.TryGetValue(pfx + Locale.Get("0110001111101010001100111010111100111"), out var boxCut) && bool.TryParse(boxCut, out var bcut)) config.Impresora.CortarPapel = bcut;

					if (dic.TryGetValue(pfx + Locale.Get("1110101111101010001100111010111100111"), out var boxMrv) && Enum.TryParse<ModoImpresionTicketVenta>(boxMrv, out var bmrv)) config.Impresora.ModoImpresionVenta = bmrv;
					// Same precedence as the global inventory mode: the enum key first, and the
					// bool key only when the enum key is absent or unparseable.
					if (dic.TryGetValue(pfx + Locale.Get("1110001111101010001100111010111100111"), out var boxMiiRaw) && Enum.TryParse<ModoImpresionInventario>(boxMiiRaw, out var bmii)) 
						config.Impresora.ModoImpresionInventario = bmii;
					else if (dic.TryGetValue(pfx + Locale.Get("1101101111101010001100111010111100111"), out var boxMiv) && bool.TryParse(boxMiv, out var bmiv))
						config.Impresora.ModoImpresionInventario = bmiv ? ModoImpresionInventario.Automatico : ModoImpresionInventario.Desactivado;

					// Scale keys use their own group suffix on the same register prefix. The save
					// method builds identical prefixes, so keys written there are found here.
					var bscPfx = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111110101");
					if (dic.TryGetValue(bscPfx + Locale.Get("0100101111101010001100111010111100111"), out var boxBscTp) && Enum.TryParse<TipoBascula>(boxBscTp, out var boxBtp)) config.Bascula.Tipo = boxBtp;
					if (dic.TryGetValue(bscPfx + Locale.Get("0001101111101010001100111010111100111111"), out var boxBscMrc) && Enum.TryParse<MarcaBascula>(boxBscMrc, out var boxBmrc)) config.Bascula.Marca = boxBmrc;
					if (dic.TryGetValue(bscPfx + Locale.Get("1100101111101010001100111010111100111"), out var boxBscPrt) && !string.IsNullOrWhiteSpace(boxBscPrt)) config.Bascula.PuertoCom = boxBscPrt;
					if (dic.TryGetValue(bscPfx + Locale.Get("1010101111101010001100111010111100111"), out var boxBscBd) && int.TryParse(boxBscBd, out var boxBbd)) config.Bascula.Baudios = boxBbd;

					var cjPfx = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111011101");
					// Only enabled, mode and cash-only are overridable per register; port and
					// sequence stay global, as noted above.
					if (dic.TryGetValue(cjPfx + Locale.Get("0101001111101010001100111010111100111"), out var boxCjHab) && bool.TryParse(boxCjHab, out var boxCjHb)) config.Cajon.Habilitado = boxCjHb;
					if (dic.TryGetValue(cjPfx + Locale.Get("1111011101010101110100101"), out var boxCjMod) && Enum.TryParse<ModoAperturaCajon>(boxCjMod, out var boxCjM)) config.Cajon.Modo = boxCjM;
					if (dic.TryGetValue(cjPfx + Locale.Get("0001101111101010001100111010111100111"), out var boxCjEfc) && bool.TryParse(boxCjEfc, out var boxCjEfv)) config.Cajon.AbrirSoloEnEfectivo = boxCjEfv;

					var tpfx = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111101");
					if (dic.TryGetValue(tpfx + Locale.Get("0111001111101010001100111010111100111"), out var boxTrmHb) && bool.TryParse(boxTrmHb, out var boxTrmHb2)) config.TerminalPago.Habilitado = boxTrmHb2;
					if (dic.TryGetValue(tpfx + Locale.Get("0100001111101010001100111010111100111"), out var boxTrmPv) && Enum.TryParse<Nucleo.Dominio.Enumeraciones.ProveedorTerminalPago>(boxTrmPv, out var boxTrm)) config.TerminalPago.Proveedor = boxTrm;
					// Terminal device id and name overrides apply whenever the key exists, even
					// with an empty value. The printer name and scale port overrides, by contrast,
					// skip blank values.
					if (dic.TryGetValue(tpfx + Locale.Get("1001101111101010001100111010111100111"), out var boxTrmId)) config.TerminalPago.DeviceId = boxTrmId;
					if (dic.TryGetValue(tpfx + Locale.Get("0010101111101010001100111010111100111"), out var boxTrmNm)) config.TerminalPago.NombreTerminal = boxTrmNm;
					if (dic.TryGetValue(tpfx + Locale.Get("1011001111101010001100111010111100111"), out var boxTrmTo) && int.TryParse(boxTrmTo, out var boxTrmT)) config.TerminalPago.TimeoutSegundos = boxTrmT;
					if (dic.TryGetValue(tpfx + Locale.Get("1000101111101010001100111010111100111"), out var boxTrmCo) && bool.TryParse(boxTrmCo, out var boxTrmCb)) config.TerminalPago.CobroAutomaticoAlSeleccionarTarjeta = boxTrmCb;
					if (dic.TryGetValue(tpfx + Locale.Get("1111001111101010001100111010111100111"), out var boxTrmIm) && bool.TryParse(boxTrmIm, out var boxTrmIm2)) config.TerminalPago.ImprimirVoucherEnTerminal = boxTrmIm2;
				}

				// Only a fully built configuration is cached. An exception above skips this line,
				// so a failed load leaves any prior entry for the key as it was, expired or not.
				_cache[keyCache] = (DateTime.UtcNow.Add(TtlCache), config);
				return ResultadoOperacion<ConfiguracionPerifericos>.Exito(config, Locale.Get("11110110101101100011011010110100110000101100000"));
			}
			catch (Exception ex)
			{
				// The failure text is a localized prefix followed by the exception message, paired
				// with a second localized value.
				return ResultadoOperacion<ConfiguracionPerifericos>.Falla(Locale.Get("0101101001111011111011101010101110100101") + ex.Message, Locale.Get("0110101111101100111110101"));
			}
		}

		/// <summary>
		/// Writes every field as text with one repository call per key. With a register id, device
		/// settings go to register-prefixed keys and the global device keys are left alone; without
		/// one, the global device keys are written instead. Templates and print modes go to global
		/// keys in both cases, so a save for one register also changes them for every register.
		/// </summary>
		public async Task<ResultadoOperacion<bool>> GuardarConfiguracionAsync(string negocioId, ConfiguracionPerifericos config, string cajaId = null)
		{
			try
			{
				// Clearing before any write stops a read during the save from being served an
				// entry built before it.
				_cache.Clear();

				// An empty or whitespace id counts as no register here, matching the read path
				// that skips overrides for it.
				if (!string.IsNullOrWhiteSpace(cajaId))
				{
					// Enum and bool values are stored through ToString, as names or as True/False.
					// The read path's TryParse calls accept both forms.
					var pC = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111001");
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("0100101111101010001100111010111100111"), config.Impresora.TipoConexion.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("0010101111101010001100111010111100111"), config.Impresora.NombreOIp);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("1100101111101010001100111010111100111"), config.Impresora.PuertoTcp.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("0000101111101010001100111010111100111"), config.Impresora.AnchoPapel.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("0110001111101010001100111010111100111"), config.Impresora.CortarPapel.ToString());

					var bP = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111110101");
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, bP + Locale.Get("0100101111101010001100111010111100111"), config.Bascula.Tipo.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, bP + Locale.Get("0001101111101010001100111010111100111111"), config.Bascula.Marca.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, bP + Locale.Get("1100101111101010001100111010111100111"), config.Bascula.PuertoCom);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, bP + Locale.Get("1010101111101010001100111010111100111"), config.Bascula.Baudios.ToString());

					var ccP = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111011101");
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, ccP + Locale.Get("0101001111101010001100111010111100111"), config.Cajon.Habilitado.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, ccP + Locale.Get("1111011101010101110100101"), config.Cajon.Modo.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, ccP + Locale.Get("0001101111101010001100111010111100111"), config.Cajon.AbrirSoloEnEfectivo.ToString());

					var tpP = Locale.Get("1111010111110101111110101") + cajaId + Locale.Get("111101");
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("0111001111101010001100111010111100111"), config.TerminalPago.Habilitado.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("0100001111101010001100111010111100111"), config.TerminalPago.Proveedor.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("1001101111101010001100111010111100111"), config.TerminalPago.DeviceId);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("0010101111101010001100111010111100111"), config.TerminalPago.NombreTerminal);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("1011001111101010001100111010111100111"), config.TerminalPago.TimeoutSegundos.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("1000101111101010001100111010111100111"), config.TerminalPago.CobroAutomaticoAlSeleccionarTarjeta.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, tpP + Locale.Get("1111001111101010001100111010111100111"), config.TerminalPago.ImprimirVoucherEnTerminal.ToString());

					// Both the inventory mode enum and the bool are written. On read the enum wins
					// whenever it parses, so the bool matters only where the enum key is missing
					// or unreadable.
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("1110101111101010001100111010111100111"), config.Impresora.ModoImpresionVenta.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("1110001111101010001100111010111100111"), config.Impresora.ModoImpresionInventario.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, pC + Locale.Get("1101101111101010001100111010111100111"), config.Impresora.ImprimirComprobanteMovimientoInventarioPorDefecto.ToString());
				}

				// Null template texts are stored as empty strings. Read copies an empty string
				// back verbatim, so a null template comes back as empty rather than null.
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111010101110001111000101010101001001110111100111000111010100101010010100101110110000110101100"), config.Impresora.EncabezadoPersonalizado ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1001011100001011110111100010111001011110110000110101100"), config.Impresora.PiePersonalizado ?? string.Empty);

				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11100011100110111010111100111010101110100101100001"), config.Impresora.EncabezadoVenta ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1000011110100101110110000011010111001011001100001"), config.Impresora.PieVenta ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111010111101100000100111010110100101100000111010101110101001"), config.Impresora.EncabezadoCorte ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11101011100001111011011100111011110101010000"), config.Impresora.PieCorte ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111000111100101111011110100101110110110010101001"), config.Impresora.EncabezadoMovimiento ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1110100101100000111000101111101010111101111000111"), config.Impresora.PieMovimiento ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11100010001001110100111110110101111010010110100101100000"), config.Impresora.EncabezadoValeEnvase ?? string.Empty);
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1001111101111010110100101011100110010110100101100000"), config.Impresora.PieValeEnvase ?? string.Empty);

				// These three global keys are written on every save, with or without a register
				// id.
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111010101110001110110111110101010110100101100000"), config.Impresora.ModoImpresionVenta.ToString());
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111010111010101011100100100111100101110110100101100000"), config.Impresora.ModoImpresionInventario.ToString());
				await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1101010101111110100110101001111011110110100101100000"), config.Impresora.ImprimirComprobanteMovimientoInventarioPorDefecto.ToString());

				// Global device keys are written only when no register id is given, the inverse of
				// the branch above.
				if (string.IsNullOrWhiteSpace(cajaId))
				{
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11000100010000111011101100101000100100110011101011101001011001100001"), config.Impresora.TipoConexion.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1000110100110011011111010111010011011100101100111001011110110000110101100"), config.Impresora.NombreOIp);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11000000100110100101100000111010100011101110100010011100101000001"), config.Impresora.PuertoTcp.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("110111101101101110100101111010110000101"), config.Impresora.AnchoPapel.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("10001111010101101000000111101011001011101001001010100111110100101100000"), config.Impresora.CortarPapel.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1101101011110011011111010111010011011110101110010111001010010001"), config.Cajon.Habilitado.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11111010101101001111011100111100101001111100100101100100101"), config.Cajon.Modo.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1101101011110011011111010111010011011101001101001001111101011110100101100100101"), config.Cajon.PuertoCom ?? string.Empty);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111001110010101100011011101100100001100100101100100111100"), config.Cajon.SecuenciaHex);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11100111110010110000110001101100100101100100011110"), config.Cajon.AbrirSoloEnEfectivo.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11100101001011110111101001111100101100100101"), config.Bascula.Tipo.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1110010101110001010110010001000001101011100100101"), config.Bascula.Marca.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111001111110011110110110001101011101111001011001001010010100000"), config.Bascula.PuertoCom);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1100010001000011101110111010100010011100111101011100100101100100101"), config.Bascula.Baudios.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("111011100101001011110000110001001111011100000111101101101110111100100101101110100011100100101"), config.TerminalPago.Habilitado.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11100101111101110110010100101110011010100000100101110111100100101000110011"), config.TerminalPago.Proveedor.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11011011100111101101011110011101100101011011111001010001101100101"), config.TerminalPago.DeviceId);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1100100101011101110101101011110011010010110110011001100011000111"), config.TerminalPago.NombreTerminal);
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("1100000110010101001011000101101000111101011000101100000"), config.TerminalPago.TimeoutSegundos.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11010110101011011110101101100100101101010000100101100000110101100"), config.TerminalPago.CobroAutomaticoAlSeleccionarTarjeta.ToString());
					await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, Locale.Get("11011010111100110111110101110100110111001000010011010101101011110110010001010001001101001000100"), config.TerminalPago.ImprimirVoucherEnTerminal.ToString());
				}

				// A read that ran between the first clear and here may have cached a half-written
				// state. Clearing again discards it, so the next read sees the complete save.
				InvalidarCache();
				return ResultadoOperacion<bool>.Exito(true, Locale.Get("11110110101101100011011010110100110000101100000"));
			}
			catch (Exception ex)
			{
				// The writes are not transactional. An exception part way through returns a
				// failure after earlier keys were already stored, with the cache already cleared.
				return ResultadoOperacion<bool>.Falla(Locale.Get("0101101111101101001011011101100101010000110111001100011000110101100") + ex.Message, Locale.Get("0110101111101100111110101"));
			}
		}
	}
}
