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
            ArrayList ar = GenerateFileList(inputFolderPath); //生成文件集合 
            int TrimLength = (Directory.GetParent(inputFolderPath)).ToString().Length;
            //计算路径长度 
            TrimLength++; //减去父文件夹的长度 
            FileStream ostream;
            byte[] obuffer;
            string outPath = Path.Combine(inputFolderPath, outputPathAndFile);
            using (ZipOutputStream oZipStream = new ZipOutputStream(File.Create(outPath))) //创建zip流
            {
                if (password != null && password != String.Empty)
                    oZipStream.Password = password;
                oZipStream.SetLevel(9); //设置压缩级别
                ZipEntry oZipEntry;
                foreach (string Fil in ar) //遍历文件集合 
                {
                    oZipEntry = new ZipEntry(Fil.Remove(0, TrimLength));//去掉父路径，生成新的文件相对路径。 
                    oZipStream.PutNextEntry(oZipEntry); //创建zip实体。 
                    if (!Fil.EndsWith("/"))
                    {
                        using (ostream = File.OpenRead(Fil)) //读取 
                        {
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
        /// <param name="Dir">文件路径</param>
        /// <returns></returns>
        private static ArrayList GenerateFileList(string Dir)
        {
            ArrayList fils = new ArrayList();
            bool Empty = true;
            foreach (string file in Directory.GetFiles(Dir)) //添加文件到集合 
            {
                fils.Add(file);
                Empty = false;
            }
            if (Empty && Directory.GetDirectories(Dir).Length == 0) //判断访问路径是否为非空 
            {
                fils.Add(Dir + "/");
            }
            foreach (string dirs in Directory.GetDirectories(Dir)) //遍历文件夹， 
            {
                foreach (object obj in GenerateFileList(dirs)) //递归 
                {
                    fils.Add(obj);
                }
            }
            return fils; //返回文件集合 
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
            ZipInputStream s = new ZipInputStream(File.OpenRead(zipPathAndFile));
            string directoryName = string.Empty;
            try
            {
                s.Password = password;//设置密码
                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName2 = outputFolder;
                    string fileName = Path.GetFileName(theEntry.Name);
                    if (directoryName2 != "")
                    {
                        Directory.CreateDirectory(directoryName2);
                    }
                    if (fileName != String.Empty && theEntry.Name.IndexOf(".ini") < 0)
                    {
                        string fullPath = directoryName2 + "\\" + theEntry.Name;
                        fullPath = fullPath.Replace("\\ ", "\\");
                        if (!IsInsideFolder(directoryName2, fullPath))
                        {
                            continue;
                        }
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
                                size = s.Read(data, 0, data.Length);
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
                s.Close();
            }
            if (deleteZipFile)
            {
                File.Delete(zipPathAndFile);
            }
            return directoryName;
        }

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
