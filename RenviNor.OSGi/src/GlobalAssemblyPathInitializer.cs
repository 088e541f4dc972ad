/*
 * Makes assemblies in configured directories loadable: each entry of the comma-separated
 * "GlobalAssemblyPath" app setting is trimmed, resolved against the domain base directory when not
 * found as given, appended to the private probing path, and scanned for .dll files whose names go
 * into a static list. LoadFromGlobal later matches a requested assembly by simple name only and
 * loads the recorded one, whatever its version. Directories must be added before LoadFromGlobal
 * can find anything in them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenviNor.OSGi.Utility;

namespace RenviNor.OSGi
{
    /// <summary>
    /// Provide Global路径下的Assembly查找机制, 当应用程序Domain无法查找到指定的程序集时, 
    /// 应从全局路径中查找.
    /// 配置过程分为两步:
    /// 1. 将全局路径添加到应用程序Domain的私有路径<see cref="AppDomain.AppendPrivatePath"/>.
    /// 使CLR可定位到该路径以便加载程序集.
    /// 2. 通过反射加载该路径下的所有BCL程序集, 将程序集信息以<see cref="AssemblyName"/>类型记录在静态变量中.
    /// </summary>
    internal class GlobalAssemblyPathInitializer
    {
        /// <summary>
        /// Shared static state that AddGlobalAssemblyPath only appends to, with no duplicate check;
        /// when two directories hold the same simple name, Find returns the entry added first.
        /// </summary>
        static List<AssemblyName> GlobalAssemblyNames = new List<AssemblyName>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AppendPrivatePathFromConfig()
        {
            string value = ConfigurationSettings.AppSettings["GlobalAssemblyPath"];
            if (!string.IsNullOrEmpty(value))
            {
                // Entries are passed untrimmed, so "libs, shared" yields " shared", which
                // AddGlobalAssemblyPath trims.
                foreach (string path in value.Split(','))
                {
                    AddGlobalAssemblyPath(path);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddGlobalAssemblyPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Kept for the error message, which shows the path as configured.
            string originalPath = path;

            path = path.Trim();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // 相对路径转换
            if (!Directory.Exists(path))
            {
                // Path.Combine returns a rooted path unchanged; "libs" with base "C:\app\" becomes
                // "C:\app\libs".
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            }

            if (!Directory.Exists(path))
            {
                FileLogUtility.Error(string.Format("加载'{0}'下的程序集时发生错误, 原因: 路径失效.", originalPath));
                return;
            }

            // 将函数传入的路径附加到当前应用程序的私有路径以便使CLR可查找到该路径.
            AppDomain.CurrentDomain.AppendPrivatePath(path);

            // 将从Global path加载的BCL程序集添加到当前域中以便使RenviNor可查找到该路径
            foreach (string file in Directory.GetFiles(path, "*.dll"))
            {
                try
                {
                    // Reflection-only loading reads metadata without running code; a DLL that is
                    // not a valid assembly throws, is logged and skipped, and the scan goes on.
                    AssemblyName name = Assembly.ReflectionOnlyLoadFrom(file).GetName();
                    GlobalAssemblyNames.Add(name);
                }
                catch (Exception e)
                {
                    FileLogUtility.Error(string.Format("已跳过无效程序集: {0}", file));
                    FileLogUtility.Error(e);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Assembly LoadFromGlobal(AssemblyName assemblyName)
        {
            // string.Equals is ordinal and case-sensitive here; version, culture and public key
            // token are ignored.
            AssemblyName destAssemblyName = GlobalAssemblyNames.Find(name => name.Name.Equals(assemblyName.Name));
            if (destAssemblyName != null)
            {
                FileLogUtility.Warn(string.Format("由于加载程序集'{0},Version={1}'失败, 尝试使用Global路径下的程序集'{2},Version={3}'来替换.",
                                                  assemblyName.FullName,
                                                  assemblyName.Version,
                                                  destAssemblyName.FullName,
                                                  destAssemblyName.Version));
                // Loads by the recorded full name, found through the probing path appended
                // earlier; null below means no substitute exists.
                return Assembly.Load(destAssemblyName);
            }
            return null;
        }
    }
}
