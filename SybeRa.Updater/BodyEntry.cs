/*
 * Describes each entry point the plugin body must expose by name, return type and parameter types,
 * then finds it by reflection and binds it to a delegate. BodyEntry lists the five expected
 * entries; Command is shorthand for a parameterless void method, and Shape renders the signature
 * as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SybeRa.Updater;

/// <summary>
/// 本体を差し込む入口の形を、ここにしか書かない約束にするための票です。
/// </summary>
public sealed record EntryMethod(string Name, Type ReturnType, IReadOnlyList<Type> Parameters)
{
    public static EntryMethod Command(string name)
        => new(name, typeof(void), Type.EmptyTypes);

    /// <summary>
    /// 名前と戻り値と引数の型が合う公開 static を引きます。見つからなければ例外にします。
    /// </summary>
    public MethodInfo Find(Type type)
    {
        // DeclaredOnly ignores inherited statics; overloads are filtered by return type, calling
        // convention and exact parameter types, and the first full match wins. Generic definitions
        // are skipped because an open generic cannot be bound to a delegate.
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
        {
            if (method.Name != Name) continue;
            if (method.IsGenericMethodDefinition) continue;
            if (method.ReturnType != ReturnType) continue;
            if (method.CallingConvention != CallingConventions.Standard) continue;
            if (method.GetParameters().Select(p => p.ParameterType).SequenceEqual(Parameters)) return method;
        }
        throw new MissingMethodException(type.FullName, Name);
    }

    /// <summary>見つかった入口からデリゲートを作ります。</summary>
    public TDelegate Bind<TDelegate>(Type type) where TDelegate : Delegate
        => (TDelegate)Find(type).CreateDelegate(typeof(TDelegate));

    /// <summary>入口の形を文字列にしたものです。</summary>
    internal string Shape => SignatureNames.Of(ReturnType) + "(" + string.Join(",", Parameters.Select(SignatureNames.Of)) + ")";
}

/// <summary>現在のバンドルが渡す入口だけ。</summary>
public static class BodyEntry
{
    /// <summary>
    /// Attach is the only entry with a parameter, a Func&lt;string&gt;.
    /// </summary>
    public static EntryMethod Attach { get; } = new("Attach", typeof(void), new[] { typeof(Func<string>) });
    public static EntryMethod Aerial { get; } = EntryMethod.Command("Aerial");
    public static EntryMethod AerialCommandLine { get; } = EntryMethod.Command("AerialCommandLine");
    public static EntryMethod Login { get; } = EntryMethod.Command("Login");
    public static EntryMethod Dump { get; } = EntryMethod.Command("Dump");

    public static IReadOnlyList<EntryMethod> All { get; } = new[] { Attach, Aerial, AerialCommandLine, Login, Dump };
}
