#!/usr/bin/env bash
# Stand-in for the products' own files, which are built elsewhere: lays out an installer folder with
# every file the five build tasks read. Executables are small PE files with a file version and a
# product version, compiled on the spot with mcs; the rest are placeholders.
# Usage: stubs/layout.sh WORKING_FOLDER [INSTALLER_FOLDER]   (default WORKING_FOLDER/installer)
# It also gives the working folder its link `bin\Release\` to bin/Release and the migrate.exe that
# FiberizerDesktopPlusMsi names relative to the working folder.
set -euo pipefail
work=$(cd "$1" && pwd)
inst=${2:-$work/installer}
rm -rf "$inst"
mkdir -p "$inst" "$work/bin/Release"
ln -sfn bin/Release "$work/bin\\Release\\"

exe() { # PATH FILE_VERSION PRODUCT_VERSION
    local source
    source=$(mktemp --suffix=.cs)
    printf '[assembly: System.Reflection.AssemblyFileVersion("%s")]\n[assembly: System.Reflection.AssemblyInformationalVersion("%s")]\nclass Program { static void Main() { } }\n' "$2" "$3" > "$source"
    mkdir -p "$(dirname "$1")"
    mcs -nologo -out:"$1" "$source"
    rm -f "$source"
}
blank() {
    for file in "$@"; do
        mkdir -p "$(dirname "$file")"
        printf 'placeholder %s\n' "$(basename "$file")" > "$file"
    done
}
inf() { # PATH DRIVER_VERSION
    mkdir -p "$(dirname "$1")"
    printf '[Version]\nSignature="$WINDOWS NT$"\nClass=USB\nDriverVer=07/15/2021,%s\n' "$2" > "$1"
}

b=$inst/bundle
exe "$b/Sorse/SORSEConfig.exe" 3.1.0.0 3.1.0
exe "$b/Sorse/SORSEConfig64.exe" 3.1.0.0 3.1.0
blank "$b/Sorse/SOR Shell Extension.chm" "$b/Sorse/SORSE.dll" "$b/Sorse/SORSE64.dll" \
    "$b/Sorse/MergeModules.msi" "$b/Sorse/MergeModules64.msi"

exe "$b/FD/fiberizer.exe" 2.4.0.0 2.4.0
blank "$b/FD/fiberizer.exe.config" "$b/FD/OtdrControl.dll"

fdp=$b/FD+
exe "$fdp/FiberizerWeb.Wpf.exe" 5.2.1.0 5.2.1+20261213
blank "$fdp/FiberizerWeb.Wpf.exe.config" "$fdp/FiberizerWeb.Core.dll" "$fdp/FiberizerWeb.Core.pdb" \
    "$fdp/FiberizerWeb.Core.xml" "$fdp/FiberizerWeb.Wpf.vshost.exe"
for folder in x86 amd64; do blank "$fdp/$folder/sqlceme40.dll"; done
for language in de es it pl pt pt-BR ru zh; do blank "$fdp/$language/FiberizerWeb.Wpf.resources.dll"; done
blank "$fdp/Libs/ReportEngine.dll" "$fdp/Libs/Fonts/Report.ttf" "$fdp/Jobs/default.job" \
    "$fdp/Samples/trace.sor" "$fdp/Samples/ReportTemplates/Report.repx" \
    "$fdp/Samples/LocalizedReportTemplates/de/Report.repx" "$fdp/Samples/LocalizedReportTemplates/de/Bericht.repx"

exe "$b/LTSync/ltsync.exe" 1.7.3.0 1.7.3
blank "$b/LTSync/ltsync.exe.config" "$b/LTSync/LIB/Meter.dll"

exe "$b/Fiberscope/FiberizerScope.exe" 4.0.2.0 4.0.2
blank "$b/Fiberscope/Fonts/Scope.ttf" "$b/Fiberscope/etc_gui/gui.ini"

inf "$b/OPXBOX/OPXBOX.inf" 2.12.24.0
blank "$b/OPXBOX/opxbox.cat" "$b/OPXBOX/i386/opxbox.sys" "$b/OPXBOX/amd64/opxbox.sys"
inf "$b/FX-40-45-50/FX-AB.inf" 4.5.6
blank "$b/FX-40-45-50/fx-ab.cat" "$b/FX-40-45-50/i386/fxab.sys" "$b/FX-40-45-50/amd64/fxab.sys"

blank "$b/TraceReport_MergeModules_x86.msi" "$b/dotNetFx45_Full_x86_x64.exe" "$b/msVs2008Sp1MfcSecurityUpdate.zip" \
    "$inst/database/emptydb_with_sa.sdf"
for icon in FD FD-plus FS LTSync brasator trace-opx; do blank "$inst/other/$icon.ico"; done

exe "$work/../packages/EntityFramework.6.1.1/tools/migrate.exe" 6.1.1.0 6.1.1
