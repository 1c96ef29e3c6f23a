// Stand-in for WixSharp's Project and ManagedProject: BuildMsi turns the project into a WiX Product
// and builds it with candle and light.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using WixSharp.Controls;

namespace WixSharp
{
    public enum Return { check, ignore }

    public enum When { Before, After }

    public enum Step { InstallFiles, RemoveFiles }

    public abstract class Action
    {
        protected Action(string name, Return returnType, When when, Step step, Condition condition)
        {
            Name = name;
            Return = returnType;
            When = when;
            Step = step;
            Condition = condition;
        }

        public string Name { get; }

        public Return Return { get; }

        public When When { get; }

        public Step Step { get; }

        public Condition Condition { get; }
    }

    /// <summary>Runs immediately, as the installing user.</summary>
    public class ManagedAction : Action
    {
        public ManagedAction(string name, Return returnType, When when, Step step, Condition condition)
            : base(name, returnType, when, step, condition)
        {
        }

        /// <summary>Comma-separated NAME=VALUE pairs handed to the action as its properties.</summary>
        public string UsesProperties { get; set; }

        internal virtual bool Deferred => false;
    }

    /// <summary>Runs deferred, with the installer's own rights.</summary>
    public class ElevatedManagedAction : ManagedAction
    {
        public ElevatedManagedAction(string name, Return returnType, When when, Step step, Condition condition)
            : base(name, returnType, when, step, condition)
        {
        }

        internal override bool Deferred => true;
    }

    public class Package
    {
        /// <summary>Extra Package attributes as "Name=Value;Name=Value".</summary>
        public string AttributesDefinition { get; set; }
    }

    public class ControlPanelInfo
    {
        public string Manufacturer { get; set; }

        public string ProductIcon { get; set; }

        public string UrlInfoAbout { get; set; }

        public string InstallLocation { get; set; }
    }

    public class Project
    {
        public Guid GUID { get; set; }

        public Guid UpgradeCode { get; set; }

        public Platform Platform { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string BackgroundImage { get; set; }

        public string BannerImage { get; set; }

        public WUI? UI { get; set; }

        public DialogSequence CustomUI { get; set; }

        public Version Version { get; set; }

        public InstallScope InstallScope { get; set; }

        public ControlPanelInfo ControlPanelInfo { get; } = new ControlPanelInfo();

        public Package Package { get; } = new Package();

        public Dir[] Dirs { get; set; } = new Dir[0];

        public Action[] Actions { get; set; } = new Action[0];

        /// <summary>Builds the MSI; the managed actions are the calling assembly's [CustomAction] methods.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string BuildMsi(string path)
        {
            var generator = new Generator(Platform);
            var product = generator.Product;
            // This stub fixes Language at 1033. WixSharp takes it from the project's Language,
            // which defaults to en-US.
            product.Add(new XAttribute("Id", GUID.ToString().ToUpper()), new XAttribute("Name", Name),
                new XAttribute("Language", "1033"), new XAttribute("Version", Version),
                new XAttribute("Manufacturer", ControlPanelInfo.Manufacturer ?? ""), new XAttribute("UpgradeCode", UpgradeCode.ToString().ToUpper()));
            var package = new XElement("Package", new XAttribute("InstallerVersion", "200"), new XAttribute("Compressed", "yes"),
                new XAttribute("InstallScope", InstallScope), new XAttribute("Platform", Platform), new XAttribute("Description", Description ?? Name));
            foreach (var pair in Extensions.Pairs(Package.AttributesDefinition))
                package.SetAttributeValue(pair.Key, pair.Value);
            product.Add(package, new XElement("Media", new XAttribute("Id", "1"), new XAttribute("Cabinet", "product.cab"), new XAttribute("EmbedCab", "yes")));
            AddControlPanelInfo(generator);

            var targetDir = new XElement("Directory", new XAttribute("Id", "TARGETDIR"), new XAttribute("Name", "SourceDir"));
            product.Add(targetDir);
            foreach (var dir in Dirs)
                dir.Emit(targetDir, generator);
            product.Add(generator.Feature);

            AddUI(generator);
            AddActions(generator, Assembly.GetCallingAssembly());
            return Compiler.Build(new XDocument(new XElement("Wix", product)), path, generator.Extensions,
                string.Concat(generator.LightInputs.Select(input => " " + input)));
        }

        private void AddControlPanelInfo(Generator generator)
        {
            var info = ControlPanelInfo;
            if (info.ProductIcon != null)
                generator.Product.Add(Generator.Property("ARPPRODUCTICON", generator.Icon(info.ProductIcon)));
            if (info.UrlInfoAbout != null)
                generator.Product.Add(Generator.Property("ARPURLINFOABOUT", info.UrlInfoAbout));
            if (info.InstallLocation != null)
                generator.Product.Add(new XElement("SetProperty", new XAttribute("Id", "ARPINSTALLLOCATION"),
                    new XAttribute("Value", info.InstallLocation), new XAttribute("After", "CostFinalize")));
        }

        private void AddUI(Generator generator)
        {
            if (UI == null) return;
            generator.Extensions.Add("WixUIExtension");
            generator.Product.Add(new XElement("UIRef", new XAttribute("Id", UI.ToString())),
                Generator.Property("WIXUI_INSTALLDIR", "INSTALL_DIR"));
            if (BannerImage != null)
                generator.Product.Add(new XElement("WixVariable", new XAttribute("Id", "WixUIBannerBmp"), new XAttribute("Value", BannerImage)));
            if (BackgroundImage != null)
                generator.Product.Add(new XElement("WixVariable", new XAttribute("Id", "WixUIDialogBmp"), new XAttribute("Value", BackgroundImage)));
            if (CustomUI != null)
                generator.Product.Add(CustomUI.ToXml());
        }

        private void AddActions(Generator generator, Assembly assembly)
        {
            var managedActions = Actions.OfType<ManagedAction>().ToList();
            if (!managedActions.Any()) return;

            var customActions = assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(method => method.IsDefined(typeof(CustomActionAttribute), false))
                .Select(method => method.Name)
                .ToList();
            // This stub uses the managed assembly file itself as the Binary. WixSharp first packs
            // managed custom actions with DTF's MakeSfxCA into a native custom action DLL.
            generator.Product.Add(new XElement("Binary", new XAttribute("Id", "CustomActions"), new XAttribute("SourceFile", assembly.Location)));
            var sequence = new XElement("InstallExecuteSequence");
            foreach (var action in managedActions)
            {
                if (!customActions.Contains(action.Name))
                    throw new ApplicationException($"{assembly.GetName().Name} has no [CustomAction] method {action.Name}");

                generator.Product.Add(new XElement("CustomAction", new XAttribute("Id", action.Name),
                    new XAttribute("BinaryKey", "CustomActions"), new XAttribute("DllEntry", action.Name),
                    new XAttribute("Return", action.Return), new XAttribute("Execute", action.Deferred ? "deferred" : "immediate"),
                    new XAttribute("Impersonate", action.Deferred ? "no" : "yes")));
                sequence.Add(new XElement("Custom", new XAttribute("Action", action.Name),
                    new XAttribute(action.When.ToString(), action.Step), action.Condition.Value));
                if (action.UsesProperties == null) continue;

                var data = string.Join(";", action.UsesProperties.Split(',').Select(pair => pair.Trim()));
                generator.Product.Add(new XElement("CustomAction", new XAttribute("Id", "Set_" + action.Name),
                    new XAttribute("Property", action.Name), new XAttribute("Value", data)));
                sequence.Add(new XElement("Custom", new XAttribute("Action", "Set_" + action.Name),
                    new XAttribute("Before", action.Name), action.Condition.Value));
            }
            generator.Product.Add(sequence);
        }
    }

