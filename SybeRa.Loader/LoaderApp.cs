/*
 * AutoCAD extension entry point that starts BodyHost on load and logs, rather than rethrows, any
 * failure.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace SybeRa.Loader;

public sealed class LoaderApp : IExtensionApplication
{
    public void Initialize()
    {
        // この役の始めで止まっても、AutoCAD ごと落とさない。
        try { BodyHost.Start(); }
        catch (System.Exception e) { BodyHost.Log.Write("読み込み役の始めで止まりました(" + e.GetType().Name + ")。"); }
    }

    public void Terminate() { }
}
