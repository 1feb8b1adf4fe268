#pragma warning disable
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>Provides programmatic access to the assembly's metadata.</summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;

    /// <summary>Gets the commit ID for the source that this assembly was built from.</summary>
    internal const string GitCommitId = "8565cb8e320ab41a636e43a4b76401e0d5cc57d5";

    /// <summary>Gets the UTC date of the commit for the source that this assembly was built from.</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638440209550000000L, DateTimeKind.Utc);

    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.15.34149";
    internal const string AssemblyInformationalVersion = "1.0.15+8565cb8e32";
    internal const string AssemblyName = "Resto.Front.Api.ProtelPlugin";
    internal const string AssemblyTitle = "Resto.Front.Api.ProtelPlugin";
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string RootNamespace = "Resto.Front.Api.ProtelPlugin";
}
