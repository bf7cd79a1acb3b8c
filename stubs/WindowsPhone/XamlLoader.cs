// Stand-in for the Windows Phone 8 SDK's XAML loader: reads the XAML that the app embeds, creates
// the elements by tag, sets the attributes that the stand-in classes model (the rest, layout and
// style, is skipped), resolves {StaticResource} from the application's resources and {Binding}
// against a template's item, and wires each event attribute to the root object's method by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    /// <summary>
    /// {StaticResource} is looked up only in Application.Current.Resources. The platform first
    /// searches the resources of the element and its ancestors, and only then the application's.
    /// </summary>
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] DefaultNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Documents", "System.Windows"
        };

        private sealed class Context
        {
            public object Root;
            public Dictionary<string, object> NameScope;
            public object DataContext;
        }

        internal static void Load(object component, Uri resourceLocator)
        {
            XElement root = Read(component.GetType().Assembly, resourceLocator.OriginalString);
            if (root == null)
            {
                throw new IOException("Cannot locate resource '" + resourceLocator.OriginalString + "'.");
            }
            var context = new Context { Root = component, NameScope = new Dictionary<string, object>() };
            if (component is FrameworkElement element)
            {
                element.NameScope = context.NameScope;
            }
            Apply(component, root, context);
        }

        /// <summary>The x:Class of the XAML at the path, or null when the app holds no such XAML.</summary>
        internal static Type ClassOf(Assembly assembly, string path)
        {
            XElement root = Read(assembly, path);
            string name = root == null ? null : (string)root.Attribute(X + "Class");
            return name == null ? null : assembly.GetType(name);
        }

        internal static object CreateTemplate(DataTemplate template, object item)
        {
            var context = new Context { Root = template.Root, NameScope = new Dictionary<string, object>(), DataContext = item };
            object created = Create(template.Content, context);
            ((FrameworkElement)created).NameScope = context.NameScope;
            return created;
        }

        private static XElement Read(Assembly assembly, string path)
        {
            string file = path.Split('?')[0].Split('/').Last();
            using (Stream stream = assembly.GetManifestResourceStream(file))
            {
                return stream == null ? null : XDocument.Load(stream).Root;
            }
        }

        private static object Create(XElement element, Context context)
        {
            Type type = TypeOf(element.Name);
            object created = Activator.CreateInstance(type);
            Apply(created, element, context);
            return created;
        }

        private static Type TypeOf(XName name, bool required = true)
        {
            string ns = name.NamespaceName;
            IEnumerable<string> candidates = ns.StartsWith("clr-namespace:", StringComparison.Ordinal)
                ? new[] { ns.Substring(14).Split(';')[0] }
                : DefaultNamespaces;
            foreach (string candidate in candidates)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(candidate + "." + name.LocalName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            if (required)
            {
                // An unknown tag throws InvalidOperationException in this stub, where the
                // platform's XAML parser raises a XamlParseException.
                throw new InvalidOperationException("The tag '" + name.LocalName + "' does not exist in the XML namespace '" + ns + "'.");
            }
            return null;
        }

        private static void Apply(object target, XElement element, Context context)
        {
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name == X + "Name")
                {
                    context.NameScope[attribute.Value] = target;
                    if (target is FrameworkElement named)
                    {
                        named.Name = attribute.Value;
                    }
                    continue;
                }
                if (attribute.Name.Namespace == X)
                {
                    continue;
                }
                if (name.Contains('.'))
                {
                    string[] parts = name.Split('.');
                    SetAttached(TypeOf((attribute.Name.Namespace == XNamespace.None ? element.Name.Namespace : attribute.Name.Namespace) + parts[0], false), parts[1], target, attribute.Value, context);
                    continue;
                }
                EventInfo evt = type.GetEvent(name);
                if (evt != null)
                {
                    MethodInfo handler = context.Root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (handler == null)
                    {
                        throw new InvalidOperationException("The handler '" + attribute.Value + "' for " + name + " does not exist on " + context.Root.GetType() + ".");
                    }
                    evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, context.Root, handler));
                    continue;
                }
                PropertyInfo property = type.GetProperty(name);
                object value;
                // An attribute is skipped silently here when its property is missing, read-only or
                // of a type the stub cannot convert. The platform's parser rejects an unknown or
                // unsettable member with a XamlParseException.
                if (property != null && property.CanWrite && TryConvert(attribute.Value, property.PropertyType, context, out value))
                {
                    property.SetValue(target, value);
                }
            }
            foreach (XNode node in element.Nodes())
            {
                if (node is XText text && target is FrameworkElement textOwner && text.Value.Trim().Length > 0)
                {
                    PropertyInfo property = type.GetProperty("Text") ?? type.GetProperty("Content");
                    property?.SetValue(textOwner, text.Value.Trim());
                }
                if (!(node is XElement child))
                {
                    continue;
                }
                if (child.Name.LocalName.Contains('.'))
                {
                    ApplyPropertyElement(target, child, context);
                }
                else if (target is FrameworkElement parent)
                {
                    parent.AddChild(Create(child, context));
                }
                else if (target is Microsoft.Phone.Shell.ApplicationBar bar)
                {
                    bar.Buttons.Add(Create(child, context));
                }
            }
        }

        /// <summary>Owner.Property as a child element: the target's own property, or an attached one.</summary>
        private static void ApplyPropertyElement(object target, XElement element, Context context)
        {
            string[] parts = element.Name.LocalName.Split('.');
            PropertyInfo property = target.GetType().GetProperty(parts[1]);
            bool own = false;
            for (Type t = target.GetType(); t != null && property != null; t = t.BaseType)
            {
                own |= t.Name == parts[0];
            }
            Type owner = own ? null : TypeOf(element.Name.Namespace + parts[0], false);
            if (!own && owner?.GetMethod("Set" + parts[1]) == null)
            {
                return;
            }
            foreach (XElement child in element.Elements())
            {
                if (!own)
                {
                    SetAttached(owner, parts[1], target, Create(child, context), context);
                }
                else if (property.PropertyType == typeof(DataTemplate))
                {
                    property.SetValue(target, new DataTemplate { Content = child.Elements().First(), Root = context.Root });
                }
                else if (property.GetValue(target) is IDictionary dictionary)
                {
                    dictionary[(string)child.Attribute(X + "Key")] = Create(child, context);
                }
                else if (property.GetValue(target) is IList list)
                {
                    list.Add(Create(child, context));
                }
                else if (property.CanWrite)
                {
                    property.SetValue(target, Create(child, context));
                }
            }
        }

        private static void SetAttached(Type owner, string name, object target, object value, Context context)
        {
            MethodInfo setter = owner?.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public);
            object converted = value;
            if (setter != null && (!(value is string text) || TryConvert(text, setter.GetParameters()[1].ParameterType, context, out converted)))
            {
                setter.Invoke(null, new[] { target, converted });
            }
        }

        /// <summary>The value of an attribute for a property of the given type; false when the stand-in does not model it.</summary>
        private static bool TryConvert(string text, Type type, Context context, out object value)
        {
            value = null;
            if (text.StartsWith("{StaticResource ", StringComparison.Ordinal))
            {
                string key = text.Substring(16).TrimEnd('}').Trim();
                if (!Application.Current.Resources.TryGetValue(key, out value))
                {
                    throw new InvalidOperationException("Cannot find a Resource with the Name/Key " + key + ".");
                }
                return type.IsInstanceOfType(value);
            }
            if (text.StartsWith("{Binding", StringComparison.Ordinal))
            {
                // {Binding} is read once, only against a template's item, and is never refreshed.
                // Outside a template the attribute is dropped. The platform's binding instead
                // follows the inherited DataContext and tracks property changes.
                if (context.DataContext == null)
                {
                    return false;
                }
                object bound = context.DataContext;
                string path = text.Substring(8).TrimEnd('}').Trim();
                foreach (string step in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    PropertyInfo property = bound?.GetType().GetProperty(step);
                    bound = property?.GetValue(bound);
                }
                if (bound == null)
                {
                    return false;
                }
                if (type.IsInstanceOfType(bound))
                {
                    value = bound;
                    return true;
                }
                text = Convert.ToString(bound, CultureInfo.CurrentCulture);
            }
            if (type == typeof(string) || type == typeof(object))
            {
                value = text;
            }
            else if (type == typeof(bool))
            {
                value = bool.Parse(text);
            }
            else if (type.IsEnum)
            {
                value = Enum.Parse(type, text, true);
            }
            else if (type == typeof(Uri))
            {
                value = new Uri(text, UriKind.RelativeOrAbsolute);
            }
            else if (type == typeof(ImageSource))
            {
                value = new BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            }
            return value != null;
        }
    }
}
