using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace SybeRa;

public static class ShadowThumbnail
{
	/// <summary>
	/// LongRunning gives the blocking file read its own thread instead of a pool thread.
	/// </summary>
	public static Task<BitmapSource?> LoadAsync(string path)
	{
		return Task.Factory.StartNew(
			() => Read(path),
			CancellationToken.None,
			TaskCreationOptions.LongRunning,
			TaskScheduler.Default);
	}

	internal static BitmapSource? Read(string path)
	{
		try {
			// Blank or relative paths give null, as any read failure does.
			if (string.IsNullOrWhiteSpace(path) ||
			    !System.IO.Path.IsPathFullyQualified(path))
				return null;
			using var stream = System.IO.File.OpenRead(path);
			var image = new BitmapImage();
			image.BeginInit();
			// OnLoad reads the whole stream in EndInit, so disposing the stream afterwards is
			// fine.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.DecodePixelWidth = 300;
			image.StreamSource = stream;
			image.EndInit();
			// Frozen so the UI thread can use it.
			image.Freeze();
			return image;
		}
		catch (Exception) { return null; }
	}
}
