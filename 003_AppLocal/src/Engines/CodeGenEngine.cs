using App.Local.Accessors;
using App.Local.Utilities;
using Contracts.Domain.Logic.CSharp;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace App.Local.Engines;

public class CodeGenEngine
{
    private readonly FileSystemAccessor _fs;

    public CodeGenEngine(FileSystemAccessor fs)
    {
        _fs = fs;
    }

    /// <summary>
    /// Build the content for Enums.ts from our collected domain CSharpFiles.
    /// </summary>
    public string BuildEnumsFile(IEnumerable<CSharpFile> domainFiles)
    {
        StringBuilder sb = new StringBuilder();

        foreach (var file in domainFiles)
        {
            // All enums of all files go into the one TS file.
            foreach (var enumDef in file.Enums)
            {
                // Enums from every file are concatenated in input order. Two enums with the same
                // name in different files would both be written.
                sb.AppendLine(ConvertEnumToTs(enumDef));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Build the content for AppDtos.ts containing interfaces for each C# class in DTO folder.
    /// </summary>
    public string BuildDtosFile(IEnumerable<CSharpFile> dtoFiles, HashSet<string> knownEnumNames)
    {
        StringBuilder sb = new StringBuilder();

        // With no known enums the import line is left out entirely, so the file has no dangling
        // import.
        if (knownEnumNames.Any())
        {
            // Blank names are dropped and the rest sorted ordinally, so the import line is stable
            // between runs.
            IEnumerable<string> distinctNames = knownEnumNames
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .OrderBy(n => n, StringComparer.Ordinal);

            List<string> namesList = distinctNames.ToList();
            sb.AppendLine(
                $"import {{ {string.Join(", ", namesList)} }} from \"./Enums\";");
            sb.AppendLine();
        }

        foreach (var file in dtoFiles)
        {
            foreach (var cls in file.Classes)
            {
                // Every public C# class becomes a TS interface.
                if (cls.Accessibility == AccessibilityEnum.Public)
                {
                    // The full enum set is passed in, so any property whose type is a known enum
                    // keeps the enum name instead of the mapped type.
                    sb.AppendLine(ConvertClassToTsInterface(cls, knownEnumNames));
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// For each Manager class, produce a TS file with an api client that calls the C# methods through ApiClient.
    /// One TS file is created per manager class.
    /// </summary>
    public List<(string fileName, string fileContent)> BuildManagers(IEnumerable<CSharpFile> serviceFiles, string serviceName)
    {
        // Gather each manager class from each file:
        List<(string, string)> result = new List<(string, string)>();

        foreach (var file in serviceFiles)
        {
            foreach (var cls in file.Classes)
            {
                // If name ends with "Manager" and the class is public, concrete and implements IManagerService
                if (cls.Name.EndsWith("Manager", StringComparison.OrdinalIgnoreCase)
                    && cls.Accessibility == AccessibilityEnum.Public && !cls.IsAbstract && cls.ImplementsIManagerService)
                {
                    var tsContent = ConvertManagerToTs(serviceName, cls);
                    // The output file is named after the C# class, e.g. UserManager becomes
                    // UserManager.ts.
                    result.Add((cls.Name + ".ts", tsContent));
                }
            }
        }

        return result;
    }

    public string BuildManagerForClass(CSharpClass cls, string serviceName)
    {
        return ConvertManagerToTs(serviceName, cls);
    }

    //
    // ---------- Helper Methods for Conversion ------------
    //

    private string ConvertEnumToTs(CSharpEnum e)
    {
        StringBuilder sb = new StringBuilder();

        // e.g. export enum MyEnum { A = "A", B = "B", }
        sb.AppendLine($"export enum {e.Name} {{");
        foreach (var member in e.Members)
        {
            // enum T { A = "A" }
            sb.AppendLine($"  {member} = \"{member}\",");
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    private string ConvertClassToTsInterface(CSharpClass cls, HashSet<string> enumNames)
    {
        var sb = new StringBuilder();

        // e.g. export interface MyDto { ... }
        sb.AppendLine($"export interface {cls.Name} {{");
        foreach (var prop in cls.Properties)
        {
            string tsType = TypeScriptTypeMapper.MapCSharpTypeToTsType(prop.Type);

            // An exact, case-sensitive match against enum names overrides the general type
            // mapping.
            if (enumNames.Contains(prop.Type))
            {
                tsType = prop.Type;  // import the enum from Enums.ts
            }

            sb.AppendLine($"  {prop.Name}: {tsType};");
        }
        sb.AppendLine("}");

        return sb.ToString();
    }

    private string ConvertManagerToTs(string serviceName, CSharpClass cls)
    {
        StringBuilder sb = new StringBuilder();

        // 1) Gather base types for all request/return types
        var allBaseTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // We'll store the method info for generating code
        var methodDefs = new List<(
            string methodName,
            string reqTsType,
            string returnTsType,
            bool isStreaming
        )>();

        foreach (var method in cls.Methods)
        {
            // Only public methods are exposed to the front end.
            if (method.Accessibility != AccessibilityEnum.Public)
                continue;

            // Only the first parameter becomes the request. With no parameters the request type is
            // "any", and further parameters are not represented.
            string requestBaseType = "any";
            if (method.Parameters?.Count > 0)
                requestBaseType = method.Parameters[0].Type;

            bool isStreaming;
            string returnBaseType = StripTaskOrStreamingWrapper(
                method.ReturnType,
                out isStreaming);

            // Imports are collected from both request and return types. The set ignores case, so
            // names differing only in case are imported once.
            allBaseTypes.UnionWith(TypeScriptTypeMapper.ExtractBaseTypesForImport(requestBaseType));
            allBaseTypes.UnionWith(TypeScriptTypeMapper.ExtractBaseTypesForImport(returnBaseType));

            string reqTsType = TypeScriptTypeMapper.MapCSharpTypeToTsType(requestBaseType);
            string returnTsType = TypeScriptTypeMapper.MapCSharpTypeToTsType(returnBaseType);

            methodDefs.Add((
                methodName: method.Name,
                reqTsType: reqTsType,
                returnTsType: returnTsType,
                isStreaming: isStreaming));
        }

        // 2) Build the import statement(s)
        StringBuilder importSb = new StringBuilder();
        // "void" and "any" are TypeScript built-ins, not DTOs, so they must not appear in the
        // AppDtos import.
        var distinctBaseTypes = allBaseTypes
            .Where(t =>
                !string.IsNullOrWhiteSpace(t) &&
                !t.Equals("void", StringComparison.OrdinalIgnoreCase) && // no import for void
                !t.Equals("any", StringComparison.OrdinalIgnoreCase)     // no import "any" from file
            ).ToList();

        if (distinctBaseTypes.Any())
        {
            // Single line import of all DTOs
            importSb.AppendLine(
                $"import {{ {string.Join(", ", distinctBaseTypes)} }} from \"./AppDtos\";");
        }

        // Also import ApiClient
        importSb.AppendLine(
            "import ApiClient, { ApiClientRequestOptions } from \"./ApiClient\";");
        importSb.AppendLine();

        // 3) Generate the custom methods for each C# method
        var methodFuncsSb = new StringBuilder();
        var methodNames = new List<string>();

        foreach (var (methodName, reqTsType, returnTsType, isStreaming) in methodDefs)
        {
            methodNames.Add(methodName);

            if (!isStreaming)
            {
                // Non-Streaming Method
                methodFuncsSb.AppendLine(
                    $"const {methodName} = (request: {reqTsType}, options?: ApiClientRequestOptions): Promise<{returnTsType}> =>");
                methodFuncsSb.AppendLine(
                    $"  ApiClient.invokeMethod<{returnTsType}>(\"{serviceName}\", \"{cls.Name}\", \"{methodName}\", request, options);");
            }
            else
            {
                // Streaming Method
                methodFuncsSb.AppendLine(
                    $"const {methodName} = (request: {reqTsType}, onData: (chunk: {returnTsType}) => void, options?: ApiClientRequestOptions) =>");
                methodFuncsSb.AppendLine(
                    $"  ApiClient.streamMethod(\"{serviceName}\", \"{cls.Name}\", \"{methodName}\", request, onData, options);");
            }

            methodFuncsSb.AppendLine();
        }

        // 4) Build a default export that references these methods
        StringBuilder exportSb = new StringBuilder();
        exportSb.AppendLine("export default {");
        // With no public methods this still writes an empty object export, so the module stays
        // importable.
        exportSb.AppendLine($"  {string.Join(",\n  ", methodNames)}");
        exportSb.AppendLine("};");

        // 5) Combine them
        StringBuilder finalSb = new StringBuilder();
        // Imports must come first in the module, then the functions, then the default export that
        // refers to them.
        finalSb.Append(importSb);
        finalSb.Append(methodFuncsSb);
        finalSb.Append(exportSb);

        return finalSb.ToString();
    }

    /// <summary>
    /// If the return type is e.g. 'Task&lt;StatusMessageDto&gt;', we want just 'StatusMessageDto'.&lt;br/&gt;
    /// If it's 'Task', we produce 'void'. If it's 'IAsyncEnumerable&lt;X&gt;', we do 'X'.
    /// This function also checks for streaming for special handling.
    /// </summary>
    private string StripTaskOrStreamingWrapper(string typeName, out bool isStreaming)
    {
        isStreaming = false;
        if (string.IsNullOrWhiteSpace(typeName))
            return "void";

        // e.g. "Task<Foo>" => "Foo";
        // "IAsyncEnumerable<Something>" => "Something" plus streaming to 'true'
        // "Task" => "void"

        int lt = typeName.IndexOf('<');
        // Pairing the first '<' with the last '>' strips only the outer wrapper, e.g.
        // Task<List<Foo>> gives List<Foo>.
        int gt = typeName.LastIndexOf('>');

        // The prefix checks are case-sensitive, while the bare "Task" check below ignores case.
        if (typeName.StartsWith("IAsyncEnumerable") && lt != -1 && gt != -1)
        {
            isStreaming = true;
            return typeName.Substring(lt + 1, gt - lt - 1).Trim();
        }

        if (typeName.StartsWith("Task") && lt != -1 && gt != -1)
        {
            return typeName.Substring(lt + 1, gt - lt - 1).Trim();
        }
        else if (typeName.Trim().Equals("Task", StringComparison.OrdinalIgnoreCase))
        {
            // A bare Task has no result, so it maps to void, which is then kept out of the
            // imports.
            return "void";
        }

        // e.g. "StatusMessageDto"
        return typeName;
    }
}
