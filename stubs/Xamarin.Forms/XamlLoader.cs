// Stand-in for Xamarin.Forms' XAML loader: builds the tree a .xaml file declares on its root object,
// with its attributes, attached values, property elements, content, x:Name, events by method name,
// {x:Static}, {x:Type}, x:Array, x:String, x:FactoryMethod with x:Arguments, and {Binding Path}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public static class XamlLoader
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string Forms = "http://xamarin.com/schemas/2014/forms";
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Named font sizes map to fixed numbers here; Xamarin.Forms takes them from the platform,
        /// so they vary by device.
        /// </summary>
        static readonly Dictionary<string, double> FontSizes = new Dictionary<string, double>
        {
            { "Default", 14 }, { "Micro", 10 }, { "Small", 12 }, { "Medium", 17 }, { "Large", 22 }
        };

        // Builds the .xaml on the root object; gives the x:Name'd objects by name.
        public static Dictionary<string, object> Load(object root, string xaml)
        {
            var names = new Dictionary<string, object>();
            var assemblies = new[] { root.GetType().Assembly }
                .Concat(root.GetType().Assembly.GetReferencedAssemblies().Select(Assembly.Load)).ToArray();
            new Builder { Root = root, Names = names, Assemblies = assemblies }.Fill(root, XDocument.Parse(xaml).Root);
            return names;
        }

        // Sets each {Binding Path} in the element's tree from the item.
        internal static void Bind(Element element, object item)
        {
            // Each binding reads one top-level property of the item once by reflection;
            // Xamarin.Forms bindings follow dotted paths and the BindingContext, and update when
            // the source raises PropertyChanged.
            foreach (var binding in element.Bindings)
            {
                var value = item.GetType().GetProperty(binding.Value).GetValue(item);
                binding.Key.SetValue(element, binding.Key.PropertyType == typeof(string) ? value?.ToString() : value);
            }
            foreach (var kid in element.Kids)
            {
                Bind(kid, item);
            }
        }

        static PropertyInfo Property(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, Members);
                if (p != null)
                {
                    return p;
                }
            }
            return null;
        }

        class Builder
        {
            public object Root;
            public Dictionary<string, object> Names;
            public Assembly[] Assemblies;

            Type Resolve(string ns, string name)
            {
                if (ns == X && name == "String")
                {
                    return typeof(string);
                }
                var full = ns == Forms ? "Xamarin.Forms." + name : ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name;
                return Type.GetType(full) ?? Assemblies.Select(a => a.GetType(full)).First(t => t != null);
            }

            Type Resolve(XElement scope, string prefixed)
            {
                var parts = prefixed.Split(':');
                return Resolve(scope.GetNamespaceOfPrefix(parts[0]).NamespaceName, parts[1]);
            }

            object Create(XElement e)
            {
                if (e.Name.NamespaceName == X && e.Name.LocalName == "String")
                {
                    return e.Value;
                }
                if (e.Name.NamespaceName == X && e.Name.LocalName == "Array")
                {
                    var items = e.Elements().Select(Create).ToArray();
                    var array = Array.CreateInstance(Resolve(e, Extension((string)e.Attribute("Type"))[1]), items.Length);
                    Array.Copy(items, array, items.Length);
                    return array;
                }
                var type = Resolve(e.Name.NamespaceName, e.Name.LocalName);
                if (type == typeof(DataTemplate))
                {
                    return new DataTemplate(() => Create(e.Elements().Single()));
                }
                var factory = e.Attribute(XName.Get("FactoryMethod", X));
                object obj;
                if (factory != null)
                {
                    var args = e.Element(XName.Get("Arguments", X)).Elements().Select(Create).ToArray();
                    obj = type.GetMethod(factory.Value, args.Select(a => a.GetType()).ToArray()).Invoke(null, args);
                }
                else
                {
                    obj = Activator.CreateInstance(type);
                }
                Fill(obj, e);
                return obj;
            }

            // {x:Static a:B.C} gives ["x:Static", "a:B.C"]
            static string[] Extension(string value)
            {
                return value.Trim('{', '}').Split(new[] { ' ' }, 2);
            }

            public void Fill(object obj, XElement e)
            {
                foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    if (a.Name.NamespaceName == X)
                    {
                        if (a.Name.LocalName == "Name")
                        {
                            Names[a.Value] = obj;
                            if (obj is Element element)
                            {
                                element.XName = a.Value;
                            }
                        }
                    }
                    else if (a.Name.NamespaceName == "")
                    {
                        Set(obj, e, a.Name.LocalName, a.Value);
                    }
                }
                var content = new List<object>();
                foreach (var c in e.Elements().Where(c => c.Name != XName.Get("Arguments", X)))
                {
                    var dot = c.Name.LocalName.IndexOf('.');
                    if (dot > 0)
                    {
                        Assign(obj, Property(obj.GetType(), c.Name.LocalName.Substring(dot + 1)), c.Elements().Select(Create).ToList());
                    }
                    else
                    {
                        content.Add(Create(c));
                    }
                }
                if (content.Count > 0)
                {
                    var name = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true).Name;
                    Assign(obj, Property(obj.GetType(), name), content);
                }
            }

            // A collection property takes the values as items; any other is set to the value.
            static void Assign(object obj, PropertyInfo property, List<object> values)
            {
                if (property.GetValue(obj) is IList list && !property.PropertyType.IsInstanceOfType(values[0]))
                {
                    foreach (var v in values)
                    {
                        list.Add(v);
                    }
                }
                else
                {
                    property.SetValue(obj, values[0]);
                }
            }

            void Set(object obj, XElement e, string name, string value)
            {
                var dot = name.IndexOf('.');
                if (dot > 0)
                {
                    // The owner of an attached value is looked up only in the Xamarin.Forms
                    // namespace and set through its static Set method; Xamarin.Forms also resolves
                    // prefixed owners such as local:Owner.Prop.
                    var owner = Resolve(Forms, name.Substring(0, dot));
                    var setter = owner.GetMethod("Set" + name.Substring(dot + 1));
                    setter.Invoke(null, new[] { obj, Convert(value, setter.GetParameters()[1].ParameterType) });
                    return;
                }
                var evt = obj.GetType().GetEvent(name);
                if (evt != null)
                {
                    var method = Root.GetType().GetMethod(value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    evt.AddEventHandler(obj, Delegate.CreateDelegate(evt.EventHandlerType, Root, method));
                    return;
                }
                var property = Property(obj.GetType(), name);
                if (value.StartsWith("{"))
                {
                    var ext = Extension(value);
                    // All text after Binding is taken as the path, so options such as Mode or
                    // Converter are not parsed as Xamarin.Forms parses them.
                    if (ext[0] == "Binding")
                    {
                        ((Element)obj).Bindings.Add(new KeyValuePair<PropertyInfo, string>(property, ext[1].Trim()));
                        return;
                    }
                    if (ext[0] == "x:Static")
                    {
                        var member = ext[1].Trim();
                        var last = member.LastIndexOf('.');
                        var type = Resolve(e, member.Substring(0, last));
                        var field = type.GetField(member.Substring(last + 1));
                        property.SetValue(obj, field != null ? field.GetValue(null) : type.GetProperty(member.Substring(last + 1)).GetValue(null));
                        return;
                    }
                }
                property.SetValue(obj, Convert(value, property.PropertyType));
            }

            static object Convert(string value, Type type)
            {
                if (type == typeof(string) || type == typeof(object))
                {
                    return value;
                }
                if (type == typeof(double) && FontSizes.ContainsKey(value))
                {
                    return FontSizes[value];
                }
                if (type.IsEnum)
                {
                    return Enum.Parse(type, value, true);
                }
                if (type == typeof(Color))
                {
                    // Only the few colours this stub's Color declares can be given by name, far
                    // fewer than Xamarin.Forms knows.
                    return value.StartsWith("#") ? Color.FromHex(value) : typeof(Color).GetField(value).GetValue(null);
                }
                if (type == typeof(LayoutOptions))
                {
                    return typeof(LayoutOptions).GetField(value).GetValue(null);
                }
                if (type == typeof(Thickness))
                {
                    return Thickness.Parse(value);
                }
                if (type == typeof(GridLength))
                {
                    return GridLength.Parse(value);
                }
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
        }
    }
}
