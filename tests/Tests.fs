module TemplateProvider.Tests

open System.Collections.Generic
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
