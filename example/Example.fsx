// Run from the project root: dotnet build src && dotnet fsi example/Example.fsx
#r "../src/bin/Debug/netstandard2.0/TemplateProvider.dll"

type Greeting = SimpleTemplateTypeProvider.Template<"Dear {{name}}, your order {{order}} has shipped. Thank you, {{name}}!">

printfn "%s" (Greeting("Ada", "#1042").Text)

// A path, relative to this script's folder, reads the template from that file and watches it.
type Letter = SimpleTemplateTypeProvider.Template<"letter.txt">

printfn "%s" (Letter("Ada", "The Analytical Engine").Text)
