/*
 * Wraps untyped .NET enumeration in F# function objects so a sequence can be walked one step at a
 * time. EnumeratorFactory opens an enumerator over the sequence it stores, MoveNextFunc advances a
 * given enumerator, and CurrentFunc reads that enumerator's current element as object.
 */
using Microsoft.FSharp.Core;

namespace ProviderImplementation.ProvidedTypes
{
    [CompilationMapping(SourceConstructFlags.Module)]
    [AutoOpen]
    internal static class ImplementationUtils
    {

        [System.Serializable]
        internal sealed class EnumeratorFactory : FSharpFunc<Unit, System.Collections.IEnumerator>
        {
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public System.Collections.IEnumerable inputSequence;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal EnumeratorFactory(System.Collections.IEnumerable inputSequence)
            {
                this.inputSequence = inputSequence;
            }
            /// <summary>
            /// Each call asks the stored sequence for a new enumerator, so the factory can be
            /// called again to restart iteration; a null sequence fails here rather than at
            /// construction.
            /// </summary>
            public override System.Collections.IEnumerator Invoke(Unit unitVar)
            {
                return inputSequence.GetEnumerator();
            }
        }

        [System.Serializable]
        internal sealed class MoveNextFunc : FSharpFunc<System.Collections.IEnumerator, bool>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal MoveNextFunc()
            {
            }
            public override bool Invoke(System.Collections.IEnumerator enumerator)
            {
                return enumerator.MoveNext();
            }
            /// <summary>
            /// Holds no state, so one shared instance serves every enumerator.
            /// </summary>
            internal static readonly MoveNextFunc Instance = new MoveNextFunc();
        }

        [System.Serializable]
        internal sealed class CurrentFunc : FSharpFunc<System.Collections.IEnumerator, object>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal CurrentFunc()
            {
            }
            /// <summary>
            /// Meaningful only after MoveNext has returned true; the element is returned as object,
            /// so value types arrive boxed.
            /// </summary>
            public override object Invoke(System.Collections.IEnumerator enumerator)
            {
                return enumerator.Current;
            }
            internal static readonly CurrentFunc Instance = new CurrentFunc();
        }
    }
}
