// Stand-in for CS-Script's CSScriptLibrary (not served by NuGet here): the CodeDom evaluator that
// the connector calls. LoadCode compiles the code exactly as given, against every assembly loaded
// in the process, and returns an instance of its first public class.
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
    /// <summary>
    /// Only the CodeDom engine exists in this stub. CS-Script's own EvaluatorEngine also offers a
    /// Roslyn engine.
    /// </summary>
    public enum EvaluatorEngine
    {
        CodeDom
    }

    public class EvaluatorConfiguration
    {
        public EvaluatorEngine Engine { get; set; } = EvaluatorEngine.CodeDom;
    }

    public class CodeDomEvaluator
    {
        public object LoadCode(string scriptText)
        {
            var parameter = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location) &&
                    !parameter.ReferencedAssemblies.Cast<string>().Any(r => string.Equals(System.IO.Path.GetFileName(r), System.IO.Path.GetFileName(assembly.Location), StringComparison.OrdinalIgnoreCase)))
                    parameter.ReferencedAssemblies.Add(assembly.Location);
            }

            using (var provider = new CSharpCodeProvider())
            {
                CompilerResults ergebnis = provider.CompileAssemblyFromSource(parameter, scriptText);
                if (ergebnis.Errors.HasErrors)
                {
                    var fehler = new CompilerErrorCollection(ergebnis.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToArray());
                    var ex = new csscript.CompilerException(fehler[0].ErrorText);
                    ex.Data["Errors"] = fehler;
                    throw ex;
                }
                Type typ = ergebnis.CompiledAssembly.GetExportedTypes().First();
                return Activator.CreateInstance(typ);
            }
        }
    }

    public static class CSScript
    {
        public static EvaluatorConfiguration EvaluatorConfig { get; } = new EvaluatorConfiguration();

        public static CodeDomEvaluator Evaluator { get; } = new CodeDomEvaluator();
    }
}

namespace csscript
{
    public class CompilerException : ApplicationException
    {
        public CompilerException(string message) : base(message) { }
    }
}
