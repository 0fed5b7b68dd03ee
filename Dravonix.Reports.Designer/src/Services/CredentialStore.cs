using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dravonix.Reports.Designer.Services;

/// <summary>
/// Guarda la contraseña de cada conexión fuera de la configuración principal,
/// cifrada para que nunca viaje en texto legible.
/// </summary>
/// <remarks>
/// Las conexiones de catálogo se guardan en <c>settings.json</c> para
/// compartirlas entre equipos. Mezclar esa lista con contraseñas obligaría a
/// elegir entre dos daños: o se comparten las credenciales —con lo que la ficha
/// de conexión deja de ser reutilizable—, o cada solicitante debe meter la
/// suya a mano. La separación evita ese compromiso: la lista se comparte y las
/// contraseñas quedan en <c>credentials.json</c>, que no sale del equipo.
///
/// La clave AES vive en el mismo perfil de usuario (<c>secret.key</c>). Sirve
/// para que las contraseñas no sean legibles a simple vista al abrir el
/// archivo; no intenta proteger frente a malware que ya actúe como el propio
/// usuario, caso en el que podría descifrar la clave y los datos en claro.
/// </remarks>
public static class CredentialStore
{
    /// <summary>
    /// One lock for reads and writes stops two calls in this process from interleaving. It covers
    /// the load, change and rewrite of credentials.json, and the first creation of secret.key.
    /// </summary>
    private static readonly object Gate = new();

    private static string Folder => Path.GetDirectoryName(UserSettings.FilePath)!;
    private static string KeyPath => Path.Combine(Folder, "secret.key");
    private static string DataPath => Path.Combine(Folder, "credentials.json");

    /// <summary>Devuelve la contraseña guardada de una conexión, o <c>null</c> si no hay.</summary>
    public static string? Get(string connectionId)
    {
        lock (Gate)
        {
            try
            {
                var store = Load();
                if (!store.TryGetValue(connectionId, out var encoded)) return null;

                // Un único campo: nonce (12) + etiqueta (16) + texto cifrado.
                var packed = Convert.FromBase64String(encoded);
                // Example: a 5-byte UTF-8 password gives 12 + 16 + 5 = 33 bytes, stored as 44
                // Base64 characters.
                var nonce = packed.AsSpan(0, 12);
                var tag = packed.AsSpan(12, 16);
                // Data shorter than 28 bytes makes AsSpan throw ArgumentOutOfRangeException, which
                // is an ArgumentException, so a truncated entry reads as no password.
                var cipher = packed.AsSpan(28);

                var plain = new byte[cipher.Length];
                using var aes = new AesGcm(GetKey(), 16);
                // A changed key or altered bytes fail the tag check with a CryptographicException,
                // which also yields null.
                aes.Decrypt(nonce, cipher, tag, plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or CryptographicException or FormatException
                                            or JsonException or ArgumentException)
            {
                System.Diagnostics.Trace.WriteLine("[Credenciales] No se pudo leer: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Guarda la contraseña de una conexión. Una cadena vacía o nula <b>borra</b>
    /// la que hubiera, que es lo que hay que hacer al guardar una conexión para
    /// un proyecto: allí la contraseña no se persiste y no debe quedar ninguna a
    /// la que recurrir por error.
    /// </summary>
    public static void Set(string connectionId, string? password)
    {
        lock (Gate)
        {
            try
            {
                var store = Load();
                if (string.IsNullOrEmpty(password))
                {
                    store.Remove(connectionId);
                }
                else
                {
                    // Se guarda junto en un único campo: nonce (12) + etiqueta (16) + texto cifrado.
                    var data = Encoding.UTF8.GetBytes(password);
                    var packed = new byte[28 + data.Length];
                    // A fresh random nonce is drawn on every save, because AES-GCM must never
                    // reuse a nonce with the same key.
                    RandomNumberGenerator.Fill(packed.AsSpan(0, 12));

                    using var aes = new AesGcm(GetKey(), 16);
                    aes.Encrypt(packed.AsSpan(0, 12), data, packed.AsSpan(28), packed.AsSpan(12, 16));
                    store[connectionId] = Convert.ToBase64String(packed);
                }
                Directory.CreateDirectory(Folder);
                File.WriteAllText(DataPath, JsonSerializer.Serialize(store));
                RestrictToUser(DataPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or CryptographicException)
            {
                System.Diagnostics.Trace.WriteLine("[Credenciales] No se pudo guardar: " + ex.Message);
            }
        }
    }

    private static Dictionary<string, string> Load()
    {
        // When no file exists yet, the store is empty, and Set creates the file on the first save.
        if (!File.Exists(DataPath)) return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DataPath))
               ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// A missing key file, or one that is not 32 bytes long, is replaced by a new random key.
    /// Passwords stored under the old key then fail authentication, and Get returns null for them.
    /// </summary>
    private static byte[] GetKey()
    {
        if (File.Exists(KeyPath))
        {
            var existing = File.ReadAllBytes(KeyPath);
            if (existing.Length == 32) return existing;
        }

        Directory.CreateDirectory(Folder);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyPath, key);
        RestrictToUser(KeyPath);
        return key;
    }

    /// <summary>
    /// En sistemas tipo Unix el archivo queda a la vista de otros usuarios del
    /// equipo si no se restringe: solo lectura y escritura para el propietario.
    /// En Windows se respetan los permisos del perfil, así que no aplica.
    /// </summary>
    private static void RestrictToUser(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
