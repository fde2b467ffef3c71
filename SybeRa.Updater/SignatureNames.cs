using System;
using System.Linq;

namespace SybeRa.Updater;

/// <summary>
/// 型を、読み込まずにメタデータから組み立てた名前と同じ書き方の文字列にします。
/// 入口の形を、本体を読み込む前に比べるためのものです。
/// </summary>
/// <remarks>
/// 書き方: 名前空間つきの名前(System.Func`1)、入れ子は +、型引数は &lt;…&gt;、配列は []、参照は &amp;、
/// ポインタは *、型の型引数は !番号、メソッドの型引数は !!番号。
/// </remarks>
public static class SignatureNames
{
    public static string Of(Type type)
    {
        // Wrappers are checked before generic and nested types, so an element type is named first
        // and its suffix appended. For example, a by-ref to a rank-2 array of int gives
        // "System.Int32[,]&".
        if (type.IsByRef) return Of(type.GetElementType()!) + "&";
        if (type.IsPointer) return Of(type.GetElementType()!) + "*";
        if (type.IsSZArray) return Of(type.GetElementType()!) + "[]";
        if (type.IsArray) return Of(type.GetElementType()!) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
        // The position counts from zero, so the second type parameter of a method is "!!1".
        if (type.IsGenericParameter)
            return (type.DeclaringMethod is null ? "!" : "!!") + type.GenericParameterPosition;
        // This is checked before nesting, so the definition names its own outer types and only the
        // arguments are added, as in "System.Func`1<System.Int32>".
        if (type.IsConstructedGenericType)
            return Of(type.GetGenericTypeDefinition()) + "<" + string.Join(",", type.GetGenericArguments().Select(Of)) + ">";
        if (type.IsNested) return Of(type.DeclaringType!) + "+" + type.Name;
        return Qualified(type.Namespace, type.Name);
    }

    /// <summary>名前空間と名前をつないだものです。メタデータの側も同じものを使います。</summary>
    internal static string Qualified(string? ns, string name) => string.IsNullOrEmpty(ns) ? name : ns + "." + name;
}
