using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace SybeRa.Updater;

/// <summary>
/// 版のフォルダを、本体を読み込まずに(メタデータだけで)調べます。
/// 本体のファイルがあるか、この .NET で動く版か、入口の型に <see cref="BodyEntry.All"/> の入口がその形でそろっているか。
/// </summary>
public static class BodyInspector
{
    /// <summary>使えるときは null。使えないときはその理由です。</summary>
    public static ActivationOutcome? Inspect(string folder, string version, int runtimeMajor, BodyLayout layout)
    {
        var path = Path.Combine(folder, layout.MainFile);
        // Catch order matters. The missing-file exceptions derive from IOException, and transient
        // sharing errors may too, so both are tested before the broad catch that calls the file
        // corrupt.
        try
        {
            // Read and Delete sharing lets other processes read, rename or remove the file while
            // only its metadata is read here; the body is never loaded.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata)
                return ActivationOutcome.Broken($"版 {version} の {layout.MainFile} は .NET のアセンブリではありません。");
            var reader = pe.GetMetadataReader();

            // Only a target newer than the running runtime is refused, and a body with no
            // TargetFramework attribute passes. For example, target 10 on runtime 8 is Broken,
            // while target 8 on runtime 10 is accepted.
            if (TargetMajor(reader) is { } target && target > runtimeMajor)
                return ActivationOutcome.Broken($"版 {version} は .NET {target} 用で、この AutoCAD の .NET {runtimeMajor} では動きません。");

            var entry = FindType(reader, layout.EntryType);
            if (entry is null)
                return ActivationOutcome.Broken($"版 {version} に入口の型 {layout.EntryType} がありません。");

            var shapes = PublicStaticShapes(reader, entry.Value);
            foreach (var method in BodyEntry.All)
            {
                // Each entry needs both the same name and the same shape; extra public methods on
                // the entry type are ignored.
                if (!shapes.Contains((method.Name, method.Shape)))
                    return ActivationOutcome.Broken($"版 {version} の入口 {method.Name} の形が合いません。");
            }
            return null;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return ActivationOutcome.Broken($"版 {version} に {layout.MainFile} がありません。");
        }
        catch (Exception e) when (TransientFileError.Is(e))
        {
            return ActivationOutcome.Unavailable($"版 {version} の {layout.MainFile} をいまは読めません({e.GetType().Name})。");
        }
        catch (Exception e) when (e is BadImageFormatException or InvalidOperationException or IOException)
        {
            return ActivationOutcome.Broken($"版 {version} の {layout.MainFile} が壊れています({e.GetType().Name})。");
        }
    }

