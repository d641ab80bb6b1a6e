using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;
using HoverGame;

namespace GodotPlugins.Game;

internal static class Main
{
    // The runtime calls this to load the game assembly (it knows to only
    // look for `godotsharp_game_main_init` in the *game* DLL).
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(
        IntPtr godotDllHandle,
        IntPtr outManagedCallbacks,
        IntPtr unmanagedCallbacks,
        int unmanagedCallbacksSize)
    {
        try
        {
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
            var coreApiAssembly = typeof(GodotObject).Assembly;

            NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

            ManagedCallbacks.Create(outManagedCallbacks);

            // Let Godot environment know our scripts
            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

            return godot_bool.True;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return false.ToGodotBool();
        }
    }
}
