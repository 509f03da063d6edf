/*
 * Loads an image named by an ms-appx URI and prefers the encrypted sidecar that
 * SecureContentManager keeps next to the file under the app's base directory. If that sidecar
 * decrypts to bytes, the image is built from them through an in-memory stream. Otherwise an
 * existing plain file is loaded by its URI, and if neither exists the result is null. The fallback
 * variant retries a missing .webp as .png.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AFOQTTBASPrep.Services;
using Windows.Storage.Streams;

namespace AFOQTTBASPrep.Services;

public static class SpecialAssetLoader
{
    private const string MsAppxPrefix = "ms-appx:///";

    public static async Task<ImageSource?> LoadPackagedImageAsync(
        string msAppxUri,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(msAppxUri))
            return null;

        var localPath = ResolveLocalPath(msAppxUri);
        // A decrypt that yields null or zero bytes falls through to the plain-file check, while a
        // decrypt error propagates to the caller.
        if (SecureContentManager.EncryptedFileExists(localPath))
        {
            var decrypted = await SecureContentManager.DecryptBytesAsync(localPath, cancellationToken);
            if (decrypted is not null && decrypted.Length > 0)
                return await CreateBitmapFromBytesAsync(decrypted);
        }

        if (File.Exists(localPath))
        {
            return new BitmapImage(new Uri(msAppxUri));
        }

        return null;
    }

    public static async Task<ImageSource?> LoadPackagedImageWithWebpFallbackAsync(
        string msAppxUri,
        CancellationToken cancellationToken = default)
    {
        var loaded = await LoadPackagedImageAsync(msAppxUri, cancellationToken);
        if (loaded is not null)
            return loaded;

        if (msAppxUri.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
        {
            var candidatePngUri = msAppxUri[..^5] + ".png";
            return await LoadPackagedImageAsync(candidatePngUri, cancellationToken);
        }

        return null;
    }

    private static string ResolveLocalPath(string msAppxUri)
    {
        var relativePath = msAppxUri.StartsWith(MsAppxPrefix, StringComparison.OrdinalIgnoreCase)
            ? msAppxUri[MsAppxPrefix.Length..]
            : msAppxUri;

        relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(AppContext.BaseDirectory, relativePath);
    }

    private static async Task<BitmapImage> CreateBitmapFromBytesAsync(byte[] imageBytes)
    {
        var bitmap = new BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(imageBytes.AsBuffer()).AsTask();
        // Rewinds to the start after writing, so the bitmap decodes from the first byte.
        stream.Seek(0);
        await bitmap.SetSourceAsync(stream).AsTask();
        return bitmap;
    }
}
