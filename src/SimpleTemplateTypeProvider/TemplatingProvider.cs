using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using ProviderImplementation.ProvidedTypes;

[assembly: TypeProviderAssembly]

namespace SimpleTemplateTypeProvider
{
    /// <summary>
    /// The provider the F# compiler creates from its TypeProviderConfig. It offers one type,
    /// SimpleTemplateTypeProvider.Template, whose static parameter is the template; each
    /// instantiation gets a constructor with one string parameter per distinct placeholder.
    /// </summary>
    [TypeProvider]
    public class TemplatingProvider : TypeProviderForNamespaces
    {
        public TemplatingProvider(TypeProviderConfig config)
            : base(config, null, null, null)
        {
            // The provider itself, in a reference cell as F# holds a self reference, so that
            // watchers created later reach the provider through it.
            var @this = new FSharpRef<TemplatingProvider>(this);
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var templateType = new ProvidedTypeDefinition(assembly, "SimpleTemplateTypeProvider", "Template", FSharpOption<Type>.Some(typeof(object)), null, null, null, null, null, null);
            templateType.DefineStaticParameters(FSharpList<ProvidedStaticParameter>.Cons(new ProvidedStaticParameter("template", typeof(string), null), FSharpList<ProvidedStaticParameter>.Empty), new Instantiation(assembly, config, @this));
            AddNamespace("SimpleTemplateTypeProvider", FSharpList<ProvidedTypeDefinition>.Cons(templateType, FSharpList<ProvidedTypeDefinition>.Empty));
        }

        /// <summary>
        /// Builds the provided type for one template, read from the file it names when that file
        /// exists relative to the resolution folder, and watched from then on. Its holes are the
        /// distinct placeholder names in order of first appearance, and its constructor takes one
        /// string per hole.
        /// </summary>
        [System.Serializable]
        internal sealed class Instantiation : OptimizedClosures.FSharpFunc<string, object[], ProvidedTypeDefinition>
        {
            public System.Reflection.Assembly assembly;

            public TypeProviderConfig config;

            public FSharpRef<TemplatingProvider> @this;

            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal Instantiation(System.Reflection.Assembly assembly, TypeProviderConfig config, FSharpRef<TemplatingProvider> @this)
            {
                this.assembly = assembly;
                this.config = config;
                this.@this = @this;
            }

            public override ProvidedTypeDefinition Invoke(string typeName, object[] args)
            {
                var template = (string)args[0];
                var fullPath = System.IO.Path.Combine(config.ResolutionFolder, template);
                if (System.IO.File.Exists(fullPath))
                {
                    TemplateProviderInternals.TemplateFileWatching.WatchTemplateFile(@this, fullPath);
                    template = System.IO.File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
                }
                var matches = RuntimeHelpers.EnumerateFromFunctions<System.Collections.IEnumerator, object>(new ProviderImplementation.ProvidedTypes.ImplementationUtils.EnumeratorFactory(TemplateProviderInternals.TemplateFileWatching.PlaceholderRegex.Matches(template)), ProviderImplementation.ProvidedTypes.ImplementationUtils.MoveNextFunc.Instance, ProviderImplementation.ProvidedTypes.ImplementationUtils.CurrentFunc.Instance);
                var holes = SeqModule.ToArray(SeqModule.Distinct(SeqModule.Map(HoleName.Instance, matches)));
                var providedType = new ProvidedTypeDefinition(assembly, "SimpleTemplateTypeProvider", typeName, FSharpOption<Type>.Some(typeof(Templated)), null, null, null, null, null, null);
                var parameters = ArrayModule.Map(HoleParameter.Instance, holes);
                providedType.AddMember(new ProvidedConstructor(ListModule.OfArray(parameters), new TemplateProviderInternals.TemplateFileWatching.TemplateQuotation(template, holes)));
                return providedType;
            }
        }

        /// <summary>Takes a placeholder's name, group 1 of its match.</summary>
        [System.Serializable]
        internal sealed class HoleName : FSharpFunc<object, string>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal HoleName()
            {
            }
            public override string Invoke(object match)
            {
                return ((System.Text.RegularExpressions.Match)match).Groups[1].Value;
            }
            internal static readonly HoleName Instance = new HoleName();
        }

        /// <summary>Makes the string constructor parameter named after a hole.</summary>
        [System.Serializable]
        internal sealed class HoleParameter : FSharpFunc<string, ProvidedParameter>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal HoleParameter()
            {
            }
            public override ProvidedParameter Invoke(string hole)
            {
                return new ProvidedParameter(hole, typeof(string), null, null);
            }
            internal static readonly HoleParameter Instance = new HoleParameter();
        }
    }
}
