using System.Collections.Concurrent;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace PridaRio.Engine;

/// <summary>
/// Reports which .NET implementation a plug-in assembly targets, read from its metadata rather than from
/// its bytes — the framework is recorded at build time in the assembly-level
/// <c>System.Runtime.Versioning.TargetFrameworkAttribute</c>.
/// </summary>
internal static class RhpFrameworkInspector
{
    // Keyed by path + last write time, so an unchanged file is read only once.
    private static readonly ConcurrentDictionary<(string Path, DateTime Modified), RhpFramework> Cache = new();

    public static RhpFramework Inspect(string path)
    {
        try
        {
            if (!File.Exists(path))
                return RhpFramework.Unknown;
            // Upper-casing lets differently cased spellings of one path share an entry. A new
            // write time creates a new key and leaves the old entry in the cache.
            var key = (path.ToUpperInvariant(), File.GetLastWriteTimeUtc(path));
            // Under concurrent calls for the same key, GetOrAdd can run Read more than once, but
            // only one result is stored.
            return Cache.GetOrAdd(key, _ => Read(path));
        }
        catch (Exception)
        {
            return RhpFramework.Unknown;
        }
    }

    private static RhpFramework Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var pe = new PEReader(stream);
            // A PE file without CLI metadata is a native image.
            if (!pe.HasMetadata)
                return RhpFramework.Native;

            var md = pe.GetMetadataReader();
            var framework = FromTargetFrameworkAttribute(md);
            // The attribute wins. The referenced core library is consulted only when the attribute
            // gives Unknown.
            return framework != RhpFramework.Unknown ? framework : FromCoreLibrary(md);
        }
        catch (BadImageFormatException)
        {
            return RhpFramework.Unknown; // not a PE at all (truncated download, text file)
        }
        catch (IOException)
        {
            throw; // held open or removed mid-read: Inspect answers Unknown without caching it
        }
    }

    private static RhpFramework FromTargetFrameworkAttribute(MetadataReader md)
    {
        foreach (var handle in md.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = md.GetCustomAttribute(handle);
            // Only the simple name is compared; the namespace is not checked.
            if (AttributeTypeName(md, attribute) != "TargetFrameworkAttribute")
                continue;

            var reader = md.GetBlobReader(attribute.Value);
            if (reader.Length < 2 || reader.ReadUInt16() != 1) // 1 = Prolog — any other value is not a valid attribute blob
                continue;

            // FrameworkName is the constructor's single string argument, e.g. ".NETFramework,Version=v4.8".
            var moniker = reader.ReadSerializedString();
            // ReadSerializedString returns null for a serialized null string; such an attribute is
            // skipped.
            if (moniker == null)
                continue;

            // An unrecognised moniker does not end the search. Later attributes are still
            // examined, and the result is Unknown if none matches.
            if (moniker.StartsWith(".NETFramework", StringComparison.OrdinalIgnoreCase))
                return RhpFramework.NetFramework;
            if (moniker.StartsWith(".NETCoreApp", StringComparison.OrdinalIgnoreCase))
                return RhpFramework.NetCore;
            if (moniker.StartsWith(".NETStandard", StringComparison.OrdinalIgnoreCase))
                return RhpFramework.NetStandard;
        }
        return RhpFramework.Unknown;
    }

    /// <summary>
    /// Fallback when the attribute is missing: infers the framework from the core library the assembly references.
    /// </summary>
    private static RhpFramework FromCoreLibrary(MetadataReader md)
    {
        var referencesNetStandard = false;
        var referencesMscorlib = false;
        var referencesSystemRuntime = false;
        foreach (var handle in md.AssemblyReferences)
        {
            var name = md.GetString(md.GetAssemblyReference(handle).Name);
            referencesMscorlib |= name.Equals("mscorlib", StringComparison.OrdinalIgnoreCase);
            referencesSystemRuntime |= name.Equals("System.Runtime", StringComparison.OrdinalIgnoreCase);
            referencesNetStandard |= name.Equals("netstandard", StringComparison.OrdinalIgnoreCase);
        }
        // Precedence is netstandard, then System.Runtime, then mscorlib. For example, an assembly
        // referencing both mscorlib and System.Runtime is reported as NetCore.
        if (referencesNetStandard)
            return RhpFramework.NetStandard;
        if (referencesSystemRuntime)
            return RhpFramework.NetCore;
        // An assembly that references none of the three core libraries is Unknown, even though it
        // is managed.
        return referencesMscorlib ? RhpFramework.NetFramework : RhpFramework.Unknown;
    }

    /// <summary>
    /// The simple name of the attribute's type — resolved through the TypeReference table for attributes
    /// defined in another assembly, or read off the TypeDef row directly.
    /// </summary>
    private static string AttributeTypeName(MetadataReader md, CustomAttribute attribute)
    {
        // The constructor is a MethodDefinition when the attribute type is defined in this
        // assembly, and a MemberReference when it is imported.
        switch (attribute.Constructor.Kind)
        {
            case HandleKind.MethodDefinition:
                var method = md.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor);
                return md.GetString(md.GetTypeDefinition(method.GetDeclaringType()).Name);
            case HandleKind.MemberReference:
                var member = md.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                // Any other parent, such as a TypeSpecification, yields an empty name, which never
                // matches.
                return member.Parent.Kind == HandleKind.TypeReference
                    ? md.GetString(md.GetTypeReference((TypeReferenceHandle)member.Parent).Name)
                    : string.Empty;
            default:
                return string.Empty;
        }
    }
}
