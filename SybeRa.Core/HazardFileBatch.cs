/*
 * Writes new files and deletes all of them on disposal unless Complete was called first, so a
 * batch that fails partway leaves none of its files behind.
 */
namespace SybeRa.Core;

public sealed class HazardFileBatch : IDisposable
{
   bool _complete;
   readonly List<string> _created = [];

   public void Write(string path, byte[] bytes)
   {
      // CreateNew throws if the file exists, so an existing file is never overwritten and, never
      // being recorded, never deleted.
      using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
         _created.Add(path);
         stream.Write(bytes, 0, bytes.Length);
      }
   }

   public void Complete() { _complete = true; }

   public void Dispose()
   {
      if (_complete) return;
      foreach (string path in _created)
      {
         // Files that cannot be deleted are left in place so the remaining ones are still tried.
         try { File.Delete(path); }
         catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
      }
   }
}
