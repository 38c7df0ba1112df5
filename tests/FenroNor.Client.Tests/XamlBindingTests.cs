/*
 * Checks XAML bindings without loading WPF. ReadProperties first collects each type's base type
 * and public properties from WKSR's compiled metadata. Every .xaml file in the source folder is
 * then walked element by element while tracking which type is the current data context. Find
 * resolves each dotted binding path through those properties. A missing property, a binding with
 * no context, or a write-back binding to a property without a public setter is collected as a
 * problem. The test fails unless more than 200 bindings were checked, and it reports all problems
 * at once.
 */
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FenroNor.Client;
using Xunit;

namespace FenroNor.Client.Tests;

/// <summary>
/// Every {Binding X} in WKSR's XAML must name a public property of the type bound there, and a binding
/// that writes back by default (a text box, a check box, a slider, a list's selection) a property with
/// a public setter. The members are read from WKSR.dll's metadata, so no WPF type has to load.
/// </summary>
public class XamlBindingTests
{
    /// <summary>What each window is bound to: App and the main window hand it the view model.</summary>
    private static readonly Dictionary<string, string> WindowContexts = new()
    {
        ["MainWindow"] = "MainViewModel",
        ["LeaderboardWindow"] = "MainViewModel",
        ["ReplaysWindow"] = "MainViewModel",
        ["ModsWindow"] = "MainViewModel",
        ["NoticeWindow"] = "MainViewModel",
        ["OptionsWindow"] = "MainViewModel",
        ["VoiceWindow"] = "MainViewModel",
    };

    /// <summary>Lists whose items are set in code rather than bound.</summary>
    private static readonly Dictionary<string, string> ListsFilledInCode = new() { ["FileList"] = "AttachmentItem" };

    /// <summary>
    /// Captures the path right after {Binding, with or without Path=. For example, "{Binding
    /// Settings.Name, Mode=TwoWay}" captures Settings.Name; a bare {Binding} captures nothing and
    /// is skipped.
    /// </summary>
    private static readonly Regex Binding = new(@"^\{Binding\s*(?:Path=)?([\w.]*)");

    /// <summary>
    /// Type is the property's simple type name as TypeNames renders it; Settable is true when the
    /// setter is public.
    /// </summary>
    private sealed record Property(string Type, bool Settable);

    [Fact]
    public void EveryBindingNamesAPublicPropertyOfTheBoundType()
    {
        var types = ReadProperties(typeof(ClientSettings).Assembly.Location);
        var problems = new List<string>();
        int checkedBindings = 0;
        foreach (string file in Directory.GetFiles(SourceFolder(), "*.xaml"))
        {
            string window = Path.GetFileNameWithoutExtension(file);
            // A window missing from WindowContexts starts with a null context, and Find reports
            // any binding resolved against a null context.
            Walk(XDocument.Load(file).Root!, WindowContexts.GetValueOrDefault(window), null);

            // A local function, so it can use window, types and problems. Because context and
            // items are passed by value, a change made here reaches only this element's remaining
            // bindings and its descendants.
            void Walk(XElement element, string? context, string? items)
            {
                var bindings = element.Attributes()
                    .Select(a => (Name: a.Name.LocalName, a.Value, Match: Binding.Match(a.Value)))
                    .Where(a => a.Match.Success && a.Match.Groups[1].Value.Length > 0)
                    .ToList();
                // A DataContext binding also applies to the element's own other bindings.
                foreach (var b in bindings.Where(b => b.Name == "DataContext"))
                    context = Resolve(context, b.Match.Groups[1].Value, $"{window}: DataContext");
                foreach (var b in bindings.Where(b => b.Name != "DataContext"))
                {
                    checkedBindings++;
                    string where = $"{window}: {element.Name.LocalName}.{b.Name}=\"{b.Value}\"";
                    var property = Find(context, b.Match.Groups[1].Value, where);
                    // Mode=OneWay is matched as text anywhere in the value. A property that was
                    // not found already produced a problem inside Find, so only a found read-only
                    // property is flagged here.
                    if (property is { Settable: false } && WritesBack(element.Name.LocalName, b.Name) && !b.Value.Contains("Mode=OneWay"))
                        problems.Add($"{where}: the property has no public setter");
                    // Keeps the item type of the bound collection. TypeNames reduces a generic
                    // such as a list of X to X, so ItemTemplate children are checked against X.
                    if (b.Name == "ItemsSource") items = property?.Type;
                }
                // An x:Name in the XAML namespace supplies a code-filled list's item type, but
                // only when no ItemsSource binding has already set one.
                if (element.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")) is { } name)
                    items ??= ListsFilledInCode.GetValueOrDefault(name.Value);
                // Only a property-element child ending in .ItemTemplate switches the context to
                // the item type; every other child inherits the current context.
                foreach (var child in element.Elements())
                    Walk(child, child.Name.LocalName.EndsWith(".ItemTemplate") ? items : context, items);
            }
        }
        // Guards against passing by checking nothing, for example if the folder or the regex found
        // no bindings.
        Assert.True(checkedBindings > 200, $"only {checkedBindings} bindings were found");
        Assert.Empty(problems);

        string? Resolve(string? context, string path, string where) => Find(context, path, where)?.Type;

        // Walks a dotted path one segment at a time, looking up each segment on the type reached
        // by the previous one. For Settings.Name, it looks up Settings on the context and then
        // Name on that property's type. The first failure records a problem and returns null.
        Property? Find(string? context, string path, string where)
        {
            Property? property = null;
            foreach (string part in path.Split('.'))
            {
                if (context is null) { problems.Add($"{where}: nothing is bound there"); return null; }
                property = Lookup(context, part);
                if (property is null) { problems.Add($"{where}: {context} has no public property {part}"); return null; }
                context = property.Type;
            }
            return property;
        }

        Property? Lookup(string type, string name)
        {
            // Follows Base names up the chain while the base is a type defined in the scanned
            // assembly. A base from another assembly is not in types, so the search ends there.
            for (string? t = type; t is not null && types.TryGetValue(t, out var entry); t = entry.Base)
                if (entry.Properties.TryGetValue(name, out var property)) return property;
            return null;
        }
    }

    /// <summary>
    /// The element and attribute pairs treated as writing back by default; IsChecked and
    /// SelectedItem count on any element.
    /// </summary>
    private static bool WritesBack(string element, string attribute) =>
        (element == "TextBox" && attribute == "Text") || attribute is "IsChecked" or "SelectedItem" || (element == "Slider" && attribute == "Value");

    private static string SourceFolder()
    {
        // Climbs from the test's output folder to the first ancestor holding
        // 003_FenroNorClient/src, so any build output depth works.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string src = Path.Combine(dir.FullName, "003_FenroNorClient", "src");
            if (Directory.Exists(src)) return src;
        }
        throw new DirectoryNotFoundException("003_FenroNorClient/src");
    }

