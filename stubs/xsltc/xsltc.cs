// Stand-in for the Windows SDK's XSLT compiler (xsltc.exe), which can't be had here.
// Takes the parts of its command line that the build uses: /class:<name> /out:<assembly.dll> <stylesheet.xsl>,
// compiles the stylesheet with XslCompiledTransform.CompileToType and saves the assembly.
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml;
using System.Xml.Xsl;

static class Xsltc
{
    static int Main(string[] args)
    {
        string className = null, outFile = null, xslFile = null;
        foreach (string arg in args)
        {
            if (arg.StartsWith("/class:"))
                className = arg.Substring("/class:".Length);
            else if (arg.StartsWith("/out:"))
                outFile = arg.Substring("/out:".Length);
            else
                xslFile = arg;
        }
        if (className == null || outFile == null || xslFile == null)
        {
            Console.Error.WriteLine("usage: xsltc /class:<name> /out:<assembly.dll> <stylesheet.xsl>");
            return 1;
        }
        outFile = Path.GetFullPath(outFile);

        AssemblyName name = new AssemblyName(Path.GetFileNameWithoutExtension(outFile));
        AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(outFile));
        ModuleBuilder module = assembly.DefineDynamicModule(name.Name, Path.GetFileName(outFile));
        TypeBuilder type = module.DefineType(className, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);

        var errors = XslCompiledTransform.CompileToType(XmlReader.Create(xslFile), XsltSettings.Default, new XmlUrlResolver(), false, type, null);
        foreach (var error in errors)
            Console.Error.WriteLine(error);
        if (errors.HasErrors)
            return 1;
        type.CreateType();
        assembly.Save(Path.GetFileName(outFile));
        return 0;
    }
}
