// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace BrimerelFisher.CommonCore.Data
{
    /// <summary>
    /// Loads a reader type by full name from an assembly file and opens files through its named open
    /// method. The assembly file is looked for beside the executing assembly and in the application's
    /// base directory (a rooted path is used as it is). When staticOpenMethod is false an instance of
    /// the type is created on Initialize and the open method is called on it.
    /// </summary>
    public class ObjectFactory<T> where T : class
    {
        private readonly string _extension;
        private readonly string _typeName;
        private readonly string _assemblyFileName;
        private readonly string _openMethodName;
        private readonly bool _staticOpenMethod;

        private MethodInfo _openMethod;
        private object _instance;

        public ObjectFactory(string extension, string typeName, string assemblyFileName, string openMethodName, bool staticOpenMethod)
        {
            _extension = extension;
            _typeName = typeName;
            _assemblyFileName = assemblyFileName;
            _openMethodName = openMethodName;
            _staticOpenMethod = staticOpenMethod;
        }

        public void Initialize()
        {
            var assembly = Assembly.LoadFrom(FindAssemblyFile());
            var type = assembly.GetType(_typeName, true);

            var flags = BindingFlags.Public | (_staticOpenMethod ? BindingFlags.Static : BindingFlags.Instance);
            var method = type.GetMethod(_openMethodName, flags, null, new[] { typeof(string) }, null);
            if (method == null)
                throw new MissingMethodException(_typeName, _openMethodName);
            if (!typeof(T).IsAssignableFrom(method.ReturnType))
                throw new InvalidCastException(_typeName + "." + _openMethodName + " does not return " + typeof(T).FullName);

            _instance = _staticOpenMethod ? null : Activator.CreateInstance(type);
            _openMethod = method;
        }

        /// <summary>
        /// A file name without an extension gets the factory's extension.
        /// </summary>
        public T OpenFile(string fileName)
        {
            if (_openMethod == null)
                throw new InvalidOperationException("ObjectFactory is not initialized");

            if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(_extension) && !Path.HasExtension(fileName))
                fileName += _extension;

            try
            {
                return (T)_openMethod.Invoke(_instance, new object[] { fileName });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private string FindAssemblyFile()
        {
            if (Path.IsPathRooted(_assemblyFileName))
                return _assemblyFileName;

            var folders = new[]
            {
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                AppDomain.CurrentDomain.BaseDirectory
            };
            foreach (var folder in folders)
            {
                if (string.IsNullOrEmpty(folder))
                    continue;
                var candidate = Path.Combine(folder, _assemblyFileName);
                if (File.Exists(candidate))
                    return candidate;
            }
            throw new FileNotFoundException("Assembly file not found beside the executing assembly or in the base directory", _assemblyFileName);
        }
    }
}
