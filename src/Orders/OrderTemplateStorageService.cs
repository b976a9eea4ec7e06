/*
 * Moves template workbooks between disk and memory. LoadTemplateFile reads a chosen file into a
 * file name and a byte array. MaterializeTemplateFile writes such bytes back to a new temporary
 * file so they can be opened by path, and TryDeleteMaterializedFile removes that file afterwards.
 */
using System;
using System.IO;

namespace CampaignEditor.Orders
{
    public class OrderTemplateStorageService
    {
        /// <summary>
        /// Returns only the file-name part of the path, not its folder, together with the whole
        /// content read into memory. A blank path throws InvalidOperationException, and a missing
        /// file throws FileNotFoundException.
        /// </summary>
        public (string FileName, byte[] FileData) LoadTemplateFile(string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath))
                throw new InvalidOperationException("Template file path is required.");

            if (!File.Exists(sourceFilePath))
                throw new FileNotFoundException("Template file was not found.", sourceFilePath);

            string fullPath = Path.GetFullPath(sourceFilePath);
            return (Path.GetFileName(fullPath), File.ReadAllBytes(fullPath));
        }

        public string MaterializeTemplateFile(string fileName, byte[] fileData)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new InvalidOperationException("Template filename is required.");

            if (fileData == null || fileData.Length == 0)
                throw new InvalidOperationException("Template file data is required.");

            string sanitizedFileName = SanitizeFileName(fileName);
            // Each call gets its own GUID-named folder, so two templates with the same file name
            // never overwrite each other.
            string folder = Path.Combine(
                Path.GetTempPath(),
                "CampaignEditor",
                "OrderTemplates",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            string targetPath = Path.Combine(folder, sanitizedFileName);
            File.WriteAllBytes(targetPath, fileData);
            return targetPath;
        }

        /// <summary>
        /// Deletes only the file and leaves its folder in place. Any exception is swallowed, so
        /// this cleanup never throws.
        /// </summary>
        public void TryDeleteMaterializedFile(string? filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_', so 'Q1/plan.xlsx'
        /// becomes 'Q1_plan.xlsx'.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            string sanitized = fileName.Trim();
            foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(invalidCharacter, '_');
            }

            return string.IsNullOrWhiteSpace(sanitized) ? "template.xlsx" : sanitized;
        }
    }
}
