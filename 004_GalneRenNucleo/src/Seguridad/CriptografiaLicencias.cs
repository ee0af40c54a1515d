using System;
using System.Text;
using System.Text.Json;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Security.Cryptography;

namespace GalneRen.Nucleo.Seguridad
{
    /// <summary>
    /// Servicio de criptografía modular de alto nivel para la seguridad de Licencias GalneRen.
    /// Centraliza la verificación de firmas RSA (PKCS#1 v1.5) y el descifrado de licencias AES-256-CBC.
    /// </summary>
    public static class CriptografiaLicencias
    {
        /// <summary>
        /// Clave pública oficial RSA de GalneRen.
        /// </summary>
        public static string ClavePublicaGalneRen => PruebaIncrustada.ym.BL();

        /// <summary>
        /// Genera un nuevo par de claves RSA 2048-bit en formato PEM (X509 SubjectPublicKeyInfo) y PKCS#8.
        /// </summary>
        public static (string publica, string privada) GenerarNuevoParClaves()
        {
            using RSA rsa = RSA.Create(2048);
            // Both values are PEM text. The private half is returned to the caller and is not
            // stored here.
            string publica = rsa.ExportSubjectPublicKeyInfoPem();
            string privada = rsa.ExportPkcs8PrivateKeyPem();
            return (publica, privada);
        }

        /// <summary>
        /// Firma digitalmente una cadena UTF-8 bajo RSA PKCS#1 v1.5 con algoritmo SHA-256.
        /// </summary>
        public static string Firmar(string datosCanonicos, string clavePrivadaPem)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(clavePrivadaPem);
            byte[] datos = Encoding.UTF8.GetBytes(datosCanonicos);
            // The signature covers the exact UTF-8 bytes. Any change in spacing or field order of
            // the canonical string breaks verification.
            byte[] firma = rsa.SignData(datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(firma);
        }

