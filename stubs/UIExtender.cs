/*
 * Small working replacement for Bannerlord.UIExtenderEx, which no registry here serves. Create,
 * Register and Enable collect a module's [ViewModelMixin] and [PrefabExtension] types. An enabled
 * extender attaches its mixins to each new view model of their type (a Harmony postfix on the view
 * model's constructors) and calls OnRefresh after the named refresh method; the host's UI lists a
 * mixin's [DataSourceProperty] and [DataSourceMethod] members beside the view model's own. Prefab
 * patches apply by XPath when the host loads a prefab. Harmony is the one the game has loaded
 * (0Harmony, reached by name: its netstandard2.0 build needs a package no registry here serves).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;
using Bannerlord.UIExtenderEx.ViewModels;
using TaleWorlds.Library;

namespace Bannerlord.UIExtenderEx
{
    public class UIExtender
    {
        private static readonly List<UIExtender> Enabled = new List<UIExtender>();
        private static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>();
        private static readonly ConditionalWeakTable<object, List<IViewModelMixin>> Mixins = new ConditionalWeakTable<object, List<IViewModelMixin>>();
        private readonly string _moduleName;
        private readonly List<Type> _types = new List<Type>();

        private UIExtender(string moduleName) { _moduleName = moduleName; }

        public static UIExtender Create(string moduleName) { return new UIExtender(moduleName); }

        public void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
                if ((type.IsDefined(typeof(ViewModelMixinAttribute), false) || type.IsDefined(typeof(PrefabExtensionAttribute), false)) && !_types.Contains(type))
                    _types.Add(type);
        }

        /// <summary>
        /// There is no Disable here, so an enabled extender stays in the list and keeps attaching
        /// mixins and applying prefab patches for the rest of the process; the library's UIExtender
        /// can be disabled.
        /// </summary>
        public void Enable()
        {
            if (Enabled.Contains(this)) return;
            Enabled.Add(this);
            object harmony = Activator.CreateInstance(HarmonyType("Harmony"), "uiextender." + _moduleName);
            foreach (Type mixin in _types.Where(type => type.IsDefined(typeof(ViewModelMixinAttribute), false)))
            {
                Type viewModel = ViewModelOf(mixin);
                foreach (ConstructorInfo constructor in viewModel.GetConstructors(All | BindingFlags.DeclaredOnly))
                    Patch(harmony, constructor, nameof(AttachMixins));
                Patch(harmony, viewModel.GetMethod(mixin.GetCustomAttribute<ViewModelMixinAttribute>().RefreshMethodName, All), nameof(RefreshMixins));
            }
        }

        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static Type HarmonyType(string name) { return Type.GetType("HarmonyLib." + name + ", 0Harmony", true); }

        private static Type ViewModelOf(Type mixin)
        {
            Type type = mixin;
            while (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(BaseViewModelMixin<>)) type = type.BaseType;
            return type.GetGenericArguments()[0];
        }

        private static void Patch(object harmony, MethodBase method, string postfix)
        {
            if (method == null || !Patched.Add(method)) return;
            object patch = Activator.CreateInstance(HarmonyType("HarmonyMethod"), typeof(UIExtender).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic));
            HarmonyType("Harmony").GetMethod("Patch").Invoke(harmony, new[] { method, null, patch, null, null });
        }

        private static void AttachMixins(object __instance)
        {
            List<IViewModelMixin> attached = Mixins.GetValue(__instance, _ => new List<IViewModelMixin>());
            foreach (Type mixin in Enabled.SelectMany(extender => extender._types))
                if (mixin.IsDefined(typeof(ViewModelMixinAttribute), false) && ViewModelOf(mixin).IsInstanceOfType(__instance) && !attached.Any(m => m.GetType() == mixin))
                    attached.Add((IViewModelMixin)Activator.CreateInstance(mixin, __instance));
        }

        private static void RefreshMixins(object __instance, MethodBase __originalMethod)
        {
            List<IViewModelMixin> attached;
            if (!Mixins.TryGetValue(__instance, out attached)) return;
            foreach (IViewModelMixin mixin in attached.ToArray())
                if (mixin.GetType().GetCustomAttribute<ViewModelMixinAttribute>().RefreshMethodName == __originalMethod.Name) mixin.OnRefresh();
        }

        /// <summary>The mixins attached to a view model, for the UI to bind beside it.</summary>
        public static IReadOnlyList<object> GetMixins(object viewModel)
        {
            List<IViewModelMixin> attached;
            return Mixins.TryGetValue(viewModel, out attached) ? attached.Cast<object>().ToList() : new List<object>();
        }

        /// <summary>Applies every enabled extender's patches for this movie to its prefab.</summary>
        public static void ApplyPrefabPatches(string movie, XmlDocument document)
        {
            foreach (Type type in Enabled.SelectMany(extender => extender._types))
            {
                var extension = type.GetCustomAttribute<PrefabExtensionAttribute>();
                XmlNode target = extension == null || extension.Movie != movie ? null : document.SelectSingleNode(extension.XPath);
                if (target == null) continue;
                object patch = Activator.CreateInstance(type, true);
                if (patch is PrefabExtensionSetAttributePatch setAttributes)
                    foreach (var attribute in setAttributes.Attributes) ((XmlElement)target).SetAttribute(attribute.Name, attribute.Value);
                else if (patch is PrefabExtensionInsertPatch insert)
                    Insert(document, target, insert.Type, Content(insert));
            }
        }

        private static IEnumerable<XmlNode> Content(PrefabExtensionInsertPatch patch)
        {
            PropertyInfo property = patch.GetType().GetProperties().First(p => p.IsDefined(typeof(PrefabExtensionTextAttribute), false));
            var content = new XmlDocument();
            content.LoadXml((string)property.GetValue(patch));
            return property.GetCustomAttribute<PrefabExtensionTextAttribute>().RemoveRootNode
                ? content.DocumentElement.ChildNodes.Cast<XmlNode>().ToList()
                : new List<XmlNode> { content.DocumentElement };
        }

        private static void Insert(XmlDocument document, XmlNode target, InsertType type, IEnumerable<XmlNode> nodes)
        {
            XmlNode after = target;
            foreach (XmlNode node in nodes)
            {
                after = target.ParentNode.InsertAfter(document.ImportNode(node, true), after);
            }
            if (type == InsertType.Replace) target.ParentNode.RemoveChild(target);
        }
    }
}

namespace Bannerlord.UIExtenderEx.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewModelMixinAttribute : System.Attribute
    {
        public ViewModelMixinAttribute(string refreshMethodName) { RefreshMethodName = refreshMethodName; }
        public string RefreshMethodName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrefabExtensionAttribute : System.Attribute
    {
        public PrefabExtensionAttribute(string movie, string xpath) { Movie = movie; XPath = xpath; }
        public string Movie { get; }
        public string XPath { get; }
    }

    /// <summary>Marks the patch's content; with removeRootNode only the root's children are inserted.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrefabExtensionTextAttribute : System.Attribute
    {
        public PrefabExtensionTextAttribute(bool removeRootNode = false) { RemoveRootNode = removeRootNode; }
        public bool RemoveRootNode { get; }
    }
}

namespace Bannerlord.UIExtenderEx.Prefabs2
{
    /// <summary>Replace swaps the target for the content, Append puts it after the target.</summary>
    public enum InsertType { Replace, Append }

    public abstract class PrefabExtensionInsertPatch
    {
        public abstract InsertType Type { get; }
    }

    public abstract class PrefabExtensionSetAttributePatch
    {
        public abstract List<Attribute> Attributes { get; }

        public sealed class Attribute
        {
            public Attribute(string name, string value) { Name = name; Value = value; }
            public string Name { get; }
            public string Value { get; }
        }
    }
}

namespace Bannerlord.UIExtenderEx.ViewModels
{
    internal interface IViewModelMixin
    {
        void OnRefresh();
    }

    /// <summary>
    /// Has no OnFinalize, unlike the library's BaseViewModelMixin, so a mixin gets no call when its
    /// view model is finalized.
    /// </summary>
    public abstract class BaseViewModelMixin<TViewModel> : IViewModelMixin where TViewModel : ViewModel
    {
        protected BaseViewModelMixin(TViewModel vm) { ViewModel = vm; }

        public TViewModel ViewModel { get; }

        public virtual void OnRefresh() { }

        protected void OnPropertyChanged(string propertyName) { ViewModel?.OnPropertyChanged(propertyName); }
    }
}
