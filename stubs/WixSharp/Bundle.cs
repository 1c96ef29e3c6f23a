// Stand-in for WixSharp.Bootstrapper: Build turns the bundle into a WiX Bundle, hands the document
// to the WixSourceGenerated handlers, then builds it with candle and light.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using WixSharp.CommonTasks;

namespace WixSharp.Bootstrapper
{
    public abstract class ChainItem
    {
        internal abstract XElement ToXml();
    }

    public class PackageGroupRef : ChainItem
    {
        public PackageGroupRef(string id)
        {
            Id = id;
        }

        public string Id { get; }

        internal override XElement ToXml()
        {
            return new XElement("PackageGroupRef", new XAttribute("Id", Id));
        }
    }

    public class MsiPackage : ChainItem
    {
        public MsiPackage(string sourceFile)
        {
            SourceFile = sourceFile;
        }

        public string SourceFile { get; }

        public string InstallCondition { get; set; }

        /// <summary>"NAME=VALUE;NAME=VALUE" handed to the package.</summary>
        public string MsiProperties { get; set; }

        public string Description { get; set; }

        internal override XElement ToXml()
        {
            var id = new string(Path.GetFileNameWithoutExtension(Tasks.Native(SourceFile)).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            var package = new XElement("MsiPackage", new XAttribute("Id", id), new XAttribute("SourceFile", SourceFile));
            if (InstallCondition != null) package.SetAttributeValue("InstallCondition", InstallCondition);
            if (Description != null) package.SetAttributeValue("Description", Description);
            foreach (var pair in Extensions.Pairs(MsiProperties))
                package.Add(new XElement("MsiProperty", new XAttribute("Name", pair.Key), new XAttribute("Value", pair.Value)));
            return package;
        }
    }

    public class ManagedBootstrapperApplication
    {
        /// <summary>"%this%" stands for the assembly that builds the bundle.</summary>
        public ManagedBootstrapperApplication(string appAssembly)
        {
            AppAssembly = appAssembly;
        }

        public string AppAssembly { get; }
    }

    public class Bundle
    {
        private readonly ChainItem[] chain;
        private readonly List<string> extensions = new List<string> { "WixBalExtension" };

        public Bundle(string name, params ChainItem[] items)
        {
            Name = name;
            chain = items;
        }

        public event XDocumentGeneratedDlgt WixSourceGenerated;

        public Guid UpgradeCode { get; set; }

        public string Name { get; set; }

        public Version Version { get; set; }

        public string Manufacturer { get; set; }

        public string IconFile { get; set; }

        public string AboutUrl { get; set; }

        public ManagedBootstrapperApplication Application { get; set; }

        public string SplashScreenSource { get; set; }

        public string DisableModify { get; set; }

        public void IncludeWixExtension(WixExtension extension)
        {
            extensions.Add(extension.Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Build(string path)
        {
            var application = Application.AppAssembly == "%this%" ? Assembly.GetCallingAssembly().Location : Application.AppAssembly;
            var bundle = new XElement("Bundle", new XAttribute("Name", Name), new XAttribute("Version", Version),
                new XAttribute("Manufacturer", Manufacturer), new XAttribute("UpgradeCode", UpgradeCode.ToString().ToUpper()),
                new XAttribute("IconSourceFile", IconFile), new XAttribute("AboutUrl", AboutUrl),
                new XAttribute("SplashScreenSourceFile", SplashScreenSource), new XAttribute("DisableModify", DisableModify),
                new XElement("BootstrapperApplicationRef", new XAttribute("Id", "ManagedBootstrapperApplicationHost"),
                    new XElement("Payload", new XAttribute("SourceFile", application))),
                new XElement("Chain", chain.Select(item => item.ToXml())));
            var document = new XDocument(new XElement("Wix", bundle));
            WixSourceGenerated?.Invoke(document);
            return Compiler.Build(document, path, extensions, "");
        }
    }
}
