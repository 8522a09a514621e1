namespace Zalbevan
{
    using System;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Microsoft.CSharp;

    /// <summary>
    /// An object of a class found by its name at run time, in an assembly or in a C# source file that
    /// is compiled on the spot, whose public methods are called by their names.
    /// </summary>
    public class ReflectionClass<T>
    {
        public ReflectionClass(Assembly assembly, String typeName, params Object[] args)
        {
            var type = assembly.GetType(typeName, true);
            this.Instance = (T)Activator.CreateInstance(type, args);
        }

        /// <summary>
        /// Compiles the source file against the assemblies that the program has loaded, then creates the object.
        /// </summary>
        public ReflectionClass(String csFilePath, String typeName, params Object[] args)
            : this(Compile(File.ReadAllText(csFilePath)), typeName, args)
        {
        }

        public T Instance { get; }

        public void CallMethod(String methodName, params Object[] args) => this.Invoke(methodName, args);

        public TResult CallMethod<TResult>(String methodName, params Object[] args) => (TResult)this.Invoke(methodName, args);

        //#######################################################################

        private Object Invoke(String methodName, Object[] args)
            => this.Instance.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public).Invoke(this.Instance, args);

        private static Assembly Compile(String source)
        {
            using (var provider = new CSharpCodeProvider())
            {
                var parameters = new CompilerParameters { GenerateInMemory = true };
                parameters.ReferencedAssemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !String.IsNullOrEmpty(a.Location)).Select(a => a.Location).ToArray());
                var results = provider.CompileAssemblyFromSource(parameters, source);
                if (results.Errors.HasErrors)
                {
                    throw new InvalidOperationException("The source does not compile: " + results.Errors[0]);
                }

                return results.CompiledAssembly;
            }
        }
    }
}
