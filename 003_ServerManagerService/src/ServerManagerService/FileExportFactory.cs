/*
 * Turns a configured output path into a finished export. Tags in the path are resolved against the
 * ActionData, the extension picks the exporter class, the target folder is created, and the
 * exporter writes the file. Export returns the resolved path so callers know where the file was
 * written.
 */
using ServerManagerLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using XPlatformShared;

namespace ServerManagerService
{
    public static class FileExportFactory
    {
        public static string Export(string fileName,
            SaveOptions saveOptions,
            bool isMetaDataEnabled,
            ActionData actionData,
            ISenderLogger logger)
        {
            String actualFileName = FileNameReplacementTagEx.ReplaceTags(actionData, fileName);
            // The exporter is created before the directory, so an unsupported extension throws
            // before any folder is made.
            BaseExport instance = CreateInstance(actualFileName, logger);
            FileInfo fi = new FileInfo(actualFileName);
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
            instance.Export(saveOptions, isMetaDataEnabled, actionData);
            return actualFileName;
        }

        public static BaseExport CreateInstance(string fileName, ISenderLogger logger)
        {
            switch (GetFileType(fileName))
            {
                case FileTypes.Csv:
                    return new Csv(fileName, logger);
                case FileTypes.Html:
                    return new Html(fileName, logger);
                case FileTypes.Txt:
                    return new Txt(fileName, logger);
                case FileTypes.Pdf:
                    return new Pdf(fileName, logger);
                // Xml, Elf and Slf are recognised by GetFileType but have no exporter here, so
                // they end in this NotSupportedException.
                default:
                    throw new NotSupportedException();
            }
        }

        public static FileTypes GetFileType(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);
            // Extensions are compared case-insensitively, so "Report.HTM" maps to Html. Both .htm
            // and .html are accepted.
            if (string.Compare(fi.Extension, ".csv", true) == 0)
            {
                return FileTypes.Csv;
            }
            if (string.Compare(fi.Extension, ".xml", true) == 0)
            {
                return FileTypes.Xml;
            }
            if (string.Compare(fi.Extension, ".html", true) == 0 ||
                string.Compare(fi.Extension, ".htm", true) == 0)
            {
                return FileTypes.Html;
            }
            if (string.Compare(fi.Extension, ".txt", true) == 0)
            {
                return FileTypes.Txt;
            }
            if (string.Compare(fi.Extension, ".elf", true) == 0)
            {
                return FileTypes.Elf;
            }
            if (string.Compare(fi.Extension, ".slf", true) == 0)
            {
                return FileTypes.Slf;
            }
            if (string.Compare(fi.Extension, ".pdf", true) == 0)
            {
                return FileTypes.Pdf;
            }
            // Any other extension, including none at all, throws an exception that carries the
            // extension under the EXTENTION key.
            string msg = Resources.ERROR_FILE_EXTENSION_NOT_SUPPORTED;
            var dictionary = new Dictionary<string, Object>();
            dictionary.Add(Resources.EXTENTION, fi.Extension);
            throw ExceptionExtensions.Create(msg, dictionary);
        }
    }
}
