// Stand-in for Netcode for GameObjects' IL post-processor: puts
// `if (NetworkBehaviour.__Intercept(this, "Name", new object[] { args })) return;` at the top of every [Rpc] method
// of the compiled game assembly, so the stand-in can send the call to the peers its SendTo names.
// Usage: RpcWeaver <assembly> <reference folder>... ; already woven methods are left alone, and the file is only
// rewritten when something changed.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program
{
    static int Main(string[] args)
    {
        var resolver = new DefaultAssemblyResolver();
        foreach (var dir in args.Skip(1)) resolver.AddSearchDirectory(dir);
        bool symbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
        using var asm = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { AssemblyResolver = resolver, InMemory = true, ReadSymbols = symbols });
        var module = asm.MainModule;
        MethodReference intercept = null;
        int woven = 0;
        foreach (var type in module.GetTypes())
            foreach (var m in type.Methods)
            {
                var rpc = m.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Netcode.RpcAttribute");
                if (rpc == null || !m.HasBody || m.Body.Instructions.Any(i => i.Operand is MethodReference r && r.Name == "__Intercept")) continue;
                intercept ??= module.ImportReference(rpc.AttributeType.Resolve().Module.GetType("Unity.Netcode.NetworkBehaviour").Methods.First(x => x.Name == "__Intercept"));
                var il = m.Body.GetILProcessor();
                var first = m.Body.Instructions[0];
                void Before(Instruction i) => il.InsertBefore(first, i);
                Before(il.Create(OpCodes.Ldarg_0));
                Before(il.Create(OpCodes.Ldstr, m.Name));
                Before(il.Create(OpCodes.Ldc_I4, m.Parameters.Count));
                Before(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
                foreach (var p in m.Parameters)
                {
                    Before(il.Create(OpCodes.Dup));
                    Before(il.Create(OpCodes.Ldc_I4, p.Index));
                    Before(il.Create(OpCodes.Ldarg, p));
                    if (p.ParameterType.IsValueType) Before(il.Create(OpCodes.Box, p.ParameterType));
                    Before(il.Create(OpCodes.Stelem_Ref));
                }
                Before(il.Create(OpCodes.Call, intercept));
                Before(il.Create(OpCodes.Brfalse, first));
                Before(il.Create(OpCodes.Ret));
                woven++;
            }
        if (woven > 0) asm.Write(args[0], new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"RpcWeaver: {woven} [Rpc] method(s) woven in {Path.GetFileName(args[0])}");
        return 0;
    }
}
