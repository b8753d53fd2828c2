/*
 * Builds a list of name, file version and full name records for assemblies. The assemblies come
 * either from those already loaded in the current application domain or from loading every .dll in
 * a folder. With type "s", only assemblies whose title contains "survey" in any letter case are
 * kept; any other type keeps all of them. Each per-assembly failure is swallowed, so the result
 * holds whatever could be read and may be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Survey.Helper
{
    public static class AppExtensions
    {
        /// <summary>
        /// When appDomain is non-null, the loop reads AppDomain.CurrentDomain and binpath is not
        /// touched; otherwise binpath is scanned. A null type throws inside each per-item try and
        /// is swallowed, which gives an empty list.
        /// </summary>
        public static List<AssemblyInfo> GetAssemblies(string binpath, string type = "s", string query = "", AppDomain appDomain = null)
        {
            var assemblies = new List<AssemblyInfo>();

            if (appDomain != null)
            {
                foreach (var file_info in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        var title = file_info.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;

                        // Title is null for an assembly without an AssemblyTitleAttribute. ToLower
                        // then throws and the catch drops that assembly from the "s" result, while
                        // the other branch still adds it with a null name.
                        if (type.Equals("s"))
                        {
                            if (title.ToLower().Contains("survey"))
                            {
                                assemblies.Add(new AssemblyInfo()
                                {
                                    name = file_info.GetCustomAttribute<AssemblyTitleAttribute>()?.Title,
                                    version = file_info.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                                    full_name = file_info.FullName
                                });
                            }
                        }
                        else
                        {
                            assemblies.Add(new AssemblyInfo()
                            {
                                name = file_info.GetCustomAttribute<AssemblyTitleAttribute>()?.Title,
                                version = file_info.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                                full_name = file_info.FullName
                            });
                        }
                    }
                    catch { }
                }
            }
            else
            {
                try
                {
                    // Only the top folder is searched. A missing or unreadable folder throws here,
                    // and the outer catch then returns the empty list.
                    var filepaths = System.IO.Directory.GetFiles(binpath, "*.dll");

                    foreach (var filepath in filepaths)
                    {
                        try
                        {
                            // A file that is not a loadable .NET assembly throws and is skipped by
                            // the inner catch, so one bad file does not stop the scan of the rest.
                            var file_info = Assembly.LoadFrom(filepath);

                            var title = file_info.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;

                            if (type.Equals("s"))
                            {
                                if (title.ToLower().Contains("survey"))
                                {
                                    assemblies.Add(new AssemblyInfo()
                                    {
                                        name = file_info.GetCustomAttribute<AssemblyTitleAttribute>()?.Title,
                                        version = file_info.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                                        full_name = file_info.FullName
                                    });
                                }
                            }
                            else
                            {
                                assemblies.Add(new AssemblyInfo()
                                {
                                    name = file_info.GetCustomAttribute<AssemblyTitleAttribute>()?.Title,
                                    version = file_info.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
                                    full_name = file_info.FullName
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return assemblies;
        }

        /// <summary>
        /// Result record; version comes from AssemblyFileVersionAttribute and is null when that
        /// attribute is missing.
        /// </summary>
        public class AssemblyInfo
        {
            public string name { get; set; }
            public string version { get; set; }
            public string full_name { get; set; }
        }
    }
}
