/*
 * Deletes a version folder only when no file in it is held open elsewhere, and otherwise returns
 * false so deletion can wait; a missing folder counts as deleted. It opens every file first, then
 * deletes the files, then the tree.
 */
namespace SybeRa.Updater;

/// <summary>版のフォルダを、どのファイルも使われていなければ消す。</summary>
public static class VersionFolder
{
    public static bool DeleteIfUnused(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return true;
        }

        var held = new List<FileStream>();
        try
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // Opening with read-write access and only FileShare.Delete fails while another
                    // handle with read or write access is open, yet the held file can still be
                    // deleted.
                    held.Add(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The finally block releases the handles opened so far.
                return false;
            }

            foreach (var stream in held)
            {
                // Files are deleted while every handle is still held.
                File.Delete(stream.Name);
            }
        }
        finally
        {
            foreach (var stream in held)
            {
                stream.Dispose();
            }
        }

        // Exceptions from these deletes are not caught here.
        Directory.Delete(folder, recursive: true);
        return true;
    }
}