    /// <summary>Each type's base type and public properties, by simple name. A generic type reads as
    /// its last type argument, which for a bound collection is the type of its items.</summary>
    private static Dictionary<string, (string? Base, Dictionary<string, Property> Properties)> ReadProperties(string assembly)
    {
        using var pe = new PEReader(File.OpenRead(assembly));
        var md = pe.GetMetadataReader();
        var names = new TypeNames(md);
        var types = new Dictionary<string, (string?, Dictionary<string, Property>)>();
        foreach (var handle in md.TypeDefinitions)
        {
            var type = md.GetTypeDefinition(handle);
            var properties = new Dictionary<string, Property>();
            foreach (var p in type.GetProperties())
            {
                var property = md.GetPropertyDefinition(p);
                var accessors = property.GetAccessors();
                // A property with no public getter is left out entirely, so binding to it is
                // reported as a missing property.
                if (!IsPublic(md, accessors.Getter)) continue;
                properties[md.GetString(property.Name)] =
                    new Property(property.DecodeSignature(names, null).ReturnType, IsPublic(md, accessors.Setter));
            }
            // BaseType is nil for interfaces and System.Object.
            string? baseType = type.BaseType.IsNil ? null : names.Name(type.BaseType);
            // Keyed by simple name only, so a later type with the same name in another namespace
            // replaces an earlier one.
            types[md.GetString(type.Name)] = (baseType, properties);
        }
        return types;
    }

    /// <summary>
    /// MemberAccessMask isolates the accessibility bits, so protected or internal accessors do not
    /// count; a nil handle means the accessor does not exist.
    /// </summary>
    private static bool IsPublic(MetadataReader md, MethodDefinitionHandle method) =>
        !method.IsNil && (md.GetMethodDefinition(method).Attributes & System.Reflection.MethodAttributes.MemberAccessMask) == System.Reflection.MethodAttributes.Public;

    /// <summary>
    /// A signature decoder that renders any type as a bare name. Arrays, by-ref, pointers and
    /// modifiers reduce to their element type, so an array property binds to its item type just as
    /// a generic collection does.
    /// </summary>
    private sealed class TypeNames(MetadataReader md) : ISignatureTypeProvider<string, object?>
    {
        /// <summary>
        /// A type specification, such as a generic instantiation used as a base type, is decoded
        /// back through this same provider.
        /// </summary>
        public string Name(EntityHandle handle) => handle.Kind switch
        {
            HandleKind.TypeDefinition => md.GetString(md.GetTypeDefinition((TypeDefinitionHandle)handle).Name),
            HandleKind.TypeReference => md.GetString(md.GetTypeReference((TypeReferenceHandle)handle).Name),
            _ => md.GetTypeSpecification((TypeSpecificationHandle)handle).DecodeSignature(this, null),
        };

        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => Name(handle);
        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => Name(handle);
        public string GetTypeFromSpecification(MetadataReader reader, object? context, TypeSpecificationHandle handle, byte rawTypeKind) => Name(handle);
        /// <summary>
        /// Keeps only the last type argument: a list of Racer becomes Racer, and a dictionary from
        /// string to Racer also becomes Racer.
        /// </summary>
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => typeArguments[^1];
        /// <summary>
        /// Primitives become enum names such as Int32, which Lookup finds only if the assembly
        /// defines a type of that name.
        /// </summary>
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode.ToString();
        public string GetSZArrayType(string elementType) => elementType;
        public string GetArrayType(string elementType, ArrayShape shape) => elementType;
        public string GetByReferenceType(string elementType) => elementType;
        public string GetPointerType(string elementType) => elementType;
        public string GetPinnedType(string elementType) => elementType;
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => unmodifiedType;
        /// <summary>
        /// Empty names match no type, so a path that continues through a generic parameter or a
        /// function pointer is reported as missing.
        /// </summary>
        public string GetFunctionPointerType(MethodSignature<string> signature) => "";
        public string GetGenericMethodParameter(object? context, int index) => "";
        public string GetGenericTypeParameter(object? context, int index) => "";
    }
}
