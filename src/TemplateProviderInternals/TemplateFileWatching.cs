/*
 * Watches one template file and invalidates a templating provider when that file changes, is
 * renamed, deleted or created. WatchTemplateFile builds a FileSystemWatcher narrowed to the file,
 * ties its lifetime to the provider's Disposing event, and subscribes an invalidator to each of
 * the four watcher events. Each subscription goes through F# event plumbing: an adder and remover
 * attach or detach a delegate, and a handler factory turns a curried F# callback into that
 * delegate through a wrapper. TemplateQuotation separately builds a quotation from a template, its
 * hole names and argument expressions.
 */
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

namespace TemplateProviderInternals
{
    internal static class TemplateFileWatching
    {

        static TemplateFileWatching()
        {
            // The pattern captures the word characters between double braces: in "Hello {{name}}!"
            // the only match is "{{name}}", with group 1 holding "name". RegexOptions.Compiled
            // spends more time at startup in exchange for faster repeated matching.
            PlaceholderRegex = new System.Text.RegularExpressions.Regex("{{(\\w+)}}", System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly System.Text.RegularExpressions.Regex PlaceholderRegex;

        /// <summary>
        /// The reference cell must already hold the provider when this is called, because its
        /// Disposing event is subscribed at once; the invalidators read the cell again when an
        /// event fires. fullPath is split into its directory, which the watcher monitors, and its
        /// file name, which acts as the filter, so only events for that one file are reported.
        /// </summary>
        internal static void WatchTemplateFile(FSharpRef<SimpleTemplateTypeProvider.TemplatingProvider> @this, string fullPath)
        {
            var watcher = new System.IO.FileSystemWatcher();
            watcher.Path = System.IO.Path.GetDirectoryName(fullPath);
            watcher.Filter = System.IO.Path.GetFileName(fullPath);
            // The flags cover name-level changes (creation, deletion, renaming) as well as
            // content, size, timestamp, attribute and security changes, so a single save may raise
            // more than one event.
            watcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName | System.IO.NotifyFilters.Attributes | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime | System.IO.NotifyFilters.Security;
            // From here on the watcher reports events to whatever handlers are attached.
            watcher.EnableRaisingEvents = true;
            // The watcher lives as long as the provider: the handler keeps it referenced, so it is
            // not collected, and disposing the provider disposes it.
            @this.contents.Disposing += (sender, args) => watcher.Dispose();
            // Each of these four lines builds an F# event from an adder, a remover and a handler
            // factory for one watcher event. AddToObservable then subscribes a new invalidator to
            // it, which attaches a delegate to the watcher straight away; nothing here ever
            // unsubscribes. All four invalidators share the same watcher and the same reference
            // cell.
            CommonExtensions.AddToObservable<System.IO.FileSystemEventArgs>(RuntimeHelpers.CreateEvent<System.IO.FileSystemEventHandler, System.IO.FileSystemEventArgs>(new ChangedAdder(watcher), new ChangedRemover(watcher), ChangedHandlerFactory.Instance), CreateInvalidator<System.IO.FileSystemEventArgs>(@this, watcher));
            // Renamed uses its own delegate and args types, so it needs the Renamed-specific
            // adder, remover and factory; the invalidator ignores the args in any case.
            CommonExtensions.AddToObservable<System.IO.RenamedEventArgs>(RuntimeHelpers.CreateEvent<System.IO.RenamedEventHandler, System.IO.RenamedEventArgs>(new RenamedAdder(watcher), new RenamedRemover(watcher), RenamedHandlerFactory.Instance), CreateInvalidator<System.IO.RenamedEventArgs>(@this, watcher));
            CommonExtensions.AddToObservable<System.IO.FileSystemEventArgs>(RuntimeHelpers.CreateEvent<System.IO.FileSystemEventHandler, System.IO.FileSystemEventArgs>(new DeletedAdder(watcher), new DeletedRemover(watcher), DeletedHandlerFactory.Instance), CreateInvalidator<System.IO.FileSystemEventArgs>(@this, watcher));
            CommonExtensions.AddToObservable<System.IO.FileSystemEventArgs>(RuntimeHelpers.CreateEvent<System.IO.FileSystemEventHandler, System.IO.FileSystemEventArgs>(new CreatedAdder(watcher), new CreatedRemover(watcher), CreatedHandlerFactory.Instance), CreateInvalidator<System.IO.FileSystemEventArgs>(@this, watcher));
        }

        /// <summary>
        /// Generic over the event-args type so one invalidator class serves both
        /// FileSystemEventArgs and RenamedEventArgs; the args value passed to it is ignored.
        /// </summary>
        internal static FSharpFunc<TArgs, Unit> CreateInvalidator<TArgs>(FSharpRef<SimpleTemplateTypeProvider.TemplatingProvider> @this, System.IO.FileSystemWatcher watcher)
        {
            return new ProviderInvalidator<TArgs>(watcher, @this);
        }

        /// <summary>
        /// F# function object that, given a list of argument expressions, returns a quotation
        /// combining them with the template text and hole names stored at construction.
        /// </summary>
        [System.Serializable]
        internal sealed class TemplateQuotation : FSharpFunc<Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Quotations.FSharpExpr>, Microsoft.FSharp.Quotations.FSharpExpr>
        {
            public string template;

            public string[] holes;

            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal TemplateQuotation(string template, string[] holes)
            {
                this.template = template;
                this.holes = holes;
            }

            public override Microsoft.FSharp.Quotations.FSharpExpr Invoke(Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Quotations.FSharpExpr> args)
            {
                // All argument expressions are gathered into a single string[] expression, so each
                // of them must be typed as string; an empty list yields an empty array expression.
                var array = Microsoft.FSharp.Quotations.FSharpExpr.NewArray(typeof(string), args);
                // The result is rebuilt from a serialized quotation, using the listed types as its
                // type table. Three values are spliced in: the template and the holes, carried as
                // named literal values, and the array expression built above.
                return Microsoft.FSharp.Quotations.FSharpExpr.Deserialize40(typeof(TemplateFileWatching), new[]
                {
                    typeof(SimpleTemplateTypeProvider.Templated),
                    typeof(string),
                    typeof(System.Tuple<, >),
                    typeof(System.Tuple<, , , , >),
                    typeof(int)
                }, System.Array.Empty<System.Type>(), new[]
                {
                    Microsoft.FSharp.Quotations.FSharpExpr.ValueWithName<string>(this.template, "template"),
                    Microsoft.FSharp.Quotations.FSharpExpr.ValueWithName<string[]>(this.holes, "holes"),
                    array
                }, new byte[]
                {
                    1, 1, 48, 1, 0, 1, 1, 49, 1, 1, 50, 1, 1, 51, 1, 1, 52, 1, 10, 68, 101, 98, 117, 103, 82, 97, 110, 103, 101, 1, 87, 68, 58, 92, 68, 97, 116, 97, 92, 68, 101, 118, 92, 80, 114, 111, 106, 101, 99, 116, 115, 92, 83, 105, 109, 112, 108, 101, 84, 101, 109, 112, 108, 97, 116, 101, 46, 84, 121, 112, 101, 80, 114, 111, 118, 105, 100, 101, 114, 92, 83, 105, 109, 112, 108, 101, 84, 101, 109, 112, 108, 97, 116, 101, 84, 121, 112, 101, 80, 114, 111, 118, 105, 100, 101, 114, 92, 80, 114, 111, 118, 105, 100, 101, 114, 46, 102, 115, 0, 128, 239, 5, 0, 26, 0, 1, 1, 1, 2, 2, 1, 0, 1, 1, 3, 1, 1, 1, 2, 2, 1, 0, 0, 1, 1, 3, 1, 1, 1, 2, 2, 1, 0, 0, 0, 0, 1, 3, 1, 2, 2, 1, 0, 0, 1, 3, 1, 3, 1, 1, 1, 2, 2, 1, 0, 0, 1, 1, 3, 1, 3, 1, 1, 1, 2, 2, 1, 0, 0, 2, 0, 1, 0, 8, 1, 1, 2, 3, 1, 1, 1, 2, 2, 1, 0, 1, 1, 2, 4, 1, 1, 1, 2, 2, 1, 0, 1, 1, 2, 5, 1, 0, 1, 1, 2, 5, 1, 0, 1, 1, 2, 5, 1, 0, 1, 1, 2, 5, 1, 0, 0, 0, 0, 1, 0, 12, 6, 1, 1, 2, 2, 1, 0, 0, 0, 1, 0, 8, 1, 1, 2, 4, 1, 1, 1, 2, 2, 1, 0, 1, 1, 2, 5, 1, 0, 1, 1, 2, 5, 1, 0, 1, 1, 2, 5, 1, 0, 1, 1, 2, 5, 1, 0, 0, 0, 1, 0, 12, 7, 1, 1, 2, 2, 1, 0, 0, 0, 1, 0, 20, 128, 134, 1, 1, 2, 5, 1, 0, 0, 0, 1, 0, 20, 36, 1, 1, 2, 5, 1, 0, 0, 0, 1, 0, 20, 128, 134, 1, 1, 2, 5, 1, 0, 0, 0, 1, 0, 20, 75, 1, 1, 2, 5, 1, 0, 0, 0, 0, 0, 0
                });
            }
        }

        /// <summary>
        /// Adder for the Changed event: when a subscriber is added, it attaches the supplied
        /// delegate to the stored watcher's Changed event.
        /// </summary>
        [System.Serializable]
        internal sealed class ChangedAdder : FSharpFunc<System.IO.FileSystemEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal ChangedAdder(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.FileSystemEventHandler eventDelegate)
            {
                watcher.Changed += eventDelegate;
                // The default Unit is the F# unit value, the only result the function type allows.
                return default;
            }
        }

        /// <summary>
        /// Detaches a delegate from Changed; only the exact delegate instance added earlier is
        /// removed.
        /// </summary>
        [System.Serializable]
        internal sealed class ChangedRemover : FSharpFunc<System.IO.FileSystemEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal ChangedRemover(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.FileSystemEventHandler eventDelegate)
            {
                watcher.Changed -= eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Holds a curried F# callback so that its Invoke method can serve as the target of a
        /// FileSystemEventHandler delegate.
        /// </summary>
        [System.Serializable]
        internal sealed class ChangedHandlerWrapper
        {
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback;

            public ChangedHandlerWrapper(
                FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, System.IO.FileSystemEventArgs e)
            {
                // InvokeFast passes sender and args together in one call, which avoids building
                // the intermediate function that the curried form would otherwise create.
                FSharpFunc<object, System.IO.FileSystemEventArgs>.InvokeFast<Unit>(callback, sender, e);
            }
        }

        /// <summary>
        /// Turns a curried callback into a FileSystemEventHandler for Changed by wrapping it; each
        /// call creates a new wrapper and delegate.
        /// </summary>
        [System.Serializable]
        internal sealed class ChangedHandlerFactory : FSharpFunc<
         FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>>,
         System.IO.FileSystemEventHandler>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal ChangedHandlerFactory()
            {
            }
            public override System.IO.FileSystemEventHandler Invoke(
              FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback)
            {
                return new System.IO.FileSystemEventHandler(new ChangedHandlerWrapper(callback).Invoke);
            }
            /// <summary>
            /// Holds no state, so every Changed subscription shares this one instance.
            /// </summary>
            internal static readonly ChangedHandlerFactory Instance = new ChangedHandlerFactory();
        }

        /// <summary>
        /// Adder for the Renamed event, which uses RenamedEventHandler rather than
        /// FileSystemEventHandler, so it cannot share the Changed classes.
        /// </summary>
        [System.Serializable]
        internal sealed class RenamedAdder : FSharpFunc<System.IO.RenamedEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal RenamedAdder(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.RenamedEventHandler eventDelegate)
            {
                watcher.Renamed += eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Detaches the given delegate from Renamed.
        /// </summary>
        [System.Serializable]
        internal sealed class RenamedRemover : FSharpFunc<System.IO.RenamedEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal RenamedRemover(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.RenamedEventHandler eventDelegate)
            {
                watcher.Renamed -= eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Wrapper for Renamed callbacks; RenamedEventArgs carries the file's old and new names,
        /// although the invalidator subscribed here does not read them.
        /// </summary>
        [System.Serializable]
        internal sealed class RenamedHandlerWrapper
        {
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<System.IO.RenamedEventArgs, Unit>> callback;

            public RenamedHandlerWrapper(
                FSharpFunc<object, FSharpFunc<System.IO.RenamedEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, System.IO.RenamedEventArgs e)
            {
                FSharpFunc<object, System.IO.RenamedEventArgs>.InvokeFast<Unit>(callback, sender, e);
            }
        }

        /// <summary>
        /// Factory that builds RenamedEventHandler delegates from curried callbacks.
        /// </summary>
        [System.Serializable]
        internal sealed class RenamedHandlerFactory : FSharpFunc<
         FSharpFunc<object, FSharpFunc<System.IO.RenamedEventArgs, Unit>>,
         System.IO.RenamedEventHandler>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal RenamedHandlerFactory()
            {
            }
            public override System.IO.RenamedEventHandler Invoke(
              FSharpFunc<object, FSharpFunc<System.IO.RenamedEventArgs, Unit>> callback)
            {
                return new System.IO.RenamedEventHandler(new RenamedHandlerWrapper(callback).Invoke);
            }
            internal static readonly RenamedHandlerFactory Instance = new RenamedHandlerFactory();
        }

        /// <summary>
        /// Adder for the Deleted event; it follows the same pattern as the Changed adder but
        /// targets Deleted.
        /// </summary>
        [System.Serializable]
        internal sealed class DeletedAdder : FSharpFunc<System.IO.FileSystemEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal DeletedAdder(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.FileSystemEventHandler eventDelegate)
            {
                watcher.Deleted += eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Detaches the given delegate from Deleted.
        /// </summary>
        [System.Serializable]
        internal sealed class DeletedRemover : FSharpFunc<System.IO.FileSystemEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal DeletedRemover(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.FileSystemEventHandler eventDelegate)
            {
                watcher.Deleted -= eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Wrapper whose Invoke forwards Deleted notifications to the curried callback.
        /// </summary>
        [System.Serializable]
        internal sealed class DeletedHandlerWrapper
        {
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback;

            public DeletedHandlerWrapper(
                FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, System.IO.FileSystemEventArgs e)
            {
                FSharpFunc<object, System.IO.FileSystemEventArgs>.InvokeFast<Unit>(callback, sender, e);
            }
        }

        /// <summary>
        /// Factory that builds Deleted handlers; it is stateless, hence the shared Instance.
        /// </summary>
        [System.Serializable]
        internal sealed class DeletedHandlerFactory : FSharpFunc<
         FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>>,
         System.IO.FileSystemEventHandler>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal DeletedHandlerFactory()
            {
            }
            public override System.IO.FileSystemEventHandler Invoke(
              FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback)
            {
                return new System.IO.FileSystemEventHandler(new DeletedHandlerWrapper(callback).Invoke);
            }
            internal static readonly DeletedHandlerFactory Instance = new DeletedHandlerFactory();
        }

        /// <summary>
        /// Adder for the Created event, which covers the watched file reappearing after a deletion
        /// or a rename.
        /// </summary>
        [System.Serializable]
        internal sealed class CreatedAdder : FSharpFunc<System.IO.FileSystemEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal CreatedAdder(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.FileSystemEventHandler eventDelegate)
            {
                watcher.Created += eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Detaches the given delegate from Created.
        /// </summary>
        [System.Serializable]
        internal sealed class CreatedRemover : FSharpFunc<System.IO.FileSystemEventHandler, Unit>
        {
            public System.IO.FileSystemWatcher watcher;
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal CreatedRemover(System.IO.FileSystemWatcher watcher)
            {
                this.watcher = watcher;
            }
            public override Unit Invoke(System.IO.FileSystemEventHandler eventDelegate)
            {
                watcher.Created -= eventDelegate;
                return default;
            }
        }

        /// <summary>
        /// Wrapper whose Invoke forwards Created notifications to the curried callback.
        /// </summary>
        [System.Serializable]
        internal sealed class CreatedHandlerWrapper
        {
            [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback;

            public CreatedHandlerWrapper(
                FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, System.IO.FileSystemEventArgs e)
            {
                FSharpFunc<object, System.IO.FileSystemEventArgs>.InvokeFast<Unit>(callback, sender, e);
            }
        }

        /// <summary>
        /// Factory that builds Created handlers, shared through Instance like the others.
        /// </summary>
        [System.Serializable]
        internal sealed class CreatedHandlerFactory : FSharpFunc<
         FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>>,
         System.IO.FileSystemEventHandler>
        {
            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal CreatedHandlerFactory()
            {
            }
            public override System.IO.FileSystemEventHandler Invoke(
              FSharpFunc<object, FSharpFunc<System.IO.FileSystemEventArgs, Unit>> callback)
            {
                return new System.IO.FileSystemEventHandler(new CreatedHandlerWrapper(callback).Invoke);
            }
            internal static readonly CreatedHandlerFactory Instance = new CreatedHandlerFactory();
        }

        /// <summary>
        /// Callback subscribed to all four watcher events: it invalidates the provider held in the
        /// shared reference cell and then disposes the watcher.
        /// </summary>
        [System.Serializable]
        internal sealed class ProviderInvalidator<TArgs> : FSharpFunc<TArgs, Unit>
        {
            public System.IO.FileSystemWatcher watcher;

            /// <summary>
            /// Read when an event fires, not when the invalidator is built, so it always sees the
            /// cell's current contents.
            /// </summary>
            public FSharpRef<SimpleTemplateTypeProvider.TemplatingProvider> @this;

            [System.Diagnostics.DebuggerNonUserCodeAttribute]
            internal ProviderInvalidator(System.IO.FileSystemWatcher watcher, FSharpRef<SimpleTemplateTypeProvider.TemplatingProvider> @this)
            {
                this.watcher = watcher;
                this.@this = @this;
            }

            public override Unit Invoke(TArgs e)
            {
                // CheckThis fails if the cell still holds null. Invalidate runs before Dispose, so
                // if Invalidate throws, the watcher stays active. Once disposed, the watcher stops
                // monitoring, and watching the file again takes a new WatchTemplateFile call,
                // which creates a new watcher.
                LanguagePrimitives.IntrinsicFunctions.CheckThis(@this.contents).Invalidate();
                watcher.Dispose();
                return default;
            }
        }
    }
}