        /// <summary>
        /// Verifica la firma digital RSA de forma nativa con la llave pública especificada.
        /// </summary>
        public static bool VerificarFirma(string datosCanonicos, string firmaBase64, string? clavePublicaPem = null)
        {
            try
            {
                using RSA rsa = RSA.Create();
                // A null key means the built-in public key is used.
                rsa.ImportFromPem(clavePublicaPem ?? ClavePublicaGalneRen);
                
                byte[] datosBytes = Encoding.UTF8.GetBytes(datosCanonicos);
                byte[] firmaBytes = Convert.FromBase64String(firmaBase64);

                return rsa.VerifyData(datosBytes, firmaBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                // Malformed PEM, malformed base64 and a mismatched signature all return false
                // alike.
                return false;
            }
        }

        public static string PrefijoCifradoV1 => PruebaIncrustada.ym.Bl();

        /// <summary>
        /// Encripta y empaqueta el DTO de licencia comercial bajo cifrado AES-256-CBC.
        /// </summary>
        /// <param name="licencia">DTO de licencia comercial a encriptar y proteger.</param>
        /// <param name="hardwareId">HardwareID de la máquina del cliente (opcional, para anclaje en la llave AES).</param>
        /// <returns>Cadena cifrada empaquetada en Base64.</returns>
        public static string EmpaquetarLicencia(DtoLicenciaCaja licencia, string? hardwareId = null)
        {
            string json = JsonSerializer.Serialize(licencia, new JsonSerializerOptions { WriteIndented = false });
            byte[] datosOriginales = Encoding.UTF8.GetBytes(json);

            string? idEfectivo = hardwareId ?? licencia.HardwareId;
            // Without a usable id, the licence is plain base64 JSON without the prefix.
            // DesempaquetarLicencia reads that form through its fallback path.
            if (string.IsNullOrWhiteSpace(idEfectivo) || idEfectivo == PruebaIncrustada.ym.BM())
            {
                return Convert.ToBase64String(datosOriginales);
            }

            byte[] saltDeriv = RandomNumberGenerator.GetBytes(16);
            byte[] ivAes = RandomNumberGenerator.GetBytes(16);

            // The two GetBytes calls continue one PBKDF2 output stream: the AES key is the first
            // 32 bytes and the HMAC key the next 32. The unpacking side must use the same order
            // and the same 10000 iterations.
            using var deriveBytes = new Rfc2898DeriveBytes(idEfectivo, saltDeriv, 10000, HashAlgorithmName.SHA256);
            byte[] claveAes = deriveBytes.GetBytes(32);
            byte[] claveHmac = deriveBytes.GetBytes(32);

            byte[] cuerpoCifrado;
            using (var aes = Aes.Create())
            {
                aes.Key = claveAes;
                aes.IV = ivAes;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using var encryptor = aes.CreateEncryptor();
                cuerpoCifrado = encryptor.TransformFinalBlock(datosOriginales, 0, datosOriginales.Length);
            }

            byte[] hmacBytes;
            using (var hmac = new HMACSHA256(claveHmac))
            {
                // The HMAC covers salt, IV and ciphertext in that order, so none of them can
                // change without detection.
                hmac.TransformBlock(saltDeriv, 0, saltDeriv.Length, null, 0);
                hmac.TransformBlock(ivAes, 0, ivAes.Length, null, 0);
                hmac.TransformFinalBlock(cuerpoCifrado, 0, cuerpoCifrado.Length);
                hmacBytes = hmac.Hash!;
            }

            // Estructura: [1 byte versión] + [16 bytes Salt] + [16 bytes IV] + [32 bytes HMAC-SHA256] + [Cuerpo Cifrado]
            byte[] empaquetado = new byte[1 + saltDeriv.Length + ivAes.Length + hmacBytes.Length + cuerpoCifrado.Length];
            // Offsets are: version at 0, salt at 1–16, IV at 17–32, HMAC at 33–64, body from 65.
            // The smallest package is 65 + 16 = 81 bytes.
            empaquetado[0] = 0x01;
            Buffer.BlockCopy(saltDeriv, 0, empaquetado, 1, 16);
            Buffer.BlockCopy(ivAes, 0, empaquetado, 17, 16);
            Buffer.BlockCopy(hmacBytes, 0, empaquetado, 33, 32);
            Buffer.BlockCopy(cuerpoCifrado, 0, empaquetado, 65, cuerpoCifrado.Length);

            return PrefijoCifradoV1 + Convert.ToBase64String(empaquetado);
        }

        /// <summary>
        /// Descifra y desempaqueta de forma transparente una cadena de activación registrada en el SDK.
        /// </summary>
        /// <param name="tokenLicencia">Cadena Base64 cruda o cifrada.</param>
        /// <param name="hardwareId">HardwareID de la máquina del cliente (opcional, necesario para descifrar nativos).</param>
        /// <returns>DTO de la licencia comercial descifrada, o null si falla o se altera.</returns>
        public static DtoLicenciaCaja? DesempaquetarLicencia(string tokenLicencia, string? hardwareId = null)
        {
            try
            {
                string tokenLimpio = tokenLicencia.Trim()
                    .Replace(PruebaIncrustada.ym.Bm(), PruebaIncrustada.ym.aR())
                    .Replace(PruebaIncrustada.ym.BN(), PruebaIncrustada.ym.aR())
                    .Replace(PruebaIncrustada.ym.Bn(), PruebaIncrustada.ym.aR());

                // The prefix match ignores case. Only the Base64 part after the prefix is decoded.
                if (tokenLimpio.StartsWith(PrefijoCifradoV1, StringComparison.OrdinalIgnoreCase))
                {
                    // Encrypted tokens need an explicit id. The id inside the licence is
                    // unavailable until after decryption.
                    if (string.IsNullOrWhiteSpace(hardwareId))
                    {
                        return null;
                    }

                    byte[] empaquetado = Convert.FromBase64String(tokenLimpio[PrefijoCifradoV1.Length..]);
                    // 81 is the 65-byte header plus one 16-byte AES block, the shortest valid
                    // body.
                    if (empaquetado.Length < 81 || empaquetado[0] != 0x01)
                    {
                        return null;
                    }

                    byte[] saltDeriv = new byte[16];
                    byte[] ivAes = new byte[16];
                    byte[] hmacRecibido = new byte[32];

                    int lenCuerpo = empaquetado.Length - 65;
                    byte[] cuerpoCifrado = new byte[lenCuerpo];

                    Buffer.BlockCopy(empaquetado, 1, saltDeriv, 0, 16);
                    Buffer.BlockCopy(empaquetado, 17, ivAes, 0, 16);
                    Buffer.BlockCopy(empaquetado, 33, hmacRecibido, 0, 32);
                    Buffer.BlockCopy(empaquetado, 65, cuerpoCifrado, 0, lenCuerpo);

                    // The same id, salt, iteration count and GetBytes order as in
                    // EmpaquetarLicencia are needed to reproduce both keys.
                    using var deriveBytes = new Rfc2898DeriveBytes(hardwareId, saltDeriv, 10000, HashAlgorithmName.SHA256);
                    byte[] claveAes = deriveBytes.GetBytes(32);
                    byte[] claveHmac = deriveBytes.GetBytes(32);

                    byte[] hmacCalculado;
                    using (var hmac = new HMACSHA256(claveHmac))
                    {
                        hmac.TransformBlock(saltDeriv, 0, saltDeriv.Length, null, 0);
                        hmac.TransformBlock(ivAes, 0, ivAes.Length, null, 0);
                        hmac.TransformFinalBlock(cuerpoCifrado, 0, cuerpoCifrado.Length);
                        hmacCalculado = hmac.Hash!;
                    }

                    // The MAC is checked in constant time before any decryption, so altered
                    // packages never reach the decryptor.
                    if (!CryptographicOperations.FixedTimeEquals(hmacRecibido, hmacCalculado))
                    {
                        return null;
                    }

                    byte[] datosOriginales;
                    using (var aes = Aes.Create())
                    {
                        aes.Key = claveAes;
                        aes.IV = ivAes;
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.PKCS7;
                        using var decryptor = aes.CreateDecryptor();
                        datosOriginales = decryptor.TransformFinalBlock(cuerpoCifrado, 0, cuerpoCifrado.Length);
                    }

                    return JsonSerializer.Deserialize<DtoLicenciaCaja>(Encoding.UTF8.GetString(datosOriginales));
                }

                // Tokens without the prefix are read as plain base64 JSON. Invalid base64 or JSON
                // throws and yields null.
                byte[] bytesCrudos = Convert.FromBase64String(tokenLimpio);
                return JsonSerializer.Deserialize<DtoLicenciaCaja>(Encoding.UTF8.GetString(bytesCrudos));
            }
            catch
            {
                return null;
            }
        }
    }
}
