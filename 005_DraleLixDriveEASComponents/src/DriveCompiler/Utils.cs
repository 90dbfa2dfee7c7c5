/*
 * Folder cleanup helpers: CleanFolder empties a folder but keeps it, and DeleteFolder removes a
 * whole tree including its root. Both clear read-only, system and hidden attributes on files
 * before deleting them. Both catch exceptions from each item's deletion, so the run continues past
 * files that cannot be removed, and the boolean result only tells whether every deletion
 * succeeded.
 */
using System;
using System.IO;

namespace DraleLix.Drive.EASComponents.DriveCompiler
{
    class Utils
    {
        /// <summary>
        /// Deletes the files and subfolders of path but keeps path itself; returns false if any
        /// file or subfolder could not be deleted.
        /// </summary>
        public static bool CleanFolder(string path)
        {
            bool allDelete = true;
            // Throws if path does not exist; only the deletes below are guarded.
            string[] files = Directory.GetFiles(path);
            string[] dirs = Directory.GetDirectories(path);

            foreach (string file in files)
            {
                try
                {
                    // Cleared first because File.Delete fails on a read-only file.
                    RemoveReadOnlyAttribute(file);
                    File.Delete(file);
                }
                catch (Exception)
                {
                    allDelete = false;
                }
            }

            foreach (string dir in dirs)
            {
                try
                {
                    var di = new DirectoryInfo(dir);
                    // Removes the subfolder and everything in it in one call, without clearing the
                    // attributes of the files inside, so a read-only file there makes this throw
                    // and the result false.
                    di.Delete(true);
                }
                catch (Exception)
                {
                    allDelete = false;
                }
            }
            return allDelete;
        }

        /// <summary>
        /// Works depth-first: it deletes the files at this level, recurses into each subfolder,
        /// then removes root itself. A failure anywhere makes the result false but does not stop
        /// the rest, while GetFiles still throws if root is missing.
        /// </summary>
        public static bool DeleteFolder(string root)
        {
            bool allDelete = true;
            string[] files = Directory.GetFiles(root);
            string[] dirs = Directory.GetDirectories(root);
            
            foreach (string file in files)
            {
                try
                {
                    RemoveReadOnlyAttribute(file);
                    File.Delete(file);
                }
                catch(Exception){
                    allDelete = false;
                }
            }

            foreach (string dir in dirs)
            {
                bool ok = DeleteFolder(dir);
                if (!ok)
                {
                    allDelete = false;
                }
            }

            try
            {
               var di = new DirectoryInfo(root)
                            {Attributes = FileAttributes.Normal};
               // The recursive flag covers anything still left in root after the steps above.
               di.Delete(true);
            }
            catch (Exception)
            {
                allDelete = false;    
            }

            return allDelete;
        }

        /// <summary>
        /// Works on a best-effort basis: a missing file or any error is ignored here, and the
        /// following delete then reports the failure.
        /// </summary>
        static void RemoveReadOnlyAttribute(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                // For example, ReadOnly|Archive with ReadOnly removed leaves Archive, because
                // every other attribute is kept.
                Func<FileAttributes, FileAttributes, FileAttributes> removeAttribute = (attributesCurrent, attributesToRemove) => attributesCurrent & ~attributesToRemove;
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attributes = removeAttribute(attributes, FileAttributes.ReadOnly);
                }
                if ((attributes & FileAttributes.System) == FileAttributes.System)
                {
                    attributes = removeAttribute(attributes, FileAttributes.System);
                }
                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    attributes = removeAttribute(attributes, FileAttributes.Hidden);
                }
                File.SetAttributes(path, attributes);
            }
            catch (Exception)
            {                
            }
        }
    }
}