    /// <summary>
    /// In this stub ManagedProject adds nothing to Project. WixSharp's ManagedProject also carries
    /// events such as BeforeInstall and AfterInstall.
    /// </summary>
    public class ManagedProject : Project
    {
    }

    /// <summary>What one build gathers while the entities write themselves.</summary>
    internal class Generator
    {
        private readonly Platform platform;
        private readonly Dictionary<string, string> icons = new Dictionary<string, string>();
        private int lastId;

        public Generator(Platform platform)
        {
            this.platform = platform;
        }

        public XElement Product { get; } = new XElement("Product");

        public XElement Feature { get; } = new XElement("Feature", new XAttribute("Id", "Complete"), new XAttribute("Level", "1"));

        public HashSet<string> Extensions { get; } = new HashSet<string>();

        public List<string> LightInputs { get; } = new List<string>();

        public string NewId(string prefix)
        {
            return prefix + "_" + ++lastId;
        }

        public static XElement Property(string id, string value)
        {
            return new XElement("Property", new XAttribute("Id", id), new XAttribute("Value", value));
        }

        public string StandardFolder(string part)
        {
            switch (part)
            {
                case "%ProgramFiles%": return platform == Platform.x64 ? "ProgramFiles64Folder" : "ProgramFilesFolder";
                case "%Desktop%": return "DesktopFolder";
                case "%ProgramMenu%": return "ProgramMenuFolder";
                default: return null;
            }
        }

        /// <summary>A new component in the directory, listed in the feature.</summary>
        public XElement Component(XElement directory, Condition condition)
        {
            var id = NewId("Component");
            // This stub gives each component a new random Guid on every build. WixSharp derives
            // component Guids from the project's GUID, so they stay the same from one build to the
            // next.
            var component = new XElement("Component", new XAttribute("Id", id), new XAttribute("Guid", Guid.NewGuid().ToString().ToUpper()),
                new XAttribute("Win64", platform == Platform.x64 ? "yes" : "no"));
            if (condition != null)
                component.Add(new XElement("Condition", condition.Value));
            directory.Add(component);
            Feature.Add(new XElement("ComponentRef", new XAttribute("Id", id)));
            return component;
        }

        /// <summary>The Id of the Icon element for the file, added once.</summary>
        public string Icon(string iconFile)
        {
            string id;
            if (icons.TryGetValue(iconFile, out id)) return id;
            id = NewId("Icon") + ".ico";
            icons[iconFile] = id;
            Product.Add(new XElement("Icon", new XAttribute("Id", id), new XAttribute("SourceFile", iconFile)));
            return id;
        }
    }
}
