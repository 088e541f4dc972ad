/*
 * Creates and extracts zip archives with SharpZipLib. ZipFiles walks a folder recursively, keeps
 * empty folders as entries ending in a slash, and stores each file under a name relative to the
 * folder's parent. UnZipFiles writes each file entry below the output folder and returns the
 * directory of the last file written. It skips directory entries, names containing .ini and any
 * entry whose resolved path would fall outside that folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace RenviNor.OpenAPI.Facility
{
    /// <summary>
    /// 压缩文件辅助方法集合。
    /// </summary>
    public static class ZipUtil
    {
        /// <summary>
        /// 压缩文件。
        /// </summary>
        /// <param name="inputFolderPath">文件所在路径</param>
        /// <param name="outputPathAndFile">压缩后输出文件绝对路径</param>
        /// <param name="password">压缩加密密码</param>
        public static void ZipFiles(string inputFolderPath, string outputPathAndFile, string password)
        {
            // The list is built before the archive is created, so an output file placed inside the
            // input folder does not include itself.
            ArrayList fileList = GenerateFileList(inputFolderPath); //生成文件集合 
            // Cutting the parent path plus one separator keeps the folder's own name. With input
            // C:\data\pkg, the parent C:\data is 7 characters, trimLength becomes 8, and
            // C:\data\pkg\a.txt becomes the entry pkg\a.txt.
            int trimLength = (Directory.GetParent(inputFolderPath)).ToString().Length;
            //计算路径长度 
            trimLength++; //减去父文件夹的长度 
            FileStream ostream;
            byte[] obuffer;
            // A relative output name lands inside the input folder; an absolute one is used as
            // given, because Path.Combine returns the second path when it is rooted.
            string outPath = Path.Combine(inputFolderPath, outputPathAndFile);
            using (ZipOutputStream oZipStream = new ZipOutputStream(File.Create(outPath))) //创建zip流
            {
                // A null or empty password leaves the archive unencrypted.
                if (password != null && password != String.Empty)
                    oZipStream.Password = password;
                // 9 is the highest compression level.
                oZipStream.SetLevel(9); //设置压缩级别
                ZipEntry oZipEntry;
                foreach (string file in fileList) //遍历文件集合 
                {
                    oZipEntry = new ZipEntry(file.Remove(0, trimLength));//去掉父路径，生成新的文件相对路径。 
                    oZipStream.PutNextEntry(oZipEntry); //创建zip实体。 
                    // Empty-folder markers get an entry but no data.
                    if (!file.EndsWith("/"))
                    {
                        using (ostream = File.OpenRead(file)) //读取 
                        {
                            // Each file is read whole into memory before it is written to the
                            // archive.
                            obuffer = new byte[ostream.Length];
                            ostream.Read(obuffer, 0, obuffer.Length);
                            ostream.Close();
                        }
                        oZipStream.Write(obuffer, 0, obuffer.Length);//压缩写入 
                    }
                }
                oZipStream.Finish();
                oZipStream.Close();
            }
        }

        /// <summary>
        /// 生成一个文件集合。
        /// </summary>
        /// <param name="folder">文件路径</param>
        /// <returns></returns>
        private static ArrayList GenerateFileList(string folder)
        {
            ArrayList files = new ArrayList();
            bool empty = true;
            foreach (string file in Directory.GetFiles(folder)) //添加文件到集合 
            {
                files.Add(file);
                empty = false;
            }
            // A folder with neither files nor subfolders is recorded as its path plus "/", so it
            // survives as an empty directory entry; a folder that holds only subfolders is
            // represented by their contents.
            if (empty && Directory.GetDirectories(folder).Length == 0) //判断访问路径是否为非空 
            {
                files.Add(folder + "/");
            }
            foreach (string directory in Directory.GetDirectories(folder)) //遍历文件夹， 
            {
                foreach (object obj in GenerateFileList(directory)) //递归 
                {
                    files.Add(obj);
                }
            }
            return files; //返回文件集合 
        }

        /// <summary>
        /// 解压压缩文件。
        /// </summary>
        /// <param name="zipPathAndFile">服务器上要解压的文件绝对路径</param>
        /// <param name="outputFolder">执行后路径</param>
        /// <param name="password">解压密码</param>
        /// <param name="deleteZipFile">是否删除已被解压的压缩文件</param>
        /// <returns>最后一个解压出的文件所在的目录。</returns>
        public static string UnZipFiles(string zipPathAndFile, string outputFolder, string password, bool deleteZipFile)
        {
            ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipPathAndFile));
            string directoryName = string.Empty;
            try
            {
                zipStream.Password = password;//设置密码
                ZipEntry theEntry;
                // GetNextEntry returns null at the end of the archive; between calls, reading
                // zipStream yields only the current entry's data.
                while ((theEntry = zipStream.GetNextEntry()) != null)
                {
                    string fileName = Path.GetFileName(theEntry.Name);
                    // Created for every entry; CreateDirectory does nothing when the folder
                    // already exists.
                    if (outputFolder != "")
                    {
                        Directory.CreateDirectory(outputFolder);
                    }
                    // Entries with no file name are directories and are skipped, as is any entry
                    // whose name contains ".ini" anywhere, such as a/setup.ini.
                    if (fileName != String.Empty && theEntry.Name.IndexOf(".ini") < 0)
                    {
                        string fullPath = outputFolder + "\\" + theEntry.Name;
                        // Drops a space that follows a backslash, so out\ a.txt becomes out\a.txt;
                        // IsInsideFolder normalizes the folder the same way.
                        fullPath = fullPath.Replace("\\ ", "\\");
                        // Skips entries such as ..\x.dll that would resolve outside the output
                        // folder.
                        if (!IsInsideFolder(outputFolder, fullPath))
                        {
                            continue;
                        }
                        // Kept after the loop, so the method returns the directory of the last
                        // file written, or an empty string if none was written.
                        directoryName = Path.GetDirectoryName(fullPath);
                        if (!(Directory.Exists(directoryName)))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                        FileStream streamWriter = File.Create(fullPath);
                        try
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // Read returns 0 at the end of the current entry, which ends this
                                // copy loop.
                                size = zipStream.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            streamWriter.Close();
                        }
                    }
                }
            }
            finally
            {
                zipStream.Close();
            }
            // Reached only when extraction finished without an exception, after the archive stream
            // is closed.
            if (deleteZipFile)
            {
                File.Delete(zipPathAndFile);
            }
            return directoryName;
        }

        /// <summary>
        /// Appends a separator before comparing, so a sibling with a shared prefix fails: for
        /// folder C:\out, the path C:\outside\x.dll does not start with C:\out\. The comparison
        /// ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath((folder + "\\").Replace("\\ ", "\\"));
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
