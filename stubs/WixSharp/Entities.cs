// Stand-in for WixSharp's project entities: each one writes its own part of the WiX source.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using WixSharp.CommonTasks;

namespace WixSharp
{
    public enum Platform { x86, x64 }

    public enum InstallScope { perUser, perMachine }

    public enum WUI { WixUI_InstallDir }

    public enum DriverArchitecture { x86, amd64 }

    [Flags]
    public enum GenericPermission { Read = 1, Write = 2, Execute = 4, All = 8 }

    public class Id
    {
        public Id(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class Condition
    {
        public static readonly Condition NOT_Installed = new Condition("NOT Installed");
        public static readonly Condition BeingRemoved = new Condition("REMOVE=\"ALL\"");

        public Condition(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public abstract class WixEntity
    {
        /// <summary>Adds this entity's components under the directory element.</summary>
        internal virtual void Emit(XElement directory, Generator generator)
        {
        }
    }

    public class Dir : WixEntity
    {
        private readonly Id id;

        public Dir(string targetPath, params WixEntity[] items) : this(null, targetPath, items)
        {
        }

        public Dir(Id id, string targetPath, params WixEntity[] items)
        {
            this.id = id;
            TargetPath = targetPath;
            Items = items;
        }

        public string TargetPath { get; }

        public WixEntity[] Items { get; }

        /// <summary>Each '\'-separated part is a directory; %Name% parts are the standard folders.</summary>
        internal override void Emit(XElement parent, Generator generator)
        {
            var parts = TargetPath.Split('\\');
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                var standard = generator.StandardFolder(part);
                var existing = parent.Elements("Directory").FirstOrDefault(d =>
                    standard != null ? (string)d.Attribute("Id") == standard : (string)d.Attribute("Name") == part);
                if (existing == null || (i == parts.Length - 1 && id != null))
                {
                    existing = new XElement("Directory", new XAttribute("Id",
                        standard ?? (i == parts.Length - 1 && id != null ? id.Value : generator.NewId("Dir"))));
                    if (standard == null) existing.SetAttributeValue("Name", part);
                    parent.Add(existing);
                }
                parent = existing;
            }
            foreach (var item in Items)
                item.Emit(parent, generator);
        }
    }

    public class File : WixEntity
    {
        public File(string sourcePath, params WixEntity[] items)
        {
            SourcePath = sourcePath;
            Items = items;
        }

        public string SourcePath { get; }

        public WixEntity[] Items { get; }

        public Condition Condition { get; set; }

        internal override void Emit(XElement directory, Generator generator)
        {
            var fileId = generator.NewId("File");
            var component = generator.Component(directory, Condition);
            component.Add(new XElement("File", new XAttribute("Id", fileId), new XAttribute("Source", SourcePath),
                new XAttribute("KeyPath", "yes")));
            foreach (var item in Items.OfType<FileAssociation>())
                component.Add(item.ToXml(fileId));
            foreach (var driver in Items.OfType<DriverInstaller>())
                component.Add(driver.ToXml(generator));
        }
    }

    public class DirFiles : WixEntity
    {
        private readonly Predicate<string> filter;

        public DirFiles(string sourcePathWildcard, Predicate<string> filter = null)
        {
            SourcePathWildcard = sourcePathWildcard;
            this.filter = filter ?? (f => true);
        }

        public string SourcePathWildcard { get; }

        /// <summary>The files of the folder that match the wildcard and pass the filter.</summary>
        internal override void Emit(XElement directory, Generator generator)
        {
            var wildcard = Tasks.Native(SourcePathWildcard);
            foreach (var path in Directory.GetFiles(Path.GetDirectoryName(wildcard), Path.GetFileName(wildcard)))
                if (filter(path))
                    new File(path).Emit(directory, generator);
        }
    }

    public class DirPermission : WixEntity
    {
        public DirPermission(string user, GenericPermission permission)
        {
            User = user;
            Permission = permission;
        }

        public string User { get; }

        public GenericPermission Permission { get; }

        internal override void Emit(XElement directory, Generator generator)
        {
            var permission = new XElement("Permission", new XAttribute("User", User));
            foreach (GenericPermission flag in Enum.GetValues(typeof(GenericPermission)))
                if (Permission.HasFlag(flag))
                    permission.SetAttributeValue("Generic" + flag, "yes");
            generator.Component(directory, null).Add(new XElement("CreateFolder", permission));
        }
    }

    public class ExeFileShortcut : WixEntity
    {
        public ExeFileShortcut(string name, string target, string arguments)
        {
            Name = name;
            Target = target;
            Arguments = arguments;
        }

        public string Name { get; }

        public string Target { get; }

        public string Arguments { get; }

        public string IconFile { get; set; }

        public Condition Condition { get; set; }

        internal override void Emit(XElement directory, Generator generator)
        {
            var shortcutId = generator.NewId("Shortcut");
            var shortcut = new XElement("Shortcut", new XAttribute("Id", shortcutId), new XAttribute("Name", Name),
                new XAttribute("Target", Target), new XAttribute("Arguments", Arguments));
            if (IconFile != null)
                shortcut.SetAttributeValue("Icon", generator.Icon(IconFile));
            generator.Component(directory, Condition).Add(shortcut,
                new XElement("RemoveFolder", new XAttribute("Id", shortcutId + "_folder"), new XAttribute("On", "uninstall")),
                new XElement("RegistryValue", new XAttribute("Root", "HKCU"), new XAttribute("Key", @"Software\[Manufacturer]\[ProductName]"),
                    new XAttribute("Name", shortcutId), new XAttribute("Type", "integer"), new XAttribute("Value", "1"),
                    new XAttribute("KeyPath", "yes")));
        }
    }

    public class FileAssociation : WixEntity
    {
        public FileAssociation(string extension, string contentType, string command, string arguments)
        {
            Extension = extension;
            ContentType = contentType;
            Command = command;
            Arguments = arguments;
        }

        public string Extension { get; }

        public string ContentType { get; }

        public string Command { get; }

        public string Arguments { get; }

        public string Description { get; set; }

        internal XElement ToXml(string fileId)
        {
            return new XElement("ProgId", new XAttribute("Id", "ProgId_" + Extension), new XAttribute("Description", Description ?? ""),
                new XElement("Extension", new XAttribute("Id", Extension), new XAttribute("ContentType", ContentType),
                    new XElement("Verb", new XAttribute("Id", Command), new XAttribute("Command", Command),
                        new XAttribute("TargetFile", fileId), new XAttribute("Argument", Arguments))));
        }
    }

    public class DriverInstaller : WixEntity
    {
        internal const string DifxNamespace = "http://schemas.microsoft.com/wix/DifxAppExtension";

        public bool AddRemovePrograms { get; set; }

        public bool DeleteFiles { get; set; }

        public bool Legacy { get; set; }

        public bool PlugAndPlayPrompt { get; set; }

        public int Sequence { get; set; }

        public DriverArchitecture Architecture { get; set; }

        /// <summary>Light then links the DIFxApp library of the driver's architecture.</summary>
        internal XElement ToXml(Generator generator)
        {
            generator.Extensions.Add("WixDifxAppExtension");
            generator.LightInputs.Add(Architecture == DriverArchitecture.x86 ? "difxapp_x86.wixlib" : "difxapp_x64.wixlib");
            Func<bool, string> yesNo = value => value ? "yes" : "no";
            return new XElement(XName.Get("Driver", DifxNamespace),
                new XAttribute("AddRemovePrograms", yesNo(AddRemovePrograms)), new XAttribute("DeleteFiles", yesNo(DeleteFiles)),
                new XAttribute("Legacy", yesNo(Legacy)), new XAttribute("PlugAndPlayPrompt", yesNo(PlugAndPlayPrompt)),
                new XAttribute("Sequence", Sequence));
        }
    }
}
