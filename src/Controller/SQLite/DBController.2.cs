/*
 * Base for controllers, with a helper that copies a named file from the active core files folder
 * into the app data folder, clears its read-only flag and reports success as a bool.
 */
using talnenia.Common;
using System.IO;
using System.Runtime.CompilerServices;

namespace talnenia.Controller.SQLite
{
    public abstract class DBController
    {
        /// <summary>
        /// Copies a data file to the application data folder
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CopyDataFile(string fileName)
        {
            string source = Path.Combine(AppProperties.Instance.ActiveCoreFilesFolder, fileName);
            string dest = Path.Combine(TalneniaFolderPaths.AppDataFolder, fileName);

            try
            {
                // File.Copy does not overwrite, so an existing destination throws and the method
                // returns false; any other failure also returns false.
                File.Copy(source, dest);
                //Take out the read-only attribute
                FileAttributes attributes = File.GetAttributes(dest);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // Only the read-only bit is cleared, so ReadOnly|Archive becomes Archive and
                    // the copy can later be rewritten or deleted.
                    attributes = attributes & ~FileAttributes.ReadOnly;
                    File.SetAttributes(dest, attributes);
                }
                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
