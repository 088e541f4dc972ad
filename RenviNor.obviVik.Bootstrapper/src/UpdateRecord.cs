/*
 * Stores the update history as XML in UpdateRecord.xml in the base directory: the last check time
 * plus one entry per core file id with its type, date and version. GetUpdateRecord falls back to a
 * fresh record when loading fails. PersistentHelper discards save errors and returns null on load
 * errors, so callers never see an exception from either.
 */
using System;
using RenviNor.obviVik.BundleRepository.OpenAPI;
using System.IO;

namespace RenviNor.obviVik.Bootstrapper
{
    [Serializable]
    public class UpdateRecord
    {
        /// <summary>
        /// Refers to a const declared below; consts are compile-time values, so declaration order
        /// doesn't matter here.
        /// </summary>
        public static string UpdateRecordFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateRecordFile);
        public const string UpdateRecordFile = "UpdateRecord.xml";

        public static UpdateRecord GetUpdateRecord()
        {
            var obj = PersistentHelper.Load(UpdateRecordFilePath, typeof(UpdateRecord));
            if (obj != null)
            {
                return obj as UpdateRecord;
            }

            return new UpdateRecord();
        }

        public static void SaveUpdateRecord(UpdateRecord record)
        {
            PersistentHelper.Save<UpdateRecord>(UpdateRecordFilePath, record);
        }

        public DateTime LastCheckDateTime;
        /// <summary>
        /// Starts empty rather than null, so callers can read Length and copy it into a list on a
        /// fresh record.
        /// </summary>
        public UpdateRecordItem[] UpdateRecords = new UpdateRecordItem[0];
    }

    [Serializable]
    public class UpdateRecordItem
    {
        public int CoreFileId { get; set; }
        public BundleCoreFileType CoreFileType { get; set; }
        public DateTime UpdateDate { get; set; }
        public string Version { get; set; }
    }

    public class PersistentHelper
    {
        public static void Save<T>(string file, T obj)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                // FileMode.Create truncates an existing file. A serializer failure partway through
                // therefore leaves an incomplete file, which Load later moves aside; the exception
                // itself is discarded.
                using (FileStream fstream = new FileStream(file, FileMode.Create))
                {
                    serializer.Serialize(fstream, obj);
                    fstream.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public static object Load(string file, Type type)
        {
            try
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    System.Xml.Serialization.XmlSerializer objSerializer = new System.Xml.Serialization.XmlSerializer(type);

                    System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(fs);
                    // External entities and DTDs referenced in the file are not fetched during
                    // deserialization.
                    reader.XmlResolver = null;

                    object obj = objSerializer.Deserialize(reader);

                    fs.Close();

                    return obj;
                }
            }
            catch(Exception)
            {
                // Reached for a missing file as well as a corrupt one. Renaming bad data to
                // .failed lets the next load start fresh. When the file is absent or a .failed
                // copy already exists, the move throws and is ignored.
                try
                {
                    File.Move(file, file + ".failed");
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
