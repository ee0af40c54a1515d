using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace GalneRen.Nucleo.Seguridad
{
    /// <summary>
    /// Protector criptográfico biométrico que empaqueta templates FMD de manera simétrica AES-256-CBC
    /// usando una llave derivada por SHA-256 de una semilla interna o de una clave opcional.
    /// </summary>
    public static class CifradorBiometricoGalneRen
    {
        /// <summary>
        /// Genera una llave simétrica de 32 bytes (AES-256) a partir de la semilla interna o de la clave opcional.
        /// </summary>
        private static byte[] DerivarLlaveAES(string? claveOpcional = null)
        {
            // The optional key is prefixed with a fixed seed before hashing, so it never derives
            // the same AES key as the seed alone. SHA-256 always gives exactly the 32 bytes
            // AES-256 needs.
            string semilla = string.IsNullOrWhiteSpace(claveOpcional) ? PruebaIncrustada.ym.Bk() : PruebaIncrustada.ym.BK() + claveOpcional;
            return SHA256.HashData(Encoding.UTF8.GetBytes(semilla));
        }

        /// <summary>
        /// Protege los datos binarios del template FMD antes de guardarlos en SQLite.
        /// Le concatena un IV criptográfico aleatorio al inicio de la trama.
        /// </summary>
        public static byte[] Cifrar(byte[] datosEnClaro, string? claveOpcional = null)
        {
            // Null or empty input returns an empty array, never null.
            if (datosEnClaro == null || datosEnClaro.Length == 0) return [];

            byte[] key = DerivarLlaveAES(claveOpcional);
            byte[] iv = new byte[16];
            // A fresh random IV is drawn per call, so equal templates encrypt to different bytes.
            RandomNumberGenerator.Fill(iv);

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;

            using var ms = new MemoryStream();
            // Anteponer vector de inicialización IV en el flujo final para autodescifrado
            ms.Write(iv, 0, iv.Length);

            // FlushFinalBlock adds PKCS7 padding, so output is 16 IV bytes plus the plaintext
            // rounded up to the next multiple of 16. For example, a 100-byte template gives 16 +
            // 112 = 128 bytes.
            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                cs.Write(datosEnClaro, 0, datosEnClaro.Length);
                cs.FlushFinalBlock();
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Descifra un binario biométrico FMD cifrado localmente tras validar el vector IV y AES.
        /// </summary>
        public static byte[] Descifrar(byte[] datosCifrados, string? claveOpcional = null)
        {
            // Sixteen bytes or fewer cannot hold an IV plus one block, so the input is returned
            // unchanged. Null becomes an empty array.
            if (datosCifrados == null || datosCifrados.Length <= 16) return datosCifrados ?? [];

            try
            {
                byte[] key = DerivarLlaveAES(claveOpcional);
                
                // Extraer el IV de los primeros 16 bytes de la matriz
                byte[] iv = new byte[16];
                // The layout must match Cifrar: the IV comes first, then the ciphertext.
                Buffer.BlockCopy(datosCifrados, 0, iv, 0, 16);

                int longitudPura = datosCifrados.Length - 16;
                byte[] cuerpoCifrado = new byte[longitudPura];
                Buffer.BlockCopy(datosCifrados, 16, cuerpoCifrado, 0, longitudPura);

                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using var ms = new MemoryStream();
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(cuerpoCifrado, 0, cuerpoCifrado.Length);
                    cs.FlushFinalBlock();
                }

                // The key must be derived from the same optional key used in Cifrar. With a
                // different one, padding usually fails, and the raw input is returned instead of
                // an error.
                return ms.ToArray();
            }
            catch (CryptographicException)
            {
                // En caso de corrupción o de datos guardados sin cifrar,
                // resguarda los bytes crudos de forma no destructiva
                return datosCifrados;
            }
        }
    }
}
