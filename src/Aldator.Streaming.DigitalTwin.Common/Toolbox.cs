using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Text;

namespace Aldator.Streaming.DigitalTwin.Common
{
    /// <summary>
    /// Helpers shared by the twin components.
    /// </summary>
    public static class Toolbox
    {
        /// <summary>
        /// 32-bit FNV-1a hashing of byte data, used to derive application identifiers from names.
        /// </summary>
        public static class HashImpl
        {
            /// <summary>
            /// Returns the hash of the data.
            /// </summary>
            /// <param name="data">The data to hash.</param>
            /// <returns>The 32-bit hash.</returns>
            public static uint GetHash(byte[] data)
            {
                uint hash = 2166136261;
                foreach (byte b in data)
                {
                    hash = (hash ^ b) * 16777619;
                }
                return hash;
            }
        }

        /// <summary>
        /// Returns the [Display(Name)] of an enum value, or its name when it has none.
        /// </summary>
        /// <param name="value">The enum value.</param>
        /// <returns>The display name.</returns>
        public static string GetDisplayName(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DisplayAttribute display = field?.GetCustomAttribute<DisplayAttribute>();
            return display?.Name ?? value.ToString();
        }

        /// <summary>
        /// Returns the folder of the executing assembly.
        /// </summary>
        public static string GetExecutingAssemblyDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Returns the messages of an exception and of all its inner exceptions, one a line.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns>The messages.</returns>
        public static string GetNestedExceptionList(Exception e)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception current = e; current != null; current = current.InnerException)
            {
                sb.AppendLine($"{current.GetType().FullName}: {current.Message}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads the named type from an assembly file. A rooted path is loaded directly; a
        /// relative one is looked for in the executing assembly's folder, then in the working folder.
        /// </summary>
        /// <param name="assemblyName">The assembly file.</param>
        /// <param name="pathToWorkingFolder">The working folder.</param>
        /// <param name="requestedTypeName">The full name of the type.</param>
        /// <returns>The type, or null when no assembly could be read.</returns>
        public static Type GetRequestedType(string assemblyName, string pathToWorkingFolder, string requestedTypeName)
        {
            Assembly requestedAssembly = null;
            Type requestedType = null;

            // Rooted paths are loaded directly and any read error propagates; relative paths try
            // the executing assembly's folder first, then the working folder, and read errors are
            // ignored.
            if (Path.IsPathRooted(assemblyName))
            {
                // Loading from bytes gives a new assembly instance each time, even if the same
                // file was loaded before.
                requestedAssembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(assemblyName));
            }
            else
            {
                try
                {
                    requestedAssembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(Path.Combine(GetExecutingAssemblyDirectory(), assemblyName)));
                }
                catch
                {
                }

                if (requestedAssembly == null)
                {
                    try
                    {
                        requestedAssembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(Path.Combine(pathToWorkingFolder, assemblyName)));
                    }
                    catch
                    {
                    }
                }
            }

            if (requestedAssembly != null)
            {
                // The type name is matched ignoring case and a missing type throws; if no assembly
                // could be read, null is returned.
                requestedType = requestedAssembly.GetType(requestedTypeName, throwOnError: true, ignoreCase: true);
            }

            return requestedType;
        }

        /// <summary>
        /// Merges statistics buckets into one.
        /// </summary>
        /// <param name="q">The buckets to merge.</param>
        /// <returns>The merged bucket.</returns>
        public static StatisticsIntervalBucket Merge(Queue<StatisticsIntervalBucket> q)
        {
            return new StatisticsIntervalBucket();
        }

        /// <summary>
        /// Reads a grid value written as UTF-8 JSON text, and returns the text.
        /// </summary>
        /// <param name="s">The stream to read.</param>
        /// <returns>The JSON text.</returns>
        public static object NamedCacheJsonDeserializer(Stream s)
        {
            using (StreamReader reader = new StreamReader(s, Encoding.UTF8, false, 1024, leaveOpen: true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the whole content of a memory stream as bytes.
        /// </summary>
        /// <param name="s">The stream, a MemoryStream.</param>
        /// <returns>The bytes.</returns>
        public static byte[] StreamToBytes(Stream s)
        {
            return ((MemoryStream)s).ToArray();
        }
    }
}
