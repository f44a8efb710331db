module TemplateProvider.Tests

open System
open System.Collections.Generic
open System.IO
open System.Threading
open Microsoft.FSharp.Core.CompilerServices
open Xunit
open SimpleTemplateTypeProvider

/// Provided by the real F# compiler as it builds this file.
type Inline = Template<"{{greeting}}, {{name}}! {{first name}} stays; bye {{name}}.">

[<Fact>]
let ``an inline template takes one argument per distinct placeholder and fills each`` () =
    Assert.Equal("Hi, Ada! {{first name}} stays; bye Ada.", Inline("Hi", "Ada").Text)

[<Fact>]
let ``Templated fills named placeholders and fails on a placeholder with no value`` () =
    Assert.Equal("x and y", Templated("{{a}} and {{b}}", [| "b"; "a" |], [| "y"; "x" |]).Text)
    Assert.Throws<KeyNotFoundException>(fun () -> Templated("{{a}} {{b}}", [| "a" |], [| "x" |]) |> ignore) |> ignore

/// Read by the compiler from Data/letter.txt, relative to this project's folder.
type FromFile = Template<"Data/letter.txt">

[<Fact>]
let ``a template file's text is the template`` () =
    Assert.Equal("To Ada of Leeds:\nwelcome to Leeds.\n", FromFile("Ada", "Leeds").Text)

[<Fact>]
let ``a change to a provided template file invalidates the provider, even after a collection`` () =
    let folder = Directory.CreateTempSubdirectory().FullName
    let file = Path.Combine(folder, "letter.txt")
    File.WriteAllText(file, "Dear {{name}}")
    let config =
        TypeProviderConfig((fun _ -> false),
                           ResolutionFolder = folder,
                           ReferencedAssemblies = [| typeof<TemplatingProvider>.Assembly.Location; typeof<string>.Assembly.Location |])
    use provider = Activator.CreateInstance(typeof<TemplatingProvider>, config) :?> ITypeProvider
    use invalidated = new ManualResetEventSlim()
    provider.Invalidate.Add(fun _ -> invalidated.Set())
    let template = provider.GetNamespaces() |> Array.collect (fun ns -> ns.GetTypes()) |> Array.find (fun t -> t.Name = "Template")
    provider.ApplyStaticArguments(template, [| "Letter" |], [| box "letter.txt" |]) |> ignore
    GC.Collect()
    GC.WaitForPendingFinalizers()
    GC.Collect()
    File.WriteAllText(file, "Dear {{name}}, again")
    Assert.True(invalidated.Wait(TimeSpan.FromSeconds 10.0))
    Directory.Delete(folder, true)