    /// <summary>[TargetFramework(".NETCoreApp,Version=v10.0")] の 10。書かれていなければ null。</summary>
    private static int? TargetMajor(MetadataReader reader)
    {
        foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = reader.GetCustomAttribute(handle);
            // Only attributes whose constructor is referenced from another assembly are looked at;
            // one defined inside the body is skipped.
            if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
            var parent = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
            if (parent.Kind != HandleKind.TypeReference) continue;
            var type = reader.GetTypeReference((TypeReferenceHandle)parent);
            if (!reader.StringComparer.Equals(type.Name, "TargetFrameworkAttribute")
                || !reader.StringComparer.Equals(type.Namespace, "System.Runtime.Versioning")) continue;

            var blob = reader.GetBlobReader(attribute.Value);
            // A custom attribute blob starts with the prolog value 1 (ECMA-335); anything else is
            // not read, rather than misread.
            if (blob.ReadUInt16() != 1) return null;
            // A null string becomes empty, which has no "Version=v" and so yields null.
            var framework = blob.ReadSerializedString() ?? "";
            var at = framework.IndexOf("Version=v", StringComparison.Ordinal);
            if (at < 0) return null;
            // ".NETCoreApp,Version=v8.0" gives the digits "8"; reading stops at the first
            // non-digit.
            var digits = new string(framework.Skip(at + "Version=v".Length).TakeWhile(char.IsAsciiDigit).ToArray());
            // A digit run too long for int fails TryParse and counts as unknown (null).
            return int.TryParse(digits, out var major) ? major : null;
        }
        return null;
    }

    private static TypeDefinitionHandle? FindType(MetadataReader reader, string fullName)
    {
        foreach (var handle in reader.TypeDefinitions)
        {
            var type = reader.GetTypeDefinition(handle);
            // Nested types carry NestedPublic, not Public, so only top-level public types can
            // match.
            if ((type.Attributes & TypeAttributes.VisibilityMask) != TypeAttributes.Public) continue;
            if (SignatureNames.Qualified(reader.GetString(type.Namespace), reader.GetString(type.Name)) == fullName)
                return handle;
        }
        return null;
    }

    /// <summary>公開 static で型引数のないメソッドの (名前, 形)。形は <see cref="EntryMethod"/> と同じ書き方です。</summary>
    private static HashSet<(string, string)> PublicStaticShapes(MetadataReader reader, TypeDefinitionHandle type)
    {
        var shapes = new HashSet<(string, string)>();
        foreach (var handle in reader.GetTypeDefinition(type).GetMethods())
        {
            var method = reader.GetMethodDefinition(handle);
            if ((method.Attributes & MethodAttributes.MemberAccessMask) != MethodAttributes.Public
                || (method.Attributes & MethodAttributes.Static) == 0) continue;
            // The generic context is null; ShapeProvider never uses it.
            var signature = method.DecodeSignature(ShapeProvider.Instance, null);
            // Generic methods and non-default calling conventions such as varargs are never entry
            // candidates.
            if (signature.GenericParameterCount != 0 || signature.Header.CallingConvention != SignatureCallingConvention.Default) continue;
            // Example shape: "System.Void(System.String,System.Int32)".
            shapes.Add((reader.GetString(method.Name), signature.ReturnType + "(" + string.Join(",", signature.ParameterTypes) + ")"));
        }
        return shapes;
    }

    /// <summary>メタデータの型を <see cref="SignatureNames.Of"/> と同じ書き方にします。</summary>
    private sealed class ShapeProvider : ISignatureTypeProvider<string, object?>
    {
        public static readonly ShapeProvider Instance = new();

        /// <summary>
        /// PrimitiveTypeCode names match the System type names, e.g. Int32 becomes "System.Int32".
        /// </summary>
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) => "System." + typeCode;

        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
        {
            var type = reader.GetTypeDefinition(handle);
            var declaring = type.GetDeclaringType();
            // Nested types are joined with "+", e.g. "Ns.Outer+Inner", with the outermost type
            // qualified.
            return declaring.IsNil
                ? SignatureNames.Qualified(reader.GetString(type.Namespace), reader.GetString(type.Name))
                : GetTypeFromDefinition(reader, declaring, rawTypeKind) + "+" + reader.GetString(type.Name);
        }

        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            var type = reader.GetTypeReference(handle);
            // A nested type reference's resolution scope is its enclosing type reference, so the
            // "+" chain mirrors the definition side.
            return type.ResolutionScope.Kind == HandleKind.TypeReference
                ? GetTypeFromReference(reader, (TypeReferenceHandle)type.ResolutionScope, rawTypeKind) + "+" + reader.GetString(type.Name)
                : SignatureNames.Qualified(reader.GetString(type.Namespace), reader.GetString(type.Name));
        }

        public string GetTypeFromSpecification(MetadataReader reader, object? genericContext, TypeSpecificationHandle handle, byte rawTypeKind)
            => reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);

        public string GetSZArrayType(string elementType) => elementType + "[]";
        /// <summary>
        /// Rank 2 gives "[,]".
        /// </summary>
        public string GetArrayType(string elementType, ArrayShape shape) => elementType + "[" + new string(',', shape.Rank - 1) + "]";
        public string GetByReferenceType(string elementType) => elementType + "&";
        public string GetPointerType(string elementType) => elementType + "*";
        public string GetPinnedType(string elementType) => elementType;
        /// <summary>
        /// Custom modifiers are dropped, so shapes compare the underlying types only.
        /// </summary>
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => unmodifiedType;
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments)
            => genericType + "<" + string.Join(",", typeArguments) + ">";
        /// <summary>
        /// Generic parameters are written by position, not by name.
        /// </summary>
        public string GetGenericTypeParameter(object? genericContext, int index) => "!" + index;
        public string GetGenericMethodParameter(object? genericContext, int index) => "!!" + index;
        public string GetFunctionPointerType(MethodSignature<string> signature) => "method*";
    }
}
