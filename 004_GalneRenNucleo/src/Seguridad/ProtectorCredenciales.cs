/*
 * Wraps credential strings for storage. On Windows the text is encrypted with DPAPI at machine
 * scope, then Base64 encoded and marked with "ENC:". On other platforms the UTF-8 bytes are only
 * Base64 encoded, under the same prefix. Desproteger reverses either form, and returns text
 * without the prefix unchanged, so stored values with and without the prefix can both be read.
 * EsTextoCifrado lets callers test for the prefix without decoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalneRen.Nucleo.Seguridad;

public static class ProtectorCredenciales
{
    public const string PrefijoCifrado = "ENC:";

    /// <summary>
    /// Cifra un texto plano con DPAPI (ámbito de máquina local) en Windows.
    /// Si ya posee el prefijo, lo retorna intacto para prevenir doble cifrado.
    /// </summary>
    public static string Proteger(string textoPlano)
    {
        // Null and empty both give an empty string, never null.
        if (string.IsNullOrEmpty(textoPlano))
            return string.Empty;

        // Text that already carries the prefix is returned unchanged, so protecting twice still
        // leaves a single layer.
        if (textoPlano.StartsWith(PrefijoCifrado, StringComparison.Ordinal))
            return textoPlano;

        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(textoPlano);

            byte[] cipherBytes;
            if (OperatingSystem.IsWindows())
            {
                // Machine scope lets any account on the same computer decrypt the value, but it
                // cannot be decrypted on another machine.
                cipherBytes = System.Security.Cryptography.ProtectedData.Protect(
                    plainBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine
                );
            }
            else
            {
                cipherBytes = plainBytes;
            }

            return PrefijoCifrado + Convert.ToBase64String(cipherBytes);
        }
        catch
        {
            // If encryption fails, the input is returned without the prefix. Desproteger then
            // passes it through unchanged.
            return textoPlano;
        }
    }

    /// <summary>
    /// Descifra con DPAPI un texto cifrado con el prefijo "ENC:".
    /// Si carece del prefijo (registro antiguo no cifrado), lo retorna intacto.
    /// </summary>
    public static string Desproteger(string textoCifrado)
    {
        if (string.IsNullOrEmpty(textoCifrado))
            return string.Empty;

        if (!textoCifrado.StartsWith(PrefijoCifrado, StringComparison.Ordinal))
            return textoCifrado;

        try
        {
            // The text after the four-character prefix is decoded from Base64. Invalid Base64
            // throws and ends in the outer catch.
            var cipherBytes = Convert.FromBase64String(textoCifrado[PrefijoCifrado.Length..]);

            byte[] plainBytes;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                        cipherBytes,
                        null,
                        System.Security.Cryptography.DataProtectionScope.LocalMachine
                    );
                }
                catch
                {
                    // Fallback a scope de usuario.
                    plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                        cipherBytes,
                        null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser
                    );
                }
            }
            else
            {
                plainBytes = cipherBytes;
            }

            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            // Any decoding or decryption failure yields an empty string, so callers cannot tell a
            // failure from an empty stored value.
            return string.Empty;
        }
    }

    public static bool EsTextoCifrado(string valor) =>
        !string.IsNullOrEmpty(valor) && valor.StartsWith(PrefijoCifrado, StringComparison.Ordinal);
}
