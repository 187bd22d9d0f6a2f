using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.244.2758")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "4.8.17.11955";
    internal const string AssemblyInformationalVersion = "4.8.17+b32e15d7dd";
    internal const string AssemblyName = "Garrera.Gateway.Configuration";
    internal const string AssemblyTitle = "Garrera.Gateway.Configuration";
    internal const string AssemblyVersion = "4.8.0.0";
    internal const string GitCommitId = "b32e15d7dddf792b12e79b2c072aaf7689131d96";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
    internal const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100e122cd9b7df79a219876cc355a7d3b40345668ec8d44cdb627e7adce99832709b3f1ae19eda86dbac006a2ea846d7a076d2ca6c82a2320acb3a0c58156421b87d7eb7d2ef0d864ada2bf012548ce4bed863eb6e2613c742850db5784bcbebde95893effd9fd9a61d42fc169b2eb8362b4ea3268033846a1d249353a7bf258ed9";
    internal const string PublicKeyToken = "362ab0ac78a66afb";
    internal const string RootNamespace = "Garrera.Gateway.Configuration";

    internal static readonly DateTime GitCommitDate = new DateTime(637740460310000000, DateTimeKind.Utc);
}
